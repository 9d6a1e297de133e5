/*
 * Pairs the card PIN and certificate choice with a flat set of string fields grouped as
 * PdfElements.
 */
namespace SmartCardSignature
{
    public class EDefterBasvuruModel
    {
        /// <summary>
        /// Holds the PinCode and CertificateId for the card.
        /// </summary>
        public SmartCardModel SmartCardModel { get; set; }
        public EDefterPdfElements PdfElements { get; set; }
    }

    public class EDefterPdfElements
    {
        /// <summary>
        /// Serialized JSON keys follow these exact lower camel case names, so renaming a property
        /// changes the key that is emitted.
        /// </summary>
        public string mukellefTipi { get; set; }
        public string vkn { get; set; }
        public string tckn { get; set; }
        public string unvan { get; set; }
        public string ad { get; set; }
        public string soyad { get; set; }
        /// <summary>
        /// Dates are kept as plain strings; no format is parsed or checked here.
        /// </summary>
        public string eImzaGecerlilikTarih { get; set; }
        public string uygulamayaBaslamaTarihi { get; set; }
        public string yazilim { get; set; }
        public string yazilimUreticiAdi { get; set; }
        public string versiyon { get; set; }
        public string ticaretSicilNo { get; set; }
        public string ticaretSicilMemurlugu { get; set; }
        public string kanuniMerkezi { get; set; }
        public string kurulusTarihi { get; set; }
        public string adresi { get; set; }
        public string bagliBulunduguOda { get; set; }
        public string odaSicilNo { get; set; }
        public string mukellefTelNo { get; set; }
        public string faxNo { get; set; }
        public string mukellefEmail { get; set; }
        public string websitesi { get; set; }
        public string irtibatAdi { get; set; }
        public string irtibatSoyadi { get; set; }
        public string irtibatTelNo { get; set; }
        public string irtibatCepNo { get; set; }
        public string irtibatEmail { get; set; }
    }
}
