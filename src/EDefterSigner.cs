/*
 * Produces an enveloped XAdES signature over a whole XML document and places it as the last
 * content of the root element. The constructor parses the input once. CreateSign requires an
 * element named contentName, builds QualifyingProperties in a side document, and signs two
 * references: the SignedProperties, and the entire document with the signature removed. Both use
 * SHA-256 digests whatever the certificate's config says. The signature is serialized with a 'ds'
 * prefix and spliced as text before the root's closing tag instead of being inserted into the DOM.
 * The Base64 signature value is then exposed through SignatureValue.
 */
using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using SmartCardSignature.WindowsForm;

namespace SmartCardSignature
{
    internal class EDefterSigner : IDocumentSigner
    {
        /// <summary>
        /// Tag name that must occur in the document; CreateSign throws when no element has this
        /// name.
        /// </summary>
        private readonly string contentName;
        private readonly XmlDocument defterDoc;
        /// <summary>
        /// SignedInfo canonicalization; this with-comments variant keeps XML comments in the
        /// canonical form.
        /// </summary>
        private const string XmlDsigExcC14NWithCommentsUrl = "http://www.w3.org/2001/10/xml-exc-c14n#WithComments";
        /// <summary>
        /// Digest URI and hash name are fixed to SHA-256 for both references and for the
        /// certificate digest. The two constants must name the same algorithm, or CertDigest will
        /// not match its DigestMethod.
        /// </summary>
        private const string EDefterDigestMethodUri = "http://www.w3.org/2001/04/xmlenc#sha256";
        private const string EDefterHashAlgorithmName = "SHA256";
        /// <summary>
        /// Base64 of the last computed signature value; it stays null until CreateSign has run.
        /// </summary>
        public string SignatureValue { get; set; }

        internal EDefterSigner(string xml, string contentName)
        {
            this.contentName = contentName;
            defterDoc = new XmlDocument { PreserveWhitespace = true };
            // The stream and reader are disposed once Load finishes, because the DOM keeps no
            // reference to them.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            using (var reader = XmlReader.Create(stream))
            {
                defterDoc.Load(reader);
            }
        }

        public void Dispose()
        {
        }

        public byte[] CreateSign(X509Certificate2 cert, Func<byte[], byte[]> signCallback)
        {
            // GetElementsByTagName matches the qualified name anywhere in the tree. Item(0) yields
            // null when nothing matches, and the next line turns that into an exception.
            XmlElement content = (XmlElement)defterDoc.GetElementsByTagName(contentName).Item(0);
            if (content == null) throw new Exception("Content element not found");

            var config = SignatureHelper.GetSignatureConfigFromCertificate(cert);

            // New Ids are made on every call. signatureId becomes the QualifyingProperties Target,
            // signedPropsId and rootRefId are referenced from the properties and the references,
            // and objectId names the ds:Object.
            var signatureId = "Signature-Id-" + Guid.NewGuid().ToString();
            var signedPropsId = "Signed-Properties-Id-" + Guid.NewGuid().ToString();
            var objectId = "Object-Id-" + Guid.NewGuid().ToString();
            var rootRefId = "Reference-Id-" + Guid.NewGuid().ToString();

            // The properties are built in a separate document under a throwaway wrapper, so
            // wrapper.ChildNodes holds just the QualifyingProperties element for the DataObject.
            var xadesDoc = new XmlDocument { PreserveWhitespace = true };
            var wrapper = xadesDoc.CreateElement("wrapper");
            xadesDoc.AppendChild(wrapper);
            wrapper.AppendChild(CreateXadesObjectInMainDocument(xadesDoc, cert, config, signatureId, signedPropsId, rootRefId));

            var dataObject = new DataObject { Id = objectId, Data = wrapper.ChildNodes };

            var signedXml = new SmartCardSignedXml(defterDoc, signCallback);
            signedXml.SigningKey = new SmartCardSigningKey(signCallback, cert);
            signedXml.Signature.Id = signatureId;
            // The signature method still follows the config so it matches the card's key type,
            // while digests use the fixed SHA-256 URI.
            signedXml.SignedInfo.SignatureMethod = config.SignatureMethodUri;
            signedXml.SignedInfo.CanonicalizationMethod = XmlDsigExcC14NWithCommentsUrl;
            signedXml.AddObject(dataObject);

            // First reference: the SignedProperties inside the ds:Object, exclusive-canonicalized
            // and then digested with SHA-256.
            var xadesPropsRef = new Reference("#" + signedPropsId)
            {
                Id = "Ref-" + Guid.NewGuid().ToString(),
                Type = "http://uri.etsi.org/01903#SignedProperties",
                DigestMethod = EDefterDigestMethodUri
            };
            xadesPropsRef.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(xadesPropsRef);

            // The empty URI selects the whole document, and the enveloped transform drops the
            // signature from what is digested. Its Id is what the DataObjectFormat ObjectReference
            // points at.
            var rootRef = new Reference("") { Id = rootRefId, DigestMethod = EDefterDigestMethodUri };
            rootRef.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            rootRef.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(rootRef);

            var keyInfo = new KeyInfo();
            var keyInfoData = new KeyInfoX509Data(cert);
            keyInfoData.AddSubjectName(cert.Subject);
            keyInfo.AddClause(keyInfoData);
            signedXml.KeyInfo = keyInfo;

            // The computation has to come before GetXml and before reading
            // Signature.SignatureValue, which hold values only after signing.
            signedXml.ComputeSignature("ds");

            XmlElement sigElem = signedXml.GetXml("ds");
            SignatureValue = Convert.ToBase64String(signedXml.Signature.SignatureValue);
            // Declaring both namespaces on the signature element lets the spliced text stand on
            // its own once it is inserted into the document's serialization.
            sigElem.SetAttribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
            sigElem.SetAttribute("xmlns:xades", "http://uri.etsi.org/01903/v1.3.2#");

            string sigBlock = sigElem.OuterXml;
            string xml = defterDoc.OuterXml;
            string rootCloseTag = "</" + defterDoc.DocumentElement.Name + ">";
            // The last occurrence of '</rootName>' is taken as the root's closing tag. For example
            // '<a><b/></a>' with signature text S becomes '<a><b/>S</a>'. A self-closing root has
            // no such tag, so idx is -1 and the method throws.
            int idx = xml.LastIndexOf(rootCloseTag, StringComparison.Ordinal);
            if (idx < 0) throw new Exception("Kök kapanış etiketi bulunamadı: " + rootCloseTag);

            string signed = xml.Substring(0, idx) + sigBlock + xml.Substring(idx);

            // Only the returned bytes contain the signature; defterDoc itself stays unsigned.
            return Encoding.UTF8.GetBytes(signed);
        }

        /// <summary>
        /// Builds the QualifyingProperties tree in mainDoc, the side document passed in. It holds
        /// SignedSignatureProperties (signing time, SHA-256 certificate digest, issuer and serial,
        /// the fixed role 'Supplier') and SignedDataObjectProperties, whose DataObjectFormat points
        /// at rootRefId with MIME type text/xml.
        /// </summary>
        private XmlElement CreateXadesObjectInMainDocument(XmlDocument mainDoc, X509Certificate2 cert, SignatureHelper.SignatureConfig config,
            string signatureId, string signedPropsId, string rootRefId)
        {
            var qp = mainDoc.CreateElement("xades", "QualifyingProperties", "http://uri.etsi.org/01903/v1.3.2#");
            // An explicit xmlns:xades attribute keeps the declaration on this element when it is
            // serialized into the ds:Object.
            qp.SetAttribute("xmlns:xades", "http://uri.etsi.org/01903/v1.3.2#");
            qp.SetAttribute("Target", "#" + signatureId);

            var signedProps = mainDoc.CreateElement("xades", "SignedProperties", "http://uri.etsi.org/01903/v1.3.2#");
            signedProps.SetAttribute("Id", signedPropsId);

            var signedSigProps = mainDoc.CreateElement("xades", "SignedSignatureProperties", "http://uri.etsi.org/01903/v1.3.2#");

            var signingTime = mainDoc.CreateElement("xades", "SigningTime", "http://uri.etsi.org/01903/v1.3.2#");
            // Round-trip format 'o' on a UTC value writes seven fractional-second digits and a
            // trailing 'Z'. This differs from the seconds-only form used by CounterSigner.
            signingTime.InnerText = DateTime.UtcNow.ToString("o");
            signedSigProps.AppendChild(signingTime);

            var signingCert = mainDoc.CreateElement("xades", "SigningCertificate", "http://uri.etsi.org/01903/v1.3.2#");
            var xadesCert = mainDoc.CreateElement("xades", "Cert", "http://uri.etsi.org/01903/v1.3.2#");
            var certDigest = mainDoc.CreateElement("xades", "CertDigest", "http://uri.etsi.org/01903/v1.3.2#");

            var certDigestMethod = mainDoc.CreateElement("ds", "DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
            certDigestMethod.SetAttribute("Algorithm", EDefterDigestMethodUri);

            var certDigestValue = mainDoc.CreateElement("ds", "DigestValue", "http://www.w3.org/2000/09/xmldsig#");
            using (var hash = HashAlgorithm.Create(EDefterHashAlgorithmName)) certDigestValue.InnerText = Convert.ToBase64String(hash.ComputeHash(cert.RawData));

            certDigest.AppendChild(certDigestMethod);
            certDigest.AppendChild(certDigestValue);
            xadesCert.AppendChild(certDigest);

            var issuerSerial = mainDoc.CreateElement("xades", "IssuerSerial", "http://uri.etsi.org/01903/v1.3.2#");
            var issuerName = mainDoc.CreateElement("ds", "X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");
            issuerName.InnerText = cert.Issuer;
            var issuerSerialNumber = mainDoc.CreateElement("ds", "X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
            // As in CounterSigner, the leading '0' keeps a hex serial with a high first digit from
            // parsing as negative. The value is written in decimal.
            issuerSerialNumber.InnerText = BigInteger.Parse("0" + cert.SerialNumber, System.Globalization.NumberStyles.HexNumber).ToString();
            issuerSerial.AppendChild(issuerName);
            issuerSerial.AppendChild(issuerSerialNumber);
            xadesCert.AppendChild(issuerSerial);

            signingCert.AppendChild(xadesCert);
            signedSigProps.AppendChild(signingCert);

            var signerRole = mainDoc.CreateElement("xades", "SignerRole", "http://uri.etsi.org/01903/v1.3.2#");
            var claimedRoles = mainDoc.CreateElement("xades", "ClaimedRoles", "http://uri.etsi.org/01903/v1.3.2#");
            var claimedRole = mainDoc.CreateElement("xades", "ClaimedRole", "http://uri.etsi.org/01903/v1.3.2#");
            claimedRole.InnerText = "Supplier";
            claimedRoles.AppendChild(claimedRole);
            signerRole.AppendChild(claimedRoles);
            signedSigProps.AppendChild(signerRole);

            signedProps.AppendChild(signedSigProps);

            var signedDataObjectProps = mainDoc.CreateElement("xades", "SignedDataObjectProperties", "http://uri.etsi.org/01903/v1.3.2#");
            var xadesFormat = mainDoc.CreateElement("xades", "DataObjectFormat", "http://uri.etsi.org/01903/v1.3.2#");
            // Ties this format description to the whole-document reference created in CreateSign
            // under the same Id.
            xadesFormat.SetAttribute("ObjectReference", "#" + rootRefId);
            var xadesMimeType = mainDoc.CreateElement("xades", "MimeType", "http://uri.etsi.org/01903/v1.3.2#");
            xadesMimeType.InnerText = "text/xml";
            xadesFormat.AppendChild(xadesMimeType);
            signedDataObjectProps.AppendChild(xadesFormat);
            signedProps.AppendChild(signedDataObjectProps);

            qp.AppendChild(signedProps);
            return qp;
        }
    }
}
