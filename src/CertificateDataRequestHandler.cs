/*
 * GET /getcertificatedata returns the selected certificate's DER bytes in Base64 and the manager's
 * CertificateId as indented JSON.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace SmartCardSignature
{
    public class CertificateDataRequestHandler : IRequestHandler
    {
        public string Path => "/getcertificatedata";

        public string HttpMethod => "GET";

        Func<HttpListenerContext, string> IRequestHandler.Invoke => (context) => {
            var smartCardManager = SmartCardManager.Instance;

            // selectedCertificate is read without a null check, so a certificate has to be
            // selected before this call.
            var data = new
            {
                Certificate = Convert.ToBase64String(smartCardManager.selectedCertificate.X509Certificate.RawData),
                CertificateId = smartCardManager.CertificateId
            };

            return JsonConvert.SerializeObject(data, Formatting.Indented);
        };
    }
}
