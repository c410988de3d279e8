/*
 * Holds whether the container signature is checked, and builds that setting from an encrypted,
 * Base64-encoded configuration string. Create decrypts the string with a certificate found by
 * thumbprint. It falls back to signature checking on when the input is empty, the certificate is
 * missing or any step throws.
 */
using Torritix.Asimov.FrameworkCore.Security;
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.Asimov.ServiceModel.Description
{
    [DataContract(Name = "DevelopmentMode")]
    [Serializable]
    public class DevelopmentMode
    {
        /// <summary>
        /// Determine if the library should check the signature of the container
        /// </summary>
        /// <remarks>
        /// It is considered unsafe to turn off signature checking in a production environment
        /// </remarks>
        [DataMember(Name = nameof(ShouldCheckSignature))]
        public bool ShouldCheckSignature { get; protected set; }

        public DevelopmentMode(bool shouldCheckSignature)
        {
            ShouldCheckSignature = shouldCheckSignature;
        }

        public DevelopmentMode(DevelopmentMode other)
        {
            ShouldCheckSignature = other.ShouldCheckSignature;
        }

        /// <summary>
        /// A null or empty input, bad Base64 or a failed decryption all end at the default below.
        /// The empty catch swallows every exception, so the method does not throw.
        /// </summary>
        public static DevelopmentMode Create(string developmentMode)
        {
            if (!string.IsNullOrEmpty(developmentMode))
            {
                try
                {
                    X509Certificate2 objCertifcate = new CertificateStorage().FindByThumbprint("e75a1c9d50725d6f17dab2f8673ef8df169025ef");
                    // Without the certificate the string cannot be decrypted, so control drops
                    // through to the default.
                    if(objCertifcate != null)
                    {
                        byte[] secureOldKey = Convert.FromBase64String(developmentMode);
                        SecuredConfiguration securedConfiguration = new SecuredConfiguration(objCertifcate);

                        return securedConfiguration.Decrypt<DevelopmentMode>(secureOldKey);
                    }
                }
                catch { }
            }

            // The fallback keeps signature checking turned on.
            return new DevelopmentMode(shouldCheckSignature: true);
        }
    }
}
