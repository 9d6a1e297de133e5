/*
 * Wraps one certificate from the card together with the PKCS#11 session and private-key handle
 * used to sign with it. The constructor stores these, takes the mechanism factory from the session
 * and sets Available from the expiry date. SerialNumber prefers the subject's serial-number
 * attribute, and FriendlyName builds a display label from it. Sign picks a PKCS#11 mechanism from
 * the public-key algorithm and from whether the input is already a hash, then signs through the
 * stored session and key handle.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SmartCardSignature
{
    public class Certificate
    {

        public readonly X509Certificate2 X509Certificate;
        public readonly ISession Session;

        public IObjectHandle PrivateKeyHandle { get; set; }

        /// <summary>
        /// The caller supplies this date; it is not read from the certificate's NotAfter here.
        /// </summary>
        private readonly DateTime ExpireDate;
        /// <summary>
        /// Sign builds every mechanism through this factory.
        /// </summary>
        private Pkcs11InteropFactories _factories;
        
        public Certificate(X509Certificate2 x509Certificate, ISession session, IObjectHandle privateKeyHandle, int index, DateTime expireDate)
        {
            X509Certificate = x509Certificate;
            Session = session;
            PrivateKeyHandle = privateKeyHandle;
            ExpireDate = expireDate;
            Index = index;
            _factories = session.Factories;
            // Runs only once, so Available reflects expiry at construction time unless it is set
            // again later.
            SetAvailability();
        }

        private void SetAvailability()
        {
            // True only when expiry is strictly after the current local time; an equal instant
            // makes CompareTo return 0, which counts as unavailable.
            Available = ExpireDate.CompareTo(DateTime.Now) > 0;
        }

        public string SerialNumber
        {
            get
            {
                var subject = X509Certificate.Subject;
                // Splits on every comma, so a subject like "SERIALNUMBER=123, CN=X" yields
                // "SERIALNUMBER=123" and "CN=X".
                var subjectAttrs = subject.Split(',').Select(s => s.Trim());

                // Sayısal alan ismiyle geliyor olabilir
                var serialAttr = subjectAttrs.FirstOrDefault(s =>
                    s.StartsWith("SERIALNUMBER=", StringComparison.OrdinalIgnoreCase) ||
                    s.StartsWith("OID.2.5.4.5=", StringComparison.OrdinalIgnoreCase));

                // Everything after the first '=' is returned, e.g. "OID.2.5.4.5=12345" gives
                // "12345"; without such an attribute, the certificate's hex serial number is used.
                if (serialAttr != null)
                    return serialAttr.Substring(serialAttr.IndexOf('=') + 1).Trim();

                // Yoksa fallback: X.509 seri numarası
                return X509Certificate.SerialNumber;
            }
        }

        public string FriendlyName
        {
            get
            {
                var sb = new System.Text.StringBuilder();

                // The presence of the extension alone decides the label; its contents are not
                // inspected.
                var isQualifiedCert = X509Certificate.Extensions.Cast<X509Extension>().Any(ext => ext.Oid.Value == "1.3.6.1.5.5.7.1.3"); 
                sb.Append(isQualifiedCert ? "Nitelikli Elektronik Sertifika - " : "Mali Mühür Sertifika - ");

                var cn = X509Certificate.GetNameInfo(X509NameType.SimpleName, false);
                sb.Append($"{cn} - ");

                sb.Append(SerialNumber);

                return sb.ToString();
            }
        }

        public long Index { get; set; }
        
        public string ExpireDateStr
        {
            get { return ExpireDate.ToString(); }
        }

        public bool Available { get; set; }

        /// <summary>
        /// isHash says whether data is already a digest. On the ECDSA path, raw input is hashed
        /// here with SHA-384 whatever the curve, and CKM_ECDSA signs the bytes as given. On the RSA
        /// path, CKM_RSA_PKCS pads but neither hashes nor adds a DigestInfo, while
        /// CKM_SHA256_RSA_PKCS hashes on the token.
        /// </summary>
        public byte[] Sign(byte[] data, bool isHash = false)
        {
            try
            {
                // Sertifikanın algoritmasını kontrol et
                var publicKeyAlgorithm = X509Certificate.PublicKey.Oid.Value;
                
                // Mekanizmayı sertifika algoritmasına göre seç
                IMechanism mechanism;
                
                // Any algorithm other than this EC key OID falls to the else branch, not only RSA.
                if (publicKeyAlgorithm == "1.2.840.10045.2.1") // ECDSA
                {
                    // ECDSA için CKM_ECDSA kullan
                    mechanism = _factories.MechanismFactory.Create(CKM.CKM_ECDSA);
                    
                    if (isHash)
                    {
                        // Hash zaten hesaplanmış, direkt imzala
                        Debug.WriteLine($"Signing hash with ECDSA");
                        return Session.Sign(mechanism, PrivateKeyHandle, data);
                    }
                    else
                    {
                        // Hash hesaplanmamış, önce hash hesapla
                        using (var sha384 = SHA384.Create())
                        {
                            byte[] hashToSign = sha384.ComputeHash(data);
                            Debug.WriteLine($"Signing raw data with ECDSA (hashing first)");
                            return Session.Sign(mechanism, PrivateKeyHandle, hashToSign);
                        }
                    }
                }
                else // RSA
                {
                    if (isHash)
                    {
                        mechanism = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                        Debug.WriteLine($"Signing hash with RSA-PKCS");
                        return Session.Sign(mechanism, PrivateKeyHandle, data);
                    }
                    else
                    {
                        mechanism = _factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
                        Debug.WriteLine($"Signing raw data with RSA-SHA256");
                        return Session.Sign(mechanism, PrivateKeyHandle, data);
                    }
                }
            }
            catch (Pkcs11Exception ex)
            {
                Debug.WriteLine($"PKCS11 Signing error: RV={ex.RV}, Message={ex.Message}");
                // The Pkcs11Exception survives only as InnerException, so a catch for
                // Pkcs11Exception further up will not match it.
                throw new Exception($"PKCS11 imzalama hatası: {ex.RV} - {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Signing error: {ex.GetType().Name} - {ex.Message}");
                throw;
            }
        }

    }

}
