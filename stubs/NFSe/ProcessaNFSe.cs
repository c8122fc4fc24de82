// Stand-in for the vendor's NFS-e plug-ins (NFSe_<provedor>.dll), which EnviaNFE loads by name
// (NFSe_ABRASF, NFSe_SAO, NFSe_Download are built from this one source). It calls no web
// service: it answers from the body it is given, with the reply the real service names
// (ABRASF: XxxEnvio -> XxxResposta; São Paulo: PedidoXxx -> RetornoXxx, consultas -> RetornoConsulta)
// and the numbers of the request in it. AssinarXML returns "" when the body is already signed
// and otherwise signs the whole document (enveloped XML-DSig) with the certificate's key.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace NFSe
{
    public class ProcessaNFSe
    {
        private const string cDSig = "http://www.w3.org/2000/09/xmldsig#";

        public string ProcessaTransacao(int pCodTransacao, int pServico, string pUrl, string pSecretaria, string pDirSchema, string pXMLHeader, string pXMLBody, X509Certificate2 pCertificado, bool pTraceProc, string pDefaultProxy, string pEnderecoProxy, string pUsuarioProxy, string pSenhaProxy, string pSchemaLocation, string pMunicipio)
        {
            XmlDocument vPedido = new XmlDocument();
            vPedido.LoadXml(pXMLBody);
            XmlElement vRaizPedido = vPedido.DocumentElement;
            string vNome = vRaizPedido.LocalName;
            XmlDocument vResposta = new XmlDocument();

            // Every request gets a success reply. Real ABRASF services answer a rejected request
            // with ListaMensagemRetorno, which this stub never produces.
            if (vNome.EndsWith("Envio"))
            {
                // ABRASF
                XmlElement vRaiz = Novo(vResposta, vNome.Substring(0, vNome.Length - 5) + "Resposta", "", vRaizPedido.NamespaceURI);
                if (vNome == "EnviarLoteRpsEnvio")
                {
                    Novo(vRaiz, "NumeroLote", Texto(vPedido, "NumeroLote"));
                    Novo(vRaiz, "DataRecebimento", DateTime.Now.ToString("s"));
                    Novo(vRaiz, "Protocolo", Resumo(pXMLBody));
                }
                else if (vNome == "GerarNfseEnvio")
                {
                    XmlElement vLista = Novo(vRaiz, "ListaNfse", "");
                    foreach (XmlElement vRps in Todos(vPedido, "IdentificacaoRps"))
                    {
                        XmlElement vInf = Novo(Novo(Novo(vLista, "CompNfse", ""), "Nfse", ""), "InfNfse", "");
                        Novo(vInf, "Numero", Texto(vRps, "Numero"));
                        Novo(vInf, "CodigoVerificacao", Resumo(vRps.OuterXml).Substring(0, 8));
                        Novo(vInf, "DataEmissao", DateTime.Now.ToString("s"));
                        vInf.AppendChild(vResposta.ImportNode(vRps, true));
                    }
                }
                else if (vNome == "CancelarNfseEnvio")
                {
                    XmlElement vConfirmacao = Novo(Novo(Novo(vRaiz, "RetCancelamento", ""), "NfseCancelamento", ""), "Confirmacao", "");
                    foreach (XmlElement vNfse in Todos(vPedido, "IdentificacaoNfse"))
                        vConfirmacao.AppendChild(vResposta.ImportNode(vNfse, true));
                    Novo(vConfirmacao, "DataHora", DateTime.Now.ToString("s"));
                }
                else
                    Copia(vRaiz, vRaizPedido);
            }
            else if (vNome.StartsWith("Pedido"))
            {
                // São Paulo (local elements unqualified): the Cabecalho echoes the request's one, with Sucesso
                XmlElement vRaiz = Novo(vResposta, vNome.StartsWith("PedidoConsulta") ? "RetornoConsulta" : "Retorno" + vNome.Substring(6), "", vRaizPedido.NamespaceURI);
                XmlElement vCabecalho = Novo(vRaiz, "Cabecalho", "", "");
                vCabecalho.SetAttribute("Versao", "1");
                Novo(vCabecalho, "Sucesso", "true");
                foreach (XmlElement vCabecalhoPedido in Todos(vPedido, "Cabecalho"))
                    Copia(vCabecalho, vCabecalhoPedido);
                if (vNome == "PedidoEnvioLoteRPS")
                {
                    XmlElement vInfo = Novo(vRaiz, "InformacoesLote", "", "");
                    Novo(vInfo, "NumeroLote", Resumo(pXMLBody).Substring(0, 9));
                    Novo(vInfo, "DataEnvioLote", DateTime.Now.ToString("s"));
                    Novo(vInfo, "QtdNotasProcessadas", Todos(vPedido, "RPS").Count.ToString());
                }
                // each RPS becomes a note with its number
                foreach (XmlElement vChaveRps in Todos(vPedido, "ChaveRPS"))
                {
                    XmlElement vChave = Novo(vRaiz, "ChaveNFeRPS", "", "");
                    XmlElement vChaveNFe = Novo(vChave, "ChaveNFe", "");
                    Novo(vChaveNFe, "InscricaoPrestador", Texto(vChaveRps, "InscricaoPrestador"));
                    Novo(vChaveNFe, "NumeroNFe", Texto(vChaveRps, "NumeroRPS"));
                    Novo(vChaveNFe, "CodigoVerificacao", Resumo(vChaveRps.OuterXml).Substring(0, 8));
                    vChave.AppendChild(vResposta.ImportNode(vChaveRps, true));
                }
            }
            else
                throw new Exception("Layout de NFS-e não reconhecido: " + vNome);

            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + vResposta.OuterXml;
        }

        public string AssinarXML(X509Certificate2 pCertificado, string pXML, string pMunicipio, int pServico)
        {
            XmlDocument vDocumento = new XmlDocument();
            vDocumento.PreserveWhitespace = true;
            vDocumento.LoadXml(pXML);
            if (vDocumento.GetElementsByTagName("Signature", cDSig).Count > 0)
                return "";

            SignedXml vSignedXml = new SignedXml(vDocumento);
            vSignedXml.SigningKey = pCertificado.PrivateKey;
            vSignedXml.KeyInfo.AddClause(new KeyInfoX509Data(pCertificado));
            Reference vReferencia = new Reference("");
            vReferencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            vReferencia.AddTransform(new XmlDsigC14NTransform(false));
            vSignedXml.AddReference(vReferencia);
            vSignedXml.ComputeSignature();
            vDocumento.DocumentElement.AppendChild(vDocumento.ImportNode(vSignedXml.GetXml(), true));
            return vDocumento.OuterXml;
        }

        // a new element in the namespace of its parent (or the one given, for the root)
        private static XmlElement Novo(XmlNode pPai, string pNome, string pTexto, string pNamespace = null)
        {
            XmlDocument vDocumento = pPai as XmlDocument ?? pPai.OwnerDocument;
            XmlElement vElemento = vDocumento.CreateElement(pNome, pNamespace ?? pPai.NamespaceURI);
            if (pTexto != "")
                vElemento.InnerText = pTexto;
            pPai.AppendChild(vElemento);
            return vElemento;
        }

        private static void Copia(XmlElement pDestino, XmlElement pOrigem)
        {
            foreach (XmlNode vFilho in pOrigem.ChildNodes)
                if (vFilho is XmlElement && vFilho.NamespaceURI != cDSig)
                    pDestino.AppendChild(pDestino.OwnerDocument.ImportNode(vFilho, true));
        }

        private static XmlNodeList Todos(XmlNode pNo, string pNome)
        {
            return pNo.SelectNodes(".//*[local-name()='" + pNome + "']");
        }

        private static string Texto(XmlNode pNo, string pNome)
        {
            XmlNodeList vNos = Todos(pNo, pNome);
            return vNos.Count == 0 ? "" : vNos[0].InnerText;
        }

        // digits from the SHA-1 of the text: numbers that follow from the request
        private static string Resumo(string pTexto)
        {
            byte[] vHash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(pTexto));
            StringBuilder vNumero = new StringBuilder();
            for (int i = 0; i < 15; i++)
                vNumero.Append(vHash[i] % 10);
            return vNumero.ToString();
        }
    }
}
