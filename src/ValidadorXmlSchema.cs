/*
 * Validates an XML message against an XSD file chosen from a schema folder by the message's root
 * element name and its versao attribute, and reports the outcome as text or as a thrown exception.
 * ValidaSchemaXML inspects the root name and the document text, then calls one or more
 * ValidaSCHEMA helpers; a root name matching *Reinf* goes to a native library instead. NFe-style
 * helpers build the schema path, create a fresh ValidadorXmlSchema with the same schema folder and
 * call ValidXmlDoc, which re-reads the document through ValidXmlReader. During that read, each
 * validation error reaches validacaoMsg, which clears bXmlValid and rebuilds Msg from the error
 * text, the schema's documentation for the field and the field's value in the XML. MDFe and CTe
 * documents go through ValidadorXmlSchema2 with a compiled XmlSchemaSet, and their modal or event
 * subtrees are then validated again as separate documents.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Schema;
using Microsoft.VisualBasic.CompilerServices;

namespace LorneNor
{
    /// <summary>
    /// Holds per-validation state (bXmlValid, Msg, vSchemaUri, vXMLString) that the error handler
    /// reads and writes while a document is being read, so one instance serves one validation at a
    /// time; the helper methods therefore create a new instance for each check instead of reusing
    /// this one.
    /// </summary>
    public class ValidadorXmlSchema
    {
        /// <summary>
        /// Native entry point used only for root names matching *Reinf*; it receives the schema
        /// folder and the whole XML text, and ValidaSchemaXML treats any non-empty returned string
        /// as the error message.
        /// </summary>
        [DllImport("EFDReinf.dll", EntryPoint = "ValidarSchemaReinf")]
        private static extern string ValidarSchemaReinf(string pDirSchema, string xmlBody);
        
        /// <summary>
        /// Looks up the human-readable documentation of an element in a schema file under
        /// vDiretorioSchema by plain text search, not by parsing the XSD. Example: for pFieldName
        /// "cProd" and a file containing element name="cProd" followed later by
        /// &lt;xs:documentation&gt;Code&lt;/xs:documentation&gt;, the result is the label followed
        /// by "Code"; if the name or the documentation tag is not found, the result is an empty
        /// string.
        /// </summary>
        private string GetXSDDocumentation(string pFieldName, string pXSDFile)
        {
            string xReturn = null;
            // The file is read again on every validation error, so a document with many errors
            // reads the same schema file many times.
            string x = File.ReadAllText(vDiretorioSchema + @"\" + pXSDFile);
            if (x.Contains(@"element name=""" + pFieldName + @""""))
            {
                var xFind = @"element name=""" + pFieldName + @"""";
                // Only the first occurrence of the element declaration is used; xPos now points
                // just past its closing quote.
                int xPos = x.IndexOf(xFind) + xFind.Length;
                // If no documentation tag follows, there is no text to add.
                xPos = x.IndexOf("<xs:documentation>", xPos);
                if (xPos > -1)
                {
                    // 18 is the length of "<xs:documentation>", so xPos moves to the first
                    // character of the documentation text.
                    xPos += 18;
                    // The text ends at the first closing documentation tag after the opening one,
                    // so the substring holds exactly the text between the pair.
                    int xLength = x.IndexOf("</xs:documentation>", xPos) - xPos;
                    xReturn = x.Substring(xPos, xLength);
                }
            }

            // A null or empty documentation text yields "", so the caller can append the result
            // unconditionally.
            return !string.IsNullOrEmpty(xReturn) ? " ** Informações da Tag: " + xReturn : "";
        }

        /// <summary>
        /// Extracts the text content of the first pFieldName element from vXMLString, again by
        /// string search; it returns "" when the tag is absent, self-closing, or appears more than
        /// once. vXMLString is filled only by ValidXmlDoc, so a validation started through
        /// ValidXmlString or ValidXmlReader searches whatever text the instance held before.
        /// </summary>
        private string GetValueTagFromXML(string pFieldName)
        {
            string xReturn = null;
            // Both "<name>" and "<name " are accepted so that an element carrying attributes is
            // still found, while a longer tag sharing the prefix (for example "<cProdANP" when
            // looking for "cProd") does not count as a match here.
            if (vXMLString.Contains("<" + pFieldName + ">") || vXMLString.Contains("<" + pFieldName + " "))
            {
                int xPos = vXMLString.IndexOf("<" + pFieldName);
                // If the first ">" after the tag start is the end of a "/>", the element is
                // self-closing and has no value; for "<x/>" the ">" index equals the "/>" index
                // plus one, so the condition is false and nothing is extracted.
                if (vXMLString.IndexOf(">", xPos) != vXMLString.IndexOf("/>", xPos) + 1)
                {
                    xPos = vXMLString.IndexOf(">", xPos) + 1;
                    // The value runs from just after the start tag to the next "</" of any
                    // element. For "<cProd>123</cProd>" this gives "123".
                    int xLength = vXMLString.IndexOf("</", xPos) - xPos;
                    xReturn = vXMLString.Substring(xPos, xLength);
                    // A second occurrence of the same tag after the extracted value makes the
                    // field ambiguous, so the value is dropped and nothing is reported.
                    if (vXMLString.IndexOf("<" + pFieldName, xPos + xLength) > -1)
                        xReturn = "";
                }
            }

            // Only a non-empty value produces the labelled text; otherwise the caller appends "".
            return !string.IsNullOrEmpty(xReturn) ? " ** Valor informado no XML: " + xReturn : "";
        }

        /// <summary>
        /// Reset to true at the start of every ValidXmlReader call and set to false by validacaoMsg
        /// on any validation event; this is the value ValidXmlReader returns.
        /// </summary>
        private bool bXmlValid = true;

        public bool XmlValid => bXmlValid;

        /// <summary>
        /// Holds either the last validation error with its extra details, "XML Ok" after a clean
        /// run, or the text of an exception caught by a public validation method.
        /// </summary>
        private string sMsg = "";

        /// <summary>
        /// Public setter lets callers clear or preset the message; validacaoMsg overwrites it at
        /// each event.
        /// </summary>
        public string Msg { get => sMsg; set => sMsg = value; }

        /// <summary>
        /// Validation event handler attached in ValidXmlReader. Each event replaces Msg, so after a
        /// full read Msg describes only the last error reported, enriched when possible with the
        /// schema documentation and the XML value of the offending element. Warnings arrive here
        /// too and also mark the document invalid.
        /// </summary>
        protected void validacaoMsg(object sender, ValidationEventArgs args)
        {
            string xFieldName = null;
            // Any event, whatever its severity, makes the whole validation fail.
            bXmlValid = false;
            Msg = args.Message;
            // The enrichment below needs a qualified name in the message; a message without ":"
            // keeps only the plain error text.
            if (args.Message.Contains(":"))
            {
                int xPos;
                int xLength;
                // vSchemaUri is the main schema file given to ValidXmlReader; its schemaLocation
                // attribute names the secondary file where element declarations and documentation
                // are searched.
                string x = File.ReadAllText(vSchemaUri);
                string xSchemaLocation = "";
                if (x.Contains(" schemaLocation="))
                {
                    var xFind = " schemaLocation=";
                    // xFind is 16 characters long; the extra +1 skips the opening quote of the
                    // attribute value.
                    xPos = x.IndexOf(xFind) + xFind.Length + 1;
                    // The length stops one character before "/>", dropping the closing quote.
                    // Example: for schemaLocation="tipos.xsd"/> the result is tipos.xsd; only the
                    // first schemaLocation in the file is read.
                    xLength = x.IndexOf("/>", xPos) - (xPos + 1);
                    xSchemaLocation = x.Substring(xPos, xLength);
                }

                // Without a secondary schema file there is nowhere to look up documentation, so
                // the message keeps only the error text.
                if (xSchemaLocation != "")
                {
                    xPos = args.Message.IndexOf(":") + 1;
                    xPos = args.Message.IndexOf(":", xPos) + 1;
                    // The name ends at the next single quote, so in the example xFieldName becomes
                    // "cProd".
                    xLength = args.Message.IndexOf("'", xPos) - xPos;
                    xFieldName = args.Message.Substring(xPos, xLength);
                    if (xFieldName != null && xFieldName != "")
                    {
                        // Documentation and XML value each go on their own line; either line is
                        // empty when its lookup finds nothing.
                        Msg = Msg + Environment.NewLine + GetXSDDocumentation(xFieldName, xSchemaLocation);
                        Msg = Msg + Environment.NewLine + GetValueTagFromXML(xFieldName);
                    }
                }
            }
        }

        /// <summary>
        /// Entry point used by the NFe-style helpers. It keeps the document's text in vXMLString
        /// for GetValueTagFromXML, serializes the document through an XmlTextWriter, and validates
        /// that text with ValidXmlReader. It returns false for a null document, and any exception
        /// becomes Msg with a false result instead of propagating.
        /// </summary>
        public bool ValidXmlDoc(XmlDocument xml, string schemaNamespace, string schemaUri)
        {
            try
            {
                if (xml == null)
                {
                    return false;
                }

                // Must be set before validation starts, because validacaoMsg reads it while the
                // reader is still running.
                vXMLString = xml.OuterXml;

                var xmlStringWriter = new StringWriter();
                var xmlTextWriter = new XmlTextWriter(xmlStringWriter);
                // The document is written out and read back so that validation happens on a fresh
                // read of the XML, which is how the reader-based validation below sees the
                // content.
                xml.WriteTo(xmlTextWriter);
                var xmlStringReader = new StringReader(xmlStringWriter.ToString());
                return ValidXmlReader(xmlStringReader, schemaNamespace, schemaUri);
            }

            catch (Exception ex)
            {
                Msg = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// The default schema folder is a VelriZa subfolder next to the executing assembly.
        /// ValidaSchemaXML replaces it when a folder is passed, and each helper validator copies it
        /// over.
        /// </summary>
        private string vDiretorioSchema = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + @"\MegaNFE";

        string vSchemaNameSpace = "";
        string vSchemaUri = "";

        string vXMLString = "";

        /// <summary>
        /// Core validation: wraps the text in an XmlTextReader with DTD processing prohibited,
        /// layers a schema-validating reader on top, registers one schema for the given namespace
        /// and loads the whole input into a throwaway XmlDocument, which drives the reader through
        /// every node and fires validacaoMsg for each error. Null arguments return false without
        /// touching Msg; exceptions such as an unreadable schema or malformed XML set Msg to the
        /// exception text and return false.
        /// </summary>
        public bool ValidXmlReader(StringReader xml, string schemaNamespace, string schemaUri)
        {
            if (xml == null || schemaNamespace == null || schemaUri == null)
            {
                return false;
            }

            // Clears the result of any earlier run on this instance; without it, one failed
            // validation would make every later one fail.
            bXmlValid = true;
            XmlValidatingReader objXMLValidatingReader = null;
            XmlTextReader objXmlTextReader = null;

            try
            {

                objXmlTextReader = new XmlTextReader(xml);
                // With DTD processing prohibited, input that contains a DOCTYPE raises an
                // exception, which is caught below and reported through Msg.
                objXmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                objXMLValidatingReader = new XmlValidatingReader(objXmlTextReader);
                objXMLValidatingReader.ValidationType = ValidationType.Schema;
                // These fields must be set before the handler is attached and the document is
                // loaded, since validacaoMsg reads vSchemaUri during the load.
                vSchemaNameSpace = schemaNamespace;
                vSchemaUri = schemaUri;
                objXMLValidatingReader.ValidationEventHandler += validacaoMsg;
                var objXmlSchemaCollection = new XmlSchemaCollection();
                // Adding the schema loads and compiles the file at schemaUri; a missing or invalid
                // schema throws here and ends up in Msg.
                objXmlSchemaCollection.Add(schemaNamespace, schemaUri);
                objXMLValidatingReader.Schemas.Add(objXmlSchemaCollection);
                var XmlDoc = new XmlDocument();
                // Loading is what performs the validation; the resulting document itself is not
                // used.
                XmlDoc.Load(objXMLValidatingReader);
                // "XML Ok" is written only when no event fired, so on failure Msg keeps the text
                // built by validacaoMsg.
                if (bXmlValid)
                {
                    Msg = "XML Ok";
                }

                objXMLValidatingReader.Close();

                return bXmlValid;

            }

            catch (Exception ex)
            {
                Msg = ex.Message;
                return false;
            }

            finally
            {
                objXMLValidatingReader = null;
                objXmlTextReader = null;
            }
        }

        /// <summary>
        /// Convenience overload for raw XML text: null or empty input returns false without a
        /// message, and anything else is wrapped in a StringReader and passed to ValidXmlReader;
        /// exceptions become the message and a false result.
        /// </summary>
        public bool ValidXmlString(string xml, string schemaNamespace, string schemaUri)
        {
            StringReader objStringReader;

            try
            {

                if (xml == null || xml.Length < 1)
                {
                    return false;
                }

                objStringReader = new StringReader(xml);
                return ValidXmlReader(objStringReader, schemaNamespace, schemaUri);

            }

            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }

            finally
            {
                objStringReader = null;
            }
        }

        /// <summary>
        /// Dispatcher: sets the schema folder, runs every check whose condition matches the root
        /// element name or the document text, appends each failure to xMsg, and then either returns
        /// a success or "no validation" message or throws with the collected errors. xMsgA holds
        /// the message from the last check that ran, and that value decides the final outcome.
        /// </summary>
        public string ValidaSchemaXML(ref XmlDocument doc, string pDirSchema)
        {
            // Start time and the parameter summary are passed to TraceProcess.InsereTrace,
            // together with the end time, on each path that returns.
            DateTime xStart = DateTime.Now;
            string xMsgSC = "doc = Arquivo XML" + Environment.NewLine + "pDirSchema = " + pDirSchema;
            // The non-short-circuit & still evaluates correctly here: a null folder gives false
            // for the first test, so null or empty keeps the default folder and any other value
            // replaces it.
            if (pDirSchema != null & pDirSchema != "") vDiretorioSchema = pDirSchema;

            string xMsg = "";
            string xMsgA = "";

            // The enviNFe check runs outside the try below, so an exception from
            // ValidaSCHEMAenviNFe reaches the caller directly and no trace is written for it.
            if (doc.DocumentElement.Name == "enviNFe")
            {
                if (!ValidaSCHEMAenviNFe(ref doc, false, ref xMsgA))
                {
                    xMsg = (xMsg + ("Erro de SCHEMA: " + xMsgA + @"
"));
                }
            }
            else
            {
                try
                {
                    // The following checks are independent ifs rather than an else-if chain, so a
                    // document can match several of them; each failure is appended to xMsg and
                    // each run overwrites xMsgA.
                    if (doc.DocumentElement.Name == "NFe")
                    {
                        if (!ValidaSCHEMANFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "cancNFe")
                    {
                        if (!ValidaSCHEMAcancNFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "retCancNFe")
                    {
                        if (!ValidaSCHEMAretCancNFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "inutNFe")
                    {
                        if (!ValidaSCHEMAinutNFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "retInutNFe")
                    {
                        if (!ValidaSCHEMAretInutNFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "consSitNFe")
                    {
                        if (!ValidaSCHEMAConsSitNFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "retConsSitNFe")
                    {
                        if (!ValidaSCHEMAretConsSitNFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "consReciNFe")
                    {
                        if (!ValidaSCHEMAconsReciNFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "consStatServ")
                    {
                        if (!ValidaSCHEMAconsStatServ(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    // The event check is chosen by searching the whole document text for this
                    // exact tpEvento element, so whitespace or attributes inside that tag would
                    // prevent the match.
                    if (doc.InnerXml.Contains(@"<tpEvento>110110</tpEvento>"))
                    {
                        // LikeString with CompareMethod.Text is a case-insensitive wildcard match,
                        // so any root name containing "cte" in any case skips the NFe event check
                        // here and is handled by the CTe branch further down.
                        if (!Operators.LikeString(doc.DocumentElement.Name, "*CTe*", Microsoft.VisualBasic.CompareMethod.Text))
                        {
                            if (!ValidaSCHEMACCENFe(ref doc, false, ref xMsgA))
                            {
                                xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                            }
                        }
                    }

                    // MDFe roots are excluded before the event text is tested; they are validated
                    // by the MDFe branch below instead.
                    if (!Operators.LikeString(doc.DocumentElement.Name, "*MDFe*", Microsoft.VisualBasic.CompareMethod.Text))
                    {
                        if (doc.InnerXml.Contains(@"<tpEvento>110111</tpEvento>"))
                        {
                            if (!Operators.LikeString(doc.DocumentElement.Name, "*CTe*", Microsoft.VisualBasic.CompareMethod.Text))
                            {
                                if (!ValidaSCHEMACancEveNFe(ref doc, false, ref xMsgA))
                                {
                                    xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                                }
                            }
                        }
                    }

                    // Failures from these query messages are labelled differently from the other
                    // checks, which changes only the text collected in xMsg.
                    if (doc.DocumentElement.Name == "consNFeDest")
                    {
                        if (!ValidaSCHEMAConsNFeDest(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Consulta Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "downloadNFe")
                    {
                        if (!ValidaSCHEMANfeDownloadNF(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Consulta Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    if (doc.DocumentElement.Name == "distDFeInt")
                    {
                        if (!ValidaSCHEMANFeDistribuicaoDFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Consulta Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    // Any one of these four tpEvento values sends the document to the same
                    // confirmation schema.
                    if (doc.InnerXml.Contains(@"<tpEvento>210200</tpEvento>") || 
                        doc.InnerXml.Contains(@"<tpEvento>210210</tpEvento>") ||  
                        doc.InnerXml.Contains(@"<tpEvento>210220</tpEvento>") ||
                        doc.InnerXml.Contains(@"<tpEvento>210240</tpEvento>"))
                    {
                        if (!ValidaSCHEMAEveManDestNFe(ref doc, false, ref xMsgA))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    // Example: a root named "enviMDFe" or "eventoMDFe" matches *MDFe* and is
                    // validated against "<folder>\<root name>_v<versao>.xsd"; the empty version
                    // argument makes ValidaSCHEMAMDFe read versao from the root element.
                    if (Operators.LikeString(doc.DocumentElement.Name, "*MDFe*", Microsoft.VisualBasic.CompareMethod.Text))
                    {
                        if (!ValidaSCHEMAMDFe(ref doc, doc.DocumentElement.Name, ref xMsgA, ""))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    // CTe roots follow the same rule, using the root name as the schema file
                    // prefix; a root such as "eventoCTe" is handled only here, since the event
                    // checks above skip names containing CTe.
                    if (Operators.LikeString(doc.DocumentElement.Name, "*CTe*", Microsoft.VisualBasic.CompareMethod.Text))
                    {
                        if (!ValidaSCHEMACTe(ref doc, doc.DocumentElement.Name, ref xMsgA, ""))
                        {
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                        }
                    }

                    // Reinf
                    if (Operators.LikeString(doc.DocumentElement.Name, "*Reinf*", Microsoft.VisualBasic.CompareMethod.Text))
                    {
                        // The native call receives pDirSchema exactly as passed, not
                        // vDiretorioSchema, so the default folder is not applied to this path.
                        xMsgA = ValidarSchemaReinf(pDirSchema, doc.OuterXml);
                        
                        // An empty or null reply is turned into "OK", so the final check below
                        // reports success for Reinf documents.
                        if(xMsgA == "" || xMsgA == null)
                            xMsgA = "OK";
                        else
                            xMsg = (xMsg + ("Erro na validação do SCHEMA: " + xMsgA + @"
"));
                    }
                }
                catch (Exception ex)
                {
                    // The trace is written before the message is returned rather than thrown.
                    xMsg += ex.Message;
                    TraceProcess.InsereTrace("ValidaSchemaXML", xMsgSC, xMsg, xStart, DateTime.Now, "Excecao");
                    return xMsg;
                }
            }

            // Outcome rules: "OK" from the last check gives the success text; an empty xMsgA (no
            // check matched) or an empty xMsg gives the "no validation" text; otherwise the
            // collected errors are thrown.
            if (xMsgA == "OK") xMsg = "Validação do SCHEMA executado com sucesso!";
            else if (string.IsNullOrEmpty(xMsgA) || string.IsNullOrEmpty(xMsg)) xMsg = "Não há validação de SCHEMA para o XML!";
            else
            {
                // vOrigemErro is filled only when empty, so an origin already recorded by earlier
                // code is kept.
                if (ComunicadorSefaz.vOrigemErro == null || ComunicadorSefaz.vOrigemErro == "") ComunicadorSefaz.vOrigemErro = "ValidaSchemaXML";
                throw new Exception(xMsg);
            }

            // Reached only on the success and "no validation" paths; the throwing path above
            // leaves no trace entry.
            TraceProcess.InsereTrace("ValidaSchemaXML", xMsgSC, xMsg, xStart, DateTime.Now, "OK");
            return xMsg;
        }


        /// <summary>
        /// NFe check: the version comes from the versao attribute of the first infNFe element in
        /// the NFe namespace rather than from the root, and the schema is
        /// "&lt;folder&gt;\nfe_v&lt;versao&gt;.xsd". Example: versao "4.00" selects nfe_v4.00.xsd.
        /// It returns false with a message when infNFe, the version or the file is missing, or when
        /// validation fails; exceptions are rethrown as a plain Exception carrying only the
        /// message.
        /// </summary>
        private bool ValidaSCHEMANFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                // The namespaced lookup ignores infNFe elements outside the NFe namespace, so an
                // unqualified infNFe counts as missing.
                XmlNodeList xTag = doc.GetElementsByTagName("infNFe", "http://www.portalfiscal.inf.br/nfe");

                if (xTag.Count == 0)
                {
                    txtMsg = "Não foi possível localizar o elemento infNFe";
                    return false;
                }

                if (xTag.Item(0).Attributes["versao"] == null || xTag.Item(0).Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = "Não foi possível identificar a versão da mensagem";
                    return false;
                }

                // Trimmed so that spaces around the attribute value do not end up in the schema
                // file name.
                var vVersao = xTag.Item(0).Attributes["versao"].Value.Trim();

                // A separate instance keeps this validation's bXmlValid and Msg apart from the
                // dispatcher's state; copying the folder lets its error handler find documentation
                // in the same schema files.
                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                // Checking the file first gives a specific "schema not found" message instead of a
                // generic load exception from the validator.
                if (!File.Exists(vDiretorioSchema + @"\nfe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "nfe = 'nfe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\nfe_v" + vVersao + ".xsd";
                // On failure the validator's Msg, already enriched by validacaoMsg, becomes the
                // message returned to the dispatcher.
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                // "OK" is the value ValidaSchemaXML tests for to report success.
                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                // Rethrowing converts any failure into a plain Exception with only the message
                // text; the dispatcher's catch appends that text to its own message.
                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Same pattern as the NFe check, but the version comes from the root element's versao
        /// attribute and the schema is "&lt;folder&gt;\enviNFe_v&lt;versao&gt;.xsd"; the returned
        /// messages follow the same rules.
        /// </summary>
        private bool ValidaSCHEMAenviNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                // A missing attribute and a blank one are handled alike; the message carries a
                // trailing line break.
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\enviNFe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "enviNFe = 'enviNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\enviNFe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\cancNFe_v&lt;versao&gt;.xsd", with the same
        /// return and exception behaviour as the other NFe-namespace checks.
        /// </summary>
        private bool ValidaSCHEMAcancNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\cancNFe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "cancNFe = 'cancNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\cancNFe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\retCancNFe_v&lt;versao&gt;.xsd" in the NFe
        /// namespace.
        /// </summary>
        private bool ValidaSCHEMAretCancNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\retCancNFe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "retCancNFe = 'retCancNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\retCancNFe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\inutNFe_v&lt;versao&gt;.xsd" in the NFe
        /// namespace.
        /// </summary>
        private bool ValidaSCHEMAinutNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                string vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\inutNFe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "inutNFe = 'inutNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\inutNFe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Event check whose schema is "&lt;folder&gt;\envCCe_v&lt;versao&gt;.xsd", with the
        /// version read from the root element.
        /// </summary>
        private bool ValidaSCHEMACCENFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\envCCe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "CCENFe = 'envCCe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\envCCe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Cancellation-event check: roots other than "eventoCTe" are validated against
        /// envEventoCancNFe in the NFe namespace, while "eventoCTe" uses
        /// eventoCTe_v&lt;versao&gt;.xsd in the CTe namespace; both branches use the root's versao.
        /// </summary>
        private bool ValidaSCHEMACancEveNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;

                // The namespace passed to the validator must match the target namespace of the
                // chosen schema, which is why each branch pairs its own file with its own
                // namespace.
                if (doc.DocumentElement.Name != "eventoCTe")
                {
                    if (!File.Exists(vDiretorioSchema + @"\envEventoCancNFe_v" + vVersao + ".xsd"))
                    {
                        txtMsg = "EnvCancNFE = 'envEventoCancNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";

                        return false;
                    }

                    string vSchemaLocation = vDiretorioSchema + @"\envEventoCancNFe_v" + vVersao + ".xsd";
                    if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                    {
                        txtMsg = objValidator.Msg;
                        return false;
                    }
                }
                else
                {
                    if (!File.Exists(vDiretorioSchema + @"\eventoCTe_v" + vVersao + ".xsd"))
                    {
                        txtMsg = "EnvCancCTE = 'eventoCTe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                        return false;
                    }

                    string vSchemaLocation = vDiretorioSchema + @"\eventoCTe_v" + vVersao + ".xsd";
                    if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/cte", vSchemaLocation))
                    {
                        txtMsg = objValidator.Msg;
                        return false;
                    }
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Check for the four event codes grouped in ValidaSchemaXML, all validated against
        /// "&lt;folder&gt;\envConfRecebto_v&lt;versao&gt;.xsd".
        /// </summary>
        private bool ValidaSCHEMAEveManDestNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                // The not-found message reuses the same label as the cancellation check; only the
                // file name in it differs.
                if (!File.Exists(vDiretorioSchema + @"\envConfRecebto_v" + vVersao + ".xsd"))
                {
                    txtMsg = "EnvCancNFE = 'envConfRecebto_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\envConfRecebto_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\retInutNFe_v&lt;versao&gt;.xsd" in the NFe
        /// namespace.
        /// </summary>
        private bool ValidaSCHEMAretInutNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\retInutNFe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "retInutNFe = 'retInutNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\retInutNFe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\consSitNFe_v&lt;versao&gt;.xsd" in the NFe
        /// namespace.
        /// </summary>
        private bool ValidaSCHEMAConsSitNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\consSitNFe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "consSitNFe = 'consSitNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\consSitNFe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\retConsSitNFe_v&lt;versao&gt;.xsd" in the
        /// NFe namespace.
        /// </summary>
        private bool ValidaSCHEMAretConsSitNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\retConsSitNFe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "retConsSitNFe = 'retConsSitNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\retConsSitNFe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\consReciNFe_v&lt;versao&gt;.xsd" in the NFe
        /// namespace.
        /// </summary>
        private bool ValidaSCHEMAconsReciNFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\consReciNFe_v" + vVersao + ".xsd"))
                {
                    txtMsg = "consReciNFe_v = 'consReciNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\consReciNFe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }

        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\consStatServ_v&lt;versao&gt;.xsd" in the
        /// NFe namespace.
        /// </summary>
        private bool ValidaSCHEMAconsStatServ(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\consStatServ_v" + vVersao + ".xsd"))
                {
                    txtMsg = "consStatServ_v = 'consStatServ_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\consStatServ_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }
        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\consNFeDest_v&lt;versao&gt;.xsd" in the NFe
        /// namespace.
        /// </summary>
        private bool ValidaSCHEMAConsNFeDest(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\consNFeDest_v" + vVersao + ".xsd"))
                {
                    txtMsg = "consNFeDest = 'consNFeDest_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";
                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\consNFeDest_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }
        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\downloadNFe_v&lt;versao&gt;.xsd"; its
        /// not-found message starts with a space.
        /// </summary>
        private bool ValidaSCHEMANfeDownloadNF(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\downloadNFe_v" + vVersao + ".xsd"))
                {
                    txtMsg = " downloadNFe = 'downloadNFe_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";

                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\downloadNFe_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }
        }

        /// <summary>
        /// Root-versioned check against "&lt;folder&gt;\distDFeInt_v&lt;versao&gt;.xsd" in the NFe
        /// namespace.
        /// </summary>
        private bool ValidaSCHEMANFeDistribuicaoDFe(ref XmlDocument doc, bool pObrigaAssinatura, ref string txtMsg)
        {

            try
            {
                if (doc.DocumentElement.Attributes["versao"] == null || doc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                {
                    txtMsg = @"Não foi possível identificar a versão da mensagem
";
                    return false;
                }

                var vVersao = doc.DocumentElement.Attributes["versao"].Value.Trim();

                var objValidator = new ValidadorXmlSchema();
                objValidator.vDiretorioSchema = vDiretorioSchema;
                if (!File.Exists(vDiretorioSchema + @"\distDFeInt_v" + vVersao + ".xsd"))
                {
                    txtMsg = " NFeDistribuicaoDFe = 'distDFeInt_v" + vVersao + ".xsd' Arquivo de SCHEMA não encontrado";

                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\distDFeInt_v" + vVersao + ".xsd";
                if (!objValidator.ValidXmlDoc(doc, @"http://www.portalfiscal.inf.br/nfe", vSchemaLocation))
                {
                    txtMsg = objValidator.Msg;
                    return false;
                }

                txtMsg = "OK";
                return true;
            }

            catch (Exception ex)
            {
                txtMsg = ex.Message;

                throw new Exception(txtMsg);
            }
        }

        /// <summary>
        /// Validates one optional subtree of an MDFe document on its own: when the literal start
        /// tag "&lt;tag&gt;" appears in the text, the first element with that name is copied into a
        /// new document and checked against "&lt;pNomeSchema&gt;_v&lt;pVersao&gt;.xsd". A document
        /// without the tag passes, returning true.
        /// </summary>
        private bool ValidaSCHEMATAGAnyMDFe(ref XmlDocument pXmldoc, string pTagVerificacao, string pNomeSchema, ref string ptxtMsg, string pVersao)
        {
            // The text test matches only a start tag written without attributes or a prefix;
            // GetElementsByTagName then picks the first element of that name.
            if (pXmldoc.InnerXml.Contains("<" + pTagVerificacao + ">"))
            {
                XmlDocument xDoc = new XmlDocument();
                // Loading the element's OuterXml makes the subtree the root of its own document,
                // which is what the modal or event schema validates.
                xDoc.LoadXml(pXmldoc.GetElementsByTagName(pTagVerificacao)[0].OuterXml);
                if (!ValidaSCHEMAMDFe(ref xDoc, pNomeSchema, ref ptxtMsg, pVersao))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// MDFe validation: resolves the version (root versao when pVersao is empty, else pVersao),
        /// builds "&lt;folder&gt;\&lt;pNomeDocElement&gt;_v&lt;version&gt;.xsd", compiles it into
        /// an XmlSchemaSet and validates through ValidadorXmlSchema2. enviMDFe and eventoMDFe then
        /// validate their modal or event subtrees the same way. Unlike the NFe checks, any
        /// exception is caught and returned as false with its message.
        /// </summary>
        private bool ValidaSCHEMAMDFe(ref XmlDocument pXmldoc, string pNomeDocElement, ref string ptxtMsg, string pVersao)
        {

            try
            {
                XmlSchemaSet objSchemaSet = new XmlSchemaSet();
                string xVersao;
                // An empty pVersao means a top-level call from ValidaSchemaXML; subtree calls pass
                // the version explicitly because the subtree root has no versao of its own.
                if (pVersao == "")
                {
                    if (pXmldoc.DocumentElement.Attributes["versao"] == null || pXmldoc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                    {
                        ptxtMsg = @"Não foi possível identificar a versão da mensagem
";
                        return false;
                    }
                    xVersao = pXmldoc.DocumentElement.Attributes["versao"].Value.Trim();
                }
                else
                {
                    xVersao = pVersao;
                }

                // ValidadorXmlSchema2 is used here instead of this class, configured through the
                // four fields set below before ValidXml is called.
                var objValidator = new ValidadorXmlSchema2();
                if (!File.Exists(vDiretorioSchema + @"\" + pNomeDocElement + "_v" + xVersao + ".xsd"))
                {
                    ptxtMsg = "'" + pNomeDocElement + "_v" + xVersao + ".xsd' Arquivo de SCHEMA não encontrado";

                    return false;
                }

                // pNomeDocElement doubles as the schema file prefix, so the root name (or the
                // subtree schema name) must match a file in the folder.
                string vSchemaLocation = vDiretorioSchema + @"\" + pNomeDocElement + "_v" + xVersao + ".xsd";

                // These fields are set before validation so the validator has the schema folder,
                // schema file, namespace and XML text available while it runs.
                objValidator.vDiretorioSchema = vDiretorioSchema;
                objValidator.vSchemaUri = vSchemaLocation;
                objValidator.vSchemaNameSpace = "http://www.portalfiscal.inf.br/mdfe";
                objValidator.vXMLString = pXmldoc.OuterXml;

                objSchemaSet.Add("http://www.portalfiscal.inf.br/mdfe", vSchemaLocation);
                // Compile raises an exception for a schema that cannot be compiled, which the
                // catch below turns into a false result with the exception text.
                objSchemaSet.Compile();

                if (!objValidator.ValidXml(pXmldoc, @"http://www.portalfiscal.inf.br/mdfe", ref objSchemaSet))
                {
                    ptxtMsg = objValidator.Msg;
                    return false;
                }

                // Subtree checks run only after the whole document has passed; the subtree schema
                // names differ from enviMDFe and eventoMDFe, so the recursive calls never reach
                // this block again.
                if (pNomeDocElement == "enviMDFe")
                {
                    // The modal version is the first attribute of the first infModal element. The
                    // && chain stops at the first failing mode, leaving that failure's text in
                    // ptxtMsg; modes absent from the document pass.
                    if (!(ValidaSCHEMATAGAnyMDFe(ref pXmldoc, "rodo", "mdfeModalRodoviario", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value) &&
                          ValidaSCHEMATAGAnyMDFe(ref pXmldoc, "aereo", "mdfeModalAereo", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value) &&
                          ValidaSCHEMATAGAnyMDFe(ref pXmldoc, "ferrov", "mdfeModalFerroviario", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value)))
                        return false;
                }
                else if (pNomeDocElement == "eventoMDFe")
                {
                    // Event subtrees use the document's own version xVersao rather than a separate
                    // attribute.
                    if (!(ValidaSCHEMATAGAnyMDFe(ref pXmldoc, "evCancMDFe", "evCancMDFe", ref ptxtMsg, xVersao) &&
                          ValidaSCHEMATAGAnyMDFe(ref pXmldoc, "evIncCondutorMDFe", "evIncCondutorMDFe", ref ptxtMsg, xVersao) &&
                          ValidaSCHEMATAGAnyMDFe(ref pXmldoc, "evEncMDFe", "evEncMDFe", ref ptxtMsg, xVersao)))
                        return false;
                }

                // Overwrites any "OK" left by the subtree calls, so the caller sees a single
                // success value.
                ptxtMsg = "OK";
                return true;
            }
            catch (Exception ex)
            {
                // Returning false instead of rethrowing lets ValidaSchemaXML record the text as a
                // normal validation error.
                ptxtMsg = ex.Message;

                return false;
            }
        }

        /// <summary>
        /// CTe counterpart of ValidaSCHEMATAGAnyMDFe: validates the first element named
        /// pTagVerificacao as its own document against "&lt;pNomeSchema&gt;_v&lt;pVersao&gt;.xsd"
        /// when the literal start tag is present, and returns true when it is absent.
        /// </summary>
        private bool ValidaSCHEMATAGAnyCTe(ref XmlDocument pXmldoc, string pTagVerificacao, string pNomeSchema, ref string ptxtMsg, string pVersao)
        {
            if (pXmldoc.InnerXml.Contains("<" + pTagVerificacao + ">"))
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(pXmldoc.GetElementsByTagName(pTagVerificacao)[0].OuterXml);
                if (!ValidaSCHEMACTe(ref xDoc, pNomeSchema, ref ptxtMsg, pVersao))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// CTe validation, built like ValidaSCHEMAMDFe but in the CTe namespace: the whole document
        /// is checked first, then the modal subtrees of enviCTe and CTeOS or the event subtrees of
        /// eventoCTe. Exceptions are caught and returned as false with their message.
        /// </summary>
        private bool ValidaSCHEMACTe(ref XmlDocument pXmldoc, string pNomeDocElement, ref string ptxtMsg, string pVersao)
        {

            try
            {
                XmlSchemaSet objSchemaSet = new XmlSchemaSet();
                string xVersao;
                if (pVersao == "")
                {
                    if (pXmldoc.DocumentElement.Attributes["versao"] == null || pXmldoc.DocumentElement.Attributes["versao"].Value.Trim() == "")
                    {
                        ptxtMsg = @"Não foi possível identificar a versão da mensagem
";
                        return false;
                    }
                    xVersao = pXmldoc.DocumentElement.Attributes["versao"].Value.Trim();
                }
                else
                {
                    xVersao = pVersao;
                }

                // The second validator is configured the same way as in the MDFe path, only with
                // the CTe namespace.
                var objValidator = new ValidadorXmlSchema2();
                if (!File.Exists(vDiretorioSchema + @"\" + pNomeDocElement + "_v" + xVersao + ".xsd"))
                {
                    ptxtMsg = "'" + pNomeDocElement + "_v" + xVersao + ".xsd' Arquivo de SCHEMA não encontrado";

                    return false;
                }

                string vSchemaLocation = vDiretorioSchema + @"\" + pNomeDocElement + "_v" + xVersao + ".xsd";

                objValidator.vDiretorioSchema = vDiretorioSchema;
                objValidator.vSchemaUri = vSchemaLocation;
                objValidator.vSchemaNameSpace = "http://www.portalfiscal.inf.br/cte";
                objValidator.vXMLString = pXmldoc.OuterXml;

                objSchemaSet.Add("http://www.portalfiscal.inf.br/cte", vSchemaLocation);
                objSchemaSet.Compile();

                // A failure in the whole-document check ends the method before any subtree check
                // runs.
                if (!objValidator.ValidXml(pXmldoc, @"http://www.portalfiscal.inf.br/cte", ref objSchemaSet))
                {
                    ptxtMsg = objValidator.Msg;
                    return false;
                }

                // The subtree schema names used below differ from enviCTe, eventoCTe and CTeOS, so
                // the recursive calls stop after one level.
                if (pNomeDocElement == "enviCTe")
                {
                    // The modal check runs only when an infModal tag is present; its first
                    // attribute, versaoModal, gives the version of the mode schemas.
                    if (pXmldoc.InnerXml.Contains("<infModal "))
                    {
                        if (!(ValidaSCHEMATAGAnyCTe(ref pXmldoc, "rodo", "CTeModalRodoviario", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value) &&
                              ValidaSCHEMATAGAnyCTe(ref pXmldoc, "aereo", "CTeModalAereo", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value) &&
                              ValidaSCHEMATAGAnyCTe(ref pXmldoc, "ferrov", "CTeModalFerroviario", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value) &&
                              ValidaSCHEMATAGAnyCTe(ref pXmldoc, "aquav", "cteModalAquaviario", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value) &&
                              ValidaSCHEMATAGAnyCTe(ref pXmldoc, "duto", "cteModalDutoviario", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value) &&
                              ValidaSCHEMATAGAnyCTe(ref pXmldoc, "multimodal", "cteMultimodal", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value)))
                            return false;
                    }
                }
                else if (pNomeDocElement == "eventoCTe")
                {
                    // Written with negations and ||, this has the same effect as the && chains:
                    // the first failing event stops the checks and keeps its message.
                    if (!ValidaSCHEMATAGAnyCTe(ref pXmldoc, "evCancCTe", "evCancCTe", ref ptxtMsg, xVersao) ||
                        !ValidaSCHEMATAGAnyCTe(ref pXmldoc, "evCCeCTe", "evCCeCTe", ref ptxtMsg, xVersao))
                        return false;
                }
                else if (pNomeDocElement == "CTeOS")
                {
                    // CTeOS has a single road-mode subtree, versioned like the enviCTe modes by
                    // the first attribute of infModal.
                    if (pXmldoc.InnerXml.Contains("<infModal "))
                    {
                        if (!(ValidaSCHEMATAGAnyCTe(ref pXmldoc, "rodoOS", "cteModalRodoviarioOS", ref ptxtMsg, pXmldoc.GetElementsByTagName("infModal")[0].Attributes[0].Value)))
                            return false;
                    }
                }

                ptxtMsg = "OK";
                return true;
            }
            catch (Exception ex)
            {
                // The exception text becomes the validation message, so a missing schema, an
                // unreadable subtree or any other error reaches ValidaSchemaXML as an ordinary
                // failure.
                ptxtMsg = ex.Message;

                return false;
            }
        }
    }
}
