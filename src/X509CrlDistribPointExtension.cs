using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LorneNor
{
    /// <summary>
    /// Extensão CRL Distribution Points (OID 2.5.29.31): os endereços (URI) onde a lista de
    /// certificados revogados é publicada. O construtor gera exceção quando a extensão não traz
    /// nenhum endereço ou não pode ser lida.
    /// </summary>
    public class X509CrlDistribPointExtension : X509Extension
    {
        public X509CrlDistribPointExtension(X509Extension pExtensao) : base(pExtensao, pExtensao.Critical)
        {
            if (pExtensao.Oid.Value != "2.5.29.31")
                throw new ArgumentException("A extensão não é CRL Distribution Points (OID=2.5.29.31).");

            // uniformResourceIdentifier [6] de cada GeneralName dos pontos de distribuição
            List<string> PontosDistribuicao = new List<string>();
            foreach (KeyValuePair<byte, byte[]> vElemento in X509Utilities.LeElementosDER(pExtensao.RawData))
                if (vElemento.Key == 0x86)
                    PontosDistribuicao.Add(Encoding.ASCII.GetString(vElemento.Value));

            if (PontosDistribuicao.Count == 0)
                throw new FormatException("A extensão não possui pontos de distribuição da lista de certificados revogados.");
        }
    }
}
