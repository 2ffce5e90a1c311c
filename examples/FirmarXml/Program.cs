// Signs an XML file with the certificate chosen from the current user's store, writes the signed file
// beside it and prints what the validation reports for it.
// Usage: mono FirmarXml.exe archivo.xml [nodos separados por coma]
using System;
using System.IO;
using System.Xml;
using ModuloPKI;

namespace FirmarXml
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(args[0]);
            string nodos = args.Length > 1 ? args[1] : "";
            if (nodos.Length == 0)
                foreach (XmlNode hijo in doc.DocumentElement.ChildNodes)
                    if (hijo is XmlElement && hijo.Name != "FirmasXmlTMS")
                        nodos += (nodos.Length > 0 ? "," : "") + hijo.Name;

            clsSignedXML firma = new clsSignedXML();
            DateTime ahora = DateTime.Now;
            firma.vdSeleccionarCertificado(ahora.Year.ToString(), ahora.Month.ToString(), ahora.Day.ToString(),
                                           ahora.Hour.ToString(), ahora.Minute.ToString(), ahora.Second.ToString(), "", "");
            string firmado = firma.sFirmarXML(doc.OuterXml, nodos, ",", false);

            string salida = Path.ChangeExtension(args[0], ".firmado.xml");
            File.WriteAllText(salida, firmado);
            Console.WriteLine("Firma " + firma.s_GetIDFirma() + " escrita en " + salida);

            XmlDocument docFirmado = new XmlDocument();
            docFirmado.LoadXml(firmado);
            string sX509 = docFirmado.SelectSingleNode("//*[local-name()='X509Certificate']").InnerText;
            string reporte;
            bool valido = firma.bValidarFirmasXML(firmado, "", sX509, "", "0", false, out reporte, "", "");
            Console.WriteLine(reporte);
            Console.WriteLine(valido ? "Firmas validas." : "Firmas NO validas.");
        }
    }
}
