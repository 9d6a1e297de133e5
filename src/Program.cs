/*
 * Starts the HTTP listener on the prefix given as the first argument, or on localhost port 8085,
 * then blocks the main thread forever while a background thread serves requests.
 */
using System;
using System.Threading;

namespace SmartCardSignature
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:8085/";
            using (var listener = new RequestListener(prefix))
            {
                listener.Start();
                Console.WriteLine($"SmartCardSignature dinliyor: {prefix}");
                // The listener's serving thread is a background thread, so this sleep is what
                // keeps the process alive.
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
