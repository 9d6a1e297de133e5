/*
 * Runs end-to-end tests against a real RequestListener through the shared card fixture, covering
 * health check, card types, certificate listing, login and reset. All tests share the
 * SmartCardManager singleton and one token, so each opens the card again through OpenCard or
 * LoginAs instead of relying on state that an earlier test left behind. The collection runs the
 * tests one at a time, which keeps that shared state from being changed mid-test.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SmartCardSignature.Tests
{
    /// <summary>
    /// Shares the "Card" collection with SigningTests, so both use one fixture, one port and one
    /// listener.
    /// </summary>
    [Collection("Card")]
    public class ServiceTests
    {
        private readonly CardFixture card;

        public ServiceTests(CardFixture card)
        {
            this.card = card;
        }

        [Fact]
        public void HealthCheckAnswers()
        {
            var (status, body) = card.Call("hc");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("SERVICE OK", body["Message"].ToString());
        }

        [Fact]
        public void CardTypesAreListed()
        {
            // The body is a JSON array of names in card-type order, so AKIS is expected first.
            var names = card.Call("getcardtypes").Body.Values<string>().ToList();
            Assert.Equal("AKIS", names[0]);
            Assert.Contains("OPENDNSSOFTHSM", names);
        }

        [Fact]
        public void CertificatesOfTheTokenAreListedAndForgottenAfterReset()
        {
            var certificates = card.OpenCard();
            // The token holds three certificates: the qualified RSA one, the EC384 one and the
            // authentication one.
            Assert.Equal(3, certificates.Count);

            var rsa = certificates[CardFixture.IndexOf(certificates, CardFixture.RsaName)];
            Assert.StartsWith("Nitelikli Elektronik Sertifika (Nitelikli İmza)", rsa["Name"].ToString());
            Assert.Equal("Nitelikli İmza", rsa["Purpose"].ToString());
            Assert.True(rsa["IsQualified"].Value<bool>());
            // Comparing the whole filtered sequence checks both that exactly one certificate is
            // recommended and that it is the RSA one.
            Assert.Equal(new[] { rsa }, certificates.Where(c => c["IsRecommended"].Value<bool>()));

            var auth = certificates[CardFixture.IndexOf(certificates, CardFixture.AuthName)];
            Assert.Equal("Kimlik Doğrulama", auth["Purpose"].ToString());
            Assert.False(auth["IsSignature"].Value<bool>());

            card.Call("reset", "");
            // After reset, a listing without a card type gives an empty array rather than an
            // error.
            Assert.Empty((JArray)card.Call("getcertificates").Body);
        }

        [Fact]
        public void LoginChecksThePinAndTheIndex()
        {
            var certificates = card.OpenCard();
            var index = CardFixture.IndexOf(certificates, CardFixture.RsaName);

            var (status, body) = card.Login(index, "1234");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("Pin kodu doğru", body["Message"].ToString());

            // The card is reopened so that the wrong PIN is tried from a fresh state, not straight
            // after the successful login.
            card.OpenCard();
            (status, body) = card.Login(index, "9999");
            // A wrong PIN answers 422, while an empty PIN gives 400 below.
            Assert.Equal((HttpStatusCode)422, status);
            Assert.Equal("Hata: Pin kodu hatalı.", body["Message"].ToString());

            (status, body) = card.Login(index, "");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("Hata: Pin kodu boş gönderilmiş.", body["Message"].ToString());

            (status, body) = card.Login(certificates.Count, "1234");
            // certificates.Count is one past the last valid index, for example 3 when there are
            // three certificates, and it is reported as no card found, also with 422.
            Assert.Equal((HttpStatusCode)422, status);
            Assert.Equal("Hata: Usb portlarında herhangi bir smartkart bulunamadı.", body["Message"].ToString());
        }

        [Fact]
        public void LoginWithTheAuthenticationCertificateSwitchesToTheSigningOne()
        {
            var certificates = card.OpenCard();
            // Logging in with the authentication certificate is expected to leave the recommended
            // signing certificate selected, which getcertificatedata then shows.
            card.Login(CardFixture.IndexOf(certificates, CardFixture.AuthName), "1234");

            var (status, body) = card.Call("getcertificatedata");
            Assert.Equal(HttpStatusCode.OK, status);
            var recommended = certificates.Single(c => c["IsRecommended"].Value<bool>())["Index"].Value<int>();
            Assert.Equal(recommended, body["CertificateId"].Value<int>());
            var certificate = new X509Certificate2(Convert.FromBase64String(body["Certificate"].ToString()));
            // SimpleName yields the certificate's common name, which is compared with the
            // fixture's name.
            Assert.Equal(CardFixture.RsaName, certificate.GetNameInfo(X509NameType.SimpleName, false));
        }

        [Fact]
        public void ResetForgetsTheSelectedCertificate()
        {
            card.LoginAs(CardFixture.RsaName);
            card.Call("reset", "");
            // After reset no certificate is selected, so getcertificatedata throws and the
            // listener answers 500.
            Assert.Equal(HttpStatusCode.InternalServerError, card.Call("getcertificatedata").Status);

            card.LoginAs(CardFixture.RsaName);
            Assert.Equal(HttpStatusCode.OK, card.Call("getcertificatedata").Status);
        }

        [Fact]
        public void SelectCertificateChoosesTheCertificateAtTheIndex()
        {
            var index = CardFixture.IndexOf(card.OpenCard(), CardFixture.EcName);
            // The selection is made on the singleton directly, not over HTTP; the next HTTP call
            // sees it because the listener runs in the same process.
            SmartCardManager.Instance.SelectCertificate(index);

            var body = card.Call("getcertificatedata").Body;
            Assert.Equal(index, body["CertificateId"].Value<int>());
            var certificate = new X509Certificate2(Convert.FromBase64String(body["Certificate"].ToString()));
            Assert.Equal(CardFixture.EcName, certificate.GetNameInfo(X509NameType.SimpleName, false));
        }
    }
}
