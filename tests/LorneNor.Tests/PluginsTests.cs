/*
 * Exercises ComunicadorSefaz.EnviaXMLSefaz through the NFS-e plug-ins, the EFD-Reinf route and the
 * batch certificate file, checking both the reply and the signed XML left in
 * Comunicador.XMLAssinado. Every test shares the CertificadoFixture of the "Certificado"
 * collection, so its Comunicador, Subject and Pfx are the same across tests, and state set on the
 * communicator, such as CodTransacao or the last XMLAssinado, carries from one call to the next.
 * Signatures are verified with SignedXml against the fixture certificate through Confere. Confere
 * also returns the first reference URI, so a test can tell which element each signature covers.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace LorneNor.Tests
{
    /// <summary>
    /// NFS-e pelos plug-ins NFSe_*, EFD-Reinf pela biblioteca nativa e o lote de certificados de
    /// InstalaCertificados.xml, pelo ComunicadorSefaz como o ERP chama.
    /// </summary>
    [Collection("Certificado")]
    public class PluginsTests
    {
        /// <summary>
        /// XML-DSig namespace; passing it to GetElementsByTagName finds only signature elements in
        /// that namespace, not same-named elements of the message schemas.
        /// </summary>
        private const string cDSig = "http://www.w3.org/2000/09/xmldsig#";

        private readonly CertificadoFixture vFixture;
        /// <summary>
        /// Certificate built from the fixture PFX; a signature made under vFixture.Subject verifies
        /// against it only if the signer used this same key pair.
        /// </summary>
        private readonly X509Certificate2 vCertificado;

        public PluginsTests(CertificadoFixture pFixture)
        {
            vFixture = pFixture;
            vCertificado = new X509Certificate2(pFixture.Pfx, CertificadoFixture.Senha);
        }

        /// <summary>
        /// Leaves the URL argument empty, whereas SefazTests passes its local server URL in that
        /// slot. pProcesso selects the service: 14 sends a batch, 16 cancels, 30 consults, and
        /// 35/36 are the Reinf send and query used below.
        /// </summary>
        private string Envia(int pProcesso, string pBody, string pSecretaria, bool pAssina)
        {
            return vFixture.Comunicador.EnviaXMLSefaz(pProcesso, pBody, "", pSecretaria, "", "", vFixture.Subject, pAssina, 1, "S", "", "", "");
        }

        private static XmlDocument Carrega(string pXml)
        {
            XmlDocument vDocumento = new XmlDocument();
            // PreserveWhitespace keeps the text exactly as it was signed; without it whitespace
            // nodes would be dropped and the digests checked in Confere could stop matching.
            vDocumento.PreserveWhitespace = true;
            vDocumento.LoadXml(pXml);
            return vDocumento;
        }

        private static string Texto(XmlDocument pDocumento, string pNome)
        {
            // Matches by local name in any namespace and takes the first match; a missing element
            // gives null, and the InnerText access then throws, failing the test.
            return pDocumento.SelectSingleNode("//*[local-name()='" + pNome + "']").InnerText;
        }

        // confere a assinatura contra o certificado e devolve a URI da sua referência
        private string Confere(XmlDocument pDocumento, XmlElement pAssinatura)
        {
            SignedXml vSignedXml = new SignedXml(pDocumento);
            vSignedXml.LoadXml(pAssinatura);
            // The second argument true verifies only the signature value and skips
            // certificate-chain checks, so a certificate made by the fixture can pass.
            Assert.True(vSignedXml.CheckSignature(vCertificado, true));
            // Only the first Reference is returned. An empty URI means the whole document was
            // signed; a "#id" URI points to the element carrying that Id.
            return ((Reference)vSignedXml.SignedInfo.References[0]).Uri;
        }

        [Fact]
        public void NFSeAbrasfAssinaRpsELoteSemMunicipio()
        {
            // Process 14 with signing on; the reply must echo the batch number of loteRps and
            // carry a 15-digit protocol.
            XmlDocument vResposta = Carrega(Envia(14, Mensagens.Le("loteRps"), "ABRASF.Curitiba", true));
            Assert.Equal("EnviarLoteRpsResposta", vResposta.DocumentElement.LocalName);
            Assert.Equal("12", Texto(vResposta, "NumeroLote"));
            Assert.Matches("^[0-9]{15}$", Texto(vResposta, "Protocolo"));
            // After the call, SSL 3.0 must not be among the protocols enabled on
            // ServicePointManager.
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));

            XmlDocument vAssinado = Carrega(vFixture.Comunicador.XMLAssinado);
            // The signed batch must not carry a municipio attribute on its root.
            Assert.False(vAssinado.DocumentElement.HasAttribute("municipio"));
            XmlNodeList vAssinaturas = vAssinado.GetElementsByTagName("Signature", cDSig);
            // Three signatures in document order: the first two inside the two Rps elements, the
            // last as a direct child of the root for the batch.
            Assert.Equal(3, vAssinaturas.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("Rps", vAssinaturas[i].ParentNode.LocalName);
                // For i = 0 and 1 this builds "#rps101" and "#rps102" by appending i + 1 to
                // "#rps10".
                Assert.Equal("#rps10" + (i + 1), Confere(vAssinado, (XmlElement)vAssinaturas[i]));
            }
            Assert.Same(vAssinado.DocumentElement, vAssinaturas[2].ParentNode);
            Assert.Equal("#lote12", Confere(vAssinado, (XmlElement)vAssinaturas[2]));

            // sem assinatura pelo LorneNor, XMLAssinado traz a do plug-in
            Envia(14, Mensagens.Le("loteRps"), "ABRASF.Curitiba", false);
            // With pAssina false, XMLAssinado must still hold exactly one signature, and its empty
            // URI covers the whole document.
            vAssinado = Carrega(vFixture.Comunicador.XMLAssinado);
            vAssinaturas = vAssinado.GetElementsByTagName("Signature", cDSig);
            Assert.Single(vAssinaturas);
            Assert.Equal("", Confere(vAssinado, (XmlElement)vAssinaturas[0]));

            // o cancelamento reenviado já assinado leva uma assinatura nova, que confere
            Envia(16, "<CancelarNfseEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Pedido><InfPedidoCancelamento Id=\"canc7\"><IdentificacaoNfse>" +
                      "<Numero>7</Numero></IdentificacaoNfse><CodigoCancelamento>1</CodigoCancelamento></InfPedidoCancelamento></Pedido></CancelarNfseEnvio>", "ABRASF.Curitiba", true);
            // The cancellation is sent twice; the second call feeds the first call's XMLAssinado
            // back in with signing on, and the reply must still be CancelarNfseResposta.
            Assert.Equal("CancelarNfseResposta", Carrega(Envia(16, vFixture.Comunicador.XMLAssinado, "ABRASF.Curitiba", true)).DocumentElement.LocalName);
            vAssinado = Carrega(vFixture.Comunicador.XMLAssinado);
            vAssinaturas = vAssinado.GetElementsByTagName("Signature", cDSig);
            // The first signature found must sit inside Pedido and verify with an empty reference
            // URI.
            Assert.Equal("Pedido", vAssinaturas[0].ParentNode.LocalName);
            Assert.Equal("", Confere(vAssinado, (XmlElement)vAssinaturas[0]));
        }

        [Fact]
        public void NFSeSaoPauloAssinaOsRpsEOLoteEConsultaPeloDownload()
        {
            // The text signed for this RPS; the Assinatura element returned in the signed XML must
            // be its RSA-SHA1 PKCS#1 signature in Base64.
            const string vTextoRps = "31000000A  00000000004220240115TNN000000000010000000000000000000010212345678000195";
            // Cabecalho and RPS reset the default namespace to empty, so their children are
            // unqualified while the root stays in the city namespace.
            string vLote = "<PedidoEnvioLoteRPS xmlns=\"http://www.prefeitura.sp.gov.br/nfe\"><Cabecalho Versao=\"1\" xmlns=\"\">" +
                           "<CPFCNPJRemetente><CNPJ>12345678000195</CNPJ></CPFCNPJRemetente><transacao>true</transacao><dtInicio>2024-01-15</dtInicio>" +
                           "<dtFim>2024-01-15</dtFim><QtdRPS>1</QtdRPS><ValorTotalServicos>100.00</ValorTotalServicos></Cabecalho>" +
                           "<RPS xmlns=\"\"><Assinatura>" + vTextoRps + "</Assinatura><ChaveRPS><InscricaoPrestador>31000000</InscricaoPrestador>" +
                           "<SerieRPS>A</SerieRPS><NumeroRPS>42</NumeroRPS></ChaveRPS></RPS></PedidoEnvioLoteRPS>";

            XmlDocument vResposta = Carrega(Envia(14, vLote, "SAO.SaoPaulo", true));
            Assert.Equal("RetornoEnvioLoteRPS", vResposta.DocumentElement.LocalName);
            Assert.Equal("true", Texto(vResposta, "Sucesso"));
            Assert.Equal("1", Texto(vResposta, "QtdNotasProcessadas"));
            Assert.Equal("42", Texto(vResposta, "NumeroNFe"));

            XmlDocument vAssinado = Carrega(vFixture.Comunicador.XMLAssinado);
            byte[] vValor = Convert.FromBase64String(Texto(vAssinado, "Assinatura"));
            // Casts the public key to RSA; the cast throws if the test certificate uses another
            // algorithm.
            RSA vChave = (RSA)vCertificado.PublicKey.Key;
            Assert.True(vChave.VerifyData(Encoding.UTF8.GetBytes(vTextoRps), vValor, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            // The whole-document signature must be the last child of the root, with an empty
            // reference URI.
            XmlElement vAssinatura = (XmlElement)vAssinado.DocumentElement.LastChild;
            Assert.Equal("Signature", vAssinatura.LocalName);
            Assert.Equal("", Confere(vAssinado, vAssinatura));

            string vConsulta = "<PedidoConsultaNFePeriodo xmlns=\"http://www.prefeitura.sp.gov.br/nfe\"><Cabecalho Versao=\"1\" xmlns=\"\">" +
                               "<CPFCNPJRemetente><CNPJ>12345678000195</CNPJ></CPFCNPJRemetente><Inscricao>31000000</Inscricao>" +
                               "<dtInicio>2024-01-01</dtInicio><dtFim>2024-01-31</dtFim><NumeroPagina>1</NumeroPagina></Cabecalho></PedidoConsultaNFePeriodo>";
            // Process 30 through SAOPAULO.Consulta; the reply echoes the requested dtFim, and the
            // request is also signed as a whole document, with that signature as the root's last
            // child.
            vResposta = Carrega(Envia(30, vConsulta, "SAOPAULO.Consulta", true));
            Assert.Equal("RetornoConsulta", vResposta.DocumentElement.LocalName);
            Assert.Equal("2024-01-31", Texto(vResposta, "dtFim"));
            vAssinado = Carrega(vFixture.Comunicador.XMLAssinado);
            Assert.Equal("", Confere(vAssinado, (XmlElement)vAssinado.DocumentElement.LastChild));
        }

        [Fact]
        public void ReinfAssinaValidaEnviaEConsulta()
        {
            // CodTransacao and the process number are both 35 here, matching the "1.35." prefix
            // expected for the protocol.
            vFixture.Comunicador.CodTransacao = 35;
            XmlDocument vResposta = Carrega(Envia(35, Mensagens.Le("reinf"), "Reinf.BR", true));
            XmlNodeList vEventos = vResposta.GetElementsByTagName("evento");
            Assert.Equal(2, vEventos.Count);
            // The id of the second evento is compared as an exact string.
            Assert.Equal("ID1123456780000002024010112000000002", ((XmlElement)vEventos[1]).GetAttribute("id"));
            string vProtocolo = Texto(vResposta, "protocoloEnvio");
            Assert.StartsWith("1.35.", vProtocolo);

            XmlDocument vAssinado = Carrega(vFixture.Comunicador.XMLAssinado);
            // The last child of the signed root must be in the DSig namespace and its whole text
            // must equal the fixture Subject.
            Assert.Equal(vFixture.Subject, vAssinado.DocumentElement.LastChild.InnerText);
            Assert.Equal(cDSig, vAssinado.DocumentElement.LastChild.NamespaceURI);

            // Process 36 without signing queries the batch by the protocol returned from the send;
            // cdResposta 2 is expected for it.
            vResposta = Carrega(Envia(36, "<Reinf><consultaLoteAssincrono><numeroProtocolo>" + vProtocolo +
                                          "</numeroProtocolo></consultaLoteAssincrono></Reinf>", "Reinf.BR", false));
            Assert.Equal(vProtocolo, Texto(vResposta, "protocoloEnvio"));
            Assert.Equal("2", Texto(vResposta, "cdResposta"));
        }

        [Fact]
        public void ReinfRecusadoViraExcecao()
        {
            // A Reinf query with no numeroProtocolo throws Exception whose Message is an XML
            // document; InicioErro names EnviaNFE, and Erro joins a general message and the detail
            // with Environment.NewLine plus a space.
            Exception vErro = Assert.Throws<Exception>(() => Envia(36, "<Reinf><consultaLoteAssincrono/></Reinf>", "Reinf.BR", false));
            XmlDocument vMensagem = Carrega(vErro.Message);
            Assert.Equal("EnviaNFE", Texto(vMensagem, "InicioErro"));
            Assert.Equal("Houve problemas no processamento da transação." + Environment.NewLine + " numeroProtocolo não informado.", Texto(vMensagem, "Erro"));

            // Process 35 with a root other than Reinf fails schema validation, and the reason
            // appears inside Erro.
            vErro = Assert.Throws<Exception>(() => Envia(35, "<ReinfLote/>", "Reinf.BR", false));
            Assert.Contains("Erro na validação do SCHEMA: O elemento raiz ReinfLote não é Reinf.", Texto(Carrega(vErro.Message), "Erro"));
        }

        [Fact]
        public void InstalaCertificadosEmLoteAoCriarOComunicador()
        {
            // The batch file is read from the folder of the assembly holding ComunicadorSefaz, and
            // its result file is written beside it.
            string vDir = Path.GetDirectoryName(typeof(ComunicadorSefaz).Assembly.Location);
            string vEntrada = Path.Combine(vDir, "InstalaCertificados.xml"), vSaida = Path.Combine(vDir, "InstalaCertificados_Resultado.xml");
            string vPfx = Path.Combine(vFixture.Pasta, "lote-e.pfx");
            // Exportable lets the PFX be re-exported under a password containing "&", which the
            // XML entry must write as &amp;.
            X509Certificate2 vLote = new X509Certificate2(vFixture.CriaPfx("lote", CertificadoFixture.Extensoes), CertificadoFixture.Senha, X509KeyStorageFlags.Exportable);
            File.WriteAllBytes(vPfx, vLote.Export(X509ContentType.Pkcs12, "senha&123"));
            string vInstalado = vLote.Subject;
            // A second certificate is installed beforehand so the batch's D entry has something to
            // remove.
            string vPfxRemovido = vFixture.CriaPfx("removido", CertificadoFixture.Extensoes);
            string vRemovido = new X509Certificate2(vPfxRemovido, CertificadoFixture.Senha).Subject;
            Assert.Equal("Certificado instalado com sucesso!", vFixture.Comunicador.ManipulaCertificado("I", vPfxRemovido, CertificadoFixture.Senha, ""));
            try
            {
                // a terceira entrada não tem senha: não herda a da primeira e fica sem Resultado
                File.WriteAllText(vEntrada, "<Certificados><Certificado><Operacao>I</Operacao><Arquivo_Certificado>" + vPfx + "</Arquivo_Certificado>" +
                                  "<Senha>senha&amp;123</Senha></Certificado><Certificado><Operacao>D</Operacao><Subject>" + vRemovido + "</Subject></Certificado>" +
                                  "<Certificado><Operacao>I</Operacao><Arquivo_Certificado>" + vPfx + "</Arquivo_Certificado></Certificado>" +
                                  "<Certificado><Operacao>D</Operacao><Subject>CN=A &amp; B</Subject></Certificado></Certificados>");
                // Constructing a ComunicadorSefaz processes the batch; the test then expects the
                // input file deleted and a Resultado written for each entry that could be
                // processed.
                new ComunicadorSefaz();

                Assert.False(File.Exists(vEntrada));
                XmlNodeList vEntradas = Carrega(File.ReadAllText(vSaida)).GetElementsByTagName("Certificado");
                Assert.Equal("Certificado instalado com sucesso!", vEntradas[0]["Resultado"].InnerText);
                Assert.Equal("Certificado removido com sucesso!", vEntradas[1]["Resultado"].InnerText);
                Assert.Null(vEntradas[2]["Resultado"]);
                // Removing a Subject that is not installed yields a Resultado ending in the
                // unescaped name "CN=A & B".
                Assert.EndsWith("Nome do Certificado: CN=A & B", vEntradas[3]["Resultado"].InnerText);
                Assert.NotNull(X509Utilities.GetCertificateBySubject(vInstalado));
                // GetCertificateBySubject throws when no certificate matches, so this proves the D
                // entry removed it.
                Assert.Throws<Exception>(() => X509Utilities.GetCertificateBySubject(vRemovido));
            }
            finally
            {
                // Removes both certificates and both files whether or not the assertions passed,
                // so a later run does not find them left over.
                vFixture.Comunicador.ManipulaCertificado("D", "", "", vInstalado);
                vFixture.Comunicador.ManipulaCertificado("D", "", "", vRemovido);
                File.Delete(vEntrada);
                File.Delete(vSaida);
            }
        }
    }
}
