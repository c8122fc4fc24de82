/*
 * Sends fiscal-document requests (NF-e, CT-e, MDF-e and NFS-e) to tax-authority web services and
 * keeps the answer text in the static vRespostaWS. ExecutaNFE builds an EnviaNFE, and the
 * constructor does all the work: it prepares the XML body, may sign it, checks it against schemas
 * and finds the certificate by subject. It then picks a web-service proxy type by building its
 * name from the secretaria string, or hands the request to an external assembly or to native
 * functions. The shared helpers ProcessaNfe, ProcessaCte and ProcessaMDFe configure the proxy
 * through reflection and invoke the method chosen for the process number. When an SSL/TLS failure
 * happens under TLS 1.2, the constructor sets vProblemaTLS and runs the whole call once more
 * through ExecutaNFE.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net;
using System.Net.Security;
using System.Xml;
using DiversosCS;
using System.Runtime.InteropServices;

namespace LorneNor
{
    /// <summary>
    /// Executa as transações de comunicação com as Secretaria
    /// </summary>
    public class EnviaNFE
    {
        /// <summary>
        /// Certificate found by GetCertificateBySubject in the constructor. It is handed to every
        /// ProcessaNfe, ProcessaCte and ProcessaMDFe call and to the external NFS-e assemblies as
        /// the client certificate object. The native calls for processes 35 and 36 get the subject
        /// string instead.
        /// </summary>
        X509Certificate2 X509;
        /// <summary>
        /// One-shot flag read by SetaProtocoloTLS12. The constructor's catch sets it to true before
        /// it retries, so that the retry's next SetaProtocoloTLS12 call leaves the protocol at
        /// SystemDefault instead of forcing TLS 1.2. SetaProtocoloTLS12 clears it on every call, so
        /// the flag affects only one call. If the retried path never calls SetaProtocoloTLS12, the
        /// flag stays true until some later call does.
        /// </summary>
        public static bool vProblemaTLS = false;

        /// <summary>
        /// Answer of the last transaction. It is static, so every instance shares it, and each call
        /// overwrites what the previous one left. The constructor empties it first, the dispatch
        /// fills it, and ExecutaNFE returns it. When a TLS retry runs, the inner call's answer is
        /// the one left here.
        /// </summary>
        public static string vRespostaWS;
        /// <summary>
        /// Upper-cased value of the MUNICIPIO attribute taken off the root of an NFS-e body. It is
        /// reset to empty on every constructor run, so processes that skip the NFS-e preparation
        /// pass an empty value to the external assemblies.
        /// </summary>
        public static string vMunicipioNFSE = "";
        /// <summary>
        /// Service version copied from pVersaoServico at the start of the constructor. ProcessaNfe
        /// reads this static field instead of taking a parameter, so it must be set before any
        /// ProcessaNfe call. Values 3 and 4 change both the TLS handling and the web method names
        /// chosen.
        /// </summary>
        public static int vVersaoServico;
        /// <summary>
        /// Part of pSecretaria before its first dot, or the whole string when it has no dot. For
        /// example, "Sefaz.PR" gives "Sefaz". It names the NFS-e assembly to load ("NFSe_" + value)
        /// and is checked against the signing list in TratamentoExclusivoDllNFSe.
        /// </summary>
        public static string vSecretariaNFSe = "";

        /// <summary>
        /// Native entry point used for process 35. It takes the transaction code, the process
        /// number, the URL, the schema folder, the header and body XML, the certificate subject,
        /// the trace flag and the proxy settings. It returns the answer as text, and the
        /// constructor treats any text containing "Erro:" as a failure.
        /// </summary>
        [DllImport("EFDReinf.dll")]
        private extern static string Processar(Int32 codTransacao, Int32 servico, string url, string dirSchema, string xmlHeader, string xmlBody, string certificadoNome, Boolean traceProc, string defaultProxy, string enderecoProxy, string usuarioProxy, string senhaProxy);

        /// <summary>
        /// Native entry point used for process 36. Its argument list matches Processar, and its
        /// text result is checked the same way for the "Erro:" marker.
        /// </summary>
        [DllImport("EFDReinf.dll")]
        private extern static string Consultar(Int32 codTransacao, Int32 servico, string url, string dirSchema, string xmlHeader, string xmlBody, string certificadoNome, Boolean traceProc, string defaultProxy, string enderecoProxy, string usuarioProxy, string senhaProxy);

        /// <summary>
        /// Forces TLS 1.2 for the process-wide ServicePointManager before a web-service call,
        /// unless a retry after an SSL/TLS failure asked to skip it. ProcessaNfe calls it only for
        /// service versions 3 and above. ProcessaCte and ProcessaMDFe call it on every request.
        /// </summary>
        private static void SetaProtocoloTLS12()
        {
            // When vProblemaTLS is true, the protocol the constructor already set (SystemDefault
            // during a retry) is left as it is.
            if (!vProblemaTLS)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch (Exception)
                {
                    // Reached when assigning Tls12 throws. The protocol is then set to the
                    // combined Ssl3 and Tls flags. That combination is not equal to Tls12, so a
                    // later SSL/TLS failure under it does not start the retry in the constructor's
                    // catch.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls;
                }
            }
            // Clears the flag after every call, so a skip requested by one retry never carries
            // over to later transactions.
            vProblemaTLS = false;
        }

        /// <summary>
        /// Runs one NF-e web-service operation through a proxy type known only at run time. It sets
        /// up the proxy, the certificate and the optional header, then picks the web method name
        /// from the process number, the static vVersaoServico and pSecretaria, and invokes it with
        /// the body. It returns the OuterXml of the node the method gives back. For a process
        /// number not handled by the switch, nothing is invoked and the current static vRespostaWS
        /// comes back unchanged.
        /// </summary>
        private static string ProcessaNfe(Int32 pServico, string pUrl, string pXMLBody, string pXMLHeader, string pSecretaria, X509Certificate2 pCertificado, Type pReflection, Type pCabecalho, string pDefaultProxy, string pEnderecoProxy, string pUsuarioProxy, string pSenhaProxy)
        {
            WebProxy vProxy;

            // Only the exact string "S" selects the system default proxy with the credentials of
            // the current process's security context. Any other value, including null or "s",
            // takes the explicit-proxy branch.
            if (pDefaultProxy == "S")
            {
                vProxy = WebProxy.GetDefaultProxy();
                vProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            {
                // Explicit proxy: pEnderecoProxy must be a valid absolute address, because the Uri
                // constructor throws on null, empty or malformed text. That exception reaches the
                // constructor's catch and is reported as an error.
                vProxy = new WebProxy();
                vProxy.Address = new Uri(pEnderecoProxy);
                vProxy.Credentials = new NetworkCredential(pUsuarioProxy, pSenhaProxy);
            }

            // pReflection can be null when none of the constructor's type-name guesses matched.
            // CreateInstance then throws, and the constructor reports it as a failure.
            object vParametro = Activator.CreateInstance(pReflection);

            // The proxy type must expose Url, Proxy, Timeout and ClientCertificates properties
            // with these names. Otherwise GetProperty returns null and the call fails with a null
            // reference. Url always comes from the caller, even when the constructor fell back to
            // another secretaria's type, so the fallback type supplies only the contract and not
            // the endpoint. Timeout gets 60000, and the constructor's catch reports
            // WebExceptionStatus.Timeout separately.
            pReflection.GetProperty("Url").SetValue(vParametro, pUrl, null);
            pReflection.GetProperty("Proxy").SetValue(vParametro, vProxy, null);
            pReflection.GetProperty("Timeout").SetValue(vParametro, 60000, null);
            // The collection is read back from the instance and added to in place. The certificate
            // is attached to the proxy object itself, not passed per call.
            X509CertificateCollection vCertificados = (X509CertificateCollection)pReflection.GetProperty("ClientCertificates").GetValue(vParametro, null);
            vCertificados.Add(pCertificado);

            // Only versions 3 and 4 force TLS 1.2 here. Versions 2 and lower keep the
            // SystemDefault protocol that the constructor set before dispatching.
            if (vVersaoServico >= 3)
            {
                SetaProtocoloTLS12();
            }

            // Clears any validation callback, so server certificates are checked by the
            // framework's default rules for this call.
            ServicePointManager.ServerCertificateValidationCallback = null;

            XmlDocument vRecuperaXML = new XmlDocument();


            // Version 4 callers pass a null header type, so only older services get an nfeCabecMsg
            // object. Both branches load pXMLBody into the same document that is later passed to
            // the web method.
            if (pCabecalho != null)
            {
                object vCabecalhoMsg = Activator.CreateInstance(pCabecalho);

                vRecuperaXML.InnerXml = pXMLBody;
                XmlDocument vXMLCabecalho = new XmlDocument();
                vXMLCabecalho.InnerXml = pXMLHeader;
                XmlNodeList vNLista = vXMLCabecalho.SelectNodes("//*");
                foreach (XmlNode vLista in vNLista)
                {
                    if (vLista.Name == "cUF")
                        pCabecalho.GetProperty("cUF").SetValue(vCabecalhoMsg, vLista.InnerXml, null);

                    if (vLista.Name == "versaoDados")
                        pCabecalho.GetProperty("versaoDados").SetValue(vCabecalhoMsg, vLista.InnerXml, null);
                }

                // The header object is attached through the proxy's nfeCabecMsgValue property. A
                // header type whose proxy lacks that property fails here with a null reference.
                pReflection.GetProperty("nfeCabecMsgValue").SetValue(vParametro, vCabecalhoMsg, null);

            }
            else
            {
                vRecuperaXML.InnerXml = pXMLBody;
            }

            //Executa os serviços ao Sefaz
            switch (pServico)
            {
                // Status service. For version 4, "SefazVirtual.BR" and "Sefaz.SVCAN" receive the
                // body as an XML string (InnerXml), while all others receive the XmlDocument, so
                // their proxies must take a string parameter. Sefaz.BA and Sefaz.PR use
                // nfeStatusServicoNF for version 3 and nfeStatusServicoNF2 otherwise. Every other
                // secretaria below version 4 uses nfeStatusServicoNF2.
                case (int)TpcnEnvio.pnfeStatusServicoNF:
                    //cUFDest, tpAmb, versaoDados, Any

                    if (vVersaoServico == 4)
                    {
                        if (pSecretaria == "SefazVirtual.BR" || pSecretaria == "Sefaz.SVCAN")
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeStatusServicoNF").Invoke(vParametro, new object[] { vRecuperaXML.InnerXml });
                            vRespostaWS = vNode.OuterXml;
                        }
                        else if (pReflection.GetMethod("nfeStatusServicoNF") != null)
                        {
                            // For version 4 outside those two secretarias, the method name is
                            // probed: nfeStatusServicoNF is used if the proxy has it, otherwise
                            // nfeStatusServico4.
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeStatusServicoNF").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                        else
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeStatusServico4").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                    }
                    else if (pSecretaria == "Sefaz.BA")
                    {
                        if (vVersaoServico == 3)
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeStatusServicoNF").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                        else
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeStatusServicoNF2").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                    }
                    else if (pSecretaria == "Sefaz.PR")
                    {
                        if (vVersaoServico == 3)
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeStatusServicoNF").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                        else
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeStatusServicoNF2").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                    }
                    else
                    {
                        // Covers every secretaria other than Sefaz.BA and Sefaz.PR below version
                        // 4, versions 2 and 3 alike. For example, Sefaz.SP at version 3 still
                        // calls nfeStatusServicoNF2.
                        XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeStatusServicoNF2").Invoke(vParametro, new object[] { vRecuperaXML });
                        vRespostaWS = vNode.OuterXml;
                    }
                    break;
                // Registration query. Version 4 calls consultaCadastro, Sefaz.GO below version 4
                // calls cadConsultaCadastro2, and every other secretaria calls consultaCadastro2.
                case (int)TpcnEnvio.pnfeConsultaCadastro:
                    //UF, CNPJ, CPF, IE
                    if (vVersaoServico == 4)
                    {
                        XmlNode vNode = (XmlNode)pReflection.GetMethod("consultaCadastro").Invoke(vParametro, new object[] { vRecuperaXML });
                        vRespostaWS = vNode.OuterXml;
                    }
                    else if (pSecretaria == "Sefaz.GO")
                    {
                        XmlNode vNode = (XmlNode)pReflection.GetMethod("cadConsultaCadastro2").Invoke(vParametro, new object[] { vRecuperaXML });
                        vRespostaWS = vNode.OuterXml;
                    }
                    else
                    {
                        XmlNode vNode = (XmlNode)pReflection.GetMethod("consultaCadastro2").Invoke(vParametro, new object[] { vRecuperaXML });
                        vRespostaWS = vNode.OuterXml;
                    }
                    break;
                // Event reception. Only version 4 together with one of the five listed secretarias
                // calls nfeRecepcaoEventoNF. Every other case, including version 4 for any other
                // secretaria, calls nfeRecepcaoEvento.
                case (int)TpcnEnvio.pnfeRecepcaoEvento:
                    //xmlns:nfe="http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento"
                    //cUFDest, tpAmb, versaoDados, Any
                    if (vVersaoServico == 4 && (pSecretaria == "Sefaz.PR" || pSecretaria == "Sefaz.AN" || pSecretaria == "Sefaz.BA" || pSecretaria == "SefazVirtual.BR" || pSecretaria == "Sefaz.SVCAN"))
                    {
                        XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeRecepcaoEventoNF").Invoke(vParametro, new object[] { vRecuperaXML });
                        vRespostaWS = vNode.OuterXml;
                    }
                    else
                    {
                        XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeRecepcaoEvento").Invoke(vParametro, new object[] { vRecuperaXML });
                        vRespostaWS = vNode.OuterXml;
                    }
                    break;

                // The recipient query, the download and the distribution operations each use one
                // fixed method name, whatever the version or secretaria.
                case (int)TpcnEnvio.pnfeConsultaNfeDest:
                    XmlNode vNode1 = (XmlNode)pReflection.GetMethod("nfeConsultaNFDest").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode1.OuterXml;
                    break;

                case (int)TpcnEnvio.pnfeDownloadNF:
                    XmlNode vNode2 = (XmlNode)pReflection.GetMethod("nfeDownloadNF").Invoke(vParametro, new object[] { vRecuperaXML });

                    vRespostaWS = vNode2.OuterXml;
                    break;

                case (int)TpcnEnvio.pnfeDistDFeInteresse:
                    XmlNode vNode3 = (XmlNode)pReflection.GetMethod("nfeDistDFeInteresse").Invoke(vParametro, new object[] { vRecuperaXML });

                    vRespostaWS = vNode3.OuterXml;
                    break;

                // Batch reception. Versions 3 and 4 call nfeAutorizacaoLote when the proxy has it
                // and NFeAutorizacao4Lote otherwise. Any other version calls nfeRecepcaoLote2.
                case (int)TpcnEnvio.pnfeRecepcaoLoteNf:
                    //enviNFE, tpAmb, versaoDados, Any                    
                    if (vVersaoServico == 3 || vVersaoServico == 4)
                    {
                        if (pReflection.GetMethod("nfeAutorizacaoLote") != null)
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeAutorizacaoLote").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                        else
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("NFeAutorizacao4Lote").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                    }
                    else
                    {
                        XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeRecepcaoLote2").Invoke(vParametro, new object[] { vRecuperaXML });
                        vRespostaWS = vNode.OuterXml;
                    }
                    break;

                // Protocol query. Version 4 calls nfeConsultaNF. Below version 4, only Sefaz.BA
                // and Sefaz.PR at version 3 also call nfeConsultaNF, and all other combinations
                // call nfeConsultaNF2.
                case (int)TpcnEnvio.pnfeConsultaNf:
                    //cUFDest, tpAmb, versaoDados, chNFE, Any
                    if (vVersaoServico == 4)
                    {
                        XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeConsultaNF").Invoke(vParametro, new object[] { vRecuperaXML });
                        vRespostaWS = vNode.OuterXml;
                    }
                    else
                    {
                        if (pSecretaria == "Sefaz.BA")
                        {
                            if (vVersaoServico == 3)
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeConsultaNF").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                            else
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeConsultaNF2").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                        }
                        else if (pSecretaria == "Sefaz.PR")
                        {
                            if (vVersaoServico == 3)
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeConsultaNF").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                            else
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeConsultaNF2").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                        }
                        else
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeConsultaNF2").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                    }
                    break;

                // Batch result query. Version 4 probes nfeRetAutorizacaoLote and falls back to
                // nfeRetAutorizacao4. At version 3, Sefaz.PR calls nfeRetAutorizacao while every
                // other secretaria calls nfeRetAutorizacaoLote. Any other version calls
                // nfeRetRecepcao2.
                case (int)TpcnEnvio.pnfeRetRecepcao:
                    if (vVersaoServico == 4)
                    {
                        if (pReflection.GetMethod("nfeRetAutorizacaoLote") != null)
                        {

                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeRetAutorizacaoLote").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                        else
                        {

                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeRetAutorizacao4").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                    }
                    else
                    {
                        if (pSecretaria == "Sefaz.PR")
                        {
                            if (vVersaoServico == 3)
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeRetAutorizacao").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                            else
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeRetRecepcao2").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                        }
                        else
                        {
                            if (vVersaoServico == 3)
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeRetAutorizacaoLote").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                            else
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeRetRecepcao2").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                        }
                    }
                    break;

                // Number-range cancellation. Version 4 probes nfeInutilizacaoNF and falls back to
                // nfeInutilizacao4. Sefaz.BA and Sefaz.PR at version 3 call nfeInutilizacaoNF, and
                // everything else calls nfeInutilizacaoNF2.
                case (int)TpcnEnvio.pnfeInutilizacaoNF:
                    //cUFDest, tpAmb, versaoDados, ano, CNPJ, modelo, serie, numeroNFInicial, numeroNFFinal, justificativa, Any
                    if (vVersaoServico == 4)
                    {
                        if (pReflection.GetMethod("nfeInutilizacaoNF") != null)
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeInutilizacaoNF").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                        else
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeInutilizacao4").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                    }
                    else
                    {
                        if (pSecretaria == "Sefaz.BA")
                        {
                            if (vVersaoServico == 3)
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeInutilizacaoNF").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                            else
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeInutilizacaoNF2").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                        }
                        else if (pSecretaria == "Sefaz.PR")
                        {
                            if (vVersaoServico == 3)
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeInutilizacaoNF").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                            else
                            {
                                XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeInutilizacaoNF2").Invoke(vParametro, new object[] { vRecuperaXML });
                                vRespostaWS = vNode.OuterXml;
                            }
                        }
                        else
                        {
                            XmlNode vNode = (XmlNode)pReflection.GetMethod("nfeInutilizacaoNF2").Invoke(vParametro, new object[] { vRecuperaXML });
                            vRespostaWS = vNode.OuterXml;
                        }
                    }
                    break;
            }
            // Returns the shared static field rather than a local value, so the caller sees
            // exactly what was stored above.
            return vRespostaWS;
        }

        /// <summary>
        /// Runs one CT-e web-service operation. It follows the same setup as ProcessaNfe, but a
        /// header object is always required and TLS 1.2 is always requested. Most services return
        /// the InnerXml of the answer node, which drops the outer element. Process 23 and CT-e OS
        /// reception return the OuterXml instead.
        /// </summary>
        private static string ProcessaCte(Int32 pServico, string pUrl, string pXMLBody, string pXMLHeader, X509Certificate2 pCertificado, Type pReflection, Type pCabecalho, string pDefaultProxy, string pEnderecoProxy, string pUsuarioProxy, string pSenhaProxy)
        {
            WebProxy vProxy;

            if (pDefaultProxy == "S")
            {
                vProxy = WebProxy.GetDefaultProxy();
                vProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            {
                vProxy = new WebProxy();
                vProxy.Address = new Uri(pEnderecoProxy);
                vProxy.Credentials = new NetworkCredential(pUsuarioProxy, pSenhaProxy);
            }

            object vParametro = Activator.CreateInstance(pReflection);
            // Unlike ProcessaNfe, there is no null check: a missing header type makes
            // CreateInstance throw. Every CT-e caller in the constructor passes a header type,
            // including after its fallbacks.
            object vCabecalhoMsg = Activator.CreateInstance(pCabecalho);

            pReflection.GetProperty("Url").SetValue(vParametro, pUrl, null);
            pReflection.GetProperty("Proxy").SetValue(vParametro, vProxy, null);
            pReflection.GetProperty("Timeout").SetValue(vParametro, 60000, null);
            X509CertificateCollection vCertificados = (X509CertificateCollection)pReflection.GetProperty("ClientCertificates").GetValue(vParametro, null);
            vCertificados.Add(pCertificado);

            // Called without a version check, so CT-e requests use TLS 1.2 unless a retry set
            // vProblemaTLS.
            SetaProtocoloTLS12();

            ServicePointManager.ServerCertificateValidationCallback = null;

            XmlDocument vRecuperaXML = new XmlDocument();
            vRecuperaXML.InnerXml = pXMLBody;
            XmlDocument vXMLCabecalho = new XmlDocument();
            vXMLCabecalho.InnerXml = pXMLHeader;
            // Copies cUF and versaoDados from any depth of the header XML into the header object.
            // The last occurrence wins.
            XmlNodeList vNLista = vXMLCabecalho.SelectNodes("//*");
            foreach (XmlNode vLista in vNLista)
            {
                if (vLista.Name == "cUF")
                    pCabecalho.GetProperty("cUF").SetValue(vCabecalhoMsg, vLista.InnerXml, null);

                if (vLista.Name == "versaoDados")
                    pCabecalho.GetProperty("versaoDados").SetValue(vCabecalhoMsg, vLista.InnerXml, null);
            }

            // Proxy types name their header property either cteCabecMsgValue or cteCabecMsg. When
            // the first is missing, GetProperty returns null and the null-reference exception
            // leads to the second name. Any other error in the first assignment also falls through
            // to the second name.
            try
            {
                pReflection.GetProperty("cteCabecMsgValue").SetValue(vParametro, vCabecalhoMsg, null);
            }
            catch
            {
                pReflection.GetProperty("cteCabecMsg").SetValue(vParametro, vCabecalhoMsg, null);
            }

            //Executa os serviços ao Sefaz
            switch (pServico)
            {
                // InnerXml is taken here, so the caller gets the child content of the returned
                // node without its own element.
                case (int)TpcnEnvio.pcteRecepcaoLote:
                    XmlNode vNode = (XmlNode)pReflection.GetMethod("cteRecepcaoLote").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode.InnerXml;
                    break;

                case (int)TpcnEnvio.pcteConsultaCT:
                    XmlNode vNode1 = (XmlNode)pReflection.GetMethod("cteConsultaCT").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode1.InnerXml;
                    break;

                case (int)TpcnEnvio.pcteRetRecepcao:
                    XmlNode vNode2 = (XmlNode)pReflection.GetMethod("cteRetRecepcao").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode2.InnerXml;
                    break;

                case (int)TpcnEnvio.pcteCancelamento:
                    XmlNode vNode3 = (XmlNode)pReflection.GetMethod("cteCancelamentoCT").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode3.InnerXml;
                    break;

                case (int)TpcnEnvio.pcteInutilizacao:
                    XmlNode vNode4 = (XmlNode)pReflection.GetMethod("cteInutilizacaoCT").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode4.InnerXml;
                    break;

                case (int)TpcnEnvio.pcteStatusServico:
                    //cUF, tpAmb, versaoDados, Any
                    XmlNode vNode5 = (XmlNode)pReflection.GetMethod("cteStatusServicoCT").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode5.InnerXml;
                    break;

                // The literal 23 matches the constructor's case 23, which prepares the CT-e event
                // reception types. Its answer keeps the returned node's own element (OuterXml).
                case 23:
                    XmlNode vNode7 = (XmlNode)pReflection.GetMethod("cteRecepcaoEvento").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode7.OuterXml;
                    break;

                // CT-e OS reception also returns OuterXml, unlike the other CT-e services above.
                case (int)TpcnEnvio.pcteRecepcaoOS:
                    XmlNode vNode8 = (XmlNode)pReflection.GetMethod("cteRecepcaoOS").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode8.OuterXml;
                    break;

            }

            // If the process number matches no case, no call is made and the shared static answer
            // is returned unchanged.
            return vRespostaWS;
        }

        /// <summary>
        /// Runs one MDF-e web-service operation with the same proxy, certificate, TLS and header
        /// setup as ProcessaCte. The header property name is fixed as mdfeCabecMsgValue. Event
        /// reception returns OuterXml, and the other MDF-e services return InnerXml.
        /// </summary>
        private static string ProcessaMDFe(Int32 pServico, string pUrl, string pXMLBody, string pXMLHeader, X509Certificate2 pCertificado, Type pReflection, Type pCabecalho, string pDefaultProxy, string pEnderecoProxy, string pUsuarioProxy, string pSenhaProxy)
        {
            WebProxy vProxy;

            if (pDefaultProxy == "S")
            {
                vProxy = WebProxy.GetDefaultProxy();
                vProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            {
                vProxy = new WebProxy();
                vProxy.Address = new Uri(pEnderecoProxy);
                vProxy.Credentials = new NetworkCredential(pUsuarioProxy, pSenhaProxy);
            }

            object vParametro = Activator.CreateInstance(pReflection);
            object vCabecalhoMsg = Activator.CreateInstance(pCabecalho);

            pReflection.GetProperty("Url").SetValue(vParametro, pUrl, null);
            pReflection.GetProperty("Proxy").SetValue(vParametro, vProxy, null);
            pReflection.GetProperty("Timeout").SetValue(vParametro, 60000, null);
            X509CertificateCollection vCertificados = (X509CertificateCollection)pReflection.GetProperty("ClientCertificates").GetValue(vParametro, null);
            vCertificados.Add(pCertificado);

            SetaProtocoloTLS12();

            ServicePointManager.ServerCertificateValidationCallback = null;

            XmlDocument vRecuperaXML = new XmlDocument();
            vRecuperaXML.InnerXml = pXMLBody;

            XmlDocument vXMLCabecalho = new XmlDocument();
            vXMLCabecalho.InnerXml = pXMLHeader;

            XmlNodeList vNLista = vXMLCabecalho.SelectNodes("//*");
            foreach (XmlNode vLista in vNLista)
            {
                if (vLista.Name == "cUF")
                    pCabecalho.GetProperty("cUF").SetValue(vCabecalhoMsg, vLista.InnerXml, null);

                if (vLista.Name == "versaoDados")
                    pCabecalho.GetProperty("versaoDados").SetValue(vCabecalhoMsg, vLista.InnerXml, null);
            }

            // There is no alternative property name here. A proxy without mdfeCabecMsgValue fails
            // with a null reference, which reaches the constructor's catch.
            pReflection.GetProperty("mdfeCabecMsgValue").SetValue(vParametro, vCabecalhoMsg, null);

            //Executa os serviços ao Sefaz
            switch (pServico)
            {
                // Each case invokes the method whose name matches the service and stores the text
                // form of the returned node in the shared answer.
                case (int)TpcnEnvio.pmdfeRecepcaoLote:

                    XmlNode vNode1 = (XmlNode)pReflection.GetMethod("mdfeRecepcaoLote").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode1.InnerXml;
                    break;

                case (int)TpcnEnvio.pmdfeRetRecepcao:

                    XmlNode vNode2 = (XmlNode)pReflection.GetMethod("mdfeRetRecepcao").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode2.InnerXml;
                    break;

                case (int)TpcnEnvio.pmdfeConsultaMDF:

                    XmlNode vNode3 = (XmlNode)pReflection.GetMethod("mdfeConsultaMDF").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode3.InnerXml;
                    break;

                // Event reception is the one MDF-e service whose answer keeps the outer element.
                case (int)TpcnEnvio.pmdfeRecepcaoEvento:

                    XmlNode vNode4 = (XmlNode)pReflection.GetMethod("mdfeRecepcaoEvento").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode4.OuterXml;
                    break;

                case (int)TpcnEnvio.pmdfeStatusServicoMDF:

                    XmlNode vNode5 = (XmlNode)pReflection.GetMethod("mdfeStatusServicoMDF").Invoke(vParametro, new object[] { vRecuperaXML });
                    vRespostaWS = vNode5.InnerXml;
                    break;

            }

            // An unknown process number returns the shared answer as it was before the call.
            return vRespostaWS;
        }

        /// <summary>
        /// Performs the whole transaction inside the constructor, in this order: prepare any NFS-e
        /// body, work out the provider prefix, sign, check the schema, find the certificate, reset
        /// the TLS protocol, dispatch on pProcesso, clean the answer and trace it. The result is
        /// left in the static vRespostaWS and not in the instance. Every failure is traced and
        /// rethrown as a plain Exception carrying a message, except the single TLS retry.
        /// </summary>
        internal EnviaNFE(Int32 pProcesso, string pXMLBody, string pXMLHeader, string pSecretaria, string pURLSecretaria, string pDirSchema, string pCertificado, bool pAssinaXML, int pVersaoServico, string pDefaultProxy, string pEnderecoProxy, string pUsuarioProxy, string pSenhaProxy)
        {
            // The start time and the parameter text are captured before any work, so both the
            // success trace and every error trace report the same inputs and duration.
            DateTime vHoraInicio = DateTime.Now;
            // The proxy password is never written out. A non-empty value shows as "********" and a
            // null or empty one as "", so "abc" and "x" both trace as eight asterisks.
            string vParametros = "pProcesso = " + pProcesso + Environment.NewLine +
                                 "pXMLBody = " + pXMLBody + Environment.NewLine +
                                 "pXMLHeader = " + pXMLHeader + Environment.NewLine +
                                 "pSecretaria = " + pSecretaria + Environment.NewLine +
                                 "pURLSecretaria = " + pURLSecretaria + Environment.NewLine +
                                 "pDirSchema = " + pDirSchema + Environment.NewLine +
                                 "pCertificado = " + pCertificado + Environment.NewLine +
                                 "pAssinaXML = " + pAssinaXML + Environment.NewLine +
                                 "pDefaultProxy = " + pDefaultProxy + Environment.NewLine +
                                 "pEnderecoProxy = " + pEnderecoProxy + Environment.NewLine +
                                 "pUsuarioProxy = " + pUsuarioProxy + Environment.NewLine +
                                 "pSenhaProxy = " + (String.IsNullOrEmpty(pSenhaProxy) ? "" : "********");

            // Emptied first so a version-number case that matches no inner switch branch ends with
            // "" and not with the previous call's answer.
            vRespostaWS = string.Empty;

            try
            {

                string vRet;
                string vXMLBody = pXMLBody;
                string vXMLHeader = pXMLHeader;
                string vUrl = pURLSecretaria;
                // Must be set before any ProcessaNfe call, because that method reads the static
                // field instead of a parameter.
                vVersaoServico = pVersaoServico;
                // Turns the escaped ampersand " &amp; " back into " & " in the certificate
                // subject. For example, "A &amp; B" becomes "A & B". This cleaned subject is used
                // for signing, for the certificate lookup and for the native calls.
                string vCertificado = pCertificado.Replace(" &amp; ", " & ");

                string vSchemaLocation = "";
                // Reset on every run, so a non-NFS-e process such as 30 always passes an empty
                // municipality.
                vMunicipioNFSE = "";

                Int32 vProcesso = pProcesso;
                bool vAssinaXML = pAssinaXML;

                /************************************************************************************************************************************************/
                /*** TRATAMENTO ESPECIFICO NFSe ***/
                if (ProcessoEspecificoNFSe(vProcesso))
                {

                    // NFS-e bodies (processes 14 to 19 and 31 to 33) are parsed to take two
                    // control attributes off the root element before anything is sent. Whitespace
                    // is not preserved, so the rewritten body can differ in layout from the
                    // caller's text.
                    XmlDocument vXmlElem = new XmlDocument();
                    vXmlElem.PreserveWhitespace = false;
                    vXmlElem.LoadXml(vXMLBody);

                    XmlAttributeCollection vXmlAtts = vXmlElem.DocumentElement.Attributes;


                    // Only an attribute whose qualified Name is exactly "schemaLocation" is taken,
                    // case-sensitively. Its value is kept for the external NFS-e assembly and the
                    // attribute is removed from the body.
                    foreach (XmlAttribute vXmlAtt in vXmlAtts)
                    {
                        if (vXmlAtt.Name == "schemaLocation")
                        {
                            vSchemaLocation = vXmlAtt.InnerXml;
                            vXmlElem.DocumentElement.Attributes.Remove(vXmlAtt);
                            // The loop stops right after Remove. Changing the attribute collection
                            // while enumerating it would make the next step of the foreach fail.
                            break;
                        }
                    }

                    // The collection is read again because the first loop changed it.
                    vXmlAtts = vXmlElem.DocumentElement.Attributes;
                    foreach (XmlAttribute vXmlAtt in vXmlAtts)
                    {
                        // The municipality attribute is matched case-insensitively ("municipio",
                        // "Municipio" and so on). Its value is stored upper-cased and the
                        // attribute is removed, with the same break after Remove.
                        if (vXmlAtt.Name.ToUpper() == "MUNICIPIO")
                        {
                            vMunicipioNFSE = vXmlAtt.InnerXml.ToUpper();
                            vXmlElem.DocumentElement.Attributes.Remove(vXmlAtt);
                            break;
                        }
                    }

                    // The body without the two attributes replaces vXMLBody. The caller's original
                    // pXMLBody is kept for the TLS retry, which redoes this step.
                    vXMLBody = vXmlElem.InnerXml;
                    

                }

                vSecretariaNFSe = "";
                // Cuts pSecretaria at its first dot. For example, "Sefaz.PR" becomes "Sefaz" and
                // "Municipal.X.Y" becomes "Municipal". A value with no dot is used whole. A null
                // pSecretaria throws here and is reported by the catch.
                if (pSecretaria.IndexOf(".")>-1)
                    vSecretariaNFSe = pSecretaria.Substring(0, pSecretaria.IndexOf("."));
                else
                    vSecretariaNFSe = pSecretaria;

                // Runs only for NFS-e processes, and may turn off the caller's signing request for
                // providers outside a fixed list.
                if (ProcessoEspecificoNFSe(vProcesso))
                    TratamentoExclusivoDllNFSe(ref vAssinaXML, vSecretariaNFSe);

                /************************************************************************************************************************************************/

                if (vAssinaXML)
                {
                    // AssinaNFE signs vXMLBody in place and returns an error text. Any non-empty
                    // text stops the transaction as an exception.
                    vRet = AssinaturaNFE.AssinaNFE(vCertificado, ref vXMLBody);
                    if ((vRet != null) & vRet != "")
                    {
                        throw new Exception(vRet);
                    }
                    // The signed body is published through ComunicadorSefaz for the caller. An
                    // external NFS-e assembly may replace it later through AssinarXML.
                    ComunicadorSefaz.vXMLAssinado = vXMLBody;
                }
                else
                {
                    // Cleared when no signing happens, so a signed XML left by an earlier call is
                    // not reported for this one.
                    ComunicadorSefaz.vXMLAssinado = "";
                }

                // validação do XML com os schemas da NFe
                if (((vProcesso < 14) || (vProcesso > 19)) && (vProcesso <= 29) || (vProcesso == 34) || (vProcesso == 35))
                {
                    // Schema check. The condition groups as ((p < 14 or p > 19) and p <= 29) or p
                    // == 34 or p == 35. So 5 and 23 are checked, 16, 30, 31 and 36 are not, and 34
                    // and 35 are checked. The signed body is what gets validated.
                    XmlDocument vXmlValida = new XmlDocument();
                    vXmlValida.PreserveWhitespace = false;
                    vXmlValida.LoadXml(vXMLBody);

                    ValidadorXmlSchema vSchema = new ValidadorXmlSchema();
                    vRet = vSchema.ValidaSchemaXML(ref vXmlValida, pDirSchema);
                    // Success is recognized only by these two exact message texts from
                    // ValidadorXmlSchema. Any other return, including a rewording of those
                    // messages, is thrown as a validation error.
                    if (vRet != "Validação do SCHEMA executado com sucesso!" && vRet != "Não há validação de SCHEMA para o XML!")
                    {
                        throw new Exception(vRet);
                    }

                }

                // executa o envio da NFe

                X509 = X509Utilities.GetCertificateBySubject(vCertificado);

                // os protocolos ficam a cargo do sistema operacional, sem forçar o SSL3; os envios de NF-e a partir
                // da versão 3, CT-e e MDF-e forçam o TLS 1.2 em SetaProtocoloTLS12.
                ServicePointManager.ServerCertificateValidationCallback = null;

                // Puts the process-wide protocol back to the operating-system default before
                // dispatch, so a TLS 1.2 setting left by an earlier call does not leak into NFS-e,
                // native or version-2 requests. The Process methods may raise it again to TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;

                // Dispatches on the process number. NF-e, CT-e and MDF-e cases look up a generated
                // proxy type and header type by building a full name from the namespace prefix,
                // pSecretaria, a service folder and a class name, then call the matching Process
                // method. NFS-e and download cases load external assemblies by name, and 35 and 36
                // call the native functions. Type lookups that find nothing return null, which
                // fails when ProcessaNfe, ProcessaCte or ProcessaMDFe creates the instance.
                switch (vProcesso)
                {
                    // nfeRecepcaoLote
                    case (int)TpcnEnvio.pnfeRecepcaoLoteNf:
                        // The inner switch on the version has no default. A version other than 2,
                        // 3 or 4 makes no call and leaves the answer as "".
                        switch (pVersaoServico)
                        {
                            case 2:

                                Assembly vAssembly;
                                Type vReflection, vCabecalho;
                                vAssembly = Assembly.GetExecutingAssembly();
                                // Version 2 looks under the secretaria's nfeRecepcao2 folder. If
                                // either the proxy or the header type is missing, both are taken
                                // from SefazVirtual.BR.
                                vReflection = vAssembly.GetType("LorneNor." + pSecretaria + ".nfeRecepcao2.NfeRecepcao2");
                                vCabecalho = vAssembly.GetType("LorneNor." + pSecretaria + ".nfeRecepcao2.nfeCabecMsg");

                                if (vReflection == null || vCabecalho == null)
                                    {
                                        vReflection = vAssembly.GetType("LorneNor.SefazVirtual.BR.nfeRecepcao2.NfeRecepcao2");
                                        vCabecalho = vAssembly.GetType("LorneNor.SefazVirtual.BR.nfeRecepcao2.nfeCabecMsg");
                                }

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader,  pSecretaria, X509, vReflection, vCabecalho, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                            // Version 3 uses the nfeAutorizacaoLote folder. The class is
                            // NfeAutorizacao3 for Sefaz.PR and NfeAutorizacao for every other
                            // secretaria, and there is no fallback secretaria.
                            case 3:
                                Assembly v3Assembly;
                                Type v3Reflection, v3Cabecalho;
                                v3Assembly = Assembly.GetExecutingAssembly();

                                if (pSecretaria == "Sefaz.PR")
                                {
                                    v3Reflection = v3Assembly.GetType("LorneNor." + pSecretaria + ".nfeAutorizacaoLote.NfeAutorizacao3");
                                    v3Cabecalho = v3Assembly.GetType("LorneNor." + pSecretaria + ".nfeAutorizacaoLote.nfeCabecMsg");
                                }
                                else
                                {
                                    v3Reflection = v3Assembly.GetType("LorneNor." + pSecretaria + ".nfeAutorizacaoLote.NfeAutorizacao");
                                    v3Cabecalho = v3Assembly.GetType("LorneNor." + pSecretaria + ".nfeAutorizacaoLote.nfeCabecMsg");
                                }

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, v3Reflection, v3Cabecalho, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                            case 4:
                                Assembly v4Assembly;
                                Type v4Reflection;

                                v4Assembly = Assembly.GetExecutingAssembly();
                                // Version 4 tries three class names in turn: NfeAutorizacao4, then
                                // NFeAutorizacao4, then NfeAutorizacao4Soap, all in
                                // nfeAutorizacaoLote4. For "Sefaz.PR" the first guess is
                                // "<prefix>.Sefaz.PR.nfeAutorizacaoLote4.NfeAutorizacao4".
                                v4Reflection = v4Assembly.GetType("LorneNor." + pSecretaria + ".nfeAutorizacaoLote4.NfeAutorizacao4");

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4Assembly.GetType("LorneNor." + pSecretaria + ".nfeAutorizacaoLote4.NFeAutorizacao4");
                                }

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4Assembly.GetType("LorneNor." + pSecretaria + ".nfeAutorizacaoLote4.NfeAutorizacao4Soap");
                                }

                                // Version 4 passes a null header type, so ProcessaNfe sends no
                                // nfeCabecMsg.
                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, v4Reflection, null, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                        }

                        break;
                    case (int)TpcnEnvio.pnfeConsultaNf:
                        //'nfeConsultaNF
                        switch (pVersaoServico)
                        {
                            // Versions 2 and 3 share this block. The folder and class depend on
                            // the secretaria: Sefaz.BA at version 3 uses
                            // nfeConsultaProtocolo3.NfeConsulta, Sefaz.PR uses NfeConsulta3 and
                            // Sefaz.SP uses NfeConsulta2. At version 2 these three use
                            // nfeConsultaProtocolo2.NfeConsulta2. There is no fallback secretaria
                            // for the protocol query.
                            case 2:
                            case 3:
                                Assembly vAssemblyPA;
                                Type vReflectionPA, vCabecalhoPA;
                                vAssemblyPA = Assembly.GetExecutingAssembly();

                                if (pSecretaria == "Sefaz.BA")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo3.NfeConsulta");
                                        vCabecalhoPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo2.NfeConsulta2");
                                        vCabecalhoPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo2.nfeCabecMsg");
                                    }
                                }
                                else if (pSecretaria == "Sefaz.PR")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo3.NfeConsulta3");
                                        vCabecalhoPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo2.NfeConsulta2");
                                        vCabecalhoPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo2.nfeCabecMsg");
                                    }
                                }
                                else if (pSecretaria == "Sefaz.SP")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo3.NfeConsulta2");
                                        vCabecalhoPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo2.NfeConsulta2");
                                        vCabecalhoPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo2.nfeCabecMsg");
                                    }
                                }
                                else
                                {
                                    // Every other secretaria uses the plain nfeConsultaProtocolo
                                    // folder at both version 2 and version 3.
                                    vReflectionPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo.NfeConsulta2");
                                    vCabecalhoPA = vAssemblyPA.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo.nfeCabecMsg");
                                }

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionPA, vCabecalhoPA, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                            case 4:
                                Assembly v4AssemblyConsulta;
                                Type v4Reflection;

                                v4AssemblyConsulta = Assembly.GetExecutingAssembly();
                                // Three class names are tried in turn: NfeConsulta4,
                                // NFeConsultaProtocolo4 and NfeConsulta4Soap. The header type is
                                // null for version 4.
                                v4Reflection = v4AssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo4.NfeConsulta4");

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4AssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo4.NFeConsultaProtocolo4");
                                }

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4AssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaProtocolo4.NfeConsulta4Soap");
                                }

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, v4Reflection, null, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;
                        }
                        break;
                    case (int)TpcnEnvio.pnfeRetRecepcao:
                        //'nfeRetAutorizacao

                        switch (pVersaoServico)
                        {
                            // Version 2 result query: if either type is missing under the
                            // secretaria, both come from SefazVirtual.BR.
                            case 2:
                                Assembly vAssemblyPA23;
                                Type vReflectionPA23, vCabecalhoPA23;
                                vAssemblyPA23 = Assembly.GetExecutingAssembly();
                                vReflectionPA23 = vAssemblyPA23.GetType("LorneNor." + pSecretaria + ".nfeRetRecepcao2.NfeRetRecepcao2");
                                vCabecalhoPA23 = vAssemblyPA23.GetType("LorneNor." + pSecretaria + ".nfeRetRecepcao2.nfeCabecMsg");

                                if (vReflectionPA23 == null || vCabecalhoPA23 == null)
                                {
                                    vReflectionPA23 = vAssemblyPA23.GetType("LorneNor.SefazVirtual.BR.nfeRetRecepcao2.NfeRetRecepcao2");
                                    vCabecalhoPA23 = vAssemblyPA23.GetType("LorneNor.SefazVirtual.BR.nfeRetRecepcao2.nfeCabecMsg");
                                }
                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionPA23, vCabecalhoPA23, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                            // Version 3 result query: NfeRetAutorizacao3 for Sefaz.PR and
                            // NfeRetAutorizacao otherwise, in the nfeRetAutorizacaoLote folder,
                            // with no fallback secretaria.
                            case 3:
                                Assembly vAssemblyPA32;
                                Type vReflectionPA32, vCabecalhoPA32;
                                vAssemblyPA32 = Assembly.GetExecutingAssembly();

                                if (pSecretaria == "Sefaz.PR")
                                {
                                    vReflectionPA32 = vAssemblyPA32.GetType("LorneNor." + pSecretaria + ".nfeRetAutorizacaoLote.NfeRetAutorizacao3");
                                    vCabecalhoPA32 = vAssemblyPA32.GetType("LorneNor." + pSecretaria + ".nfeRetAutorizacaoLote.nfeCabecMsg");
                                }
                                else
                                {
                                    vReflectionPA32 = vAssemblyPA32.GetType("LorneNor." + pSecretaria + ".nfeRetAutorizacaoLote.NfeRetAutorizacao");
                                    vCabecalhoPA32 = vAssemblyPA32.GetType("LorneNor." + pSecretaria + ".nfeRetAutorizacaoLote.nfeCabecMsg");
                                }

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionPA32, vCabecalhoPA32, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                            case 4:
                                Assembly v4AssemblyRet;
                                Type v4Reflection;

                                v4AssemblyRet = Assembly.GetExecutingAssembly();
                                // Version 4 tries NfeRetAutorizacao4, NFeRetAutorizacao4 and
                                // NfeRetAutorizacao4Soap in turn, with no header type.
                                v4Reflection = v4AssemblyRet.GetType("LorneNor." + pSecretaria + ".nfeRetAutorizacaoLote4.NfeRetAutorizacao4");

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4AssemblyRet.GetType("LorneNor." + pSecretaria + ".nfeRetAutorizacaoLote4.NFeRetAutorizacao4");
                                }

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4AssemblyRet.GetType("LorneNor." + pSecretaria + ".nfeRetAutorizacaoLote4.NfeRetAutorizacao4Soap");
                                }

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, v4Reflection, null, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;
                        }
                        break;
                    case (int)TpcnEnvio.pnfeInutilizacaoNF:
                        //'nfeInutilizacao2

                        switch (pVersaoServico)
                        {
                            // Number-range cancellation for versions 2 and 3. At version 3,
                            // Sefaz.PR uses NfeInutilizacao3, Sefaz.BA uses NfeInutilizacao and
                            // Sefaz.SP uses NfeInutilizacao2, all in nfeInutilizacao3. At version
                            // 2 all three use nfeInutilizacao2.NfeInutilizacao2. There is no
                            // fallback secretaria.
                            case 2:
                            case 3:

                                Assembly vAssemblyInu;
                                Type vReflectionInu, vCabecalhoInu;
                                vAssemblyInu = Assembly.GetExecutingAssembly();

                                if (pSecretaria == "Sefaz.PR")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao3.NfeInutilizacao3");
                                        vCabecalhoInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao2.NfeInutilizacao2");
                                        vCabecalhoInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao2.nfeCabecMsg");
                                    }
                                }
                                else if (pSecretaria == "Sefaz.BA")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao3.NfeInutilizacao");
                                        vCabecalhoInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao2.NfeInutilizacao2");
                                        vCabecalhoInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao2.nfeCabecMsg");
                                    }
                                }
                                else if (pSecretaria == "Sefaz.SP")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao3.NfeInutilizacao2");
                                        vCabecalhoInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao2.NfeInutilizacao2");
                                        vCabecalhoInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao2.nfeCabecMsg");
                                    }
                                }
                                else
                                {
                                    // Any other secretaria uses the plain nfeInutilizacao folder
                                    // for both versions.
                                    vReflectionInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao.NfeInutilizacao2");
                                    vCabecalhoInu = vAssemblyInu.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao.nfeCabecMsg");
                                }
                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionInu, vCabecalhoInu, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);

                                break;

                            case 4:

                                Assembly v4AssemblyInutilizacao;
                                Type v4Reflection;

                                v4AssemblyInutilizacao = Assembly.GetExecutingAssembly();
                                // Version 4 tries NfeInutilizacao4, NFeInutilizacao4 and
                                // NfeInutilizacao4Soap in turn, with no header type.
                                v4Reflection = v4AssemblyInutilizacao.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao4.NfeInutilizacao4");

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4AssemblyInutilizacao.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao4.NFeInutilizacao4");
                                }

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4AssemblyInutilizacao.GetType("LorneNor." + pSecretaria + ".nfeInutilizacao4.NfeInutilizacao4Soap");
                                }

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, v4Reflection, null, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                        }

                        break;
                    case (int)TpcnEnvio.pnfeStatusServicoNF:
                        //'nfeStatusServicoNF

                        switch (pVersaoServico)
                        {
                            // Status service for versions 2 and 3. Sefaz.BA, Sefaz.PR and Sefaz.SP
                            // pick a class in nfeStatusServico3 at version 3 and
                            // nfeStatusServico2.NfeStatusServico2 at version 2. There is no
                            // fallback secretaria.
                            case 2:
                            case 3:
                                Assembly vAssemblyStatus;
                                Type vReflectionStatus, vCabecalhoStatus;
                                vAssemblyStatus = Assembly.GetExecutingAssembly();

                                if (pSecretaria == "Sefaz.BA")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico3.NfeStatusServico");
                                        vCabecalhoStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico2.NfeStatusServico2");
                                        vCabecalhoStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico2.nfeCabecMsg");
                                    }
                                }
                                else if (pSecretaria == "Sefaz.PR")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico3.NfeStatusServico3");
                                        vCabecalhoStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico2.NfeStatusServico2");
                                        vCabecalhoStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico2.nfeCabecMsg");
                                    }
                                }
                                else if (pSecretaria == "Sefaz.SP")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico3.NfeStatusServico2");
                                        vCabecalhoStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico2.NfeStatusServico2");
                                        vCabecalhoStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico2.nfeCabecMsg");
                                    }
                                }
                                else
                                {
                                    // Any other secretaria uses nfeStatusServico.NfeStatusServico2
                                    // for both versions.
                                    vReflectionStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico.NfeStatusServico2");
                                    vCabecalhoStatus = vAssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico.nfeCabecMsg");
                                }

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionStatus, vCabecalhoStatus, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                            case 4:

                                Assembly v4AssemblyStatus;
                                Type v4Reflection;

                                v4AssemblyStatus = Assembly.GetExecutingAssembly();
                                // Version 4 tries NfeStatusServico4, NFeStatusServico4 and
                                // NfeStatusServico4Soap in turn, with no header type.
                                v4Reflection = v4AssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico4.NfeStatusServico4");

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4AssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico4.NFeStatusServico4");
                                }

                                if (v4Reflection == null)
                                {
                                    v4Reflection = v4AssemblyStatus.GetType("LorneNor." + pSecretaria + ".nfeStatusServico4.NfeStatusServico4Soap");
                                }

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, v4Reflection, null, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;
                        }

                        break;
                    case (int)TpcnEnvio.pnfeConsultaCadastro:
                        //'nfeConsultaCadastro

                        switch (pVersaoServico)
                        {
                            // Registration query for versions 2 and 3. Sefaz.PR and Sefaz.SP use
                            // nfeConsultaCadastro3 at version 3 and nfeConsultaCadastro2 at
                            // version 2. Others use nfeConsultaCadastro, and the class is
                            // CadConsultaCadastro2 in every folder.
                            case 2:
                            case 3:
                                Assembly vAssemblyConsulta;
                                Type vReflectionConsulta, vCabecalhoConsulta;
                                vAssemblyConsulta = Assembly.GetExecutingAssembly();

                                if (pSecretaria == "Sefaz.PR")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro3.CadConsultaCadastro2");
                                        vCabecalhoConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro2.CadConsultaCadastro2");
                                        vCabecalhoConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro2.nfeCabecMsg");
                                    }
                                }
                                else if (pSecretaria == "Sefaz.SP")
                                {
                                    if (pVersaoServico == 3)
                                    {
                                        vReflectionConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro3.CadConsultaCadastro2");
                                        vCabecalhoConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro3.nfeCabecMsg");
                                    }
                                    else
                                    {
                                        vReflectionConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro2.CadConsultaCadastro2");
                                        vCabecalhoConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro2.nfeCabecMsg");
                                    }
                                }
                                else
                                {
                                    vReflectionConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro.CadConsultaCadastro2");
                                    vCabecalhoConsulta = vAssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro.nfeCabecMsg");
                                }

                                // If either type is missing, both come from SefazVirtual.BR's
                                // nfeConsultaCadastro folder, even when only one was absent.
                                if (vReflectionConsulta == null || vCabecalhoConsulta == null)
                                {
                                    vReflectionConsulta = vAssemblyConsulta.GetType("LorneNor.SefazVirtual.BR.nfeConsultaCadastro.CadConsultaCadastro2");
                                    vCabecalhoConsulta = vAssemblyConsulta.GetType("LorneNor.SefazVirtual.BR.nfeConsultaCadastro.nfeCabecMsg");
                                }
                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionConsulta, vCabecalhoConsulta, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                            case 4:

                                Assembly v4AssemblyConsulta;
                                Type v4Reflection;

                                v4AssemblyConsulta = Assembly.GetExecutingAssembly();
                                // Version 4 has a single guess, CadConsultaCadastro4, with no
                                // alternative names or fallback secretaria.
                                v4Reflection = v4AssemblyConsulta.GetType("LorneNor." + pSecretaria + ".nfeConsultaCadastro4.CadConsultaCadastro4");

                                vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, v4Reflection, null, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                                break;

                        }
                        break;
                    // CT-e services look up a proxy and a cteCabecMsg type under the secretaria.
                    // When either is missing, both are taken from SefazVirtual.RS. The endpoint
                    // still comes from pURLSecretaria.
                    case (int)TpcnEnvio.pcteRecepcaoLote:
                        //'cteRecepcaoLote
                        Assembly vAssemblyLote;
                        Type vReflectionLote, vCabecalhoLote;
                        vAssemblyLote = Assembly.GetExecutingAssembly();
                        vReflectionLote = vAssemblyLote.GetType("LorneNor." + pSecretaria + ".cteRecepcao.CteRecepcao");
                        vCabecalhoLote = vAssemblyLote.GetType("LorneNor." + pSecretaria + ".cteRecepcao.cteCabecMsg");

                        if (vReflectionLote == null || vCabecalhoLote == null)
                        {
                            vReflectionLote = vAssemblyLote.GetType("LorneNor.SefazVirtual.RS.cteRecepcao.CteRecepcao");
                            vCabecalhoLote = vAssemblyLote.GetType("LorneNor.SefazVirtual.RS.cteRecepcao.cteCabecMsg");
                        }
                        // ProcessaCte gets no secretaria parameter, so its method choice depends
                        // only on the process number.
                        vRespostaWS = ProcessaCte(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionLote, vCabecalhoLote,pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Protocol query: same lookup pattern, with the cteConsulta folder and the
                    // SefazVirtual.RS fallback.
                    case (int)TpcnEnvio.pcteConsultaCT:
                        //'cteConsultaCT
                        Assembly vAssemblyConsultaCT;
                        Type vReflectionConsultaCT, vCabecalhoConsultaCT;
                        vAssemblyConsultaCT = Assembly.GetExecutingAssembly();
                        vReflectionConsultaCT = vAssemblyConsultaCT.GetType("LorneNor." + pSecretaria + ".cteConsulta.CteConsulta");
                        vCabecalhoConsultaCT = vAssemblyConsultaCT.GetType("LorneNor." + pSecretaria + ".cteConsulta.cteCabecMsg");

                        if (vReflectionConsultaCT == null || vCabecalhoConsultaCT == null)
                        {
                            vReflectionConsultaCT = vAssemblyConsultaCT.GetType("LorneNor.SefazVirtual.RS.cteConsulta.CteConsulta");
                            vCabecalhoConsultaCT = vAssemblyConsultaCT.GetType("LorneNor.SefazVirtual.RS.cteConsulta.cteCabecMsg");
                        }
                        vRespostaWS = ProcessaCte(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionConsultaCT, vCabecalhoConsultaCT, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Batch result query: cteRetRecepcao folder, with SefazVirtual.RS as the
                    // fallback.
                    case (int)TpcnEnvio.pcteRetRecepcao:
                        //'cteRetRecepcao
                        Assembly vAssemblyRetRecepcao;
                        Type vReflectionRetRecepcao, vCabecalhoRetRecepcao;
                        vAssemblyRetRecepcao = Assembly.GetExecutingAssembly();
                        vReflectionRetRecepcao = vAssemblyRetRecepcao.GetType("LorneNor." + pSecretaria + ".cteRetRecepcao.CteRetRecepcao");
                        vCabecalhoRetRecepcao = vAssemblyRetRecepcao.GetType("LorneNor." + pSecretaria + ".cteRetRecepcao.cteCabecMsg");

                        if (vReflectionRetRecepcao == null || vCabecalhoRetRecepcao == null)
                        {
                            vReflectionRetRecepcao = vAssemblyRetRecepcao.GetType("LorneNor.SefazVirtual.RS.cteRetRecepcao.CteRetRecepcao");
                            vCabecalhoRetRecepcao = vAssemblyRetRecepcao.GetType("LorneNor.SefazVirtual.RS.cteRetRecepcao.cteCabecMsg");
                        }
                            vRespostaWS = ProcessaCte(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionRetRecepcao, vCabecalhoRetRecepcao, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Cancellation: cteCancelamento folder, with SefazVirtual.RS as the fallback.
                    case (int)TpcnEnvio.pcteCancelamento:
                        //'cteCancelamentoCT
                        Assembly vAssemblyCancelaCT;
                        Type vReflectionCancelaCT, vCabecalhoCancelaCT;
                        vAssemblyCancelaCT = Assembly.GetExecutingAssembly();
                        vReflectionCancelaCT = vAssemblyCancelaCT.GetType("LorneNor." + pSecretaria + ".cteCancelamento.CteCancelamento");
                        vCabecalhoCancelaCT = vAssemblyCancelaCT.GetType("LorneNor." + pSecretaria + ".cteCancelamento.cteCabecMsg");

                        if (vReflectionCancelaCT == null || vCabecalhoCancelaCT == null)
                        {
                            vReflectionCancelaCT = vAssemblyCancelaCT.GetType("LorneNor.SefazVirtual.RS.cteCancelamento.CteCancelamento");
                            vCabecalhoCancelaCT = vAssemblyCancelaCT.GetType("LorneNor.SefazVirtual.RS.cteCancelamento.cteCabecMsg");
                        }
                        vRespostaWS = ProcessaCte(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionCancelaCT, vCabecalhoCancelaCT, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Number-range cancellation: cteInutilizacao folder, with SefazVirtual.RS as
                    // the fallback.
                    case (int)TpcnEnvio.pcteInutilizacao:
                        //'cteInutilizacaoCT
                        Assembly vAssemblyInutilizacaoCT;
                        Type vReflectionInutilizacaoCT, vCabecalhoInutilizacaoCT;
                        vAssemblyInutilizacaoCT = Assembly.GetExecutingAssembly();
                        vReflectionInutilizacaoCT = vAssemblyInutilizacaoCT.GetType("LorneNor." + pSecretaria + ".cteInutilizacao.CteInutilizacao");
                        vCabecalhoInutilizacaoCT = vAssemblyInutilizacaoCT.GetType("LorneNor." + pSecretaria + ".cteInutilizacao.cteCabecMsg");

                        if (vReflectionInutilizacaoCT == null || vCabecalhoInutilizacaoCT == null)
                        {
                            vReflectionInutilizacaoCT = vAssemblyInutilizacaoCT.GetType("LorneNor.SefazVirtual.RS.cteInutilizacao.CteInutilizacao");
                            vCabecalhoInutilizacaoCT = vAssemblyInutilizacaoCT.GetType("LorneNor.SefazVirtual.RS.cteInutilizacao.cteCabecMsg");
                        }
                            vRespostaWS = ProcessaCte(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionInutilizacaoCT, vCabecalhoInutilizacaoCT, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Status service: cteStatusServico folder, with SefazVirtual.RS as the
                    // fallback.
                    case (int)TpcnEnvio.pcteStatusServico:
                        //'cteStatusServicoCT
                        Assembly vAssemblyStatusCT;
                        Type vReflectionStatusCT, vCabecalhoStatusCT;
                        vAssemblyStatusCT = Assembly.GetExecutingAssembly();
                        vReflectionStatusCT = vAssemblyStatusCT.GetType("LorneNor." + pSecretaria + ".cteStatusServico.CteStatusServico");
                        vCabecalhoStatusCT = vAssemblyStatusCT.GetType("LorneNor." + pSecretaria + ".cteStatusServico.cteCabecMsg");

                        if (vReflectionStatusCT == null || vCabecalhoStatusCT == null)
                        {
                            vReflectionStatusCT = vAssemblyStatusCT.GetType("LorneNor.SefazVirtual.RS.cteStatusServico.CteStatusServico");
                            vCabecalhoStatusCT = vAssemblyStatusCT.GetType("LorneNor.SefazVirtual.RS.cteStatusServico.cteCabecMsg");
                        }
                        vRespostaWS = ProcessaCte(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionStatusCT, vCabecalhoStatusCT, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // NFS-e processes go to an external assembly named "NFSe_" plus the provider
                    // prefix. For example, pSecretaria "Abc.Def" loads "NFSe_Abc". These are the
                    // same numbers that ProcessoEspecificoNFSe accepts, so the body here is
                    // already stripped of schemaLocation and MUNICIPIO.
                    case 14:
                    case 15:
                    case 16:
                    case 17:
                    case 18:
                    case 19:
                    case 31: // EnviaJSON
                    case 32:
                    case 33:

                        {
                            // Assembly.Load resolves the name through the normal probing rules. If
                            // no such assembly exists, the load throws and the catch reports it.
                            Assembly vAssemblyNFSe = Assembly.Load("NFSe_" + vSecretariaNFSe);
                            Type vReflectionNFSe = vAssemblyNFSe.GetType("NFSe.ProcessaNFSe");
                            object vObj = Activator.CreateInstance(vReflectionNFSe);

                            // The fifteen arguments must match ProcessaTransacao's parameters in
                            // order and type. The caller's original header is sent together with
                            // the prepared, possibly signed body and the removed schemaLocation
                            // and municipality values. The result's ToString() is taken, so the
                            // method must return a non-null object.
                            vRespostaWS = vReflectionNFSe.GetMethod("ProcessaTransacao").Invoke(vObj,
                                new object[] { ComunicadorSefaz.vCodTransacao, vProcesso, vUrl, pSecretaria, pDirSchema, pXMLHeader, vXMLBody, X509, ComunicadorSefaz.vTraceProc, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy, vSchemaLocation, vMunicipioNFSE }).ToString();

                            try
                            {
                                // Optional step: if the assembly can produce the signed XML, a
                                // non-empty result replaces the published signed body. Any
                                // exception, including a missing method, is ignored, and the
                                // earlier value stays.
                                string xmlAssinado = vReflectionNFSe.GetMethod("AssinarXML").Invoke(vObj,
                                    new object[] { X509, vXMLBody, vMunicipioNFSE, vProcesso }).ToString();

                                if (xmlAssinado != "")
                                    ComunicadorSefaz.vXMLAssinado = xmlAssinado;
                            }
                            catch
                            {
                                //Antiga DLL ABRASF não tem este metodo, então segue a ordem
                            }
                        }

                        break;
                    // NF-e event reception. Version 4 tries three class names with no header type.
                    // Lower versions choose a folder by secretaria and then fall back in two
                    // stages.
                    case (int)TpcnEnvio.pnfeRecepcaoEvento:
                        //'nfeRecepcaoEvento
                        Assembly vAssemblyEvento;
                        Type vReflectionEvt, vCabecalhoEvt;
                        vAssemblyEvento = Assembly.GetExecutingAssembly();

                        if (pVersaoServico == 4)
                        {
                            vReflectionEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento4.RecepcaoEvento4");
                            if (vReflectionEvt == null)
                            {
                                vReflectionEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento4.NFeRecepcaoEvento4");
                            }

                            if (vReflectionEvt == null)
                            {
                                vReflectionEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento4.RecepcaoEvento4Soap");
                            }

                            vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionEvt, null, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        }
                        else
                        {
                            // Sefaz.PR and Sefaz.SP use nfeRecepcaoEvento3 at version 3 and
                            // nfeRecepcaoEvento2 otherwise. Every other secretaria uses
                            // nfeRecepcaoEvento at any version below 4.
                            if (pSecretaria == "Sefaz.PR")
                            {
                                if (pVersaoServico == 3)
                                {
                                    vReflectionEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento3.RecepcaoEvento");
                                    vCabecalhoEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento3.nfeCabecMsg");
                                }
                                else
                                {
                                    vReflectionEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento2.RecepcaoEvento");
                                    vCabecalhoEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento2.nfeCabecMsg");
                                }
                            }

                            else if (pSecretaria == "Sefaz.SP")
                            {
                                if (pVersaoServico == 3)
                                {
                                    vReflectionEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento3.RecepcaoEvento");
                                    vCabecalhoEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento3.nfeCabecMsg");
                                }
                                else
                                {
                                    vReflectionEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento2.RecepcaoEvento");
                                    vCabecalhoEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento2.nfeCabecMsg");
                                }
                            }
                            else
                            {
                                vReflectionEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento.RecepcaoEvento");
                                vCabecalhoEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento.nfeCabecMsg");
                            }

                            // First fallback: the class NfeRecepcaoEvento in the secretaria's
                            // plain nfeRecepcaoEvento folder. For Sefaz.PR at version 3 this
                            // leaves the versioned folder.
                            if (vReflectionEvt == null || vCabecalhoEvt == null)
                            {
                                vReflectionEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento.NfeRecepcaoEvento");
                                vCabecalhoEvt = vAssemblyEvento.GetType("LorneNor." + pSecretaria + ".nfeRecepcaoEvento.nfeCabecMsg");

                                // Second fallback: both types from SefazVirtual.BR's
                                // nfeRecepcaoEvento folder.
                                if (vReflectionEvt == null || vCabecalhoEvt == null)

                                {
                                    vReflectionEvt = vAssemblyEvento.GetType("LorneNor.SefazVirtual.BR.nfeRecepcaoEvento.RecepcaoEvento");
                                    vCabecalhoEvt = vAssemblyEvento.GetType("LorneNor.SefazVirtual.BR.nfeRecepcaoEvento.nfeCabecMsg");
                                }
                            }

                            vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionEvt, vCabecalhoEvt, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        }
                        break;
                    // Recipient query: tries NFeConsultaDest and then NfeConsultaDest under the
                    // secretaria. If the proxy or the header is still missing, both are taken from
                    // SefazVirtual.BR.
                    case (int)TpcnEnvio.pnfeConsultaNfeDest:
                        //'nfeConsultaNFDest

                        Assembly vAssemblyConsultaNFe;
                        Type vReflectionConsultaNFe, vCabecalhoConsultaNFe;

                        vAssemblyConsultaNFe = Assembly.GetExecutingAssembly();
                        vReflectionConsultaNFe = vAssemblyConsultaNFe.GetType("LorneNor." + pSecretaria + ".nfeConsultaNFDest.NFeConsultaDest");
                        vCabecalhoConsultaNFe = vAssemblyConsultaNFe.GetType("LorneNor." + pSecretaria + ".nfeConsultaNFDest.nfeCabecMsg");


                        if (vReflectionConsultaNFe == null)
                        {
                            vReflectionConsultaNFe = vAssemblyConsultaNFe.GetType("LorneNor." + pSecretaria + ".nfeConsultaNFDest.NfeConsultaDest");
                        }


                        if (vReflectionConsultaNFe == null || vCabecalhoConsultaNFe == null)
                        {
                            vReflectionConsultaNFe = vAssemblyConsultaNFe.GetType("LorneNor.SefazVirtual.BR.nfeConsultaNFDest.NfeConsultaDest");
                            vCabecalhoConsultaNFe = vAssemblyConsultaNFe.GetType("LorneNor.SefazVirtual.BR.nfeConsultaNFDest.nfeCabecMsg");
                        }

                        vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionConsultaNFe, vCabecalhoConsultaNFe, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;
                    // Download: nfeDownloadNF under the secretaria, with SefazVirtual.BR as the
                    // fallback for both types.
                    case (int)TpcnEnvio.pnfeDownloadNF:
                        //'nfeDownloadNF

                        Assembly vAssemblyDownloadNFe;
                        Type vReflectionDownloadNFe, vCabecalhoDownloadNFe;

                        vAssemblyDownloadNFe = Assembly.GetExecutingAssembly();
                        vReflectionDownloadNFe = vAssemblyDownloadNFe.GetType("LorneNor." + pSecretaria + ".nfeDownloadNF.NfeDownloadNF");
                        vCabecalhoDownloadNFe = vAssemblyDownloadNFe.GetType("LorneNor." + pSecretaria + ".nfeDownloadNF.nfeCabecMsg");

                        if (vReflectionDownloadNFe == null || vCabecalhoDownloadNFe == null)
                        {
                            vReflectionDownloadNFe = vAssemblyDownloadNFe.GetType("LorneNor.SefazVirtual.BR.nfeDownloadNF.NfeDownloadNF");
                            vCabecalhoDownloadNFe = vAssemblyDownloadNFe.GetType("LorneNor.SefazVirtual.BR.nfeDownloadNF.nfeCabecMsg");
                        }

                        vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, vReflectionDownloadNFe, vCabecalhoDownloadNFe, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;
                    // The literal 23 sends a request through the CT-e event reception types. It
                    // starts with RecepcaoEvento and cteCabecMsg under the secretaria.
                    case 23:
                        //'cteRecepcaoEvento
                        Assembly vAssemblyEventoCTe;
                        Type vReflectionEvtCTe, vCabecalhoEvtCTe;
                        vAssemblyEventoCTe = Assembly.GetExecutingAssembly();
                        vReflectionEvtCTe = vAssemblyEventoCTe.GetType("LorneNor." + pSecretaria + ".cteRecepcaoEvento.RecepcaoEvento");
                        vCabecalhoEvtCTe = vAssemblyEventoCTe.GetType("LorneNor." + pSecretaria + ".cteRecepcaoEvento.cteCabecMsg");

                        // For Sefaz.MS the first guess is always replaced by CteRecepcaoEvento
                        // with a CTeCabecMsg header type, in different letter case.
                        if (pSecretaria == "Sefaz.MS")
                        {
                            vReflectionEvtCTe = vAssemblyEventoCTe.GetType("LorneNor." + pSecretaria + ".cteRecepcaoEvento.CteRecepcaoEvento");
                            vCabecalhoEvtCTe = vAssemblyEventoCTe.GetType("LorneNor." + pSecretaria + ".cteRecepcaoEvento.CTeCabecMsg");
                        }

                        // If either type is still missing, CteRecepcaoEvento with cteCabecMsg is
                        // tried under the same secretaria, and then under SefazVirtual.BR.
                        if (vReflectionEvtCTe == null || vCabecalhoEvtCTe == null)
                        {
                            vReflectionEvtCTe = vAssemblyEventoCTe.GetType("LorneNor." + pSecretaria + ".cteRecepcaoEvento.CteRecepcaoEvento");
                            vCabecalhoEvtCTe = vAssemblyEventoCTe.GetType("LorneNor." + pSecretaria + ".cteRecepcaoEvento.cteCabecMsg");
                        }

                        if (vReflectionEvtCTe == null || vCabecalhoEvtCTe == null)
                        {
                            vReflectionEvtCTe = vAssemblyEventoCTe.GetType("LorneNor.SefazVirtual.BR.cteRecepcaoEvento.CteRecepcaoEvento");
                            vCabecalhoEvtCTe = vAssemblyEventoCTe.GetType("LorneNor.SefazVirtual.BR.cteRecepcaoEvento.cteCabecMsg");
                        }

                            vRespostaWS = ProcessaCte(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionEvtCTe, vCabecalhoEvtCTe, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;
                    // MDF-e services look up an mdfeCabecMsg header. When either type is missing,
                    // both are taken from Sefaz.RS.
                    case (int)TpcnEnvio.pmdfeRecepcaoLote:
                        //'mdfeRecepcaoLote

                        Assembly vAssemblyRecepcaoMDFe;
                        Type vReflectionRecepcaoMDFe, vCabecalhoRecepcaoMDFe;
                        vAssemblyRecepcaoMDFe = Assembly.GetExecutingAssembly();
                        vReflectionRecepcaoMDFe = vAssemblyRecepcaoMDFe.GetType("LorneNor." + pSecretaria + ".mdfeRecepcao.MDFeRecepcao");
                        vCabecalhoRecepcaoMDFe = vAssemblyRecepcaoMDFe.GetType("LorneNor." + pSecretaria + ".mdfeRecepcao.mdfeCabecMsg");

                        if (vReflectionRecepcaoMDFe == null || vCabecalhoRecepcaoMDFe == null)
                        {
                            vReflectionRecepcaoMDFe = vAssemblyRecepcaoMDFe.GetType("LorneNor.Sefaz.RS.mdfeRecepcao.MDFeRecepcao");
                            vCabecalhoRecepcaoMDFe = vAssemblyRecepcaoMDFe.GetType("LorneNor.Sefaz.RS.mdfeRecepcao.mdfeCabecMsg");
                        }
                        vRespostaWS = ProcessaMDFe(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionRecepcaoMDFe, vCabecalhoRecepcaoMDFe, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Batch result query: mdfeRetRecepcao folder, with Sefaz.RS as the fallback.
                    case (int)TpcnEnvio.pmdfeRetRecepcao:
                        //'mdfeRetRecepcao
                        Assembly vAssemblyRetRecepcaoMDFe;
                        Type vReflectionRetRecepcaoMDFe, vCabecalhoRetRecepcaoMDFe;
                        vAssemblyRetRecepcaoMDFe = Assembly.GetExecutingAssembly();
                        vReflectionRetRecepcaoMDFe = vAssemblyRetRecepcaoMDFe.GetType("LorneNor." + pSecretaria + ".mdfeRetRecepcao.MDFeRetRecepcao");
                        vCabecalhoRetRecepcaoMDFe = vAssemblyRetRecepcaoMDFe.GetType("LorneNor." + pSecretaria + ".mdfeRetRecepcao.mdfeCabecMsg");

                        if (vReflectionRetRecepcaoMDFe == null || vCabecalhoRetRecepcaoMDFe == null)
                        {
                            vReflectionRetRecepcaoMDFe = vAssemblyRetRecepcaoMDFe.GetType("LorneNor.Sefaz.RS.mdfeRetRecepcao.MDFeRetRecepcao");
                            vCabecalhoRetRecepcaoMDFe = vAssemblyRetRecepcaoMDFe.GetType("LorneNor.Sefaz.RS.mdfeRetRecepcao.mdfeCabecMsg");
                        }
                        vRespostaWS = ProcessaMDFe(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionRetRecepcaoMDFe, vCabecalhoRetRecepcaoMDFe, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Query: mdfeConsulta folder, with Sefaz.RS as the fallback.
                    case (int)TpcnEnvio.pmdfeConsultaMDF:
                        //'mdfeConsultaMDF
                        Assembly vAssemblyConsultaMDFe;
                        Type vReflectionConsultaMDFe, vCabecalhoConsultaMDFe;
                        vAssemblyConsultaMDFe = Assembly.GetExecutingAssembly();
                        vReflectionConsultaMDFe = vAssemblyConsultaMDFe.GetType("LorneNor." + pSecretaria + ".mdfeConsulta.MDFeConsulta");
                        vCabecalhoConsultaMDFe = vAssemblyConsultaMDFe.GetType("LorneNor." + pSecretaria + ".mdfeConsulta.mdfeCabecMsg");

                        if (vReflectionConsultaMDFe == null || vCabecalhoConsultaMDFe == null)
                        {
                            vReflectionConsultaMDFe = vAssemblyConsultaMDFe.GetType("LorneNor.Sefaz.RS.mdfeConsulta.MDFeConsulta");
                            vCabecalhoConsultaMDFe = vAssemblyConsultaMDFe.GetType("LorneNor.Sefaz.RS.mdfeConsulta.mdfeCabecMsg");
                        }
                        vRespostaWS = ProcessaMDFe(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionConsultaMDFe, vCabecalhoConsultaMDFe, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Event reception: mdfeRecepcaoEvento folder, with Sefaz.RS as the fallback.
                    case (int)TpcnEnvio.pmdfeRecepcaoEvento:
                        //'mdfeRecepcaoEvento
                        Assembly vAssemblyRecepcaoEventoMDFe;
                        Type vReflectionRecepcaoEventoMDFe, vCabecalhoRecepcaoEventoMDFe;
                        vAssemblyRecepcaoEventoMDFe = Assembly.GetExecutingAssembly();
                        vReflectionRecepcaoEventoMDFe = vAssemblyRecepcaoEventoMDFe.GetType("LorneNor." + pSecretaria + ".mdfeRecepcaoEvento.MDFeRecepcaoEvento");
                        vCabecalhoRecepcaoEventoMDFe = vAssemblyRecepcaoEventoMDFe.GetType("LorneNor." + pSecretaria + ".mdfeRecepcaoEvento.mdfeCabecMsg");

                        if (vReflectionRecepcaoEventoMDFe == null || vCabecalhoRecepcaoEventoMDFe == null)
                        {
                            vReflectionRecepcaoEventoMDFe = vAssemblyRecepcaoEventoMDFe.GetType("LorneNor.Sefaz.RS.mdfeRecepcaoEvento.MDFeRecepcaoEvento");
                            vCabecalhoRecepcaoEventoMDFe = vAssemblyRecepcaoEventoMDFe.GetType("LorneNor.Sefaz.RS.mdfeRecepcaoEvento.mdfeCabecMsg");
                        }
                        vRespostaWS = ProcessaMDFe(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionRecepcaoEventoMDFe, vCabecalhoRecepcaoEventoMDFe, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Status service: mdfeStatusServico folder, with Sefaz.RS as the fallback.
                    case (int)TpcnEnvio.pmdfeStatusServicoMDF:
                        //'mdfeStatusServicoMDF
                        Assembly vAssemblyStatusServicoMDFe;
                        Type vReflectionStatusServicoMDFe, vCabecalhoStatusServicoMDFe;
                        vAssemblyStatusServicoMDFe = Assembly.GetExecutingAssembly();
                        vReflectionStatusServicoMDFe = vAssemblyStatusServicoMDFe.GetType("LorneNor." + pSecretaria + ".mdfeStatusServico.MDFeStatusServico");
                        vCabecalhoStatusServicoMDFe = vAssemblyStatusServicoMDFe.GetType("LorneNor." + pSecretaria + ".mdfeStatusServico.mdfeCabecMsg");

                        if (vReflectionStatusServicoMDFe == null || vCabecalhoStatusServicoMDFe == null)
                        {
                            vReflectionStatusServicoMDFe = vAssemblyStatusServicoMDFe.GetType("LorneNor.Sefaz.RS.mdfeStatusServico.MDFeStatusServico");
                            vCabecalhoStatusServicoMDFe = vAssemblyStatusServicoMDFe.GetType("LorneNor.Sefaz.RS.mdfeStatusServico.mdfeCabecMsg");
                        }
                        vRespostaWS = ProcessaMDFe(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionStatusServicoMDFe, vCabecalhoStatusServicoMDFe, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Distribution query: a single class name, NFeDistribuicaoDFe, under the
                    // secretaria or else under SefazVirtual.BR. No header type is sent, and the
                    // version does not matter.
                    case (int)TpcnEnvio.pnfeDistDFeInteresse:
                        // NFeDistDFeInteresse
                        Assembly v4AssemblyDistribuicao;
                        Type v4ReflectionDistribuicao;

                        v4AssemblyDistribuicao = Assembly.GetExecutingAssembly();
                        v4ReflectionDistribuicao = v4AssemblyDistribuicao.GetType("LorneNor." + pSecretaria + ".nfeDistDFeInteresse.NFeDistribuicaoDFe");

                        if (v4ReflectionDistribuicao == null)
                        {
                            v4ReflectionDistribuicao = v4AssemblyDistribuicao.GetType("LorneNor.SefazVirtual.BR.nfeDistDFeInteresse.NFeDistribuicaoDFe");
                        }

                        vRespostaWS = ProcessaNfe(vProcesso, vUrl, vXMLBody, vXMLHeader, pSecretaria, X509, v4ReflectionDistribuicao, null, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);

                        break;
                    // Process 30 always loads the assembly "NFSe_Download", whatever the
                    // secretaria. It is not an NFS-e process for ProcessoEspecificoNFSe, so the
                    // body keeps its root attributes and the municipality passed is "".
                    case 30:
                        {
                            Assembly vAssemblyNFeOutros = Assembly.Load("NFSe_Download");
                            Type vReflectionNFeOutros = vAssemblyNFeOutros.GetType("NFSe.ProcessaNFSe");
                            object vObj = Activator.CreateInstance(vReflectionNFeOutros);

                            // A fixed schema file name takes the place of the schemaLocation
                            // argument. No AssinarXML step follows.
                            vRespostaWS = vReflectionNFeOutros.GetMethod("ProcessaTransacao").Invoke(vObj,
                                new object[] { ComunicadorSefaz.vCodTransacao, vProcesso, vUrl, pSecretaria, pDirSchema, pXMLHeader, vXMLBody, X509, ComunicadorSefaz.vTraceProc, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy, "PedidoConsultaNFePeriodo_v01.xsd", vMunicipioNFSE }).ToString();
                        }
                        break;

                    // CT-e OS reception: cteRecepcaoOS under the secretaria, with Sefaz.SP as the
                    // fallback for both types.
                    case (int)TpcnEnvio.pcteRecepcaoOS:

                        Assembly vAssemblyCTeOS;
                        Type vReflectionCTeOS, vCabecalhoCTeOS;
                        vAssemblyCTeOS = Assembly.GetExecutingAssembly();

                        vReflectionCTeOS = vAssemblyCTeOS.GetType("LorneNor." + pSecretaria + ".cteRecepcaoOS.CteRecepcaoOS");
                        vCabecalhoCTeOS = vAssemblyCTeOS.GetType("LorneNor." + pSecretaria + ".cteRecepcaoOS.cteCabecMsg");

                        if (vReflectionCTeOS == null || vCabecalhoCTeOS == null)
                        {
                            vReflectionCTeOS = vAssemblyCTeOS.GetType("LorneNor.Sefaz.SP.cteRecepcaoOS.CteRecepcaoOS");
                            vCabecalhoCTeOS = vAssemblyCTeOS.GetType("LorneNor.Sefaz.SP.cteRecepcaoOS.cteCabecMsg");
                        }
                        vRespostaWS = ProcessaCte(vProcesso, vUrl, vXMLBody, vXMLHeader, X509, vReflectionCTeOS, vCabecalhoCTeOS, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                        break;

                    // Process 35 goes to the native Processar with the certificate subject text
                    // rather than the X509 object. It is also one of the schema-checked processes.
                    case 35:

                        vRespostaWS = Processar(ComunicadorSefaz.vCodTransacao, vProcesso, vUrl, pDirSchema, pXMLHeader, vXMLBody, vCertificado, ComunicadorSefaz.vTraceProc, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);

                        // The native side reports failure as text. Any answer containing "Erro:"
                        // becomes an exception with every occurrence of that marker removed, so
                        // "Erro: sem retorno" becomes " sem retorno".
                        if (vRespostaWS.Contains("Erro:"))
                        {
                            throw new System.Exception(vRespostaWS.Replace("Erro:", ""));
                        }

                        break;

                    // Process 36 goes to the native Consultar, with the same "Erro:" rule. Process
                    // 36 is not schema-checked.
                    case 36:

                        vRespostaWS = Consultar(ComunicadorSefaz.vCodTransacao, vProcesso, vUrl, pDirSchema, pXMLHeader, vXMLBody, vCertificado, ComunicadorSefaz.vTraceProc, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);

                        if (vRespostaWS.Contains("Erro:"))
                        {
                            throw new System.Exception(vRespostaWS.Replace("Erro:", ""));
                        }

                        break;

                    // Any process number without a case ends here and is reported by the catch
                    // like any other non-web error.
                    default:
                        throw new Exception("Serviço não identificado!");

                }

                // Removes the XML declaration from the answer, but only in these three exact
                // spellings. A declaration in single quotes, in lower-case "utf-8" or with other
                // spacing stays in the text.
                vRespostaWS = vRespostaWS.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
                vRespostaWS = vRespostaWS.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>", "");
                vRespostaWS = vRespostaWS.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");

                // Success trace. The logged answer is the cleaned one, and the password in the
                // parameter text is masked.
                TraceProcess.InsereTrace("EnviaNFE", vParametros, vRespostaWS, vHoraInicio, DateTime.Now, "OK");
            }
            catch (Exception ex)
            {
                string vRet2;
                // Only a WebException thrown directly in this method's own code lands here. Errors
                // raised inside reflection calls arrive wrapped and take the other branch.
                if (ex is WebException)
                {
                    WebException E = (WebException)ex;
                    // A timeout gets a note that the secretaria did not answer in time, and
                    // ErrorOrigin-style field vOrigemErro is set to "EnviaNFE" only when no
                    // earlier step set it.
                    if (E.Status == WebExceptionStatus.Timeout)
                    {
                        vRet2 = E.Message + ". " + Environment.NewLine + "Não houve resposta da Secretaria em tempo hábil.";
                        TraceProcess.InsereTrace("EnviaNFE", vParametros, E.Message + ". " + Environment.NewLine + "Não houve resposta da Secretaria em tempo hábil.", vHoraInicio, DateTime.Now, "Excecao");

                        if (ComunicadorSefaz.vOrigemErro == null || ComunicadorSefaz.vOrigemErro == "")
                            ComunicadorSefaz.vOrigemErro = "EnviaNFE";
                    }
                    else if (E.Message.IndexOf("HTTP 403: Forbidden") > -1)
                    {
                        // An HTTP 403 message gets a hint to check whether the certificate has
                        // expired.
                        vRet2 = E.Message + ". " + Environment.NewLine + "Por favor verifique se o certificado digital não se encontra expirado.";
                        TraceProcess.InsereTrace("EnviaNFE", vParametros, E.Message + ". " + Environment.NewLine + "Por favor verifique se o certificado digital não se encontra expirado", vHoraInicio, DateTime.Now, "Excecao");
                    }
                    else
                    {
                        vRet2 = E.Message;
                        TraceProcess.InsereTrace("EnviaNFE", vParametros, E.Message, vHoraInicio, DateTime.Now, "Excecao");
                    }
                    // The original WebException is replaced by a plain Exception carrying only the
                    // built message, so callers cannot test for WebException or its status.
                    throw new Exception(vRet2);
                }
                else
                {
                    string vException;

                    // Only one level is unwrapped. For exceptions from Invoke, the inner exception
                    // holds the real error raised by the called web method.
                    if (ex.InnerException != null)
                        vException = ex.InnerException.Message;
                    else
                        vException = ex.Message;

                    // The same 403 hint as above is appended for wrapped errors.
                    if (vException.IndexOf("HTTP 403: Forbidden") > -1)
                    {
                        vException = vException + ". " + Environment.NewLine + "Por favor verifique se o certificado digital não se encontra expirado.";
                        TraceProcess.InsereTrace("EnviaNFE", vParametros, vException, vHoraInicio, DateTime.Now, "Excecao");
                    }
                    else
                    {
                        TraceProcess.InsereTrace("EnviaNFE", vParametros, vException, vHoraInicio, DateTime.Now, "Excecao");
                    }
                      

                    // vOrigemErro is kept if an earlier step already filled it, so the first
                    // reported source wins.
                    if (ComunicadorSefaz.vOrigemErro == null || ComunicadorSefaz.vOrigemErro == "")
                        ComunicadorSefaz.vOrigemErro = "EnviaNFE";


                    // Retry rule: the message must mention "SSL/TLS" and the protocol must be
                    // exactly Tls12 at this moment. After the retry resets the protocol to
                    // SystemDefault, a second SSL/TLS failure no longer matches and is thrown, so
                    // at most one retry happens.
                    if (vException.Contains("SSL/TLS") && ServicePointManager.SecurityProtocol == SecurityProtocolType.Tls12)
                    {
                        // devido ao TLS foi necessario criar esta verificação para que a comunicação que falhou em TLS 1.2 tente de novo com os protocolos do sistema operacional
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                        // Makes the retry's next SetaProtocoloTLS12 call leave SystemDefault in
                        // place.
                        vProblemaTLS = true;
                        // The retry starts again from the caller's original parameters, so
                        // signing, schema checks and NFS-e preparation all run again. Its answer
                        // lands in the static vRespostaWS, and this constructor then returns
                        // normally. If the retry throws, that exception leaves through here.
                        ExecutaNFE(pProcesso, pXMLBody, pXMLHeader, pSecretaria, pURLSecretaria, pDirSchema, pCertificado, pAssinaXML, pVersaoServico, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                    }
                    else
                        throw new Exception(vException);
                }
            }
        }


        /// <summary>
        /// Decides whether an NFS-e provider keeps the caller's signing request. The prefix is
        /// upper-cased and wrapped in semicolons before it is looked up in the fixed list, so
        /// "Betha" matches ";BETHA;" while "SA" does not match inside ";SAO;". A prefix not in the
        /// list turns signing off.
        /// </summary>
        private void TratamentoExclusivoDllNFSe(ref bool vAssinaXML, string pSecretaria)
        {
            //Utilizado assinatura interna da DLL, não assina com nenhuma padrão anterior
            string vNaoAssinarProcesseNavegador = ";ABRASF;DSF;SIMPLISS;SAO;BETHA;";

            // A null or empty prefix leaves the caller's signing choice untouched.
            if (!String.IsNullOrEmpty(pSecretaria))
            {
                if (!vNaoAssinarProcesseNavegador.Contains(";" + pSecretaria.ToUpper() + ";"))
                {
                    vAssinaXML = false;
                }
            }

        }

        /// <summary>
        /// Public entry point. It builds an EnviaNFE only to run the constructor and then returns
        /// the static vRespostaWS. The answer is therefore whatever the last completed run, or its
        /// TLS retry, stored there. Exceptions from the constructor reach the caller, already
        /// reduced to messages.
        /// </summary>
        public static string ExecutaNFE(Int32 pProcesso, string pXMLBody, string pXMLHeader, string pSecretaria, string pURLSecretaria, string pDirSchema, string pCertificado, bool pAssinaXML, int pVersaoServico, string pDefaultProxy, string pEnderecoProxy, string pUsuarioProxy, string pSenhaProxy)
        {
            EnviaNFE vEnviaNFE = null;
            try
            {
                vEnviaNFE = new EnviaNFE(pProcesso, pXMLBody, pXMLHeader, pSecretaria, pURLSecretaria, pDirSchema, pCertificado, pAssinaXML, pVersaoServico, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                return vRespostaWS;
            }
            finally
            {
                // Only the local reference is cleared. The answer has already been read from the
                // static field.
                vEnviaNFE = null;
            }
        }

        /// <summary>
        /// Marks NFS-e processes: 14 to 19 and 31 to 33. For example, 17 and 31 return true, while
        /// 13, 20, 30 and 34 return false. The constructor uses it to strip the root attributes and
        /// to apply the signing list, and the switch sends the same numbers to the external NFS-e
        /// assemblies.
        /// </summary>
        private bool ProcessoEspecificoNFSe(Int32 pProcesso)
        {
            return (pProcesso >= 14 && pProcesso <= 19) || (pProcesso >= 31 && pProcesso <= 33);
        }
    }
}
