/*
 * Finds a PKCS#11 library for a smart card, loads it, and reads the X.509 certificates from every
 * slot with a token present, pairing each with a private-key handle when one is found. SetCardType
 * picks one DLL path, or leaves it null so that GetCertificates probes every known path that
 * exists. The Certificates getter runs GetCertificates on first read. Login selects a certificate
 * by index, switches to a signing-eligible one if needed, logs in on that certificate's session
 * and retries the key lookup; SignFile then signs with that selection. The static key-usage
 * helpers rank certificates for signing and label them for display, and Reset releases sessions,
 * the library, the cached certificates and the singleton.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace SmartCardSignature
{
    /// <summary>
    /// Holds one loaded PKCS#11 library, the sessions opened through it and the certificates read
    /// from them; the Instance property hands out one shared object until Reset clears it.
    /// </summary>
    public class SmartCardManager
    {
        // File-based log written next to the executable.
        static string LogFilePath = System.IO.Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "smartcard_debug.log");

        /// <summary>
        /// Vendor PKCS#11 DLL paths for each known 2DS CardType.
        /// Paths are tried in order; the first file that exists is used.
        /// UNKNOWN has no paths; auto-detect from the known list is used for it.
        /// </summary>
        static readonly Dictionary<string, string[]> KnownCardTypeLibraries =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "AKIS",         BuildPaths(new[] { @"C:\Windows\System32", @"C:\Windows\SysWOW64", @"C:\Program Files\AKIS\bin", @"C:\Program Files (x86)\AKIS\bin" },    "akisp11") },
            { "AKIS_KK",      BuildPaths(new[] { @"C:\Windows\System32", @"C:\Program Files\AKIS\bin" },                                                                "tckkp11") },
            { "ALADDIN",      BuildPaths(new[] { @"C:\Windows\System32", @"C:\Windows\SysWOW64", @"C:\Program Files\SafeNet\Authentication\SAC\x64", @"C:\Program Files\SafeNet\Authentication\SAC\x32", @"C:\Program Files (x86)\SafeNet\Authentication\SAC\x32", @"C:\Program Files (x86)\SafeNet\Authentication\SAC\x64" }, "eTPKCS11") },
            { "KOBIL",        BuildPaths(new[] { @"C:\Windows\System32", @"C:\Windows\SysWOW64", @"C:\Program Files\KOBIL\midentity client", @"C:\Program Files (x86)\KOBIL\midentity client" }, "kpkcs11hash") },
            { "SAFESIGN",     BuildPaths(new[] { @"C:\Windows\System32", @"C:\Windows\SysWOW64", @"C:\Program Files\A-Trust\acos", @"C:\Program Files\A.E.T. Europe B.V.\SafeSign\Win64", @"C:\Program Files (x86)\A.E.T. Europe B.V.\SafeSign\Win32" }, "aetpkss1") },
            { "ATIKKG",       BuildPaths(new[] { @"C:\Windows\System32", @"C:\Program Files\AKIS\bin" },                                                                "atikKg_jni") },
            { "ATIKHSM",      BuildPaths(new[] { @"C:\Windows\System32", @"C:\Program Files\AKIS\bin", @"C:\Program Files (x86)\AKIS\bin" },                             Environment.Is64BitProcess ? "uhsmpkcs11x64" : "uhsmpkcs11") },
            { "CARDOS",       BuildPaths(new[] { @"C:\Windows\System32", @"C:\Program Files\Atos\CardOS API", @"C:\Program Files (x86)\Atos\CardOS API" },               "cmp11") },
            { "ACS",          BuildPaths(new[] { @"C:\Windows\System32", @"C:\Program Files\Advanced Card Systems Ltd" },                                               "acospkcs11") },
            { "AEPKEYPER",    BuildPaths(new[] { @"C:\Windows\System32", @"C:\Program Files\AEP" },                                                                     "bp201w32HSM") },
            { "DATAKEY",      BuildPaths(new[] { @"C:\Windows\System32" },                                                                                               "dkck201") },
            { "GEMPLUS",      BuildPaths(new[] { @"C:\Windows\System32", @"C:\Windows\SysWOW64" },                                                                     "gclib") },
            { "GEMALTO",      BuildPaths(new[] { @"C:\Windows\System32", @"C:\Windows\SysWOW64", @"C:\Program Files\Gemalto\IDGo 800 PKCS#11", @"C:\Program Files (x86)\Gemalto\IDGo 800 PKCS#11" }, Environment.Is64BitProcess ? "idprimepkcs1164" : "idprimepkcs11") },
            { "KEYCORP",      BuildPaths(new[] { @"C:\Windows\System32" },                                                                                               "spmp1132") },
            { "NETID",        BuildPaths(new[] { @"C:\Windows\System32", @"C:\Windows\SysWOW64", @"C:\Program Files\Net iD" },                                          "iidp11") },
            { "Net-ID",       BuildPaths(new[] { @"C:\Windows\System32", @"C:\Windows\SysWOW64", @"C:\Program Files\Net iD" },                                          "iidp11") },
            { "NCIPHER",      BuildPaths(new[] { @"C:\Program Files\nCipher\nfast\bin" },                                                                               Environment.Is64BitProcess ? "cknfast-64" : "cknfast") },
            { "SAFENET",      BuildPaths(new[] { @"C:\Windows\System32", @"C:\Program Files\SafeNet\LunaClient" },                                                     "cryptoki") },
            { "SEFIROT",      BuildPaths(new[] { @"C:\Windows\System32" },                                                                                               "pkcs11sfr") },
            { "TKART",        BuildPaths(new[] { @"C:\Windows\System32", @"C:\Windows\SysWOW64" },                                                                     "siecap11") },
            { "UTIMACO",      BuildPaths(new[] { @"C:\Windows\System32" },                                                                                               "cs2_pkcs11") },
            { "UTIMACO_R2",   BuildPaths(new[] { @"C:\Windows\System32" },                                                                                               "cs_pkcs11_R2") },
            { "DIRAKHSM",     BuildPaths(new[] { @"C:\Windows\System32" },                                                                                               Environment.Is64BitProcess ? "dirakp11-64" : "dirakp11-32") },
            { "DiRAK_HSM",    BuildPaths(new[] { @"C:\Windows\System32" },                                                                                               Environment.Is64BitProcess ? "dirakp11-64" : "dirakp11-32") },
            { "OPENDNSSOFTHSM", BuildPaths(new[] { @"C:\Program Files\SoftHSM2\lib", @"C:\Program Files (x86)\SoftHSM2\lib" },                                           Environment.Is64BitProcess ? "softhsm2-x64" : "softhsm2") },
            { "PROCENNEHSM",  BuildPaths(new[] { @"C:\Program Files\Procenne" },                                                                                         "procryptoki") },
            { "UNKNOWN",      new string[0] },
            { "EGUVEN",       BuildPaths(new[] { @"C:\Windows\System32" },                                                                                               "eps2003csp11") },
            { "OPENSC",       BuildPaths(new[] { @"C:\Windows\System32", @"C:\Program Files\OpenSC Project\OpenSC\pkcs11" },                                            "opensc-pkcs11") },
        };

        /// <summary>All distinct vendor DLL paths — used as auto-detect fallback when CardType is unknown.</summary>
        static readonly string[] KnownPkcs11Libraries =
            KnownCardTypeLibraries.Values.SelectMany(v => v).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// Appends a timestamped line to the log file in the application base directory and echoes
        /// it to the console with a prefix. Every failure is swallowed, so logging cannot throw
        /// into card operations. Both writes share one try, so a failed file append also skips the
        /// console line.
        /// </summary>
        static void Log(string message)
        {
            try
            {
                System.IO.File.AppendAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
                Console.WriteLine($"[SmartCard] {message}");
            }
            catch { }
        }

        /// <summary>Builds directory+filename pairs from known install directories.</summary>
        static string[] BuildPaths(string[] dirs, string libName)
        {
            // Adds the extension once and joins it to each directory in order, so the result keeps
            // the directory order that SetCardType probes; for example, dirs {A, B} with libName
            // "x" give {A\x.dll, B\x.dll}.
            var file = libName + ".dll";
            var result = new string[dirs.Length];
            for (var i = 0; i < dirs.Length; i++)
                result[i] = System.IO.Path.Combine(dirs[i], file);
            return result;
        }

        /// <summary>
        /// Index last passed to SelectCertificate; it is written before the lookup, so it can hold
        /// an index that then failed.
        /// </summary>
        public int CertificateId { get; set; }
        /// <summary>
        /// Set only by SelectCertificate; Login and SignFile read it, so one of those selections
        /// must have run first.
        /// </summary>
        public Certificate selectedCertificate;
        /// <summary>
        /// Null means not loaded yet or cleared by Reset; GetCertificates creates it only when the
        /// first certificate parses, so it can stay null after a load that found nothing.
        /// </summary>
        private ObservableCollection<Certificate> certificates;
        public ObservableCollection<Certificate> Certificates
        {
            get
            {
                // Null triggers a full load; because a fruitless load leaves the field null, the
                // getter can return null and every later read repeats the probe.
                if (certificates == null)
                    GetCertificates();

                return certificates;
            }
            private set => certificates = value;
        }

        /// <summary>
        /// Chosen by SetCardType; null tells GetCertificates to try every known path that exists on
        /// disk.
        /// </summary>
        private string pkcs11LibraryPath;
        /// <summary>
        /// The library currently loaded; GetCertificates disposes the previous one before loading
        /// another, and Reset disposes it and sets it to null.
        /// </summary>
        private IPkcs11Library pkcs11Library;
        /// <summary>
        /// Every session opened by GetCertificates, tracked so Reset can log out of and close each
        /// one; each Certificate is built with one of these same sessions.
        /// </summary>
        private List<ISession> openSessions = new List<ISession>();

        private static SmartCardManager instance = null;
        public static SmartCardManager Instance
        {
            get
            {
                // Created on first read with no locking; after Reset sets the field to null, the
                // next read builds a fresh manager with no card type set, so probing starts over.
                if (instance == null)
                    instance = new SmartCardManager();

                return instance;
            }
        }

        /// <summary>
        /// Sets the PKCS#11 library path from the RFC2DS cardtype using a comprehensive lookup table.
        /// If cardtype is empty, null, or not found in the known list, falls back to auto-detection
        /// across all known vendor DLL paths in GetCertificates().
        /// </summary>
        public void SetCardType(string cardtype)
        {
            // Resolves the path in three tiers: a known card-type key, matched case-insensitively,
            // picks its first existing candidate; otherwise the argument itself is used if it
            // names an existing file; otherwise the path is cleared. Every failing tier leaves
            // null so GetCertificates falls back to probing. Nothing is reloaded here, so a new
            // choice only takes effect on the next GetCertificates call.
            Log($"SetCardType called with: {cardtype}");

            // Null or empty clears any earlier choice instead of keeping it.
            if (string.IsNullOrEmpty(cardtype))
            {
                pkcs11LibraryPath = null;
                Log("Cardtype boş; auto-detect listesi denenecek.");
                return;
            }

            // The dictionary ignores case, so "opensc" and "OPENSC" both match; the UNKNOWN entry
            // has no candidates and falls straight through the loop to the null branch.
            if (KnownCardTypeLibraries.TryGetValue(cardtype, out var candidates))
            {
                // Candidates are tested in table order and the first existing file wins, so an
                // earlier directory shadows a later one that holds the same DLL name.
                foreach (var path in candidates)
                {
                    if (System.IO.File.Exists(path))
                    {
                        pkcs11LibraryPath = path;
                        Log($"PKCS#11 kütüphanesi bulundu ({cardtype}): {path}");
                        return;
                    }
                }
                // A known type whose files are all missing clears the path rather than keeping a
                // stale one from an earlier call.
                pkcs11LibraryPath = null;
                Log($"Cardtype '{cardtype}' için tanımlı yollarda DLL bulunamadı; auto-detect denenecek.");
                return;
            }

            // Not a recognized cardtype keyword — treat as a literal DLL path if the file exists
            if (System.IO.File.Exists(cardtype))
            {
                // Any existing file is accepted; whether it is a loadable PKCS#11 module only
                // shows when GetCertificates tries to load it.
                pkcs11LibraryPath = cardtype;
                Log($"Cardtype tam DLL yolu olarak alındı: {cardtype}");
            }
            else
            {
                pkcs11LibraryPath = null;
                Log($"Cardtype tanınmadı: '{cardtype}'; auto-detect listesi denenecek.");
            }
        }

        public void GetCertificates()
        {
            // Loads each candidate library in turn and stops at the first one that yields at least
            // one certificate. Failures at library, slot and certificate level are caught and
            // logged, so the caller learns the outcome only from the certificates collection.
            Log("=== GetCertificates started ===");
            // Running index given to each Certificate. It is pre-incremented on add, so the first
            // certificate gets 0 and indices match positions in a collection that starts empty.
            int certificateCount = -1;

            // Determine which libraries to try
            var librariesToTry = pkcs11LibraryPath != null
                ? new[] { pkcs11LibraryPath }
                : KnownPkcs11Libraries.Where(System.IO.File.Exists).ToArray();

            Log($"Libraries to try: {librariesToTry.Length}");

            // With nothing to try, the method returns with certificates untouched, which the
            // getter can then return as null.
            if (librariesToTry.Length == 0)
            {
                Log("ERROR: No PKCS#11 libraries found!");
                return;
            }

            foreach (var lib in librariesToTry)
                Log($"  - {lib}");

            // Keeps only the most recent library failure, for the final log line.
            Exception lastException = null;

            // The loop variable shadows the field of the same name, so the field keeps whatever
            // SetCardType stored and the library that worked is not written back to it.
            foreach (var pkcs11LibraryPath in librariesToTry)
            {
                try
                {
                    Log($"\nTrying to load PKCS#11 library: {pkcs11LibraryPath}");
                    // A library loaded before without certificates is released, with its sessions.
                    pkcs11Library?.Dispose();
                    // The list is emptied without calling Logout or CloseSession on its sessions,
                    // unlike Reset.
                    openSessions.Clear();
                    // The same factories object builds the attribute templates below and is passed
                    // on to FindPrivateKeyForCertificate.
                    var factories = new Pkcs11InteropFactories();

                    // Try MultiThreaded first, then fall back to SingleThreaded.
                    try
                    {
                        pkcs11Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.MultiThreaded);
                        Log("Successfully loaded in MultiThreaded mode");
                    }
                    catch (Exception ex1)
                    {
                        Log($"MultiThreaded load failed: {ex1.Message}. Trying SingleThreaded...");
                        try
                        {
                            pkcs11Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.SingleThreaded);
                            Log("Successfully loaded in SingleThreaded mode");
                        }
                        catch (Exception ex2)
                        {
                            Log($"SingleThreaded load failed: {ex2.GetType().Name}: {ex2.Message}");
                            if (ex2.InnerException != null)
                                Log($"  Inner: {ex2.InnerException.GetType().Name} - {ex2.InnerException.Message}");
                            // Rethrows the single-threaded failure to the per-library catch, which
                            // records it as lastException and moves on to the next candidate.
                            throw;
                        }
                    }

                    // Only slots reporting a token are scanned; zero slots leaves certificates
                    // unchanged and the loop goes on to the next library.
                    var slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent);
                    Log($"Found {slots.Count} slot(s) with token present");

                    foreach (var slot in slots)
                    {
                        // A failure on one slot is logged and the remaining slots are still
                        // scanned.
                        try
                        {
                            Log("Opening session on slot...");
                            // Read-only is enough for object searches; Login later authenticates
                            // on this same session through the Certificate that holds it.
                            var session = slot.OpenSession(SessionType.ReadOnly);
                            // Recorded before any search so Reset can close it even if the slot
                            // fails later or yields no certificate.
                            openSessions.Add(session);
                            Log("Session opened successfully");

                            var privateKeyAttributes = new List<IObjectAttribute>()
                            {
                                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
                            };

                            // Counts private keys for the log only; the handles are not used.
                            var allPrivateKeys = session.FindAllObjects(privateKeyAttributes);
                            Log($"DEBUG: Total private keys on card: {allPrivateKeys.Count}");

                            // FindAllObjects returns only objects whose attributes equal every
                            // entry in this template, here certificate objects of the X.509 type.
                            var attributes = new List<IObjectAttribute>()
                            {
                                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                                factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                            };

                            var filteredSlotCertificateObjects = session.FindAllObjects(attributes);
                            Log($"Found {filteredSlotCertificateObjects.Count} certificate objects on token");

                            foreach (var certificateHandle in filteredSlotCertificateObjects)
                            {
                                try
                                {
                                    // Reads the certificate's DER bytes; a failure to read or
                                    // parse them skips only this certificate.
                                    var valueAttributes = session.GetAttributeValue(certificateHandle, new List<CKA>() { CKA.CKA_VALUE });
                                    var certificateValue = valueAttributes[0].GetValueAsByteArray();

                                    X509Certificate2 cert = new X509Certificate2(certificateValue);
                                    Log($"Found certificate: {cert.Subject}");

                                    // Look for a private key matching this certificate
                                    var pk = FindPrivateKeyForCertificate(session, factories, cert);

                                    // Created lazily at the first parsed certificate, so it stays
                                    // null when no certificate parses.
                                    if (certificates == null)
                                        certificates = new ObservableCollection<Certificate>();

                                    // A certificate without a key is still added; Login searches
                                    // again after authenticating and fills the handle if it is
                                    // found then.
                                    if (pk == null)
                                        Log($"  -> WARNING: Added without private key (TEST MODE)");
                                    else
                                        Log($"  -> Added to certificates list (index {certificateCount + 1})");

                                    // Passes the session, the key handle (possibly null), the
                                    // running index and the expiry date; in a collection that
                                    // starts empty, three certificates get indices 0, 1 and 2,
                                    // matching their positions.
                                    certificates.Add(new Certificate(cert, session, pk, ++certificateCount, cert.NotAfter));
                                }
                                catch (Exception cex)
                                {
                                    Log($"Error processing certificate: {cex.GetType().Name}: {cex.Message}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"Error with slot: {ex.Message}");
                        }
                    }

                    // If we found certificates, we're done
                    if (certificates != null && certificates.Count > 0)
                    {
                        Log($"Total certificates found: {certificates.Count}");
                        // Breaking here keeps this library loaded and its sessions open for the
                        // certificates, and the remaining candidates are never loaded.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // The failure is recorded and the loop continues with the next library.
                    lastException = ex;
                    Log($"Failed to use {pkcs11LibraryPath}: {ex.Message}");
                }
            }

            // Logged only when nothing was found and at least one library threw; a run where
            // libraries loaded but held no certificates ends without this line.
            if ((certificates == null || certificates.Count == 0) && lastException != null)
            {
                Log($"FINAL ERROR: No certificates found. Last exception: {lastException.Message}");
            }

            Log("=== GetCertificates ended ===\n");
        }

        // Certificates without a KeyUsage extension are accepted.
        private bool HasDigitalSignatureUsage(X509Certificate2 cert)
        {
            // Scans the extensions in order and decides on the first KeyUsage extension: true if
            // it carries digitalSignature or nonRepudiation, false otherwise; only a certificate
            // with no such extension reaches the final true.
            var e = cert.Extensions.GetEnumerator();
            while (e.MoveNext())
            {
                var ext = e.Current;
                if (ext is X509KeyUsageExtension kue)
                {
                    return (kue.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0 ||
                           (kue.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0;
                }
            }
            return true;
        }

        /// <summary>Returns KeyUsage extension flags; None if extension absent.</summary>
        public static X509KeyUsageFlags KeyUsageFlags(X509Certificate2 cert)
        {
            // The first KeyUsage extension decides; a missing extension and an extension with no
            // bits both give None, so IsSignatureEligible checks presence separately.
            var e = cert.Extensions.GetEnumerator();
            while (e.MoveNext())
            {
                var ext = e.Current;
                if (ext is X509KeyUsageExtension kue)
                    return kue.KeyUsages;
            }
            return X509KeyUsageFlags.None;
        }

        /// <summary>True if the certificate has a KeyUsage extension.</summary>
        public static bool HasKeyUsageExtension(X509Certificate2 cert)
        {
            var e = cert.Extensions.GetEnumerator();
            while (e.MoveNext())
            {
                var ext = e.Current;
                if (ext is X509KeyUsageExtension)
                    return true;
            }
            return false;
        }

        /// <summary>True if the certificate has the nonRepudiation key usage bit.</summary>
        public static bool HasNonRepudiation(X509Certificate2 cert)
        {
            // Because the flags come from KeyUsageFlags, a certificate without the extension
            // returns false.
            return (KeyUsageFlags(cert) & X509KeyUsageFlags.NonRepudiation) != 0;
        }

        /// <summary>True if qcStatements extension (OID 1.3.6.1.5.5.7.1.3, RFC 3739) is present.</summary>
        public static bool IsQualified(X509Certificate2 cert)
        {
            // Matches any extension by its OID string alone; the extension's contents are not
            // read.
            var e = cert.Extensions.GetEnumerator();
            while (e.MoveNext())
            {
                var ex = e.Current;
                if (ex.Oid != null && ex.Oid.Value == "1.3.6.1.5.5.7.1.3")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True if the certificate's EnhancedKeyUsage extension contains id-kp-clientAuth
        /// (1.3.6.1.5.5.7.3.2) or id-kp-serverAuth (1.3.6.1.5.5.7.3.1). Used by IsSignatureEligible
        /// to exclude TLS certificates that churlishly declare digitalSignature alone.
        /// </summary>
        public static bool HasTlsAuthEku(X509Certificate2 cert)
        {
            // Checks every EnhancedKeyUsage extension and returns on the first client- or
            // server-auth OID; a certificate without the extension returns false.
            var e = cert.Extensions.GetEnumerator();
            while (e.MoveNext())
            {
                var ex = e.Current;
                if (ex is X509EnhancedKeyUsageExtension eku)
                {
                    var oids = eku.EnhancedKeyUsages.GetEnumerator();
                    while (oids.MoveNext())
                    {
                        var oid = oids.Current;
                        if (oid.Value == "1.3.6.1.5.5.7.3.2" || oid.Value == "1.3.6.1.5.5.7.3.1")
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True if the certificate is suitable for document signing.
        /// Rejects: no KeyUsage, CA signing, TLS-only, key-agreement-only.
        /// Accepts: nonRepudiation (contentCommitment) present; or digitalSignature alone.
        /// </summary>
        public static bool IsSignatureEligible(X509Certificate2 cert)
        {
            // A missing KeyUsage extension rejects here, whereas HasDigitalSignatureUsage accepts
            // the same certificate.
            if (!HasKeyUsageExtension(cert))
                return false;
            // The checks run in order and the first match decides, so CA bits outrank
            // nonRepudiation, and nonRepudiation outranks the TLS and encipherment tests. Worked
            // cases: keyCertSign with nonRepudiation rejects; nonRepudiation with a clientAuth EKU
            // accepts; digitalSignature alone with a clientAuth EKU rejects; digitalSignature with
            // keyEncipherment rejects; keyAgreement alone rejects because hasSig is false.
            var usage = KeyUsageFlags(cert);
            // Reject CA certs
            if ((usage & X509KeyUsageFlags.KeyCertSign) != 0 ||
                (usage & X509KeyUsageFlags.CrlSign) != 0)
                return false;
            // Accept contentCommitment (nonRepudiation)
            if ((usage & X509KeyUsageFlags.NonRepudiation) != 0)
                return true;
            // Accept digitalSignature alone, but reject TLS-only certs (which may
            // declare digitalSignature as a side-effect of serverAuth/clientAuth EKU)
            bool hasSig = (usage & X509KeyUsageFlags.DigitalSignature) != 0;
            // Rejects digitalSignature certificates that also allow key or data encipherment.
            bool hasEnc = ((usage & X509KeyUsageFlags.KeyEncipherment) != 0) ||
                          ((usage & X509KeyUsageFlags.DataEncipherment) != 0);
            if (hasSig && HasTlsAuthEku(cert))
                return false;
            return hasSig && !hasEnc;
        }

        /// <summary>Returns KeyUsage flag names for display.</summary>
        public static string[] KeyUsageNames(X509Certificate2 cert)
        {
            // The two arrays are parallel, names[i] labelling flags[i], so they must keep the same
            // length and order. Output follows this array order: digitalSignature plus
            // keyEncipherment yields {digitalSignature, keyEncipherment}, and a certificate
            // without the extension yields an empty array.
            var names = new[] { "digitalSignature", "nonRepudiation", "keyEncipherment", "dataEncipherment", "keyAgreement", "keyCertSign", "cRLSign", "encipherOnly", "decipherOnly" };
            var flags = new[] { X509KeyUsageFlags.DigitalSignature, X509KeyUsageFlags.NonRepudiation, X509KeyUsageFlags.KeyEncipherment, X509KeyUsageFlags.DataEncipherment, X509KeyUsageFlags.KeyAgreement, X509KeyUsageFlags.KeyCertSign, X509KeyUsageFlags.CrlSign, X509KeyUsageFlags.EncipherOnly, X509KeyUsageFlags.DecipherOnly };
            var usage = KeyUsageFlags(cert);
            var result = new List<string>();
            for (int i = 0; i < names.Length; i++)
                if ((usage & flags[i]) != 0)
                    result.Add(names[i]);
            return result.ToArray();
        }

        /// <summary>Returns a short label for UI display.</summary>
        public static string PurposeLabel(X509Certificate2 cert)
        {
            // Uses the same precedence as IsSignatureEligible: CA bits first, then nonRepudiation,
            // split by qcStatements, then digitalSignature with a TLS EKU, then digitalSignature
            // without encipherment. A missing KeyUsage is not rejected here; its flags read as
            // None and it falls through to "Diğer".
            var usage = KeyUsageFlags(cert);
            if ((usage & X509KeyUsageFlags.KeyCertSign) != 0 ||
                (usage & X509KeyUsageFlags.CrlSign) != 0)
                return "CA / Sertifika İmzalama";
            if (HasNonRepudiation(cert))
                return IsQualified(cert) ? "Nitelikli İmza" : "İmza";
            bool hasDS = (usage & X509KeyUsageFlags.DigitalSignature) != 0;
            // churlish TLS certs that got digitalSignature should show as auth, not signature
            if (hasDS && HasTlsAuthEku(cert))
                return "Kimlik Doğrulama";
            bool hasEnc = ((usage & X509KeyUsageFlags.KeyEncipherment) != 0) ||
                          ((usage & X509KeyUsageFlags.DataEncipherment) != 0);
            if (hasDS && !hasEnc)
                return "İmza";
            // Reached with encipherment bits set whether or not digitalSignature is also present,
            // so digitalSignature plus keyEncipherment gets the encryption label.
            if (hasEnc)
                return "Şifreleme";
            return "Diğer";
        }

        /// <summary>
        /// Returns the index of the certificate best suited for document signing, or -1.
        /// Prefers QC, then nonRepudiation; ties go to the most recent NotBefore.
        /// </summary>
        public int PickSignatureCertificateIndex()
        {
            // Scores each eligible certificate, adding 2 for qcStatements and 1 for
            // nonRepudiation, and keeps the highest. A tie goes to the later NotBefore; with equal
            // NotBefore the earlier index stays, since the comparison is strict. Example: a
            // qualified nonRepudiation certificate scores 3 and beats a plain nonRepudiation one
            // at 1, whatever their dates.
            int bestIdx = -1;
            int bestScore = int.MinValue;
            DateTime bestNotBefore = DateTime.MinValue;

            // Reads the field, not the getter, so certificates must already be loaded; nothing
            // triggers a load here.
            for (int i = 0; i < certificates.Count; i++)
            {
                var cert = certificates[i].X509Certificate;
                if (!IsSignatureEligible(cert)) continue;
                int score = 0;
                if (IsQualified(cert)) score += 2;
                if (HasNonRepudiation(cert)) score += 1;
                var nb = cert.NotBefore;
                // bestIdx < 0 lets the first eligible certificate win outright, whatever the
                // starting score.
                if (bestIdx < 0 || (score > bestScore || (score == bestScore && nb > bestNotBefore)))
                {
                    bestIdx = i;
                    bestScore = score;
                    bestNotBefore = nb;
                }
            }
            return bestIdx;
        }

        /// <summary>
        /// Finds a private-key handle in three steps: it locates the certificate object by its
        /// exact DER bytes and looks for a private key with the same CKA_ID; failing that, it takes
        /// the first private key of the matching key type; if anything in those steps throws, it
        /// repeats the key-type search. It returns null when nothing is found. A key-type match is
        /// not checked against the certificate's public key, so with several keys of one type the
        /// first one found is returned.
        /// </summary>
        private IObjectHandle FindPrivateKeyForCertificate(ISession session, Pkcs11InteropFactories factories, X509Certificate2 cert)
        {
            Log($"  Looking for private key for: {cert.Subject}");

            // First, find the certificate object by its value
            var certificateAttributes = new List<IObjectAttribute>()
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, cert.RawData)
            };

            // Matching the full value separates certificates that share a label or subject; with
            // identical duplicates only the first object's ID is followed.
            var matchingObjects = session.FindAllObjects(certificateAttributes);
            Log($"    Found {matchingObjects.Count} matching certificate objects");

            // No matching object means there is no CKA_ID to follow, and the key-type searches are
            // skipped too.
            if (matchingObjects.Count == 0)
                return null;

            // Now get the certificate's ID and try to find matching private key by ID
            try
            {
            var cattrs = session.GetAttributeValue(matchingObjects[0], new List<CKA>() { CKA.CKA_ID });
            // A missing or empty ID skips the ID match and falls through to the key-type search.
            var firstId = cattrs[0].GetValueAsByteArray();
            Log($"    Certificate ID length: {firstId?.Length ?? 0} bytes");

            if (firstId != null && firstId.Length > 0)
            {
                var keyAttrsMatchById = new List<IObjectAttribute>()
                {
                    factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    factories.ObjectAttributeFactory.Create(CKA.CKA_ID, firstId)
                };

                // Under PKCS#11, objects marked private are visible only in a logged-in session,
                // so this search can come back empty before login; Login repeats it after
                // authenticating.
                var matchedKeys = session.FindAllObjects(keyAttrsMatchById);
                Log($"    Found {matchedKeys.Count} private keys with matching ID (Plan A)");

                if (matchedKeys.Count > 0)
                    return matchedKeys[0];
            }

            // Plan B: filter by key type (EC vs RSA) if ID matching failed
            Log("    Plan A failed, trying Plan B (filter by key type)...");

            // A public key whose algorithm OID equals this value is searched as CKK_EC; every
            // other algorithm is searched as CKK_RSA.
            var keyType = cert.PublicKey.Oid.Value == "1.2.840.10045.2.1" ? CKK.CKK_EC : CKK.CKK_RSA;
            var allPrivateKeysAttrs = new List<IObjectAttribute>()
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, keyType)
            };

            var allPrivKeysJustByType = session.FindAllObjects(allPrivateKeysAttrs);
            Log($"    Found {allPrivKeysJustByType.Count} {keyType} private keys on card (Plan B)");

            if (allPrivKeysJustByType.Count > 0)
            {
                // Use the first key of this type
                Log($"    Using first matching key type private key");
                return allPrivKeysJustByType[0];
            }

            // Reached when both the ID search and the key-type search came back empty; the catch
            // below handles exceptions only, not empty results.
            return null;
            }
            catch (Exception ex)
            {
                // Catches any exception from reading the ID or from the searches above; Plan C
                // then runs the Plan B key-type search once more.
                Log($"    Error during private key search: {ex.GetType().Name}: {ex.Message}");
                
                // Plan C: last resort - try to just find any private key of the right type
                try
                {
                    Log($"    Plan C fallback: searching by key type...");
                    var keyType = cert.PublicKey.Oid.Value == "1.2.840.10045.2.1" ? CKK.CKK_EC : CKK.CKK_RSA;
                    var attrs = new List<IObjectAttribute>()
                    {
                        factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                        factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, keyType)
                    };
                    
                    var anyKeys = session.FindAllObjects(attrs);
                    Log($"    Found {anyKeys.Count} {keyType} private keys (Plan C)");
                    
                    if (anyKeys.Count > 0)
                    {
                        Log($"    Using first key type match from Plan C");
                        return anyKeys[0];
                    }
                }
                catch (Exception fallbackEx)
                {
                    Log($"    Plan C also failed: {fallbackEx.Message}");
                }
                
                return null;
            }
        }

        public void Login(int index, string pin)
        {
            try
            {
                // A null pin throws here and an out-of-range index throws in SelectCertificate,
                // both before the PIN is sent; the general catch rethrows them unchanged.
                Log($"Login: Index={index}, PIN length={pin.Length}");
                SelectCertificate(index);

                // A card may hold separate signing and authentication certificates;
                // switch to the one eligible for signing.
                if (!IsSignatureEligible(selectedCertificate.X509Certificate))
                {
                    // The replacement comes from PickSignatureCertificateIndex, and
                    // SelectCertificate rewrites CertificateId, so it ends up holding the switched
                    // index rather than the caller's.
                    int altIndex = PickSignatureCertificateIndex();
                    if (altIndex < 0)
                        throw new Exception("Kartta nitelikli imza için uygun (nonRepudiation/contentCommitment anahtar kullanımına sahip) sertifika bulunamadı. Seçilen sertifika yalnızca kimlik doğrulama/şifreleme içindir.");
                    Log($"Seçilen sertifika (index {index}) nitelikli imza için uygun değil " +
                        $"(nonRepudiation yok). İmzalama sertifikasına geçildi: index {altIndex}.");
                    SelectCertificate(altIndex);
                }

                // Standard PKCS#11 login with CKU_USER
                selectedCertificate.Session.Login(CKU.CKU_USER, pin);
                Log("Login successful");

                // Re-fetch the private key handle after login if it was null
                if (selectedCertificate.PrivateKeyHandle == null)
                {
                    // Searches again on the same session now that it is logged in; if the key is
                    // still missing, the handle stays null and Login still returns normally.
                    Log("Private key handle null, searching after login...");
                    var factories = new Pkcs11InteropFactories();
                    var foundKey = FindPrivateKeyForCertificate(selectedCertificate.Session, factories, selectedCertificate.X509Certificate);
                    if (foundKey != null)
                    {
                        selectedCertificate.PrivateKeyHandle = foundKey;
                        Log("Private key handle found after login");
                    }
                    else
                    {
                        Log("WARNING: Private key still not found after login");
                    }
                }
            }
            catch (Pkcs11Exception pkcsEx)
            {
                // PKCS#11 errors such as a rejected PIN are wrapped in a PIN-error message that
                // keeps the original as the inner exception. Other failures, including the
                // no-eligible-certificate case thrown above, go to the general catch and are
                // rethrown unchanged.
                Log($"PKCS#11 Login failed: {pkcsEx.Message}");
                throw new Exception($"PIN giriş hatası: {pkcsEx.Message}", pkcsEx);
            }
            catch (Exception ex)
            {
                Log($"Login failed: {ex.Message}");
                throw;
            }
        }

        public void SelectCertificate(int index)
        {
            CertificateId = index;
            // Reading Certificates loads the cards on first use; if that load finds nothing, the
            // empty collection makes any index throw ArgumentOutOfRangeException instead of a
            // NullReferenceException.
            selectedCertificate = (Certificates ?? new ObservableCollection<Certificate>())[index];
        }

        public void Reset()
        {
            Log("Reset called");
            // With no certificates and no library there is nothing to release, so the method
            // returns early and the singleton is kept. Otherwise the instance field is cleared at
            // the end, so Instance builds a new manager and a caller still holding this object
            // keeps one whose cached state is empty.
            if (certificates == null && pkcs11Library == null)
                return;

            // Cleanup open sessions and library
            foreach (var session in openSessions)
            {
                try
                {
                    // If Logout throws, for example on a session that never logged in,
                    // CloseSession is skipped for that session because both calls share one try;
                    // the loop still moves on to the next session.
                    session.Logout();
                    session.CloseSession();
                }
                catch (Exception)
                {
                }
            }
            openSessions.Clear();

            if (pkcs11Library != null)
            {
                try
                {
                    pkcs11Library.Dispose();
                }
                catch (Exception)
                {
                }
                pkcs11Library = null;
            }

            // Clear certificates to force re-fetch on next GetCertificates() call
            certificates = null;

            // Clear singleton instance
            instance = null;

            Log("Reset completed");
        }

        /// <summary>Sign source data with the given IDocumentSigner and the selected card certificate.</summary>
        public byte[] SignFile(IDocumentSigner documentSigner)
        {
            // Gives the selected certificate to an XadesSigner built around the supplied document
            // signer, with a callback that signs each byte array through the selected Certificate.
            // SelectCertificate or Login must have run first, and the XadesSigner is disposed
            // whether Sign returns or throws.
            using (var xadesSigner = new XadesSigner(documentSigner))
            {
                return xadesSigner.Sign(
                    selectedCertificate.X509Certificate,
                    (byte[] data) => selectedCertificate.Sign(data, true));
            }
        }
    }
}
