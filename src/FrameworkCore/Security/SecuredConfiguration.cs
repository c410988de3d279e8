using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.Asimov.FrameworkCore.Security
{
    /// <summary>
    /// Reads configuration that was encrypted (PKCS#7 enveloped) to a certificate.
    /// </summary>
    public sealed class SecuredConfiguration
    {
        private readonly X509Certificate2 _Certificate;

        public SecuredConfiguration(X509Certificate2 certificate)
        {
            _Certificate = certificate;
        }

        /// <summary>
        /// Decrypts with the certificate's private key and reads T with DataContractSerializer.
        /// </summary>
        public T Decrypt<T>(byte[] data)
        {
            var envelope = new EnvelopedCms();
            envelope.Decode(data);
            envelope.Decrypt(new X509Certificate2Collection(_Certificate));
            using (var stream = new MemoryStream(envelope.ContentInfo.Content))
            {
                return (T) new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
