using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace LorneNor
{
    /// <summary>
    /// Validador usado pelo MDF-e e pelo CT-e: valida com um XmlSchemaSet já compilado, pelo mesmo
    /// tratamento de mensagens (validacaoMsg) do ValidadorXmlSchema.
    /// </summary>
    public class ValidadorXmlSchema2 : ValidadorXmlSchema
    {
        /// <summary>
        /// Retorna true quando o documento atende ao conjunto de schemas; senão false, com o erro
        /// em Msg.
        /// </summary>
        public bool ValidXml(XmlDocument pXml, string pSchemaNameSpace, ref XmlSchemaSet pSchemaSet)
        {
            XmlReaderSettings vSettings = new XmlReaderSettings();
            vSettings.ValidationType = ValidationType.Schema;
            vSettings.Schemas = pSchemaSet;
            // Como no XmlValidatingReader, os avisos (elemento sem schema) também chegam ao validacaoMsg.
            vSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            vSettings.ValidationEventHandler += validacaoMsg;
            try
            {
                using (XmlReader vReader = XmlReader.Create(new StringReader(pXml.OuterXml), vSettings))
                    while (vReader.Read()) { }
            }
            catch (Exception ex)
            {
                Msg = ex.Message;
                return false;
            }

            if (XmlValid)
                Msg = "XML Ok";
            return XmlValid;
        }
    }
}
