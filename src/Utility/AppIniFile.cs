/*
 * Reads and maintains the launcher's ini settings files through IniFile. Get makes sure a user
 * copy of a named ini exists by copying the default one, and returns the user path. GetAsJson
 * turns a whole ini into JSON, either as nested section/key objects or as a table of value lists.
 * Merge fills keys missing from one ini with values from another, and Format rewrites an ini file
 * without its stray and blank lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace AC.Launcher.Utility
{
    static class AppIniFile
    {
        /// <summary>
        /// The name is given without extension. The default is copied only when the user copy is
        /// missing, so user edits are never replaced. The user path is returned even when neither
        /// file exists, and the copy needs UserConfigDir to exist already.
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
        /// Object form, no skipped sections, upper-case names.
        /// </summary>
        public static string GetAsJson(string ininame)
        {
            return GetAsJson(ininame, false, new string[] { });
        }

        /// <summary>
        /// ininame here is a full file path, unlike Get, because it goes straight to StreamReader
        /// and IniFile.
        /// </summary>
        public static string GetAsJson(string ininame, bool asarray, string[] ignoresections, bool uppercase=true)
        {
            var serializer = new JavaScriptSerializer();

            StreamReader inif = new StreamReader(ininame);
            string json = inif.ReadToEnd();
            inif.Close();
            inif.Dispose();

            IniFile ini = new IniFile(ininame);
            // Raised so large ini files serialize without hitting the serializer's default length
            // limit.
            serializer.MaxJsonLength = 999999999;

            List<string> sections = ini.GetCategories();
            if (!asarray)
            {
                Dictionary<string, object> jarr = new Dictionary<string, object>();
                foreach (string section in sections)
                {
                    try
                    {
                        // Section names are matched exactly, case-sensitive, against
                        // ignoresections.
                        if (Array.IndexOf(ignoresections, section) != -1) continue;

                        List<string> keys = ini.GetKeys(section);
                        // The MODEL/TRACK/SKIN/TYPE test uses the key as written in the file, so
                        // only keys spelled in upper case get their values lower-cased; tabs are
                        // stripped from every value.
                        Dictionary<string, string> jcat = keys.ToDictionary(key => uppercase ? key.ToUpper() : key.ToLowerInvariant(), key =>
                            (key == "MODEL" || key == "TRACK" || key == "SKIN" || key == "TYPE")
                            ? ini.IniReadValue(section, key).Replace("\t", "").ToLowerInvariant()
                            : ini.IniReadValue(section, key).Replace("\t", "")
                        );

                        // Sections "Car" and "CAR" both become "CAR", so Add throws for the
                        // second. ToDictionary also throws when two keys fold to the same case.
                        // The catch below logs and skips that section.
                        jarr.Add(uppercase ? section.ToUpper() : section.ToLowerInvariant(), jcat);
                    }
                    catch (Exception)
                    {
                        Trace.WriteLine("Section already exists: " + ininame + "/" + section);
                    }
                    
                }

                json = serializer.Serialize(jarr);
            }
            else
            {
                // Array form drops keys and section names, keeping each section's values in key
                // order, wrapped as {"aaData":[[...],...]}.
                List<object> jarr = new List<object>();
                foreach (string section in sections)
                {
                    if (Array.IndexOf(ignoresections, section) != -1) continue;
                    List<string> jcat = ini.GetKeys(section).Select(key => ini.IniReadValue(section, key).Replace("\t", "")).ToList();
                    jarr.Add(jcat);
                }

                json = serializer.Serialize(jarr);
                json = "{\"aaData\":"+json+"}";
            }

            return json;
            
        }

        /// <summary>
        /// A key whose target value reads back as "" is written from the source, which covers both
        /// missing keys and keys present but empty; the return value counts those writes.
        /// </summary>
        public static int Merge(string sourceini, string targetini)
        {
            int added = 0;

            IniFile source = new IniFile(sourceini);
            IniFile target = new IniFile(targetini);

            List<string> sections = source.GetCategories();
            foreach (string section in sections)
            {
                List<string> keys = source.GetKeys(section);

                foreach (string key in keys)
                {

                    string targetValue = target.IniReadValue(section, key);

                    if (targetValue == "")
                    {
                        target.IniWriteValue(section, key, source.IniReadValue(section, key));
                        added++;
                    }

                }   // keys

            }   // sections

            return added;
        }

        /// <summary>
        /// Keeps only lines holding "=" or starting with "[" or ";", strips "\r", and writes UTF-8
        /// without BOM. i is the original line index, so a header after dropped leading blank lines
        /// still gets a blank line before it.
        /// </summary>
        public static void Format(string inifile)
        {
            string data = File.ReadAllText(inifile, new UTF8Encoding(false));
            string[] lines = data.Split('\n');
            data = "";
            for (int i = 0; i < lines.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]) && !string.IsNullOrEmpty(lines[i]))
                {
                    if (lines[i].Contains("=") || lines[i].StartsWith("[") || lines[i].StartsWith(";"))
                    {
                        if (lines[i].StartsWith("[") && i > 0) data += Environment.NewLine;
                        data += lines[i].Replace("\r", "")+Environment.NewLine;                        
                    }
                    
                }
            }
            UTF8Encoding enc = new UTF8Encoding(false);
            // Write failures such as a locked file are only logged; read failures above are not
            // caught.
            try
            {
                File.WriteAllText(inifile, data, enc);
            }
            catch (IOException ex)
            {
                Trace.WriteLine("Error formatting "+inifile+":\n"+ex.Message);
            }
        }
    }
}
