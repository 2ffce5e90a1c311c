using System;
using Xunit;

namespace ModuloPKI.Tests
{
    [Collection("PKI")]
    public class FirmaXmlTests
    {
        private readonly Entorno entorno;

        public FirmaXmlTests(Entorno entorno)
        {
            this.entorno = entorno;
        }

        [Fact]
        public void FirmaYValida()
        {
            clsSignedXML firma = new clsSignedXML();
            DateTime f = DateTime.Now.AddHours(1);
            string serial = firma.strSeleccionarCertificado(f.Year.ToString(), f.Month.ToString(), f.Day.ToString(),
                f.Hour.ToString(), f.Minute.ToString(), f.Second.ToString(), "", "");
            Assert.Equal(entorno.Firmante.Serial, serial);
            string xml = firma.sFirmarXML("<TMS><Dato>uno</Dato></TMS>", "Dato", ",", false);
            string reporte;
            Assert.True(firma.bValidarFirmasXML(xml, "", entorno.Firmante.X509.GetRawCertDataString(), "", "0", false, out reporte, "", ""), reporte);
        }
    }
}
