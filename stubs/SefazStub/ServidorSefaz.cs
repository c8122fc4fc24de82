/*
 * Stand-in for the tax offices' (SEFAZ) web services of NF-e 4.00, CT-e 3.00 and MDF-e 3.00,
 * with the national NF-e services (recipient query, download, DF-e distribution).
 * It serves http://127.0.0.1:<port>/ with HttpListener, reads the SOAP 1.2 envelope,
 * picks the service by the root element of the message and answers, in the result element
 * that the service's WSDL names, the reply element of the real service, built from the request
 * as the "Manual de Orientação do Contribuinte" lays it out. Lots get a receipt number; their
 * documents are authorised and remembered, so receipt, protocol, download and distribution
 * queries answer from what was sent. Signatures are not checked. A GET answers 200.
 *   mono SefazStub.exe <port>
 * or, in-process: new ServidorSefaz().Inicia(port) ... Para(). Each instance keeps its own lots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace SefazStub
{
    public class ServidorSefaz
    {
        private const string VerAplic = "SefazStub_1.00";
        private const string CodigosUF = "RO11AC12AM13RR14PA15AP16TO17MA21PI22CE23RN24PB25PE26AL27SE28BA29MG31ES32RJ33SP35PR41SC42RS43MS50MT51GO52DF53";

        // elemento raiz da mensagem -> elemento de resultado do WSDL
        private static readonly Dictionary<string, string> vResultados = new Dictionary<string, string>
        {
            { "consStatServ", "nfeResultMsg" }, { "enviNFe", "nfeResultMsg" }, { "consReciNFe", "nfeResultMsg" },
            { "consSitNFe", "nfeResultMsg" }, { "inutNFe", "nfeResultMsg" }, { "ConsCad", "nfeResultMsg" },
            { "envEvento", "nfeResultMsg" }, { "consNFeDest", "nfeConsultaNFDestResult" },
            { "downloadNFe", "nfeDownloadNFResult" }, { "distDFeInt", "nfeDistDFeInteresseResponse/nfeDistDFeInteresseResult" },
            { "enviCTe", "cteRecepcaoLoteResult" }, { "consReciCTe", "cteRetRecepcaoResult" }, { "consSitCTe", "cteConsultaCTResult" },
            { "cancCTe", "cteCancelamentoCTResult" }, { "inutCTe", "cteInutilizacaoCTResult" },
            { "consStatServCte", "cteStatusServicoCTResult" }, { "eventoCTe", "cteRecepcaoEventoResult" }, { "CTeOS", "cteRecepcaoOSResult" },
            { "enviMDFe", "mdfeRecepcaoLoteResult" }, { "consReciMDFe", "mdfeRetRecepcaoResult" }, { "consSitMDFe", "mdfeConsultaMDFResult" },
            { "eventoMDFe", "mdfeRecepcaoEventoResult" }, { "consStatServMDFe", "mdfeStatusServicoMDFResult" }
        };

        private HttpListener vListener;
        private readonly XmlDocument vDoc = new XmlDocument();
        private readonly Dictionary<string, List<XmlElement>> vLotes = new Dictionary<string, List<XmlElement>>();
        private readonly Dictionary<string, XmlElement> vProtocolos = new Dictionary<string, XmlElement>();
        private readonly List<XmlElement> vNotas = new List<XmlElement>();   // nfeProc autorizados; NSU = posição + 1
        private long vSequencia;

        // família da mensagem em curso
        private string vNs, vTipo, vArtigo, vCabecUF;

        public void Inicia(int pPorta)
        {
            vListener = new HttpListener();
            // The real SEFAZ services are reached over HTTPS with an ICP-Brasil client certificate
            // (mutual TLS). This stub listens on plain HTTP on the loopback address and asks for
            // no certificate.
            vListener.Prefixes.Add("http://127.0.0.1:" + pPorta + "/");
            vListener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            vListener.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext vContexto;
                try
                {
                    vContexto = vListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Responde(vContexto);
                }
                catch (Exception ex)
                {
                    vContexto.Response.StatusCode = 400;
                    Console.Error.WriteLine(ex.Message);
                }
                vContexto.Response.Close();
            }
        }

        private void Responde(HttpListenerContext pContexto)
        {
            HttpListenerResponse vResposta = pContexto.Response;
            if (pContexto.Request.HttpMethod != "POST")
            {
                Escreve(vResposta, "text/plain", Encoding.UTF8.GetBytes("SefazStub"));
                return;
            }

            XmlDocument vPedido = new XmlDocument();
            vPedido.Load(pContexto.Request.InputStream);
            string vSoapNs = vPedido.DocumentElement.NamespaceURI;
            XmlElement vCabec = Filho(vPedido.DocumentElement, "Header");
            XmlElement vCorpo = Filho(vPedido.DocumentElement, "Body");
            XmlElement vMsg = null;
            foreach (XmlElement vEl in vCorpo.GetElementsByTagName("*"))
            {
                if (vResultados.ContainsKey(vEl.LocalName))
                {
                    vMsg = vEl;
                    break;
                }
            }

            XmlElement vRetorno = null;
            string vFalha = null;
            if (vMsg == null)
                vFalha = "Mensagem não reconhecida: " + vCorpo.InnerXml;
            else
            {
                vNs = vMsg.NamespaceURI;
                vTipo = vNs.EndsWith("/cte") ? "CTe" : vNs.EndsWith("/mdfe") ? "MDFe" : "NFe";
                vArtigo = vTipo == "CTe" ? "o CT-e" : vTipo == "MDFe" ? "o MDF-e" : "a NF-e";
                vCabecUF = vCabec == null ? null : V(vCabec, "cUF");
                try
                {
                    vRetorno = Processa(vMsg);
                }
                catch (Exception ex)
                {
                    vFalha = ex.Message;
                }
            }

            using (MemoryStream vSaida = new MemoryStream())
            {
                using (XmlWriter vXml = XmlWriter.Create(vSaida, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    vXml.WriteStartElement("soap", "Envelope", vSoapNs);
                    if (vCabec != null && vRetorno != null)
                        vCabec.WriteTo(vXml);
                    vXml.WriteStartElement("soap", "Body", vSoapNs);
                    if (vRetorno != null)
                    {
                        string vServicoNs = ((XmlElement)vCorpo.SelectSingleNode("*")).NamespaceURI;
                        string[] vNomes = vResultados[vMsg.LocalName].Split('/');
                        foreach (string vNome in vNomes)
                            vXml.WriteStartElement(vNome, vServicoNs);
                        vRetorno.WriteTo(vXml);
                        foreach (string vNome in vNomes)
                            vXml.WriteEndElement();
                    }
                    else
                    {
                        vResposta.StatusCode = 500;
                        vXml.WriteStartElement("soap", "Fault", vSoapNs);
                        vXml.WriteStartElement("soap", "Code", vSoapNs);
                        vXml.WriteElementString("soap", "Value", vSoapNs, "soap:Receiver");
                        vXml.WriteEndElement();
                        vXml.WriteStartElement("soap", "Reason", vSoapNs);
                        vXml.WriteStartElement("soap", "Text", vSoapNs);
                        vXml.WriteAttributeString("xml", "lang", null, "pt-BR");
                        vXml.WriteString(vFalha);
                        vXml.WriteEndElement();
                        vXml.WriteEndElement();
                        vXml.WriteEndElement();
                    }
                    vXml.WriteEndElement();
                    vXml.WriteEndElement();
                }
                Escreve(vResposta, "application/soap+xml; charset=utf-8", vSaida.ToArray());
            }
        }

        private static void Escreve(HttpListenerResponse pResposta, string pTipo, byte[] pDados)
        {
            pResposta.ContentType = pTipo;
            pResposta.ContentLength64 = pDados.Length;
            pResposta.OutputStream.Write(pDados, 0, pDados.Length);
        }

        private XmlElement Processa(XmlElement pMsg)
        {
            string vVersao = pMsg.GetAttribute("versao");
            string vTpAmb = V(pMsg, "tpAmb");
            string vChave = V(pMsg, "ch" + vTipo);
            switch (pMsg.LocalName)
            {
                case "consStatServ":
                case "consStatServCte":
                case "consStatServMDFe":
                    // This stub always answers cStat 107 with tMed 1, whatever happens. The real
                    // service reports its actual operating state and its measured average response
                    // time in seconds.
                    return El("retConsStatServ" + (vTipo == "NFe" ? "" : vTipo == "CTe" ? "Cte" : "MDFe"), "@versao", vVersao, "tpAmb", vTpAmb,
                              "verAplic", VerAplic, "cStat", "107", "xMotivo", "Serviço em Operação", "cUF", V(pMsg, "cUF") ?? vCabecUF,
                              "dhRecbto", Agora(), "tMed", "1");

                case "enviNFe":
                case "enviCTe":
                case "enviMDFe":
                    return Lote(pMsg, vVersao, vTpAmb);

                case "consReciNFe":
                case "consReciCTe":
                case "consReciMDFe":
                    {
                        string vRecibo = V(pMsg, "nRec");
                        List<XmlElement> vLote;
                        bool vAchou = vLotes.TryGetValue(vRecibo, out vLote);
                        // A known receipt always gives 104 here, because the protocols were stored
                        // when the lot was sent. The real service can also answer 105 (lot still
                        // being processed).
                        return El("retConsReci" + vTipo, "@versao", vVersao, "tpAmb", vTpAmb, "verAplic", VerAplic, "nRec", vRecibo,
                                  "cStat", vAchou ? "104" : "106", "xMotivo", vAchou ? "Lote processado" : "Lote não localizado",
                                  "cUF", vRecibo.Substring(0, 2), "dhRecbto", vTipo == "NFe" ? Agora() : null, vLote);
                    }

                case "consSitNFe":
                case "consSitCTe":
                case "consSitMDFe":
                    {
                        XmlElement vProt;
                        bool vAchou = vProtocolos.TryGetValue(vChave, out vProt);
                        // Events are never recorded in this stub, so a stored key keeps answering
                        // 100 even after a cancellation event. The real service reports the
                        // cancelled state and returns the document's registered events with the
                        // situation.
                        return El("retConsSit" + vTipo, "@versao", vVersao, "tpAmb", vTpAmb, "verAplic", VerAplic,
                                  "cStat", vAchou ? "100" : "217",
                                  "xMotivo", vAchou ? "Autorizado o uso d" + vArtigo : "Rejeição: " + vArtigo.Substring(2) + " não consta na base de dados da SEFAZ",
                                  "cUF", vChave.Substring(0, 2), "dhRecbto", vTipo == "NFe" ? Agora() : null,
                                  "chNFe", vTipo == "NFe" ? vChave : null, vProt);
                    }

                case "inutNFe":
                case "inutCTe":
                    {
                        // devolve os campos do pedido (ano, CNPJ, mod, serie, números) com o protocolo
                        XmlElement vInf = El("infInut", "tpAmb", vTpAmb, "verAplic", VerAplic, "cStat", "102",
                                             "xMotivo", "Inutilização de número homologado", "cUF", V(pMsg, "cUF"));
                        foreach (XmlElement vCampo in Filho(pMsg, "infInut").SelectNodes("*"))
                            if (vCampo.LocalName != "tpAmb" && vCampo.LocalName != "xServ" && vCampo.LocalName != "cUF" && vCampo.LocalName != "xJust")
                                vInf.AppendChild(El(vCampo.LocalName)).InnerText = vCampo.InnerText;
                        vInf.AppendChild(El("dhRecbto")).InnerText = Agora();
                        vInf.AppendChild(El("nProt")).InnerText = NovoProtocolo(V(pMsg, "cUF"));
                        return El("retInut" + vTipo, "@versao", vVersao, vInf);
                    }

                case "cancCTe":
                    // The cancellation is homologated even for a key this stub never authorised.
                    // The real service rejects cancellation of a document it does not have.
                    return El("retCancCTe", "@versao", vVersao, El("infCanc", "tpAmb", vTpAmb, "verAplic", VerAplic, "cStat", "101",
                              "xMotivo", "Cancelamento de CT-e homologado", "cUF", vChave.Substring(0, 2), "chCTe", vChave,
                              "dhRecbto", Agora(), "nProt", NovoProtocolo(vChave.Substring(0, 2))));

                case "CTeOS":
                    return El("retCTeOS", "@versao", vVersao, "tpAmb", vTpAmb, "cUF", V(pMsg, "cUF") ?? vCabecUF, "verAplic", VerAplic,
                              "cStat", "100", "xMotivo", "Autorizado o uso do CT-e", Autoriza(pMsg, vVersao));

                case "envEvento":
                    {
                        List<XmlElement> vRets = new List<XmlElement>();
                        foreach (XmlElement vEvento in pMsg.GetElementsByTagName("evento", vNs))
                            vRets.Add(Evento(vEvento, "retEvento"));
                        return El("retEnvEvento", "@versao", vVersao, "idLote", V(pMsg, "idLote"), "tpAmb", vTpAmb, "verAplic", VerAplic,
                                  "cOrgao", V(pMsg, "cOrgao"), "cStat", "128", "xMotivo", "Lote de Evento Processado", vRets);
                    }

                case "eventoCTe":
                case "eventoMDFe":
                    return Evento(pMsg, "retEvento" + vTipo);

                case "ConsCad":
                    return ConsultaCadastro(pMsg, vVersao);

                case "consNFeDest":
                    {
                        string vUltNSU = V(pMsg, "ultNSU");
                        List<XmlElement> vRets = new List<XmlElement>();
                        for (int i = int.Parse(vUltNSU); i < vNotas.Count; i++)
                        {
                            if (!Interessado(vNotas[i], V(pMsg, "CNPJ")))
                                continue;
                            XmlElement vEmit = Filho(Filho(Filho(vNotas[i], "NFe"), "infNFe"), "emit");
                            vRets.Add(El("ret", El("resNFe", "@NSU", (i + 1).ToString(), "chNFe", V(vNotas[i], "chNFe"),
                                      "CNPJ", V(vEmit, "CNPJ"), "CPF", V(vEmit, "CPF"), "xNome", V(vEmit, "xNome"), "IE", V(vEmit, "IE"),
                                      "dEmi", V(vNotas[i], "dhEmi").Substring(0, 10), "tpNF", V(vNotas[i], "tpNF"), "vNF", V(vNotas[i], "vNF"),
                                      "digVal", V(vNotas[i], "digVal"), "dhRecbto", V(vNotas[i], "dhRecbto"), "cSitNFe", "1", "cSitConf", "0")));
                            vUltNSU = (i + 1).ToString();
                        }
                        // This stub always sets indCont to 0 and lists every matching note in one
                        // reply. The real service limits each reply and sets indCont to 1 when
                        // more documents remain.
                        return El("retConsNFeDest", "@versao", vVersao, "tpAmb", vTpAmb, "verAplic", VerAplic,
                                  "cStat", vRets.Count > 0 ? "138" : "137",
                                  "xMotivo", vRets.Count > 0 ? "Documento localizado para o destinatário" : "Nenhum documento localizado para o destinatário",
                                  "dhResp", Agora(), "indCont", "0", "ultNSU", vUltNSU, vRets);
                    }

                case "downloadNFe":
                    {
                        List<XmlElement> vRets = new List<XmlElement>();
                        foreach (XmlElement vCh in pMsg.GetElementsByTagName("chNFe", vNs))
                        {
                            XmlElement vNota = vNotas.Find(n => V(n, "chNFe") == vCh.InnerText && Interessado(n, V(pMsg, "CNPJ")));
                            vRets.Add(El("retNFe", "chNFe", vCh.InnerText, "cStat", vNota != null ? "140" : "217",
                                         "xMotivo", vNota != null ? "Download disponibilizado" : "Rejeição: NF-e não consta na base de dados da SEFAZ",
                                         vNota == null ? null : El("procNFe", vNota)));
                        }
                        return El("retDownloadNFe", "@versao", vVersao, "tpAmb", vTpAmb, "verAplic", VerAplic, "cStat", "139",
                                  "xMotivo", "Pedido de download processado", "dhResp", Agora(), vRets);
                    }

                case "distDFeInt":
                    return Distribuicao(pMsg, vVersao, vTpAmb);
            }
            return null;
        }

        // Recebe o lote: autoriza cada documento e guarda os protocolos sob um novo recibo;
        // com indSinc=1 (NF-e) devolve já o protocolo.
        private XmlElement Lote(XmlElement pMsg, string pVersao, string pTpAmb)
        {
            List<XmlElement> vDocumentos = new List<XmlElement>();
            foreach (XmlElement vDocumento in pMsg.SelectNodes("*"))
                if (vDocumento.LocalName == vTipo)
                    vDocumentos.Add(vDocumento);
            string vUF = Chave(vDocumentos[0]).Substring(0, 2);

            if (V(pMsg, "indSinc") == "1")
                return El("retEnviNFe", "@versao", pVersao, "tpAmb", pTpAmb, "verAplic", VerAplic,
                          "cStat", vDocumentos.Count == 1 ? "104" : "452",
                          "xMotivo", vDocumentos.Count == 1 ? "Lote processado" : "Rejeição: Solicitada resposta síncrona para Lote com mais de uma NF-e (indSinc=1)",
                          "cUF", vUF, "dhRecbto", Agora(), vDocumentos.Count == 1 ? Autoriza(vDocumentos[0], pVersao) : null);

            List<XmlElement> vProts = vDocumentos.ConvertAll(d => Autoriza(d, pVersao));
            string vRecibo = vUF + "1" + (++vSequencia).ToString("D12");
            vLotes[vRecibo] = vProts;
            if (vTipo == "NFe")
                return El("retEnviNFe", "@versao", pVersao, "tpAmb", pTpAmb, "verAplic", VerAplic, "cStat", "103",
                          "xMotivo", "Lote recebido com sucesso", "cUF", vUF, "dhRecbto", Agora(),
                          El("infRec", "nRec", vRecibo, "tMed", "1"));
            return El("retEnvi" + (vTipo == "CTe" ? "Cte" : vTipo), "@versao", pVersao, "tpAmb", pTpAmb, "cUF", vUF, "verAplic", VerAplic,
                      "cStat", "103", "xMotivo", "Lote recebido com sucesso",
                      El("infRec", "nRec", vRecibo, "dhRecbto", Agora(), "tMed", "1"));
        }

        // Protocolo de autorização (protNFe/protCTe/protMDFe) de um documento; a NF-e fica para a distribuição.
        private XmlElement Autoriza(XmlElement pDocumento, string pVersao)
        {
            string vChave = Chave(pDocumento);
            XmlElement vProt = El("prot" + vTipo, "@versao", pVersao, El("infProt", "tpAmb", V(pDocumento, "tpAmb"), "verAplic", VerAplic,
                                  "ch" + vTipo, vChave, "dhRecbto", Agora(), "nProt", NovoProtocolo(vChave.Substring(0, 2)),
                                  "digVal", V(pDocumento, "DigestValue"), "cStat", "100", "xMotivo", "Autorizado o uso d" + vArtigo));
            vProtocolos[vChave] = vProt;
            if (vTipo == "NFe")
                vNotas.Add(El("nfeProc", "@versao", pVersao, pDocumento, vProt));
            return vProt;
        }

        // Chave de acesso: o Id de infNFe/infCte/infMDFe sem o prefixo.
        private static string Chave(XmlElement pDocumento)
        {
            string vId = ((XmlElement)pDocumento.SelectSingleNode("*")).GetAttribute("Id");
            return vId.Substring(vId.Length - 44);
        }

        private XmlElement Evento(XmlElement pEvento, string pRetorno)
        {
            string vChave = V(pEvento, "ch" + vTipo);
            // Every event gets 135 here, for any key, and nothing is kept. The real service
            // rejects events for documents missing from its base and stores accepted events for
            // later queries.
            return El(pRetorno, "@versao", pEvento.GetAttribute("versao"), El("infEvento", "tpAmb", V(pEvento, "tpAmb"), "verAplic", VerAplic,
                      "cOrgao", V(pEvento, "cOrgao"), "cStat", "135", "xMotivo", "Evento registrado e vinculado a " + vArtigo.Substring(2),
                      "ch" + vTipo, vChave, "tpEvento", V(pEvento, "tpEvento"), "xEvento", V(pEvento, "descEvento"),
                      "nSeqEvento", V(pEvento, "nSeqEvento"), "dhRegEvento", Agora(), "nProt", NovoProtocolo(vChave.Substring(0, 2))));
        }

        // Cadastro: um contribuinte, com o nome e a IE que a SEFAZ conhece das NF-e que ele emitiu.
        private XmlElement ConsultaCadastro(XmlElement pMsg, string pVersao)
        {
            string vUF = V(pMsg, "UF"), vCNPJ = V(pMsg, "CNPJ"), vCPF = V(pMsg, "CPF"), vIE = V(pMsg, "IE");
            XmlElement vEmit = null;
            foreach (XmlElement vNota in vNotas)
            {
                XmlElement vE = Filho(Filho(Filho(vNota, "NFe"), "infNFe"), "emit");
                if ((vCNPJ != null && V(vE, "CNPJ") == vCNPJ) || (vCPF != null && V(vE, "CPF") == vCPF) || (vIE != null && V(vE, "IE") == vIE))
                    vEmit = vE;
            }
            string vDocumento = vCNPJ ?? vCPF ?? vIE;
            // This stub always reports one active contributor. When no stored NF-e matches, it
            // makes up the name and sets the IE to ISENTO. The real service answers from the state
            // register and can report that no contributor was found.
            return El("retConsCad", "@versao", pVersao, El("infCons", "verAplic", VerAplic, "cStat", "111",
                      "xMotivo", "Consulta cadastro com uma ocorrência", "UF", vUF, "IE", vIE, "CNPJ", vCNPJ, "CPF", vCPF,
                      "dhCons", Agora(), "cUF", CodigosUF.Substring(CodigosUF.IndexOf(vUF) + 2, 2),
                      El("infCad", "IE", vIE ?? (vEmit == null ? "ISENTO" : V(vEmit, "IE")),
                         "CNPJ", vCNPJ ?? (vEmit == null ? null : V(vEmit, "CNPJ")), "CPF", vCPF, "UF", vUF, "cSit", "1",
                         "indCredNFe", "1", "indCredCTe", "4",
                         "xNome", vEmit == null ? "CONTRIBUINTE " + vDocumento : V(vEmit, "xNome"))));
        }

        // Distribuição de DF-e: as NF-e autorizadas de interesse do CNPJ/CPF, após o ultNSU, pelo NSU ou pela chave.
        private XmlElement Distribuicao(XmlElement pMsg, string pVersao, string pTpAmb)
        {
            string vInteressado = V(pMsg, "CNPJ") ?? V(pMsg, "CPF");
            string vUltNSU = V(pMsg, "ultNSU");
            string vNSU = V(pMsg, "NSU");
            string vChave = V(pMsg, "chNFe");
            List<XmlElement> vDocs = new List<XmlElement>();
            long vUltimo = vUltNSU == null ? 0 : long.Parse(vUltNSU);
            for (int i = 0; i < vNotas.Count; i++)
            {
                bool vPedido = vChave != null ? V(vNotas[i], "chNFe") == vChave : vNSU != null ? i + 1 == long.Parse(vNSU) : i + 1 > vUltimo;
                if (!vPedido || !Interessado(vNotas[i], vInteressado))
                    continue;
                // Here the NSU is the note's position in one list shared by all parties, and
                // maxNSU counts every stored note. There is also no limit on docZip items per
                // reply. The national service numbers NSUs per interested party, returns at most
                // 50 documents per call and also distributes summaries and events.
                vDocs.Add(El("docZip", "@NSU", (i + 1).ToString("D15"), "@schema", "procNFe_v" + vNotas[i].GetAttribute("versao") + ".xsd"));
                vDocs[vDocs.Count - 1].InnerText = Compacta(vNotas[i].OuterXml);
                if (vChave == null && vNSU == null)
                    vUltimo = i + 1;
            }
            return El("retDistDFeInt", "@versao", pVersao, "tpAmb", pTpAmb, "verAplic", VerAplic,
                      "cStat", vDocs.Count > 0 ? "138" : "137",
                      "xMotivo", vDocs.Count > 0 ? "Documento(s) localizado(s)" : "Nenhum documento localizado",
                      "dhResp", Agora(), "ultNSU", vUltimo.ToString("D15"), "maxNSU", vNotas.Count.ToString("D15"),
                      vDocs.Count > 0 ? El("loteDistDFeInt", vDocs) : null);
        }

        // A NF-e interessa ao destinatário e a quem está em autXML.
        private static bool Interessado(XmlElement pNota, string pDocumento)
        {
            foreach (XmlElement vEl in pNota.GetElementsByTagName("*"))
                if ((vEl.LocalName == "dest" || vEl.LocalName == "autXML") && (V(vEl, "CNPJ") ?? V(vEl, "CPF")) == pDocumento)
                    return true;
            return false;
        }

        private static string Compacta(string pXml)
        {
            using (MemoryStream vSaida = new MemoryStream())
            {
                using (GZipStream vZip = new GZipStream(vSaida, CompressionMode.Compress))
                {
                    byte[] vDados = Encoding.UTF8.GetBytes(pXml);
                    vZip.Write(vDados, 0, vDados.Length);
                }
                return Convert.ToBase64String(vSaida.ToArray());
            }
        }

        // Protocolo de 15 dígitos: tipo de autorizador, cUF, ano e sequência.
        private string NovoProtocolo(string pUF)
        {
            return "1" + pUF + DateTime.Now.ToString("yy") + (++vSequencia).ToString("D10");
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        private static string V(XmlElement pEl, string pNome)
        {
            XmlNodeList vLista = pEl.GetElementsByTagName(pNome, "*");
            return vLista.Count > 0 ? vLista[0].InnerText : null;
        }

        private static XmlElement Filho(XmlElement pEl, string pNome)
        {
            foreach (XmlNode vNo in pEl.ChildNodes)
                if (vNo is XmlElement && vNo.LocalName == pNome)
                    return (XmlElement)vNo;
            return null;
        }

        // Cria o elemento na família em curso. Itens: pares nome/valor (valor null omite; "@nome" é atributo),
        // elementos ou listas de elementos, que são copiados.
        private XmlElement El(string pNome, params object[] pItens)
        {
            XmlElement vEl = vDoc.CreateElement(pNome, vNs);
            for (int i = 0; i < pItens.Length; i++)
            {
                if (pItens[i] is string vNome)
                {
                    string vValor = (string)pItens[++i];
                    if (vValor == null)
                        continue;
                    if (vNome.StartsWith("@"))
                        vEl.SetAttribute(vNome.Substring(1), vValor);
                    else
                        vEl.AppendChild(vDoc.CreateElement(vNome, vNs)).InnerText = vValor;
                }
                else if (pItens[i] is XmlNode vNo)
                    vEl.AppendChild(vDoc.ImportNode(vNo, true));
                else if (pItens[i] is IEnumerable<XmlNode> vNos)
                    foreach (XmlNode vItem in vNos)
                        vEl.AppendChild(vDoc.ImportNode(vItem, true));
            }
            return vEl;
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            new ServidorSefaz().Inicia(int.Parse(args[0]));
            Console.WriteLine("SefazStub em http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
