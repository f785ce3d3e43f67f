using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AC.Launcher.Utility
{
    /// <summary>
    /// Every folder field ends with a backslash, so names can be appended to it directly.
    /// </summary>
    static class AppFolder
    {
        public static string AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        public static string LauncherSupportDir = AppPath + "launcher\\support\\";
        /// <summary>
        /// The per-user root lives under the user's Documents folder. The other User* fields build
        /// on it.
        /// </summary>
        public static string UserDataPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Assetto Corsa\\";
        public static string DefaultConfigDir = AppPath + "cfg\\";
        public static string UserConfigDir = UserDataPath + "cfg\\";
        public static string DefaultContentDir = AppPath + "content\\";
        public static string UserContentDir = UserDataPath + "content\\";
        public static string DefaultPluginsDir = AppPath + "plugins\\";
        public static string UserPluginsDir = UserDataPath + "plugins\\";
        public static string DefaultLauncherDir = AppPath + "launcher\\";
        public static string UserLauncherDir = UserDataPath + "launcher\\";
        public static string DefaultLauncherDataDir = AppPath + "launcherdata\\";
        public static string UserLauncherDataDir = UserDataPath + "launcherdata\\";
        public static string UserOutDir = UserDataPath + "out\\";
        /// <summary>
        /// The default themes folder is inside the launcher folder, but the user one is directly
        /// under UserDataPath.
        /// </summary>
        public static string DefaultThemesDir = DefaultLauncherDir + "themes\\";
        public static string UserThemesDir = UserDataPath + "themes\\";
        public static string DefaultReplayDir = AppPath + "replay\\";
        public static string UserReplayDir = UserDataPath + "replay\\";
        public static string UserLicenseDir = UserDataPath + "lic\\";
        public static string UserLogsDir = UserDataPath + "logs\\";
        public static string UserTemplateDir = UserDataPath + "templates\\";

        /// <summary>
        /// The user copy wins whenever that folder exists. Get("content") returns UserDataPath +
        /// "content" if it exists, otherwise AppPath + "content". The app folder is not checked,
        /// and no trailing backslash is added.
        /// </summary>
        public static string Get(string foldername)
        {
            // First global, then app, but control if that path exists
            foldername = (Directory.Exists(UserDataPath + foldername) ? UserDataPath : AppPath) + foldername;
            return foldername;
        }

        public static void CreateIfNonExistant(string path)
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Copies recursively without overwriting. File.Copy throws if a file of the same name is
        /// already in the destination, which stops the copy partway.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder)
        {
            if (!Directory.Exists(destFolder))
                Directory.CreateDirectory(destFolder);
            string[] files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                string dest = Path.Combine(destFolder, name);
                File.Copy(file, dest);
            }
            string[] folders = Directory.GetDirectories(sourceFolder);
            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder);
                string dest = Path.Combine(destFolder, name);
                CopyFolder(folder, dest);
            }
        }

        /// <summary>
        /// Removes invalid characters, so "a:b?.ini" becomes "ab.ini". Input that is made only of
        /// invalid characters returns an empty string.
        /// </summary>
        public static string CleanFileName(string fileName)
        {
            return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
        }

        /// <summary>
        /// Copies only files missing from destFolder. Files already there are left as they are,
        /// even if the source differs.
        /// </summary>
        public static void MirrorFolder(string sourceFolder, string destFolder, bool delete, bool overwrite = true)
        {
            if (!Directory.Exists(destFolder))
                Directory.CreateDirectory(destFolder);
            string[] files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                string dest = Path.Combine(destFolder, name);
                if (!File.Exists(dest))
                {
                    File.Copy(file, dest, overwrite);
                }
            }
            // Deletes files in the destination that have no match in the source at the same level.
            // Extra subfolders in the destination are never removed.
            if (delete)
            {
                string[] destfiles = Directory.GetFiles(destFolder);
                foreach (string file in destfiles)
                {
                    string name = Path.GetFileName(file);
                    string source = Path.Combine(sourceFolder, name);
                    if (!File.Exists(source))
                    {
                        File.Delete(file);
                    }
                }
            }
            string[] folders = Directory.GetDirectories(sourceFolder);
            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder);
                string dest = Path.Combine(destFolder, name);
                MirrorFolder(folder, dest, delete, true);
            }
        }
    }
}
