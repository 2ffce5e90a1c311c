using System;
using System.Text;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace ModuloPKI
{
    /// <summary>
    /// Reads and writes user signature images in table USUARIO and converts images to and from
    /// base64 and files.
    /// </summary>
    public class clsImages
    {
        /// <summary>
        /// StringConnectionBD
        /// </summary>
        public string StringConnectionBD
        {
            get { return m_StringConnectionBD; }
            set { m_StringConnectionBD = value; }
        }
        #region "Members"

        OleDbConnection oCon = null;
        private String m_StringConnectionBD = "";

        #endregion


        /// <summary>
        /// Constructor
        /// </summary>
        public clsImages()
        {
        }
        /// <summary>
        /// Permite guardar una imagen en la tabla USUARIOS del campo ImagenFirma
        /// </summary>
        /// <param name="sPathImagenFirma">Ruta completa de archivo de imagen a cargar (Repositorio)</param>
        /// <param name="sUsuario">Usuario a buscar en tabla USUARIOS</param>
        /// <param name="bEliminarOrigen">Indica si se debe o no eliminar la imagen seleccionada</param>
        public void vdGuardarImagenFirma(String sPathImagenFirma, String sUsuario, Boolean bEliminarOrigen)
        {
            String sTipoImage = "";
            Byte[] bteImagenFirma=null;
            FileStream oFs;
            OleDbConnection oCon = null;
            OleDbCommand oCmd;
            OleDbParameter param;

            #region "Obtener Imagen como byte[]"

            // The connection string is checked before the file is read, so nothing is touched when
            // it is missing.
            if (m_StringConnectionBD.Trim().Length == 0)
                throw new Exception("Aun no ha establecido la propiedad StringConnectionBD.");

            if (!File.Exists(sPathImagenFirma))
                throw new Exception("No fue posible hallar el archivo " + sPathImagenFirma);

            // GetExtension keeps the leading dot (".png") and returns "" when the file has no
            // extension. The value must fit the 10-character TipoImagenFirma parameter.
            sTipoImage = Path.GetExtension(sPathImagenFirma);

            try
            {

                oFs = new FileStream(sPathImagenFirma, FileMode.Open, FileAccess.Read);
                bteImagenFirma = new Byte[oFs.Length];
                oFs.Read(bteImagenFirma, 0, bteImagenFirma.Length);
                oFs.Close();

            }
            catch (Exception ex)
            {
                throw new Exception("No fue posible leer la Imagen a partir de " + sPathImagenFirma, ex);
            }
            #endregion

            #region "Guardar Imagen en BD"
            try
            {
                oCon = new OleDbConnection(m_StringConnectionBD);

                // OLE DB binds the ? placeholders by position and ignores the parameter names, so
                // the three Parameters.Add calls below must stay in the same order as the
                // placeholders: image, type, user.
                oCmd = new OleDbCommand("UPDATE dbo.USUARIO SET ImagenFirma = ?, TipoImagenFirma = ? WHERE id_usuario = ?", oCon);

                param = new OleDbParameter("@ImagenFirma",
                                            OleDbType.VarBinary,
                                            bteImagenFirma.Length,
                                            ParameterDirection.Input,
                                            false,
                                            0,
                                            0,
                                            null,
                                            DataRowVersion.Current,
                                            bteImagenFirma);
                oCmd.Parameters.Add(param);
                param = new OleDbParameter("@TipoImagenFirma",
                                            OleDbType.VarChar,
                                            10,
                                            ParameterDirection.Input,
                                            false,
                                            0,
                                            0,
                                            null,
                                            DataRowVersion.Current,
                                            sTipoImage);
                oCmd.Parameters.Add(param);
                param = new OleDbParameter("@id_usuario",
                                            OleDbType.VarChar,
                                            30,
                                            ParameterDirection.Input,
                                            false,
                                            0,
                                            0,
                                            null,
                                            DataRowVersion.Current,
                                            sUsuario);
                oCmd.Parameters.Add(param);

                oCon.Open();

                oCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new Exception("No fue posible cargar la imagen a la base de datos. Ruta: " + sPathImagenFirma, ex);
            }
            finally
            {
                if (oCon != null)
                    oCon.Close();
            }
            #endregion

            #region "Eliminar Imagen"
            // The source file is deleted only after the UPDATE succeeded. A failed delete is
            // ignored and does not undo the stored image.
            try
            {
                if (File.Exists(sPathImagenFirma) && bEliminarOrigen)
                    File.Delete(sPathImagenFirma);
            }
            catch (Exception)
            {
            }

            #endregion
        }


        /// <summary>
        /// Funcion encargada de descargar la imagen de Firma de la base de datos y subirla hacia la carpeta Repositorio en 'Temp\TMSRepository'
        /// </summary>
        /// <param name="sPathBaseDestino">Ruta Repositorio destino 'Temp\TMSRepository'</param>
        /// <param name="sUsuario">Usuario del cuan se desea descargar la imagen de firma</param>
        /// <returns>Retorna la ruta completa de la imagen cargada</returns>
        public String sDescargarImagenDeBD(String sPathBaseDestino, String sUsuario)
        {
            String sPathImagenFirma = "";
            OleDbConnection oCon;
            OleDbCommand oCmd;
            OleDbParameter param;
            OleDbDataReader oRs = null;
            Byte[] bteImagenFirma;
            MemoryStream stream;
            FileStream fs = null;

            if (m_StringConnectionBD.Trim().Length == 0)
                throw new Exception("Aun no ha establecido la propiedad StringConnectionBD.");

            #region "Mostrar Imagen de BD"
            try
            {
                oCon = new OleDbConnection(m_StringConnectionBD);

                oCmd = new OleDbCommand("SELECT ImagenFirma, TipoImagenFirma FROM dbo.USUARIO WITH(NOLOCK) WHERE id_usuario = ?", oCon);

                param = new OleDbParameter("@id_usuario",
                                            OleDbType.VarChar,
                                            30,
                                            ParameterDirection.Input,
                                            false,
                                            0,
                                            0,
                                            null,
                                            DataRowVersion.Current,
                                            sUsuario);
                oCmd.Parameters.Add(param);

                oCon.Open();
                // CloseConnection ties the connection to the reader, so closing the reader also
                // closes the connection.
                oRs = oCmd.ExecuteReader(CommandBehavior.CloseConnection);

                if (oRs.Read())
                {
                    // Both the image and its type must be non-null. Otherwise no file is written
                    // and the method returns "", just as it does when the user has no row.
                    if (!oRs.IsDBNull(0) && !oRs.IsDBNull(1))
                    {
                        sPathImagenFirma = strGenerarNombreArchivo(sPathBaseDestino, oRs.GetString(1));
                        // Calling GetBytes with a null buffer returns the field's total length, so
                        // the array is sized to the whole image. A 40,000-byte image gives a
                        // 40,000-element array, which the next call then fills.
                        bteImagenFirma = new Byte[oRs.GetBytes(0, 0, null, 0, int.MaxValue)];
                        oRs.GetBytes(0, 0, bteImagenFirma, 0, bteImagenFirma.Length);
                        stream = new MemoryStream(bteImagenFirma);
                        fs = new FileStream(sPathImagenFirma, FileMode.Create, FileAccess.Write);
                        ReadWriteStream(stream, fs);
                    }
                }
                return sPathImagenFirma;
            }
            catch (Exception ex)
            {
                throw new Exception("No fue posible leer la imagen de la base de datos. Usuario: " + sUsuario, ex);
            }
            finally
            {
                if (oRs != null)
                    oRs.Close();
                if (fs != null)
                    fs.Close();
            }
            #endregion

        }
        /// <summary>
        /// Genera el nombre del archivo de imagen de la Firma en el repositorio temp\TMSRepository
        /// </summary>
        /// <param name="sPathBaseDestino">Ruta Repositorio destino 'Temp\TMSRepository'</param>
        /// <param name="sTipoImagen">Tipo de imagen 'GIF - JPG - PNG - BMP'</param>
        /// <returns>Retorna la ruta completa de la imagen de firma generada</returns>
        private String strGenerarNombreArchivo(String sPathBaseDestino, String sTipoImagen)
        {
            // The folder is created before the separator check. This means an empty path fails in
            // CreateDirectory rather than in Substring.
            if (!Directory.Exists(sPathBaseDestino))
                Directory.CreateDirectory(sPathBaseDestino);

            if (!sPathBaseDestino.Substring(sPathBaseDestino.Length - 1, 1).Equals(Path.DirectorySeparatorChar.ToString()))
                sPathBaseDestino += Path.DirectorySeparatorChar.ToString();

            // TipoImagenFirma is stored from Path.GetExtension and so already starts with a dot. A
            // stored ".png" gives a name like "<guid>.png" with nothing added in between. The new
            // Guid keeps repeated downloads from overwriting each other.
            sPathBaseDestino += Guid.NewGuid().ToString() + sTipoImagen;
            return sPathBaseDestino;
        }

        /// <summary>
        /// Escribe la imagen en la ruta indicada
        /// </summary>
        /// <param name="readStream"></param>
        /// <param name="writeStream"></param>
        private void ReadWriteStream(Stream readStream, Stream writeStream)
        {
            // Copies in 256-byte chunks until Read returns 0. Both streams are closed afterwards,
            // which is what closes the file created by the caller.
            int Length = 256;
            Byte[] buffer = new Byte[Length];
            int bytesRead = readStream.Read(buffer, 0, Length);

            while (bytesRead > 0)
            {
                writeStream.Write(buffer, 0, bytesRead);
                bytesRead = readStream.Read(buffer, 0, Length);
            }
            readStream.Close();
            writeStream.Close();
        }

        /// <summary>
        /// Recibe un xml en archivo con un conjunto de datos Base64, su formato debe de ser similar a la transaccion TMS
        /// y lo devuelve un conjunto de archivos (imagenes)
        /// </summary>
        /// <param name="sPathXmlTMS">Ruta completa del archivo que contiene los datos codificados en base64</param>
        /// <param name="sPathBaseLocal">Ruta base local donde se crearan los archivos decodificados</param>
        /// <returns></returns>
        public String sExtraerImagenesFirmasFromXmlFile(String sPathXmlTMS, String sPathBaseLocal)
        {
            XmlDocument xDoc = new XmlDocument();
            // With no resolver, no external DTDs or entities referenced by the document are
            // fetched while loading.
            xDoc.XmlResolver = null;
            xDoc.Load(sPathXmlTMS);

            // The document is serialized again and parsed a second time by the string overload, so
            // both entry points share the same extraction rules.
            return sExtraerImagenesFirmasFromXml(xDoc.OuterXml, sPathBaseLocal);
        }

        /// <summary>
        /// Recibe un xml en cadena con un conjunto de datos Base64, su formato debe de ser similar a la transaccion TMS
        /// y lo devuelve un conjunto de archivos (imagenes)
        /// </summary>
        /// <param name="sXmlTMS">Cadena con datos en base64 a convertir (Imagen)</param>
        /// <param name="sPathBaseLocal">Ruta base local donde se crearan los archivos decodificados</param>
        /// <returns></returns>
        public String sExtraerImagenesFirmasFromXml(String sXmlTMS, String sPathBaseLocal)
        {
            String sIds = "";
            String sPathImagen = "";

            if (sXmlTMS == null)
                return sIds;

            if (sXmlTMS.Trim().Length == 0)
                return sIds;

            sPathBaseLocal = sPathBaseLocal.Trim();

            if (!Directory.Exists(sPathBaseLocal))
                Directory.CreateDirectory(sPathBaseLocal);

            // The path is trimmed first so that trailing spaces do not hide an existing separator
            // before the file name is appended.
            if (!sPathBaseLocal.Substring(sPathBaseLocal.Length - 1, 1).EndsWith(Path.DirectorySeparatorChar.ToString()))
                sPathBaseLocal += Path.DirectorySeparatorChar.ToString();

            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(sXmlTMS);

            String sIdImagenFirma;
            String sXmlImagenFirma64;
            String sTipoImagen;
            // The // axis matches DatosFirma elements at any depth below FirmasXmlTMS, not only
            // its direct children.
            XmlNodeList xNodeList = xDoc.SelectNodes(@"/TMS/FirmasXmlTMS//DatosFirma");
            XmlNode xNode;

            XmlNode xNodeIdFirma;
            XmlNode xNodeImageFirma;
            XmlNode xNodeTipoImagen;

            for (int i = 0; i < xNodeList.Count; i++)
            {
                sIdImagenFirma = "";
                sXmlImagenFirma64 = "";
                sTipoImagen = "";
                xNode = xNodeList.Item(i);

                xNodeIdFirma = xNode.SelectSingleNode("./IdFirma");
                if (xNodeIdFirma != null)
                    sIdImagenFirma = xNodeIdFirma.InnerText;

                
                xNodeTipoImagen = xNode.SelectSingleNode("./TipoImagen");
                if (xNodeTipoImagen != null)
                    sTipoImagen = xNodeTipoImagen.InnerText;

                xNodeImageFirma = xNode.SelectSingleNode("./ImagenFirma");
                if (xNodeImageFirma != null)
                    sXmlImagenFirma64 = xNodeImageFirma.InnerText;


                // A failure in one entry (bad base64, unreadable image, path outside the base,
                // write error) leaves that entry out of the result, and the loop goes on with the
                // next one.
                try
                {

                    // The XML TipoImagen comes without a dot, so one is added only when a type is
                    // present. "png" becomes ".png", and an empty type leaves the file with no
                    // extension.
                    if (sTipoImagen.Length > 0)
                        sTipoImagen = "." + sTipoImagen;
                    sPathImagen = sPathBaseLocal + sIdImagenFirma + sTipoImagen;
                    // An IdFirma such as "../x" resolves to a path outside the base folder and is
                    // rejected here. The exception is swallowed below, so that entry is only
                    // skipped.
                    if (!bRutaDentroDeBase(sPathBaseLocal, sPathImagen))
                        throw new Exception("La ruta de la imagen no se encuentra dentro de la ruta base: " + sPathImagen);
                    vdImageBase64ToFile(sXmlImagenFirma64, sPathImagen);

                    if (sIds.Length > 0)
                        sIds += "|";
                    
                    // Each entry is the base path plus the id, without the extension used for the
                    // file name, and entries are separated by "|". When ImagenFirma is empty, no
                    // file is written but the id is still listed.
                    sIds += sPathBaseLocal + sIdImagenFirma;

                
                }
                catch (Exception)
                {
                }


            }

            return sIds;
        }
        /// <summary>
        /// Indica si la ruta indicada queda dentro de la ruta base
        /// </summary>
        /// <param name="sPathBase">Ruta base</param>
        /// <param name="sPath">Ruta a verificar</param>
        /// <returns>true si la ruta queda dentro de la ruta base</returns>
        private static bool bRutaDentroDeBase(String sPathBase, String sPath)
        {
            String sBase = Path.GetFullPath(sPathBase);
            // The trailing separator keeps a sibling folder from counting as inside the base.
            // Without it, "C:\Base" would be a prefix of "C:\BaseX\a.png".
            if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sBase += Path.DirectorySeparatorChar.ToString();
            return Path.GetFullPath(sPath).StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Convierte una imagen en base64 a imagen y la crea en el directorio que se le pasa por parametro
        /// </summary>
        /// <param name="sImageBase64">Cadena en Base64</param>
        /// <param name="sPathImgDestino">Ruta destino donde se guardara la imagen convertida</param>
        public void vdImageBase64ToFile(String sImageBase64, String sPathImgDestino)
        {
            Image oImage = Base64ToImage(sImageBase64);

            if (oImage == null)
                return;

            // The file is written in the decoded image's own format; the extension in the path
            // does not choose the encoder.
            using (oImage)
                oImage.Save(sPathImgDestino);
        }
        /// <summary>
        /// Retorna en una cadena la extension de la imagen .Ext con punto al inicio
        /// </summary>
        /// <param name="iFormat">Tipo de Imagen Registrado en el Objeto Image</param>
        /// <returns>extension de la imagen</returns>
        private String sExtensionImageFile(System.Drawing.Imaging.ImageFormat iFormat)
        {
            // Unlisted formats return "". Each check compares by format Guid, so at most one of
            // them matches.
            String sExt = "";

            if (iFormat.Equals(ImageFormat.Bmp))
                sExt = ".BMP";

            if (iFormat.Equals(ImageFormat.Emf))
                sExt = ".EMF";

            if (iFormat.Equals(ImageFormat.Exif))
                sExt = ".EXIF";

            if (iFormat.Equals(ImageFormat.Gif))
                sExt = ".GIF";

            if (iFormat.Equals(ImageFormat.Icon))
                sExt = ".ICO";

            if (iFormat.Equals(ImageFormat.Jpeg))
                sExt = ".JPEG";

            if (iFormat.Equals(ImageFormat.Png))
                sExt = ".PNG";

            if (iFormat.Equals(ImageFormat.Tiff))
                sExt = ".TIFF";

            if (iFormat.Equals(ImageFormat.Wmf))
                sExt = ".WMF";

            return sExt;
        }
        /// <summary>
        /// Convierte una imagen en cadena base 64
        /// </summary>
        /// <param name="image">Imagen a convertir</param>
        /// <param name="format">Formato en que se convertira</param>
        /// <returns>Cadena base 64</returns>
        private String ImageToBase64(Image image,
                                    System.Drawing.Imaging.ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Convert Image to byte[] 
                image.Save(ms, format);
                byte[] imageBytes = ms.ToArray();

                // Convert byte[] to Base64 String
                string base64String = Convert.ToBase64String(imageBytes);

                return base64String;
            }
        }
        /// <summary>
        /// Convierte la cadena en base 64 a una imagen
        /// </summary>
        /// <param name="base64String">Cadena base 64</param>
        /// <returns>Objeto Image</returns>
        private Image Base64ToImage(string base64String)
        {
            Image image=null;
            
            if (base64String == null)
                return image;

            if (base64String.Trim().Length == 0)
                return image;

            // FromBase64String throws FormatException on text that is not valid base64. Null or
            // blank input returns null before this point.
            byte[] imageBytes = Convert.FromBase64String(base64String);
            MemoryStream ms = new MemoryStream(imageBytes, 0,
                imageBytes.Length);

            // Convert byte[] to Image
            ms.Write(imageBytes, 0, imageBytes.Length);
             // An Image created by FromStream needs its source stream for the image's lifetime, so
             // ms is not closed here.
             image = Image.FromStream(ms, true);

             return image;
        }
        /// <summary>
        /// Retorna la imagen en cadena base 64
        /// </summary>
        /// <param name="sPathImage">Archivo a convertir</param>
        /// <returns>Imagen en cadena en base 64</returns>
        public String strImageEnBase64(String sPathImage)
        {
            String sImage64 = "";
            Image oImage;
            if (sPathImage == null)
                return sImage64;

            if (sPathImage.Trim().Length == 0)
                return sImage64;

            // Any error while loading or encoding returns "" rather than throwing, the same result
            // as for a missing file.
            try
            {
                if (!File.Exists(sPathImage))
                    return sImage64;

                // RawFormat keeps the file's original encoding, so a JPEG is returned as JPEG
                // bytes and not re-encoded as another type.
                using (oImage = Image.FromFile(sPathImage))
                    sImage64 = ImageToBase64(oImage, oImage.RawFormat);
            }
            catch (Exception)
            {
            }

            return sImage64;
        }
        /// <summary>
        /// Obtiene la extension de un archivo del cual solo se pasa la ruta
        /// </summary>
        /// <param name="sPathImgFirma">Locacion del archivo</param>
        /// <returns>Extension del archivo</returns>
        public String strTipoImage(String sPathImgFirma)
        {
            String sTipoImg = "";
            int iIndex;

            if (sPathImgFirma == null)
                return "";

            if (sPathImgFirma.Trim().Length == 0)
                return "";

            try
            {
                // The text after the last dot is returned without the dot, for example
                // "C:\f\firma.png" gives "png". This differs from the dotted form stored by
                // vdGuardarImagenFirma.
                iIndex = sPathImgFirma.LastIndexOf(".");
                if (iIndex > -1)
                    sTipoImg = sPathImgFirma.Substring(iIndex + 1);
            }
            catch (Exception)
            {
            }
            return sTipoImg;
        }

        /// <summary>
        /// obtiene un byte[] de un archivo file
        /// </summary>
        /// <param name="sPathInPutFile">Archivo a a leer y obtener la cadena de byte</param>
        /// <returns>cadena de bytes</returns>
       public byte[] bteGetFile(string sPathInPutFile) 
       { 
           try 
           { 
               //Abrir el archivo especificado 
               FileStream output = new FileStream(sPathInPutFile, FileMode.Open, FileAccess.Read); 
               //devolver el archivo como un rreglo de bytes 
               return ConvertStreamToByte(output); 
           } 
           catch (Exception e) 
           { 
               throw e; 
           } 
       }
       /// <summary>
       /// Funcion interna para convertir la imagen a byte[]
       /// </summary>
       /// <param name="s">Stream a convertir</param>
       /// <returns>byte[] con datos</returns>
       private byte[] ConvertStreamToByte(Stream s) 
       { 
           byte[] imageArray = null; 
           try 
           { 
               //leer el objeto stream 
               BinaryReader br = new BinaryReader(s); 
               //crear un rreglo de bytes del tamaño del objeto stream 
               imageArray = new byte[s.Length]; 
               //leer cada byte 
               for (int i = 0; i < s.Length; ++i) 
                   imageArray[i] = br.ReadByte(); 
               //cerrar el lector binario 
               br.Close(); 
               //cerrar el objeto stream 
               s.Close(); 
           } 
           catch (Exception e) 
           { 
               throw e; 
           } 
           return imageArray; 
       } 

    }

}
