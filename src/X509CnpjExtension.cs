using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LorneNor
{
    /// <summary>
    /// CNPJ do titular gravado no Subject Alternative Name (OID 2.5.29.17) como otherName
    /// 2.16.76.1.3.3, conforme o padrão ICP-Brasil. O construtor gera exceção quando o CNPJ não
    /// está presente ou a extensão não pode ser lida.
    /// </summary>
    public class X509CnpjExtension : X509Extension
    {
        // 2.16.76.1.3.3 codificado em DER
        private static readonly byte[] vOidCnpj = { 0x60, 0x4C, 0x01, 0x03, 0x03 };

        public X509CnpjExtension(X509Extension pExtensao) : base(pExtensao, pExtensao.Critical)
        {
            if (pExtensao.Oid.Value != "2.5.29.17")
                throw new ArgumentException("A extensão não é Subject Alternative Name (OID=2.5.29.17).");

            // otherName [0] { type-id OID, value [0] EXPLICIT string }: o valor é a primeira
            // string depois do OID
            string CNPJ = null;
            List<KeyValuePair<byte, byte[]>> vElementos = X509Utilities.LeElementosDER(pExtensao.RawData);
            for (int i = 0; i < vElementos.Count && CNPJ == null; i++)
            {
                if (vElementos[i].Key != 0x06 || !vElementos[i].Value.SequenceEqual(vOidCnpj))
                    continue;
                for (int j = i + 1; j < vElementos.Count && CNPJ == null; j++)
                    if (vElementos[j].Key == 0x04 || vElementos[j].Key == 0x0C || vElementos[j].Key == 0x13 || vElementos[j].Key == 0x16)
                        CNPJ = Encoding.UTF8.GetString(vElementos[j].Value).Trim();
            }

            if (string.IsNullOrEmpty(CNPJ))
                throw new FormatException("O certificado não possui CNPJ (OID=2.16.76.1.3.3).");
        }
    }
}
