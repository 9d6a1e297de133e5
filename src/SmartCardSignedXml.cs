/*
 * Signs an XmlDocument with XML-DSig so that every element in the signature namespace carries a
 * caller-chosen prefix, and the SignedInfo that gets hashed has that same prefixed form.
 * ComputeSignature computes the reference digests through SignedXml's non-public method, then
 * resolves a SignatureDescription from SignedInfo.SignatureMethod. It canonicalizes and hashes a
 * prefixed copy of SignedInfo and signs that hash with SigningKey. GetXml(prefix) should then be
 * called with the same prefix, because the signature covers the prefixed form. GetIdElement
 * resolves reference Ids both in the document and in the signature's Object data.
 */
using System;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Reflection;

namespace SmartCardSignature
{
    /// <summary>
    /// SignedXml üzerine, imza elementlerine prefix uygulayarak imzalama yapan sınıf.
    /// SignedInfo, prefix uygulanmış haliyle kanonikleştirilip hash'lenir ve
    /// SigningKey ile imzalanır.
    /// </summary>
    public class SmartCardSignedXml : SignedXml
    {
        /// <summary>
        /// Held but never invoked; signing goes through SigningKey and the SignatureDescription
        /// formatter.
        /// </summary>
        private readonly Func<byte[], byte[]> _signCallback;

        /// <summary>
        /// Lock and flag for double-checked, once-per-process registration of the algorithm URIs in
        /// CryptoConfig.
        /// </summary>
        private static readonly object _registerLock = new object();
        private static bool _algorithmsRegistered;

        private static void EnsureAlgorithmsRegistered()
        {
            // Fast path taken without the lock once registration has finished.
            if (_algorithmsRegistered) return;
            lock (_registerLock)
            {
                // Checked again under the lock, so a thread that waited here does not register the
                // algorithms a second time.
                if (_algorithmsRegistered) return;
                CryptoConfig.AddAlgorithm(typeof(SHA384Managed),
                    "http://www.w3.org/2001/04/xmlenc#sha384");
                CryptoConfig.AddAlgorithm(typeof(EcdsaSha256SignatureDescription),
                    "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
                CryptoConfig.AddAlgorithm(typeof(EcdsaSha384SignatureDescription),
                    "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384");
                // .NET Core's CryptoConfig does not map rsa-sha256, which RSA cards sign with.
                CryptoConfig.AddAlgorithm(typeof(RsaSha256SignatureDescription),
                    "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
                // Set only after all four mappings exist, so other threads skip registration only
                // once it is complete.
                _algorithmsRegistered = true;
            }
        }

        public SmartCardSignedXml(XmlDocument doc, Func<byte[], byte[]> signCallback)
            : base(doc)
        {
            _signCallback = signCallback;
            // Registration happens at construction so that CreateFromName in ComputeSignature can
            // resolve the ECDSA and rsa-sha256 URIs.
            EnsureAlgorithmsRegistered();
        }

        /// <summary>
        /// Akış:
        ///  1) Reference digest'leri hesaplanır.
        ///  2) SigningKey ve SignatureMethod kontrol edilir.
        ///  3) Prefix uygulanmış SignedInfo kanonikleştirilip hash'lenir.
        ///  4) Hash, SigningKey ile imzalanır.
        ///  5) Signature.SignatureValue = imza.
        /// </summary>
        public void ComputeSignature(string prefix)
        {
            // (1) Reference digest'lerini hesapla
            BuildDigestedReferencesViaReflection();

            // (2) Anahtar türü kontrolü
            AsymmetricAlgorithm key = SigningKey
                ?? throw new CryptographicException("SigningKey atanmamış.");

            // Without a method URI, no SignatureDescription, digest or formatter can be chosen.
            if (SignedInfo.SignatureMethod == null)
                throw new CryptographicException("SignedInfo.SignatureMethod atanmamış.");

            // CreateFromName creates an instance of the type mapped to the URI; for example,
            // rsa-sha256 gives RsaSha256SignatureDescription. Any result that is not a
            // SignatureDescription becomes null and throws.
            SignatureDescription signatureDescription =
                CryptoConfig.CreateFromName(SignedInfo.SignatureMethod) as SignatureDescription
                ?? throw new CryptographicException("SignatureDescription oluşturulamadı.");

            using (var hash = signatureDescription.CreateDigest())
            {
                // Guards the case where a description yields no digest algorithm.
                if (hash == null)
                    throw new CryptographicException("Hash algoritması oluşturulamadı.");

                // (3) SignedInfo XmlDocument'a sarılır, prefix uygulanır ve hash'lenir.
                ComputeC14NDigest(hash, prefix);

                // (4) Hash imzalanır
                byte[] signature = signatureDescription.CreateFormatter(key)
                    .CreateSignature(hash);

                // (5) Değeri ata
                Signature.SignatureValue = signature;
            }
        }

        /// <summary>
        /// İmza XML'ini verilen prefix uygulanmış olarak döndürür.
        /// </summary>
        public XmlElement GetXml(string prefix)
        {
            // The base class builds the Signature element without a prefix, in the default dsig
            // namespace.
            XmlElement el = base.GetXml();
            // Renames the Signature element and every dsig descendant to the prefix, matching what
            // ComputeC14NDigest hashed.
            ApplyPrefixRecursive(el, prefix);

            // ds: prefix Signature element'inin NamespaceURI'si ile eşleşmeli
            if (el.NamespaceURI == XmlDsigNamespaceUrl)
                el.SetAttribute("xmlns:" + prefix, XmlDsigNamespaceUrl);

            // SignatureValue için Id özniteliği ekle
            var nsmgr = new XmlNamespaceManager(el.OwnerDocument.NameTable);
            // "ds" is only an XPath alias here; matching is done by namespace URI, whatever output
            // prefix was applied.
            nsmgr.AddNamespace("ds", XmlDsigNamespaceUrl);
            var sigValNode = el.SelectSingleNode("//ds:SignatureValue", nsmgr) as XmlElement;
            // A new GUID is used on each call, so repeated calls give different Ids.
            string sigValId = "Signature-Value-Id-" + Guid.NewGuid().ToString();
            if (sigValNode != null && !string.IsNullOrEmpty(sigValId))
            {
                // This Id is added after signing, so it is outside SignedInfo and does not change
                // the signature value.
                sigValNode.SetAttribute("Id", sigValId);
            }

            return el;
        }

        private void ComputeC14NDigest(HashAlgorithm hash, string prefix)
        {
            // ImportNode gives a deep copy owned by this document, which AppendChild requires.
            var doc = new XmlDocument { PreserveWhitespace = false };

            // SignedInfo elementini ImportNode ile kopyala (sahiplik doc'a geçer)
            XmlElement siEl = SignedInfo.GetXml();
            var root = doc.ImportNode(siEl, true) as XmlElement;
            doc.AppendChild(root);

            // Prefix'i imzadaki SignedInfo'ya yeniden uygula
            ApplyPrefixRecursive(doc.DocumentElement, prefix);

            // The transform follows SignedInfo's CanonicalizationMethod. GetDigestedOutput feeds
            // the canonical bytes straight into the hash, leaving it finalized for
            // CreateSignature.
            var transform = SignedInfo.CanonicalizationMethodObject;
            transform.LoadInput(doc);
            transform.GetDigestedOutput(hash);
        }

        /// <summary>
        /// Only elements in the dsig namespace are renamed; elements in other namespaces keep their
        /// prefixes. Setting Prefix changes the qualified name but keeps the namespace URI.
        /// </summary>
        private static void ApplyPrefixRecursive(XmlNode node, string prefix)
        {
            if (node is XmlElement el && el.NamespaceURI == XmlDsigNamespaceUrl)
            {
                el.Prefix = prefix;
            }
            foreach (XmlNode child in node.ChildNodes)
                ApplyPrefixRecursive(child, prefix);
        }

        /// <summary>
        /// SignedXml.BuildDigestedReferences() internal olduğundan reflection ile çağrılır.
        /// </summary>
        private void BuildDigestedReferencesViaReflection()
        {
            // Found by name as a non-public instance method; if the runtime's SignedXml has no
            // such method, signing stops with InvalidOperationException.
            var method = typeof(SignedXml).GetMethod("BuildDigestedReferences",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (method == null)
                throw new InvalidOperationException("BuildDigestedReferences metodu bulunamadı.");
            // Reflection wraps any exception from the method in TargetInvocationException.
            method.Invoke(this, null);
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            // An empty reference URI stands for the whole document.
            if (string.IsNullOrEmpty(idValue))
                return document.DocumentElement;

            // 1) document.DocumentElement üzerinde Id ara
            XmlElement element = FindElementById(document.DocumentElement, idValue);
            if (element != null) return element;

            // 2) Signature Object'lerinin alt ağacı da gezilir
            foreach (DataObject obj in Signature.ObjectList)
            {
                // DataObject content is not yet part of the document, so each Object's element
                // nodes are searched separately.
                foreach (XmlNode child in obj.Data)
                {
                    if (child is XmlElement childElem)
                    {
                        var found = FindElementById(childElem, idValue);
                        if (found != null) return found;
                    }
                }
            }

            // Falls back to the base lookup when no element has a matching "Id" attribute.
            return base.GetIdElement(document, idValue);
        }

        private static XmlElement FindElementById(XmlElement root, string idValue)
        {
            // GetAttribute returns an empty string when the attribute is missing, and idValue is
            // non-empty here, so such elements never match. The search is depth-first in document
            // order, and the first match wins.
            if (root.GetAttribute("Id") == idValue)
                return root;

            foreach (XmlNode child in root.ChildNodes)
            {
                if (child is XmlElement childElem)
                {
                    var result = FindElementById(childElem, idValue);
                    if (result != null) return result;
                }
            }
            return null;
        }
    }
}
