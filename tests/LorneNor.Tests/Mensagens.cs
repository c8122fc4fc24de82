using System;
using System.IO;
using Xunit;

namespace LorneNor.Tests
{
    /// <summary>
    /// Mensagens de exemplo (uma por tipo, em Mensagens/ ao lado dos testes), com tpAmb 2, cUF 43 e o
    /// CNPJ do certificado de teste.
    /// </summary>
    public static class Mensagens
    {
        /// <summary>
        /// Lê Mensagens/&lt;pNome&gt;.xml; com pSubject, assina-a antes pelo AssinaturaNFE, como o
        /// EnviaXMLSefaz faz quando pede assinatura.
        /// </summary>
        public static string Le(string pNome, string pSubject = null)
        {
            string vXml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mensagens", pNome + ".xml"));
            if (pSubject != null)
            {
                Assert.Null(AssinaturaNFE.AssinaNFE(pSubject, ref vXml));
            }
            return vXml;
        }
    }
}
