/*
 * Exercises PDF signing in clsSignedXML. Each test builds blank PDFs with PdfSharp at chosen page
 * heights, signs them with FirmarPDF using the blue 120x50 PNG made in the constructor, then
 * reopens the output. It checks which page got an image XObject, the outline entry the signer
 * adds, the signature dictionary fields, and the CMS signature against the signer's certificate.
 * vdCalcularPuntoNuevaFirmaPDF is read back through Punto on three kinds of file: a signed one,
 * one with a named bookmark, and a bare one. The tests share the Entorno fixture; one of them
 * swaps the certificate in the My store and puts Firmante back in finally.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace ModuloPKI.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so the certificate swaps some tests
    /// make in the My store never overlap another test using the same fixture.
    /// </summary>
    [Collection("PKI")]
    public class FirmaPdfTests
    {
        private readonly Entorno entorno;
        private readonly string imagen;

        public FirmaPdfTests(Entorno entorno)
        {
            this.entorno = entorno;
            // The image is 120 wide and 50 high; these sizes reappear as Width:120 and Height:50
            // in the outline title the signer writes.
            imagen = Ruta("png");
            using (Bitmap bmp = new Bitmap(120, 50))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.Blue);
                bmp.Save(imagen, ImageFormat.Png);
            }
        }

        private string Ruta(string extension)
        {
            // A new GUID per call gives every PDF and image its own file under the fixture
            // directory, so repeated calls in one test never overwrite each other.
            return Path.Combine(entorno.Dir, Guid.NewGuid().ToString("N") + "." + extension);
        }

        // Blank pages of these heights; the bookmark, when named, on the second page at 30, 100 from its top.
        private string Pdf(string marcador, params double[] alturas)
        {
            string ruta = Ruta("pdf");
            PdfDocument pdf = new PdfDocument();
            foreach (double altura in alturas)
                pdf.AddPage().Height = XUnit.FromPoint(altura);
            if (marcador != null)
            {
                // The bookmark is tied to Pages[1], so a named bookmark needs at least two
                // heights, or the index fails.
                PdfOutline outline = pdf.Outlines.Add(marcador, pdf.Pages[1]);
                outline.PageDestinationType = PdfPageDestinationType.Xyz;
                outline.Left = 30;
                // PDF y runs up from the page bottom, so height minus 100 puts the point 100 below
                // the top; for a 700-point page Top is 600, and Punto later reports it as 100.
                outline.Top = alturas[1] - 100;
            }
            pdf.Save(ruta);
            return ruta;
        }

        private static clsSignedXML Firma()
        {
            clsSignedXML firma = Entorno.Elegir();
            firma.signature_Reason = "Aprobado";
            firma.signature_ContactInfo = "firmas@prueba";
            firma.signature_Location = "Bogota";
            return firma;
        }

        private string Firmar(clsSignedXML firma, int pagina, float x, float y, params double[] alturas)
        {
            string salida = Ruta("pdf");
            // The page number is 1-based: asking for page 2 draws on the second page, which the
            // outline reports as EndPageIndex:1.
            firma.FirmarPDF(Pdf(null, alturas), salida, "", imagen, pagina, x, y);
            return salida;
        }

        private static bool[] ConImagen(PdfDocument pdf)
        {
            // Blank pages made by Pdf have no /XObject resources, so true marks each page that
            // received the signature image.
            return pdf.Pages.Cast<PdfPage>().Select(p => p.Resources.Elements.GetDictionary("/XObject") != null).ToArray();
        }

        private static Tuple<int, float, float> Punto(string pdf)
        {
            int pagina;
            float x, y;
            // The three out values are packed into one tuple so a single Assert.Equal compares
            // page, x and y together.
            new clsSignedXML().vdCalcularPuntoNuevaFirmaPDF(pdf, out pagina, out x, out y);
            return Tuple.Create(pagina, x, y);
        }

        [Fact]
        public void FirmaPdf()
        {
            string salida = Firmar(Firma(), 2, 50, 60, 842, 600);
            PdfDocument pdf = PdfReader.Open(salida);
            Assert.Equal(new[] { 842.0, 600.0 }, pdf.Pages.Cast<PdfPage>().Select(p => p.Height.Point));
            Assert.Equal(new[] { false, true }, ConImagen(pdf));
            PdfOutline marcador = Assert.Single(pdf.Outlines);
            // Bottom is Y plus the image height: 60 + 50 = 110, the value Punto later returns as
            // the next y.
            Assert.Equal("FirmaPdfTMS EndPageIndex:1|X:50|Y:60|Height:50|Width:120|Bottom:110", marcador.Title);
            Assert.Same(pdf.Pages[1], marcador.DestinationPage);

            byte[] datos = File.ReadAllBytes(salida);
            // ISO-8859-1 maps each byte to exactly one char, so offsets in the text equal byte
            // offsets and the ByteRange numbers can index both.
            string texto = Encoding.GetEncoding("iso-8859-1").GetString(datos);
            foreach (string campo in new[] { "/Reason(Aprobado)", "/ContactInfo(firmas@prueba)", "/Location(Bogota)" })
                Assert.Contains(campo, texto);
            int[] rango = Regex.Match(texto, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)").Groups.Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
            // The signed bytes are the first rango[1] bytes plus rango[3] bytes starting at
            // rango[2]; the gap between them holds the /Contents hex string.
            byte[] firmado = datos.Take(rango[1]).Concat(datos.Skip(rango[2]).Take(rango[3])).ToArray();
            // Starting one past the gap and taking its length minus 2 drops the '<' and '>' around
            // the hex, leaving just the DER signature to decode.
            CmsSignedData cms = new CmsSignedData(new CmsProcessableByteArray(firmado), Hex.Decode(texto.Substring(rango[1] + 1, rango[2] - rango[1] - 2)));
            // The single signer must verify against Firmante's public certificate, proving
            // FirmarPDF used that key over exactly the ByteRange bytes.
            Assert.True(cms.GetSignerInfos().GetSigners().Single().Verify(DotNetUtilities.FromX509Certificate(entorno.Firmante.X509)));
        }

        [Fact]
        public void PuntoNuevaFirmaPdf()
        {
            // After a signature at Y 60 with height 50 on page 2, the next point is page 2, same
            // x, y 110 (the Bottom value).
            Assert.Equal(Tuple.Create(2, 50f, 110f), Punto(Firmar(Firma(), 2, 50, 60, 842, 842)));
            // With no signature but a bookmark of this name, the point is the bookmark's page and
            // its 30, 100 position measured from the top.
            Assert.Equal(Tuple.Create(2, 30f, 100f), Punto(Pdf("bmInicioFirmasPdfTMS", 842, 700)));
            // A PDF with neither a signature outline nor the bookmark yields page 1 at 0, 0.
            Assert.Equal(Tuple.Create(1, 0f, 0f), Punto(Pdf(null, 842, 842)));
        }

        [Fact]
        public void ImagenQueNoCabeYPaginaPasadaLaUltima()
        {
            clsSignedXML firma = Firma();
            // A 50-high image at Y 80 does not fit on the 100-point first page; the signer moves
            // it to the second page, and the outline reports Y:20 there.
            PdfDocument pdf = PdfReader.Open(Firmar(firma, 1, 10, 80, 100, 842));
            Assert.Equal(new[] { false, true }, ConImagen(pdf));
            Assert.StartsWith("FirmaPdfTMS EndPageIndex:1|X:10|Y:20|", pdf.Outlines[0].Title);

            // Page 5 of a two-page PDF adds a third page, and the image goes there
            // (EndPageIndex:2).
            pdf = PdfReader.Open(Firmar(firma, 5, 10, 80, 842, 842));
            Assert.Equal(new[] { false, false, true }, ConImagen(pdf));
            Assert.StartsWith("FirmaPdfTMS EndPageIndex:2|", pdf.Outlines[0].Title);
        }

        [Fact]
        public void SinCertificadoOFueraDelAlmacenSeRechaza()
        {
            // A fresh clsSignedXML has no certificate chosen, so signing is refused before any
            // file is written.
            Exception ex = Assert.Throws<Exception>(() => Firmar(new clsSignedXML(), 1, 10, 10, 842));
            Assert.Contains("Debe seleccionar un certificado", ex.Message);
            clsSignedXML firma = Firma();
            try
            {
                // Firma() already chose Firmante; with only Firmante2 in the store, that
                // certificate can no longer be found at signing time.
                entorno.UsarEnMy(entorno.Firmante2);
                ex = Assert.Throws<Exception>(() => Firmar(firma, 1, 10, 10, 842));
                Assert.Contains("No fue posible seleccionar el certificado digital", ex.Message);
            }
            finally
            {
                // Firmante goes back into the store even when an assertion fails, because later
                // tests in the collection expect it there.
                entorno.UsarEnMy(entorno.Firmante);
            }
        }
    }
}
