/*
 * Turns the Base64 zip from a request into a signed zip. The content is decoded, unzipped, read as
 * UTF-8 XML and signed through SmartCardManager. The result is zipped under the original file name
 * and returned as Base64 JSON together with the signature value.
 */
using Newtonsoft.Json;
using System;
using System.IO.Compression;
using System.Text;

namespace SmartCardSignature.WindowsService
{
    class EDefterHelper
    {
        public string HandleEDefterSignature(EDefterFileModel eDefterServiceModel, string contentName)
        {
            var fileSource = eDefterServiceModel.EDefterUserDocumentModel.FileSource;
            var fileName = eDefterServiceModel.EDefterUserDocumentModel.FileName;
            var unzippedFileSource = new ZipHelper().UnzipFile(Convert.FromBase64String(fileSource));
            var xml = new UTF8Encoding().GetString(unzippedFileSource);

            var signer = new EDefterSigner(xml, contentName);
            // SignatureValue is read from the signer further down, so it depends on this call
            // having run first.
            var signedEncodedXml = SmartCardManager.Instance.SignFile(signer);

            var signedZippedXml = new ZipHelper().ZipFile(signedEncodedXml, fileName);

            var result = new EDefterSignedFileModel()
            {
                FileSource = Convert.ToBase64String(signedZippedXml),
                SignatureValue = signer.SignatureValue
            };
            return JsonConvert.SerializeObject(result);
        }
    }
}
