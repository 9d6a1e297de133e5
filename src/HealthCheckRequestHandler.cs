/*
 * GET /hc returns a fixed SERVICE OK JSON message and touches no card state, so it answers even
 * when no card is present.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace SmartCardSignature
{
    public class HealthCheckRequestHandler : IRequestHandler
    {
        public string Path => "/hc";

        public string HttpMethod => "GET";

        Func<HttpListenerContext, string> IRequestHandler.Invoke => (context) =>
        {
            return JsonConvert.SerializeObject(new
            {
                Message = "SERVICE OK"
            }, Formatting.Indented);
        };
    }
}
