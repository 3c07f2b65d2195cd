using System;
using System.Security.Cryptography.X509Certificates;

namespace MachineSetup.Utils
{
    public static class CertificateUtils
    {
        /// <summary>
        /// Whether the store holds a certificate with the thumbprint (case and spaces ignored).
        /// </summary>
        public static bool CertificateExists(StoreName storeName, StoreLocation storeLocation, string thumbprint)
        {
            var wanted = thumbprint.Replace(" ", string.Empty);
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (var certificate in store.Certificates)
                    if (string.Equals(certificate.Thumbprint, wanted, StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            }
            finally
            {
                store.Close();
            }
        }

        public static void AddCertificate(StoreName storeName, StoreLocation storeLocation, byte[] certificate)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(new X509Certificate2(certificate));
            }
            finally
            {
                store.Close();
            }
        }
    }
}
