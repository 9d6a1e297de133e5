/*
 * Adds a XAdES counter-signature to the first ds:Signature found in an XML document that is
 * already signed. The constructor parses the input into a whitespace-preserving XmlDocument kept
 * for the instance. CreateSign reads the Id of the target's SignatureValue, then builds a new
 * signature over that element and over a fresh SignedProperties block, computing it through the
 * supplied card callback. The result is wrapped in xades:CounterSignature and appended under the
 * target's QualifyingProperties/UnsignedProperties/UnsignedSignatureProperties, and either
 * container is created when it is absent. The stored document is changed in place and returned as
 * UTF-8 bytes.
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
    /// <summary>
    /// Mevcut XML imzasina (`ds:Signature`) counter-signature (`xades:CounterSignature`) ekler.
    /// </summary>
    public class CounterSigner : IDocumentSigner
    {
        private string contentName;
        /// <summary>
        /// Parsed input document. CreateSign reads the target signature from it and inserts the
        /// counter-signature into it, so each call changes it.
        /// </summary>
        private XmlDocument doc;

        public CounterSigner(string xml, string contentName)
        {
            this.contentName = contentName;
            // PreserveWhitespace keeps the text nodes of the existing signed content as they were,
            // because whitespace takes part in its digests and dropping it would invalidate the
            // existing signature.
            doc = new XmlDocument { PreserveWhitespace = true };
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
            var reader = XmlReader.Create(new StreamReader(stream));
            doc.Load(reader);
        }

        public byte[] CreateSign(X509Certificate2 cert, Func<byte[], byte[]> signCallback)
        {
            // The current directory is process-wide, so from this call on, relative paths anywhere
            // in the process resolve against the application's base directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            // The signature method URI, the digest URI and the hash algorithm name used below all
            // come from this config, which is derived from the certificate.
            var config = SignatureHelper.GetSignatureConfigFromCertificate(cert);

            var nsManager = new XmlNamespaceManager(doc.NameTable);
            nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            nsManager.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");

            // The first ds:Signature in document order is the one countersigned. When the document
            // holds several signatures, later ones are never targeted by this call.
            var targetSignatureNode = doc.SelectSingleNode("//ds:Signature", nsManager) as XmlElement;
            if (targetSignatureNode == null)
                throw new Exception("Belge içinde mevcut bir imza bulunamadı. Counter-signature eklenemez.");

            var signatureValueNode = targetSignatureNode.SelectSingleNode("ds:SignatureValue", nsManager) as XmlElement;
            if (signatureValueNode == null)
                throw new Exception("Mevcut imzanın SignatureValue elementi bulunamadı.");

            // The counter-signature's reference points at this Id, so a SignatureValue without one
            // cannot be countersigned. GetAttribute returns an empty string for a missing
            // attribute, which is why the check uses IsNullOrEmpty.
            string targetSigValueId = signatureValueNode.GetAttribute("Id");
            if (string.IsNullOrEmpty(targetSigValueId))
                throw new Exception("SignatureValue elementinin Id attribute'u bulunamadı.");

            // GUID suffixes keep both Ids unique even when several counter-signatures are added.
            // The QualifyingProperties Target and the SignedProperties reference are tied to these
            // values.
            string counterSigId = "Signature-Id-" + Guid.NewGuid().ToString();
            string signedPropsId = "Signed-Properties-Id-" + Guid.NewGuid().ToString();

            // The callback goes to both the SignedXml subclass and the signing key. The key's
            // SignHash is where the card produces the signature bytes.
            var signedXml = new SmartCardSignedXml(doc, signCallback);
            signedXml.SigningKey = new SmartCardSigningKey(signCallback, cert);
            signedXml.Signature.Id = counterSigId;

            signedXml.SignedInfo.SignatureMethod = config.SignatureMethodUri;
            // SignedInfo is canonicalized with inclusive C14N 1.0, without comments.
            signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";

            // KeyInfo carries the full certificate plus its subject name, so a verifier can take
            // the public key from the signature itself.
            var keyInfo = new KeyInfo();
            var keyInfoData = new KeyInfoX509Data(cert);
            keyInfoData.AddSubjectName(cert.Subject);
            keyInfo.AddClause(keyInfoData);
            signedXml.KeyInfo = keyInfo;

            // This must run before ComputeSignature, because it adds the Object holding
            // SignedProperties and the reference that digests it.
            AddXadesCounterSignatureProperties(signedXml, cert, config, counterSigId, signedPropsId);

            // Same-document reference to the target's SignatureValue; the Type URI marks it as the
            // countersigned signature. The '#Id' resolves inside doc, which is the document the
            // SignedXml was built over.
            var counterSigRef = new Reference("#" + targetSigValueId);
            counterSigRef.Type = "http://uri.etsi.org/01903#CountersignedSignature";
            counterSigRef.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            counterSigRef.DigestMethod = config.DigestMethodUri;
            signedXml.AddReference(counterSigRef);

            // Digests both references (SignedProperties in the new signature's own Object, and the
            // target SignatureValue in doc), canonicalizes SignedInfo and signs it through the
            // card key.
            signedXml.ComputeSignature();

            // The signature element is built outside doc, so it is imported below before being
            // appended.
            XmlElement counterSigElement = signedXml.GetXml();

            // Counter imzayi QualifyingProperties/UnsignedProperties altina yerlestir
            var qpNode = targetSignatureNode.SelectSingleNode(".//xades:QualifyingProperties", nsManager);
            // The search covers only descendants of the target signature. A target without XAdES
            // QualifyingProperties is rejected here rather than given new ones.
            if (qpNode == null)
                throw new Exception("Mevcut imzada QualifyingProperties bulunamadı.");

            var unsignedPropsNode = qpNode.SelectSingleNode("xades:UnsignedProperties", nsManager);
            if (unsignedPropsNode == null)
            {
                // Created in the XAdES 1.3.2 namespace with the 'xades' prefix, so the XPath
                // lookup on the next step finds it.
                unsignedPropsNode = doc.CreateElement("xades", "UnsignedProperties", "http://uri.etsi.org/01903/v1.3.2#");
                qpNode.AppendChild(unsignedPropsNode);
            }

            var unsignedSigPropsNode = unsignedPropsNode.SelectSingleNode("xades:UnsignedSignatureProperties", nsManager);
            if (unsignedSigPropsNode == null)
            {
                unsignedSigPropsNode = doc.CreateElement("xades", "UnsignedSignatureProperties", "http://uri.etsi.org/01903/v1.3.2#");
                unsignedPropsNode.AppendChild(unsignedSigPropsNode);
            }

            // ImportNode with deep=true copies the whole signature subtree into doc, since a node
            // owned by another document cannot be appended directly.
            XmlElement counterSigWrapper = doc.CreateElement("xades", "CounterSignature", "http://uri.etsi.org/01903/v1.3.2#");
            counterSigWrapper.AppendChild(doc.ImportNode(counterSigElement, true));

            unsignedSigPropsNode.AppendChild(counterSigWrapper);

            // InnerXml of the document includes every top-level node, the XML declaration among
            // them, and the result is encoded as UTF-8.
            return Encoding.UTF8.GetBytes(doc.InnerXml);
        }

        /// <summary>
        /// Builds xades:QualifyingProperties, with Target set to the counter-signature Id, in a
        /// separate XmlDocument. Its SignedProperties carries the signing time, the certificate
        /// digest with issuer and serial, and a fixed claimed role. The block is attached as a
        /// ds:Object of the new signature, and a reference to the SignedProperties Id is added,
        /// which resolves only because the Id attribute equals signedPropsId.
        /// </summary>
        private void AddXadesCounterSignatureProperties(SignedXml signedXml, X509Certificate2 cert, SignatureHelper.SignatureConfig config,
            string counterSigId, string signedPropsId)
        {
            string xadesProtocolId = "http://uri.etsi.org/01903/v1.3.2#";
            XmlDocument documentProperty = new XmlDocument();
            documentProperty.PreserveWhitespace = true;

            XmlElement xadesQualifyingProperty = documentProperty.CreateElement("xades", "QualifyingProperties", xadesProtocolId);
            xadesQualifyingProperty.SetAttribute("Target", "#" + counterSigId);

            XmlElement signedProperties = documentProperty.CreateElement("xades", "SignedProperties", xadesProtocolId);
            signedProperties.SetAttribute("Id", signedPropsId);

            XmlElement signedSignatureProperties = documentProperty.CreateElement("xades", "SignedSignatureProperties", xadesProtocolId);

            XmlElement signingTime = documentProperty.CreateElement("xades", "SigningTime", xadesProtocolId);
            // UTC time at second precision followed by a literal 'Z'. It sits inside
            // SignedProperties, so the signature covers it.
            signingTime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            signedSignatureProperties.AppendChild(signingTime);

            XmlElement signingCertificate = documentProperty.CreateElement("xades", "SigningCertificate", xadesProtocolId);
            XmlElement xadesCert = documentProperty.CreateElement("xades", "Cert", xadesProtocolId);
            XmlElement certDigest = documentProperty.CreateElement("xades", "CertDigest", xadesProtocolId);

            XmlElement certDigestMethod = documentProperty.CreateElement("ds", "DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
            certDigestMethod.SetAttribute("Algorithm", config.DigestMethodUri);
            certDigest.AppendChild(certDigestMethod);

            XmlElement certDigestValue = documentProperty.CreateElement("ds", "DigestValue", "http://www.w3.org/2000/09/xmldsig#");
            // The digest is taken over the DER certificate bytes (RawData) with the config's hash,
            // which has to be the algorithm named by the DigestMethod URI written just above.
            using (var hash = HashAlgorithm.Create(config.HashAlgorithmName))
            {
                certDigestValue.InnerText = Convert.ToBase64String(hash.ComputeHash(cert.RawData));
            }
            certDigest.AppendChild(certDigestValue);
            xadesCert.AppendChild(certDigest);

            XmlElement issuerSerial = documentProperty.CreateElement("xades", "IssuerSerial", xadesProtocolId);
            XmlElement issuerName = documentProperty.CreateElement("ds", "X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");
            issuerName.InnerText = cert.Issuer;
            issuerSerial.AppendChild(issuerName);

            XmlElement issuerSerialNumber = documentProperty.CreateElement("ds", "X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
            // SerialNumber is a big-endian hex string. The leading '0' stops BigInteger.Parse from
            // reading a high first digit as a negative two's-complement value: 'FF' alone parses
            // to -1, while '0FF' gives 255. The value is written in decimal.
            issuerSerialNumber.InnerText = BigInteger.Parse("0" + cert.SerialNumber, System.Globalization.NumberStyles.HexNumber).ToString();
            issuerSerial.AppendChild(issuerSerialNumber);

            xadesCert.AppendChild(issuerSerial);
            signingCertificate.AppendChild(xadesCert);
            signedSignatureProperties.AppendChild(signingCertificate);

            XmlElement signerRole = documentProperty.CreateElement("xades", "SignerRole", xadesProtocolId);
            XmlElement claimedRoles = documentProperty.CreateElement("xades", "ClaimedRoles", xadesProtocolId);
            XmlElement claimedRole = documentProperty.CreateElement("xades", "ClaimedRole", xadesProtocolId);
            // The claimed role is the constant 'Supplier' for every counter-signature.
            claimedRole.InnerText = "Supplier";
            claimedRoles.AppendChild(claimedRole);
            signerRole.AppendChild(claimedRoles);
            signedSignatureProperties.AppendChild(signerRole);

            signedProperties.AppendChild(signedSignatureProperties);
            xadesQualifyingProperty.AppendChild(signedProperties);

            documentProperty.AppendChild(xadesQualifyingProperty);

            var dataObject = new DataObject();
            // The Object's content is the QualifyingProperties node list of documentProperty. It
            // is serialized into the new signature's ds:Object, which is where the
            // SignedProperties Id is found.
            dataObject.Data = documentProperty.ChildNodes;
            signedXml.AddObject(dataObject);

            var xadesReference = new Reference("#" + signedPropsId);
            xadesReference.Type = "http://uri.etsi.org/01903#SignedProperties";
            xadesReference.DigestMethod = config.DigestMethodUri;
            // Exclusive C14N is applied before digesting, so namespace declarations from the
            // surrounding signature and document do not change the SignedProperties digest.
            xadesReference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(xadesReference);
        }

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
