// Stand-in for the CAPICOM COM library (normally its interop assembly): the members that src/ calls,
// done with System.Security.Cryptography.X509Certificates on the machine's certificate stores.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CAPICOM
{
    public class Store
    {
        private X509Store store;
        private bool machine;

        /// <summary>
        /// The mode argument is ignored: the store always opens with the most access allowed, where
        /// CAPICOM opens it in the mode given.
        /// </summary>
        public void Open(CAPICOM_STORE_LOCATION location, string name, CAPICOM_STORE_OPEN_MODE mode)
        {
            machine = location == CAPICOM_STORE_LOCATION.CAPICOM_LOCAL_MACHINE_STORE;
            store = new X509Store(name, machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.MaxAllowed);
        }

        public Certificates Certificates
        {
            get
            {
                List<Certificate> items = new List<Certificate>();
                foreach (X509Certificate2 cert in store.Certificates)
                    items.Add(new Certificate(cert, machine));
                return new Certificates(items);
            }
        }
    }

    public class Certificates
    {
        private readonly List<Certificate> items;

        internal Certificates(List<Certificate> items)
        {
            this.items = items;
        }

        public int Count { get { return items.Count; } }

        // CAPICOM collections are 1-based.
        public object this[int index] { get { return items[index - 1]; } }

        // CAPICOM lets the user pick in a dialog. There is no dialog here: the pick is every certificate
        // that can sign, and with none it fails as CAPICOM does when the dialog is cancelled.
        public Certificates Select(string title, string message, bool multiSelect)
        {
            List<Certificate> withKey = items.FindAll(c => c.HasPrivateKey());
            if (withKey.Count == 0)
                throw new COMException("The operation was canceled by the user.", unchecked((int)0x800704C7));
            return new Certificates(withKey);
        }
    }

    public class Certificate
    {
        private X509Certificate2 cert;
        private bool machine;
        private CertificateStatus status;
        private PrivateKey privateKey;

        public Certificate()
        {
        }

        internal Certificate(X509Certificate2 cert, bool machine)
        {
            this.cert = cert;
            this.machine = machine;
        }

        public void Import(string encoded)
        {
            cert = new X509Certificate2(Convert.FromBase64String(encoded));
        }

        public string Export(CAPICOM_ENCODING_TYPE encoding)
        {
            return Convert.ToBase64String(cert.RawData);
        }

        public bool HasPrivateKey() { return cert.HasPrivateKey; }

        public string SerialNumber { get { return cert.SerialNumber; } }

        public string IssuerName { get { return cert.Issuer; } }

        public DateTime ValidFromDate { get { return cert.NotBefore; } }

        public DateTime ValidToDate { get { return cert.NotAfter; } }

        public PublicKey PublicKey() { return new PublicKey(cert.PublicKey.Oid); }

        public PrivateKey PrivateKey
        {
            get
            {
                if (privateKey == null && cert.HasPrivateKey)
                    privateKey = new PrivateKey(cert, machine);
                return privateKey;
            }
        }

        public CertificateStatus IsValid()
        {
            if (status == null)
                status = new CertificateStatus(cert);
            return status;
        }
    }

    public class PublicKey
    {
        internal PublicKey(Oid algorithm) { Algorithm = algorithm; }

        public Oid Algorithm { get; private set; }
    }

    // Windows keeps a certificate's key in a named key container. Here the key is put into one under a
    // name that belongs to the certificate, so that RSACryptoServiceProvider opens it by these names.
    public class PrivateKey
    {
        private readonly bool machine;

        internal PrivateKey(X509Certificate2 cert, bool machine)
        {
            this.machine = machine;
            ContainerName = "CAPICOM-" + cert.Thumbprint;

            CspParameters cp = new CspParameters(ProviderType, ProviderName, ContainerName);
            cp.KeyNumber = (int)KeyNumber.Exchange;
            if (machine)
                cp.Flags = CspProviderFlags.UseMachineKeyStore;

            RSACryptoServiceProvider csp = new RSACryptoServiceProvider(cp);
            csp.ImportParameters(((RSA)cert.PrivateKey).ExportParameters(true));
            csp.PersistKeyInCsp = true;
        }

        public string ContainerName { get; private set; }

        /// <summary>
        /// Always null in this stub, where CAPICOM gives the name of the provider that holds the
        /// key; with a null name, CspParameters takes the default provider of type 1.
        /// </summary>
        public string ProviderName { get { return null; } }

        // PROV_RSA_FULL
        public int ProviderType { get { return 1; } }

        /// <summary>
        /// Always key exchange here, matching the KeyNumber.Exchange that the constructor stores
        /// the key under; CAPICOM reports the spec the key really has.
        /// </summary>
        public CAPICOM_KEY_SPEC KeySpec { get { return CAPICOM_KEY_SPEC.CAPICOM_KEY_SPEC_KEYEXCHANGE; } }

        public bool IsMachineKeyset() { return machine; }
    }

    public class CertificateStatus
    {
        private readonly X509Certificate2 cert;

        internal CertificateStatus(X509Certificate2 cert)
        {
            this.cert = cert;
            CheckFlag = CAPICOM_CHECK_FLAG.CAPICOM_CHECK_TRUSTED_ROOT | CAPICOM_CHECK_FLAG.CAPICOM_CHECK_TIME_VALIDITY
                        | CAPICOM_CHECK_FLAG.CAPICOM_CHECK_SIGNATURE_VALIDITY;
        }

        public CAPICOM_CHECK_FLAG CheckFlag { get; set; }

        public bool Result { get { return BuildChain().ChainStatus.Length == 0; } }

        // The chain with the checks that CheckFlag names, as far as X509Chain lets them be turned off.
        internal X509Chain BuildChain()
        {
            X509Chain chain = new X509Chain();
            if ((CheckFlag & CAPICOM_CHECK_FLAG.CAPICOM_CHECK_ONLINE_REVOCATION_STATUS) != 0)
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            else if ((CheckFlag & CAPICOM_CHECK_FLAG.CAPICOM_CHECK_OFFLINE_REVOCATION_STATUS) != 0)
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
            else
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if ((CheckFlag & CAPICOM_CHECK_FLAG.CAPICOM_CHECK_TRUSTED_ROOT) == 0)
                chain.ChainPolicy.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
            if ((CheckFlag & CAPICOM_CHECK_FLAG.CAPICOM_CHECK_TIME_VALIDITY) == 0)
                chain.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreNotTimeValid;
            chain.Build(cert);
            return chain;
        }
    }

    public class Chain
    {
        private X509Chain chain;

        public bool Build(Certificate certificate)
        {
            chain = certificate.IsValid().BuildChain();
            return chain.ChainStatus.Length == 0;
        }

        public Certificates Certificates
        {
            get
            {
                List<Certificate> items = new List<Certificate>();
                foreach (X509ChainElement element in chain.ChainElements)
                    items.Add(new Certificate(element.Certificate, false));
                return new Certificates(items);
            }
        }

        // 0: the whole chain; i: its i-th certificate. X509ChainStatusFlags have CAPICOM's bit values.
        public int get_Status(int index)
        {
            X509ChainStatus[] statuses = index == 0 ? chain.ChainStatus : chain.ChainElements[index - 1].ChainElementStatus;
            int flags = 0;
            foreach (X509ChainStatus status in statuses)
                flags |= (int)status.Status;
            return flags;
        }
    }
}
