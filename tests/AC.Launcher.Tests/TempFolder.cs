/*
 * Gives each test its own uniquely named directory under the system temp path, writes text files
 * into it, and deletes the whole tree on disposal.
 */
using System;
using System.IO;

namespace AC.Launcher.Tests
{
    /// <summary>A fresh folder for one test, removed afterwards; its path ends in '/'.</summary>
    public sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "aclt-" + Guid.NewGuid().ToString("N")) + "/";

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string Write(string relative, string text)
        {
            // Plain concatenation relies on Path ending in '/', so "sub/a.txt" lands inside the
            // folder.
            var file = Path + relative;
            // Creates any missing subfolders named in the relative path before writing.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public void Dispose()
        {
            // IOException is swallowed, so a locked or already-deleted folder never fails the
            // test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
