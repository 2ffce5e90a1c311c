// Stand-in for the certificate authority's validation service: a small HTTP server on 127.0.0.1.
// Usage: mono EntidadCertificadora.exe PORT STATES_FILE
// The serial is the end of the request (after the last '=' or '/'). The answer is its state in
// STATES_FILE, whose lines read "serial state": "0" valid, "1" revoked or expired; "2" when not listed.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace EntidadCertificadora
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Entidad Certificadora en http://127.0.0.1:" + args[0] + "/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string request = Uri.UnescapeDataString(context.Request.RawUrl);
                string serial = request.Substring(request.LastIndexOfAny(new[] { '=', '/' }) + 1);

                byte[] answer = Encoding.ASCII.GetBytes(State(args[1], serial));
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        // The file is read on every request, so its states can change while the server runs.
        private static string State(string file, string serial)
        {
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && string.Equals(parts[0], serial, StringComparison.OrdinalIgnoreCase))
                        return parts[1];
                }
            }
            return "2";
        }
    }
}
