// The tests' environment: certificates made with openssl and put into Mono's stores (the current user's
// under the XDG_CONFIG_HOME that tests/run-tests.sh sets, the machine's for the server certificate),
// the database and the certificate authority's stand-in that tests/run-tests.sh starts.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MySqlConnector;
using Xunit;

namespace ModuloPKI.Tests
{
    /// <summary>
    /// Test classes in the PKI collection share one Entorno: xUnit builds it before the first of
    /// them runs and disposes of it after the last, so the certificates and store changes are made
    /// once.
    /// </summary>
    [CollectionDefinition("PKI")]
    public class ColeccionPki : ICollectionFixture<Entorno>
    {
    }

    public class Cert
    {
        /// <summary>
        /// Full path of the PKCS#12 file with the certificate and its key, protected by Clave; X509
        /// is read from the PEM file and has no private key.
        /// </summary>
        public string Pfx;
        public X509Certificate2 X509;

        // As the library computes them: CAPICOM's serial, and the one it asks the authority for.
        public string Serial { get { return X509.SerialNumber; } }
        /// <summary>
        /// GetSerialNumber gives the serial's bytes least significant first, so a SerialNumber of
        /// 1A2B3C4D5E6F7081 gives 81706F5E4D3C2B1A here.
        /// </summary>
        public string SerialCA { get { return BitConverter.ToString(X509.GetSerialNumber()).Replace("-", ""); } }
    }

    public class Entorno : IDisposable
    {
        public const string Clave = "prueba";
        public const string SujetoServidor = "servidor.pki.prueba";
        /// <summary>
        /// Read from the environment; when one is unset it is null, and Sql or EstadoCA then throw.
        /// </summary>
        public static readonly string ConexionBD = Environment.GetEnvironmentVariable("PKI_TEST_DB");
        public static readonly string UrlCA = Environment.GetEnvironmentVariable("PKI_TEST_CA_URL");
        private static readonly string ArchivoCA = Environment.GetEnvironmentVariable("PKI_TEST_CA_FILE");
        private static readonly Random Azar = new Random();

        public readonly string Dir;
        public readonly Cert Firmante, Firmante2, Revocado, NoConfiable, Servidor;

        /// <summary>
        /// Order matters: openssl ca needs index.txt and crlnumber before it revokes or makes a
        /// CRL, the leaves need both CA keys, and the revocation comes before the CRL so that the
        /// CRL lists Revocado.
        /// </summary>
        public Entorno()
        {
            // A new directory per run, so earlier runs' files are not reused; every openssl and
            // certmgr step runs in it and names its files relative to it.
            Dir = Path.Combine(Path.GetTempPath(), "pki-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "index.txt"), "");
            File.WriteAllText(Path.Combine(Dir, "crlnumber"), "01\n");
            // Extensions that every leaf gets: its issuer's key identifier, and key usages for
            // signing, non-repudiation and key encipherment.
            File.WriteAllText(Path.Combine(Dir, "hoja.ext"), "authorityKeyIdentifier=keyid\nkeyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment\n");
            File.WriteAllText(Path.Combine(Dir, "ca.cnf"),
                "[ca]\ndefault_ca=def\n[def]\ndatabase=index.txt\ncrlnumber=crlnumber\ncertificate=ca.pem\nprivate_key=ca.key\n" +
                "default_md=sha256\ndefault_crl_days=30\ncrl_extensions=crl_ext\n[crl_ext]\nauthorityKeyIdentifier=keyid:always\n");

            OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj \"/CN=CA Pruebas ModuloPKI\"" +
                    " -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
            OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout otra.key -out otra.pem -days 3650 -subj \"/CN=CA No Confiable\"" +
                    " -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
            Firmante = Hoja("firmante", "/CN=Firmante Prueba/O=ModuloPKI Pruebas", "ca");
            Firmante2 = Hoja("firmante2", "/CN=Segundo Firmante/O=ModuloPKI Pruebas", "ca");
            Revocado = Hoja("revocado", "/CN=Firmante Revocado/O=ModuloPKI Pruebas", "ca");
            NoConfiable = Hoja("noconfiable", "/CN=Firmante No Confiable/O=ModuloPKI Pruebas", "otra");
            Servidor = Hoja("servidor", "/CN=" + SujetoServidor + "/O=ModuloPKI Pruebas", "ca");
            OpenSsl("ca -config ca.cnf -revoke revocado.pem");
            OpenSsl("ca -config ca.cnf -gencrl -out ca.crl.pem");
            OpenSsl("crl -in ca.crl.pem -outform DER -out ca.crl");

            OpenSsl("x509 -in ca.pem -outform DER -out ca.cer");
            OpenSsl("x509 -in otra.pem -outform DER -out otra.cer");
            // Only ca.cer goes to the trusted roots; otra.cer goes among the intermediate CAs, so
            // chains of NoConfiable end at a root that is not trusted.
            CertMgr("-add -c Trust ca.cer");
            CertMgr("-add -c CA otra.cer");
            // The CRL, which lists Revocado, goes to the CA store, and the server's PFX goes with
            // its key to the machine's My store (-m).
            CertMgr("-add -crl CA ca.crl");
            CertMgr("-add -c -m -p " + Clave + " My servidor.pfx");
            UsarEnMy(Firmante);
        }

        // Leaves only these certificates, with their keys, in the current user's "My" store.
        public void UsarEnMy(params Cert[] certs)
        {
            X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            // Every certificate is removed first, whatever an earlier test left there; with no
            // arguments the store stays empty.
            my.RemoveRange(new X509Certificate2Collection(my.Certificates));
            my.Close();
            foreach (Cert c in certs)
                CertMgr("-add -c -p " + Clave + " My " + c.Pfx);
        }

        // A clsSignedXML with the certificate chosen for a date an hour (and some years) from now.
        public static clsSignedXML Elegir(int iAnios = 0)
        {
            clsSignedXML firma = new clsSignedXML();
            // With iAnios 0 the date is an hour ahead; with 1 it is a year later, past the 365
            // days a leaf is valid. The parts go as plain numbers, so March is "3", not "03".
            DateTime f = DateTime.Now.AddHours(1).AddYears(iAnios);
            firma.vdSeleccionarCertificado(f.Year.ToString(), f.Month.ToString(), f.Day.ToString(),
                                           f.Hour.ToString(), f.Minute.ToString(), f.Second.ToString(), "", "");
            return firma;
        }

        public static void EstadoCA(string serial, string estado)
        {
            File.AppendAllText(ArchivoCA, serial + " " + estado + "\n");
        }

        // Runs the SQL on the test database (? placeholders take the values in order); gives the first column of the first row.
        public static object Sql(string sql, params object[] valores)
        {
            // Everything up to and including the first ';' is dropped: "A=x;Server=h" gives
            // "Server=h"; with no ';', IndexOf gives -1 and the whole string is used.
            using (MySqlConnection con = new MySqlConnection(ConexionBD.Substring(ConexionBD.IndexOf(';') + 1)))
            {
                con.Open();
                MySqlCommand cmd = new MySqlCommand(sql, con);
                foreach (object v in valores)
                    cmd.Parameters.Add(new MySqlParameter { Value = v });
                // ExecuteScalar gives null when the query returns no row, and DBNull.Value when
                // the first column is NULL.
                return cmd.ExecuteScalar();
            }
        }

        private Cert Hoja(string nombre, string sujeto, string ca)
        {
            // Two halves of eight hex digits, each from 0x10000000 up to 0x7ffffffe: 16 digits
            // whose first is 1 to 7, so the serial is 8 bytes with its top bit clear, needs no
            // sign byte and has no leading zero to drop. E.g. 1A2B3C4D and 5E6F7081 give
            // 1A2B3C4D5E6F7081.
            string serial = Azar.Next(0x10000000, 0x7fffffff).ToString("X8") + Azar.Next(0x10000000, 0x7fffffff).ToString("X8");
            OpenSsl("req -newkey rsa:2048 -nodes -keyout " + nombre + ".key -out " + nombre + ".csr -subj \"" + sujeto + "\"");
            // Issued with the named CA's PEM and key, valid for 365 days, with hoja.ext's
            // extensions.
            OpenSsl("x509 -req -in " + nombre + ".csr -CA " + ca + ".pem -CAkey " + ca + ".key -set_serial 0x" + serial +
                    " -days 365 -extfile hoja.ext -out " + nombre + ".pem");
            OpenSsl("pkcs12 -export -inkey " + nombre + ".key -in " + nombre + ".pem -out " + nombre + ".pfx -passout pass:" + Clave +
                    " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            Cert c = new Cert { Pfx = Path.Combine(Dir, nombre + ".pfx"), X509 = new X509Certificate2(Path.Combine(Dir, nombre + ".pem")) };
            // Mono's store may leave out a key whose private exponent, exponent1, exponent2 or coefficient is shorter
            // than usual (about one openssl key in twenty); read from the PFX such a value begins with a 0 byte, and then
            // the certificate is made again with a new key.
            RSAParameters k = ((RSA)new X509Certificate2(c.Pfx, Clave, X509KeyStorageFlags.Exportable).PrivateKey).ExportParameters(true);
            // A retry makes a new key and serial and overwrites the files of this name.
            return k.D[0] == 0 || k.DP[0] == 0 || k.DQ[0] == 0 || k.InverseQ[0] == 0 ? Hoja(nombre, sujeto, ca) : c;
        }

        private void OpenSsl(string args) { Ejecutar("openssl", args); }

        private void CertMgr(string args) { Ejecutar("certmgr", args); }

        private void Ejecutar(string programa, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(programa, args);
            // Runs in Dir, so that relative file names in the arguments resolve there.
            psi.WorkingDirectory = Dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string salida = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A failing step throws with its command and output, so the constructor stops at
                // the first step that fails.
                if (p.ExitCode != 0)
                    throw new Exception(programa + " " + args + ": " + salida);
            }
        }

        public void Dispose()
        {
            // Only the server certificate is taken back out, from the machine's My store; then the
            // directory with every file made here is deleted.
            X509Store maquina = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            maquina.Open(OpenFlags.ReadWrite);
            maquina.Remove(Servidor.X509);
            maquina.Close();
            Directory.Delete(Dir, true);
        }
    }
}
