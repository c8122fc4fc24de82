/*
 * Starts a local SefazStub server and drives ComunicadorSefaz.EnviaXMLSefaz through NF-e, CT-e and
 * MDF-e flows against it, and also checks connection tests, error wrapping and trace logging.
 * SefazFixture is built once for the class through IClassFixture, and its Url is passed on every
 * send. The certificate and communicator come from the shared CertificadoFixture of the
 * "Certificado" collection. Inside a test the calls chain: a batch send returns nRec, which
 * replaces the placeholder in the sample receipt query, and the processed keys are then queried,
 * downloaded or used by events. Steps within a test therefore depend on the order of earlier
 * calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using SefazStub;
using Xunit;

namespace LorneNor.Tests
{
    /// <summary>
    /// Inicia o stand-in das Secretarias numa porta livre de 127.0.0.1.
    /// </summary>
    public class SefazFixture : IDisposable
    {
        private readonly ServidorSefaz vServidor = new ServidorSefaz();
        public readonly string Url;

        public SefazFixture()
        {
            // Port 0 makes the OS pick a free loopback port; the listener only reads that number
            // and is stopped so ServidorSefaz.Inicia can bind it.
            TcpListener vLivre = new TcpListener(IPAddress.Loopback, 0);
            vLivre.Start();
            int vPorta = ((IPEndPoint)vLivre.LocalEndpoint).Port;
            vLivre.Stop();
            vServidor.Inicia(vPorta);
            // The URL keeps a trailing slash and is passed as the endpoint argument of every
            // EnviaXMLSefaz and ValidaSEFAZ call in these tests.
            Url = "http://127.0.0.1:" + vPorta + "/";
        }

        public void Dispose()
        {
            vServidor.Para();
        }
    }

    /// <summary>
    /// Envios pelo ComunicadorSefaz.EnviaXMLSefaz como o ERP os faz: mensagens de exemplo assinadas
    /// onde o serviço pede, validadas pelos schemas e respondidas pelo stand-in.
    /// </summary>
    [Collection("Certificado")]
    public class SefazTests : IClassFixture<SefazFixture>
    {
        /// <summary>
        /// Keys of the two notes in enviNFe; the receipt query must return them in this order.
        /// </summary>
        private const string ChaveNFe1 = "43240112345678000195550010000000011123456780";
        private const string ChaveNFe2 = "43240112345678000195550010000000021234567898";
        /// <summary>
        /// Header passed as pCabecalho on every CT-e call, together with pVersao 3.
        /// </summary>
        private const string CabecCTe = "<cteCabecMsg><cUF>43</cUF><versaoDados>3.00</versaoDados></cteCabecMsg>";
        private const string CabecMDFe = "<mdfeCabecMsg><cUF>43</cUF><versaoDados>3.00</versaoDados></mdfeCabecMsg>";
        private readonly CertificadoFixture vFixture;
        private readonly string vUrl;

        public SefazTests(CertificadoFixture pFixture, SefazFixture pSefaz)
        {
            vFixture = pFixture;
            vUrl = pSefaz.Url;
        }

        /// <summary>
        /// The defaults target NF-e: SefazVirtual.RS, version 4, no header and the fixture Subject.
        /// A reply that is not XML makes LoadXml throw and fails the test.
        /// </summary>
        private XmlDocument Envia(int pProcesso, string pMensagem, bool pAssina, string pSecretaria = "SefazVirtual.RS", int pVersao = 4, string pCabecalho = "", string pCertificado = null)
        {
            XmlDocument vResposta = new XmlDocument();
            vResposta.LoadXml(vFixture.Comunicador.EnviaXMLSefaz(pProcesso, pMensagem, pCabecalho, pSecretaria, vUrl, "", pCertificado ?? vFixture.Subject, pAssina, pVersao, "S", "", "", ""));
            return vResposta;
        }

        private static string Texto(XmlNode pNo, string pTag)
        {
            return Textos(pNo, pTag)[0];
        }

        /// <summary>
        /// Collects every element with that local name at any depth under pNo, in document order;
        /// Texto takes the first and throws IndexOutOfRangeException when there is none.
        /// </summary>
        private static string[] Textos(XmlNode pNo, string pTag)
        {
            return pNo.SelectNodes(".//*[local-name()='" + pTag + "']").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void NFeDoLoteAoDownload()
        {
            // Signed send of the two-note batch; 103 is expected, and the signed XML must hold two
            // signatures.
            XmlDocument vLote = Envia(1, Mensagens.Le("enviNFe"), true);
            Assert.Equal("retEnviNFe", vLote.DocumentElement.Name);
            Assert.Equal("103", Texto(vLote, "cStat"));
            Assert.Equal(2, new XmlDocument { InnerXml = vFixture.Comunicador.XMLAssinado }.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#").Count);
            string vRecibo = Texto(vLote, "nRec");

            // The sample's placeholder receipt is replaced by the nRec returned above, and 104
            // must list both keys; an unknown receipt gets 106 instead.
            XmlDocument vProcessado = Envia(3, Mensagens.Le("consReciNFe").Replace("431000000000001", vRecibo), false);
            Assert.Equal("104", Texto(vProcessado, "cStat"));
            Assert.Equal(new[] { ChaveNFe1, ChaveNFe2 }, Textos(vProcessado, "chNFe"));
            Assert.Equal("106", Texto(Envia(3, Mensagens.Le("consReciNFe").Replace("431000000000001", "439999999999999"), false), "cStat"));

            XmlDocument vSituacao = Envia(2, Mensagens.Le("consSitNFe"), false);
            Assert.Equal("100", Texto(vSituacao, "cStat"));
            // The situation query must return the same protocol that the receipt query gave for
            // the first note.
            Assert.Equal(Textos(vProcessado, "nProt")[0], Texto(vSituacao, "nProt"));
            // Changing only the last character of the first key gives 217.
            Assert.Equal("217", Texto(Envia(2, Mensagens.Le("consSitNFe").Replace(ChaveNFe1, ChaveNFe1.Substring(0, 43) + "9"), false), "cStat"));

            // Serviços nacionais: o destinatário da segunda nota a encontra e a baixa
            string vCabecalho = "<nfeCabecMsg><cUF>43</cUF><versaoDados>1.00</versaoDados></nfeCabecMsg>";
            // Swapping the sample CNPJ for 11222333000181 makes the query come from that party;
            // these national services take version 1.00 in nfeCabecMsg, and only the second note
            // is expected back with 138.
            XmlDocument vDestinadas = Envia(21, Mensagens.Le("consNFeDest").Replace("12345678000195", "11222333000181"), false, pCabecalho: vCabecalho);
            Assert.Equal(new[] { "138", ChaveNFe2 }, new[] { Texto(vDestinadas, "cStat"), Texto(vDestinadas, "chNFe") });

            // The sample key is replaced by ChaveNFe2; the first two cStat values in document
            // order must be 139, then 140.
            XmlDocument vDownload = Envia(22, Mensagens.Le("downloadNFe").Replace("12345678000195", "11222333000181")
                                                 .Replace("42240111222333000181550010000012341345678907", ChaveNFe2), false, pCabecalho: vCabecalho);
            Assert.Equal(new[] { "139", "140" }, Textos(vDownload, "cStat").Take(2));
            Assert.Equal(ChaveNFe2, Texto(vDownload, "chNFe"));

            XmlDocument vDistribuicao = Envia(29, Mensagens.Le("distDFeInt").Replace("12345678000195", "11222333000181"), false);
            // Distribution for the same CNPJ must return 138 and exactly one docZip.
            Assert.Equal(new[] { "138", "1" }, new[] { Texto(vDistribuicao, "cStat"), vDistribuicao.GetElementsByTagName("docZip").Count.ToString() });
        }

        [Fact]
        public void NFeStatusInutilizacaoCadastroECartaDeCorrecao()
        {
            XmlDocument vStatus = Envia(6, Mensagens.Le("consStatServ"), false);
            Assert.Equal("retConsStatServ", vStatus.DocumentElement.Name);
            Assert.Equal(new[] { "2", "107", "43" }, new[] { Texto(vStatus, "tpAmb"), Texto(vStatus, "cStat"), Texto(vStatus, "cUF") });

            XmlDocument vInutilizacao = Envia(5, Mensagens.Le("inutNFe"), true);
            Assert.Equal(new[] { "102", "10", "10" }, new[] { Texto(vInutilizacao, "cStat"), Texto(vInutilizacao, "nNFIni"), Texto(vInutilizacao, "nNFFin") });

            // o Subject com "&amp;", como o PublicaCertificados o escreve, assina e envia
            string vPfx = vFixture.CriaPfx("cia", CertificadoFixture.Extensoes, pEmpresa: "Silva & Filhos");
            string vSubject = new X509Certificate2(vPfx, CertificadoFixture.Senha).Subject;
            Assert.Equal("Certificado instalado com sucesso!", vFixture.Comunicador.ManipulaCertificado("I", vPfx, CertificadoFixture.Senha, ""));
            try
            {
                Assert.Equal("102", Texto(Envia(5, Mensagens.Le("inutNFe"), true, pCertificado: vSubject.Replace("&", "&amp;")), "cStat"));
            }
            finally
            {
                // Deletes the extra certificate even if the send failed.
                vFixture.Comunicador.ManipulaCertificado("D", "", "", vSubject);
            }

            // ConsCad não tem schema: segue sem validação
            XmlDocument vCadastro = Envia(7, Mensagens.Le("ConsCad"), false);
            Assert.Equal(new[] { "111", "12345678000195" }, new[] { Texto(vCadastro, "cStat"), Texto(vCadastro, "CNPJ") });

            // The correction-letter event must give cStat 128 for the batch, then 135 for the
            // event, in that order.
            XmlDocument vEvento = Envia(20, Mensagens.Le("envEventoCCe"), true);
            Assert.Equal(new[] { "128", "135" }, Textos(vEvento, "cStat"));
            Assert.Equal(new[] { "110110", ChaveNFe1 }, new[] { Texto(vEvento, "tpEvento"), Texto(vEvento, "chNFe") });
        }

        [Fact]
        public void ValidaSEFAZRespondeConformeAConexao()
        {
            // "SEFAZ OK" is expected when the server answers; loopback port 1 is expected to
            // refuse, giving an exception starting with the no-connection text.
            Assert.Equal("SEFAZ OK", vFixture.Comunicador.ValidaSEFAZ(vFixture.Subject, vUrl, "S", "", "", ""));
            Exception vErro = Assert.Throws<Exception>(() => vFixture.Comunicador.ValidaSEFAZ(vFixture.Subject, "http://127.0.0.1:1/", "S", "", "", ""));
            Assert.StartsWith("Sem conexão com a SEFAZ.", vErro.Message);
        }

        [Fact]
        public void ProcessoDesconhecidoVoltaComoErroInfoMega()
        {
            // The CodTransacao set here must come back in the error's Transacao element.
            vFixture.Comunicador.CodTransacao = 4242;
            // Process 99 is not mapped, so EnviaXMLSefaz throws Exception whose Message is an
            // InfoMega XML document.
            Exception vErro = Assert.Throws<Exception>(() => Envia(99, Mensagens.Le("consStatServ"), false));
            XmlDocument vInfo = new XmlDocument();
            vInfo.LoadXml(vErro.Message);
            Assert.Equal("InfoMega", vInfo.DocumentElement.Name);
            Assert.Equal(new[] { "EnviaXMLSefaz", "4242", "EnviaNFE" }, new[] { Texto(vInfo, "Rotina"), Texto(vInfo, "Transacao"), Texto(vInfo, "InicioErro") });
            Assert.Contains("Serviço não identificado!", Texto(vInfo, "Erro"));
        }

        [Fact]
        public void MonitoraExecucaoGravaOTrace()
        {
            // The trace file is written beside the library assembly.
            string vTrace = Path.Combine(Path.GetDirectoryName(typeof(ComunicadorSefaz).Assembly.Location), "LorneNorTrace.xml");
            // A random code from 100000 to 999998 (the upper bound is exclusive) keeps this run's
            // Transacao apart from older entries in an existing trace file.
            vFixture.Comunicador.CodTransacao = new Random().Next(100000, 999999);
            vFixture.Comunicador.MonitoraExecucao = true;
            XmlDocument vXml = new XmlDocument();
            try
            {
                Envia(6, Mensagens.Le("consStatServ"), false);
                // Loaded while the file holds the first transaction; after the delete, the second
                // send must create a new file holding only the next code.
                vXml.Load(vTrace);
                // apagado o arquivo, a transação seguinte começa outro
                File.Delete(vTrace);
                vFixture.Comunicador.CodTransacao++;
                Envia(6, Mensagens.Le("consStatServ"), false);
            }
            finally
            {
                // Tracing is switched back off so other tests sharing the communicator do not
                // write trace files.
                vFixture.Comunicador.MonitoraExecucao = false;
            }

            // CodTransacao - 1 is the first transaction's code, because the code was incremented
            // once between the two sends.
            XmlNode vTransacao = vXml.SelectSingleNode("/InfoTrace/Transacao[@Codigo='" + (vFixture.Comunicador.CodTransacao - 1) + "']");
            Assert.NotNull(vTransacao);
            // Rotina entries appear in this order: schema validation, then EnviaNFE, then
            // EnviaXMLSefaz.
            Assert.Equal(new[] { "ValidaSchemaXML", "EnviaNFE", "EnviaXMLSefaz" }, Textos(vTransacao, "Rotina"));
            Assert.Contains("retConsStatServ", vTransacao.LastChild["Resultado"].InnerText);
            vXml.Load(vTrace);
            // The reloaded file must hold exactly one Transacao, with the incremented code, which
            // shows the delete started a new file.
            Assert.Equal(new[] { vFixture.Comunicador.CodTransacao.ToString() }, vXml.SelectNodes("/InfoTrace/Transacao/@Codigo").Cast<XmlNode>().Select(n => n.Value));
        }

        [Fact]
        public void CTeDoLoteAoEvento()
        {
            // Every CT-e call goes to Sefaz.RS with version 3 and CabecCTe.
            XmlDocument vLote = Envia(8, Mensagens.Le("enviCTe"), true, "Sefaz.RS", 3, CabecCTe);
            Assert.Equal(new[] { "retEnviCte", "103" }, new[] { vLote.DocumentElement.Name, Texto(vLote, "cStat") });
            XmlDocument vProcessado = Envia(10, Mensagens.Le("consReciCTe").Replace("431000000000002", Texto(vLote, "nRec")), false, "Sefaz.RS", 3, CabecCTe);
            Assert.Equal(new[] { "104", "43240112345678000195570010000000011123456788" }, new[] { Texto(vProcessado, "cStat"), Texto(vProcessado, "chCTe") });
            // protCTe has its own cStat; searching inside protCTe gives 100, whereas the first
            // cStat in the document is the batch's 104.
            Assert.Equal("100", Texto(vProcessado.GetElementsByTagName("protCTe")[0], "cStat"));
            XmlDocument vSituacao = Envia(9, Mensagens.Le("consSitCTe"), false, "Sefaz.RS", 3, CabecCTe);
            Assert.Equal("100", Texto(vSituacao, "cStat"));

            Assert.Equal("101", Texto(Envia(11, Mensagens.Le("cancCTe"), true, "Sefaz.RS", 3, CabecCTe), "cStat"));
            XmlDocument vInutilizacao = Envia(12, Mensagens.Le("inutCTe"), true, "Sefaz.RS", 3, CabecCTe);
            Assert.Equal(new[] { "102", "10" }, new[] { Texto(vInutilizacao, "cStat"), Texto(vInutilizacao, "nCTIni") });
            XmlDocument vStatus = Envia(13, Mensagens.Le("consStatServCte"), false, "Sefaz.RS", 3, CabecCTe);
            Assert.Equal(new[] { "retConsStatServCte", "107" }, new[] { vStatus.DocumentElement.Name, Texto(vStatus, "cStat") });
            XmlDocument vEvento = Envia(23, Mensagens.Le("eventoCTe"), true, "Sefaz.RS", 3, CabecCTe);
            Assert.Equal(new[] { "retEventoCTe", "135", "110111" }, new[] { vEvento.DocumentElement.Name, Texto(vEvento, "cStat"), Texto(vEvento, "tpEvento") });
        }

        [Fact]
        public void CTeOSAutorizadoConstaNaConsulta()
        {
            const string vChave = "43240112345678000195670010000000011123456780";
            // Process 34 returns authorization 100 directly, without a receipt; the situation
            // query with that key must then also give 100.
            XmlDocument vOS = Envia(34, Mensagens.Le("CTeOS"), true, "Sefaz.RS", 3, CabecCTe);
            Assert.Equal(new[] { "retCTeOS", "100", vChave }, new[] { vOS.DocumentElement.Name, Texto(vOS, "cStat"), Texto(vOS, "chCTe") });
            Assert.Equal("100", Texto(Envia(9, Mensagens.Le("consSitCTe").Replace("43240112345678000195570010000000011123456788", vChave), false, "Sefaz.RS", 3, CabecCTe), "cStat"));
        }

        [Fact]
        public void MDFeDoLoteAoEncerramento()
        {
            XmlDocument vLote = Envia(24, Mensagens.Le("enviMDFe"), true, "Sefaz.RS", 3, CabecMDFe);
            Assert.Equal(new[] { "retEnviMDFe", "103" }, new[] { vLote.DocumentElement.Name, Texto(vLote, "cStat") });
            XmlDocument vProcessado = Envia(25, Mensagens.Le("consReciMDFe").Replace("431000000000003", Texto(vLote, "nRec")), false, "Sefaz.RS", 3, CabecMDFe);
            Assert.Equal(new[] { "104", "43240112345678000195580010000000011123456781" }, new[] { Texto(vProcessado, "cStat"), Texto(vProcessado, "chMDFe") });
            Assert.Equal("100", Texto(Envia(26, Mensagens.Le("consSitMDFe"), false, "Sefaz.RS", 3, CabecMDFe), "cStat"));

            // The cancellation and closure events both go through process 27, and each must get
            // 135.
            foreach (string vEvento in new[] { "eventoMDFeCanc", "eventoMDFeEnc" })
            {
                XmlDocument vRetorno = Envia(27, Mensagens.Le(vEvento), true, "Sefaz.RS", 3, CabecMDFe);
                Assert.Equal(new[] { "retEventoMDFe", "135" }, new[] { vRetorno.DocumentElement.Name, Texto(vRetorno, "cStat") });
            }
            XmlDocument vStatus = Envia(28, Mensagens.Le("consStatServMDFe"), false, "Sefaz.RS", 3, CabecMDFe);
            Assert.Equal(new[] { "retConsStatServMDFe", "107" }, new[] { vStatus.DocumentElement.Name, Texto(vStatus, "cStat") });
        }
    }
}
