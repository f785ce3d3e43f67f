/*
 * Builds the folder paths the launcher uses, and copies, mirrors and names files inside them.
 * Every path is a string with a trailing backslash, rooted either at the folder holding the
 * running assembly or at a folder under the user's Documents directory. Get chooses between those
 * two roots for a given subfolder. CopyFolder and MirrorFolder walk a source tree recursively,
 * handling a folder's files before its subfolders. CleanFileName makes a string usable as a file
 * name.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;

namespace AC.Launcher.Utility
{
    static class AppFolder
    {
        /// <summary>
        /// Static initializers run in textual order, so any field built from another field (for
        /// example UserLauncherDataFileStoreDir from UserLauncherDataDir) must stay below the field
        /// it uses, or it will read null.
        /// </summary>
        static public string AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        static public string LauncherSupportDir = AppPath + "launcher\\" + "support\\";
        /// <summary>
        /// SpecialFolder.Personal is the user's Documents folder.
        /// </summary>
        static public string UserDataPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Assetto Corsa\\";
        static public string DefaultConfigDir = AppPath + "cfg\\";
        static public string UserConfigDir = UserDataPath + "cfg\\";
        static public string DefaultContentDir = AppPath + "content\\";
        static public string UserContentDir = UserDataPath + "content\\";
        static public string DefaultPluginsDir = AppPath + "plugins\\";
        static public string UserPluginsDir = UserDataPath + "plugins\\";
        static public string DefaultLauncherDir = AppPath + "launcher\\";
        static public string UserLauncherDir = UserDataPath + "launcher\\";
        static public string DefaultLauncherDataDir = AppPath + "launcherdata\\";
        static public string UserLauncherDataDir = UserDataPath + "launcherdata\\";
        static public string UserLauncherDataFileStoreDir = UserLauncherDataDir + "filestore\\";
        static public string UserLauncherDataBackupDir = UserLauncherDataDir + "backups\\";
        static public string UserOutDir = UserDataPath + "out\\";
        static public string UserSetupDir = UserDataPath + "setups\\";
        static public string DefaultThemesDir = DefaultLauncherDir + "themes\\";
        static public string UserThemesDir = UserDataPath + "themes\\";
        static public string DefaultAppsDir = AppPath + "apps\\python\\";
        static public string DefaultReplayDir = AppPath + "replay\\";
        static public string UserReplayDir = UserDataPath + "replay\\";
        /// <summary>
        /// The ".." stays inside the string unresolved, so this points one level above the install
        /// folder.
        /// </summary>
        static public string SteamWorkshopDir = AppPath + "..\\workshop\\content\\244210\\";
        static public string UserLicenseDir = UserDataPath + "lic\\";
        static public string LocalesDir = AppPath + "system\\locales\\";
        static public string LauncherLocalesDir = AppPath + "system\\locales\\launcher\\";
        static public string UserLogsDir = UserDataPath + "logs\\";
        static public string UserTemplateDir = UserDataPath + "templates\\";

        /// <summary>
        /// Only the user-side folder is tested: if UserDataPath + foldername exists it is returned,
        /// otherwise AppPath + foldername is returned whether or not that folder exists.
        /// </summary>
        public static string Get(string foldername)
        {
            foldername = Directory.Exists(UserDataPath + foldername) ? UserDataPath + foldername : AppPath + foldername;
            return foldername;
        }

        /// <summary>
        /// Does nothing when the folder already exists, so it can be called on every use.
        /// </summary>
        public static void CreateIfNonExistant(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Copies files before recursing into subfolders; File.Copy is called without overwrite, so
        /// a same-named file already in the destination throws IOException and leaves the copy
        /// partly done.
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
        /// Each character invalid in a file name is stripped in turn, so "a:b?c" becomes "abc";
        /// nothing is substituted, and an all-invalid name becomes an empty string.
        /// </summary>
        public static string CleanFileName(string fileName)
        {
            return System.IO.Path.GetInvalidFileNameChars()
                .Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
        }

        /// <summary>
        /// With overwrite false, destination files that already exist are left as they are; with
        /// delete true, destination files with no same-named source file are removed, but only
        /// files are removed, never subfolders.
        /// </summary>
        static public void MirrorFolder(string sourceFolder, string destFolder, bool delete, bool overwrite = true)
        {
            if (!Directory.Exists(destFolder))
                Directory.CreateDirectory(destFolder);
            string[] files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                string dest = Path.Combine(destFolder, name);
                // Both branches make the same call, so the net rule is to copy when the target is
                // missing, or when it exists and overwrite is true.
                if (!File.Exists(dest))
                    File.Copy(file, dest, overwrite);
                else
                    if (overwrite)
                    File.Copy(file, dest, overwrite);
            }

            if (delete)
            {
                // Files are matched by name only, one folder level at a time; the recursion below
                // repeats this for each subfolder of the source.
                files = Directory.GetFiles(destFolder);
                foreach (string file in files)
                {
                    string name = Path.GetFileName(file);
                    string destfile = Path.Combine(sourceFolder, name);
                    if (!File.Exists(destfile))
                        File.Delete(file);
                }
            }


            string[] folders = Directory.GetDirectories(sourceFolder);
            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder);
                string dest = Path.Combine(destFolder, name);
                MirrorFolder(folder, dest, delete, overwrite);
            }
        }
    }
}
