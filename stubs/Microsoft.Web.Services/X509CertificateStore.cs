// Stand-in for WSE 2.0's X509 certificate store (Microsoft.Web.Services.Security.X509): the members
// that src/ calls, on the machine's certificate stores through X509Store.
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Web.Services.Security.X509
{
    public class X509CertificateStore
    {
        private readonly X509Store store;

        private X509CertificateStore(X509Store store)
        {
            this.store = store;
        }

        public static X509CertificateStore LocalMachineStore(string storeName)
        {
            return new X509CertificateStore(new X509Store(storeName, StoreLocation.LocalMachine));
        }

        public bool OpenRead()
        {
            store.Open(OpenFlags.ReadOnly);
            return true;
        }

        // The certificates whose subject contains the text.
        public X509CertificateCollection FindCertificateBySubjectName(string subjectName)
        {
            X509CertificateCollection found = new X509CertificateCollection();
            foreach (X509Certificate2 cert in store.Certificates)
                if (cert.Subject.Contains(subjectName))
                    found.Add(cert);
            return found;
        }
    }

    public class X509CertificateCollection : System.Security.Cryptography.X509Certificates.X509CertificateCollection
    {
    }
}
