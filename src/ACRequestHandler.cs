/*
 * Answers launcher requests by mapping a command name to a handler that takes the request path and
 * query parameters and returns an ACRequestData, usually a text/html message, JSON or CSS body.
 * Handlers read and write INI settings under the user and application folders, list car and track
 * content from the default and user content roots, and start external executables from the
 * application path. License, benchmark and crash handlers run acs.exe to get a request code and
 * then talk to remote HTTP services. UI-only actions such as music, volume and controls are passed
 * on to subscribers through SchemeEvent rather than handled here.
 */
using System.Collections.Specialized;
using AC.Launcher.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using IniFile = AC.Launcher.Utility.IniFile;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;


namespace AC.Launcher
{
    /// <summary>
    /// Every handler has the signature (path, parameters) so it fits the Handlers table; callers
    /// pick one by its command key and invoke it with the remainder of the request.
    /// </summary>
    internal class ACRequestHandler
    {

        /// <summary>
        /// Shared by all instances, but built only once, so each delegate stays bound to the
        /// instance that first read Handlers.
        /// </summary>
        private static Dictionary<string, Func<string, NameValueCollection, ACRequestData>> _handlers;

        /// <summary>
        /// Because the delegates capture the first instance, events raised by Home, showControls
        /// and the music or volume handlers go to that instance's SchemeEvent subscribers,
        /// whichever instance later reads this property.
        /// </summary>
        public Dictionary<string, Func<string, NameValueCollection, ACRequestData>> Handlers
        {
            get
            {
                if (_handlers == null) {
                    // Keys are lowercase command names. "listcars" maps to ListCarsFull, which
                    // adds torque and power curves to the basic car listing.
                    _handlers = new Dictionary<string, Func<string, NameValueCollection, ACRequestData>> {
                        { "exit", Exit },
                        { "home", Home },
                        { "listcars", ListCarsFull },
                        { "listtracks", ListTracks },
                        { "savecombo", SaveCombo },
                        { "start", StartGame },
                        { "calibrate", Calibrate },
                        { "showroom", StartShowRoom },
                        { "getsetting", getSetting },
                        { "getsettings", getSettings },
                        { "setsetting", setSetting },
                        { "stopmusic", stopMusic },
                        { "startmusic", startMusic },
                        { "setvolume", setVolume },
                        { "utility", Utility },
                        { "copyini", copyIni },
                        { "generatecss", generateCSS },
                        { "playsound", playSound },
                        { "showcontrols", showControls },
                        { "getiniasjson", getIniAsJSON },
                        { "savejsontoini", saveJSONtoIni },
                        { "savetofile", saveToFile },
                        { "requestcode", RequestCode },
                        { "checklicense", CheckLicense },
                        { "requestlicense", RequestLicense },
                        { "copytoclipboard", CopyToClipboard },
                        { "openforum", OpenForum },
                        { "browseto", BrowseTo },
                        { "sendbenchmark", SendBenchmark },
                        { "sendcrash", SendCrash },
                        { "print", Print },
                        { "addtoleaderboard", AddToLeaderBoard },
                        { "getvideomodes", GetVideoModesJson},
                        { "initjslibs", InitJSLibs}
                    };
                }

                return _handlers;
            }
        }


        private ACRequestData InitJSLibs(string Path, NameValueCollection Parameters)
        {
            // Serves the jQuery script embedded as a resource, so pages can load it through this
            // scheme without a file on disk.
            return new ACRequestData(true, "application/javascript", Resources.JS.jquery);
        }


        private ACRequestData GetVideoModesJson(string Path, NameValueCollection Parameters)
        {
            // The body is the JSON array built by GetVideoModeList, which runs acs.exe every time
            // this is called.
            return new ACRequestData(true, "application/json", GetVideoModeList());
        }


        private ACRequestData BrowseTo(string Path, NameValueCollection Parameters)
        {
            var url = Parameters["url"];
            if (url.Length > 0)
            {
                Process.Start("http://" + url);
            }
            return Message("OK");
        }

        private ACRequestData Calibrate(string urlPath, NameValueCollection Parameters)
        {
            // Looks for a running calibration process by name so a second copy is not started.
            var processes = Process.GetProcessesByName("alnotroCalibration");
            var alnotroCalibration = new Process
            {
                StartInfo =
                {
                    FileName = AppFolder.AppPath + "\\alnotroCalibration.exe",
                    WorkingDirectory =  AppFolder.AppPath
                }
            };
            // The Process object is always created, but it is only started when no process of that
            // name was found.
            if (processes.Length == 0)
            {
                alnotroCalibration.Start();
                Trace.WriteLine(DateTime.Now + " >> alnotro calibration start ");
            }

            // Close only releases this Process object's handle; a calibration program that was
            // started keeps running.
            alnotroCalibration.Close();
            return Message("OK");
        }

        private ACRequestData AddToLeaderBoard(string Path, NameValueCollection Parameters)
        {
            // Each lap is stored in its own section named LAP_<n>.
            string filePath = AppFolder.AppPath + "leaderboard.ini";
            string driverName = Parameters["name"];
            string trackName = Parameters["track"];
            // The car is always recorded as "f1", whatever the request carries.
            string carName = "f1";
            string lapTime = Parameters["time"];
            IniFile leaderboard = new IniFile(filePath);
            List<string> categories = leaderboard.GetCategories();
            // The new id is derived from the last category returned. Example: a last section of
            // "LAP_7" gives "7" and then id 8; with no sections, "" fails to parse, leaving 0, so
            // the first lap becomes LAP_1.
            string lastCatId = categories.Count > 0 ? categories[(categories.Count - 1)].Replace("LAP_", "") : "";
            int catId = 0;
            int.TryParse(lastCatId, out catId);
            catId++; // new id
            leaderboard.IniWriteValue("LAP_" + catId, "DRIVER", driverName);
            leaderboard.IniWriteValue("LAP_" + catId, "CAR", carName);
            leaderboard.IniWriteValue("LAP_" + catId, "TRACK", trackName);
            leaderboard.IniWriteValue("LAP_" + catId, "TIME", lapTime);
            return Message("OK");
        }

        private ACRequestData Print(string Path, NameValueCollection Parameters)
        {
            // Makes no other change and returns only the text "Printing".
            return Message("Printing");
        }

        private ACRequestData SendBenchmark(string Path, NameValueCollection Parameters)
        {
            // The archive is named after the local time to the second, for example
            // 20240101_120000_perf.zip, so two sends within the same second go to the same file
            // name.
            string filename = AppFolder.UserLauncherDataDir + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_perf.zip";
            try
            {
                // Only files that exist are added. Any failure while building the archive is
                // reported as the code "errorarchivecreation", and nothing is uploaded.
                if(File.Exists(AppFolder.UserConfigDir + "video.ini")) 	ZipFile.AddFileToZip(filename, AppFolder.UserConfigDir + "video.ini");
                if(File.Exists(AppFolder.UserLogsDir + "log.txt"))		ZipFile.AddFileToZip(filename, AppFolder.UserLogsDir + "log.txt");
	        }
			catch (Exception e) 
			{
			    return Message("errorarchivecreation");
			}

			string result;
			try
			{
				// The server's reply text is passed back as the message. An exception during
				// upload becomes "errornetwork". The archive is left on disk in every case.
				result = SendFile(filename);
                return Message(result);
			}
			catch (Exception e)
			{
				return Message("errornetwork");
			}
        }

        private ACRequestData SendCrash(string Path, NameValueCollection Parameters)
        {
            DirectoryInfo logdir = new DirectoryInfo(AppFolder.UserLogsDir);
            string filename = AppFolder.UserLauncherDataDir + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_crash.zip";
			try 
			{
			    // Every launcher*.log in the logs folder is added. A file that raises an
			    // IOException, for example because it is still held open, is skipped so the other
			    // files still go in.
			    FileInfo[] logFiles = logdir.GetFiles("launcher*.log");
		
			    foreach (FileInfo f in logFiles)
			    {
				    try 
				        { 	ZipFile.AddFileToZip(filename, f.FullName); }
				    catch (System.IO.IOException e)
				        { }
			    }

                // The same optional config and log files as the benchmark, plus tp_bench.ini and
                // errors.txt when they exist.
                if (File.Exists(AppFolder.UserConfigDir + "video.ini")) ZipFile.AddFileToZip(filename, AppFolder.UserConfigDir + "video.ini");
                if (File.Exists(AppFolder.UserLogsDir + "log.txt")) ZipFile.AddFileToZip(filename, AppFolder.UserLogsDir + "log.txt");
                if (File.Exists(AppFolder.UserOutDir + "tp_bench.ini")) ZipFile.AddFileToZip(filename, AppFolder.UserOutDir + "tp_bench.ini");
                if (File.Exists(AppFolder.UserLogsDir + "errors.txt")) ZipFile.AddFileToZip(filename, AppFolder.UserLogsDir + "errors.txt");

            }
			catch 
			{
			    return Message("errorarchivecreation");
			}

            try
			{
                string result = SendFile(filename);
				// The local archive is deleted only when the reply contains "OK". Otherwise it
				// stays in the launcher data folder.
				if(result.Contains("OK"))
					File.Delete(filename);
                return Message(result);
			}
			catch (Exception e)
			{
				return Message("errornetwork");
			}
        }

        /// <summary>
        /// Uploads the archive and returns the response body decoded as ASCII. The query carries
        /// the acs.exe request code and the paycode saved by RequestLicense.
        /// </summary>
        private String SendFile(String filename)
        {
            IniFile userlaunch = new IniFile(AppFolder.UserConfigDir + "launcher.ini");
            // Empty or missing until a license request has stored a paycode under SAVED/PAYCODE in
            // launcher.ini.
            String paycode = userlaunch.IniReadValue("SAVED", "PAYCODE");
            var sendurl = "http://www.licensing.example/ACReports/receive.aspx?"
                    + "rc=" + GetLicenseRequestCode() + "&"
                    + "pc=" + paycode;
            // UploadFile posts the file as multipart form data and throws on network or HTTP
            // errors; the callers turn those errors into "errornetwork".
            byte[] result = new WebClient().UploadFile(sendurl, filename);
            return Encoding.ASCII.GetString(result);
        }

        private ACRequestData OpenForum(string Path, NameValueCollection Parameters)
        {
            // Opens the forum page in the default browser and always answers "true".
            Process.Start("http://www.forum.example/forum");
            return Message("true");
        }

        private ACRequestData CopyToClipboard(string Path, NameValueCollection Parameters)
        {
            // The clipboard is changed only when a data parameter is present. The reply is "true"
            // either way.
            if (Parameters["data"] != null)
                Clipboard.SetText(Parameters["data"]);
            return Message("true");
        }

        public event SchemeEventHandler SchemeEvent;


        /// <summary>
        /// Shorthand for a plain, unencoded text/html message.
        /// </summary>
        public static ACRequestData Message(string msgText)
        {
            return Message(msgText, false);
        }

        /// <summary>
        /// Use htmlencode when the text comes from an outside source, such as a process output or a
        /// server reply, and is shown as HTML.
        /// </summary>
        public static ACRequestData Message(string msgText, bool htmlencode)
        {
            if (htmlencode)
                msgText = HttpUtility.HtmlEncode(msgText);
            return new ACRequestData(true, "text/html", msgText);
        }

        protected virtual void OnSchemeHandled(ACSchemeHandlerEventArgs e)
        {
            // The null check covers the case of no subscribers, where raising the event would
            // throw.
            if (SchemeEvent != null)
                SchemeEvent(this, e);
        }


        private ACRequestData copyIni(string Path, NameValueCollection Parameters)
        {
            // Any location other than "userdata", including a missing one, copies a template into
            // the user config folder.
            var location = Parameters["location"] ?? "templates";

            string sourcepath = "";
            string targetpath = "";
            switch (location)
            {
                case "userdata":
                    {
                        sourcepath = AppFolder.UserDataPath;
                        targetpath = AppFolder.UserDataPath;
                    }
                    break;
                default:
                    {
                        sourcepath = AppFolder.UserTemplateDir;
                        targetpath = AppFolder.UserConfigDir;
                    }
                    break;
            }

            // Names are given without extension; ".ini" is added here. Example: source
            // "race_default" becomes <templates>\race_default.ini.
            string source = sourcepath + Parameters["source"] + ".ini";
            string target = targetpath + Parameters["target"] + ".ini";
            // Rejects names that resolve outside their folder, such as "..\\x", before any file is
            // touched.
            if (!IsInsideFolder(sourcepath, source) || !IsInsideFolder(targetpath, target))
                throw new UnauthorizedAccessException();
            Debug.WriteLine("copy from: " + source + " to " + target + " - " + File.Exists(source));
            // check source
            if (File.Exists(source))
                File.Copy(source, target, true);
            // Returns "True" or "False", from bool's ToString, telling whether the source existed.
            // When it did not, nothing is copied.
            return Message("" + File.Exists(source));
        }

        /// <summary>
        /// Decides whether path resolves to a location under baseDir. Both paths are made absolute
        /// first, so ".." segments are resolved before the check.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            // A null or empty base is treated as the current directory.
            string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string separator = System.IO.Path.DirectorySeparatorChar.ToString();
            // The trailing separator stops prefix matches on sibling names. Example: base C:\data\
            // does not match C:\database\x.ini, although the text "C:\data" is a prefix of it.
            if (!basePath.EndsWith(separator))
                basePath += separator;
            string fullPath = System.IO.Path.GetFullPath(path);
            // The comparison ignores case, matching how Windows paths compare.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        #region IniToJSON
        /// <summary>
        /// Ignores its input and returns ACRequestData(false).
        /// </summary>
        private ACRequestData mapIniToJSON(string Path, NameValueCollection Parameters)
        {
            return new ACRequestData(false);
        }

        /// <summary>
        /// Ignores its input and returns ACRequestData(false).
        /// </summary>
        private ACRequestData mapJSONToIni(string Path, NameValueCollection Parameters)
        {
            return new ACRequestData(false);
        }
        #endregion

        /// <summary>
        /// Works like copyIni's userdata branch, but without the IsInsideFolder check on the source
        /// and target names.
        /// </summary>
        private ACRequestData copyFile(string Path, NameValueCollection Parameters)
        {

            string source = AppFolder.UserDataPath + Parameters["source"] + ".ini";
            string target = AppFolder.UserDataPath + Parameters["target"] + ".ini";
            Debug.WriteLine("copy from: " + source + " to " + target + " - " + File.Exists(source));
            // check source
            if (File.Exists(source))
                File.Copy(source, target, true);
            return Message("" + File.Exists(source));
        }


        private ACRequestData Exit(string urlPath, NameValueCollection Parameters)
        {
            // Returns ACRequestData(false) and has no other effect here.
            return new ACRequestData(false);
        }

        /// <summary>
        /// Builds one CSS rule per car skin that has a preview.jpg, so the page can show a skin
        /// thumbnail just by using a class name.
        /// </summary>
        private ACRequestData generateCSS(string urlPath, NameValueCollection Parameters)
        {
            var css = "";

            foreach (var carsFolder in getCarFolders())
            {
                // Cars without a skins folder add no rules.
                var skinFolder = carsFolder + "\\skins";
                var carFolderName = Path.GetFileName(carsFolder);
                if (Directory.Exists(skinFolder))
                {
                    var skinDirectories = Directory.GetDirectories(skinFolder);
                    foreach (var skinPath in skinDirectories)
                    {
                        var skinName = Path.GetFileName(skinPath);
                        // Backslashes become forward slashes so the Windows path can be used
                        // inside a CSS url().
                        var skinWebPath = skinPath.Replace("\\", "/");
                        if (File.Exists(skinPath + "\\preview.jpg"))
                        {
                            // The class name is lower-cased from both folder names. Example: car
                            // folder "Car_A" with skin "Red" gives .skin-car_a-red.
                            css += ".skin-" + carFolderName.ToLower() + "-" + @skinName.ToLower() + " {\n";
                            css += "\tbackground-image: url(\"" + skinWebPath + "/preview.jpg\") !important;\n";
                            css += "}\n\n";
                        }
                    }
                }
            }
            return new ACRequestData(true, "text/css", css);
        }

        private ACRequestData getIniAsJSON(string urlPath, NameValueCollection Parameters)
        {
            // The request path is the INI path relative to the chosen root. Slashes become
            // backslashes, so "/cfg/video.ini" becomes "\cfg\video.ini".
            string file = urlPath.Replace("/", "\\");

            // root=true reads from the application folder; otherwise the user data folder is used.
            string sourcedir = (Parameters["root"] == "true") ? AppFolder.AppPath : AppFolder.UserDataPath;
            string sourcefile = sourcedir + file;
            // A path that escapes the chosen root throws before the file is read.
            if (!IsInsideFolder(sourcedir, sourcefile))
                throw new UnauthorizedAccessException();

            var readAsArray = Parameters["asarray"] == "true";

            // Without the parameter this gives a one-element array holding an empty string, not an
            // empty array.
            var ignoreSections = (Parameters["ignoresections"] ?? "").Split(',');

            string json = "";

            if (!File.Exists(sourcefile))
            {
                // A missing file gives an empty table object ({"aaData":[]}) in array mode, and
                // otherwise the plain text "File Not Found", even though the content type is JSON.
                json = readAsArray ? "{\"aaData\":[]}" : "File Not Found";
            }
            else if (file.Length > 0)
            {
                // The conversion, including how asarray and the ignored sections change the
                // output, is done by AppIniFile.GetAsJson.
                json = AppIniFile.GetAsJson(sourcefile, readAsArray, ignoreSections);
            }


            return new ACRequestData(true, "application/json", json);
        }

        private ACRequestData saveToFile(string urlPath, NameValueCollection Parameters)
        {
            string file = urlPath.Replace("/", "\\");
            string location = Parameters["location"];
            string contents = Parameters["data"];
            // Any location except "appdata" falls back to "userdata", so appdata writes to the
            // default themes folder and everything else to the user themes folder.
            if (location != "appdata" && location != "userdata")
                location = "userdata";

            string baseDir = location == "appdata" ? AppFolder.DefaultThemesDir : AppFolder.UserThemesDir;
            string root = baseDir + file;
            // The target must resolve inside the chosen themes folder.
            if (!IsInsideFolder(baseDir, root))
                throw new UnauthorizedAccessException();
            // Without a data parameter nothing is written; the reply then has an empty body.
            if (contents != null)
                File.WriteAllText(root, contents);

            Trace.WriteLine("saveToFile with " + Parameters.Count + " parameters");
            Trace.WriteLine("Saving data to " + root);

            // Returns the saved contents unchanged, so the caller gets back what was written.
            return new ACRequestData(true, "application/json", contents ?? "");
        }

        /// <summary>
        /// Writes each query parameter into the INI named by the path. Parameter names take the
        /// form SECTION[KEY].
        /// </summary>
        private ACRequestData saveJSONtoIni(string urlPath, NameValueCollection Parameters)
        {
            String file = urlPath.Replace("/", "\\");

            String targetfile = AppFolder.UserDataPath + file;
            // The target is limited to the user data folder.
            if (!IsInsideFolder(AppFolder.UserDataPath, targetfile))
                throw new UnauthorizedAccessException();

            IniFile ini = new IniFile(targetfile);
            for (int i = 0; i < Parameters.Count; i++)
            {
                string key = Parameters.Keys[i];
                // Example: key "VIDEO[WIDTH]" has "[" at index 5, which gives section "VIDEO" and,
                // from Substring(6, 12 - 5 - 2), command "WIDTH".
                int index = key.IndexOf("[", StringComparison.Ordinal);
                string section = index != -1 ? key.Substring(0, index) : key;
                string command = key.Substring(index + 1, key.Length - index - 2);
                string value = Parameters[i];
                ini.IniWriteValue(section, command, value);
            }

            // The reply is always a success object naming the request path. No step before it
            // reports failure through the reply.
            return new ACRequestData(true, "application/json", "{ \"success\" : \"true\", \"message\" : \"Saved as " + urlPath + "\" }");
        }


        /// <summary>
        /// Returns the default car folders followed by the user car folders. The user cars folder
        /// is created first, so listing it cannot fail because it is absent.
        /// </summary>
        private IEnumerable<string> getCarFolders()
        {
            AppFolder.CreateIfNonExistant(AppFolder.UserContentDir + "cars");

            var defaultCars = Directory.GetDirectories(AppFolder.DefaultContentDir + "cars");
            var liveriesCars = Directory.GetDirectories(AppFolder.UserContentDir + "cars");

            // Joined into one array so default cars keep their order ahead of user cars.
            var paths = new string[defaultCars.Length + liveriesCars.Length];
            defaultCars.CopyTo(paths, 0);
            if (liveriesCars.Length > 0)
                liveriesCars.CopyTo(paths, defaultCars.Length);

            return paths;
        }
        /// <summary>
        /// Resolves a short settings name to its INI path through AppIniFile.Get. It throws for an
        /// empty name or for a resolved file that does not exist, so callers never read a missing
        /// file.
        /// </summary>
        private string getFilePath(string file)
        {
            string path = AppIniFile.Get(file);

            if (file.Length < 1)
                throw new ArgumentOutOfRangeException();
            if (!File.Exists(path))
                throw new FileNotFoundException("", path);
            return path;
        }
        private ACRequestData getSetting(string urlPath, NameValueCollection Parameters)
        {
            // All slashes are removed, so "/video" becomes the settings name "video".
            string file = urlPath.Replace("/", "");
            string path = getFilePath(file);

            string section = file;
            // The first parameter's value names the setting. "SECTION/KEY" picks both the section
            // and the key; a bare key is read from the section named after the file.
            string setting = Parameters[0];
            string[] idParts = setting.Split('/');
            IniFile ini = new IniFile(path);

            if (idParts.Length > 1)
            {
                section = idParts[0];
                setting = idParts[1];
            }

            string item = ini.IniReadValue(section, setting);

            return Message(item);
        }
        /// <summary>
        /// Returns a comma-separated list of values, in parameter order, read from the section
        /// named after the file. Example: keys WIDTH and HEIGHT on "video" might give "1920,1080".
        /// </summary>
        private ACRequestData getSettings(string urlPath, NameValueCollection Parameters)
        {
            string file = urlPath.Replace("/", "");
            string list = "";

            // "primaryresolution" is not a file. It returns the primary screen's width and height
            // from WPF's SystemParameters, in device-independent units.
            if (file.ToLower() == "primaryresolution")
            {
                list = SystemParameters.PrimaryScreenWidth + "," + SystemParameters.PrimaryScreenHeight;
            }
            else
            {
                IniFile ini = new IniFile(AppIniFile.Get(file));
                for (int i = 0; i < Parameters.Count; i++)
                {
                    list += ini.IniReadValue(file, Parameters.Keys[i]);
                    // The comma goes only between items, so one key gives no trailing comma and no
                    // keys give an empty string.
                    if (i < Parameters.Count - 1)
                        list += ",";
                }
            }

            return new ACRequestData(true, "text/html", list);
        }

        /// <summary>
        /// The launcher is asked through SchemeEvent to go home, with FunctionName "home". Nothing
        /// is sent back as content.
        /// </summary>
        private ACRequestData Home(string urlPath, NameValueCollection Parameters)
        {
            ACSchemeHandlerEventArgs evt = new ACSchemeHandlerEventArgs { FunctionName = "home" };
            OnSchemeHandled(evt);
            return new ACRequestData(false);
        }


        /// <summary>
        /// Builds one JSON object keyed by lower-cased car folder name, from each car's ui_car.json
        /// plus added paths.
        /// </summary>
        private ACRequestData ListCars(string urlPath, NameValueCollection Parameters)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, dynamic> allcars = new Dictionary<string, dynamic>();


            IEnumerable<string> paths = getCarFolders();

            foreach (string path in paths)
            {

                string name = System.IO.Path.GetFileName(path);
                string uiPath = path + "\\ui\\";
                Dictionary<string, dynamic> carobj = new Dictionary<string, dynamic>();
                string uiFile = path + "\\ui\\ui_car.json";
                // With a ui_car.json, the car's own fields are kept and path, id and image paths
                // are added. Images that are missing are given as the string "false" rather than
                // omitted.
                if (File.Exists(uiFile))
                {
                    string json = File.ReadAllText(uiFile);
                    carobj = serializer.Deserialize<Dictionary<string, dynamic>>(json);
                    // Add throws if ui_car.json already has one of these keys.
                    carobj.Add("path", path.Replace("\\", "/"));
                    carobj.Add("id", name.ToLower());
                    carobj.Add("previewSmall", File.Exists(uiPath + "preview_small.png") ? (uiPath + "preview_small.png").Replace("\\", "/") : "false");
                    carobj.Add("previewLarge", File.Exists(uiPath + "preview_large.png") ? (uiPath + "preview_large.png").Replace("\\", "/") : "false");
                    carobj.Add("badge", File.Exists(uiPath + "badge.png") ? (uiPath + "badge.png").Replace("\\", "/") : "false");
                }
                else
                {
                    // Without the JSON file, a placeholder name and description are used, and
                    // noJSON lets the page tell these cars apart.
                    carobj.Add("name", name);
                    carobj.Add("description", "No car data available.");
                    carobj.Add("noJSON", true);
                }

                var skinFolder = path + "\\skins";
                if (Directory.Exists(skinFolder))
                {
                    var rawSkinDirs = Directory.GetDirectories(skinFolder);
                    var skinDirs = rawSkinDirs.Select(System.IO.Path.GetFileName).ToList();
                    carobj.Add("skins", skinDirs);
                }

                // Folder names must be unique across both content roots, ignoring case, because
                // Add throws on a repeated key.
                allcars.Add(name.ToLower(), carobj);
            }

            var jsonOut = serializer.Serialize(allcars);


            return new ACRequestData(true, "application/json", jsonOut);
        }

        /// <summary>
        /// Same listing as ListCars, plus torqueCurve and powerCurve arrays for cars that have a
        /// data\power.lut file.
        /// </summary>
        private ACRequestData ListCarsFull(string urlPath, NameValueCollection Parameters)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, dynamic> allcars = new Dictionary<string, dynamic>();

            IEnumerable<string> paths = getCarFolders();

            foreach (string path in paths)
            {

                string name = System.IO.Path.GetFileName(path);
                string uiPath = path + "\\ui\\";
                Dictionary<string, dynamic> carobj = new Dictionary<string, dynamic>();
                string uiFile = path + "\\ui\\ui_car.json";
                if (File.Exists(uiFile))
                {
                    string json = File.ReadAllText(uiFile);
                    carobj = serializer.Deserialize<Dictionary<string, dynamic>>(json);
                    carobj.Add("path", path.Replace("\\", "/"));
                    carobj.Add("id", name.ToLower());
                    carobj.Add("previewSmall", File.Exists(uiPath + "preview_small.png") ? (uiPath + "preview_small.png").Replace("\\", "/") : "false");
                    carobj.Add("previewLarge", File.Exists(uiPath + "preview_large.png") ? (uiPath + "preview_large.png").Replace("\\", "/") : "false");
                    carobj.Add("badge", File.Exists(uiPath + "badge.png") ? (uiPath + "badge.png").Replace("\\", "/") : "false");
                }
                else
                {
                    carobj.Add("name", name);
                    carobj.Add("description", "No car data available.");
                    carobj.Add("noJSON", true);
                }

                var skinFolder = path + "\\skins";
                if (Directory.Exists(skinFolder))
                {
                    var rawSkinDirs = Directory.GetDirectories(skinFolder);
                    var skinDirs = rawSkinDirs.Select(System.IO.Path.GetFileName).ToList();
                    carobj.Add("skins", skinDirs);
                }

                String torquecurve = path + "\\data\\power.lut";
                String enginecfg = path + "\\data\\engine.ini";
                if (File.Exists(torquecurve))
                {
                    // The rev limiter is read from engine.ini. Every non-digit is removed, so
                    // "7500 ; rpm" becomes "7500". A missing or empty value makes Convert.ToInt32
                    // throw.
                    var limit = new IniFile(enginecfg).IniReadValue("ENGINE_DATA", "LIMITER");
                    limit = Regex.Replace(limit, @"[^\d]", string.Empty, RegexOptions.Multiline).TrimEnd();
                    int limiter = System.Convert.ToInt32(limit);

                    string lut = File.ReadAllText(torquecurve);
                    // Blank lines are removed and the text is split into rows of "rpm|torque".
                    lut = Regex.Replace(lut, @"^\s*$\n", string.Empty, RegexOptions.Multiline).TrimEnd();
                    string[] tqdata = lut.Split('\n');
                    string[][] tqdataNice = new string[tqdata.Length][];

                    // cleanup
                    for (int i = 0; i < tqdataNice.Length; i++)
                    {
                        // The second row is replaced by a two-slot array of nulls, which the power
                        // loop below skips.
                        if (i == 1)
                        {
                          tqdataNice[i] = new string[2];
                        } 
                        else
                        {
                            string[] rows = tqdata[i].Replace("\r", "").Split('|');
                            // Rows above the limiter are left null, except the last row, which is
                            // always kept.
                            if (limiter >= System.Convert.ToInt32(rows[0]) || i == tqdataNice.Length - 1)
                            {
                              tqdataNice[i] = rows;
                            }
                        }
                    }
                    carobj.Add("torqueCurve", tqdataNice);
                    string[][] ps = new string[tqdataNice.Length][];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        // Null rows and the null second row are skipped, leaving nulls at their
                        // positions in ps.
                        if (tqdataNice[i] != null && tqdataNice[i][0] != null)
                        {
                            ps[i] = new string[2];
                            ps[i][0] = tqdataNice[i][0];
                            // Power in kilowatts is torque times rpm divided by 9548.8. Example:
                            // 5000 rpm and 200 gives 1,000,000 / 9548.8 ≈ 104.7, which rounds to
                            // 105.
                            ps[i][1] = Math.Round((System.Convert.ToInt32(tqdataNice[i][0]) * System.Convert.ToInt32(tqdataNice[i][1]) / 9548.8)).ToString();
                        }
                    }
                    carobj.Add("powerCurve", ps);

                }

                allcars.Add(name.ToLower(), carobj);
             }

            var jsonOut = serializer.Serialize(allcars);


            return new ACRequestData(true, "application/json", jsonOut);
        }

        /// <summary>
        /// Builds a JSON object of default and user tracks keyed by folder name. Unlike cars, the
        /// keys and ids keep their original case.
        /// </summary>
        private ACRequestData ListTracks(string urlPath, NameValueCollection Parameters)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, dynamic> allTracks = new Dictionary<string, dynamic>();

            // Create user folders if none available
            AppFolder.CreateIfNonExistant(AppFolder.UserContentDir + "tracks");

            var defaultTracks = Directory.GetDirectories(AppFolder.DefaultContentDir + "tracks");
            // The user tracks folder is created just before this, so listing it cannot fail
            // because it is absent.
            var userTracks = Directory.GetDirectories(AppFolder.UserContentDir + "tracks");
            var combTracks = new string[defaultTracks.Length + userTracks.Length];
            defaultTracks.CopyTo(combTracks, 0);
            if (userTracks.Length > 0)
                userTracks.CopyTo(combTracks, defaultTracks.Length);


            foreach (var path in combTracks)
            {

                var name = System.IO.Path.GetFileName(path);
                var uiPath = path + "\\ui\\";

                // don't allow tracks without UI
                if (!Directory.Exists(path + "\\ui"))
                    continue;

                // Tracks without a ui folder were skipped above, so every listed track has a place
                // for its previews.
                var trackobj = new Dictionary<string, dynamic>();
                var uifile = path + "\\ui\\ui_track.json";
                if (File.Exists(uifile))
                {
                    var json = File.ReadAllText(uifile);
                    trackobj = serializer.Deserialize<Dictionary<string, dynamic>>(json);
                }
                else // data not available, default to some data
                {
                    trackobj.Add("name", name);
                    trackobj.Add("description", "No track data available.");
                }

                // The id is added after reading, so it throws if ui_track.json already defines
                // "id".
                trackobj.Add("id", name);

                trackobj.Add("preview", File.Exists(uiPath + "preview.png") ? (uiPath + "preview.png").Replace("\\", "/") : "false");
                trackobj.Add("outline", File.Exists(uiPath + "outline.png") ? (uiPath + "outline.png").Replace("\\", "/") : "false");

                // A track folder name found in both roots makes Add throw.
                allTracks.Add(name, trackobj);
            }

            var jsonOut = serializer.Serialize(allTracks);
            
            return new ACRequestData(true, "application/json", jsonOut);

        }

        private ACRequestData showControls(string urlPath, NameValueCollection Parameters)
        {
            // Asks SchemeEvent subscribers to open the controls screen, with FunctionName
            // "opencontrols".
            ACSchemeHandlerEventArgs evt = new ACSchemeHandlerEventArgs { FunctionName = "opencontrols" };
            OnSchemeHandled(evt);
            return new ACRequestData(false);
        }

        private ACRequestData playSound(string urlPath, NameValueCollection Parameters)
        {
            // Returns ACRequestData(false) and plays nothing here.
            return new ACRequestData(false);
        }

        private ACRequestData SaveCombo(string urlPath, NameValueCollection Parameters)
        {
            // Returns ACRequestData(false) without saving anything.
            return new ACRequestData(false);
        }

        private ACRequestData setSetting(string urlPath, NameValueCollection Parameters)
        {
            // The path names the settings file. The first parameter's name is the setting and its
            // value is the new value.
            string file = urlPath.Replace("/", "");
            string path = getFilePath(file);

            string section = file;
            // "SECTION/KEY" picks both the section and the key; a bare key is written to the
            // section named after the file.
            string setting = Parameters.Keys[0];
            string value = Parameters[setting];
            string[] idParts = setting.Split('/');
            IniFile ini = new IniFile(path);

            if (idParts.Length > 1)
            {
                section = idParts[0];
                setting = idParts[1];
            }

            // Section and key are upper-cased before writing, so "video/width" is stored as
            // VIDEO/WIDTH.
            ini.IniWriteValue(section.ToUpper(), setting.ToUpper(), value);

            return new ACRequestData(false);
        }

        private ACRequestData setVolume(string urlPath, NameValueCollection Parameters)
        {
            // No volume is passed on; subscribers get only FunctionName "setvolume".
            ACSchemeHandlerEventArgs evt = new ACSchemeHandlerEventArgs { FunctionName = "setvolume" };
            OnSchemeHandled(evt);
            return new ACRequestData(false);
        }

        /// <summary>
        /// The license file's name is the acs.exe request code plus ".lic", so a new request code
        /// means the existing file is no longer found.
        /// </summary>
        private ACRequestData CheckLicense(string urlPath, NameObjectCollectionBase Parameters)
        {
            string resource = GetLicenseRequestCode();
            string filename = AppFolder.UserLicenseDir + resource + ".lic";
            bool exists = File.Exists(filename);
            if (!exists)
            {
                // When the file is missing, the files that are present are written to the trace
                // output to help diagnosis.
                Trace.WriteLine("License file " + resource + ".lic not present. Files found:");
                string[] files = System.IO.Directory.GetFiles(AppFolder.UserLicenseDir);
                foreach (var fileName in files)
                {
                    Trace.WriteLine("\t" + fileName.Replace(AppFolder.UserLicenseDir, ""));
                }
            }

            // Answers "True" or "False", HTML-encoded.
            return Message(exists.ToString(), true);
        }

        /// <summary>
        /// Runs acs.exe with -video_modes and turns its output lines into a JSON array of string
        /// arrays.
        /// </summary>
        private string GetVideoModeList()
        {
            Process acs = new Process
            {
                StartInfo =
                {
                    FileName = AppFolder.AppPath + "\\acs.exe",
                    WorkingDirectory =  AppFolder.AppPath,
                    Arguments = "-video_modes",
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };

            acs.Start();
            // Output is read to the end before Close, because the redirected stream is only
            // available while this Process object is open.
            var resolutions = acs.StandardOutput.ReadToEnd();
            resolutions = resolutions.TrimEnd('\n').Replace("\r", "");

            List<String[]> parsedLines = new List<string[]>();
            string[] lines = resolutions.Split('\n');
            foreach (var line in lines)
            {
                var resData = line.Split(',');
                int modeId = 0;
                int.TryParse(resData[0], out modeId);
                // The first field is shifted up by one. Example: "0,1920,1080,60" becomes
                // ["1","1920","1080","60"]. A first field that is not a number parses as 0 and
                // becomes "1".
                resData[0] = (modeId + 1).ToString();

                parsedLines.Add(resData);
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            resolutions = serializer.Serialize(parsedLines);
            acs.Close();
            return resolutions;
        }

        /// <summary>
        /// Runs acs.exe with -request and returns its output with all CR and LF characters removed.
        /// The same code is used for license files and for report uploads.
        /// </summary>
        private string GetLicenseRequestCode()
        {
            Process acs = new Process
            {
                StartInfo =
                {
                    FileName = AppFolder.AppPath + "\\acs.exe",
                    WorkingDirectory =  AppFolder.AppPath,
                    Arguments = "-request",
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };
            acs.Start();
            string resource = acs.StandardOutput.ReadToEnd().Replace("\r", "").Replace("\n", "");
            Trace.WriteLine("Asked for request code: " + resource);
            acs.Close();
            return resource;
        }

        /// <summary>
        /// Sends the paycode and request code to the licensing service, which replies in the form
        /// STATUS:message:data.
        /// </summary>
        private ACRequestData RequestLicense(string urlPath, NameValueCollection Parameters)
        {
            var paycode = Parameters["paycode"];
            string resource = GetLicenseRequestCode();

            string message = "";
            string response = "";
            WebResponse licenseResponse;
            try
            {
                licenseResponse = WebRequest.Create("http://www.licensing.example/ns/nss_ac.aspx?"+"RC="+resource+"&PAYCODE="+paycode).GetResponse();
                response = new StreamReader(licenseResponse.GetResponseStream()).ReadToEnd();
            }
            catch (Exception e)
            {
                // After a network failure the response stays empty, no case below matches, and
                // "networkerror" is returned.
                message = "networkerror";
            }

            var resp = response.Split(':');

            // Replies with any other status leave the message empty.
            switch (resp[0])
            {
                case "NO ACTIVATIONS":
                    {
                        message = "noactivations";
                        break;
                    }
                case "BAD USER":
                    {
                        message = "notfound";
                        break;
                    }
                case "OK":
                    {
                        // For "OK", the second field is the message for the user and the third
                        // field is written as the license file.
                        message = resp[1];
                        try
                        {
                            File.WriteAllText(AppFolder.UserLicenseDir+resource+".lic", resp[2]);
                        }
                        catch (Exception e)
                        {
                            message = "errorwriting";
                        }

                        // save paycode to file
                        IniFile ini = new IniFile(AppFolder.UserConfigDir + "launcher.ini");
                        // The paycode is saved for later uploads even when writing the license
                        // file failed.
                        ini.IniWriteValue("SAVED", "PAYCODE", paycode);
                        break;
                    }
            }

            return Message(message, true);
        }

        private ACRequestData RequestCode(string urlPath, NameValueCollection Parameters)
        {
            return Message(GetLicenseRequestCode(), true);
        }

        private ACRequestData StartGame(string urlPath, NameValueCollection Parameters)
        {
            // The race settings file receives the chosen track, car model and skin before the game
            // is started.
            IniFile ini = new IniFile(AppIniFile.Get("race"));
            if (Parameters["track"] != null)
                ini.IniWriteValue("RACE", "TRACK", Parameters["track"]);

            if (Parameters["model"] != null)
            {
                ini.IniWriteValue("RACE", "MODEL", Parameters["model"]);
                ini.IniWriteValue("CAR_0", "MODEL", Parameters["model"]);
                // The skin is written only together with a model; a null skin goes straight to
                // IniWriteValue.
                ini.IniWriteValue("CAR_0", "SKIN", Parameters["skin"]);
            }

            Trace.WriteLine(DateTime.Now + " >> acs start call");

            ini.IniWriteValue("CAR_0", "MODEL", "-");

            // A running instance is recognised by the acs process name together with its main
            // window title, so an acs process without that window does not block a new start.
            var acExe = Process.GetProcessesByName("acs");
            Process acs = new Process
            {
                StartInfo =
                {
                    FileName = AppFolder.AppPath + "\\acs.exe",
                    WorkingDirectory =  AppFolder.AppPath
                }
            };
            bool isRunning = false;
            foreach (Process process in acExe)
            {
                if (isRunning)
                {
                    break;
                }
                if (process.MainWindowTitle == "Assetto Corsa")
                    isRunning = true;
            }
            if (!isRunning)
            {
                acs.Start();
                Trace.WriteLine(DateTime.Now + " >> acs start ");
            }

            // Close releases this object only; a game that was started keeps running.
            acs.Close();

            return new ACRequestData(false);
        }

        private ACRequestData startMusic(string urlPath, NameValueCollection Parameters)
        {

            // Asks SchemeEvent subscribers to start music, with FunctionName "startmusic".
            ACSchemeHandlerEventArgs evt = new ACSchemeHandlerEventArgs { FunctionName = "startmusic" };
            OnSchemeHandled(evt);
            return new ACRequestData(false);
        }

        private ACRequestData StartShowRoom(string urlPath, NameValueCollection Parameters)
        {
            IniFile ini = new IniFile(AppIniFile.Get("showroom_start"));
            // The car and skin are written into the showroom start file before the showroom
            // executable is launched, because the car and skin are passed to it only through that
            // file.
            ini.IniWriteValue("SHOWROOM", "CAR", Parameters["car"]);
            ini.IniWriteValue("SHOWROOM", "SKIN", Parameters["skin"]);
            Process showroom = new Process { StartInfo = { FileName = AppFolder.AppPath + "\\acShowroom.exe" } };
            showroom.Start();
            // The started process is kept in ACShowroom.ShowroomProcess so that other code can
            // reach it.
            ACShowroom.ShowroomProcess = showroom;

            return new ACRequestData(false);
        }

        private ACRequestData stopMusic(string urlPath, NameValueCollection Parameters)
        {

            // Asks SchemeEvent subscribers to stop music, with FunctionName "stopmusic".
            ACSchemeHandlerEventArgs evt = new ACSchemeHandlerEventArgs { FunctionName = "stopmusic" };
            OnSchemeHandled(evt);
            return new ACRequestData(false);
        }

        private ACRequestData Utility(string Path, NameValueCollection Parameters)
        {
            // Returns the resolutions JSON from ACUtility, whatever the path or parameters.
            return new ACRequestData(true, "application/json", ACUtility.GetAvailableResolutionsJSON());
        }
    }
}
