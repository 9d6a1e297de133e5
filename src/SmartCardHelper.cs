/*
 * Supplies an RSA-derived key whose private operation is delegated to a callback, together with
 * SignatureDescription classes that route SignedXml signing through it. SignedXml hashes
 * SignedInfo with the description's digest and passes the hash to RSAPKCS1SignatureFormatter,
 * which with this key ends in SmartCardSigningKey.SignHash. For ECDSA certificates, SignHash sends
 * the bare hash to the callback and normalizes a DER result to r||s. For RSA, it sends a PKCS#1
 * DigestInfo and returns the callback's bytes unchanged. Export, verification and LegalKeySizes go
 * to the certificate's RSA public key; private export, import, encryption and decryption throw.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SmartCardSignature
{
    /// <summary>
    /// Derives from RSA so that SignedXml and the RSA PKCS#1 formatter accept it. For an ECDSA
    /// certificate it still presents itself as RSA while producing ECDSA signatures through the
    /// callback.
    /// </summary>
    public class SmartCardSigningKey : RSA
    {
        private readonly Func<byte[], byte[]> _signCallback;
        private readonly X509Certificate2 _cert;
        /// <summary>
        /// Set once in the constructor from the public key OID; it decides which branch SignHash
        /// takes.
        /// </summary>
        private readonly bool _isEcdsa;
        /// <summary>
        /// Byte length of the curve's X coordinate, for example 32 on a 256-bit curve; r and s are
        /// each padded to this length. It stays 0 for RSA certificates.
        /// </summary>
        private readonly int _ecFieldSize;
        private int _keySize;

        public SmartCardSigningKey(Func<byte[], byte[]> signCallback, X509Certificate2 cert)
        {
            _signCallback = signCallback;
            _cert = cert;
            // The key algorithm OID is compared with one fixed value; any other OID is treated as
            // RSA.
            _isEcdsa = cert.PublicKey.Oid.Value == "1.2.840.10045.2.1";

            if (_isEcdsa)
            {
                using (ECDsa ecdsaPublic = cert.GetECDsaPublicKey())
                {
                    ECParameters ecParams = ecdsaPublic.ExportParameters(false);
                    _ecFieldSize = ecParams.Q.X.Length;
                    _keySize = ecdsaPublic.KeySize;
                }
            }
            else
            {
                using (var pub = cert.GetRSAPublicKey())
                    _keySize = pub?.KeySize ?? 2048;
            }
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            // The private key stays on the card, so only public parameters can be exported, and
            // those come from the certificate.
            if (includePrivateParameters)
                throw new CryptographicException("Private key smart card üzerinde, dışa aktarılamaz.");

            using (var pub = _cert.GetRSAPublicKey())
                return pub.ExportParameters(false);
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            throw new NotSupportedException();
        }

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (_isEcdsa)
            {
                SignLog($"[ECDSA-SIGN] hashAlgorithm={hashAlgorithm.Name}, hashLen={hash.Length}, hash={Convert.ToBase64String(hash)}");
                // For ECDSA the callback receives the bare hash; no DigestInfo is built.
                var rawSignature = _signCallback(hash);
                SignLog($"[ECDSA-SIGN] rawSigLen={rawSignature.Length}, rawSig={Convert.ToBase64String(rawSignature)}");

                // Card output that is exactly twice the field size is taken as r||s already;
                // anything else is treated as DER. On a 32-byte curve, a 64-byte result passes
                // through unchanged, while a 70 to 72 byte DER result is converted.
                int fixedLen = _ecFieldSize * 2;
                if (rawSignature.Length != fixedLen)
                {
                    rawSignature = DerEcdsaToP1363(rawSignature, _ecFieldSize);
                    SignLog($"[ECDSA-SIGN] converted DER->P1363, p1363Len={rawSignature.Length}, p1363={Convert.ToBase64String(rawSignature)}");
                }
                return rawSignature;
            }

            // For RSA the callback receives the DER DigestInfo, meaning the fixed algorithm prefix
            // followed by the hash, and its output is returned as the signature.
            var digestInfo = BuildPkcs1DigestInfo(hash, hashAlgorithm);
            SignLog($"[RSA-SIGN] hashAlgorithm={hashAlgorithm.Name}, digestInfoLen={digestInfo.Length}");
            var final = _signCallback(digestInfo);
            SignLog($"[RSA-SIGN] sigLen={final.Length}");
            return final;
        }

        /// <summary>
        /// Appends a timestamped line to sign_debug.log in the application's base directory.
        /// </summary>
        private static void SignLog(string message)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sign_debug.log");
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch { /* debug logging never breaks signing */ }
        }

        // Smart card'lar ECDSA imzayi DER olarak dondurur; .NET ise ham (raw) r||s formatini bekler
        private static byte[] DerEcdsaToP1363(byte[] der, int fieldSize)
        {
            // A DER SEQUENCE starts with tag 0x30. Input shorter than 8 bytes cannot hold two
            // INTEGERs and is rejected.
            if (der == null || der.Length < 8 || der[0] != 0x30)
                throw new CryptographicException("ECDSA imzasi DER formatinda degil; donusturulemedi.");

            int pos = 1;
            // Skips the SEQUENCE length. The short form is one byte; in the long form bit 7 is set
            // and the low 7 bits count the length bytes that follow, so 0x81 0x46 skips two bytes.
            if ((der[pos] & 0x80) == 0) pos += 1;
            else { int lenBytes = der[pos] & 0x7F; pos += 1 + lenBytes; }

            if (der[pos++] != 0x02) throw new CryptographicException("DER ECDSA: r INTEGER tag bulunamadi.");
            // Each INTEGER length is read as a single byte. DER prefixes r or s with 0x00 when its
            // top bit is set, so a length of fieldSize + 1 is expected.
            int rLen = der[pos++];
            byte[] r = new byte[rLen];
            Array.Copy(der, pos, r, 0, rLen);
            pos += rLen;

            if (der[pos++] != 0x02) throw new CryptographicException("DER ECDSA: s INTEGER tag bulunamadi.");
            int sLen = der[pos++];
            byte[] s = new byte[sLen];
            Array.Copy(der, pos, s, 0, sLen);

            // The output is r followed by s, each right-aligned in fieldSize bytes of a
            // zero-filled array.
            var p1363 = new byte[fieldSize * 2];
            CopyIntegerToFixed(r, p1363, 0, fieldSize);
            CopyIntegerToFixed(s, p1363, fieldSize, fieldSize);
            return p1363;
        }

        /// <summary>
        /// Right-aligns a big-endian INTEGER in a fieldSize slot. A value that is one byte too long
        /// with a zero first byte loses that byte; shorter values keep the zero padding on the
        /// left. With fieldSize 32, a 33-byte '00 ..' value copies 32 bytes at offset 0, and a
        /// 31-byte value lands at offset 1.
        /// </summary>
        private static void CopyIntegerToFixed(byte[] integer, byte[] dest, int destOffset, int fieldSize)
        {
            int srcStart = 0;
            int srcLen = integer.Length;
            if (srcLen > fieldSize && integer[0] == 0)
            {
                srcStart = 1;
                srcLen -= 1;
            }
            // A value still longer than the field after the zero strip cannot fit the slot, so it
            // throws.
            if (srcLen > fieldSize)
                throw new CryptographicException("ECDSA r/s, curve field size'i asiyor.");
            Array.Copy(integer, srcStart, dest, destOffset + (fieldSize - srcLen), srcLen);
        }

        /// <summary>
        /// Builds the DER DigestInfo: an outer SEQUENCE holding the fixed per-algorithm prefix and
        /// then an OCTET STRING with the hash. Single-byte lengths are enough here: for SHA-512 the
        /// inner length is 15 + 2 + 64 = 81 and the total is 83 bytes, and for SHA-256 it is 49 and
        /// 51.
        /// </summary>
        private static byte[] BuildPkcs1DigestInfo(byte[] hash, HashAlgorithmName hashAlgorithm)
        {
            byte[] oid;
            // Only SHA-256, SHA-384 and SHA-512 are accepted; any other hash throws.
            if (hashAlgorithm == HashAlgorithmName.SHA256)
                oid = new byte[] { 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00 };
            else if (hashAlgorithm == HashAlgorithmName.SHA384)
                oid = new byte[] { 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00 };
            else if (hashAlgorithm == HashAlgorithmName.SHA512)
                oid = new byte[] { 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00 };
            else
                throw new NotSupportedException("Desteklenmeyen hash algoritması: " + hashAlgorithm.Name);

            int innerLen = oid.Length + 2 + hash.Length;
            var digestInfo = new byte[2 + innerLen];
            digestInfo[0] = 0x30;
            digestInfo[1] = (byte)innerLen;
            Array.Copy(oid, 0, digestInfo, 2, oid.Length);
            digestInfo[2 + oid.Length] = 0x04;
            digestInfo[2 + oid.Length + 1] = (byte)hash.Length;
            Array.Copy(hash, 0, digestInfo, 2 + oid.Length + 2, hash.Length);
            return digestInfo;
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            // Verification uses the certificate's RSA public key, never the card.
            using (var pub = _cert.GetRSAPublicKey())
                return pub.VerifyHash(hash, signature, hashAlgorithm, padding);
        }

        /// <summary>
        /// Reports the size read from the certificate in the constructor; the setter changes only
        /// this reported value.
        /// </summary>
        public override int KeySize { get => _keySize; set => _keySize = value; }
        public override KeySizes[] LegalKeySizes
        {
            get { using (var pub = _cert.GetRSAPublicKey()) return pub.LegalKeySizes; }
        }

        public override byte[] DecryptValue(byte[] rgb) => throw new NotSupportedException("Decryption is not supported for smart card operations.");
        public override byte[] EncryptValue(byte[] rgb) => throw new NotSupportedException("Encryption is not supported for smart card operations.");
    }

    /// <summary>
    /// RSA SHA-256: signs as EcdsaSha256SignatureDescription does, which reaches
    /// SmartCardSigningKey.SignHash, and lets SignedXml verify with the certificate's RSA key.
    /// </summary>
    public class RsaSha256SignatureDescription : EcdsaSha256SignatureDescription
    {
        public RsaSha256SignatureDescription()
        {
            // KeyAlgorithm is switched to RSA so verification can take an RSA key, and
            // CreateDeformatter below supplies an RSA PKCS#1 verifier with SHA-256.
            KeyAlgorithm = typeof(RSA).AssemblyQualifiedName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            var deformatter = new RSAPKCS1SignatureDeformatter(key);
            deformatter.SetHashAlgorithm("SHA256");
            return deformatter;
        }
    }

    /// <summary>
    /// Despite the ECDSA key algorithm name, signing goes through RSAPKCS1SignatureFormatter; with
    /// a SmartCardSigningKey the formatter ends in SignHash, where the ECDSA branch runs.
    /// Verification through this description throws.
    /// </summary>
    public class EcdsaSha256SignatureDescription : SignatureDescription
    {
        public EcdsaSha256SignatureDescription()
        {
            KeyAlgorithm = "System.Security.Cryptography.ECDsa";
            DigestAlgorithm = "System.Security.Cryptography.SHA256";
            FormatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureFormatter";
            DeformatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureDeformatter";
        }

        /// <summary>
        /// SignedXml hashes the canonical SignedInfo with this digest before handing the hash to
        /// the formatter.
        /// </summary>
        public override HashAlgorithm CreateDigest() => SHA256.Create();

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            var formatter = new RSAPKCS1SignatureFormatter(key);
            formatter.SetHashAlgorithm("SHA256");
            return formatter;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            throw new NotSupportedException("ECDSA doğrulama bu arayüzden desteklenmiyor.");
        }
    }

    /// <summary>
    /// Same routing as the SHA-256 description, with SHA-384 as both digest and formatter hash, so
    /// SignHash receives a 48-byte hash.
    /// </summary>
    public class EcdsaSha384SignatureDescription : SignatureDescription
    {
        public EcdsaSha384SignatureDescription()
        {
            KeyAlgorithm = "System.Security.Cryptography.ECDsa";
            DigestAlgorithm = "System.Security.Cryptography.SHA384";
            FormatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureFormatter";
            DeformatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureDeformatter";
        }

        public override HashAlgorithm CreateDigest() => SHA384.Create();

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            var formatter = new RSAPKCS1SignatureFormatter(key);
            formatter.SetHashAlgorithm("SHA384");
            return formatter;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            throw new NotSupportedException("ECDSA doğrulama bu arayüzden desteklenmiyor.");
        }
    }
}
