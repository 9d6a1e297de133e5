using System;
using System.Security.Cryptography.X509Certificates;

namespace SmartCardSignature
{
    /// <summary>
    /// Signs one document with the given certificate; signCallback signs a hash on the card.
    /// </summary>
    public interface IDocumentSigner : IDisposable
    {
        byte[] CreateSign(X509Certificate2 cert, Func<byte[], byte[]> signCallback);
    }
}
