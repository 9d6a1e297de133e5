/*
 * POST /reset calls SmartCardManager.Reset and returns a message telling the client to log in
 * again before the next signing.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace SmartCardSignature
{
    public class ResetSmartCardRequestHandler : IRequestHandler
    {
        public string Path => "/reset";

        public string HttpMethod => "POST";

        Func<HttpListenerContext, string> IRequestHandler.Invoke => (context) =>
        {
            // Runs on every call; the request body is not read.
            SmartCardManager.Instance.Reset();

            var data = new
            {
                Message = "Smartcard resetlendi, yeni imzalama işlemi için tekrar login olmanız gerekir."
            };

            return JsonConvert.SerializeObject(data, Formatting.Indented);
        };
    }
}
