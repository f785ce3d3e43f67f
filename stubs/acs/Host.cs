// Shared by the stand-ins for the simulator's programs: the user's folder, its ini files and the
// simulator's log (the user's logs/log.txt).
using System;
using System.IO;
using System.Linq;

internal static class Host
{
    public static readonly string UserDataPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Assetto Corsa");

    /// <summary>A value of the user's cfg/&lt;ini&gt;; "" when absent.</summary>
    public static string ReadIni(string ini, string section, string key)
    {
        var file = Path.Combine(UserDataPath, "cfg", ini);
        if (!File.Exists(file)) return "";
        string current = null;
        foreach (var line in File.ReadAllLines(file).Select(l => l.Trim()))
        {
            if (line.StartsWith("[")) current = line.Trim('[', ']');
            else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                && line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                return line.Substring(key.Length + 1).Trim();
        }
        return "";
    }

    public static void Log(string line)
    {
        var logs = Path.Combine(UserDataPath, "logs");
        Directory.CreateDirectory(logs);
        File.AppendAllText(Path.Combine(logs, "log.txt"), line + Environment.NewLine);
    }
}
