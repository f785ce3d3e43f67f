using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AC.Launcher.Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AC.Launcher.Tests
{
    /// <summary>
    /// A game install folder and a user folder for one test: AppFolder's paths point into them,
    /// HOME points at the user folder's parent (so the stand-in programs find the same user
    /// folder), and the stand-ins acs.exe, acShowroom.exe and alnotroCalibration.exe are in the
    /// install folder. Everything is put back on Dispose.
    /// </summary>
    public sealed class Install : IDisposable
    {
        private static readonly FieldInfo[] Fields = typeof(AppFolder).GetFields(BindingFlags.Public | BindingFlags.Static);
        private readonly object[] _saved = Fields.Select(f => f.GetValue(null)).ToArray();
        private readonly string _home = Environment.GetEnvironmentVariable("HOME");
        private readonly TempFolder _root = new TempFolder();

        public readonly string App, User;

        public Install()
        {
            App = _root.Path + "install/";
            User = _root.Path + "home/Assetto Corsa/";
            string oldApp = AppFolder.AppPath, oldUser = AppFolder.UserDataPath;
            foreach (var f in Fields)
            {
                var v = (string)f.GetValue(null);
                if (v.StartsWith(oldApp)) f.SetValue(null, App + v.Substring(oldApp.Length));
                else if (v.StartsWith(oldUser)) f.SetValue(null, User + v.Substring(oldUser.Length));
            }
            Environment.SetEnvironmentVariable("HOME", _root.Path + "home");
            foreach (var dir in new[] { App + "cfg", User + "cfg", User + "logs", User + "lic", User + "launcherdata", User + "templates" })
                Directory.CreateDirectory(dir);
            foreach (var exe in new[] { "acs.exe", "acShowroom.exe", "alnotroCalibration.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), App + exe);
        }

        public string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The simulator's log once it holds a line that contains text (the stand-ins run apart).</summary>
        public string WaitForLog(string text)
        {
            var log = User + "logs/log.txt";
            for (var i = 0; i < 300; i++)
            {
                if (File.Exists(log) && File.ReadAllText(log).Contains(text)) return File.ReadAllText(log);
                Thread.Sleep(50);
            }
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        public void Dispose()
        {
            for (var i = 0; i < Fields.Length; i++) Fields[i].SetValue(null, _saved[i]);
            Environment.SetEnvironmentVariable("HOME", _home);
            _root.Dispose();
        }
    }
}
