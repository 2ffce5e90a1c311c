/*
 * Fetches a certificate validation report with an HTTP GET to the URL plus serial, reads the whole
 * response body as text and returns it trimmed.
 */
using System;
using System.IO;
using System.Net;

namespace ModuloPKI
{
	internal class clsValidarCert
	{
		public string strValidarCert(string strUrl, string strSerialX509, int intTimeOut)
		{
			string strContenidoUrl = "";
			WebResponse wrpReporte = null;
			Stream strmStream = null;
			StreamReader strmReader = null;
			try
			{
				// The serial is appended with no separator, so strUrl must already end with
				// whatever precedes it.
				HttpWebRequest hwrSolicitud = (HttpWebRequest)HttpWebRequest.Create(strUrl + strSerialX509);
				// Timeout is in milliseconds.
				hwrSolicitud.Timeout = intTimeOut; 
				hwrSolicitud.Proxy = System.Net.WebProxy.GetDefaultProxy();
				hwrSolicitud.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
				wrpReporte = hwrSolicitud.GetResponse();

				if (!hwrSolicitud.HaveResponse) 
					throw new Exception("No se obtuvo respuesta de la Entidad Certificadora al Validar el Certificado");

				strmStream = wrpReporte.GetResponseStream();
				strmReader = new StreamReader(strmStream);

				strContenidoUrl = strmReader.ReadToEnd();
			}
			catch (Exception excError)
			{
				throw excError;
			}
			finally
			{
				try
				{
					strmReader.Close();
					strmStream.Close();
					wrpReporte.Close();
				}
				catch
				{
				}
			}			
			// Removes surrounding whitespace, including any trailing newline, from the body.
			return strContenidoUrl.Trim();
		}
	}
}
