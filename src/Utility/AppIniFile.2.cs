using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace AC.Launcher.Utility
{
    static class AppIniFile
    {
        /// <summary>
        /// Takes a name without ".ini". On first use the default copy is seeded into the user cfg
        /// folder. The user path is returned even if neither file exists, and UserConfigDir must
        /// already exist for the copy to succeed.
        /// </summary>
        public static string Get(string ininame)
        {
            ininame += ".ini";

            if (!File.Exists(AppFolder.UserConfigDir + ininame))
            {
                if (File.Exists(AppFolder.DefaultConfigDir + ininame))
                    File.Copy(AppFolder.DefaultConfigDir + ininame, AppFolder.UserConfigDir + ininame);
            }

            return AppFolder.UserConfigDir + ininame;
        }

        /// <summary>
        /// Unlike Get, ininame here is a full path. Section names in ignoresections are skipped by
        /// exact, case-sensitive match.
        /// </summary>
        public static string GetAsJson(string ininame, bool asarray, string[] ignoresections)
        {
            var jsonSerializer = new JavaScriptSerializer();
            StreamReader sr = new StreamReader(ininame);
            string jsonString = sr.ReadToEnd();
            sr.Close();
            sr.Dispose();
            var ini = new IniFile(ininame);
            // Raised so that large files do not exceed the serializer's default length limit and
            // throw.
            jsonSerializer.MaxJsonLength = 999999999;
            var sections = ini.GetCategories();

            if (!asarray)
            {
                // Produces {"SECTION":{"KEY":"value"}}, with tab characters removed from values.
                var dict = new Dictionary<string, object>();
                foreach (var section in sections)
                {
                    if (Array.IndexOf(ignoresections, section) != -1) continue;
                    var keys = ini.GetKeys(section);
                    var propdict = keys.ToDictionary(key => key, key => ini.IniReadValue(section, key).Replace("\t", ""));
                    dict.Add(section, propdict);
                }
                jsonString = jsonSerializer.Serialize(dict);
            }
            else
            {
                // Keys are dropped and each section becomes an array of values: [S] A=1 B=2 gives
                // {"aaData":[["1","2"]]}.
                var arrs = new List<object>();
                foreach (var section in sections)
                {
                    if (Array.IndexOf(ignoresections, section) != -1) continue;
                    var keys = ini.GetKeys(section);
                    var prop = keys.Select(key => ini.IniReadValue(section, key).Replace("\t", "")).ToList();
                    arrs.Add(prop);
                }
                jsonString = jsonSerializer.Serialize(arrs);
                jsonString = "{\"aaData\":" + jsonString + "}";
            }

            return jsonString;
        }

        /// <summary>
        /// Copies into the target only keys whose target value is empty or missing, so existing
        /// values are never replaced. Returns the number of keys written.
        /// </summary>
        public static int Merge(string sourceini, string targetini)
        {
            int result = 0;

            var source = new IniFile(sourceini);
            var target = new IniFile(targetini);

            // For each section
            foreach (var section in source.GetCategories())
            {
                // For each key
                foreach (var key in source.GetKeys(section))
                {
                    if (target.IniReadValue(section, key) == "")
                    {
                        target.IniWriteValue(section, key, source.IniReadValue(section, key));
                        result++;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes blank lines, including lines of only "\r" left by splitting on '\n'. Adds one
        /// empty line before each "[" header after the first line and ends every line with "\n".
        /// "[A]\nx=1\n\n\n[B]" becomes "[A]\nx=1\n\n[B]\n".
        /// </summary>
        public static void Format(string inifile)
        {
            string iniText = File.ReadAllText(inifile);
            string[] iniLines = iniText.Split('\n');
            iniText = "";

            for (int i = 0; i < iniLines.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(iniLines[i]) && !string.IsNullOrEmpty(iniLines[i]))
                {
                    if (iniLines[i].StartsWith("[") && i > 0) iniText += "\n"; // Add empty line between sections
                    iniText += iniLines[i] + "\n";
                }
            }

            File.WriteAllText(inifile, iniText);
        }
    }
}
