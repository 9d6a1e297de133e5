using System;
using System.Net;

namespace SmartCardSignature
{
    /// <summary>
    /// One endpoint of the service: the listener invokes it for requests whose path and method
    /// match, and the string it returns is the JSON body.
    /// </summary>
    public interface IRequestHandler
    {
        string Path { get; }

        string HttpMethod { get; }

        Func<HttpListenerContext, string> Invoke { get; }
    }
}
