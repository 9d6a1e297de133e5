/*
 * Request body that pairs card credentials with a user-document signing model.
 */
namespace SmartCardSignature
{
    public class ServiceModel
    {
        public SmartCardModel SmartCardModel { get; set; }
        public SignUserDocumentModel SignUserDocumentModel { get; set; }
    }
}
