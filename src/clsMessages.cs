/*
 * Holds the fixed Spanish texts shown while a signing certificate is chosen: a title, the prompt,
 * two rejections (no private key, key not RSA) and an error title.
 */
namespace ModuloPKI
{
    /// <summary>
    /// Mensajes del proceso de seleccion del certificado de firma.
    /// </summary>
    internal class clsMessages
    {
        public static readonly string DemoTitle              = "Firma Digital TMS";
        public static readonly string ChooseCertMessage      = "Seleccione el certificado con el que desea firmar.";
        public static readonly string ChooseCertNoPrivateKey = "El certificado seleccionado no tiene una clave privada asociada.";
        public static readonly string ChooseCertKeyAlgorithm = "La clave del certificado seleccionado no utiliza el algoritmo RSA.";
        public static readonly string ExceptionTitle         = "Error en el Modulo PKI";
    }
}
