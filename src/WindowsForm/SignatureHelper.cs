/*
 * Picks the XML signature settings from the certificate's public key. A key whose algorithm OID
 * differs from the elliptic-curve one gets RSA with SHA-256. An elliptic-curve key of 384 bits
 * gets ECDSA with SHA-384, and any other elliptic-curve size gets ECDSA with SHA-256.
 */
using System.Security.Cryptography.X509Certificates;

namespace SmartCardSignature.WindowsForm
{
    /// <summary>
    /// Chooses the XML signature and digest algorithms from the certificate's key.
    /// </summary>
    public static class SignatureHelper
    {
        public class SignatureConfig
        {
            public string SignatureMethodUri { get; set; }
            public string DigestMethodUri { get; set; }
            public string HashAlgorithmName { get; set; }
        }

        public static SignatureConfig GetSignatureConfigFromCertificate(X509Certificate2 cert)
        {
            // The OID is compared as a string, and every value other than this one falls to the
            // RSA settings.
            if (cert.PublicKey.Oid.Value != "1.2.840.10045.2.1")
                return new SignatureConfig
                {
                    SignatureMethodUri = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256",
                    DigestMethodUri = "http://www.w3.org/2001/04/xmlenc#sha256",
                    HashAlgorithmName = "SHA256"
                };

            // The key object is disposed as soon as its size has been read.
            using (var ecdsa = cert.GetECDsaPublicKey())
            {
                // A P-384 key reports 384 and gets the SHA-384 set; a P-256 key reports 256 and
                // falls through to the SHA-256 set below.
                if (ecdsa.KeySize == 384)
                    return new SignatureConfig
                    {
                        SignatureMethodUri = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384",
                        DigestMethodUri = "http://www.w3.org/2001/04/xmlenc#sha384",
                        HashAlgorithmName = "SHA384"
                    };
            }

            return new SignatureConfig
            {
                SignatureMethodUri = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256",
                DigestMethodUri = "http://www.w3.org/2001/04/xmlenc#sha256",
                HashAlgorithmName = "SHA256"
            };
        }
    }
}
