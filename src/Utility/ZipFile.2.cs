using System;
using System.IO;
using System.IO.Packaging;

namespace AC.Launcher.Utility
{
    class ZipFile
    {
        private const long BufferSize = 4096;

        public static void AddFileToZip(string zipFilename, string fileToAdd)
        {
            // OpenOrCreate adds to an existing archive, or creates one if the file is missing.
            using (Package zip = System.IO.Packaging.Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                // Only the file name is kept, so every entry sits at the root. Two files with the
                // same name from different folders replace each other.
                var destFilename = ".\\" + Path.GetFileName(fileToAdd);
                Uri uri = PackUriHelper.CreatePartUri(new Uri(destFilename, UriKind.Relative));
                // CreatePart throws if the part URI already exists, so the old entry is removed
                // first.
                if (zip.PartExists(uri))
                {
                    zip.DeletePart(uri);
                }
                System.IO.Packaging.PackagePart part = zip.CreatePart(uri, "", System.IO.Packaging.CompressionOption.Normal);
                // FileShare.ReadWrite allows reading a file that another process still has open
                // for writing.
                using (FileStream sourchstream = new FileStream(fileToAdd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (Stream destinationStream = part.GetStream())
                    {
                        CopyStream(sourchstream, destinationStream);
                    }
                }
            }
        }

        /// <summary>
        /// The callback runs only after the package has been closed. It is skipped if adding the
        /// file throws.
        /// </summary>
        public static void AddFileToZip(string zipFilename, string fileToAdd, Action callback)
        {
            AddFileToZip(zipFilename, fileToAdd);
            if (callback != null) callback();
        }

        public static void CopyStream(FileStream inputStream, Stream outputStream)
        {
            // The buffer is never larger than the file: a 1000-byte file uses 1000 bytes, a
            // 10000-byte file uses 4096. An empty file makes the first Read return 0, so the part
            // is left empty.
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
