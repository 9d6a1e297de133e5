/*
 * Three POST endpoints sign e-Defter documents, and they differ only in the content name they pass
 * to the shared base method. The base reads the JSON body into EDefterFileModel and hands it to
 * EDefterHelper, which returns the signed zip and the signature value as JSON.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;

namespace SmartCardSignature.WindowsService
{
    /// <summary>
    /// Request body: card credentials plus the zipped file, given as Base64, and its name.
    /// </summary>
    public class EDefterFileModel
    {
        public SmartCardModel SmartCardModel { get; set; }
        public EDefterUserDocumentModel EDefterUserDocumentModel { get; set; }
    }

    public class EDefterUserDocumentModel
    {
        public string FileName { get; set; }
        public string FileSource { get; set; }
    }

    /// <summary>
    /// Response body: the signed zip in Base64 and the signature value read from the signer.
    /// </summary>
    public class EDefterSignedFileModel
    {
        public string FileSource { get; set; }
        public string SignatureValue { get; set; }
    }

    /// <summary>
    /// Defter / Berat / Rapor imzalayıcıları için ortak imzalama mantığı.
    /// </summary>
    public class BaseeDefterSignerRequestHandler
    {
        public string SigneDefter(string contentName, HttpListenerContext httpListenerContext)
        {
            using (StreamReader stream = new StreamReader(httpListenerContext.Request.InputStream))
            {
                var content = stream.ReadToEnd();
                // Nothing is validated here; a body without EDefterUserDocumentModel surfaces as
                // an exception inside the helper.
                var model = JsonConvert.DeserializeObject<EDefterFileModel>(content); 
                return new EDefterHelper().HandleEDefterSignature(model, contentName);
            }
        }
    }

    public class EDefterBeratSignerRequestHandler : BaseeDefterSignerRequestHandler, IRequestHandler
    {
        public string Path => "/signberat";

        public string HttpMethod => "POST";

        Func<HttpListenerContext, string> IRequestHandler.Invoke => (context) =>
        {
           
            // The content name is the only thing that differs between these handlers; it is passed
            // on to EDefterSigner.
            return SigneDefter("edefter:berat", context);
        };
    }

    public class EDefterRaporSignerRequestHandler : BaseeDefterSignerRequestHandler, IRequestHandler
    {
        public string Path => "/signdefterraporu";

        public string HttpMethod => "POST";

        Func<HttpListenerContext, string> IRequestHandler.Invoke => (context) =>
        {
            return SigneDefter("edefter:defterraporu", context);
        };
    }

    public class EDefterSignerRequestHandler : BaseeDefterSignerRequestHandler, IRequestHandler
    {
        public string Path => "/signdefter";

        public string HttpMethod => "POST";

        Func<HttpListenerContext, string> IRequestHandler.Invoke => (context) =>
        {
            return SigneDefter("edefter:defter", context);
        };
    }
}
