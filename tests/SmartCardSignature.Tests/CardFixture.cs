using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartCardSignature.Tests
{
    /// <summary>
    /// Starts the service's listener once on a free localhost port; the card is the SoftHSM token
    /// that stubs/softhsm/with-token.sh makes (user PIN 1234).
    /// </summary>
    public class CardFixture : IDisposable
    {
        public const string SoftHsm = "/usr/lib/softhsm/libsofthsm2.so";
        public const string RsaName = "Nitelikli Imzaci";
        public const string EcName = "Imza EC384";
        public const string AuthName = "Kimlik Dogrulama";

        private readonly RequestListener listener;
        private readonly HttpClient client;

        public CardFixture()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            listener = new RequestListener($"http://localhost:{port}/");
            listener.Start();
            client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        }

        /// <summary>GET when json is null, else POST with json as the body.</summary>
        public (HttpStatusCode Status, JToken Body) Call(string path, string json = null)
        {
            var response = json == null
                ? client.GetAsync(path).Result
                : client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return (response.StatusCode, JToken.Parse(response.Content.ReadAsStringAsync().Result));
        }

        /// <summary>Resets the card and reads its certificates afresh.</summary>
        public JArray OpenCard()
        {
            Call("reset", "");
            return (JArray)Call("getcertificates?cardtype=" + SoftHsm).Body;
        }

        public static int IndexOf(JArray certificates, string commonName) =>
            certificates.Single(c => c["Name"].ToString().Contains(" - " + commonName + " - "))["Index"].Value<int>();

        public (HttpStatusCode Status, JToken Body) Login(int index, string pin) =>
            Call("login", JsonConvert.SerializeObject(new { Index = index, PinCode = pin }));

        /// <summary>Opens the card and logs in with the certificate of that name.</summary>
        public X509Certificate2 LoginAs(string commonName)
        {
            Assert.Equal(HttpStatusCode.OK, Login(IndexOf(OpenCard(), commonName), "1234").Status);
            return SmartCardManager.Instance.selectedCertificate.X509Certificate;
        }

        public void Dispose()
        {
            client.Dispose();
            listener.Dispose();
        }
    }

    [CollectionDefinition("Card")]
    public class CardCollection : ICollectionFixture<CardFixture>
    {
    }
}
