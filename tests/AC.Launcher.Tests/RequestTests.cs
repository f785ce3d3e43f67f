using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AC.Launcher.Utility;
using Xilium.CefGlue;
using Xunit;

namespace AC.Launcher.Tests
{
    /// <summary>ac:// requests through the factory App registers and the browser stand-in.</summary>
    public class RequestTests : IDisposable
    {
        private readonly Install _install = new Install();
        private readonly ACSchemeHandlerFactory _factory = new ACSchemeHandlerFactory();
        /// <summary>
        /// Events can be raised on another thread, so additions are locked.
        /// </summary>
        private readonly List<ACSchemeHandlerEventArgs> _events = new List<ACSchemeHandlerEventArgs>();

        public RequestTests()
        {
            CefRuntime.RegisterSchemeHandlerFactory("ac", "", _factory);
            _factory.ACSchemeEvent += (s, e) => { lock (_events) _events.Add(e); };
        }

        public void Dispose()
        {
            CefRuntime.Shutdown();
            _install.Dispose();
        }

        private string Ac(string url, string post = null)
        {
            string body;
            // A null response means the request was cancelled, and Ac then returns null, as
            // RequestErrorsAnswerOrCancel expects for an unknown function.
            var response = CefRuntime.Fetch(url, post == null ? "GET" : "POST", post, out body);
            return response == null ? null : body;
        }

        private string AppDir => _install.App;
        private string UserDir => _install.User;

        [Fact]
        public void ListCarsReadsUiSkinsAndCurves()
        {
            var car = AppDir + "content/cars/ks_car/";
            _install.Write(car + "ui/ui_car.json", "{\"name\":\"KS Car\"}");
            _install.Write(car + "skins/red/x.txt", "");
            _install.Write(car + "data/power.lut", "0|50\n1000|100\n2000|200\n3000|300\n5000|350\n8000|400\n");
            // The limiter is 3000. The trailing "; rpm" has to be ignored for the value to be read
            // as a number.
            _install.Write(car + "data/engine.ini", "[ENGINE_DATA]\nLIMITER=3000 ; rpm\n");
            Directory.CreateDirectory(UserDir + "content/cars/plain");

            var json = Ac("ac://listcars/");

            Assert.Contains("\"ks_car\":{\"name\":\"KS Car\"", json);
            Assert.Contains("\"skins\":[\"red\"]", json);
            // Rows above the limiter are left out, except the last one.
            Assert.Contains("[\"2000\",\"200\"],[\"3000\",\"300\"],null,[\"8000\",\"400\"]]", json);
            // The second curve follows the same rule: it keeps the 3000 row, puts null in place of
            // the 5000 row and keeps the last row.
            Assert.Contains("[\"3000\",\"94\"],null,[\"8000\",\"335\"]]", json);
            // A car folder in the User folder with no ui JSON still gets listed, named after its
            // folder and marked noJSON.
            Assert.Contains("\"plain\":{\"name\":\"plain\",\"description\":\"No car data available.\",\"noJSON\":true}", json);
        }

        [Fact]
        public void ListTracksSkipsTracksWithoutUi()
        {
            _install.Write(AppDir + "content/tracks/monza/ui/ui_track.json", "{\"name\":\"Monza\"}");
            Directory.CreateDirectory(AppDir + "content/tracks/noui/data");

            var json = Ac("ac://listtracks/");

            Assert.Contains("\"monza\":{\"name\":\"Monza\",\"id\":\"monza\",\"preview\":\"false\"", json);
            // A track with no ui/ui_track.json is left out entirely, and id is the folder name.
            Assert.DoesNotContain("noui", json);
        }

        [Fact]
        public void SetSettingThenGetSetting()
        {
            _install.Write(AppDir + "cfg/video.ini", "[VIDEO]\nWIDTH=800\n");

            // The write does not touch the App copy of video.ini, which still reads 800
            // afterwards, yet getsetting returns the new value. Section and key match regardless
            // of case, and a name with no "section/" part is read back the same way.
            Ac("ac://setsetting/video?video/width=1920");
            Ac("ac://setsetting/video?fullscreen=1");

            Assert.Equal("1920", Ac("ac://getsetting/video?VIDEO/WIDTH"));
            Assert.Equal("1", Ac("ac://getsetting/video?FULLSCREEN"));
            Assert.Equal("800", new IniFile(AppDir + "cfg/video.ini").IniReadValue("VIDEO", "WIDTH"));
        }

        [Fact]
        public void SaveJsonToIniThenGetIniAsJson()
        {
            // Pairs come from both the query and the POST body in the form SECTION[KEY]=value.
            Ac("ac://savejsontoini/cfg/race.ini?RACE[TRACK]=Monza", "RACE[MODEL]=KS_Car&CAR_0[SKIN]=red");

            // In object form, the TRACK and MODEL values come out in lower case.
            Assert.Equal("{\"RACE\":{\"TRACK\":\"monza\",\"MODEL\":\"ks_car\"},\"CAR_0\":{\"SKIN\":\"red\"}}",
                Ac("ac://getiniasjson/cfg/race.ini"));
            // The array form keeps the values as written ("Monza", "KS_Car"), so the lowering
            // happens only in the object form. CAR_0 is left out through ignoresections.
            Assert.Equal("{\"aaData\":[[\"Monza\",\"KS_Car\"]]}", Ac("ac://getiniasjson/cfg/race.ini?asarray=true&ignoresections=CAR_0"));
            Assert.Equal("File Not Found", Ac("ac://getiniasjson/cfg/none.ini"));
        }

        [Fact]
        public void SaveToFileWritesIntoTheUserThemes()
        {
            Directory.CreateDirectory(UserDir + "themes/mine");
            // The path is taken as relative to the User themes folder, and the saved text is the
            // answer.
            Assert.Equal("{\"a\":1}", Ac("ac://savetofile/mine/data.json", "data=" + Uri.EscapeDataString("{\"a\":1}")));
            Assert.Equal("{\"a\":1}", File.ReadAllText(UserDir + "themes/mine/data.json"));
            // A posted value is decoded once: its escaped '&', '=' and '+' stay in it.
            Assert.Equal("a&b=c+d", Ac("ac://savetofile/mine/data.json", "data=" + Uri.EscapeDataString("a&b=c+d")));
        }

        [Fact]
        public void CopyIniCopiesATemplateIntoTheUserCfg()
        {
            _install.Write(UserDir + "templates/hotlap.ini", "[RACE]\nTRACK=imola\n");
            // The answer is the text "True" or "False". A template that does not exist gives
            // "False".
            Assert.Equal("True", Ac("ac://copyini?source=hotlap&target=race"));
            Assert.Equal("imola", new IniFile(UserDir + "cfg/race.ini").IniReadValue("RACE", "TRACK"));
            Assert.Equal("False", Ac("ac://copyini?source=none&target=race"));
        }

        [Fact]
        public void PathsLeavingTheirFolderAreRefused()
        {
            _install.Write(UserDir + "templates/hotlap.ini", "[RACE]\n");
            // Here ".." arrives in query values, which the browser leaves alone, so the handler
            // itself has to refuse them with an answer that starts with ERROR.
            Assert.StartsWith("ERROR", Ac("ac://copyini?source=hotlap&target=../../outside"));
            Assert.StartsWith("ERROR", Ac("ac://copyini?source=../cfg/x&target=race"));
            // The browser drops dot segments from a URL's path, so these stay inside their folders.
            Directory.CreateDirectory(UserDir + "themes");
            Ac("ac://savetofile/../../../outside.txt?data=1");
            Ac("ac://savejsontoini/../../outside.ini?A[B]=1");
            // savetofile lands under User themes and savejsontoini under the User folder itself,
            // and nothing is written two levels above the User folder.
            Assert.True(File.Exists(UserDir + "themes/outside.txt"));
            Assert.True(File.Exists(UserDir + "outside.ini"));
            Assert.Empty(Directory.GetFiles(UserDir + "../..", "outside*"));
        }

        [Fact]
        public void GenerateCssNamesEachSkinWithAPreview()
        {
            _install.Write(AppDir + "content/cars/KS_Car/skins/Red/preview.jpg", "");
            Directory.CreateDirectory(AppDir + "content/cars/KS_Car/skins/nopreview");
            var css = Ac("ac://generatecss/");
            // The class name lowers the car and skin names, while the image path keeps their case.
            // A skin with no preview.jpg gets no rule.
            Assert.Contains(".skin-ks_car-red {", css);
            Assert.Contains("/content/cars/KS_Car/skins/Red/preview.jpg", css);
            Assert.DoesNotContain("nopreview", css);
        }

        [Fact]
        public void AddToLeaderboardAddsTheNextLap()
        {
            _install.Write(AppDir + "leaderboard.ini", "[LAP_7]\nDRIVER=a\n");
            // The new lap takes the number after the highest LAP_n in the file: LAP_7 leads to
            // LAP_8.
            Ac("ac://addtoleaderboard?name=Ann&track=monza&time=1:50.2");
            var lb = new IniFile(AppDir + "leaderboard.ini");
            Assert.Equal("Ann", lb.IniReadValue("LAP_8", "DRIVER"));
            Assert.Equal("1:50.2", lb.IniReadValue("LAP_8", "TIME"));
            // The first lap of a leaderboard that is not there yet.
            File.Delete(AppDir + "leaderboard.ini");
            Assert.Equal("OK", Ac("ac://addtoleaderboard?name=Bob&track=monza&time=1:49.0"));
            Assert.Equal("Bob", new IniFile(AppDir + "leaderboard.ini").IniReadValue("LAP_1", "DRIVER"));
        }

        [Fact]
        public void VideoModesAndRequestCodeComeFromTheSimulator()
        {
            Assert.Equal("[[\"1\",\"1280\",\"720\",\"60\"],[\"2\",\"1920\",\"1080\",\"60\"],[\"3\",\"2560\",\"1440\",\"60\"]]", Ac("ac://getvideomodes/"));
            // The request code must be exactly 20 upper-case hexadecimal characters.
            Assert.Matches("^[0-9A-F]{20}$", Ac("ac://requestcode/"));
        }

        [Fact]
        public void LicenceIsRefusedWithoutALicenceFile()
        {
            // Only a licence file with the expected name counts, so this one still gives "False".
            _install.Write(UserDir + "lic/other.lic", "x");
            Assert.Equal("False", Ac("ac://checklicense/"));

            var proxy = WebRequest.DefaultWebProxy;
            // The proxy points at a port that was just freed, so the licence request cannot
            // connect and the answer is "networkerror". DefaultWebProxy is process-wide, so it is
            // put back in finally.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", RemoteTests.FreePort());
            try
            {
                Assert.Equal("networkerror", Ac("ac://requestlicense?paycode=1234"));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
            // The failed request adds no file to lic.
            Assert.Single(Directory.GetFiles(UserDir + "lic"));
        }

        [Fact]
        public void StartWritesTheRaceAndStartsTheSimulator()
        {
            // The App race.ini holds imola, but the start request writes its own values into the
            // User cfg/race.ini.
            _install.Write(AppDir + "cfg/race.ini", "[RACE]\nTRACK=imola\n");
            Ac("ac://start?track=monza&model=ks_car&skin=red");
            var race = new IniFile(UserDir + "cfg/race.ini");
            Assert.Equal("monza", race.IniReadValue("RACE", "TRACK"));
            Assert.Equal("red", race.IniReadValue("CAR_0", "SKIN"));
            // The test waits for a RACE line from the launched simulator and checks that it
            // carries the values from the request.
            Assert.Contains("RACE TRACK=monza MODEL=ks_car SKIN=red", _install.WaitForLog("RACE"));
        }

        [Fact]
        public void ShowroomAndCalibrationStartTheirPrograms()
        {
            Ac("ac://showroom?car=ks_car&skin=blue");
            Assert.Contains("SHOWROOM CAR=ks_car SKIN=blue", _install.WaitForLog("SHOWROOM"));
            // The launched showroom process is kept in a static property.
            Assert.NotNull(ACShowroom.ShowroomProcess);
            Ac("ac://calibrate/");
            Assert.Contains("CALIBRATION", _install.WaitForLog("CALIBRATION"));
        }

        [Fact]
        public void UtilityListsTheDisplayModes()
        {
            var answer = Ac("ac://utility/");
            // EnumDisplaySettings is Windows' own: elsewhere the handler's error answer comes back.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) Assert.StartsWith("[[\"1\",", answer);
            else Assert.StartsWith("ERROR\n", answer);
        }

        [Fact]
        public void InitJsLibsAnswersJQuery()
        {
            Assert.Contains("jQuery JavaScript Library v1.9.1", Ac("ac://initjslibs/"));
        }

        [Fact]
        public void SendBenchmarkAndCrashUploadTheLogs()
        {
            _install.Write(UserDir + "cfg/video.ini", "[VIDEO]\n");
            _install.Write(UserDir + "logs/log.txt", "sim log");
            _install.Write(UserDir + "logs/errors.txt", "sim errors");
            _install.Write(UserDir + "logs/launcher_1.log", "launcher log");

            var uploads = new List<string>();
            // Port 0 picks a free port, and the proxy below sends both uploads to this listener.
            // The thread accepts exactly two connections, and uploads is read only after the Join.
            var receiver = new TcpListener(IPAddress.Loopback, 0);
            receiver.Start();
            var thread = new Thread(() =>
            {
                for (var i = 0; i < 2; i++)
                    using (var client = receiver.AcceptTcpClient())
                        uploads.Add(Receive(client.GetStream()));
            });
            thread.Start();
            var proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)receiver.LocalEndpoint).Port);
            try
            {
                Assert.Equal("OK", Ac("ac://sendbenchmark/"));
                Assert.Equal("OK", Ac("ac://sendcrash/"));
                thread.Join(10000);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                receiver.Stop();
            }
            Assert.Equal(2, uploads.Count);
            Assert.StartsWith("POST http://", uploads[0]);
            Assert.Contains("video.ini", uploads[0]);
            Assert.Contains("log.txt", uploads[0]);
            // The zip stores entry names uncompressed, so the file names can be found in the raw
            // body.
            foreach (var file in new[] { "launcher_1.log", "video.ini", "log.txt", "errors.txt" })
                Assert.Contains(file, uploads[1]);
            // The benchmark zip stays; the crash zip is deleted once the receiver answers OK.
            Assert.Single(Directory.GetFiles(UserDir + "launcherdata", "*.zip"));
        }

        /// <summary>
        /// Reads one HTTP request: it reads until the header block has ended and Content-Length
        /// body bytes have followed. For example, with headers ending at byte 200 and
        /// Content-Length 1000, it stops at 1200 bytes. ISO-8859-1 turns each byte into one
        /// character, so text offsets equal byte offsets. After reading, it answers 200 with the
        /// body "OK".
        /// </summary>
        private static string Receive(Stream stream)
        {
            var data = new MemoryStream();
            var buffer = new byte[65536];
            int length = -1, headerEnd = -1;
            while (headerEnd < 0 || data.Length < headerEnd + length)
            {
                var n = stream.Read(buffer, 0, buffer.Length);
                // A closed connection ends the loop even if the body is incomplete.
                if (n == 0) break;
                data.Write(buffer, 0, n);
                var text = Encoding.GetEncoding("ISO-8859-1").GetString(data.ToArray());
                headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd >= 0)
                {
                    headerEnd += 4;
                    var at = text.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase);
                    // 15 is the length of "Content-Length:". int.Parse throws if the header is
                    // missing or not a number.
                    length = int.Parse(text.Substring(at + 15, text.IndexOf('\r', at) - at - 15).Trim());
                    // When the client has sent only its headers and is waiting, the 25-byte
                    // "HTTP/1.1 100 Continue" reply (status line plus the blank line) makes it
                    // send the body.
                    if (text.Contains("Expect: 100-continue") && data.Length == headerEnd)
                        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                }
            }
            // Connection: close ends the exchange. The sender reads the "OK" body as the upload's
            // success, which is when the crash zip gets deleted.
            var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nOK");
            stream.Write(ok, 0, ok.Length);
            return Encoding.GetEncoding("ISO-8859-1").GetString(data.ToArray());
        }

        [Fact]
        public void EventOnlyFunctionsReachTheWindow()
        {
            foreach (var f in new[] { "home", "exit", "showcontrols", "setvolume", "playsound", "startmusic", "stopmusic", "savecombo", "print" })
                Ac("ac://" + f + "/some/path?value=" + f);
            Assert.Equal(new[] { "home", "exit", "showcontrols", "setvolume", "playsound", "startmusic", "stopmusic", "savecombo", "print" },
                _events.ConvertAll(e => e.FunctionName));
            Assert.All(_events, e => Assert.Equal(e.FunctionName, e.Parameters["value"]));
            Assert.All(_events, e => Assert.Equal("/some/path", e.Path));
        }

        [Fact]
        public void RequestErrorsAnswerOrCancel()
        {
            // An unknown function is still raised as an event first, and then the request is
            // cancelled, so Ac returns null.
            Assert.Null(Ac("ac://nosuchfunction/x?a=1"));
            Assert.Equal("nosuchfunction", _events[0].FunctionName);

            _install.Write(AppDir + "cfg/video.ini", "[VIDEO]\n");
            // The usage message comes back with its angle brackets HTML-escaped.
            Assert.Equal("A name/value pair is required: ac://setsetting/&lt;inifile&gt;?[&lt;section&gt;/]&lt;name&gt;=&lt;value&gt;",
                Ac("ac://setsetting/video"));
            Assert.StartsWith("No such file: ", Ac("ac://getsetting/nosuchini?A/B"));
        }

        [Fact]
        public void AsyncRequestsAnswerFromAnotherThread()
        {
            _install.Write(AppDir + "cfg/video.ini", "[VIDEO]\nWIDTH=800\n");
            // With async=true the handler answers from another thread, and Fetch still returns the
            // body.
            Assert.Equal("800", Ac("ac://getsetting/video?VIDEO/WIDTH&async=true"));
        }
    }
}
