using System.Security.Cryptography.X509Certificates;

namespace Torritix.Asimov.FrameworkCore.Security
{
    public sealed class CertificateStorage
    {
        /// <summary>
        /// The first certificate with the thumbprint in the personal store of the local machine,
        /// then of the current user; null when there is none.
        /// </summary>
        public X509Certificate2 FindByThumbprint(string thumbprint)
        {
            foreach (StoreLocation location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                using (var store = new X509Store(StoreName.My, location))
                {
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                    if (found.Count > 0)
                        return found[0];
                }
            }
            return null;
        }
    }
}
