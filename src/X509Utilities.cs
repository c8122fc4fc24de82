using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace LorneNor
{
    /// <summary>
    /// Rotinas de apoio aos certificados digitais do repositório do usuário.
    /// </summary>
    public static class X509Utilities
    {
        /// <summary>
        /// Devolve o certificado do repositório "My" do usuário atual cujo Subject é exatamente o
        /// texto informado; gera exceção quando não há nenhum.
        /// </summary>
        public static X509Certificate2 GetCertificateBySubject(string pSubject)
        {
            X509Store vStore = new X509Store("My", StoreLocation.CurrentUser);
            try
            {
                vStore.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 vCertificado in vStore.Certificates)
                    if (vCertificado.Subject == pSubject)
                        return vCertificado;
                throw new Exception("O Certificado não foi localizado. Nome do Certificado: " + pSubject);
            }
            finally
            {
                vStore.Close();
            }
        }

        /// <summary>
        /// Percorre uma estrutura DER em profundidade e devolve cada elemento (tag e conteúdo) na
        /// ordem em que aparece; os elementos construídos são seguidos dos seus filhos. Um
        /// comprimento que passa do fim dos dados gera exceção.
        /// </summary>
        internal static List<KeyValuePair<byte, byte[]>> LeElementosDER(byte[] pDados)
        {
            List<KeyValuePair<byte, byte[]>> vElementos = new List<KeyValuePair<byte, byte[]>>();
            LeElementosDER(pDados, 0, pDados.Length, vElementos);
            return vElementos;
        }

        private static void LeElementosDER(byte[] pDados, int pInicio, int pFim, List<KeyValuePair<byte, byte[]>> pElementos)
        {
            int vPos = pInicio;
            while (vPos < pFim)
            {
                byte vTag = pDados[vPos++];
                int vTamanho = pDados[vPos++];
                if (vTamanho > 0x80)
                {
                    int vBytes = vTamanho & 0x7F;
                    vTamanho = 0;
                    for (int i = 0; i < vBytes; i++)
                        vTamanho = (vTamanho << 8) | pDados[vPos++];
                }
                if (vTamanho < 0 || vPos + vTamanho > pFim)
                    throw new FormatException("Estrutura DER inválida.");

                byte[] vConteudo = new byte[vTamanho];
                Array.Copy(pDados, vPos, vConteudo, 0, vTamanho);
                pElementos.Add(new KeyValuePair<byte, byte[]>(vTag, vConteudo));
                if ((vTag & 0x20) != 0)
                    LeElementosDER(pDados, vPos, vPos + vTamanho, pElementos);
                vPos += vTamanho;
            }
        }
    }
}
