/*
 * Adds single files to a zip archive through System.IO.Packaging, which also writes its own
 * content-types entry into the archive. Each file is stored at the archive root under its file
 * name, replacing any entry of that name, and its bytes are copied through a small buffer.
 */
using System;
using System.IO.Packaging;
using System.IO;

namespace AC.Launcher.Utility
{
    class ZipFile
    {
        private const long BufferSize = 4096;

        public static void AddFileToZip(string zipFilename, string fileToAdd)
        {
            using (Package zip = System.IO.Packaging.Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                // Only the file name is kept, so files with the same name from different folders
                // replace each other in the archive.
                string destFilename = ".\\" + System.IO.Path.GetFileName(fileToAdd);
                Uri uri = PackUriHelper.CreatePartUri(new Uri(destFilename, UriKind.Relative));
                if (zip.PartExists(uri))
                {
                    zip.DeletePart(uri);
                }
                PackagePart part = zip.CreatePart(uri, "", CompressionOption.Normal);
                // FileShare.ReadWrite lets a file that another process still holds open for
                // writing be read.
                using (FileStream fileStream = new FileStream(fileToAdd, FileMode.Open, FileAccess.Read,FileShare.ReadWrite))
                {
                    using (Stream dest = part.GetStream())
                    {
                        CopyStream(fileStream, dest);
                    }
                }
            }
        }

        /// <summary>
        /// The callback runs only after the archive is closed, and not at all if adding throws.
        /// </summary>
        public static void AddFileToZip(string zipFilename, string fileToAdd, Action callback)
        {
            AddFileToZip(zipFilename, fileToAdd);
            if (callback != null) callback();
        }

        public static void CopyStream(FileStream inputStream, Stream outputStream)
        {
            // The buffer is capped at 4096 bytes: a 1000-byte file gets a 1000-byte buffer and a
            // single read. A zero-length file gets an empty buffer, Read returns 0 at once, and
            // the entry is left empty.
            long bufferSize = inputStream.Length < BufferSize ? inputStream.Length : BufferSize;
            byte[] buffer = new byte[bufferSize];
            int bytesRead = 0;
            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                outputStream.Write(buffer, 0, bytesRead);
            }
        }
    }
}
