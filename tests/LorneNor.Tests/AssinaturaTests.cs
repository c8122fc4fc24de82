/*
 * Checks that AssinaturaNFE.AssinaNFE signs each supported XML layout and rejects certificates
 * that break the ICP-Brasil rules. Assina signs a string with the Subject of the certificate that
 * the shared fixture installed, and then parses the result. Assinaturas verifies every signature
 * against that certificate's public key. The tests then check where each signature sits and what
 * it references. Re-signing already signed output must leave the same signature count. Each
 * rejection case installs its own certificate, expects an exact exception message, and removes the
 * certificate afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace LorneNor.Tests
{
    [Collection("Certificado")]
    public class AssinaturaTests
    {
        /// <summary>
        /// The XML-DSig namespace is used to find Signature, Reference and the method elements
        /// whatever default namespace the signed document declares.
        /// </summary>
        private const string DSig = "http://www.w3.org/2000/09/xmldsig#";
        private readonly CertificadoFixture vFixture;
        private readonly X509Certificate2 vCertificado;

        public AssinaturaTests(CertificadoFixture pFixture)
        {
            vFixture = pFixture;
            // Loads the same PFX that the fixture installed, so its public key can verify what
            // AssinaNFE produced when it picked that certificate by Subject.
            vCertificado = new X509Certificate2(pFixture.Pfx, CertificadoFixture.Senha);
        }

        private XmlDocument Assina(string pXml)
        {
            // AssinaNFE rewrites pXml through ref, and the test treats a null return as success;
            // any returned value fails the test before parsing.
            Assert.Null(AssinaturaNFE.AssinaNFE(vFixture.Subject, ref pXml));
            XmlDocument vDoc = new XmlDocument();
            vDoc.LoadXml(pXml);
            return vDoc;
        }

        /// <summary>
        /// Confere, contra o certificado, cada assinatura do documento; devolve-as na ordem.
        /// </summary>
        private List<XmlElement> Assinaturas(XmlDocument pDoc, int pQuantidade)
        {
            // The search covers the whole tree, nested elements included, so a signature placed at
            // an unexpected depth is still counted.
            List<XmlElement> vAssinaturas = pDoc.GetElementsByTagName("Signature", DSig).Cast<XmlElement>().ToList();
            Assert.Equal(pQuantidade, vAssinaturas.Count);
            foreach (XmlElement vAssinatura in vAssinaturas)
            {
                SignedXml vSignedXml = new SignedXml(pDoc);
                vSignedXml.LoadXml(vAssinatura);
                // With verifySignatureOnly set to true, the signature is checked with the
                // certificate's public key without building or validating its chain, so the
                // self-signed test certificate passes.
                Assert.True(vSignedXml.CheckSignature(vCertificado, true));
            }
            return vAssinaturas;
        }

        private static string Referencia(XmlElement pAssinatura)
        {
            // Only the first Reference is read; tests expect "#" plus the signed element's Id, or
            // an empty URI for the whole document.
            return ((XmlElement)pAssinatura.GetElementsByTagName("Reference", DSig)[0]).GetAttribute("URI");
        }

        private static string NFe(string pChave)
        {
            // nNF takes the nine characters at offset 25 of the key; for
            // 43261212345678000195550010000000011000000011 that is 000000001.
            return "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + pChave + "\" versao=\"4.00\"><ide><nNF>" +
                   pChave.Substring(25, 9) + "</nNF></ide></infNFe></NFe>";
        }

        [Fact]
        public void LoteNFeTemUmaAssinaturaPorNota()
        {
            string vLote = "<enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><idLote>1</idLote><indSinc>0</indSinc>" +
                           NFe("43261212345678000195550010000000011000000011") + NFe("43261212345678000195550010000000021000000026") + "</enviNFe>";
            XmlDocument vDoc = Assina(vLote);
            foreach (XmlElement vAssinatura in Assinaturas(vDoc, 2))
            {
                Assert.Equal("NFe", vAssinatura.ParentNode.LocalName);
                // Each signature must sit inside its own NFe and point at that NFe's infNFe, not
                // at the enviNFe batch root.
                Assert.Equal("#" + vAssinatura.ParentNode["infNFe"].GetAttribute("Id"), Referencia(vAssinatura));
                // Both algorithms are SHA-1 based: RSA-SHA1 for SignatureMethod and SHA1 for
                // DigestMethod.
                Assert.Equal(SignedXml.XmlDsigRSASHA1Url, ((XmlElement)vAssinatura.GetElementsByTagName("SignatureMethod", DSig)[0]).GetAttribute("Algorithm"));
                Assert.Equal(SignedXml.XmlDsigSHA1Url, ((XmlElement)vAssinatura.GetElementsByTagName("DigestMethod", DSig)[0]).GetAttribute("Algorithm"));
            }

            // Assinar de novo troca as assinaturas, sem acumular
            Assinaturas(Assina(vDoc.OuterXml), 2);
        }

        [Fact]
        public void CTeEEventoCTeAssinamOElementoInf()
        {
            const string vChave = "43261212345678000195570010000000011000000017";
            XmlDocument vLote = Assina("<enviCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"3.00\"><idLote>1</idLote><CTe><infCte Id=\"CTe" +
                                       vChave + "\" versao=\"3.00\"><ide><cCT>00000001</cCT></ide></infCte></CTe></enviCTe>");
            // Inside an enviCTe batch the signature is expected in CTe, the parent of infCte.
            XmlElement vAssinatura = Assinaturas(vLote, 1)[0];
            Assert.Equal("CTe", vAssinatura.ParentNode.LocalName);
            Assert.Equal("#CTe" + vChave, Referencia(vAssinatura));

            // Here infEvento is a direct child of the root, so the signature's parent must be the
            // eventoCTe root itself.
            XmlDocument vEvento = Assina("<eventoCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"3.00\"><infEvento Id=\"ID110111" + vChave +
                                         "01\"><chCTe>" + vChave + "</chCTe><tpEvento>110111</tpEvento></infEvento></eventoCTe>");
            vAssinatura = Assinaturas(vEvento, 1)[0];
            Assert.Equal("eventoCTe", vAssinatura.ParentNode.LocalName);
            Assert.Equal("#ID110111" + vChave + "01", Referencia(vAssinatura));
        }

        [Fact]
        public void InutilizacaoAssinaInfInut()
        {
            XmlDocument vDoc = Assina("<inutNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><infInut Id=\"ID43261234567800019555001000000010000000020\">" +
                                      "<tpAmb>2</tpAmb><xServ>INUTILIZAR</xServ></infInut></inutNFe>");
            XmlElement vAssinatura = Assinaturas(vDoc, 1)[0];
            // As with eventoCTe, the Id element hangs off the root, so inutNFe receives the
            // signature.
            Assert.Equal("inutNFe", vAssinatura.ParentNode.LocalName);
            Assert.Equal("#ID43261234567800019555001000000010000000020", Referencia(vAssinatura));
        }

        [Fact]
        public void AssinaturaGenericaPorIdOuDocumentoInteiro()
        {
            // Um único elemento com Id: a assinatura o referencia e fica junto dele
            XmlDocument vEvento = Assina("<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><idLote>1</idLote><evento versao=\"1.00\">" +
                                         "<infEvento Id=\"ID1101104326121234567800019555001000000001100000001101\"><tpEvento>110110</tpEvento></infEvento></evento></envEvento>");
            XmlElement vAssinatura = Assinaturas(vEvento, 1)[0];
            // The signature goes to evento, the parent of the element carrying Id, not to the
            // envEvento root.
            Assert.Equal("evento", vAssinatura.ParentNode.LocalName);
            Assert.Equal("#ID1101104326121234567800019555001000000001100000001101", Referencia(vAssinatura));
            Assinaturas(Assina(vEvento.OuterXml), 1);

            // Nenhum Id: o documento inteiro, com a assinatura na raiz; as antigas saem todas
            XmlDocument vLivro = Assina("<Livro><Registro>1</Registro></Livro>");
            vAssinatura = Assinaturas(vLivro, 1)[0];
            Assert.Equal("Livro", vAssinatura.ParentNode.LocalName);
            // An empty URI references the whole document, which is why the signature lands on the
            // root.
            Assert.Equal("", Referencia(vAssinatura));
            // Appends a copy of the signature so the input carries two; re-signing must still
            // leave exactly one that verifies.
            vLivro.DocumentElement.AppendChild(vAssinatura.Clone());
            Assinaturas(Assina(vLivro.OuterXml), 1);
        }

        [Fact]
        public void CertificadoForaDasRegrasNaoAssina()
        {
            // Each case holds a name, the OpenSSL extension text, an optional validity start and
            // end, and the expected message; {0} becomes the rejected Subject, and a message
            // without {0} is compared unchanged.
            string vPadrao = CertificadoFixture.Extensoes;
            DateTime vAgora = DateTime.UtcNow;
            var vCasos = new List<Tuple<string, string, DateTime?, DateTime?, string>>
            {
                Tuple.Create("expirado", vPadrao, (DateTime?)vAgora.AddDays(-30), (DateTime?)vAgora.AddDays(-1), "Certificado expirado"),
                Tuple.Create("futuro", vPadrao, (DateTime?)vAgora.AddDays(30), (DateTime?)vAgora.AddDays(365), "O período de validade do certificado '{0}' não iniciou ou já expirou.\r\n"),
                Tuple.Create("ac", vPadrao.Replace("CA:FALSE", "CA:TRUE"), (DateTime?)null, (DateTime?)null, "{0}' não é um certificado de Entidade Final.\r\n"),
                Tuple.Create("uso", vPadrao.Replace(",nonRepudiation", ""), (DateTime?)null, (DateTime?)null, "Certificado '{0}' não possui finalidade de Assinatura Digital e/ou Não-Repúdio.\r\n"),
                Tuple.Create("semcrl", vPadrao.Replace("crlDistributionPoints=URI:http://127.0.0.1/ac.crl", ""), (DateTime?)null, (DateTime?)null, "{0}' não possui pontos de distribuição da lista de certificados revogados.\r\n"),
                Tuple.Create("semcnpj", vPadrao.Replace("otherName:2.16.76.1.3.3;PRINTABLESTRING:12345678000195", "email:teste@empresa.com.br"), (DateTime?)null, (DateTime?)null, "{0}' não possui CNPJ (OID=2.16.76.1.3.3).\r\n"),
                Tuple.Create("semchave", vPadrao, (DateTime?)null, (DateTime?)null, "Certificado '{0}' não possui CHAVE PRIVADA.")
            };

            foreach (var vCaso in vCasos)
            {
                // Null dates make CriaPfx use its default validity, from yesterday to one year
                // ahead.
                string vPfx = vFixture.CriaPfx(vCaso.Item1, vCaso.Item2, vCaso.Item3, vCaso.Item4);
                X509Certificate2 vRecusado = new X509Certificate2(vPfx, CertificadoFixture.Senha);
                if (vCaso.Item1 == "semchave")
                {
                    // For semchave only the public part (RawData) goes into the CurrentUser My
                    // store, so the Subject is found but has no private key.
                    X509Store vStore = new X509Store("My", StoreLocation.CurrentUser);
                    vStore.Open(OpenFlags.ReadWrite);
                    vStore.Add(new X509Certificate2(vRecusado.RawData));
                    vStore.Close();
                }
                else
                    Assert.Equal("Certificado instalado com sucesso!", vFixture.Comunicador.ManipulaCertificado("I", vPfx, CertificadoFixture.Senha, ""));
                try
                {
                    string vXml = "<Livro><Registro>1</Registro></Livro>";
                    // xUnit's Assert.Throws requires exactly System.Exception, not a derived type,
                    // and the message must match character for character, including the trailing
                    // \r\n in most cases.
                    Exception vErro = Assert.Throws<Exception>(() => AssinaturaNFE.AssinaNFE(vRecusado.Subject, ref vXml));
                    Assert.Equal(string.Format(vCaso.Item5, vRecusado.Subject), vErro.Message);
                }
                finally
                {
                    // Removal runs in finally so a failed assertion does not leave the rejected
                    // certificate installed for later cases or tests.
                    vFixture.Comunicador.ManipulaCertificado("D", "", "", vRecusado.Subject);
                }
            }
        }

        [Fact]
        public void CertificadoNaoInstaladoFalhaNomeandoOSubject()
        {
            // The unknown Subject must surface as a plain Exception; Contains lets other text
            // surround the lookup message.
            Exception vErro = Assert.Throws<Exception>(() => vFixture.Comunicador.EnviaXMLSefaz(6,
                "<consStatServ xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><tpAmb>2</tpAmb><cUF>43</cUF><xServ>STATUS</xServ></consStatServ>",
                "", "SefazVirtual.RS", "http://127.0.0.1:1/", "", "CN=NAO INSTALADO", true, 4, "S", "", "", ""));
            Assert.Contains("O Certificado não foi localizado. Nome do Certificado: CN=NAO INSTALADO", vErro.Message);
        }
    }
}
