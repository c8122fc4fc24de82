/*
 * Records timed process entries in an XML trace file while ComunicadorSefaz.vTraceProc is on. Its
 * state lives in static fields: the loaded document, the current Transacao element and the
 * transaction code that element was made for. InsereTrace reloads through CarregaTrace whenever
 * ComunicadorSefaz.vCodTransacao changes, adds one Processo element and saves the whole file
 * through GravaTrace on every call.
 */
using System;
using System.Xml;
using System.Reflection;
using System.IO;

namespace LorneNor
{
    /// <summary>
    /// Appends process records to LorneNorTrace.xml in the assembly directory, grouped under one
    /// Transacao element per load.
    /// </summary>
    class TraceProcess
    {
        /// <summary>
        /// Resolved once, when the type is first used.
        /// </summary>
        private static string vDirDLL = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
        private static XmlDocument XMLTrace;
        private static int vCodTransacao;
        private static XmlElement Transacao;

        public static void CarregaTrace()
        {
            // The code is kept so InsereTrace can tell when a new transaction has begun.
            vCodTransacao = ComunicadorSefaz.vCodTransacao;

            if (XMLTrace == null)
            {
                XMLTrace = new XmlDocument();
                XMLTrace.XmlResolver = null;
            }

            #region Arquivo para tratamento Trace
            if (!File.Exists(vDirDLL + @"\LorneNorTrace.xml"))
            {
                // Starts over, as Load does, so a document left in memory gets no second root.
                XMLTrace.RemoveAll();
                XmlDeclaration xmldecl;
                xmldecl = XMLTrace.CreateXmlDeclaration("1.0", "ISO-8859-1", null);

                XmlElement root = XMLTrace.CreateElement("InfoTrace");

                XMLTrace.InsertBefore(xmldecl, XMLTrace.DocumentElement);
                XMLTrace.AppendChild(root);

                Transacao = XMLTrace.CreateElement("Transacao");
                Transacao.SetAttribute("Codigo", vCodTransacao.ToString());
                XMLTrace.DocumentElement.PrependChild(Transacao);
            }
            else
            {
                try
                {
                    XMLTrace.Load(vDirDLL + @"\LorneNorTrace.xml");
 
                    Transacao = XMLTrace.CreateElement("Transacao");
                    Transacao.SetAttribute("Codigo", vCodTransacao.ToString());
                    // Prepending puts the newest transaction first under the root, while the
                    // processes inside it are appended in call order.
                    XMLTrace.DocumentElement.PrependChild(Transacao);
                  }
                catch{
                    // An unreadable file is deleted and the method runs again, which then takes
                    // the new-file branch.
                    File.Delete(vDirDLL + @"\LorneNorTrace.xml");
                    CarregaTrace();
                }
            }
            #endregion
        }
        public static void InsereTrace(string pRotina, string pParamInput, string pResult, DateTime pInicio, DateTime pTermino, string pStatus)
        {
            if (ComunicadorSefaz.vTraceProc)
            {
                // A reload happens on first use and on each new transaction code; for example,
                // code 5 followed by code 6 gives two Transacao elements, each with its own
                // Processo list.
                if (XMLTrace == null || ComunicadorSefaz.vCodTransacao != vCodTransacao)
                    CarregaTrace();

                XmlElement Processo = XMLTrace.CreateElement("Processo");
                Transacao.AppendChild(Processo);

                XmlElement Rotina = XMLTrace.CreateElement("Rotina");
                XmlElement ParamEntrada = XMLTrace.CreateElement("ParamEntrada");
                XmlElement Resultado = XMLTrace.CreateElement("Resultado");
                XmlElement Inicio = XMLTrace.CreateElement("Inicio");
                XmlElement Termino = XMLTrace.CreateElement("Termino");
                XmlElement Status = XMLTrace.CreateElement("Status");

                Rotina.InnerText = pRotina;
                ParamEntrada.InnerText = pParamInput;
                Resultado.InnerText = pResult;
                // Times are written with DateTime.ToString, so their format follows the current
                // culture.
                Inicio.InnerText = pInicio.ToString();
                Termino.InnerText = pTermino.ToString();
                Status.InnerText = pStatus;

                Processo.AppendChild(Rotina);
                Processo.AppendChild(ParamEntrada);
                Processo.AppendChild(Resultado);
                Processo.AppendChild(Inicio);
                Processo.AppendChild(Termino);
                Processo.AppendChild(Status);

                // The file is rewritten after every entry, so the trace on disk is current after
                // each insert.
                GravaTrace();
            }
        }
        /// <summary>
        /// Needs a loaded document; calling it before CarregaTrace has run leaves XMLTrace null and
        /// throws a NullReferenceException.
        /// </summary>
        public static void GravaTrace()
        {
            XMLTrace.Save(vDirDLL + @"\LorneNorTrace.xml");
        }
    }
}
