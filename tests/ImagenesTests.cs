/*
 * Exercises clsImages: storing a signature image file into a USUARIO row, downloading it back to a
 * folder, extracting the DatosFirma images of signed XML into files, and round-tripping images
 * through base64. xUnit makes a new instance per test, so each test gets its own temporary folder
 * from the field initializer and constructor, and Dispose deletes it recursively. Images are small
 * bitmaps saved as PNG or JPEG by file extension, and USUARIO rows are inserted directly through
 * Entorno.Sql with the image bytes and type.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace ModuloPKI.Tests
{
    [Collection("PKI")]
    public class ImagenesTests : IDisposable
    {
        private readonly Entorno entorno;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "img-" + Guid.NewGuid().ToString("N"));

        public ImagenesTests(Entorno entorno)
        {
            this.entorno = entorno;
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Imagen(string nombre, int ancho, int alto)
        {
            string ruta = Path.Combine(dir, nombre);
            using (Bitmap imagen = new Bitmap(ancho, alto))
            {
                imagen.SetPixel(0, 0, Color.Red);
                // The extension picks the encoder: a ".png" name gives PNG, anything else JPEG.
                imagen.Save(ruta, nombre.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return ruta;
        }

        private static Size Medidas(string ruta)
        {
            // Disposing the Image releases the file that Image.FromFile holds open.
            using (Image imagen = Image.FromFile(ruta))
                return imagen.Size;
        }

        private static string Usuario(byte[] imagen, string tipo)
        {
            // The id is "img-" plus the first 26 hex digits of a GUID, 30 characters in all.
            string id = "img-" + Guid.NewGuid().ToString("N").Substring(0, 26);
            // The three values fill the row in column order: id, image bytes, type; null leaves a
            // column empty.
            Entorno.Sql("INSERT INTO USUARIO VALUES (?, ?, ?)", id, imagen, tipo);
            return id;
        }

        private static string Firmar(string xml, string imagen)
        {
            return Entorno.Elegir().sFirmarXML2(xml, "Dato", ",", false, 1, 1, imagen);
        }

        private static string DatosFirma(string id, string imagen)
        {
            // A bare DatosFirma fragment with no signature value lets tests feed the extractor
            // chosen ids and image text.
            return "<Signature><DatosFirma><IdFirma>" + id + "</IdFirma><ImagenFirma>" + imagen +
                   "</ImagenFirma><TipoImagen>png</TipoImagen></DatosFirma></Signature>";
        }

        [Fact]
        public void GuardaImagenFirma()
        {
            string ruta = Imagen("firma.png", 20, 10), usuario = Usuario(null, null);
            // With false the source file is kept after storing it.
            new clsImages { StringConnectionBD = Entorno.ConexionBD }.vdGuardarImagenFirma(ruta, usuario, false);
            Assert.Equal(File.ReadAllBytes(ruta), Entorno.Sql("SELECT ImagenFirma FROM USUARIO WHERE id_usuario = ?", usuario));
            // The stored type includes the leading dot.
            Assert.Equal(".png", Entorno.Sql("SELECT TipoImagenFirma FROM USUARIO WHERE id_usuario = ?", usuario));
            Assert.True(File.Exists(ruta));
        }

        [Fact]
        public void DescargaImagenDeBDEnLaCarpeta()
        {
            byte[] bytes = File.ReadAllBytes(Imagen("firma.jpg", 30, 20));
            string carpeta = Path.Combine(dir, "descargas");
            // The target folder did not exist; the returned path lies in it and ends with the
            // stored type.
            string ruta = new clsImages { StringConnectionBD = Entorno.ConexionBD }.sDescargarImagenDeBD(carpeta, Usuario(bytes, ".jpg"));
            Assert.Equal(carpeta, Path.GetDirectoryName(ruta));
            Assert.EndsWith(".jpg", ruta);
            Assert.Equal(bytes, File.ReadAllBytes(ruta));
        }

        [Fact]
        public void RechazaSinConexionOArchivoYBorraElOrigenSoloTrasGuardar()
        {
            string ruta = Imagen("origen.png", 20, 10), usuario = Usuario(null, null);
            clsImages imagenes = new clsImages();
            // Without a connection string both saving and downloading throw.
            Assert.Throws<Exception>(() => imagenes.vdGuardarImagenFirma(ruta, usuario, true));
            Assert.Throws<Exception>(() => imagenes.sDescargarImagenDeBD(dir, usuario));
            imagenes.StringConnectionBD = Entorno.ConexionBD;
            // A missing source file throws.
            Assert.Throws<Exception>(() => imagenes.vdGuardarImagenFirma(ruta + ".no", usuario, true));
            imagenes.StringConnectionBD = Entorno.ConexionBD.Replace("Password=pki", "Password=mala");
            // A failed save leaves the source file in place and the row's type still empty; as
            // string turns a database null into null.
            Assert.Throws<Exception>(() => imagenes.vdGuardarImagenFirma(ruta, usuario, true));
            Assert.True(File.Exists(ruta));
            Assert.Null(Entorno.Sql("SELECT TipoImagenFirma FROM USUARIO WHERE id_usuario = ?", usuario) as string);
            imagenes.StringConnectionBD = Entorno.ConexionBD;
            // Only a successful save with true deletes the source file.
            imagenes.vdGuardarImagenFirma(ruta, usuario, true);
            Assert.False(File.Exists(ruta));
            Assert.Equal(".png", Entorno.Sql("SELECT TipoImagenFirma FROM USUARIO WHERE id_usuario = ?", usuario));
        }

        [Fact]
        public void SinImagenEnBDDescargaVacio()
        {
            byte[] bytes = File.ReadAllBytes(Imagen("firma.png", 20, 10));
            string carpeta = Path.Combine(dir, "vacia");
            clsImages imagenes = new clsImages { StringConnectionBD = Entorno.ConexionBD };
            // No row, a row with no image, and a row with no type each return "" and never create
            // the folder.
            Assert.Equal("", imagenes.sDescargarImagenDeBD(carpeta, "img-sin-fila-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Assert.Equal("", imagenes.sDescargarImagenDeBD(carpeta, Usuario(null, ".png")));
            Assert.Equal("", imagenes.sDescargarImagenDeBD(carpeta, Usuario(bytes, null)));
            Assert.False(Directory.Exists(carpeta));
        }

        [Fact]
        public void ExtraeLaImagenDeCadaFirma()
        {
            string png = Imagen("uno.png", 20, 10), jpg = Imagen("dos.jpg", 10, 20);
            // Two signatures with different certificates and image types; Firmante is restored in
            // finally.
            string xml = Firmar("<TMS><Dato>uno</Dato></TMS>", png);
            try
            {
                entorno.UsarEnMy(entorno.Firmante2);
                xml = Firmar(xml, jpg);
            }
            finally
            {
                entorno.UsarEnMy(entorno.Firmante);
            }
            string archivo = Path.Combine(dir, "firmado.xml"), carpeta = Path.Combine(dir, "extraidas");
            File.WriteAllText(archivo, xml);
            // The result joins paths without extensions with '|', in signature order; each name
            // starts with TMSFirma_ and the certificate serial.
            string[] ids = new clsImages().sExtraerImagenesFirmasFromXmlFile(archivo, carpeta).Split('|');
            Assert.Equal(2, ids.Length);
            Assert.StartsWith(Path.Combine(carpeta, "TMSFirma_" + entorno.Firmante.Serial + "_"), ids[0]);
            Assert.StartsWith(Path.Combine(carpeta, "TMSFirma_" + entorno.Firmante2.Serial + "_"), ids[1]);
            // The extension follows each signature's image type, and the written images keep their
            // pixel sizes.
            Assert.Equal(new Size(20, 10), Medidas(ids[0] + ".png"));
            Assert.Equal(new Size(10, 20), Medidas(ids[1] + ".jpg"));
            Assert.Equal(2, Directory.GetFiles(carpeta).Length);
        }

        [Fact]
        public void OmiteFirmasFueraDeLaCarpetaOConImagenMala()
        {
            string base64 = Convert.ToBase64String(File.ReadAllBytes(Imagen("firma.png", 20, 10)));
            string carpeta = Path.Combine(dir, "extraidas");
            // "../fuera" would leave the folder and is skipped, "mala" is not valid base64 and is
            // skipped, "sin" is listed though its empty image writes no file, and "buena" is
            // listed and written.
            string xml = "<TMS><FirmasXmlTMS>" + DatosFirma("../fuera", base64) + DatosFirma("mala", "%%%%") +
                         DatosFirma("sin", "") + DatosFirma("buena", base64) + "</FirmasXmlTMS></TMS>";
            Assert.Equal(Path.Combine(carpeta, "sin") + "|" + Path.Combine(carpeta, "buena"),
                         new clsImages().sExtraerImagenesFirmasFromXml(xml, carpeta));
            Assert.Equal(new[] { Path.Combine(carpeta, "buena.png") }, Directory.GetFiles(carpeta));
            // Nothing is written to the parent folder by the "../fuera" entry.
            Assert.False(File.Exists(Path.Combine(dir, "fuera.png")));
        }

        [Fact]
        public void ConvierteImagenABase64YDeVuelta()
        {
            clsImages imagenes = new clsImages();
            string jpg = Imagen("firma.jpg", 10, 20), copia = Path.Combine(dir, "copia");
            // The copy is written without an extension; bteGetFile returns its bytes, which still
            // decode as a 10x20 JPEG.
            imagenes.vdImageBase64ToFile(imagenes.strImageEnBase64(jpg), copia);
            byte[] bytes = imagenes.bteGetFile(copia);
            Assert.Equal(File.ReadAllBytes(copia), bytes);
            using (Image imagen = Image.FromStream(new MemoryStream(bytes)))
            {
                Assert.Equal(ImageFormat.Jpeg, imagen.RawFormat);
                Assert.Equal(new Size(10, 20), imagen.Size);
            }
            // strTipoImage gives the extension without the dot.
            Assert.Equal("jpg", imagenes.strTipoImage(jpg));
        }
    }
}
