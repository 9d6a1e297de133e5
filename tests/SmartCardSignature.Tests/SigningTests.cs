/*
 * Tests signing end to end. Each test builds a small ledger XML, zips and base64-encodes it into
 * the request model, and posts it to a signing route. It then unzips the single returned entry and
 * checks that it equals the input plus one XAdES signature appended as the root's last child. RSA
 * signatures are verified with SignedXml against the certificate that LoginAs selected, and ECDSA
 * signatures by hand. Other tests cover an abandoned named lock, a document missing the element a
 * route needs, and counter-signing through SmartCardManager.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace SmartCardSignature.Tests
{
    [Collection("Card")]
    public class SigningTests
    {
        private const string Dsig = "http://www.w3.org/2000/09/xmldsig#";
        private readonly CardFixture card;

        public SigningTests(CardFixture card)
        {
            this.card = card;
        }

        /// <summary>
        /// content names the root element in both its tags; for example, Ledger("berat") gives an
        /// edefter:berat root holding one xbrli:xbrl child.
        /// </summary>
        private static string Ledger(string content) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            $"<edefter:{content} xmlns:edefter=\"http://www.edefter.gov.tr\">\n" +
            "  <xbrli:xbrl xmlns:xbrli=\"http://www.xbrl.org/2003/instance\"><xbrli:context id=\"c1\"/></xbrli:xbrl>\n" +
            $"</edefter:{content}>";

        private static XmlDocument Load(string xml)
        {
            // Whitespace is kept so that the parsed document compares with, and canonicalises
            // like, the text that was signed.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }

        private static XmlNamespaceManager Namespaces(XmlDocument doc)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", Dsig);
            ns.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");
            return ns;
        }

        /// <summary>
        /// The entry is always named defter.xml, and the response is expected to carry that same
        /// name back.
        /// </summary>
        private (HttpStatusCode Status, JToken Body) Sign(string route, string xml) =>
            card.Call(route, JsonConvert.SerializeObject(new
            {
                EDefterUserDocumentModel = new
                {
                    FileName = "defter.xml",
                    FileSource = Convert.ToBase64String(new ZipHelper().ZipFile(Encoding.UTF8.GetBytes(xml), "defter.xml"))
                }
            }));

        /// <summary>
        /// Signs through the route and returns the archived document, after checking that it is the
        /// original with one XAdES signature appended to its root.
        /// </summary>
        private XmlDocument SignedDocument(string route, string xml, string signatureMethod)
        {
            var (status, body) = Sign(route, xml);
            Assert.Equal(HttpStatusCode.OK, status);
            XmlDocument doc;
            using (var archive = new ZipArchive(new MemoryStream(Convert.FromBase64String(body["FileSource"].ToString()))))
            {
                var entry = Assert.Single(archive.Entries);
                Assert.Equal("defter.xml", entry.FullName);
                using (var reader = new StreamReader(entry.Open()))
                    doc = Load(reader.ReadToEnd());
            }

            var ns = Namespaces(doc);
            // The signature must be the root's last child node; a trailing whitespace text node
            // there would make this cast throw.
            var signature = (XmlElement)doc.DocumentElement.LastChild;
            // Matching by namespace and local name makes any second or nested signature anywhere
            // in the document fail the test.
            Assert.Single(doc.GetElementsByTagName("Signature", Dsig));
            Assert.Equal(signature, doc.SelectSingleNode("//ds:Signature", ns));
            Assert.Equal(signatureMethod, signature.SelectSingleNode("ds:SignedInfo/ds:SignatureMethod/@Algorithm", ns).Value);
            // The SignatureValue returned in the response must equal the one embedded in the
            // document.
            Assert.Equal(body["SignatureValue"].ToString(), signature.SelectSingleNode("ds:SignatureValue", ns).InnerText);
            foreach (var property in new[] { "SigningTime", "SigningCertificate", "SignedDataObjectProperties/xades:DataObjectFormat" })
                Assert.NotNull(signature.SelectSingleNode("ds:Object/xades:QualifyingProperties/xades:SignedProperties//xades:" + property, ns));

            // Removing the appended signature from a copy must give back the input exactly, which
            // shows that nothing else in the document changed.
            var unsigned = (XmlDocument)doc.Clone();
            unsigned.DocumentElement.RemoveChild(unsigned.DocumentElement.LastChild);
            Assert.Equal(Load(xml).OuterXml, unsigned.OuterXml);
            return doc;
        }

        private static void AssertVerifies(XmlDocument doc, XmlElement signature, X509Certificate2 certificate)
        {
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            // With true as the second argument, CheckSignature checks the signature and the
            // reference digests but not the certificate chain.
            Assert.True(signedXml.CheckSignature(certificate, true));
        }

        [Fact]
        public void LedgerIsSignedWithTheRsaCertificate()
        {
            var certificate = card.LoginAs(CardFixture.RsaName);
            var doc = SignedDocument("signdefter", Ledger("defter"), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            AssertVerifies(doc, (XmlElement)doc.DocumentElement.LastChild, certificate);
        }

        [Fact]
        public void SigningAfterAnAbandonedLockLeavesTheLockFree()
        {
            card.LoginAs(CardFixture.RsaName);
            // Opens the system-wide mutex named EPlatform, the lock that this test expects signing
            // to wait on.
            var holder = new Mutex(false, "EPlatform");
            // The thread ends holding the lock, so the next wait reports it abandoned.
            var thread = new Thread(() =>
            {
                try
                {
                    holder.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }
            });
            thread.Start();
            thread.Join();

            // Signing must still succeed when its wait on the lock reports the lock as abandoned.
            SignedDocument("signdefter", Ledger("defter"), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            var free = false;
            var check = new Thread(() =>
            {
                // A zero timeout makes this a non-blocking probe from a thread that owns nothing,
                // so true means no thread holds the lock; the lock is released at once so it is
                // not left abandoned again.
                free = holder.WaitOne(0);
                if (free)
                    holder.ReleaseMutex();
            });
            check.Start();
            check.Join();
            holder.Dispose();
            Assert.True(free);
        }

        [Fact]
        public void BeratIsSignedWithTheEcCertificate()
        {
            var certificate = card.LoginAs(CardFixture.EcName);
            // An EC 384-bit certificate is expected to select ECDSA with SHA-384, matching
            // SignatureHelper.
            var doc = SignedDocument("signberat", Ledger("berat"), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384");
            var signature = (XmlElement)doc.DocumentElement.LastChild;

            // SignedXml cannot check ECDSA itself: the reference digests through its own check, then
            // the signature over the canonical SignedInfo.
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            // CheckDigestedReferences is a non-public SignedXml instance method reached through
            // reflection; it recomputes each reference digest and compares it.
            var checkReferences = typeof(SignedXml).GetMethod("CheckDigestedReferences", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True((bool)checkReferences.Invoke(signedXml, null));

            // The bytes verified are the SignedInfo element reparsed on its own and canonicalised
            // with exclusive C14N with comments; VerifyData then hashes them with SHA-384.
            var canonical = new XmlDsigExcC14NWithCommentsTransform();
            canonical.LoadInput(Load(signature["SignedInfo", Dsig].OuterXml));
            var signedInfo = ((MemoryStream)canonical.GetOutput(typeof(Stream))).ToArray();
            // VerifyData without a format argument expects the fixed r and s form, so a DER value
            // here would fail.
            var value = Convert.FromBase64String(signature["SignatureValue", Dsig].InnerText);
            Assert.True(certificate.GetECDsaPublicKey().VerifyData(signedInfo, value, HashAlgorithmName.SHA384));
        }

        [Fact]
        public void DocumentWithoutTheContentElementIsRefused()
        {
            card.LoginAs(CardFixture.RsaName);
            // The report route is given a defter document that lacks the element it looks for, and
            // the thrown message comes back as 500.
            var (status, body) = Sign("signdefterraporu", Ledger("defter"));
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Content element not found", body["Message"].ToString());
        }

        [Fact]
        public void CounterSignatureIsAddedToASignedDocument()
        {
            var certificate = card.LoginAs(CardFixture.RsaName);
            var signed = SignedDocument("signdefter", Ledger("defter"), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

            // Counter-signing goes through SmartCardManager.SignFile directly rather than over
            // HTTP, passing the signed XML and the root's qualified name.
            var doc = Load(Encoding.UTF8.GetString(SmartCardManager.Instance.SignFile(new CounterSigner(signed.OuterXml, "edefter:defter"))));
            var ns = Namespaces(doc);
            var first = (XmlElement)doc.SelectSingleNode("//ds:Signature", ns);
            // The counter-signature sits under the first signature's UnsignedProperties, so adding
            // it must leave the first signature verifying, as checked below.
            var counter = (XmlElement)first.SelectSingleNode(
                "ds:Object/xades:QualifyingProperties/xades:UnsignedProperties/xades:UnsignedSignatureProperties/xades:CounterSignature/ds:Signature", ns);
            Assert.NotNull(counter);
            AssertVerifies(doc, counter, certificate);
            AssertVerifies(doc, first, certificate);

            // An unsigned ledger has no signature to counter-sign, so SignFile is expected to
            // throw a plain Exception with this message.
            var error = Assert.Throws<Exception>(() => SmartCardManager.Instance.SignFile(new CounterSigner(Ledger("defter"), "edefter:defter")));
            Assert.Equal("Belge içinde mevcut bir imza bulunamadı. Counter-signature eklenemez.", error.Message);
        }
    }
}
