/*
 * Packs one byte array into an in-memory ZIP archive under a given entry name, and extracts the
 * content of an archive that must hold exactly one entry.
 */
using System.IO;
using System.IO.Compression;

namespace SmartCardSignature
{
    public class ZipHelper
    {
        public byte[] ZipFile(byte[] data, string fileName)
        {
            using (var inputStream = new MemoryStream(data, false))
            using (var outputStream = new MemoryStream())
            {
                // The archive must be disposed before ToArray, because ZipArchive writes the
                // central directory only on dispose; reading outputStream earlier would give an
                // incomplete archive.
                using (var archive = new ZipArchive(outputStream, ZipArchiveMode.Create))
                {
                    var entry = archive.CreateEntry(fileName);
                    using (var entryStream = entry.Open())
                    {
                        inputStream.CopyTo(entryStream);
                    }
                }
                return outputStream.ToArray();
            }
        }

        public byte[] UnzipFile(byte[] data)
        {
            using (var inputStream = new MemoryStream(data, false))
            using (var archive = new ZipArchive(inputStream, ZipArchiveMode.Read))
            {
                // Empty archives and archives with several entries both throw, so reading
                // Entries[0] below is unambiguous.
                if (archive.Entries.Count == 0)
                    throw new System.Exception("Zip içerisinde dosya yok.");
                if (archive.Entries.Count > 1)
                    throw new System.Exception("Zip içerisinde birden fazla dosya bulunamaz.");

                using (var unzippedEntryStream = new MemoryStream())
                using (var entryStream = archive.Entries[0].Open())
                {
                    entryStream.CopyTo(unzippedEntryStream);
                    return unzippedEntryStream.ToArray();
                }
            }
        }
    }
}
