/*
 * GET /getcertificates switches the manager to the card type named in the query string, then lists
 * its certificates as JSON. Each entry carries a display label, purpose, key usages, signature
 * eligibility and a flag for the certificate that PickSignatureCertificateIndex recommends. Any
 * failure becomes a 500 response whose JSON body describes the error, with separate messages for a
 * library that can't be loaded and a 32/64-bit mismatch.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SmartCardSignature
{
    public class CertificateRequestHandler : IRequestHandler
    {
        public string Path => "/getcertificates";

        public string HttpMethod => "GET";

        Func<HttpListenerContext, string> IRequestHandler.Invoke => (context) =>
        {
            try
            {
                // Kullanıcı UI’den kart türünü seçti
                var cardType = context.Request.QueryString["cardtype"] ?? "AKIS";
                // Called before Certificates is read, so the list is taken after the card type is
                // set.
                SmartCardManager.Instance.SetCardType(cardType);  // arka planda doğru sürücüyü yükle

                ObservableCollection<Certificate> certs = SmartCardManager.Instance.Certificates;

                // A card with no certificates yields status 200 and "[]", not an error.
                if (certs == null || !certs.Any())
                {
                    context.Response.StatusCode = 200;
                    return JsonConvert.SerializeObject(new object[] { }, Formatting.Indented);
                }

                // Computed once; an entry is flagged when its Index equals this value, so if no
                // index matches, none is flagged.
                int recommendedIndex = SmartCardManager.Instance.PickSignatureCertificateIndex();

                // Select is lazy, so this projection runs inside SerializeObject below, still
                // within the try, and its exceptions reach the catches.
                var data = certs.Select(cert =>
                {
                    var purpose = SmartCardManager.PurposeLabel(cert.X509Certificate);
                    bool isQualified = SmartCardManager.IsQualified(cert.X509Certificate);

                    string kind = isQualified
                        ? "Nitelikli Elektronik Sertifika"
                        : "Mali Mühür Sertifika";

                    string cn = cert.X509Certificate.GetNameInfo(X509NameType.SimpleName, false);
                    // Produces e.g. "Mali Mühür Sertifika (<purpose>) - <CN> - <serial>"; unlike
                    // Certificate.FriendlyName, this label uses IsQualified and adds the purpose.
                    string label = $"{kind} ({purpose}) - {cn} - {cert.SerialNumber}";

                    return new
                    {
                        Name = label,
                        Index = cert.Index,
                        ExpireDate = cert.ExpireDateStr,
                        Available = cert.Available,
                        Purpose = purpose,
                        KeyUsages = SmartCardManager.KeyUsageNames(cert.X509Certificate),
                        IsSignature = SmartCardManager.IsSignatureEligible(cert.X509Certificate),
                        IsQualified = isQualified,
                        IsRecommended = (cert.Index == recommendedIndex),
                    };
                });

                return JsonConvert.SerializeObject(data, Formatting.Indented);
            }
            catch (DllNotFoundException ex)
            {
                // Thrown when the native PKCS#11 library or one of its dependencies can't be
                // loaded.
                context.Response.StatusCode = 500;
                return JsonConvert.SerializeObject(new
                {
                    ErrorType = "DLL Bulunamadı",
                    Message = ex.Message,
                    Detail = "PKCS#11 kütüphanesi (akisp11.dll) veya bağımlılığı bulunamıyor.",
                    Suggestion = "Lütfen AKIS smart card sürücüsünü yeniden yükleyin."
                }, Formatting.Indented);
            }
            catch (BadImageFormatException ex)
            {
                // Thrown when the native library's bitness doesn't match the process.
                context.Response.StatusCode = 500;
                return JsonConvert.SerializeObject(new
                {
                    ErrorType = "Hatalı DLL Formatı",
                    Message = ex.Message,
                    Detail = "DLL 32-bit/64-bit uyumsuzluğu olabilir.",
                    Suggestion = "Uygulamanızı x64 platformda çalıştırdığından emin olun."
                }, Formatting.Indented);
            }
            catch (Exception ex)
            {
                // Covers every other failure, including those from the lazy projection; the body
                // exposes the exception type and stack trace.
                context.Response.StatusCode = 500;
                return JsonConvert.SerializeObject(new
                {
                    ErrorType = "Sertifika Yükleme Hatası",
                    Message = ex.Message,
                    ExceptionType = ex.GetType().Name,
                    StackTrace = ex.StackTrace,
                    Suggestion = "PKCS#11 initialize edilemedi. Smart card reader takılı ve aktif olduğundan emin olun."
                }, Formatting.Indented);
            }
        };
    }
}
