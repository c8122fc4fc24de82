/*
 * Runs ValidadorXmlSchema.ValidaSchemaXML on sample messages and checks either the success text or
 * the exception message. Samples are signed with the fixture Subject before validation where the
 * test asks for it. Valida loads the XML into a new XmlDocument and passes an empty pDirSchema.
 * Erro expects that call to throw Exception and returns its Message, so each failing case is
 * checked by how that text starts or what it contains. The last test shows the same schema check
 * running inside EnviaXMLSefaz before anything is sent.
 */
using System;
using System.Xml;
using Xunit;

namespace LorneNor.Tests
{
    /// <summary>
    /// ValidaSchemaXML com os schemas de MegaNFE ao lado da LorneNor.dll (pasta padrão, pDirSchema
    /// vazio).
    /// </summary>
    [Collection("Certificado")]
    public class ValidacaoSchemaTests
    {
        /// <summary>
        /// Success is detected by exact equality with this text.
        /// </summary>
        private const string Sucesso = "Validação do SCHEMA executado com sucesso!";
        private readonly CertificadoFixture vFixture;

        public ValidacaoSchemaTests(CertificadoFixture pFixture)
        {
            vFixture = pFixture;
        }

        private static string Valida(string pXml)
        {
            XmlDocument vDoc = new XmlDocument();
            vDoc.LoadXml(pXml);
            return new ValidadorXmlSchema().ValidaSchemaXML(ref vDoc, "");
        }

        private static string Erro(string pXml)
        {
            return Assert.Throws<Exception>(() => Valida(pXml)).Message;
        }

        [Theory]
        [InlineData("envEventoCanc")]
        [InlineData("envEventoConfRecebto")]
        [InlineData("eventoCTe")]
        [InlineData("enviMDFe")]
        public void MensagemDeExemploAtendeAoSchema(string pNome)
        {
            // Each sample is signed with the fixture Subject first and must then validate.
            Assert.Equal(Sucesso, Valida(Mensagens.Le(pNome, vFixture.Subject)));
        }

        [Fact]
        public void ErroTrazADocumentacaoDaTagEOValorInformado()
        {
            // Shortening nProt breaks its format; the message must add the tag's documentation and
            // the value found in the XML.
            string vErro = Erro(Mensagens.Le("envEventoCanc", vFixture.Subject).Replace("<nProt>143240000000002<", "<nProt>14324<"));
            Assert.StartsWith("Erro na validação do SCHEMA: The 'http://www.portalfiscal.inf.br/nfe:nProt' element", vErro);
            Assert.Contains(" ** Informações da Tag: Número do Protocolo de Status da NF-e", vErro);
            Assert.Contains(" ** Valor informado no XML: 14324", vErro);
        }

        [Fact]
        public void DetalheDoEventoEModalSaoValidadosPeloSeuSchema()
        {
            // detEvento e infModal são abertos no envelope: só o schema do detalhe/modal recusa
            string vErro = Erro(Mensagens.Le("eventoCTe", vFixture.Subject).Replace("<nProt>143240000000003<", "<nProt>1432400<"));
            Assert.StartsWith("Erro na validação do SCHEMA: The 'http://www.portalfiscal.inf.br/cte:nProt' element", vErro);
            Assert.Contains(" ** Informações da Tag: Número do Protocolo de Autorização do CT-e", vErro);

            // A placa with a hyphen must be refused by the MDF-e modal schema.
            vErro = Erro(Mensagens.Le("enviMDFe", vFixture.Subject).Replace("<placa>ABC1D23<", "<placa>ABC-1234<"));
            Assert.StartsWith("Erro na validação do SCHEMA: The 'http://www.portalfiscal.inf.br/mdfe:placa' element", vErro);
            Assert.Contains(" ** Informações da Tag: Placa do veículo", vErro);

            // A four-digit RNTRC must be refused inside the CT-e road modal.
            vErro = Erro(Mensagens.Le("enviCTe", vFixture.Subject).Replace("<RNTRC>12345678<", "<RNTRC>1234<"));
            Assert.StartsWith("Erro na validação do SCHEMA: The 'http://www.portalfiscal.inf.br/cte:RNTRC' element", vErro);

            // carta de correção do CT-e e inclusão de condutor do MDF-e, pelos schemas dos seus detalhes
            string vCCe = Mensagens.Le("eventoCTe", vFixture.Subject).Replace("<tpEvento>110111<", "<tpEvento>110110<")
                .Replace("<evCancCTe><descEvento>Cancelamento</descEvento><nProt>143240000000003</nProt><xJust>Cancelamento por erro de digitacao</xJust></evCancCTe>",
                         "<evCCeCTe><descEvento>Carta de Correcao</descEvento><infCorrecao><grupoAlterado>ide</grupoAlterado><campoAlterado>natOp</campoAlterado>" +
                         "<valorAlterado>PRESTACAO DE SERVICO</valorAlterado></infCorrecao><xCondUso>Conforme o Art. 58-B do CONVENIO/SINIEF 06/89</xCondUso></evCCeCTe>");
            // Event type 110110 with the evCCeCTe detail must pass against the correction-letter
            // schema.
            Assert.Equal(Sucesso, Valida(vCCe));
            string vCondutor = Mensagens.Le("eventoMDFeEnc", vFixture.Subject).Replace("<tpEvento>110112<", "<tpEvento>110114<")
                .Replace("<evEncMDFe><descEvento>Encerramento</descEvento><nProt>943240000000001</nProt><dtEnc>2024-01-16</dtEnc><cUF>42</cUF><cMun>4205407</cMun></evEncMDFe>",
                         "<evIncCondutorMDFe><descEvento>Inclusao Condutor</descEvento><condutor><xNome>MARIA SOUZA</xNome><CPF>98765432100</CPF></condutor></evIncCondutorMDFe>");
            Assert.Equal(Sucesso, Valida(vCondutor));
            // A three-digit CPF inside the condutor detail must be refused by the driver-inclusion
            // schema.
            Assert.StartsWith("Erro na validação do SCHEMA: The 'http://www.portalfiscal.inf.br/mdfe:CPF' element", Erro(vCondutor.Replace("<CPF>98765432100<", "<CPF>987<")));
        }

        [Fact]
        public void SemVersaoSemArquivoDeSchemaOuSemVerificacao()
        {
            // ConsCad returns a no-validation text instead of throwing.
            Assert.Equal("Não há validação de SCHEMA para o XML!", Valida(Mensagens.Le("ConsCad")));
            // Version 3.10 leads to the file name consStatServ_v3.10.xsd, which is not present, so
            // an error ending in one newline is expected.
            Assert.Equal("Erro na validação do SCHEMA: consStatServ_v = 'consStatServ_v3.10.xsd' Arquivo de SCHEMA não encontrado\n",
                         Erro(Mensagens.Le("consStatServ").Replace("versao=\"4.00\"", "versao=\"3.10\"")));
            // Without versao no schema can be picked, and the message ends with two newlines.
            Assert.Equal("Erro na validação do SCHEMA: Não foi possível identificar a versão da mensagem\n\n",
                         Erro(Mensagens.Le("consSitMDFe").Replace(" versao=\"3.00\"", "")));
            // sem o namespace do CT-e, nenhum elemento tem schema: é recusada, não dada por válida
            Assert.StartsWith("Erro na validação do SCHEMA: ", Erro(Mensagens.Le("consStatServCte").Replace(" xmlns=\"http://www.portalfiscal.inf.br/cte\"", "")));
        }

        [Fact]
        public void EnviaXMLSefazRecusaCorpoInvalidoAntesDeEnviar()
        {
            // The URL uses loopback port 1, yet InicioErro must name ValidaSchemaXML, showing the
            // body is rejected before any connection is attempted.
            XmlDocument vErro = new XmlDocument();
            string vCorpo = Mensagens.Le("consStatServ").Replace("<cUF>43<", "<cUF>4<");
            vErro.LoadXml(Assert.Throws<Exception>(() => vFixture.Comunicador.EnviaXMLSefaz(6, vCorpo, "", "SefazVirtual.RS",
                "http://127.0.0.1:1/", "", vFixture.Subject, false, 4, "S", "", "", "")).Message);
            Assert.Equal("ValidaSchemaXML", vErro.SelectSingleNode("/InfoMega/Mensagem/InicioErro").InnerText);
            Assert.Contains("Erro na validação do SCHEMA: The 'http://www.portalfiscal.inf.br/nfe:cUF' element",
                            vErro.SelectSingleNode("/InfoMega/Mensagem/Erro").InnerText);
        }
    }
}
