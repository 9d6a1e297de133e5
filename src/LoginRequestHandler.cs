/*
 * POST /login reads PinCode and Index from a JSON body and logs in to the card through
 * SmartCardManager. Success returns a confirmation message. Every failure sets a status code and
 * throws an Exception with a user-facing message.
 */
using Net.Pkcs11Interop.Common;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;

namespace SmartCardSignature
{
    public class LoginRequestHandler : IRequestHandler
    {
        public string Path => "/login";

        public string HttpMethod => "POST";

        Func<HttpListenerContext, string> IRequestHandler.Invoke => (context) => {
            using (StreamReader stream = new StreamReader(context.Request.InputStream))
            {
                var content = stream.ReadToEnd();
                // The body is parsed dynamically: a missing or null Index makes the int conversion
                // throw before the PIN check, and a missing PinCode becomes null and fails that
                // check.
                dynamic bodyObject = JsonConvert.DeserializeObject(content);
                string pinCode = bodyObject.PinCode;
                int certificateIndex = bodyObject.Index;

                if (String.IsNullOrWhiteSpace(pinCode))
                {
                    // This check sits outside the try below, so its 400 is not remapped to 422.
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                    throw new Exception("Hata: Pin kodu boş gönderilmiş.");
                }

                try
                {
                    SmartCardManager.Instance.Login(certificateIndex, pinCode);

                    var data = new
                    {
                        Message = "Pin kodu doğru"
                    };

                    return JsonConvert.SerializeObject(data, Formatting.Indented);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Login failures are told apart only by exception type: out-of-range is
                    // reported as no card found, and a null argument as no card in the slot.
                    context.Response.StatusCode = 422;
                    throw new Exception("Hata: Usb portlarında herhangi bir smartkart bulunamadı.");
                }
                catch (Pkcs11Exception)
                {
                    context.Response.StatusCode = 422;
                    throw new Exception("Hata: Pin kodu hatalı.");
                }
                catch (ArgumentNullException)
                {
                    context.Response.StatusCode = 422;
                    throw new Exception("Hata: Verilen slot numarasında herhangi bir smartkart takılı değil.");
                }
                catch (Exception)
                {
                    // Any other exception from Login is reported as a wrong PIN.
                    context.Response.StatusCode = 422;
                    throw new Exception("Hata: Pin kodu hatalı.");
                }
            }
        };
    }
}
