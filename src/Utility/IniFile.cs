using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AC.Launcher.Utility
{
    /// <summary>
    /// Reads and writes an ini file in managed code. Every call reads the file anew, so several
    /// instances on one path see each other's writes. Section and key names are matched without
    /// regard to case or surrounding spaces; numbers are read and written with a dot.
    /// </summary>
    public class IniFile
    {
        public string Path;

        public IniFile(string path)
        {
            Path = path;
        }

        private List<string> ReadLines()
        {
            return File.Exists(Path) ? File.ReadAllLines(Path).ToList() : new List<string>();
        }

        private static string SectionOf(string line)
        {
            var t = line.Trim();
            return t.StartsWith("[") && t.Contains("]") ? t.Substring(1, t.IndexOf(']') - 1).Trim() : null;
        }

        private static bool IsKeyLine(string line, out string key, out string value)
        {
            key = value = null;
            var t = line.Trim();
            var eq = t.IndexOf('=');
            if (eq <= 0 || t.StartsWith(";")) return false;
            key = t.Substring(0, eq).Trim();
            value = t.Substring(eq + 1).Trim();
            return true;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The key=value pairs of a section, in file order; empty when the section is absent.
        /// </summary>
        private List<KeyValuePair<string, string>> Pairs(string section)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            string current = null;
            foreach (var line in ReadLines())
            {
                string key, value;
                var found = SectionOf(line);
                if (found != null) current = found;
                else if (Same(current, section) && IsKeyLine(line, out key, out value))
                    pairs.Add(new KeyValuePair<string, string>(key, value));
            }
            return pairs;
        }

        public string IniReadValue(string section, string key)
        {
            return Pairs(section).Where(p => Same(p.Key, key)).Select(p => p.Value).FirstOrDefault() ?? "";
        }

        public double IniReadDouble(string section, string key)
        {
            double value;
            return double.TryParse(IniReadValue(section, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public int IniReadInt32(string section, string key)
        {
            int value;
            return int.TryParse(IniReadValue(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public bool IniAssertValue(string section, string key, string expected)
        {
            return Same(IniReadValue(section, key), expected);
        }

        public void IniWriteValue(string section, string key, double value)
        {
            IniWriteValue(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Replaces the key's value, or adds the key at the end of its section, or adds the section
        /// at the end of the file; the file and its folder are created as needed.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            section = section.Trim();
            key = key.Trim();
            var lines = ReadLines();
            var entry = key + "=" + value;
            int sectionLine = -1, lastKeyLine = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string k, v;
                var s = SectionOf(lines[i]);
                if (s != null)
                {
                    if (sectionLine >= 0) break;
                    if (Same(s, section)) sectionLine = lastKeyLine = i;
                }
                else if (sectionLine >= 0 && IsKeyLine(lines[i], out k, out v))
                {
                    if (Same(k, key))
                    {
                        lines[i] = entry;
                        Save(lines);
                        return;
                    }
                    lastKeyLine = i;
                }
            }
            if (sectionLine >= 0)
                lines.Insert(lastKeyLine + 1, entry);
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(entry);
            }
            Save(lines);
        }

        private void Save(List<string> lines)
        {
            var folder = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(Path, lines, new UTF8Encoding(false));
        }

        public List<string> GetCategories()
        {
            return ReadLines().Select(SectionOf).Where(s => s != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public List<string> GetKeys(string section)
        {
            return Pairs(section).Select(p => p.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
