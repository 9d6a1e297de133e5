/*
 * Tests rules that need no card. They check how SmartCardManager classifies a certificate from its
 * key usage and extended key usage, and how ZipHelper refuses archives that do not hold exactly
 * one entry. They also check how SmartCardSigningKey turns a DER-encoded ECDSA signature from its
 * callback into the fixed-length form that verification expects.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SmartCardSignature.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds a fresh self-signed RSA 2048 certificate. A null usage leaves out the key-usage
        /// extension entirely, which drives the "Diğer" case; key usage is marked critical, while
        /// the extended key usage is not.
        /// </summary>
        private static X509Certificate2 MakeCertificate(X509KeyUsageFlags? usage, string eku = null)
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (usage.HasValue)
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(usage.Value, true));
                if (eku != null)
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, false));
                return request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1));
            }
        }

        /// <summary>
        /// Expected rules: certificate signing outranks digital signature, a server-authentication
        /// extended key usage turns a signing key into an authentication one, and only a plain
        /// digital-signature key is eligible.
        /// </summary>
        [Theory]
        [InlineData(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DigitalSignature, null, false, "CA / Sertifika İmzalama")]
        [InlineData(X509KeyUsageFlags.DigitalSignature, "1.3.6.1.5.5.7.3.1", false, "Kimlik Doğrulama")]
        [InlineData(X509KeyUsageFlags.DigitalSignature, null, true, "İmza")]
        [InlineData(X509KeyUsageFlags.KeyEncipherment, null, false, "Şifreleme")]
        [InlineData(null, null, false, "Diğer")]
        public void EligibilityAndPurposeFollowTheKeyUsage(X509KeyUsageFlags? usage, string eku, bool eligible, string purpose)
        {
            var certificate = MakeCertificate(usage, eku);
            Assert.Equal(eligible, SmartCardManager.IsSignatureEligible(certificate));
            Assert.Equal(purpose, SmartCardManager.PurposeLabel(certificate));
        }

        [Fact]
        public void UnzipRefusesAnEmptyArchiveAndOneWithTwoEntries()
        {
            // Each entry is created empty; the archive is disposed before ToArray so its directory
            // is written, and ToArray still works on the closed MemoryStream.
            byte[] Archive(params string[] names)
            {
                using (var stream = new MemoryStream())
                {
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                        foreach (var name in names)
                            archive.CreateEntry(name);
                    return stream.ToArray();
                }
            }

            // Assert.Throws<Exception> passes only when the thrown type is exactly Exception, not
            // a subclass of it.
            Assert.Equal("Zip içerisinde dosya yok.", Assert.Throws<Exception>(() => new ZipHelper().UnzipFile(Archive())).Message);
            Assert.Equal("Zip içerisinde birden fazla dosya bulunamaz.",
                Assert.Throws<Exception>(() => new ZipHelper().UnzipFile(Archive("a.xml", "b.xml"))).Message);
        }

        [Fact]
        public void EcdsaSignHashTurnsADerSignatureIntoRAndS()
        {
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP384))
            {
                var certificate = new CertificateRequest("CN=EC", key, HashAlgorithmName.SHA384)
                    .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1));
                // The callback plays the part of the card: it returns a DER SEQUENCE of r and s,
                // as a token would.
                var signingKey = new SmartCardSigningKey(h => key.SignHash(h, DSASignatureFormat.Rfc3279DerSequence), certificate);
                var hash = SHA384.HashData(new byte[] { 1, 2, 3 });

                var signature = signingKey.SignHash(hash, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);

                // On P-384, r and s are 48 bytes each, so the fixed form is 96 bytes, whereas DER
                // length varies; VerifyHash without a format argument expects that fixed form.
                Assert.Equal(96, signature.Length);
                Assert.True(certificate.GetECDsaPublicKey().VerifyHash(hash, signature));
            }
        }
    }
}
