/*
 * Validates a certificate found by subject text and uses it to sign an XML message, choosing where
 * and how to sign from the root element's name and from the secretariat and municipality settings
 * read from EnviaNFE. AssinaNFE is the static entry: it builds an instance, whose constructor runs
 * every check and then the signing, and leaves the result in vXMLSaida; AssinaNFE hands that back
 * through its ref parameter and writes a trace. Most document types go through
 * EfetuaAssinaturaDigital, which returns a detached Signature element that the caller grafts next
 * to the signed block. The NFSe variants use helpers that append signatures themselves, and the
 * Reinf root is handed to a native export. Certificado is set once in the constructor and read by
 * the signing helpers, so they depend on construction having finished the lookup.
 * PublicaCertificados separately lists the current user's personal store as XML.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Runtime.InteropServices;

namespace LorneNor
{
    public class AssinaturaNFE
    {
        /// <summary>
        /// Collects error text: set when the lookup returns no certificate and extended with each
        /// caught signing exception message; AssinaNFE returns it on success.
        /// </summary>
        string vErro;
        string vXMLEntrada;
        /// <summary>
        /// Signed XML produced by whichever branch ran; it stays null when a looping branch finds
        /// no matching block to sign.
        /// </summary>
        string vXMLSaida;
        /// <summary>
        /// Set in the constructor and read by EfetuaAssinaturaDigital as both the signing key
        /// source and the KeyInfo certificate.
        /// </summary>
        X509Certificate2 Certificado;


        #region REINF
    
        /// <summary>
        /// Native export used only for the Reinf root: it receives the certificate name and the XML
        /// text and returns either the signed XML or text containing the marker Erro:, which the
        /// constructor turns into an exception.
        /// </summary>
        [DllImport("EFDReinf.dll")]
        private static extern string Assinar(string pNomeCertificado, string pXML);

        #endregion
        /// <summary>
        /// Does all the work at construction: certificate checks in a fixed order, each throwing on
        /// failure, then signing chosen by root element name. Exceptions from the signing part are
        /// caught, appended to vErro and rethrown as a plain Exception carrying only the message.
        /// </summary>
        internal AssinaturaNFE(string pNomeCertificado, string pXML)
        {
            vXMLEntrada = pXML;

            Certificado = X509Utilities.GetCertificateBySubject(pNomeCertificado);

            if (Certificado == null)
                vErro = "Selecione o certificado a ser utilizado na assinatura";

            // Expiry is checked by parsing the certificate's expiration string with the current
            // culture's date rules, before the NotBefore/NotAfter check below.
            if (DateTime.Parse(Certificado.GetExpirationDateString()) < DateTime.Now)
			    throw new Exception("Certificado expirado");

            if (!Certificado.HasPrivateKey)
                throw new Exception("Certificado '" + Certificado.Subject + "' não possui CHAVE PRIVADA.");

            if (Certificado.Version < 3)
                throw new Exception("A versão do certificado '" + Certificado.Subject + "' é menor que Versão 3.\r\n");

            // Both comparisons run because | does not short-circuit; the check fails when
            // NotBefore is still in the future or NotAfter is already past.
            if (DateTime.Compare(Certificado.NotBefore, DateTime.Now) > 0 | DateTime.Compare(Certificado.NotAfter, DateTime.Now) < 0)
                throw new Exception("O período de validade do certificado '" + Certificado.Subject + "' não iniciou ou já expirou.\r\n");

            // Flags filled by the extension scan. The certificate passes only if it is not a CA,
            // has the signing key usages, has a usable CRL distribution point extension and has a
            // subject alternative name that X509CnpjExtension accepts.
            bool vCertificadoAC = false;
            bool vCertificadoAssinatura = false;
            bool vCertificadoCRL = false;
            bool vCertificadoCNPJ = false;

            foreach (X509Extension ext in Certificado.Extensions)
            {
                if (ext.Oid.Value == "2.5.29.19")
                {
                    X509BasicConstraintsExtension ex = (X509BasicConstraintsExtension)ext;
                    if (ex.CertificateAuthority)
                    {
                        vCertificadoAC = true;
                    }
                }

                if (ext.Oid.Value == "2.5.29.15")
                {
                    X509KeyUsageExtension ex = (X509KeyUsageExtension)ext;

                    if ((int)ex.KeyUsages >= 192)
                    {
                        vCertificadoAssinatura = true;
                    }
                }

                if (ext.Oid.Value == "2.5.29.31")
                {
                    try
                    {
                        X509CrlDistribPointExtension ex = new X509CrlDistribPointExtension(ext);
                        vCertificadoCRL = true;
                    }
                    catch (Exception)
                    {
                        // The exception is discarded without reaching the caller.
                    }
                }

                if (ext.Oid.Value == "2.5.29.17")
                {
                    try
                    {
                        X509CnpjExtension ex = new X509CnpjExtension(ext);
                        vCertificadoCNPJ = true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }


            // The four rejections run only after the whole scan, so the first failing rule in this
            // order decides the message.
            if (vCertificadoAC)
                throw new Exception(Certificado.Subject + "' não é um certificado de Entidade Final.\r\n");

            if (!vCertificadoAssinatura)
                throw new Exception("Certificado '" + Certificado.Subject + "' não possui finalidade de Assinatura Digital e/ou Não-Repúdio.\r\n");

            if (!vCertificadoCRL)
                throw new Exception(Certificado.Subject + "' não possui pontos de distribuição da lista de certificados revogados.\r\n");

            if (!vCertificadoCNPJ)
                throw new Exception(Certificado.Subject + "' não possui CNPJ (OID=2.16.76.1.3.3).\r\n");
            
            try
            {
                // PreserveWhitespace false drops insignificant whitespace on load, so both the
                // digested and the returned text are the compacted form; a null XmlResolver keeps
                // external resources from being resolved during load.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.PreserveWhitespace = false;
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(vXMLEntrada); //XMLString = XML carregado como string no DomDocument

                // NFe documents: each infNFe block is signed separately, so a batch with three
                // notes gets three signatures, each appended to the note element that contains
                // that infNFe.
                if (xmlDoc.DocumentElement.Name == "enviNFe" | xmlDoc.DocumentElement.Name == "NFe")
                {
                    XmlNodeList infNFe = xmlDoc.GetElementsByTagName("infNFe", "http://www.portalfiscal.inf.br/nfe");
                    foreach (XmlNode item in infNFe)
                    {
                        // The signature is computed on a standalone copy of the note element, so
                        // the reference resolves inside that note only; the copy is taken before
                        // the old signature is removed from the live document.
                        XmlDocument _doc = new XmlDocument();
                        _doc.PreserveWhitespace = true;
                        _doc.LoadXml(item.ParentNode.OuterXml);
                        // Descendants are searched, but RemoveChild needs the found Signature to
                        // be a direct child of the note.
                        XmlNodeList _signilist = ((XmlElement)item.ParentNode).GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                        if (_signilist.Count > 0)
                        {
                            item.ParentNode.RemoveChild(_signilist[0]);
                        }
                        // Finds the Id attribute case-insensitively (Id, ID or id); with
                        // Id="NFe123" the URI becomes #NFe123, and without one the empty URI signs
                        // the whole copy.
                        string vreferenciaURI = "";
                        for (int i = 0; i < item.Attributes.Count; i++)
                        {
                            if (item.Attributes.Item(i).Name.ToUpper() == "ID")
                            {
                                vreferenciaURI = item.Attributes.Item(i).Value;
                                break;
                            }
                        }
                        if (vreferenciaURI != "")
                        {
                            vreferenciaURI = "#" + vreferenciaURI;
                        }

                        XmlElement _docXmL = _doc.DocumentElement;
                        XmlElement _xmlsig = EfetuaAssinaturaDigital(ref _docXmL, vreferenciaURI);

                        // The Signature belongs to another document, so it is re-parsed into
                        // xmlDoc through a fragment's InnerXml before being appended as the note's
                        // last child.
                        XmlDocumentFragment _fragmentXmlSig = xmlDoc.CreateDocumentFragment();
                        _fragmentXmlSig.InnerXml = _xmlsig.OuterXml;
                        item.ParentNode.AppendChild(_fragmentXmlSig);
                        // Rewritten on every pass; the value after the last block carries all the
                        // signatures.
                        vXMLSaida = xmlDoc.OuterXml;
                    }
                }
                else if (xmlDoc.DocumentElement.Name == "enviCTe" | xmlDoc.DocumentElement.Name == "CTe" || xmlDoc.DocumentElement.Name == "CTeOS")
                {
                    // Same per-block procedure as the NFe branch, on infCte elements in the CTe
                    // namespace.
                    XmlNodeList infCTe = xmlDoc.GetElementsByTagName("infCte", "http://www.portalfiscal.inf.br/cte");

                    foreach (XmlNode item in infCTe)
                    {
                        XmlDocument _doc = new XmlDocument();
                        _doc.PreserveWhitespace = true;
                        _doc.LoadXml(item.ParentNode.OuterXml);
                        XmlNodeList _signilist = ((XmlElement)item.ParentNode).GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                        if (_signilist.Count > 0)
                        {
                            item.ParentNode.RemoveChild(_signilist[0]);
                        }
                        string vreferenciaURI = "";
                        for (int i = 0; i < item.Attributes.Count; i++)
                        {
                            if (item.Attributes.Item(i).Name.ToUpper() == "ID")
                            {
                                vreferenciaURI = item.Attributes.Item(i).Value;
                                break;
                            }
                        }
                        if (vreferenciaURI != "")
                        {
                            vreferenciaURI = "#" + vreferenciaURI;
                        }

                        XmlElement _docXmL = _doc.DocumentElement;
                        XmlElement _xmlsig = EfetuaAssinaturaDigital(ref _docXmL, vreferenciaURI);

                        XmlDocumentFragment _fragmentXmlSig = xmlDoc.CreateDocumentFragment();
                        _fragmentXmlSig.InnerXml = _xmlsig.OuterXml;
                        item.ParentNode.AppendChild(_fragmentXmlSig);
                        vXMLSaida = xmlDoc.OuterXml;
                    }
                }
                else if (xmlDoc.DocumentElement.Name == "cancNFe" | xmlDoc.DocumentElement.Name == "retCancNFe")
                {
                    // Cancellation messages: only the first infCanc is used, and the signature is
                    // computed on the live parent rather than on a copy, then appended to that
                    // parent.
                    XmlNode infCanc = xmlDoc.GetElementsByTagName("infCanc", "http://www.portalfiscal.inf.br/nfe")[0];

                    XmlNodeList _signilist = ((XmlElement)infCanc.ParentNode).GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    if (_signilist.Count > 0)
                    {
                        infCanc.ParentNode.RemoveChild(_signilist[0]);
                    }
                    string vreferenciaURI = "";
                    for (int i = 0; i < infCanc.Attributes.Count; i++)
                    {
                        if (infCanc.Attributes.Item(i).Name.ToUpper() == "ID")
                        {
                            vreferenciaURI = infCanc.Attributes.Item(i).Value;
                            break;
                        }
                    }
                    if (vreferenciaURI != "")
                    {
                        vreferenciaURI = "#" + vreferenciaURI;
                    }

                    XmlElement _docXmL = (XmlElement)infCanc.ParentNode;
                    XmlElement _xmlsig = EfetuaAssinaturaDigital(ref _docXmL, vreferenciaURI);

                    XmlDocumentFragment _fragmentXmlSig = xmlDoc.CreateDocumentFragment();
                    _fragmentXmlSig.InnerXml = _xmlsig.OuterXml;
                    infCanc.ParentNode.AppendChild(_fragmentXmlSig);
                    vXMLSaida = xmlDoc.OuterXml;
                }
                else if (xmlDoc.DocumentElement.Name == "inutNFe" | xmlDoc.DocumentElement.Name == "retInutNFe")
                {
                    // Same single-block procedure as the cancellation branch, for the first
                    // infInut.
                    XmlNode infInut = xmlDoc.GetElementsByTagName("infInut", "http://www.portalfiscal.inf.br/nfe")[0];

                    XmlNodeList _signilist = ((XmlElement)infInut.ParentNode).GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    if (_signilist.Count > 0)
                    {
                        infInut.ParentNode.RemoveChild(_signilist[0]);
                    }
                    string vreferenciaURI = "";
                    for (int i = 0; i < infInut.Attributes.Count; i++)
                    {
                        if (infInut.Attributes.Item(i).Name.ToUpper() == "ID")
                        {
                            vreferenciaURI = infInut.Attributes.Item(i).Value;
                            break;
                        }
                    }
                    if (vreferenciaURI != "")
                    {
                        vreferenciaURI = "#" + vreferenciaURI;
                    }

                    XmlElement _docXmL = (XmlElement)infInut.ParentNode;
                    XmlElement _xmlsig = EfetuaAssinaturaDigital(ref _docXmL, vreferenciaURI);

                    XmlDocumentFragment _fragmentXmlSig = xmlDoc.CreateDocumentFragment();
                    _fragmentXmlSig.InnerXml = _xmlsig.OuterXml;
                    infInut.ParentNode.AppendChild(_fragmentXmlSig);
                    vXMLSaida = xmlDoc.OuterXml;
                }
                else if (xmlDoc.DocumentElement.Name == "retConsSitNFe")
                {
                    // Same single-block procedure for the first infProt of a status reply.
                    XmlNode infProt = xmlDoc.GetElementsByTagName("infProt", "http://www.portalfiscal.inf.br/nfe")[0];

                    XmlNodeList _signilist = ((XmlElement)infProt.ParentNode).GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    if (_signilist.Count > 0)
                    {
                        infProt.ParentNode.RemoveChild(_signilist[0]);
                    }
                    string vreferenciaURI = "";
                    for (int i = 0; i < infProt.Attributes.Count; i++)
                    {
                        if (infProt.Attributes.Item(i).Name.ToUpper() == "ID")
                        {
                            vreferenciaURI = infProt.Attributes.Item(i).Value;
                            break;
                        }
                    }
                    if (vreferenciaURI != "")
                    {
                        vreferenciaURI = "#" + vreferenciaURI;
                    }

                    XmlElement _docXmL = (XmlElement)infProt.ParentNode;
                    XmlElement _xmlsig = EfetuaAssinaturaDigital(ref _docXmL, vreferenciaURI);

                    XmlDocumentFragment _fragmentXmlSig = xmlDoc.CreateDocumentFragment();
                    _fragmentXmlSig.InnerXml = _xmlsig.OuterXml;
                    infProt.ParentNode.AppendChild(_fragmentXmlSig);
                    vXMLSaida = xmlDoc.OuterXml;
                }

                #region NFSE
                else if ((xmlDoc.DocumentElement.Name == "EnviarLoteRpsEnvio") & (EnviaNFE.vSecretariaNFSe.IndexOf("ABRASF") >= 0 || EnviaNFE.vSecretariaNFSe.IndexOf("BETHA") >= 0) & (EnviaNFE.vMunicipioNFSE.IndexOf("PONTA GROSSA") < 0 && EnviaNFE.vMunicipioNFSE.IndexOf("NOVALIMA") < 0))
                {
                    // Batch send for the listed secretariat markers outside the two excluded
                    // municipalities: every existing signature is removed from the end of the live
                    // list, then each Rps gets a signature over its last InfRps, and finally
                    // LoteRps is signed inside the root.
                    XmlNodeList _signilist = xmlDoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    for (int i = _signilist.Count - 1; i >= 0; i--)
                        _signilist[i].ParentNode.RemoveChild(_signilist[i]);

                    xmlDoc = AssinaElementoNFSeABRASF(xmlDoc, Certificado, "Rps", "InfRps", "Id");
                    xmlDoc = AssinaElementoNFSeABRASF(xmlDoc, Certificado, "EnviarLoteRpsEnvio", "LoteRps", "Id");
                    vXMLSaida = xmlDoc.OuterXml;
                }
                else if ((xmlDoc.DocumentElement.Name == "GerarNfseEnvio") || ((xmlDoc.DocumentElement.Name == "EnviarLoteRpsEnvio") & EnviaNFE.vSecretariaNFSe.IndexOf("ABRASF") >= 0))
                {
                    //GOIANIA
                    XmlNodeList _signilist = xmlDoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    for (int i = _signilist.Count - 1; i >= 0; i--)
                        _signilist[i].ParentNode.RemoveChild(_signilist[i]);

                    // The two municipalities excluded above arrive here: only the first Rps is
                    // signed (pAssinaTagIgual false), then LoteRps. Other roots have each Rps's
                    // last InfDeclaracaoPrestacaoServico signed with a whole-document reference.
                    if (EnviaNFE.vMunicipioNFSE.IndexOf("PONTA GROSSA") >= 0 || EnviaNFE.vMunicipioNFSE.IndexOf("NOVALIMA") >= 0)
                    {
                        xmlDoc = AssinaElementoNFSeABRASF(xmlDoc, Certificado, "Rps", "Rps", "Id", false);
                        xmlDoc = AssinaElementoNFSeABRASF(xmlDoc, Certificado, "EnviarLoteRpsEnvio", "LoteRps", "Id");
                    }
                    else
                        xmlDoc = AssinaNFSeGoiania(xmlDoc, Certificado, "Rps", "InfDeclaracaoPrestacaoServico");
                    vXMLSaida = xmlDoc.OuterXml;
                }
                else if ((xmlDoc.DocumentElement.Name == "CancelarNfseEnvio" || xmlDoc.DocumentElement.Name == "raiz:CancelarNfseEnvio" || xmlDoc.DocumentElement.Name == "p1:CancelarNfseEnvio") & EnviaNFE.vSecretariaNFSe.IndexOf("ABRASF") >= 0)
                {
                    // Cancellation: the root's namespace declarations pick the signing variant.
                    // The scan stops at the first xmlns, xmlns:raiz or xmlns:p1 attribute, so
                    // attribute order decides when several are present.
                    bool isGinfes = false;
                    bool isTipos = false;
                    System.Xml.XmlAttributeCollection nas = xmlDoc.DocumentElement.Attributes;
                    foreach (System.Xml.XmlAttribute na in nas)
                    {
                        if (na.Name == "xmlns" || na.Name == "xmlns:raiz")
                        {
                            string xmlns = na.InnerXml.ToUpper();
                            // IndexOf(...) > 0 counts the marker only when it appears past the
                            // first character of the uppercased namespace text.
                            isGinfes = xmlns.IndexOf("GINFES") > 0;
                            break;
                        }
                        else if (na.Name == "xmlns:p1")
                        {
                            isTipos = true;
                            break;
                        }
                    }

                    if (isTipos)
                    {
                        // For the p1 prefix the attribute read is lowercase id, and no
                        // whole-document signature follows.
                        xmlDoc = AssinaElementoNFSeABRASF(xmlDoc, Certificado, "Pedido", "tc:InfPedidoCancelamento", "id");
                        
                    }
                    else if (isGinfes)
                    {
                        // Element signature inside Pedido first, then a signature over the whole
                        // document appended to the root, in that order.
                        xmlDoc = AssinaElementoNFSeABRASF(xmlDoc, Certificado, "Pedido", "tipos:InfPedidoCancelamento", "Id");
                        xmlDoc = AssinaNFSeABRASF(xmlDoc, Certificado);
                    }
                    else if (EnviaNFE.vMunicipioNFSE == "BELOHORIZONTE")
                    {
                        xmlDoc = AssinaElementoNFSeABRASF(xmlDoc, Certificado, "Pedido", "InfPedidoCancelamento", "Id");
                    }
                    else
                    {
                        // Fallback: each unprefixed Pedido is signed like an NFe block, except
                        // that the Id is read from Pedido itself and the signature is appended
                        // inside Pedido rather than to its parent.
                        XmlNodeList PedidoList = xmlDoc.GetElementsByTagName("Pedido");

                        foreach (XmlNode PedidoItem in PedidoList)
                        {
                            XmlDocument _doc = new XmlDocument();
                            _doc.PreserveWhitespace = true;
                            XmlNodeList _signilist = ((XmlElement)PedidoItem.ParentNode).GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                            if (_signilist.Count > 0) PedidoItem.RemoveChild(_signilist[0]);
                            // The copy is taken without the old signature, which the new one must not cover.
                            _doc.LoadXml(PedidoItem.ParentNode.OuterXml);

                            string vreferenciaURI = "";
                            for (int i = 0; i < PedidoItem.Attributes.Count; i++)
                            {
                                if (PedidoItem.Attributes.Item(i).Name.ToUpper() == "ID")
                                {
                                    vreferenciaURI = PedidoItem.Attributes.Item(i).Value;
                                    break;
                                }
                            }
                            if (vreferenciaURI != "") vreferenciaURI = "#" + vreferenciaURI;

                            XmlElement _docXmL = _doc.DocumentElement;
                            XmlElement _xmlsig = EfetuaAssinaturaDigital(ref _docXmL, vreferenciaURI);

                            XmlDocumentFragment _fragmentXmlSig = xmlDoc.CreateDocumentFragment();
                            _fragmentXmlSig.InnerXml = _xmlsig.OuterXml;
                            PedidoItem.AppendChild(_fragmentXmlSig);
                        }
                    }
                    vXMLSaida = xmlDoc.OuterXml;
                }
                else if (xmlDoc.DocumentElement.Name == "PedidoEnvioLoteRPS" & EnviaNFE.vSecretariaNFSe == "SAO")
                {
                    // Batch for secretariat SAO: old signatures removed, each Assinatura element's
                    // text replaced by an RSA signature of that text, then the whole document
                    // signed.
                    XmlNodeList _signilist = xmlDoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    for (int i = _signilist.Count - 1; i >= 0; i--)
                        _signilist[i].ParentNode.RemoveChild(_signilist[i]);
                    xmlDoc = AssinaElementoNFSeSAO(xmlDoc, Certificado, "Assinatura");
                    xmlDoc = AssinaNFSeABRASF(xmlDoc, Certificado);
                    vXMLSaida = xmlDoc.OuterXml;
                }
                else if (xmlDoc.DocumentElement.Name == "PedidoCancelamentoNFe" & EnviaNFE.vSecretariaNFSe == "SAO")
                {
                    // Same two steps for a cancellation, with AssinaturaCancelamento as the
                    // element whose text is signed.
                    XmlNodeList _signilist = xmlDoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    for (int i = _signilist.Count - 1; i >= 0; i--)
                        _signilist[i].ParentNode.RemoveChild(_signilist[i]);
                    xmlDoc = AssinaElementoNFSeSAO(xmlDoc, Certificado, "AssinaturaCancelamento");
                    xmlDoc = AssinaNFSeABRASF(xmlDoc, Certificado);
                    vXMLSaida = xmlDoc.OuterXml;
                }
                else if (xmlDoc.DocumentElement.Name == "PedidoConsultaNFePeriodo" & EnviaNFE.vSecretariaNFSe == "SAOPAULO")
                {
                    // Period query, matched on secretariat SAOPAULO rather than SAO: only the
                    // whole-document signature is added.
                    XmlNodeList _signilist = xmlDoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    for (int i = _signilist.Count - 1; i >= 0; i--)
                        _signilist[i].ParentNode.RemoveChild(_signilist[i]);
                    xmlDoc = AssinaNFSeABRASF(xmlDoc, Certificado);
                    vXMLSaida = xmlDoc.OuterXml;
                }
                #endregion NFSE

                else if (xmlDoc.DocumentElement.Name == "eventoCTe" | xmlDoc.DocumentElement.Name == "CTe")
                {
                    //Busca pela tag  do evento.
                    XmlNodeList infEvento = xmlDoc.GetElementsByTagName("infEvento", "http://www.portalfiscal.inf.br/cte");

                    // Event messages: each infEvento block in the CTe namespace is signed on a
                    // copy of its parent, as NFe blocks are.
                    foreach (XmlNode item in infEvento)
                    {
                        XmlDocument _doc = new XmlDocument();
                        _doc.PreserveWhitespace = true;
                        _doc.LoadXml(item.ParentNode.OuterXml);
                        XmlNodeList _signilist = ((XmlElement)item.ParentNode).GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                        if (_signilist.Count > 0)
                        {
                            item.ParentNode.RemoveChild(_signilist[0]);
                        }
                        string vreferenciaURI = "";
                        for (int i = 0; i < item.Attributes.Count; i++)
                        {
                            if (item.Attributes.Item(i).Name.ToUpper() == "ID")
                            {
                                vreferenciaURI = item.Attributes.Item(i).Value;
                                break;
                            }
                        }
                        if (vreferenciaURI != "")
                        {
                            vreferenciaURI = "#" + vreferenciaURI;
                        }

                        XmlElement _docXmL = _doc.DocumentElement;
                        XmlElement _xmlsig = EfetuaAssinaturaDigital(ref _docXmL, vreferenciaURI);

                        XmlDocumentFragment _fragmentXmlSig = xmlDoc.CreateDocumentFragment();
                        _fragmentXmlSig.InnerXml = _xmlsig.OuterXml;

                        item.ParentNode.AppendChild(_fragmentXmlSig);
                        vXMLSaida = xmlDoc.OuterXml;
                    }
                }
                else if (xmlDoc.DocumentElement.Name == "Reinf")
                {
                    // The XML is re-serialized and the certificate name passed as given; a native
                    // result containing Erro: is thrown with that marker stripped.
                    vXMLSaida = Assinar(pNomeCertificado, xmlDoc.OuterXml);
                    if (vXMLSaida.Contains("Erro:"))
                    {
                        throw new Exception(vXMLSaida.Replace("Erro:",""));
                    }
                }
                else
                {
                    //Assinatura genérica para EFD / ECD / ECF /
                    //Garante que não exista Signature no XML antes da assinatura
                    XmlNodeList _signilist = xmlDoc.DocumentElement.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
                    // Removes old signatures from the end backwards, because the list is live
                    // and shrinks as nodes are removed.
                    for (int i = _signilist.Count - 1; i >= 0; i--)
                        _signilist[i].ParentNode.RemoveChild(_signilist[i]);
                    // Generic target: if exactly one element carries an attribute named Id, it is
                    // referenced as #value; with none or several, the empty URI signs the whole
                    // document. The XPath matches Id only, while the loop compares the name
                    // case-insensitively.
                    string vreferenciaURI = "";
                    XmlNode _elementoId;
                    XmlNodeList _attIdXmL = xmlDoc.SelectNodes("//*[@Id]");
                    if (_attIdXmL.Count == 1)
                    {
                        for (int i = 0; i < _attIdXmL[0].Attributes.Count; i++)
                        {
                            if (_attIdXmL[0].Attributes.Item(i).Name.ToUpper() == "ID")
                            {
                                vreferenciaURI = "#" + _attIdXmL[0].Attributes.Item(i).Value;
                                break;
                            }
                        }
                        _elementoId = _attIdXmL[0];
                    }
                    else
                    {
                        _elementoId = xmlDoc.DocumentElement;
                    }

                    XmlElement vDocElement = xmlDoc.DocumentElement;
                    // The signature is computed over the live document rather than a copy; only
                    // the reference URI narrows what is digested.
                    XmlElement _xmlsig = EfetuaAssinaturaDigital(ref vDocElement, vreferenciaURI);

                    XmlDocumentFragment _fragmentXmlSig = xmlDoc.CreateDocumentFragment();
                    _fragmentXmlSig.InnerXml = _xmlsig.OuterXml;

                    // With a single Id element the signature goes after it as the last child of
                    // its parent; otherwise it goes last in the root.
                    if (_attIdXmL.Count == 1)
                    {
                        if (_elementoId.ParentNode != null)
                        {
                            _elementoId.ParentNode.AppendChild(_fragmentXmlSig);
                        }
                        else
                        {
                            _elementoId.AppendChild(_fragmentXmlSig);
                        }
                    }
                    else
                    {
                        xmlDoc.DocumentElement.AppendChild(_fragmentXmlSig);
                    }
                    vXMLSaida = xmlDoc.OuterXml;
                }
            }
            catch (Exception ex)
            {
                // Appends the message to vErro, then rethrows only the message text, so the caller
                // sees the original message without the inner exception.
                vErro = vErro + ex.Message;
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Static entry: signs pXML with the certificate whose subject matches pNomeCertificado,
        /// replaces pXML with the signed text and returns the instance's vErro. Success and failure
        /// both write a trace with start and end times; on failure the message is rethrown as a
        /// plain Exception.
        /// </summary>
        public static string AssinaNFE(string pNomeCertificado, ref string pXML)
        {
            AssinaturaNFE vAssinatura = null;
            try
            {
                DateTime vDtIni = System.DateTime.Now;
                // The trace input records both arguments, including the full unsigned XML.
                string vMetodo = "pNomeCertificado = " + pNomeCertificado + System.Environment.NewLine + "pXML = " + pXML;
                try
                {
                    vAssinatura = new AssinaturaNFE(pNomeCertificado, pXML);

                    pXML = vAssinatura.vXMLSaida;
                    TraceProcess.InsereTrace("AssinaNFE", vMetodo, pXML, vDtIni, System.DateTime.Now, "OK");

                    return vAssinatura.vErro;
                }
                catch (Exception exc)
                {
                    TraceProcess.InsereTrace("AssinaNFE", vMetodo, exc.Message, vDtIni, System.DateTime.Now, "Excecao");

                    // Records this method as the error origin only when no earlier step has set
                    // one.
                    if (ComunicadorSefaz.vOrigemErro == null || ComunicadorSefaz.vOrigemErro == "")
                        ComunicadorSefaz.vOrigemErro = "AssinaNFE";

                    throw new Exception(exc.Message);
                }
            }
            finally
            {
                vAssinatura = null;
            }
        }

        /// <summary>
        /// Extracts the first distinguished-name value: the text after the first = (searched from
        /// index 1) up to the first comma. For CN=ABC, O=XYZ this gives ABC; with no comma, or a
        /// comma before the =, it runs to the end of the string.
        /// </summary>
        static string NomeAmigavel(string pSubjectName)
        {
            int indExt1 = pSubjectName.IndexOf("=", 1) + 1;
            int indExt2 = pSubjectName.IndexOf(",", 1);
            if (indExt2 < indExt1)
                indExt2 = pSubjectName.Length;

            string vNomeExtraido = pSubjectName.Substring(indExt1, indExt2 - indExt1);
            return vNomeExtraido;
        }
        
        /// <summary>
        /// ToOADate counts days from the OLE Automation base; adding 2415018.5 shifts that to
        /// Julian day numbering, and Math.Round (ties to even) gives a whole number. An OA value of
        /// 45000.25 becomes 2460018.75, then 2460019.
        /// </summary>
        static string ConverteDataJuliana(DateTime pDataConversao)
        {
            double ddata = (pDataConversao.ToOADate() + 2415018.5);
            ddata = Math.Round(ddata);
            return ddata.ToString();
        }

        /// <summary>
        /// Lists every certificate in the current user's personal store as a Certificates document
        /// with one Certificate element each, holding serial, friendly name, subject, validity as
        /// Julian day numbers and issuer. PrependChild puts each new entry first, so the output
        /// order is the reverse of enumeration order.
        /// </summary>
        public static string PublicaCertificados()
        {
            X509Store store = new X509Store("My", StoreLocation.CurrentUser);

            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "ISO-8859-1", null);
            try
            {
                XmlElement root = doc.CreateElement("Certificates");

                // The declaration is inserted before the root is appended, so it ends up first and
                // is part of the returned InnerXml.
                doc.InsertBefore(xmldecl, doc.DocumentElement);
                doc.AppendChild(root);

                // OpenExistingOnly opens read-only and fails rather than creating a missing store;
                // the finally closes the store on both the normal and the failing path.
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Enumerator en = store.Certificates.GetEnumerator();
                while (en.MoveNext())
                {
                    X509Certificate2 cert = en.Current;

                    XmlElement nvaCertificado = doc.CreateElement("Certificate");

                    doc.DocumentElement.PrependChild(nvaCertificado);

                    XmlElement serial = doc.CreateElement("SerialNumber");
                    XmlElement amigavel = doc.CreateElement("FriendlyName");
                    XmlElement subject = doc.CreateElement("Subject");
                    XmlElement inicio = doc.CreateElement("NotBefore");
                    XmlElement fim = doc.CreateElement("NotAfter");
                    XmlElement emissor = doc.CreateElement("Issuer");

                    serial.InnerText = cert.SerialNumber;
                    amigavel.InnerText = NomeAmigavel(cert.Subject);
                    subject.InnerText = cert.Subject;
                    inicio.InnerText = ConverteDataJuliana(cert.NotBefore);
                    fim.InnerText = ConverteDataJuliana(cert.NotAfter);
                    emissor.InnerText = cert.Issuer;

                    nvaCertificado.AppendChild(serial);
                    nvaCertificado.AppendChild(amigavel);
                    nvaCertificado.AppendChild(subject);
                    nvaCertificado.AppendChild(inicio);
                    nvaCertificado.AppendChild(fim);
                    nvaCertificado.AppendChild(emissor);
                }
            }
            finally
            {
                store.Close();
            }
            return doc.InnerXml;
        }
         

        /// <summary>
        /// Builds an enveloped XML-DSig signature with RSA-SHA1 signature, SHA-1 digest and
        /// inclusive C14N, set explicitly because SignedXml's defaults are SHA-256 since .NET 4.7.1.
        /// It returns the Signature element without inserting it.
        /// </summary>
        public XmlElement EfetuaAssinaturaDigital(ref XmlElement ElementoNFe, string StrReferencia)
        {
            //Definimos o objeto SignedXml a partir do XMLELEMENT
            SignedXml signedXml = new SignedXml(ElementoNFe);

            Reference reference = new Reference();
            // An empty URI references the whole document that owns ElementoNFe; #value resolves
            // the element whose Id attribute holds that value in the same document.
            reference.Uri = StrReferencia;

            //define o método de transformação como envelopado
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            // The enveloped transform is added before C14N, so the Signature element is taken out
            // before the rest is canonicalized.
            reference.AddTransform(env);

            XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
            reference.AddTransform(c14n);
            reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            //define o certificado que será utilizado para a geração da assinatura
            signedXml.SigningKey = Certificado.PrivateKey;

            //passa a referencia no signedXml
            signedXml.AddReference(reference);

            //Gera as informações da chave publica do certificado e inclui no XML
            KeyInfo keyInfo = new KeyInfo();
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data(Certificado);
            keyInfo.AddClause(keyInfoData);
            signedXml.KeyInfo = keyInfo;

            //Computa a assinatura
            signedXml.ComputeSignature();

            // retorna a assinatura em formato xml
            return signedXml.GetXml();
        }

        /// <summary>
        /// Returns the success text; an unknown subject makes the certificate lookup throw.
        /// </summary>
        internal static string ValidaCertificado(string pCertificado)
        {
            X509Certificate2 vCertificadoDigital;

            vCertificadoDigital = X509Utilities.GetCertificateBySubject(pCertificado);

            return "Certificado correto";
        }

        #region NFSE

        /// <summary>
        /// Replaces the text of each element named pTagName with a base64 RSA signature of that
        /// text: encoded with Encoding.Default, hashed with SHA-1 and signed with PKCS#1 v1.5
        /// through SignHash. Changing InnerText adds or removes no elements, so the live list stays
        /// stable while iterating.
        /// </summary>
        private XmlDocument AssinaElementoNFSeSAO(XmlDocument pDocumento, X509Certificate2 pCertificado, string pTagName)
        {
            string vDataAssinada;
            RSACryptoServiceProvider vRSAKey = (RSACryptoServiceProvider)pCertificado.PrivateKey;


            foreach (XmlElement vElemento in pDocumento.GetElementsByTagName(pTagName))
            {
                string vsignatureValue = string.Empty;
                vDataAssinada = vElemento.InnerText;
                // Encoding.Default follows the system code page on .NET Framework, so for
                // non-ASCII text the signed bytes depend on the machine.
                byte[] vByteArray = System.Text.Encoding.Default.GetBytes(vDataAssinada);
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                byte[] vBytesAssinatura = vRSAKey.SignHash(sha1.ComputeHash(vByteArray), System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"));
                vsignatureValue = System.Convert.ToBase64String(vBytesAssinatura);
                vElemento.InnerText = vsignatureValue;
 
            }
            return pDocumento;
        }

        /// <summary>
        /// Signs one chosen element inside each parent element: the prefix is detected once from
        /// the parent name, the last matching descendant is signed with a reference to its
        /// attribute value, and the Signature is appended to the parent. With pAssinaTagIgual false
        /// only the first parent is signed.
        /// </summary>
        static private XmlDocument AssinaElementoNFSeABRASF(XmlDocument pDocumento, X509Certificate2 pCertificado, string pParentElementName, string pElementName, string pAttributeName, bool pAssinaTagIgual)
        {
            string vDataAssinada;
            KeyInfo vKeyInfo = new KeyInfo();
            RSACryptoServiceProvider vRSAKey = (RSACryptoServiceProvider)pCertificado.PrivateKey;
            vKeyInfo.AddClause(new KeyInfoX509Data(pCertificado));

            string vPREFIX = "";
            // tipos: is checked before N1:; the chosen prefix is then applied to both the parent
            // and the element name.
            if (pDocumento.GetElementsByTagName("tipos:" + pParentElementName).Count > 0)
                vPREFIX = "tipos:";
            else if (pDocumento.GetElementsByTagName("N1:" + pParentElementName).Count > 0)
                vPREFIX = "N1:";

            bool vProcessado = false;
            foreach (XmlElement element in pDocumento.GetElementsByTagName(vPREFIX + pParentElementName))
            {
                if (!vProcessado)
                {
                    // Takes the last matching descendant, so with two InfRps inside one Rps the
                    // second one is signed.
                    XmlElement vElemento = (XmlElement)element.GetElementsByTagName(vPREFIX + pElementName)[element.GetElementsByTagName(vPREFIX + pElementName).Count - 1];
                    try
                    {
                        // The attribute is looked up by the given name, then by its lowercase
                        // form; if both fail, vDataAssinada is empty and the reference gets no
                        // URI.
                        vDataAssinada = vElemento.Attributes.GetNamedItem(pAttributeName).Value;
                    }
                    catch (Exception)
                    {
                        try
                        {
                            vDataAssinada = vElemento.Attributes.GetNamedItem(pAttributeName.ToLower()).Value;
                        }
                        catch (Exception)
                        {
                            vDataAssinada="";
                        }
                    }

                    SignedXml vSignedXml = new SignedXml(vElemento);
                    vSignedXml.SigningKey = vRSAKey;
                    vSignedXml.KeyInfo = vKeyInfo;

                    Reference vReference = new Reference();
                    if(vDataAssinada != "")
                       vReference.Uri = "#" + vDataAssinada;
                    vReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    vReference.AddTransform(new XmlDsigC14NTransform(false));
                    vSignedXml.AddReference(vReference);
                    vSignedXml.ComputeSignature();
                    // GetXml builds the Signature in a separate document, so ImportNode copies it
                    // into pDocumento before it is appended.
                    element.AppendChild(pDocumento.ImportNode(vSignedXml.GetXml(), true));
                    if (!pAssinaTagIgual)
                        vProcessado = true;

                }
            }

            return pDocumento;
        }

        /// <summary>
        /// Signs the whole document (empty URI) and appends the Signature as the root's last child;
        /// callers run it after any element signatures are in place. vDocXML is the same object as
        /// pDocumento, so the input is changed in place.
        /// </summary>
        static private XmlDocument AssinaNFSeABRASF(XmlDocument pDocumento, X509Certificate2 pCertificado)
        {
            XmlDocument vDocXML = pDocumento;

            RSACryptoServiceProvider vRSAKey = (RSACryptoServiceProvider)pCertificado.PrivateKey;
            KeyInfo vKeyInfo = new KeyInfo();
            vKeyInfo.AddClause(new KeyInfoX509Data(pCertificado));

            SignedXml vSignedXml = new SignedXml(vDocXML);
            vSignedXml.SigningKey = vRSAKey;
            vSignedXml.KeyInfo = vKeyInfo;

            Reference vReference = new Reference();
            vReference.Uri = string.Empty;

            vReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            vReference.AddTransform(new XmlDsigC14NTransform(false));

            vSignedXml.AddReference(vReference);
            vSignedXml.ComputeSignature();

            XmlElement vSignatura = vSignedXml.GetXml();
            vDocXML.DocumentElement.AppendChild(vDocXML.ImportNode(vSignatura, true));

            return vDocXML;
        }

        /// <summary>
        /// For each parent, signs its last matching descendant with an empty URI, which digests the
        /// whole owning document rather than just that element, and appends the Signature to the
        /// parent.
        /// </summary>
        static private XmlDocument AssinaNFSeGoiania(XmlDocument pDocumento, X509Certificate2 pCertificado, string pParentElementName, string pElementName)
        {
            KeyInfo vKeyInfo = new KeyInfo();
            RSACryptoServiceProvider vRSAKey = (RSACryptoServiceProvider)pCertificado.PrivateKey;
            vKeyInfo.AddClause(new KeyInfoX509Data(pCertificado));


            foreach (XmlElement vElementoPai in pDocumento.GetElementsByTagName(pParentElementName))
            {
                // XmlNodeList's indexer returns null for index -1 when nothing matches, so the
                // null check skips parents that lack the element.
                XmlElement vElemento = (XmlElement)vElementoPai.GetElementsByTagName(pElementName)[vElementoPai.GetElementsByTagName(pElementName).Count - 1];
                if (vElemento != null)
                {
                    SignedXml vSignedXml = new SignedXml(vElemento);
                    vSignedXml.SigningKey = vRSAKey;
                    vSignedXml.KeyInfo = vKeyInfo;

                    Reference vReference = new Reference();
                    vReference.Uri = string.Empty;
                    vReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    vReference.AddTransform(new XmlDsigC14NTransform(false));
                    vSignedXml.AddReference(vReference);
                    vSignedXml.ComputeSignature();
                    vElementoPai.AppendChild(pDocumento.ImportNode(vSignedXml.GetXml(), true));
                }

            }

            return pDocumento;
        }


        /// <summary>
        /// The five-argument form signs every parent by passing pAssinaTagIgual as true.
        /// </summary>
        private static XmlDocument AssinaElementoNFSeABRASF(XmlDocument pDocumento, X509Certificate2 pCertificado, string pParentElementName, string pElementName, string pAttributeName)
        {
            return AssinaElementoNFSeABRASF(pDocumento, pCertificado, pParentElementName, pElementName, pAttributeName, true);
        }
        #endregion NFSE
    }
}
