/*
 * Serves the service's JSON endpoints over HttpListener. Start begins listening and launches a
 * background thread whose loop takes each request and passes it to Handle. Handle picks the first
 * handler whose path and HTTP method match, or builds a 404 message. Whatever the handler returns,
 * or the message of any exception it throws, is written back as a UTF-8 JSON body. Dispose closes
 * the listener, which ends the serving loop.
 */
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;
using SmartCardSignature.WindowsService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SmartCardSignature
{
    /// <summary>
    /// Serves every request handler of the service with HttpListener, one request at a time,
    /// since SmartCardManager is one shared instance.
    /// </summary>
    public class RequestListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<IRequestHandler> handlers = new List<IRequestHandler>
        {
            new HealthCheckRequestHandler(),
            new GetCardTypesRequestHandler(),
            new CertificateRequestHandler(),
            new CertificateDataRequestHandler(),
            new LoginRequestHandler(),
            new ResetSmartCardRequestHandler(),
            new EDefterSignerRequestHandler(),
            new EDefterBeratSignerRequestHandler(),
            new EDefterRaporSignerRequestHandler(),
        };

        /// <summary>
        /// Runs once, before the first instance is made, so the resolver is in place before any
        /// handler loads a module; returning IntPtr.Zero for every other name leaves those names to
        /// the default lookup.
        /// </summary>
        static RequestListener()
        {
            // Pkcs11Interop loads PKCS#11 modules through dlopen in "libdl", which glibc 2.34 and
            // later ship only inside libc.
            NativeLibrary.SetDllImportResolver(typeof(IPkcs11Library).Assembly, (name, assembly, path) =>
                name == "libdl" ? NativeLibrary.Load("libc.so.6") : IntPtr.Zero);
        }

        public RequestListener(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            // IsBackground means this thread does not keep the process alive on its own.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    // GetContext throws one of these once the listener is closed, so Dispose ends
                    // this loop here instead of through an unhandled exception.
                    return;
                }
                // Handle runs on this same thread, so the next GetContext is not called until the
                // current response has been written.
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            // Both comparisons are exact and case-sensitive, and the first match in list order
            // wins; for example, a GET to a path registered only for POST gets the 404 body.
            var handler = handlers.FirstOrDefault(h => h.Path == request.Url.AbsolutePath && h.HttpMethod == request.HttpMethod);
            string body;
            try
            {
                if (handler == null)
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    body = JsonConvert.SerializeObject(new { Message = $"Bulunamadı: {request.HttpMethod} {request.Url.AbsolutePath}" });
                }
                else
                {
                    body = handler.Invoke(context);
                }
            }
            catch (Exception ex)
            {
                // A handler that set its own status, such as 400 or 422, before throwing keeps
                // that status; only a response still at 200 becomes 500.
                if (response.StatusCode == (int)HttpStatusCode.OK)
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                body = JsonConvert.SerializeObject(new { Message = ex.Message }, Formatting.Indented);
            }

            // Writing the response sits in its own try, so a client that has gone away is only
            // logged and does not end the serving thread.
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                response.ContentType = "application/json; charset=utf-8";
                // The length is the UTF-8 byte count, not the character count; a Turkish letter
                // such as "ı" takes two bytes.
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Yanıt gönderilemedi: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Closing makes the pending GetContext in Serve throw, which returns from the loop.
            listener.Close();
        }
    }
}
