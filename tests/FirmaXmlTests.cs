/*
 * Exercises XML signing and validation in clsSignedXML against the shared Entorno fixture, which
 * provides certificates in the My store, a database reached through Entorno.Sql and ConexionBD,
 * and a CA endpoint at UrlCA whose answer per serial EstadoCA sets. Most tests sign a small TMS
 * document, read back the Signature and DatosFirma elements, and run bValidarFirmasXML with either
 * a base64 X509 or a connection string, checking the report text it returns. Others cover the CA
 * URL setter and CRL lookup, reading from a URL, base64 helpers, certificate selection by date,
 * authorization rows and the messages for rejected certificate chains. Tests that swap the
 * certificate in the store restore Firmante in finally.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;

namespace ModuloPKI.Tests
{
    [Collection("PKI")]
    public class FirmaXmlTests
    {
        /// <summary>
        /// Two sibling nodes let tests sign Dato, Otro or both, and tamper with one while leaving
        /// the other intact.
        /// </summary>
        private const string Doc = "<TMS><Dato>uno</Dato><Otro>dos</Otro></TMS>";
        /// <summary>
        /// One shared Random supplies ids for the rows Autorizar inserts, so each call makes a new
        /// certificate id and user name.
        /// </summary>
        private static readonly Random Azar = new Random();
        private readonly Entorno entorno;

        public FirmaXmlTests(Entorno entorno)
        {
            this.entorno = entorno;
        }

        private static bool Validar(string xml, string sX509, string sConexion, bool bAutorizado, string sUsuario,
                                    string sIdFirmaExterno, out string sReporte)
        {
            // The document type is fixed at "7", the same id_tipodoc Autorizar writes, so
            // authorization lookups can match the inserted rows.
            return new clsSignedXML().bValidarFirmasXML(xml, "", sX509, sConexion, "7", bAutorizado, out sReporte,
                                                        sUsuario, sIdFirmaExterno);
        }

        // Registers the certificate in CERTIFICADO_DIGITAL and, for a user, in CERTIFICADO_AUTORIZADO (tipo doc 7).
        private static string Autorizar(string serial, string propietario, int servidor, bool autorizar)
        {
            // The same random number becomes id_certificado and, prefixed with "u", the user name
            // returned to the test.
            int id = Azar.Next();
            string usuario = "u" + id;
            // The ? marks are positional; Entorno.Sql binds the trailing arguments to them in
            // order.
            Entorno.Sql("INSERT INTO CERTIFICADO_DIGITAL (id_certificado, serial, datospropietario, CERTIFICADO_DE_SERVIDOR)" +
                        " VALUES (?, ?, ?, ?)", id, serial, propietario, servidor);
            if (autorizar)
                Entorno.Sql("INSERT INTO CERTIFICADO_AUTORIZADO (id_certificado, ID_USUARIO, id_tipodoc) VALUES (?, ?, 7)", id, usuario);
            return usuario;
        }

        private static string Mensaje(Action accion)
        {
            // ThrowsAny also accepts derived exception types; only the message is kept for
            // Contains checks.
            return Assert.ThrowsAny<Exception>(accion).Message;
        }

        [Fact]
        public void VersionYUrlDeLaAutoridad()
        {
            clsSignedXML firma = new clsSignedXML();
            // getVersionPKI reports the assembly version of the library itself.
            Assert.Equal(typeof(clsSignedXML).Assembly.GetName().Version.ToString(), firma.getVersionPKI());

            // The URL setter rejects a null URL, a blank URL, a non-numeric timeout and a zero
            // timeout, each with its own message.
            Assert.Contains("null", Mensaje(() => firma.vdAsignarURL_CA(null, "100")));
            Assert.Contains("Debe suministrar", Mensaje(() => firma.vdAsignarURL_CA("  ", "100")));
            Assert.Contains("TimeOut no Valido", Mensaje(() => firma.vdAsignarURL_CA(Entorno.UrlCA, "diez")));
            Assert.Contains("no valido", Mensaje(() => firma.vdAsignarURL_CA(Entorno.UrlCA, "0")));

            firma.vdAsignarURL_CA(Entorno.UrlCA, "5000");
            Entorno.EstadoCA("AA01", "0");
            Entorno.EstadoCA("AA02", "1");
            // The CRL lookup returns the state the CA holds for each serial; AA03 was never set
            // and comes back as "2".
            Assert.Equal("0", firma.strValidarCertEnCRL("AA01"));
            Assert.Equal("1", firma.strValidarCertEnCRL("AA02"));
            Assert.Equal("2", firma.strValidarCertEnCRL("AA03"));
        }

        [Fact]
        public void LeeYDescargaDeUnaUrl()
        {
            Entorno.EstadoCA("BB01", "1");
            clsSignedXML firma = new clsSignedXML();
            // sLeerArchivoURL returns the response body, here the state "1" just stored for BB01.
            Assert.Equal("1", firma.sLeerArchivoURL(Entorno.UrlCA + "BB01", 5000));

            string archivo = Path.Combine(entorno.Dir, "descarga.bin");
            // BB02 was never given a state, so the downloaded file holds the same "2" answer as an
            // unknown serial.
            firma.DescargarBinFromURL(archivo, Entorno.UrlCA + "BB02");
            Assert.Equal("2", File.ReadAllText(archivo));
        }

        [Fact]
        public void Base64IdaYVuelta()
        {
            clsSignedXML firma = new clsSignedXML();
            string b64 = firma.strConvertToBase64("<TMS>Documento 123</TMS>");
            Assert.Equal("PFRNUz5Eb2N1bWVudG8gMTIzPC9UTVM+", b64);
            Assert.Equal("<TMS>Documento 123</TMS>", firma.strConvertFromBase64(b64));
        }

        [Fact]
        public void FirmaConElCertificadoDelUsuarioYValidaConSuX509()
        {
            clsSignedXML firma = new clsSignedXML();
            // Selection takes the date and time as separate strings; one hour ahead stays inside
            // Firmante's validity, and empty subject and connection select from the user's store.
            DateTime f = DateTime.Now.AddHours(1);
            string serial = firma.strSeleccionarCertificado(f.Year.ToString(), f.Month.ToString(), f.Day.ToString(),
                                                            f.Hour.ToString(), f.Minute.ToString(), f.Second.ToString(), "", "");
            Assert.Equal(entorno.Firmante.Serial, serial);

            string imagen = Path.Combine(entorno.Dir, "firma.png");
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(4, 3))
                bmp.Save(imagen, System.Drawing.Imaging.ImageFormat.Png);
            // State "0" for Firmante's serial lets the signing call below pass its CA check, which
            // true requests.
            Entorno.EstadoCA(entorno.Firmante.SerialCA, "0");
            firma.vdAsignarURL_CA(Entorno.UrlCA, "5000");
            // 41 and 42 come back as IdDocTMS and IdXslTMS, and the image file is embedded in
            // base64 with its type.
            string xml = firma.sFirmarXML2(Doc, "Dato", ",", true, 41, 42, imagen);
            Assert.Equal(serial, firma.s_GetIDSerial());

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The signature is appended under /TMS/FirmasXmlTMS; local-name() matches it whatever
            // namespace the XML-DSig elements carry.
            XmlElement sig = (XmlElement)doc.SelectSingleNode("/TMS/FirmasXmlTMS/*[local-name()='Signature']");
            Assert.Equal(firma.s_GetIDFirma(), sig.GetAttribute("Id"));
            Assert.Equal(Convert.ToBase64String(entorno.Firmante.X509.GetRSAPublicKey().ExportParameters(false).Modulus),
                         sig.SelectSingleNode(".//*[local-name()='Modulus']").InnerText);
            XmlNode datos = sig.SelectSingleNode(".//*[local-name()='DatosFirma']");
            Assert.Equal(firma.s_GetIDFirma(), datos["IdFirma"].InnerText);
            Assert.Equal("CN=Firmante Prueba, O=ModuloPKI Pruebas", datos["Autor"].InnerText);
            // Fecha is built from the selection date f, day-month-year without zero padding, not
            // from the current clock.
            Assert.Equal(f.Day + "-" + f.Month + "-" + f.Year, datos["Fecha"].InnerText);
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(imagen)), datos["ImagenFirma"].InnerText);
            Assert.Equal("png", datos["TipoImagen"].InnerText);
            Assert.Equal(serial, datos["NoCertificado"].InnerText);
            Assert.Equal("41", datos["IdDocTMS"].InnerText);
            Assert.Equal("42", datos["IdXslTMS"].InnerText);
            Assert.Equal(firma.getVersionPKI(), datos["VersionPKI"].InnerText);

            string reporte;
            // Validation uses the signer's certificate in base64 and no connection; the report is
            // the failure message if it returns false.
            Assert.True(Validar(xml, Convert.ToBase64String(entorno.Firmante.X509.RawData), "", true, "", "", out reporte), reporte);
            Assert.Contains("FirmaValida='SI'><Nodos>Dato</Nodos><Autor>CN=Firmante Prueba, O=ModuloPKI Pruebas</Autor>", reporte);
        }

        [Fact]
        public void FirmaConElCertificadoDelServidor()
        {
            // Old server rows for this subject are removed first, so the new one is the only match
            // when selecting by subject.
            Entorno.Sql("DELETE FROM CERTIFICADO_DIGITAL WHERE datospropietario = ?", Entorno.SujetoServidor);
            // The 1 flags the row as a server certificate; no CERTIFICADO_AUTORIZADO row is needed
            // for it.
            Autorizar(entorno.Servidor.SerialCA, Entorno.SujetoServidor, 1, false);
            clsSignedXML firma = new clsSignedXML();
            DateTime f = DateTime.Now;
            // With a subject and a connection given, the certificate is chosen from the database
            // row rather than from the user's store.
            string serial = firma.strSeleccionarCertificado(f.Year.ToString(), f.Month.ToString(), f.Day.ToString(),
                                                            f.Hour.ToString(), f.Minute.ToString(), f.Second.ToString(),
                                                            Entorno.SujetoServidor, Entorno.ConexionBD);
            Assert.Equal(entorno.Servidor.SerialCA, serial);

            string xml = firma.sFirmarXML(Doc, "Dato", ",", false), reporte;
            Assert.Contains(Entorno.SujetoServidor, xml);
            // Any non-blank X509 argument switches validation to the no-database mode; the key
            // comes from the certificate inside the signature.
            Assert.True(Validar(xml, "x", "", false, "", "", out reporte), reporte);

            // Three years on, the server certificate is outside its validity and selection is
            // refused.
            f = f.AddYears(3);
            Assert.Contains("no se halla vigente", Mensaje(() => firma.strSeleccionarCertificado(f.Year.ToString(), f.Month.ToString(),
                            f.Day.ToString(), f.Hour.ToString(), f.Minute.ToString(), f.Second.ToString(), Entorno.SujetoServidor, Entorno.ConexionBD)));
        }

        [Fact]
        public void ValidaContraLaBaseDeDatosLosCertificadosAutorizados()
        {
            // Both users point at the same serial, but only usuario gets an authorization row for
            // document type 7.
            string usuario = Autorizar(entorno.Firmante.Serial, "Firmante Prueba", 0, true);
            string otro = Autorizar(entorno.Firmante.Serial, "Firmante Prueba", 0, false);
            clsSignedXML firma = Entorno.Elegir();
            // The first signature covers both nodes; its id is kept before a second signer reuses
            // the variable.
            string xml = firma.sFirmarXML(Doc, "Dato,Otro", ",", false), reporte;
            string id = firma.s_GetIDFirma();
            // The second signature covers Otro and the first signature, which the report lists as
            // Signature@Id=id.
            xml = Entorno.Elegir().sFirmarXML(xml, "Otro", ",", false);

            // Counting the pki sessions before and after, with pooling off, shows that validation
            // closes every connection it opens.
            string conexiones = "SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE USER = 'pki'";
            object abiertas = Entorno.Sql(conexiones);
            Assert.True(Validar(xml, "", Entorno.ConexionBD + ";Pooling=false", true, usuario, "", out reporte), reporte);
            Assert.Equal(abiertas, Entorno.Sql(conexiones));
            Assert.Contains("<DatosFirma ID='" + id + "' FirmaValida='SI'><Nodos>Dato,Otro</Nodos>", reporte);
            Assert.Contains("<Nodos>Otro,Signature@Id=" + id + "</Nodos>", reporte);
            // The authorized user passes with no exception.
            firma.vdValidarFirmaAutorizada(entorno.Firmante.Serial, 7, id, usuario, Entorno.ConexionBD);

            // Not in CERTIFICADO_AUTORIZADO for this user: refused when asked, and for the external signature.
            Assert.Contains("No se halla Autorizado", Mensaje(() => firma.vdValidarFirmaAutorizada(entorno.Firmante.Serial, 7, id, otro, Entorno.ConexionBD)));
            // When authorization is requested, a user without a row is refused with this message.
            Assert.Contains("no Existe en TMS", Mensaje(() => Validar(xml, "", Entorno.ConexionBD, true, otro, "", out reporte)));
            // With authorization off but the first signature named as the external id, the same
            // refusal applies to that signature.
            Assert.Contains("no Existe en TMS", Mensaje(() => Validar(xml, "", Entorno.ConexionBD, false, otro, id, out reporte)));
            // With authorization off and no external id, the unauthorized user's document
            // validates.
            Assert.True(Validar(xml, "", Entorno.ConexionBD, false, otro, "", out reporte), reporte);

            // A signed node changed after signing.
            Assert.False(Validar(xml.Replace("<Dato>uno</Dato>", "<Dato>tres</Dato>"), "", Entorno.ConexionBD, true, usuario, "", out reporte));
            // Only the tampered signature is reported invalid; the overall result is false.
            Assert.Contains("<DatosFirma ID='" + id + "' FirmaValida='NO'>", reporte);
        }

        [Fact]
        public void ReglasDeLaValidacion()
        {
            string xml = Entorno.Elegir().sFirmarXML(Doc, "Dato", ",", false), reporte;
            // Passing both an X509 and a connection is an error, not a choice between them.
            Assert.Contains("Solo debe suministrar un parametro", Mensaje(() => Validar(xml, "x", Entorno.ConexionBD, false, "", "", out reporte)));
            // A whitespace X509 counts as missing, so with an empty connection neither source is
            // given.
            Assert.Contains("Debe suministrar uno de los dos", Mensaje(() => Validar(xml, " ", "", false, "", "", out reporte)));
            // An unsigned document validates as false rather than throwing.
            Assert.False(Validar(Doc, "x", "", false, "", "", out reporte));

            // The signature is checked with its certificate's key, not with the other key in its KeyInfo.
            Assert.False(Validar(xml.Replace(Convert.ToBase64String(entorno.Firmante.X509.RawData),
                                             Convert.ToBase64String(entorno.Firmante2.X509.RawData)), "x", "", false, "", "", out reporte));

            // The report stays well-formed XML whatever text the signature's data holds.
            Validar(xml.Replace("<Hora>", "<Hora>&amp;"), "x", "", false, "", "", out reporte);
            XmlDocument doc = new XmlDocument();
            // The report must still parse after the injected ampersand, and its Hora text keeps
            // the literal "&".
            doc.LoadXml(reporte);
            Assert.StartsWith("&", doc.SelectSingleNode("//Hora").InnerText);
        }

        [Fact]
        public void ReglasDeLaFirma()
        {
            // Signing without a chosen certificate, on a missing node, or with a selection date
            // three years ahead each fails with its own message.
            Assert.Contains("Debe seleccionar un certificado", Mensaje(() => new clsSignedXML().sFirmarXML(Doc, "Dato", ",", false)));
            Assert.Contains("no encontro Informacion para Firmar", Mensaje(() => Entorno.Elegir().sFirmarXML(Doc, "Nada", ",", false)));
            Assert.Contains("no se halla vigente", Mensaje(() => Entorno.Elegir(iAnios: 3)));
        }

        [Fact]
        public void RechazaCadenasNoValidas()
        {
            try
            {
                // A revoked and then an untrusted certificate in the store make selection fail
                // with the chain messages; an empty store reads as a cancelled selection.
                entorno.UsarEnMy(entorno.Revocado);
                Assert.Contains("FIRMA2:: Algún certificado ha sido revocado", Mensaje(() => Entorno.Elegir()));
                entorno.UsarEnMy(entorno.NoConfiable);
                Assert.Contains("FIRMA2:: Algún certificado en la cadena de certificados está basado en una Entidad Certificadora en la cual no se confia", Mensaje(() => Entorno.Elegir()));
                entorno.UsarEnMy();
                Assert.Contains("Ha cancelado el proceso de Seleccion", Mensaje(() => Entorno.Elegir()));
            }
            finally
            {
                entorno.UsarEnMy(entorno.Firmante);
            }
        }

        [Fact]
        public void RechazaLoQueLaAutoridadNoValida()
        {
            try
            {
                // Firmante2's serial has no CA state yet, so signing with the CA check finds it
                // missing; after state "1" it is refused as revoked or expired.
                entorno.UsarEnMy(entorno.Firmante2);
                clsSignedXML firma = Entorno.Elegir();
                firma.vdAsignarURL_CA(Entorno.UrlCA, "5000");
                Assert.Contains("No Existe en la Entidad Certificadora", Mensaje(() => firma.sFirmarXML(Doc, "Dato", ",", true)));
                Entorno.EstadoCA(entorno.Firmante2.SerialCA, "1");
                Assert.Contains("se halla revocado o caducado", Mensaje(() => firma.sFirmarXML(Doc, "Dato", ",", true)));
            }
            finally
            {
                entorno.UsarEnMy(entorno.Firmante);
            }
        }

        [Fact]
        public void CertificadoDelUsuarioYAutoRegistro()
        {
            clsSignedXML firma = new clsSignedXML();
            DateTime f = DateTime.Now.AddHours(1);
            string nombre, serial, sujeto, emisor, xml, xmlB64;
            // GetX509Cert returns the certificate in base64 and, through out parameters, the short
            // name, serial, subject and issuer.
            string cert = firma.GetX509Cert(f.ToString("yyyy-MM-dd"), f.ToString("HH:mm:ss"), out nombre, out serial, out sujeto, out emisor);
            Assert.Equal(Convert.ToBase64String(entorno.Firmante.X509.RawData), cert);
            Assert.Equal("Firmante Prueba", nombre);
            Assert.Equal(entorno.Firmante.Serial, serial);
            Assert.Equal("CN=Firmante Prueba, O=ModuloPKI Pruebas", sujeto);
            Assert.Equal("CN=CA Pruebas ModuloPKI", emisor);

            Entorno.EstadoCA(entorno.Firmante.SerialCA, "0");
            // The client variant checks the CA at UrlCA and builds a signed registration document
            // naming the registering user; here nombre holds the full subject.
            cert = firma.GetX509Cert_Cliente_XML("", "", out nombre, out serial, out sujeto, out emisor, true, Entorno.UrlCA, "usuario7", out xml);
            Assert.Equal(Convert.ToBase64String(entorno.Firmante.X509.RawData), cert);
            Assert.Equal("CN=Firmante Prueba, O=ModuloPKI Pruebas", nombre);
            Assert.Contains("con serial No. " + serial + ". Usuario que registra: usuario7</CTMS_Auto_RegistroCertificado>", xml);
            string reporte;
            // The registration document validates with the returned certificate.
            Assert.True(Validar(xml, cert, "", false, "", "", out reporte), reporte);

            // The B64 variant returns the same kind of registration document, base64-encoded,
            // which is decoded before checking.
            firma.GetX509Cert_Cliente_B64("", "", out nombre, out serial, out sujeto, out emisor, true, Entorno.UrlCA, "usuario7", out xmlB64);
            Assert.Contains("Usuario que registra: usuario7", firma.strConvertFromBase64(xmlB64));
            Assert.True(Validar(firma.strConvertFromBase64(xmlB64), cert, "", false, "", "", out reporte), reporte);
        }
    }
}
