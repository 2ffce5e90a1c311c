/*
 * Signs XML documents and PDF files with a certificate from the Windows certificate store, and
 * re-verifies the XML signatures a document already carries. A caller first selects a certificate
 * through vdSeleccionarCertificado or strSeleccionarCertificado, which fills the shared fields
 * rsa, x509Cert, sSerialNumber, sSubjectName and the date parts; sFirmarXML2 and FirmarPDF throw
 * while rsa or x509Cert is null and build each signature Id from those fields. Selection is either
 * an interactive CAPICOM dialog over the current user's personal store, or, when a subject id is
 * given, a serial looked up in the database and matched in the local machine store. Validation
 * walks every Signature under FirmasXmlTMS, rebuilds the nodes its XPath transform names and
 * checks it, with optional chain and database authorization checks over the OLE DB connection kept
 * in conBD. Certificate Authority checks use the URL and timeout set by vdAsignarURL_CA.
 */
using System;
using System.Web;
using System.Text;

using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Net;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
// wnvHtmlconvert PDF
using Winnovative.WnvHtmlConvert.PdfDocument;
using Winnovative.WnvHtmlConvert;
using System.Xml;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Drawing;

namespace ModuloPKI
{
    /// <summary>
    /// CLASE UTILIZADA POR EL TMS PARA FIRMAR DIGITALMENTE EL XML CON EL QUE PROCESA LAS TRANSACCIONES
    /// </summary>
    public class clsSignedXML
    {
        // Certificado y campos formateados con los datos en el Subject del Certificado

        private string sCert;
        /// <summary>
        /// Serial of the selected certificate. The CAPICOM path stores it as CAPICOM reports it,
        /// the store lookup path stores the sInvertirSerial form; either way it is embedded in
        /// every signature Id and written as NoCertificado.
        /// </summary>
        private string sSerialNumber;
        /// <summary>
        /// After a selection this holds the full subject name, because both GetSignatureKey
        /// overloads overwrite the CN value with sSubjectName before returning.
        /// </summary>
        private string sNomFirmante;
        /// <summary>
        /// Subject name of the selected certificate; written as the Autor of every XML signature.
        /// </summary>
        private string sSubjectName;
        /// <summary>
        /// Only the CAPICOM overload of VerificarCertificado assigns this field, so it keeps its
        /// earlier value when the store lookup path is used.
        /// </summary>
        private string sIssuerName;

        // Atributos necesarios para la creacion del signedxml y la clave privada
        private string strURL_CA = "";
        /// <summary>
        /// Passed with strURL_CA to clsValidarCert.strValidarCert on every CA check; 10000 until
        /// vdAsignarURL_CA parses a new value.
        /// </summary>
        private int intTimeOut = 10000;
        /// <summary>
        /// Signing key; null until a selection succeeds. sFirmarXML2 and FirmarPDF throw while it
        /// is null.
        /// </summary>
        private RSACryptoServiceProvider rsa = null;
        /// <summary>
        /// Certificate belonging to rsa. It is placed in the KeyInfo of XML signatures and its
        /// serial bytes locate the same certificate for PDF signing.
        /// </summary>
        private X509Certificate x509Cert = null;

        /// <summary>
        /// Short date string of the signing moment, formatted under the current culture;
        /// VerificarCertificado joins it with strHoraFirma and parses it back under the same
        /// culture to test the validity window.
        /// </summary>
        private string strFechaFirma;
        /// <summary>
        /// TimeOfDay.ToString gives hours, minutes and seconds with colons, for example 14:05:09,
        /// so the joined text parses as a date and time.
        /// </summary>
        private string strHoraFirma;
        /// <summary>
        /// The date parts are kept exactly as received, without padding, so a day passed as "7"
        /// appears as 7 and one passed as "07" as 07 in signature Ids and in Fecha and Hora.
        /// </summary>
        private string sYear;
        private string sMonth;
        private string sDay;
        private string sHour;
        private string sMinute;
        /// <summary>
        /// sSecond and sMilliSecond are overwritten with the clock at each signing, so two
        /// signatures made with one selection still get different Ids unless they fall in the same
        /// millisecond.
        /// </summary>
        private string sSecond;
        private string sMilliSecond;

        /// <summary>
        /// Shared OLE DB connection. bValidarFirmasXML, vdValidarFirmaAutorizada and
        /// GetSignatureKey each assign a new connection here, and vdValidarCertificadoVsBD runs its
        /// query on whatever connection bValidarFirmasXML opened.
        /// </summary>
        private OleDbConnection conBD = null;

        /// <summary>
        /// Id of the last signature produced; each signing clears it first and assigns it only
        /// after success, so a failed call leaves it empty.
        /// </summary>
        private string sIDFirmaGenerada = "";
        /// <summary>
        /// Serial of the certificate behind the last successful signature;
        /// strSeleccionarCertificado also sets it on selection.
        /// </summary>
        private string sIDSerialCertificado = "";

        // Atributos utilizados en la firma de los archivos PDF 07/12/2011
        public string signature_Reason = "";
        /// <summary>
        /// Copied onto the PDF DigitalSignatureElement together with signature_Reason and
        /// signature_Location; empty strings are passed through as they are.
        /// </summary>
        public string signature_ContactInfo = "";
        public string signature_Location = "";

        /// <summary>
        /// Password used only when vdCalcularPuntoNuevaFirmaPDF opens an existing PDF to read its
        /// bookmarks.
        /// </summary>
        public string m_strPasswordPDF = "";


        /// <summary>
        /// Version of the executing assembly, written as VersionPKI into every XML signature's
        /// properties.
        /// </summary>
        public string getVersionPKI()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Sets the CA URL and timeout used by strValidarCertEnCRL. The URL is stored before the
        /// timeout is checked, so a rejected timeout still leaves the new URL in place.
        /// </summary>
        public void vdAsignarURL_CA ( string strURL_CA, string strTimeOut )
        {
            // Tested for null before Trim, which would otherwise throw a NullReferenceException
            // instead of this message.
            if (strURL_CA == null)
                throw new Exception("URL de la Entidad Certificadora no valida. null.");

            if (strURL_CA.Trim().Length == 0)
                throw new Exception("Debe suministrar la URL de la Entidad Certificadora.");

            this.strURL_CA = strURL_CA;
            try
            {
                // A non-numeric string such as "abc" throws inside Parse and leaves intTimeOut
                // unchanged; "30000" gives 30000.
                intTimeOut  = Int32.Parse(strTimeOut);
            }
            catch ( Exception ex )
            {
                throw new Exception("Valor del TimeOut no Valido." + "\n\n" + ex.ToString());
            }
            // Checked after assignment, so a rejected value such as "-5" or "0" remains in
            // intTimeOut after the throw.
            if (intTimeOut <= 0)
                throw new Exception("Valor del TimeOut para Consultar la Entidad Certificadora no valido.");
        }


        /// <summary>
        /// Same selection as vdSeleccionarCertificado, but also records the serial in
        /// sIDSerialCertificado and returns it, so s_GetIDSerial answers before anything is signed.
        /// </summary>
        public string strSeleccionarCertificado( string sYear, string sMonth, string sDay,
                                                    string sHour, string sMinute, string sSecond, 
                                                    string sIdCert, string sCadenaConBDCerts )
        {
            string _sSerialNumber = "";

            vdSeleccionarCertificadoInterno(sYear, sMonth, sDay, sHour, sMinute, sSecond,
                                sIdCert, sCadenaConBDCerts, out _sSerialNumber);

            this.sIDSerialCertificado = _sSerialNumber;

            return _sSerialNumber;
        }

        /// <summary>
        /// Selection without returning the serial; sIDSerialCertificado is left as it was.
        /// </summary>
        public void vdSeleccionarCertificado( string sYear, string sMonth, string sDay,
                                              string sHour, string sMinute, string sSecond,
                                              string sIdCert, string sCadenaConBDCerts)
        {
            string _sSerialNumber = "";

            vdSeleccionarCertificadoInterno(sYear, sMonth, sDay, sHour, sMinute, sSecond,
                                sIdCert, sCadenaConBDCerts, out _sSerialNumber);
        }

        /// <summary>
        /// Builds the signing moment from the six parts, stores its formatted and raw forms, then
        /// hands off to GetSignatureKey, which chooses the certificate and opens its private key.
        /// An empty sIdCert means the interactive dialog; any other value means the database and
        /// machine store lookup.
        /// </summary>
        private void vdSeleccionarCertificadoInterno( string sYear, string sMonth, string sDay,
                                              string sHour, string sMinute, string sSecond, 
                                              string sIdCert, string sCadenaConBDCerts, out string _sSerialNumber)
        {
            DateTime dFechaFirma;

            try
            {
                // Each part goes through Int32.Parse; a non-number or an impossible combination
                // such as month 13 throws, and the catch below wraps it.
                dFechaFirma = new System.DateTime(Int32.Parse(sYear), 
                                                  Int32.Parse(sMonth), 
                                                  Int32.Parse(sDay), 
                                                  Int32.Parse(sHour), 
                                                  Int32.Parse(sMinute), 
                                                  Int32.Parse(sSecond));

                // VerificarCertificado later parses this text back, so formatting and parsing rely
                // on the same current culture.
                this.strFechaFirma = dFechaFirma.ToShortDateString(); //fecha de firma
                this.strHoraFirma = dFechaFirma.TimeOfDay.ToString();

                this.sYear   = sYear;
                this.sMonth  = sMonth;
                this.sDay    = sDay;
                this.sHour   = sHour;
                this.sMinute = sMinute;
                this.sSecond = sSecond;
                // Milliseconds start at "0" and are replaced with the clock value at signing.
                this.sMilliSecond = "0";

                // The out arguments are the instance fields themselves, so the selection writes
                // straight into the state that signing reads.
                GetSignatureKey(out rsa, out x509Cert, out sSerialNumber, out sNomFirmante, out sSubjectName, 
                                strFechaFirma, strHoraFirma,
                                sIdCert, sCadenaConBDCerts);

                // The store lookup path can return without a key, so a null key is turned into the
                // algorithm message here.
                if (rsa == null)
                    throw new Exception(clsMessages.ChooseCertKeyAlgorithm + '\n' +
                                    "No fue posible establecer la clave." + '\n' +
                                    clsMessages.ExceptionTitle); 

                _sSerialNumber = sSerialNumber;
            }
            catch ( Exception ex)
            {
                // Every failure reaches the caller as a plain Exception whose message joins the
                // inner message, source, stack trace and target site; the original exception type
                // is not kept.
                throw new Exception( 
                                     "** Message: " + ex.Message + " ** Source: " + ex.Source + 
                                     " ** StackTrace: " + ex.StackTrace + " ** TargetSite: " + ex.TargetSite);
            }
        }

        /// <summary>
        /// Signs with no document or stylesheet ids (both 0) and a null image path, passed on to
        /// sFirmarXML2.
        /// </summary>
        public string sFirmarXML(string strDocXML, string strIdNodos, string strSeparador_IdNodos, 
                                 bool bolValidCertEnCA)
        {
            return sFirmarXML2(strDocXML, strIdNodos, strSeparador_IdNodos, 
                            bolValidCertEnCA, 0, 0, null);
        }

        /// <summary>
        /// Adds one enveloped XML-DSig signature to the document and returns the whole document as
        /// a string. The signature covers the nodes named in strIdNodos plus every signature
        /// already under FirmasXmlTMS, and carries a signed SignatureProperties object with author,
        /// date, time, image, serial, TMS ids and library version.
        /// </summary>
        public string sFirmarXML2(string strDocXML, string strIdNodos, string strSeparador_IdNodos, 
                                 bool bolValidCertEnCA, int intIdDocTMS, int intIdXslTMS, string sPathImgFirma)
        {
            string sSig          = "";
            string strXMLFirmado = "";

            // Cleared before anything can fail, so s_GetIDFirma and s_GetIDSerial return empty
            // after an unsuccessful call.
            this.sIDFirmaGenerada  = "";
            this.sIDSerialCertificado = "";

            if (rsa == null || x509Cert == null)
                throw new Exception("Debe seleccionar un certificado de firma válido.\n\nMétodo vdSeleccionarCertificado().");

            try
            {
                string strXPath = "";

                // vdValidarCertEn throws unless vdAsignarURL_CA has set a URL, and throws again
                // when the CA answer is not "0".
                if (bolValidCertEnCA)
                    vdValidarCertEn(x509Cert);

                // The Id reads TMSFirma_ serial _ day-month-year _ hour-minute-second-millisecond,
                // with unpadded parts; only seconds and milliseconds come from the current clock,
                // the rest from the selection call.
                this.sSecond        = DateTime.Now.Second.ToString();
                this.sMilliSecond   = DateTime.Now.Millisecond.ToString();
                sSig                = "TMSFirma_" + sSerialNumber + "_" + sDay + "-" + sMonth + "-" + sYear + "_"
                                        + sHour + "-" + sMinute + "-" + sSecond + "-" + sMilliSecond;

                XmlDocument doc = new XmlDocument();

                // Malformed XML throws here and is wrapped by the catch at the end of the method.
                doc.LoadXml(strDocXML);

                // firmas
                XmlNode nodeFirmas = doc.SelectSingleNode("//*[name()='FirmasXmlTMS']");

                // When the document has no FirmasXmlTMS element, an empty-namespace one is
                // appended as the last child of the root to hold the signatures.
                if (nodeFirmas == null)
                {
                    // crear entorno firmas
                    XmlNode node  = doc.CreateNode(XmlNodeType.Element, "FirmasXmlTMS", "");
                    nodeFirmas    = doc.DocumentElement.AppendChild(node);
                }

                // For strIdNodos "Cab, Det" with separator "," this gives "(//Cab) | (//Det)".
                strXPath = sArmarXPathParaFirmar(strIdNodos, strSeparador_IdNodos);
                XmlNodeList xXPathNodos = doc.SelectNodes(strXPath);

                // Only the requested nodes are tested here; the earlier signatures are added
                // afterwards, so a document whose ids match nothing throws even if it already
                // holds signatures.
                if (xXPathNodos.Count == 0)
                    throw new Exception("El proceso de Firma Digital no encontro Informacion para Firmar.  XPath = " + strXPath);

                // Agregar a la parte firmada las firmas anteriores
                XmlNodeList xFirmasExistentes = doc.SelectNodes("//*[name()='FirmasXmlTMS']/*[name()='Signature']");
                for (int i = 0; i < xFirmasExistentes.Count; i++)
                {
                    XmlElement xFirma = (XmlElement)xFirmasExistentes.Item(i);

                    if (strXPath.Length > 0)
                        strXPath = strXPath + " | ";

                    strXPath = strXPath + "(//*[name()='FirmasXmlTMS']/*[name()='Signature'][@Id='" + xFirma.GetAttribute("Id") + "'])";
                }

                // Re-selects with the widened expression, which is also the expression stored in
                // the signature for later verification.
                xXPathNodos = doc.SelectNodes(strXPath);

                // para generar un arbol aparte para obtener el target
                XmlDocument documentRoot    = new XmlDocument();
                // Signing works on a detached copy: the selected nodes, in the order SelectNodes
                // returns them, are serialized into one TMS element of a new document, and
                // bValidarUnaFirma rebuilds the same copy before checking.
                XmlNode newRoot             = documentRoot.CreateNode(XmlNodeType.Element, "TMS", "");

                for (int i = 0; i < xXPathNodos.Count; i++)
                {
                    // Appending through InnerXml reparses the accumulated markup on each pass, so
                    // every selected node must serialize to a well-formed fragment on its own.
                    newRoot.InnerXml = newRoot.InnerXml + xXPathNodos.Item(i).OuterXml;
                }

                documentRoot.AppendChild(newRoot);

                // The SignedXml is bound to the detached copy, so the empty-URI reference below
                // means that copy and not the caller's document.
                SignedXml signedXml = new SignedXml(documentRoot);

                KeyInfo KeyInfo = new KeyInfo();

                //almacena rsa en el signedxml
                KeyInfoClause KeyInfo_RSAKeyValue   = new RSAKeyValue(rsa);
                // KeyInfo carries both the RSA public key value and the certificate;
                // bValidarUnaFirma verifies only with the certificate clause.
                KeyInfoClause KeyInfo_X509Data      = new KeyInfoX509Data(x509Cert);

                KeyInfo.AddClause(KeyInfo_RSAKeyValue);
                KeyInfo.AddClause(KeyInfo_X509Data);
                KeyInfo.Id = "Key" + sSig;

                signedXml.KeyInfo               = KeyInfo;
                signedXml.SigningKey            = rsa;
                // The signature Id is what later signatures select by @Id and what the objProp and
                // Prop Ids below are derived from.
                signedXml.Signature.Id          = sSig;
                
                XmlDocument sDoc = new XmlDocument();

                // The XPath expression is placed as text inside an XPath element, and that node
                // list becomes the body of the XPath filter transform.
                sDoc.LoadXml("<XPath>" + strXPath + "</XPath>");

                // An empty URI refers to the whole detached document; its transforms run in the
                // order added, XPath filter first.
                Reference reference = new Reference("");

                XmlDsigXPathTransform xpathTransform = new XmlDsigXPathTransform();
                xpathTransform.LoadInnerXml(sDoc.ChildNodes);
                reference.AddTransform(xpathTransform);

                // Applied after the XPath filter, the enveloped-signature transform removes the
                // signature that contains the reference from the digested data, as XML-DSig
                // defines it.
                XmlDsigEnvelopedSignatureTransform envelopedTransform = new XmlDsigEnvelopedSignatureTransform();
                reference.AddTransform(envelopedTransform);

                signedXml.AddReference(reference);

                // se crea el DOM con las propiedades de la firma

                string sVersionPKI = getVersionPKI();

                // The properties are built in the caller's document, and a DataObject then carries
                // them into the signature.
                XmlNode xmlPropiedades  = doc.CreateNode(XmlNodeType.Element, "SignatureProperties", "");
                string sPropFirmas = "<SignatureProperty Id=\"Prop" + sSig + "\" Target=\"#" + sSig + "\">";
                sPropFirmas = sPropFirmas + "<DatosFirma>" + 
                                            "<Autor>" + sSubjectName + "</Autor>" + 
                                            "<Fecha>" + sDay + "-" + sMonth + "-" + sYear + "</Fecha>" +
                                            "<Hora>" + sHour + ":" + sMinute + ":" + sSecond + "</Hora>" +
                                            "<NoCertificado>" + sSerialNumber + "</NoCertificado>" +
                                            "<VersionPKI>" + sVersionPKI + "</VersionPKI>" +
                                            "</DatosFirma>";
                sPropFirmas = sPropFirmas + "</SignatureProperty>";

                // Id Prop plus the signature Id, and Target pointing to the signature with "#",
                // link the property to its signature.
                XmlNode node_PROP           = doc.CreateNode(XmlNodeType.Element, "SignatureProperty", "");

                XmlAttribute Id             = (XmlAttribute)doc.CreateNode(XmlNodeType.Attribute, "Id", "");
                Id.InnerText                = "Prop" + sSig;
                node_PROP.Attributes.Append(Id);

                XmlAttribute Target         = (XmlAttribute)doc.CreateNode(XmlNodeType.Attribute, "Target", "");
                Target.InnerText            = "#" + sSig;
                node_PROP.Attributes.Append(Target);

                // DatosFirma children are IdFirma, Autor, Fecha, Hora, ImagenFirma, TipoImagen,
                // NoCertificado, IdDocTMS, IdXslTMS and VersionPKI; bValidarUnaFirma reads Autor,
                // Fecha, Hora, NoCertificado and VersionPKI back by name.
                XmlNode nodeDatosFirma      = doc.CreateNode(XmlNodeType.Element, "DatosFirma", "");

                XmlNode nodeIdFirma         = doc.CreateNode(XmlNodeType.Element, "IdFirma", "");
                nodeIdFirma.InnerText       = sSig;
                nodeDatosFirma.AppendChild(nodeIdFirma);

                XmlNode nodeAutor           = doc.CreateNode(XmlNodeType.Element, "Autor", "");
                nodeAutor.InnerText         = sSubjectName;
                nodeDatosFirma.AppendChild(nodeAutor);

                XmlNode nodeFecha           = doc.CreateNode(XmlNodeType.Element, "Fecha", "");
                // Fecha is day-month-year and Hora hour:minute:second, both unpadded, for example
                // 7-3 and 9:5:2 for the first parts.
                nodeFecha.InnerText         = sDay + "-" + sMonth + "-" + sYear;
                nodeDatosFirma.AppendChild(nodeFecha);

                XmlNode nodeHora            = doc.CreateNode(XmlNodeType.Element, "Hora", "");
                nodeHora.InnerText          = sHour + ":" + sMinute + ":" + sSecond;
                nodeDatosFirma.AppendChild(nodeHora);

                // The image content and its type are both produced by clsImages from
                // sPathImgFirma.
                clsImages objImages         = new clsImages();

                XmlNode nodeImagenFirma     = doc.CreateNode(XmlNodeType.Element, "ImagenFirma", "");
                nodeImagenFirma.InnerText   = objImages.strImageEnBase64(sPathImgFirma);
                nodeDatosFirma.AppendChild(nodeImagenFirma);

                XmlNode nodeTipoImagen      = doc.CreateNode(XmlNodeType.Element, "TipoImagen", "");
                nodeTipoImagen.InnerText    = objImages.strTipoImage(sPathImgFirma);
                nodeDatosFirma.AppendChild(nodeTipoImagen);

                XmlNode nodeNoCertificado        = doc.CreateNode(XmlNodeType.Element, "NoCertificado", "");
                nodeNoCertificado.InnerText      = sSerialNumber;
                nodeDatosFirma.AppendChild(nodeNoCertificado);

                XmlNode nodeIdDocTMS        = doc.CreateNode(XmlNodeType.Element, "IdDocTMS", "");
                // The TMS document and stylesheet ids are written as decimal text; sFirmarXML
                // passes 0 for both.
                nodeIdDocTMS.InnerText      = intIdDocTMS.ToString();
                nodeDatosFirma.AppendChild(nodeIdDocTMS);

                XmlNode nodeIdXslTMS        = doc.CreateNode(XmlNodeType.Element, "IdXslTMS", "");
                nodeIdXslTMS.InnerText      = intIdXslTMS.ToString();
                nodeDatosFirma.AppendChild(nodeIdXslTMS);

                XmlNode nodeVersionPKI      = doc.CreateNode(XmlNodeType.Element, "VersionPKI", "");
                nodeVersionPKI.InnerText    = sVersionPKI;
                nodeDatosFirma.AppendChild(nodeVersionPKI);

                node_PROP.AppendChild(nodeDatosFirma);
                xmlPropiedades.AppendChild(node_PROP);


                // The second reference points to the data object added below, so the properties
                // are digested and signed together with the document nodes.
                Reference refProp           = new Reference();
                refProp.Uri                 = "#objProp" + sSig;
                refProp.Type                = "http://www.w3.org/2000/09/xmldsig#SignatureProperties";

                DataObject objData      = new DataObject();
                // SelectNodes(".") yields a list holding just the SignatureProperties element,
                // which becomes the object's content.
                objData.Data            = xmlPropiedades.SelectNodes(".");
                // The object Id must equal the reference URI without "#"; bValidarUnaFirma looks
                // the properties up under this same Id.
                objData.Id              = "objProp" + sSig;
                signedXml.AddObject(objData);

                signedXml.AddReference(refProp);

                // Digests both references and signs SignedInfo with rsa; failures, including a key
                // that cannot sign, surface in the catch below.
                signedXml.ComputeSignature();

                // agregar datos de firma
                XmlNode signature           = doc.CreateNode(XmlNodeType.Element, "Signature", "");
                // The computed signature is serialized and parsed into a temporary wrapper
                // element, because the SignedXml output belongs to another document.
                signature.InnerXml          = signedXml.GetXml().OuterXml;
                nodeFirmas.AppendChild(signature);

                // Replaces the wrapper with its first child, the real Signature element, leaving
                // it directly under FirmasXmlTMS where the selection XPath expects it.
                signature.ParentNode.ReplaceChild(signature.FirstChild, signature);
                // InnerXml of the document is the whole document text, including any XML
                // declaration it had.
                strXMLFirmado               = doc.InnerXml;
            }
            catch (Exception ex)
            {
                throw new Exception(
                                     "** sFirmarXML2():::Message: " + ex.Message + " ** Source: " + ex.Source +
                                     " ** StackTrace: " + ex.StackTrace + " ** TargetSite: " + ex.TargetSite);
            }

            // Set only after success, pairing the returned document with the Id and serial of the
            // signature just added.
            this.sIDFirmaGenerada       = sSig;
            this.sIDSerialCertificado   = sSerialNumber;

            return strXMLFirmado;
        }

        /// <summary>
        /// Verifies every signature under FirmasXmlTMS and writes one DatosFirma report per
        /// signature into strXMLFirmas. Exactly one of sX509 or sCadenaConBDCerts must be
        /// non-blank; neither may be null, since Trim would throw. Returns true only when at least
        /// one signature exists and all of them verify.
        /// </summary>
        public bool bValidarFirmasXML(string strXML, string strXSLFirmas, string sX509, 
                              string sCadenaConBDCerts, string sIDTipoDoc, bool bVerifyAutorizado, out string strXMLFirmas, 
                              string sIdUsuario, string sIdFirmaExterno)
        {
            bool bValido = false;
            bool bTemp   = false;

            // The report starts with the declaration, then strXSLFirmas exactly as given, then TMS
            // and XMLFirmas; the closing tags are appended only after a run without exceptions.
            strXMLFirmas = "<?xml version='1.0' encoding='ISO-8859-1'?>";
            strXMLFirmas = strXMLFirmas + strXSLFirmas;
            strXMLFirmas = strXMLFirmas + "<TMS>";
            strXMLFirmas = strXMLFirmas + "<XMLFirmas>\n";

            try
            {
                // Parsed only in database mode; with sX509 the document type stays 0.
                long lngIDTipoDoc = 0;

                if (sX509.Trim().Length > 0 && sCadenaConBDCerts.Trim().Length > 0)
                {
                    throw new Exception("Solo debe suministrar un parametro: sX509 o sCadenaConBDCerts.");
                }

                if (sX509.Trim().Length == 0 && sCadenaConBDCerts.Trim().Length == 0)
                {
                    throw new Exception("Debe suministrar uno de los dos parametros: sX509 o sCadenaConBDCerts.");
                }

                // Database mode opens conBD here; bValidarUnaFirma's database check runs on it,
                // and the finally block closes it.
                if (sCadenaConBDCerts.Trim().Length > 0)
                {
                    try
                    {
                        lngIDTipoDoc = Int64.Parse(sIDTipoDoc);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("ID de Tipo de Documento No Valido." + "\n\n" + ex.ToString());
                    }

                    try
                    {
                        conBD = new OleDbConnection(sCadenaConBDCerts);

                        conBD.Open();
                    }
                    catch (Exception e)
                    {
                        throw new Exception(e.ToString() + '\n' + '\n' + e.Source.ToString());
                    }
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strXML);

                XmlNodeList lstFirmasExistentes = doc.SelectNodes("//*[name()='FirmasXmlTMS']/*[name()='Signature']");

                // A document with no signatures returns false; otherwise the result starts true
                // and any failed signature turns it false.
                bValido = lstFirmasExistentes.Count > 0;

                // validar las firmas existentes
                for (int i = 0; i < lstFirmasExistentes.Count; i++)
                {
                    string sDatosFirma = "";

                    // The loop does not stop at the first invalid signature, so every signature
                    // gets a report line; an exception from a chain or database check ends the
                    // whole run.
                    bTemp = bValidarUnaFirma(doc, lstFirmasExistentes, i, sX509, bVerifyAutorizado, lngIDTipoDoc, out sDatosFirma, sIdUsuario, sIdFirmaExterno);

                    if (!bTemp)
                        bValido = false;

                    if (sDatosFirma.Trim().Length > 0)
                        strXMLFirmas = strXMLFirmas + sDatosFirma;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("** Message: " + ex.Message + " ** Source: " + ex.Source +
                                    " ** StackTrace: " + ex.StackTrace + " ** TargetSite: " + ex.TargetSite);
            }
            finally
            {
                // Closes whatever connection the field holds at this point, including after an
                // exception.
                if (conBD != null)
                    conBD.Close();
            }

            // Closed only on the normal path.
            strXMLFirmas = strXMLFirmas + "</XMLFirmas>\n";

            strXMLFirmas = strXMLFirmas + "</TMS>";

            return bValido;
        }

        /// <summary>
        /// Downloads the whole response at sUrl and decodes it as ISO-8859-1 text. Failures are
        /// wrapped with the method name, and the finally block closes the reader and stream,
        /// ignoring any error there, including the one raised when either is still null after a
        /// failed request.
        /// </summary>
        public string sLeerArchivoURL(string sUrl, int iTimeout)
        {
            string sDatos = "";

            System.IO.Stream myStream   = null;
            StreamReader StreamRead     = null;

            try
            {
                myStream    = stGetStreamFromURL(sUrl, iTimeout);
                StreamRead  = new StreamReader(myStream, System.Text.Encoding.GetEncoding("iso-8859-1"));

                sDatos      = StreamRead.ReadToEnd();
            }
            catch (Exception ex)
            {
                throw new Exception("** sLeerArchivoURL()::Message: " + ex.Message + " ** Source: " + ex.Source +
                                    " ** StackTrace: " + ex.StackTrace + " ** TargetSite: " + ex.TargetSite);
            }
            finally
            {
                try
                {
                    StreamRead.Close();
                    myStream.Close();
                }
                catch ( Exception ex2)
                { }
            }

            return sDatos;
        }

        /// <summary>
        /// Id of the last successful XML or PDF signature, or empty after a failure or before any
        /// signing.
        /// </summary>
        public string s_GetIDFirma()
        {
            return this.sIDFirmaGenerada;
        }

        /// <summary>
        /// Serial recorded by the last successful signing or by strSeleccionarCertificado.
        /// </summary>
        public string s_GetIDSerial()
        {
            return this.sIDSerialCertificado;
        }

        /// <summary>
        /// Lets the user pick a certificate from the current user's personal store, checks it has a
        /// private key, a valid chain and validity at sFechaActual plus sHoraActual, and returns it
        /// in base64. It fills sCert and sIssuerName but leaves rsa and x509Cert unset, so it does
        /// not prepare signing.
        /// </summary>
        public string GetX509Cert(string sFechaActual, string sHoraActual, out string sNomFirmante, out string sSerialNumber, out string sSubjectName, out string sIssuerName)
        {
            sNomFirmante = "";
            sSerialNumber = "";
            sSubjectName = "";
            sIssuerName = "";

            CAPICOM.Store store = new CAPICOM.Store();
            try
            {
                store.Open (CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE,
                                "My",
                                CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }

            CAPICOM.Certificates certCol    = null;
            
            try
            {
               // With false the dialog allows a single choice; cancelling raises a COMException,
               // reported as a cancelled selection.
               certCol = store.Certificates.Select(clsMessages.DemoTitle, clsMessages.ChooseCertMessage, false);
            }
            catch (COMException comEx)
            {
                throw new Exception("Ha cancelado el proceso de Seleccion de Certificado." + "\n\n" + comEx);
            }

            try
            {
                CAPICOM.Certificate oCert;
                
                // CAPICOM collections are 1-based, so index 1 is the chosen certificate.
                oCert = (CAPICOM.Certificate) certCol[1];

                if (!oCert.HasPrivateKey())
                    throw new Exception(clsMessages.ChooseCertNoPrivateKey + '\n' + 
                                        clsMessages.ExceptionTitle);

                // The tag FIRMA1 prefixes any chain error message, telling this path apart from
                // FIRMA2 in GetSignatureKey.
                vdValidarChainCert(oCert, "FIRMA1");

                sCert = oCert.Export(CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);

                // The date and time strings are joined with a space and parsed with
                // DateTime.Parse, so they must be in a form the current culture accepts.
                VerificarCertificado(oCert, true, out sNomFirmante, out sSerialNumber, out sSubjectName,
                                          out sIssuerName, sFechaActual, sHoraActual);
            }
            catch(Exception ex)
            {
                throw new Exception(ex.ToString());
            }

            // Retorn el certificado de Capicom en formato BASE64
            return sCert;
        }

        /// <summary>
        /// Function GetX509Cert_Cliente_B64
        /// </summary>
        /// <returns></returns>
        public string GetX509Cert_Cliente_B64(string sFechaActual, string sHoraActual, out string sNomFirmante, out string sSerialNumber, out string sSubjectName, out string sIssuerName, bool bolValidCertEnCA, string sURL_CRL, string id_usuario_tms, out string sXMLRegB64)
        {
            // Same as GetX509Cert_Cliente_XML, except that the signed registration XML is returned
            // as base64 of its UTF-8 bytes.
            string sCertificado = GetX509Cert_Cliente_XML(sFechaActual, sHoraActual, out sNomFirmante, out sSerialNumber, out sSubjectName, out sIssuerName, bolValidCertEnCA, sURL_CRL, id_usuario_tms, out sXMLRegB64);

            sXMLRegB64 = strConvertToBase64(sXMLRegB64);

            return sCertificado;
        }

        /// <summary>
        /// Function GetX509Cert_Cliente_XML
        /// </summary>
        /// <returns></returns>
        public string GetX509Cert_Cliente_XML(string sFechaActual, string sHoraActual, out string sNomFirmante, out string sSerialNumber, out string sSubjectName, out string sIssuerName, bool bolValidCertEnCA, string sURL_CRL, string id_usuario_tms, out string sXMLReg)
        {
            // The current local time, split into unpadded parts, becomes the selection moment for
            // the helper instance.
            string sYear = System.DateTime.Now.Year.ToString();
            string sMonth = System.DateTime.Now.Month.ToString();
            string sDay = System.DateTime.Now.Day.ToString();
            string sHour = System.DateTime.Now.Hour.ToString();
            string sMinute = System.DateTime.Now.Minute.ToString();
            string sSecond = System.DateTime.Now.Second.ToString();
            // An empty sIdCert selects the interactive dialog, so no connection string is needed.
            string sIdCert = "";
            string sCadenaConBDCerts = "";


            // A separate instance does the selection and signing, so this object's certificate and
            // signature state stay unchanged; its private fields are readable because it is the
            // same class.
            clsSignedXML objFirmaXML = new clsSignedXML();

            // sURL_CRL must be non-blank or this throws; the CA is only queried when
            // bolValidCertEnCA is true.
            objFirmaXML.vdAsignarURL_CA(sURL_CRL, "30000");

            objFirmaXML.vdSeleccionarCertificado(sYear, sMonth, sDay, 
                        sHour, sMinute, sSecond, sIdCert, sCadenaConBDCerts);

            sXMLReg = "";
            // A minimal TMS document whose single element records the selected serial and
            // id_usuario_tms; that element is what gets signed.
            sXMLReg += "<TMS>";
            sXMLReg += "<CTMS_Auto_RegistroCertificado>";
            sXMLReg += "Auto-Registro de Certificado Digital en TMS con serial No. " + objFirmaXML.sSerialNumber + ". Usuario que registra: " + id_usuario_tms;
            sXMLReg += "</CTMS_Auto_RegistroCertificado>";
            sXMLReg += "</TMS>";   

            // The element name with separator "," gives the XPath
            // "(//CTMS_Auto_RegistroCertificado)".
            sXMLReg             = objFirmaXML.sFirmarXML(sXMLReg, "CTMS_Auto_RegistroCertificado", ",", bolValidCertEnCA); 

            // sNomFirmante receives the full subject name, since the selection replaced the CN
            // value with it.
            sNomFirmante = objFirmaXML.sNomFirmante;
            sSerialNumber = objFirmaXML.sSerialNumber;
            sSubjectName = objFirmaXML.sSubjectName;
            sIssuerName = objFirmaXML.sIssuerName;
            
            // The base64 certificate exported during the helper's selection.
            return objFirmaXML.sCert;
         }

        /// <summary>
        /// UTF-8 bytes then base64; "abc" becomes "YWJj".
        /// </summary>
        public string strConvertToBase64(string sString)
        {
            byte[] saBytes  = Encoding.UTF8.GetBytes(sString);
            string sBase64  = Convert.ToBase64String(saBytes);

            return sBase64;
        }

        /// <summary>
        /// Reverses strConvertToBase64; text that is not valid base64 throws FormatException.
        /// </summary>
        public string strConvertFromBase64(string sBase64)
        {
            string sStringUtf8      = "";
            byte[] saBytes          = Convert.FromBase64String(sBase64);

            sStringUtf8             = Encoding.UTF8.GetString(saBytes);

            return sStringUtf8;
        }


        /// <summary>
        /// Copies the body at strUrl to saveTo, creating or overwriting the file. ReadWriteStream
        /// closes both streams, and the using blocks then dispose them again, which is a no-op on
        /// closed streams.
        /// </summary>
        public void DescargarBinFromURL(string saveTo, string strUrl)
        {
            using (System.IO.Stream stream = stGetStreamFromURL(strUrl, 999999999))
            using (FileStream outputStream = new FileStream(saveTo, FileMode.Create, FileAccess.Write))
                ReadWriteStream(stream, outputStream);
        }

        /// <summary>
        /// Signs a PDF with the selected certificate and writes the result to sPathPDFOut. It
        /// places the optional signature image at x, y on page iPaginaFirma, moving to the next
        /// page when the image would pass the bottom edge, puts the digital signature over the
        /// image area and records that area in a bookmark read later by
        /// vdCalcularPuntoNuevaFirmaPDF. sClavePDF is not read here.
        /// </summary>
        public void FirmarPDF(string sPathPDFIn, string sPathPDFOut, string sClavePDF, string sPathImgFirma, int iPaginaFirma, float x, float y)
        {
            if (rsa == null || x509Cert == null)
                throw new Exception("Debe seleccionar un certificado de firma válido.\n\nFirma de PDF.");

            PdfConverter pdfConverter   = null;
            Document pdfDocument        = null;
            PdfPage pdfPage             = null;
            AddElementResult result     = null;
            DigitalCertificate digCert  = null;

            RectangleF rect             = new RectangleF(x, y, 0, 0);
            ImageElement imageElement   = null;

            string strID = "";
            this.sIDFirmaGenerada = "";
            this.sIDSerialCertificado = "";

            try
            {
                this.sSecond                = DateTime.Now.Second.ToString();
                this.sMilliSecond           = DateTime.Now.Millisecond.ToString();
                // Same Id pattern as XML signing, using the date parts stored at selection plus
                // the current second and millisecond.
                strID                       = "TMSFirma_" + sSerialNumber + "_" + sDay + "-" + sMonth + "-" + sYear + "_"
                                                + sHour + "-" + sMinute + "-" + sSecond + "-" + sMilliSecond;

                try
                {
                    pdfConverter = new PdfConverter();
                    pdfConverter.LicenseKey = "YOUR_WINNOVATIVE_LICENSE_KEY";
                }
                catch(Exception ex0)
                {
                    throw new Exception("Inicializando Componente Firma PDF", ex0);
                }

                try
                {
                    // The input file is prepended to a conversion of an empty HTML string, which
                    // loads its pages into a document that can be edited.
                    pdfConverter.PdfDocumentOptions.PrependPDFFileArray = new String[] { sPathPDFIn };
                    pdfDocument             = pdfConverter.GetPdfDocumentObjectFromHtmlString("");
                    
                    // Removes the last page, the one produced from the empty HTML after the
                    // prepended pages.
                    if(pdfDocument.Pages.Count> 0)
                        pdfDocument.RemovePage(pdfDocument.Pages.Count - 1);
                }
                catch(Exception ex1)
                {
                    throw new Exception("Apertura de PDF desde " + sPathPDFIn, ex1);
                }

                try
                {
                    // Page numbers are 1-based; values below 1 become 1, and any number past the
                    // end appends one new page, so with 3 pages a request for page 5 signs a new
                    // page 4.
                    if (iPaginaFirma < 1) 
                        iPaginaFirma = 1;

                    if (iPaginaFirma > pdfDocument.Pages.Count)
                    {
                        pdfPage     = pdfDocument.AddPage();
                    } else
                        pdfPage     = pdfDocument.Pages[iPaginaFirma - 1];
                
                    // Crear el objeto del image
                    
                    if (File.Exists(sPathImgFirma))
                    {
                        // Created at x, y only when the image file exists; without it no image is
                        // drawn and the signature area stays the zero-size rectangle at x, y.
                        imageElement    = new ImageElement(x, y, sPathImgFirma);
                        // For a page 842 high, y 800 and an image 60 high, 860 exceeds 842, so the
                        // image moves to the next page.
                        if (y + imageElement.ImageObj.Size.Height > pdfPage.PageSize.Height)
                        {
                            iPaginaFirma++;

                            if (iPaginaFirma > pdfDocument.Pages.Count)
                            {
                                pdfPage     = pdfDocument.AddPage();
                            }

                            else
                                pdfPage     = pdfDocument.Pages[iPaginaFirma - 1];

                            // On the following page the image starts 20 units from the top.
                            y               = 20;

                            imageElement    = new ImageElement(x, y, sPathImgFirma);
                        }

                        // Add te element into the document.
                        result              = pdfPage.AddElement(imageElement);
                        // The signature area becomes the bounds the image occupies, so the
                        // signature sits over the image.
                        rect                = result.EndPageBounds;
                    }
                }
                catch(Exception ex2)
                {
                    throw new Exception("Agregacion Imagen Firma PDF", ex2);
                }

                // Create an instance of the DigitalSignatureElement class for digitally
                // sign the PDF page and add it into the document.
                try
                {
                    // Looks the certificate up again in the current user's personal store by its
                    // serial bytes, because the PDF component signs with its own certificate
                    // object.
                    DigitalCertificatesCollection certs =
                                    DigitalCertificatesStore.GetCertificates(CertSystemStore.CurrentUserMyStore);

                    digCert         = certs.GetCertBySerialNumber(x509Cert.GetSerialNumber());
                }
                catch(Exception ex3)
                {
                    throw new Exception("Seleccion Certificado Digital Firma PDF", ex3);
                }

                // A certificate found through the machine store path may be absent from the user's
                // store, which ends here.
                if (digCert == null)
                {
                    throw new Exception("No fue posible seleccionar el certificado digital con serial No. "
                                        + x509Cert.GetSerialNumberString() + " en el Almacen de Certificados Personal.");
                }

                try
                {
                    // The signature element uses the same rectangle as the image and takes reason,
                    // contact and location from the public fields.
                    DigitalSignatureElement digSignEle  = new DigitalSignatureElement(rect, digCert);
                    digSignEle.Reason                   = signature_Reason;
                    digSignEle.ContactInfo              = signature_ContactInfo;
                    digSignEle.Location                 = signature_Location;

                    result                              = pdfPage.AddElement(digSignEle);

                    // The bookmark text has the form FirmaPdfTMS
                    // EndPageIndex:n|X:..|Y:..|Height:..|Width:..|Bottom:.., with coordinates
                    // truncated to integers; vdCalcularPuntoNuevaFirmaPDF parses these keys to
                    // stack the next signature.
                    pdfDocument.AddBookmark("FirmaPdfTMS EndPageIndex:" + result.EndPageIndex
                                            + "|X:" + (int)result.EndPageBounds.X
                                            + "|Y:" + (int)result.EndPageBounds.Y
                                            + "|Height:" + (int)result.EndPageBounds.Height
                                            + "|Width:" + (int)result.EndPageBounds.Width
                                            + "|Bottom:" + (int)result.EndPageBounds.Bottom,
                                             new ExplicitDestination(pdfPage, new PointF(rect.X, rect.Y)));
                }
                catch(Exception ex4)
                {
                    throw new Exception("Asignacion Propiedades Firma PDF", ex4);
                }

                try
                {
                    // Save the document.
                    pdfDocument.Save(sPathPDFOut);

                    // Close the opener document.
                    pdfDocument.Close();
                }
                catch(Exception ex5)
                {
                    throw new Exception("Generacion de Firma PDF", ex5);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("** FirmarPDF():::Message: " + ex.Message + " ** Source: " + ex.Source +
                                    " ** StackTrace: " + ex.StackTrace + " ** TargetSite: " + ex.TargetSite);
            }

            // Set only after the document was saved.
            this.sIDFirmaGenerada       = strID;
            this.sIDSerialCertificado   = sSerialNumber;
        }


        // Consulta para que la firma del xml no sea hecha por un certificado falso y unsigned
        public void vdValidarFirmaAutorizada(string strSerialNumber, long lngIDTipoDoc, string sIdFirma, string sIdUsuario, string sCadenaConBDCerts)
        {
            // The query joins issued certificates to authorizations; user and serial go in as
            // positional OLE DB parameters and the document type is formatted into the text. No
            // matching row throws the message built below.
            string sMsgError    = "";

            string strQuery     = "SELECT CD.nomcertificado, CD.datospropietario, CD.datosemisor FROM CERTIFICADO_DIGITAL CD WITH(NOLOCK)";

            strQuery            = strQuery + " INNER JOIN CERTIFICADO_AUTORIZADO CA WITH(NOLOCK) ON " +
                                "CD.id_certificado = CA.id_certificado WHERE CA.ID_USUARIO = ?" +
                                " AND CD.serial = ? AND CA.id_tipodoc = " + lngIDTipoDoc;


            sMsgError           = "El Certificado con el que fue Firmado el Documento no Existe en TMS o No se halla Autorizado." +
                                "\n\nSerial: " + strSerialNumber + "\nUsuario: " + sIdUsuario + "\nTipo Documento: " + lngIDTipoDoc +
                                "\nFirma: " + sIdFirma;

            try
            {
                conBD = new OleDbConnection(sCadenaConBDCerts);

                conBD.Open();
            }
            catch (Exception e)
            {
                throw new Exception(e.ToString() + '\n' + '\n' + e.Source.ToString());
            }

            OleDbCommand cmd    = new OleDbCommand(strQuery, conBD);
            // OLE DB binds ? markers by position, so the parameters must be added in the order
            // user, then serial; nulls are sent as empty strings.
            cmd.Parameters.AddWithValue("?", sIdUsuario ?? "");
            cmd.Parameters.AddWithValue("?", strSerialNumber ?? "");
            OleDbDataReader rs  = cmd.ExecuteReader();

            try
            {
                // Only the existence of a row matters; the selected columns are not read.
                if ( !rs.Read() )
                    throw new Exception(sMsgError);
            }
            finally
            {
                // The reader and the connection this method opened are closed whether or not a row
                // was found.
                rs.Close();
                conBD.Close();
            }
        }

        // Calcula las coordenadas donde se debe imprimir la nueva firma en el PDF
        public void vdCalcularPuntoNuevaFirmaPDF(string sPathPdf, out int iPagina, out float x, out float y)
        {
            // Defaults to page 1 at 0, 0 when the PDF has no signature bookmark and no start
            // marker.
            iPagina         = 1;
            x               = 0;
            y               = 0;

            // Position taken from a bmInicioFirmasPdfTMS marker, used only when no FirmaPdfTMS
            // bookmark exists.
            int iFirmaPag   = 1;
            float fX        = 0;
            float fY        = 0;
            float fHeight   = 0;
            float fWidth    = 0;
            bool bFirmaPDF  = false;
            bool bIniFirmas = false;

            char[] charSeparators = new char[] { '|' };
            char[] charSeparatorsAtt = new char[] { ':' };

            // Opened with m_strPasswordPDF, so that field must hold the password of a protected
            // file first.
            Document pdfDocument    = new Document(sPathPdf, m_strPasswordPDF);
            String[] pairs;
            String[] keys;
            String text;
            String sVal;
            String sKey;

            // Each FirmaPdfTMS bookmark overwrites the parsed values, so the last one in bookmark
            // order decides the result.
            foreach (Bookmark bookmark in pdfDocument.Bookmarks)
            {
                text = bookmark.Text;
                // IndexOf equal to 0 means the text starts with the prefix; the Substring skips
                // the prefix and the space after it.
                if (text.IndexOf("FirmaPdfTMS") == 0)
                {
                    text = text.Substring("FirmaPdfTMS".Length + 1);
                    pairs = text.Split(charSeparators);

                    foreach (String pair in pairs)
                    {
                        // Each pair is split at ':', giving the key and its value.
                        keys = pair.Split(charSeparatorsAtt);
                        sKey = keys[0];
                        sVal = keys[1];

                        switch (sKey)
                        {
                            case "X":
                                // A value that does not parse leaves the earlier value in place;
                                // Bottom is read but not used.
                                try { x = float.Parse(sVal); }
                                catch (Exception ex) { }
                                break;
                            case "Y":
                                try { y = float.Parse(sVal); }
                                catch (Exception ex) { }
                                break;
                            case "EndPageIndex":
                                try { iPagina = Int32.Parse(sVal); }
                                catch (Exception ex) { }
                                break;
                            case "Height":
                                try { fHeight = float.Parse(sVal); }
                                catch (Exception ex) { }
                                break;
                            case "Width":
                                try { fWidth = float.Parse(sVal); }
                                catch (Exception ex) { }
                                break;
                        }
                    }

                    bFirmaPDF = true;

                } else if (text.IndexOf("bmInicioFirmasPdfTMS") == 0)
                {
                        // The marker's destination page index and point give where the first
                        // signature goes.
                        iFirmaPag = bookmark.Destination.DestPage.PageIndex;
                        fX = bookmark.Destination.Point.X;
                        fY = bookmark.Destination.Point.Y;
                        bIniFirmas = true;
                }
            }

            pdfDocument.Close();

            // Below the previous signature: for EndPageIndex:0, X:50, Y:700 and Height:60 the
            // result is page 1, x 50, y 760; the stored index plus one is passed to FirmarPDF,
            // which treats its page as 1-based.
            if (bFirmaPDF)
            {
                iPagina = iPagina + 1;
                y = y + fHeight;
            } else if (bIniFirmas)
            {
                // With only the start marker, the page index is raised by one and the marker's
                // point is used as it is.
                iPagina = iFirmaPag + 1;
                x = fX;
                y = fY;                                     
            }
        }


        /// <summary>
        /// Returns clsValidarCert's answer for the serial, using strURL_CA and intTimeOut;
        /// vdValidarCertEn accepts "0", reports "1" as revoked or expired and "2" as unknown to the
        /// CA.
        /// </summary>
        public string strValidarCertEnCRL(string sSerialNumber)
        {
            string strResult = "";
            ModuloPKI.clsValidarCert objValCert = new ModuloPKI.clsValidarCert();

            strResult = objValCert.strValidarCert(this.strURL_CA, sSerialNumber, this.intTimeOut);

            return strResult;
        }

        /// <summary>
        /// Copies readStream to writeStream in 256-byte chunks until Read returns 0, then closes
        /// both; a zero-length source writes nothing.
        /// </summary>
        private void ReadWriteStream(System.IO.Stream readStream, System.IO.Stream writeStream)
        {
            int Length      = 256;
            Byte[] buffer   = new Byte[Length];
            int bytesRead   = readStream.Read(buffer, 0, Length);

            while (bytesRead > 0)
            {
                writeStream.Write(buffer, 0, bytesRead);
                bytesRead = readStream.Read(buffer, 0, Length);
            }

            readStream.Close();
            writeStream.Close();
        }


        /// <summary>
        /// Opens an HTTP request with the given timeout through the default proxy using the
        /// process's default credentials, and returns the response stream. The caller owns that
        /// stream and must close it; a URL that does not create an HttpWebRequest fails at the
        /// cast.
        /// </summary>
        private System.IO.Stream stGetStreamFromURL(string strUrl, int iTimeout)
        {
            WebResponse response    = null;
            System.IO.Stream stream = null;

            try
            {
                HttpWebRequest request  = (HttpWebRequest)WebRequest.Create(strUrl);
                request.Timeout         = iTimeout;
                request.Proxy           = WebProxy.GetDefaultProxy();
                request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                response                = request.GetResponse();

                // Throws when the request reports no response.
                if (!request.HaveResponse)
                {
                    throw new Exception("No se obtuvo respuesta de " + strUrl);
                }

                stream = response.GetResponseStream();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return stream;
        }
        

        /// <summary>
        /// Picks the signing certificate and key. An empty sIdCert uses the interactive overload;
        /// otherwise the serial is read from CERTIFICADO_DIGITAL for owner sIdCert among server
        /// certificates, and the certificate with that serial and subject sIdCert is taken from the
        /// local machine's personal store, checked for validity at the signing moment and its
        /// private key opened.
        /// </summary>
        private void GetSignatureKey(
                        out RSACryptoServiceProvider rsa,
                        out X509Certificate x509Cert,
                        out string sSerialNumber,
                        out string sNomFirmante,
                        out string sSubjectName,
                        string sFechaFirma,
                        string sHoraFirma,
                        string sIdCert,
                        string sCadenaConBDCerts)
        {
            // Only the empty string takes the dialog path; null goes to the lookup branch, where
            // it is sent to the database as an empty string.
            if (sIdCert == "") 
                GetSignatureKey(out rsa, out x509Cert, out sSerialNumber, out sNomFirmante, out sSubjectName, sFechaFirma, sHoraFirma);
            else
            {
                string strSN = "";
                rsa = null;
                sNomFirmante = "";
                sSerialNumber = "";
                sSubjectName = "";
                x509Cert = null;

                Microsoft.Web.Services.Security.X509.X509CertificateStore store =
                    Microsoft.Web.Services.Security.X509.X509CertificateStore.LocalMachineStore("My");

                store.OpenRead();

                string strQuery = "SELECT SERIAL FROM CERTIFICADO_DIGITAL WHERE DATOSPROPIETARIO = ?"
                                  + " AND CERTIFICADO_DE_SERVIDOR = 1";
                                  
                try
                {
                    conBD = new OleDbConnection(sCadenaConBDCerts);

                    conBD.Open();
                }
                catch ( Exception e )
                {
                    throw new Exception(e.ToString() + '\n' + '\n' + e.Source.ToString());
                }

                OleDbCommand cmd = new OleDbCommand(strQuery, conBD);
                cmd.Parameters.AddWithValue("?", sIdCert ?? "");
                OleDbDataReader rs = cmd.ExecuteReader();

                // With several rows the last serial wins; with none strSN stays empty, no store
                // serial matches it, and the method throws below.
                while (rs.Read())
                {
                    strSN = rs.GetString(0);
                }

                rs.Close();
                conBD.Close();

                // Store certificates with subject sIdCert; none found throws right away.
                Microsoft.Web.Services.Security.X509.X509CertificateCollection certificates  = store.FindCertificateBySubjectName(sIdCert); 

                X509Certificate cert = null;

                if (certificates.Count <= 0)
                {
                    throw new Exception("Imposible hallar el certificado origen.");
                }

                foreach (X509Certificate x509 in certificates)
                {
                    // The database serial is compared with the sInvertirSerial form of the
                    // certificate's serial string, the same form stored in sSerialNumber.
                    if (strSN == sInvertirSerial(x509.GetSerialNumberString()))
                    {
                        cert                    = x509;
                        break;
                    }
                }

                x509Cert        = cert;

                if (x509Cert == null)
                {
                    throw new Exception("Imposible hallar el certificado origen. No esta en el storage");
                }

                string strIssuerName            = "";

                VerificarCertificado(cert, true, out sNomFirmante, out sSerialNumber, out sSubjectName,
                                          out strIssuerName, sFechaFirma, sHoraFirma);
                
                // The CN value from VerificarCertificado is replaced with the full subject name.
                sNomFirmante    = sSubjectName;

                // La clave privada del propio certificado, guardada con él en el almacén de la máquina
                rsa                 = (RSACryptoServiceProvider)new X509Certificate2(cert).PrivateKey;
            }
        }

        /// <summary>
        /// Interactive selection: the user picks from the current user's personal store, and the
        /// certificate must have a private key, a valid chain, validity at the signing moment and
        /// an RSA key. The CAPICOM key description is then turned into CspParameters so
        /// RSACryptoServiceProvider opens the same key container.
        /// </summary>
        private void GetSignatureKey(out RSACryptoServiceProvider rsa, out X509Certificate x509Cert,
                                     out string sSerialNumber, out string sNomFirmante, out string sSubjectName,
                                    string sFechaFirma, string sHoraFirma)
        {
            rsa             = null;
            x509Cert        = null;

            try
            {
            CAPICOM.Store store = new CAPICOM.Store();

            store.Open( CAPICOM.CAPICOM_STORE_LOCATION.CAPICOM_CURRENT_USER_STORE,
                    "My",
                    CAPICOM.CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_MAXIMUM_ALLOWED );

            CAPICOM.Certificates certCol = null;
			
            try
               { certCol = store.Certificates.Select(clsMessages.DemoTitle, clsMessages.ChooseCertMessage, false); }
            catch (COMException comEx)
                {
                    throw new Exception("Ha cancelado el proceso de Seleccion de Certificado." + "\n\n" + comEx);
                }

            // CAPICOM collections are 1-based; index 1 is the chosen certificate.
            CAPICOM.Certificate oCert = (CAPICOM.Certificate) certCol[1];
                 
			if (!oCert.HasPrivateKey())
                    throw new Exception(clsMessages.ChooseCertNoPrivateKey + '\n' +
                                        clsMessages.ExceptionTitle);

            vdValidarChainCert(oCert, "FIRMA2");

            // The base64 export is kept in sCert, which GetX509Cert_Cliente_XML returns.
            sCert           = oCert.Export(CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);

            string strIssuerName = "";

            VerificarCertificado(oCert, true, out sNomFirmante, out sSerialNumber, out sSubjectName,
                                          out strIssuerName, sFechaFirma, sHoraFirma);

            sNomFirmante = sSubjectName;

            // Only a public key whose friendly name is exactly "RSA" is accepted, since the key is
            // opened as RSACryptoServiceProvider.
            if (oCert.PublicKey().Algorithm.FriendlyName != "RSA")
                throw new Exception(clsMessages.ChooseCertKeyAlgorithm + '\n' +
                                        clsMessages.ExceptionTitle);

			CspParameters cp = new CspParameters();

			// Container, provider name and provider type identify the existing key container, so
			// no new key is generated.
			cp.KeyContainerName             = oCert.PrivateKey.ContainerName;
			cp.ProviderName                 = oCert.PrivateKey.ProviderName;
			cp.ProviderType                 = Convert.ToInt32(oCert.PrivateKey.ProviderType);
            // Exchange and signature keys map to the matching KeyNumber; any other spec leaves
            // KeyNumber at its default.
            switch (oCert.PrivateKey.KeySpec)
            {
                case CAPICOM.CAPICOM_KEY_SPEC.CAPICOM_KEY_SPEC_KEYEXCHANGE:
                    cp.KeyNumber    = (int)KeyNumber.Exchange;
                    break;
                case CAPICOM.CAPICOM_KEY_SPEC.CAPICOM_KEY_SPEC_SIGNATURE:
                    cp.KeyNumber    = (int)KeyNumber.Signature;
                    break;
            }

            // A key kept in the machine key set must be opened from the machine store, not the
            // user profile.
            if (oCert.PrivateKey.IsMachineKeyset())
            {
                cp.Flags            = CspProviderFlags.UseMachineKeyStore;
            }

			rsa     = new RSACryptoServiceProvider(cp);
			// The .NET certificate is rebuilt from the same exported base64 so that it matches the
			// key.
			x509Cert= GetX509Certificate(oCert);                
            }
            catch(Exception ex)
            {
                throw new Exception(ex.ToString());
            }
		}

        /// <summary>
        /// Reverses the order of two-character groups in the serial string, so "0A1B2C" becomes
        /// "2C1B0A"; an odd-length string is returned unchanged and an empty one gives an empty
        /// string.
        /// </summary>
        private string sInvertirSerial ( string sSerialNumber )
        {
            string sSerialInvert    = sSerialNumber; 

            int iLength             = sSerialInvert.Length;

            if (iLength % 2 != 0)
                return sSerialInvert;

            sSerialInvert           = "";

            // For length 6 the loop reads positions 4, 2 and 0.
            for (int i = iLength - 2; i >= 0; i = i - 2)
            {
                sSerialInvert      += sSerialNumber.Substring(i, 2);
            }

            return sSerialInvert;
        }
        
        /// <summary>
        /// Fills names and serial from a .NET certificate and, when asked, checks that the signing
        /// moment lies inside its validity period. The serial is passed through sInvertirSerial,
        /// and the CN value is taken from the first comma-separated part of the subject containing
        /// "CN=".
        /// </summary>
        private void VerificarCertificado(X509Certificate selectedCert, bool bVerificarVigencia, 
                                                    out string sNomFirmante, out string sSerialNumber, out string sSubjectName, 
                                                    out string sIssuerName, string sFechaFirma, string sHoraFirma)
        {
            sSubjectName        = selectedCert.GetName();
            sIssuerName         = selectedCert.GetIssuerName();
            sSerialNumber       = sInvertirSerial(selectedCert.GetSerialNumberString());

            sNomFirmante = "";

            int iPosOld = -1;

            char[] charSeparators = new char[] { ',' };

            // For "CN=Signer, O=Org" the parts are "CN=Signer" and " O=Org"; the first part
            // matches and the value becomes "Signer".
            String[] sCNName = sSubjectName.Split(charSeparators);
            for (int i = 0; i < sCNName.Length; i++)
            {
                sNomFirmante = sCNName[i].Trim();
                iPosOld = sNomFirmante.IndexOf("CN=", 0);
                if (iPosOld >= 0)
                    break;
            }

            if (!sNomFirmante.Equals(""))
                sNomFirmante    = sNomFirmante.Substring(iPosOld + 3).Trim();

            if (bVerificarVigencia)
            {
                // Date and time are joined with a space and parsed under the current culture, as
                // are the certificate's effective and expiration strings.
                DateTime fechaActual    = DateTime.Parse(sFechaFirma + ' ' + sHoraFirma);

                DateTime CertFechaIni   = DateTime.Parse(selectedCert.GetEffectiveDateString());
                DateTime CertFechaFin   = DateTime.Parse(selectedCert.GetExpirationDateString());

                // The bounds are inclusive: a moment equal to either end is accepted.
                if (fechaActual < CertFechaIni || fechaActual > CertFechaFin)
                    throw new Exception("El certificado no se halla vigente.");
            }
        }

        /// <summary>
        /// CAPICOM version of the check: the subject comes from the .NET form of the certificate,
        /// the issuer is also stored in this.sIssuerName, and the serial is taken as CAPICOM
        /// reports it, without sInvertirSerial.
        /// </summary>
        private void VerificarCertificado(CAPICOM.Certificate selectedCert, bool bVerificarVigencia, 
                                                    out string sNomFirmante, out string sSerialNumber, out string sSubjectName, 
                                                    out string sIssuerName, string sFechaFirma, string sHoraFirma)
        {
            sSubjectName        = GetX509Certificate(selectedCert).GetName();

            sIssuerName         = selectedCert.IssuerName;
            this.sIssuerName    = selectedCert.IssuerName;

            sSerialNumber       = selectedCert.SerialNumber;

            sNomFirmante        = "";

            int iPosOld         = -1;

            char[] charSeparators = new char[] { ',' };

            String[] sCNName    = sSubjectName.Split(charSeparators);
            for (int i = 0; i < sCNName.Length; i++)
            {
                sNomFirmante    = sCNName[i].Trim();
                iPosOld         = sNomFirmante.IndexOf("CN=", 0);
                if (iPosOld >= 0)
                    break;
            }

            if (!sNomFirmante.Equals(""))
                sNomFirmante    = sNomFirmante.Substring(iPosOld + 3).Trim();

            if (bVerificarVigencia)
            {
                DateTime fechaActual    = DateTime.Parse(sFechaFirma + ' ' + sHoraFirma);

                // CAPICOM supplies the validity bounds as DateTime values, so only the signing
                // moment goes through parsing here.
                DateTime CertFechaIni   = selectedCert.ValidFromDate;
                DateTime CertFechaFin   = selectedCert.ValidToDate;

                if (fechaActual < CertFechaIni || fechaActual > CertFechaFin)
                    throw new Exception("El certificado no se halla vigente.");
            }
        }

        /// <summary>
        /// Checks the certificate with trusted root, time, signature, online revocation and
        /// complete chain flags; if that check reports a failure, the chain is built and the first
        /// element with a nonzero status produces a message prefixed with sFuenteValidacion. If
        /// every element reports status zero, the method returns normally.
        /// </summary>
        private void vdValidarChainCert(CAPICOM.Certificate ICert, string sFuenteValidacion)
        {
            int lngStatus;

            ICert.IsValid().CheckFlag = CAPICOM.CAPICOM_CHECK_FLAG.CAPICOM_CHECK_TRUSTED_ROOT
                                        | CAPICOM.CAPICOM_CHECK_FLAG.CAPICOM_CHECK_TIME_VALIDITY
                                        | CAPICOM.CAPICOM_CHECK_FLAG.CAPICOM_CHECK_SIGNATURE_VALIDITY
                                        | CAPICOM.CAPICOM_CHECK_FLAG.CAPICOM_CHECK_ONLINE_REVOCATION_STATUS
                                        | CAPICOM.CAPICOM_CHECK_FLAG.CAPICOM_CHECK_COMPLETE_CHAIN;

            if(ICert.IsValid().Result)
                return;

                CAPICOM.Chain chain = new CAPICOM.Chain();
                chain.Build(ICert);

                for (int i = 0; i < chain.Certificates.Count; i++)
                {
                    // The bits are tested in a fixed order and the first match decides the
                    // message: status 36 (4 and 32) gives the revoked message, and an unlisted bit
                    // such as 16 gives the generic message with the number.
                    lngStatus = chain.get_Status(i);

                    if ( lngStatus != 0 )
                    {
                        if (( lngStatus & 1 ) == 1)
                            throw new Exception(sFuenteValidacion +
                                ":: Algún certificado no se halla vigente en la cadena de certificados. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 2) == 2)
                            throw new Exception(sFuenteValidacion +
                                ":: La vigencia de los certificados de la cadena de certificados no es cronológica. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 4) == 4)
                            throw new Exception(sFuenteValidacion +
                            ":: Algún certificado ha sido revocado en la cadena de certificados. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 8) == 8)
                            throw new Exception(sFuenteValidacion +
                            ":: Algún certificado tiene firma no válida en la cadena de certificados. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 32) == 32)
                            throw new Exception(sFuenteValidacion +
                            ":: Algún certificado en la cadena de certificados está basado en una Entidad Certificadora en la cual no se confia. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 64) == 64)
                            throw new Exception(sFuenteValidacion +
                            ":: El estado de revocación es desconocido para algún certificado en la cadena de certificados. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 256) == 256)
                            throw new Exception(sFuenteValidacion +
                            ":: Algún certificado en la cadena de certificados contiene una extensión no válida. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 512) == 512)
                            throw new Exception(sFuenteValidacion +
                            ":: Algún certificado en la cadena de certificados contiene restricciones políticas no válidas. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 1024) == 1024)
                            throw new Exception(sFuenteValidacion +
                            ":: Algún certificado en la cadena de certificados contiene restricciones básicas no válidas. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 2048) == 2048)
                            throw new Exception(sFuenteValidacion +
                            ":: Algún certificado en la cadena de certificados contiene restricciones de nombre no válidas. Por favor verifique la instalación de los certificados.");

                        if ((lngStatus & 16777216) == 16777216)
                            throw new Exception(sFuenteValidacion +
                            ":: El estado de revocación de los certificados está fuera de linea o es muy antiguo. Por favor verifique la instalación de los certificados.");

                        // Bit 65536 is tested after bit 16777216, so a status with both set gets
                        // the revocation-offline message.
                        if ((lngStatus & 65536) == 65536)
                            throw new Exception(sFuenteValidacion +
                            ":: La cadena de certificados no se halla completa. Por favor verifique la instalación de los certificados.");

                        throw new Exception(sFuenteValidacion +
                            ":: No fue posible efectuar satisfactoriamente la validación del certificado. Error: " +
                            lngStatus.ToString() + ".  Por favor verifique la instalación de los certificados.");
                    }
                }
            
        }

        /// <summary>
        /// Exports the CAPICOM certificate as base64, strips trailing CR, LF and NUL characters
        /// that Convert.FromBase64String might reject, and builds a .NET certificate from the
        /// decoded bytes.
        /// </summary>
        private X509Certificate GetX509Certificate(CAPICOM.Certificate cert)
        {
            String data         = cert.Export(CAPICOM.CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);
            char[] trimChars    = new char[] { '\r', '\n', '\0' };
            byte[] rawData      = null;

            data                = data.TrimEnd(trimChars);
            rawData             = Convert.FromBase64String(data);

            return new X509Certificate(rawData);
        }

        /// <summary>
        /// Same decoding for a base64 string; text that is not base64 or not a certificate throws.
        /// </summary>
        private X509Certificate GetX509Certificate(string cert)
        {
            String data         = cert;
            char[] trimChars    = new char[] { '\r', '\n', '\0' };
            byte[] rawData      = null;

            data                = data.TrimEnd(trimChars);
            rawData             = Convert.FromBase64String(data);

            return new X509Certificate(rawData);
        }

        /// <summary>
        /// Checks a base64 certificate against the CA. The serial is read through CAPICOM without a
        /// validity test, so empty date strings are enough; strValidarCertEnCRL's answer must be
        /// "0" or the method throws.
        /// </summary>
        private void vdValidarCertEn(string sX509)
        {
            if (strURL_CA == null)
                throw new Exception("Debe suministrar la URL de la Entidad Certificadora, a fin de validar el certificado. null." +
                                    "\n\nMetodo vdAsignarURL_CA()");
            
            if (strURL_CA.Trim().Length == 0)
                throw new Exception("Debe suministrar la URL de la Entidad Certificadora, a fin de validar el certificado." +
                                    "\n\nMetodo vdAsignarURL_CA()");

            CAPICOM.Certificate cert        = new CAPICOM.Certificate();
            cert.Import(sX509);

            string sSerialNumberCapicom = "";
            string sSubjectNameCapicom  = "",
                   sIssuerNameCapicom   = "",
                   sFechaFirmaCapicom   = "",
                   sHoraFirmaCapicom    = "",
                   sNomFirmanteCapicom  = "";

            VerificarCertificado(cert, false, out sNomFirmanteCapicom, out sSerialNumberCapicom, out sSubjectNameCapicom,
                                    out sIssuerNameCapicom, sFechaFirmaCapicom, sHoraFirmaCapicom);

            string sResultado = this.strValidarCertEnCRL(sSerialNumberCapicom);
        
            // Cuts the response to 500 characters so it stays short when quoted in the error
            // message below.
            if (sResultado.Length > 500)
                sResultado = sResultado.Substring(0, 500);

            if (sResultado.Equals("1"))
                throw new Exception("El Certificado de " + sSubjectNameCapicom + " con Serial No. " + sSerialNumberCapicom +
                                            " se halla revocado o caducado.");

            if (sResultado.Equals("2"))
                throw new Exception("El Certificado de " + sSubjectNameCapicom + " con Serial No. " + sSerialNumberCapicom + 
                                            " No Existe en la Entidad Certificadora.");

            if (!sResultado.Equals("0"))
                throw new Exception("El Certificado de " + sSubjectNameCapicom + " con Serial No. " + sSerialNumberCapicom +
                                     " No es valido o No se es posible Consultar la Entidad Certificadora en este momento.\n\n"
                                     + " Por favor intente mas tarde...\n\nRespuesta: " + sResultado);
        }

        /// <summary>
        /// Same check for a .NET certificate, sending the sInvertirSerial form of its serial
        /// string.
        /// </summary>
        private void vdValidarCertEn(X509Certificate x509Cert)
        {
            if (strURL_CA == null)
                throw new Exception("Debe suministrar la URL de la Entidad Certificadora, a fin de validar el certificado. null." +
                                    "\n\nMetodo vdAsignarURL_CA()");

            if (strURL_CA.Trim().Length == 0)
                throw new Exception("Debe suministrar la URL de la Entidad Certificadora, a fin de validar el certificado." +
                                    "\n\nMetodo vdAsignarURL_CA()");
            
            string sSerialNumberX509    = "";
            string sSubjectNameX509     = "";

            sSubjectNameX509            = x509Cert.GetName();
            sSerialNumberX509           = x509Cert.GetSerialNumberString();
            sSerialNumberX509           = sInvertirSerial(sSerialNumberX509);

            string sResultado = this.strValidarCertEnCRL(sSerialNumberX509);
        
            if (sResultado.Length > 500)
                sResultado = sResultado.Substring(0, 500);

            if (sResultado.Equals("1"))
                throw new Exception("El Certificado de " + sSubjectNameX509 + " con Serial No. " + sSerialNumberX509 +
                                            " se halla revocado o caducado.");

            if (sResultado.Equals("2"))
                throw new Exception("El Certificado de " + sSubjectNameX509 + " con Serial No. " + sSerialNumberX509 + 
                                            " No Existe en la Entidad Certificadora.");

            if (!sResultado.Equals("0"))
                throw new Exception("El Certificado de " + sSubjectNameX509 + " con Serial No. " + sSerialNumberX509 +
                                     " No es valido o No se es posible Consultar la Entidad Certificadora en este momento.\n\n"
                                     + " Por favor intente mas tarde...\n\nRespuesta: " + sResultado);
        }

        /// <summary>
        /// Turns the separated ids into an XPath union: "Cab, Det" with "," gives "(//Cab) |
        /// (//Det)". The separator must be exactly one character or Convert.ToChar throws; an empty
        /// id yields "(//)", which fails when the expression is used.
        /// </summary>
        private string sArmarXPathParaFirmar(string strIdNodos, string strSeparador_IdNodos)
        {
            string strXpath = "";
            char[] charSeparators = new char[] { Convert.ToChar(strSeparador_IdNodos) };
            String[] splittedStrIdNodos = strIdNodos.Split(charSeparators);

            for (int i = 0; i < splittedStrIdNodos.Length; i++)
            {
                if (i > 0)
                    strXpath += " | " ;
                strXpath += "(//" + splittedStrIdNodos[i].Trim() + ")";
            }

            return strXpath;
        }

        /// <summary>
        /// Checks signature i and returns whether it verifies, writing its report line to
        /// sDatosFirma. A signature without an XPath transform is neither checked nor reported and
        /// counts as invalid.
        /// </summary>
        private bool bValidarUnaFirma(XmlDocument doc, XmlNodeList lFirmasExistentes, int i, string sX509, bool bVerifyAutorizado, long lngIDTipoDoc,
                                      out string sDatosFirma, string sIdUsuario, string sIdFirmaExterno)
        {
            string sAutor           = "";
            string sSerialNumber     = "";
            string sNodosFirmados   = "";
            string sVersionPKI      = "";
            string sFecha           = "";
            string sHora            = "";
            bool bFirmaValida       = false;

            sDatosFirma = "";

            XmlElement xFirmaExistente  = (XmlElement)lFirmasExistentes.Item(i);
            string sIdFirma             = xFirmaExistente.GetAttribute("Id");

            // Nodos firmados: los que selecciona el XPath de la firma
            string strXPathNodosFirmados = "./*[name()='SignedInfo']/*[name()='Reference']/*[name()='Transforms']/*[name()='Transform']/*[name()='XPath']";
            XmlNode nodeTemp = xFirmaExistente.SelectSingleNode(strXPathNodosFirmados);
            if (nodeTemp != null)
            {

                // The stored XPath names earlier signatures by Id, so signatures appended after
                // this one are not selected and it still verifies once others are added.
                XmlNodeList xNodosFirmados = doc.SelectNodes(nodeTemp.InnerXml);

                XmlDocument documentRoot    = new XmlDocument();
                XmlNode newRoot             = documentRoot.CreateNode(XmlNodeType.Element, "TMS", "");

                // The detached copy is rebuilt exactly as sFirmarXML2 built it, since the digest
                // covers that copy and not the full document.
                for (int j = 0; j < xNodosFirmados.Count; j++)
                {
                    XmlElement xNodoFirmado = (XmlElement)xNodosFirmados.Item(j);
                    newRoot.InnerXml = newRoot.InnerXml + xNodoFirmado.OuterXml;
                    // Names are listed with commas and signatures also get their Id, for example
                    // Cab,Det,Signature@Id=S1.
                    if (j > 0)
                        sNodosFirmados += ",";
                    sNodosFirmados += xNodoFirmado.Name;
                    if (xNodoFirmado.Name.Equals("Signature"))
                        sNodosFirmados += "@Id=" + SecurityElement.Escape(xNodoFirmado.GetAttribute("Id"));
                }

                documentRoot.AppendChild(newRoot);

                SignedXml signedXml = new SignedXml(documentRoot);

                String sFirmaValida = "NO";
                string sErrorValidacion = "";
                try
                {

                    signedXml.LoadXml(xFirmaExistente);
                    // SignedXml in the .NET Framework rejects references with transforms outside
                    // its safe list, and the XPath transform used by these signatures is not in
                    // the default list.
                    signedXml.SafeCanonicalizationMethods.Add(SignedXml.XmlDsigXPathTransformUrl);

                    // La firma se verifica con la clave del certificado X509 de la firma, no con otra clave de su KeyInfo
                    KeyInfoX509Data x509Data = null;
                    // The last X509Data clause is used; with none, x509Data stays null and the
                    // dereference below throws, which the catch reports as an invalid signature.
                    foreach (KeyInfoClause clause in signedXml.KeyInfo)
                        if (clause is KeyInfoX509Data)
                            x509Data = (KeyInfoX509Data)clause;

                    // With true, CheckSignature verifies only the signature value with the
                    // certificate's key; the certificate chain is checked separately below.
                    if (signedXml.CheckSignature((X509Certificate2)x509Data.Certificates[0], true))
                        sFirmaValida = "SI";

                    bFirmaValida = sFirmaValida.Equals("SI");
                }
                catch (Exception e)
                {
                    // A failed check becomes report text; placing it as InnerText of a scratch
                    // element and reading InnerXml back escapes it for the XML report.
                    sErrorValidacion    = " FIRMA NO VALIDA -- Se presento el Error: ** Message: " + e.Message + " ** Source: " + e.Source +
                                         " ** StackTrace: " + e.StackTrace;

                    try
                    {
                        XmlDocument xtemp   = new XmlDocument();
                        XmlElement xerror   = xtemp.CreateElement("Error");
                        xerror.InnerText    = sErrorValidacion;
                        sErrorValidacion    = xerror.InnerXml;
                    }catch(Exception ex)
                    { }
                }

                sNodosFirmados              = "<Nodos>" + sNodosFirmados + "</Nodos>";

                // The properties are looked up in the Object whose Id is objProp plus the
                // signature Id, as sFirmarXML2 named it.
                string sXPath = "./*[name()='Object'][@Id='objProp" + sIdFirma
                                    + "']/*[name()='SignatureProperties']/*[name()='SignatureProperty']/*[name()='DatosFirma']";
                XmlNode nodeDatosFirma = xFirmaExistente.SelectSingleNode(sXPath);

                if (nodeDatosFirma != null)
                {
                    // A missing Autor, Fecha, Hora or NoCertificado child makes the dereference
                    // throw here, which ends the whole validation through the caller's catch.
                    sAutor = nodeDatosFirma.SelectSingleNode("./*[name()='Autor']").InnerText;
                    sAutor = sAutor.Replace("&", "&amp;");
                    sAutor = sAutor.Replace("<", "&lt;");
                    sAutor = sAutor.Replace(">", "&gt;");

                    sFecha = nodeDatosFirma.SelectSingleNode("./*[name()='Fecha']").InnerText;
                    sHora = nodeDatosFirma.SelectSingleNode("./*[name()='Hora']").InnerText;
                    sSerialNumber = nodeDatosFirma.SelectSingleNode("./*[name()='NoCertificado']").InnerText;

                    // Signatures without a VersionPKI element report NA.
                    sVersionPKI = "NA";
                    XmlNode nodeVersionPKI = nodeDatosFirma.SelectSingleNode("./*[name()='VersionPKI']");
                    if (nodeVersionPKI != null)
                        sVersionPKI = nodeVersionPKI.InnerText;
                }

                // Id, date, time, serial and version are escaped with SecurityElement.Escape;
                // Autor was escaped above and the error text at the catch.
                sDatosFirma = "<DatosFirma ID='"    + SecurityElement.Escape(sIdFirma)
                                + "' FirmaValida='" + sFirmaValida + "'>"
                                + sNodosFirmados + "<Autor>"    + sAutor
                                + "</Autor><Fecha>" + SecurityElement.Escape(sFecha)
                                + "</Fecha><Hora>" + SecurityElement.Escape(sHora)
                                + "</Hora><NoCertificado>" + SecurityElement.Escape(sSerialNumber)
                                + "</NoCertificado>"
                                + "<VersionPKI>" + SecurityElement.Escape(sVersionPKI) + "</VersionPKI>"
                                + "<Error>" + sErrorValidacion + "</Error></DatosFirma>" + '\n';

                // validar firmante y certificado en BD
                if (bVerifyAutorizado)  
                {
                    // With bVerifyAutorizado the embedded certificate's chain is checked; a
                    // failure throws and ends the whole validation instead of marking one
                    // signature invalid.
                    nodeDatosFirma      = xFirmaExistente.SelectSingleNode("./*[name()='KeyInfo']/*[name()='X509Data']/*[name()='X509Certificate']");

                    if (nodeDatosFirma != null)
                    {
                        CAPICOM.Certificate cert        = new CAPICOM.Certificate();
                        cert.Import(nodeDatosFirma.InnerText);
                        this.vdValidarChainCert(cert, "VALIDACION1");
                    }
                }

                // Con sX509 no se suministra la BD, y no hay conexion contra la cual validar
                if (sX509.Trim().Length == 0)
                    vdValidarCertificadoVsBD(sAutor, sSubjectName, sIssuerName, sSerialNumber, lngIDTipoDoc, sIdFirma,
                                             bVerifyAutorizado, sIdUsuario, sIdFirmaExterno);
            }

            return bFirmaValida;
        }

        // Nuevo PKI, valida autor con el certificado
        private void vdValidarCertificadoVsBD(
                string sNomFirmante, string sSubjectName, string sIssuerName, string strSerialNumber,
                long lngIDTipoDoc, string sIdFirma,
                bool bVerifyAutorizado, 
                string sIdUsuario, string sIdFirmaExterno)
        {
            string sMsgError    = "";

            // The database check runs only when bVerifyAutorizado is set or this signature's Id
            // equals sIdFirmaExterno; otherwise the method does nothing. It then needs an active
            // ('A') certificate with the reported serial, authorized for the user and document
            // type.
            string strQuery     = "SELECT CD.nomcertificado, CD.datospropietario, CD.datosemisor FROM CERTIFICADO_DIGITAL CD WITH(NOLOCK)";

            if(bVerifyAutorizado || sIdFirmaExterno == sIdFirma)
            {
                strQuery        = strQuery + " INNER JOIN CERTIFICADO_AUTORIZADO CA WITH(NOLOCK) ON " +
                                             "CD.id_certificado = CA.id_certificado WHERE CA.ID_USUARIO = ?" +
                                             " AND CD.serial = ?" +
                                             " AND CA.id_tipodoc = " + lngIDTipoDoc + " AND CD.estado_certificado = 'A'";

                sMsgError       = "El Certificado con el que fue Firmado el Documento no Existe en TMS o No se " +
                                  "halla Autorizado o esta Inactivo." +
                                  "\n\nSerial: " + strSerialNumber + "\nPropietario: " + sNomFirmante +
                                  "\nTipo Documento: " + lngIDTipoDoc + "\nstr Firma: " + sIdFirma;

                // Runs on the connection bValidarFirmasXML opened; parameters are bound by
                // position, user first, then serial.
                OleDbCommand cmd    = new OleDbCommand(strQuery, conBD);
                cmd.Parameters.AddWithValue("?", sIdUsuario ?? "");
                cmd.Parameters.AddWithValue("?", strSerialNumber ?? "");
                OleDbDataReader rs  = cmd.ExecuteReader();

                try
                {
                    // The serial checked is the NoCertificado text from the signature's
                    // properties.
                    if (!rs.Read())
                        throw new Exception(sMsgError);
                }
                finally
                {
                    rs.Close();
                }
            }
        }
    }
}
