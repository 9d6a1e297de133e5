/*
 * Serializes signing across processes by holding the named system mutex "EPlatform" for each
 * instance's lifetime and forwarding Sign calls to the wrapped IDocumentSigner. The constructor
 * blocks until the mutex is owned, and Dispose releases it, so construct, sign and dispose on one
 * thread.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SmartCardSignature
{
    internal class XadesSigner : IDisposable
    {
        private IDocumentSigner signer;
        private Mutex mutex { get; set; }
        private bool disposed = false;
        public XadesSigner(IDocumentSigner documentSigner)
        {
            try
            {
                // If no mutex with this name exists, the catch below creates one.
                mutex = Mutex.OpenExisting("EPlatform");
                mutex.WaitOne();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Creating it with initial ownership only grants ownership when this call actually
                // created it; otherwise wait.
                mutex = new Mutex(true, "EPlatform", out var createdNew);
                if (!createdNew)
                    mutex.WaitOne();
            }
            catch (AbandonedMutexException e)
            {
                (e.Mutex ?? mutex).ReleaseMutex();
                // The abandoned wait already granted ownership; it is released and then acquired
                // again.
                mutex.WaitOne();
            }
            signer = documentSigner;
        }

        public byte[] Sign(X509Certificate2 cert, Func<byte[], byte[]> signCallback)
        {
            return signer.CreateSign(cert, signCallback);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                // Free any other managed objects here.
                signer.Dispose();
                // ReleaseMutex succeeds only on the thread that acquired the mutex in the
                // constructor.
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
            disposed = true;
        }
        ~XadesSigner()
        {
            // The finalizer thread never owns the mutex, so only the disposing path releases it.
            Dispose(false);
        }
    }
}
