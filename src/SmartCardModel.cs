/*
 * Card credentials sent with requests: the PIN and the chosen certificate's position.
 */
namespace SmartCardSignature
{
    public class SmartCardModel
    {
        public string PinCode { get; set; }

        // 0, 1, …, Certificates.Count-1 aralığında geçerlidir
        public int CertificateId { get; set; }
    }
}
