/*
 * Exposes SEFAZ communication to COM clients as one object: sending XML through EnviaNFE,
 * publishing, installing and checking certificates, and probing internet and SEFAZ reachability.
 * Trace flag, transaction code, error origin, signed XML and the TLS retry flag are static fields,
 * so every instance and every call in the process shares them, and the instance properties only
 * forward to them. EnviaXMLSefaz and PublicaCertificados clear the error origin on entry, log
 * failures with TraceProcess, and rethrow an exception whose message is the XML built by
 * EncapsulaErro. ValidaSEFAZ changes the process-wide ServicePointManager protocol and may retry
 * itself once with the system default.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Xml;
using System.Net;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System.Windows.Forms;

namespace LorneNor
{
    /// <summary>
    /// The fixed GUID and AutoDual class interface expose the public members to COM clients, and
    /// deriving from MarshalByRefObject lets the object be used by reference across application
    /// domains.
    /// </summary>
    [GuidAttribute("9DA9445B-3C71-49e3-B610-5C18C41AA664"), ClassInterface(ClassInterfaceType.AutoDual)]
    public class ComunicadorSefaz : System.MarshalByRefObject 
    {
        public static bool vTraceProc = false;
        private String vResultado = null;
        public static int vCodTransacao = 0;
        public static String vOrigemErro = null;
        public static bool vProblemaTLS = false;

        public bool MonitoraExecucao
        {
            get 
            {
                return vTraceProc;
            }
            set
            {
                vTraceProc = value;
            }
        }

        public int CodTransacao
        {
            get 
            {
                return vCodTransacao;
            }
            set
            {
                vCodTransacao = value;
            }
        }

        /// <summary>
        /// Every new instance runs the certificate configuration setup before any of its methods
        /// can be called.
        /// </summary>
        public ComunicadorSefaz()
        {
            InstalaCertificados.InstalaCertificadosConfig();
        }

        public static string vXMLAssinado = null;
        public String XMLAssinado
        {
            get
            {
                return vXMLAssinado;
            }
            set
            {
                vXMLAssinado = value;
            }
        }

        /// <summary>
        /// Flow: record the inputs as text, call ExecutaNFE, trace with status "OK" and return its
        /// result. On failure, trace with status "Excecao" and throw a new Exception whose message
        /// is the error XML. Only the original message is carried into it, not the inner exception.
        /// </summary>
        public string EnviaXMLSefaz(int pProcesso, String pXMLBody, String pXMLHeader, string pSecretaria, string pURLSecretaria, String pDirSchema, String pCertificado, bool pAssinaXML, int pVersaoServico, String pDefaultProxy, String pEnderecoProxy, String pUsuarioProxy, String pSenhaProxy)
        {
            vOrigemErro = String.Empty;
            DateTime vInicio = DateTime.Now;
            // The proxy password is written as "****" unless it is null or empty, in which case
            // that empty value is logged as is.
            String vEntrada = "pProcesso = " + pProcesso.ToString() + System.Environment.NewLine +
                              "pXMLBody = " + pXMLBody + System.Environment.NewLine +
                              "pXMLHeader = " + pXMLHeader + System.Environment.NewLine +
                              "pSecretaria = " + pSecretaria + System.Environment.NewLine +
                              "pURLSecretaria = " + pURLSecretaria + System.Environment.NewLine +
                              "pDirSchema = " + pDirSchema + System.Environment.NewLine +
                              "pCertificado = " + pCertificado + System.Environment.NewLine +
                              "pAssinaXML = " + pAssinaXML.ToString() + System.Environment.NewLine +
                              "pDefaultProxy = " + pDefaultProxy + System.Environment.NewLine +
                              "pEnderecoProxy = " + pEnderecoProxy + System.Environment.NewLine +
                              "pUsuarioProxy = " + pUsuarioProxy + System.Environment.NewLine +
                              "pSenhaProxy = " + (String.IsNullOrEmpty(pSenhaProxy) ? pSenhaProxy : "****");
            try
            {
                // Clearing vResultado first means a failed call leaves it empty rather than
                // holding the previous transaction's result.
                vResultado = String.Empty;
                vResultado = EnviaNFE.ExecutaNFE(pProcesso, pXMLBody, pXMLHeader, pSecretaria, pURLSecretaria, pDirSchema, pCertificado, pAssinaXML, pVersaoServico, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                TraceProcess.InsereTrace("EnviaXMLSefaz", vEntrada, vResultado, vInicio, DateTime.Now, "OK");
                return vResultado;
            }
            catch (Exception ex)
            {
                TraceProcess.InsereTrace("EnviaXMLSefaz", vEntrada, "Houve problemas no processamento da transação." + System.Environment.NewLine + ex.Message, vInicio, DateTime.Now, "Excecao");
                // If nothing recorded a more specific origin while the call ran, the error is
                // attributed to this method.
                if (vOrigemErro == null || vOrigemErro == "")
                    vOrigemErro = "EnviaXMLSefaz";
                throw new Exception( EncapsulaErro( "EnviaXMLSefaz", "Houve problemas no processamento da transação." + System.Environment.NewLine + ex.Message, vInicio, DateTime.Now));
            }
        }

        /// <summary>
        /// A successful call returns AssinaturaNFE's result without a trace entry. Only failures
        /// are traced and wrapped as error XML.
        /// </summary>
        public string PublicaCertificados()
        {
            vOrigemErro = String.Empty;
            DateTime vInicio = DateTime.Now;
            try
            {
                return AssinaturaNFE.PublicaCertificados();
            }
            catch (Exception ex)
            {
                TraceProcess.InsereTrace("PublicaCertificados", "", "Não foi possível publicar os certificados instalados" + System.Environment.NewLine + ex.Message, vInicio, DateTime.Now, "Excecao");
                if (vOrigemErro == null || vOrigemErro == "")
                    vOrigemErro = "PublicaCertificados";
                throw new Exception( EncapsulaErro( "PublicaCertificados", "Não foi possível publicar os certificados instalados" + System.Environment.NewLine + ex.Message, vInicio, DateTime.Now));
            }
        }

        /// <summary>
        /// The operation code is case-sensitive and must be exactly "I" or "D". Any other value
        /// returns a help text instead of throwing. "I" installs from a file and password; "D"
        /// removes by subject, so each operation ignores the other operation's parameters.
        /// </summary>
        public String ManipulaCertificado(String pOperacao, String pArquivo, String pSenha, string pSubject)
        {
            if (pOperacao != "I" && pOperacao != "D")
                return "Os valores válidos para o parâmetro pOperacao são:" + System.Environment.NewLine +
                       "I = Inclusão" + System.Environment.NewLine +
                       "D = Exclusão";
            else
            {
                if (pOperacao == "I")
                    return InstalaCertificados.InstalarCertificado(pArquivo, pSenha, false);
                else
                    return InstalaCertificados.RemoverCertificado(pSubject, false);
            }
        }

        /// <summary>
        /// Builds a document shaped like InfoMega/Mensagem with Rotina, Transacao, InicioErro,
        /// Erro, Inicio and Termino children, and returns it as a string. Transacao and InicioErro
        /// come from the shared static fields, not from parameters, so they reflect whatever the
        /// last call set. Dates use DateTime.ToString, which follows the current culture format.
        /// </summary>
        private string EncapsulaErro(string pRotina, string pErro, DateTime pInicio, DateTime pTermino)
        {
            System.Xml.XmlDocument vXmlDoc = new XmlDocument();
            System.Xml.XmlDeclaration vXmlDeclaration = vXmlDoc.CreateXmlDeclaration( "1.0", "ISO-8859-1", null);
            System.Xml.XmlElement vRoot = vXmlDoc.CreateElement("InfoMega");
            // DocumentElement is still null here, so the declaration is appended to the empty
            // document and ends up before the root added next.
            vXmlDoc.InsertBefore(vXmlDeclaration, vXmlDoc.DocumentElement);
            vXmlDoc.AppendChild(vRoot);
            System.Xml.XmlElement vMensagem = vXmlDoc.CreateElement("Mensagem");
            vXmlDoc.DocumentElement.PrependChild(vMensagem);
            System.Xml.XmlElement vRotina = vXmlDoc.CreateElement("Rotina");
            System.Xml.XmlElement vTransacao = vXmlDoc.CreateElement("Transacao");
            System.Xml.XmlElement vInicioErro = vXmlDoc.CreateElement("InicioErro");
            System.Xml.XmlElement vErro = vXmlDoc.CreateElement("Erro");
            System.Xml.XmlElement vInicio = vXmlDoc.CreateElement("Inicio");
            System.Xml.XmlElement vTermino = vXmlDoc.CreateElement("Termino");
            vRotina.InnerText = pRotina;
            vTransacao.InnerText = vCodTransacao.ToString();
            vInicioErro.InnerText = vOrigemErro;
            vErro.InnerText = pErro;
            vInicio.InnerText = pInicio.ToString();
            vTermino.InnerText = pTermino.ToString();
            vMensagem.AppendChild(vRotina);
            vMensagem.AppendChild(vTransacao);
            vMensagem.AppendChild(vInicioErro);
            vMensagem.AppendChild(vErro);
            vMensagem.AppendChild(vInicio);
            vMensagem.AppendChild(vTermino);
            return vXmlDoc.InnerXml;
        }

        /// <summary>
        /// Passes straight through, so exceptions are neither traced nor wrapped in error XML.
        /// </summary>
        public string ValidaCertificado(string pCertificado)
        {
            return AssinaturaNFE.ValidaCertificado(pCertificado);
        }

        public string ValidaInternet()
        {
            try
            {
                // Only checks that a public host name resolves through DNS. Any exception, of
                // whatever kind, is reported as no connection.
                System.Net.Dns.GetHostByName("www.google.com");
                return "Conexão OK";
            }
            catch
            { 
                return "Sem conexão com a internet";
            }
        }

        /// <summary>
        /// Opens an HTTPS request to the host with the named client certificate and reports "SEFAZ
        /// OK" if any response arrives. A non-SSL failure throws with a "Sem conexão com a SEFAZ"
        /// message.
        /// </summary>
        public string ValidaSEFAZ(string pCertificado, string pHostWebService, String pDefaultProxy, String pEnderecoProxy, String pUsuarioProxy, String pSenhaProxy)
        {
            HttpWebResponse vResponse = null;
            System.Security.Cryptography.X509Certificates.X509Certificate2 vCertificado = X509Utilities.GetCertificateBySubject(pCertificado);
            HttpWebRequest vClient;
            vClient = (HttpWebRequest)HttpWebRequest.Create(pHostWebService);
            WebProxy vProxy;
            // "S" uses the system proxy with the current user's credentials. Any other value
            // builds a proxy from the given address, and a null or malformed address makes the Uri
            // constructor throw here, outside the try block.
            if (pDefaultProxy == "S")
            {
                vProxy = System.Net.WebProxy.GetDefaultProxy();
                vProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            { 
                vProxy = new System.Net.WebProxy();
                Uri vProxyAddress = new Uri(pEnderecoProxy);
                vProxy.Address = vProxyAddress;
                vProxy.Credentials = new NetworkCredential(pUsuarioProxy, pSenhaProxy);
            }
            vClient.Proxy = vProxy;
            // TLS 1.2 is forced on normal calls and skipped only on the retry, when the flag is
            // true. Clearing the flag right after restores forcing for the next call.
            // SecurityProtocol is process-wide, so this also affects other connections.
            if (vProblemaTLS == false)
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }
            vProblemaTLS = false;
            vClient.ClientCertificates.Add(vCertificado);

            try
            {
                vResponse = (HttpWebResponse)vClient.GetResponse();
                Stream vSResponseClient = vResponse.GetResponseStream();
                return "SEFAZ OK";
            }
            catch (Exception ex)
            {
                String vErro = ex.Message;
                // Example: the first attempt with Tls12 fails with an SSL/TLS message. The
                // protocol switches to SystemDefault and the method recurses once. If that attempt
                // also fails, the protocol is no longer Tls12, so the exception is thrown and the
                // recursion ends after one retry.
                if (vErro.Contains("SSL/TLS") && System.Net.ServicePointManager.SecurityProtocol == System.Net.SecurityProtocolType.Tls12)
                {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
                    vProblemaTLS = true;
                    return ValidaSEFAZ(pCertificado, pHostWebService, pDefaultProxy, pEnderecoProxy, pUsuarioProxy, pSenhaProxy);
                }
                else
                    throw new Exception("Sem conexão com a SEFAZ. " + ex.Message);
            }
            finally  //executa ao final da funcao
            {
                //fecha a conexao com o servidor web
                if (vResponse != null)
                    vResponse.Close();
                
                //zera as variaveis
                vClient = null;
                // When the retry path runs, each level's finally block runs. The outer level's
                // response is still null, so only the inner level closes a response.
                vCertificado = null;
            }
        }
    }
}
