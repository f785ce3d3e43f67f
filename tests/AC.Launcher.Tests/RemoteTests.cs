/*
 * Starts the remote page's web server and WebSocket relay on real loopback ports and talks to them
 * over raw TCP, WebSocket and UDP. The constructor writes a small install: the remote page, its
 * CSS, and one car and one track ui JSON. RemoteOn and RemoteOff start and stop the pair, and
 * Dispose stops whatever is left. The relay's client list is static, so the WebSocket tests
 * measure against a baseline count, not zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AC.Launcher.Servers;
using AC.Launcher.Utility;
using WebSocketSharp;
using Xunit;

namespace AC.Launcher.Tests
{
    /// <summary>The remote page's servers, started and stopped the way MainWindow does.</summary>
    public class RemoteTests : IDisposable
    {
        /// <summary>
        /// Supplies the App and User folder paths and the Write helper used to build the install.
        /// It is disposed last in Dispose, after both servers stop.
        /// </summary>
        private readonly Install _install = new Install();
        private readonly string _base;
        private ACWebServer _webserver;
        private ACWebSocket _websockets;

        public RemoteTests()
        {
            // Environment variables are process-wide, so this value stays set for every later test
            // in the same process.
            Environment.SetEnvironmentVariable("LISTEN_ADDRESS", "127.0.0.1");
            // The folder the web server serves. The car and track ui JSON written next are what
            // /listcars and /listtracks answer with.
            _base = _install.App + "launcher/themes/default/remote/";
            _install.Write(_base + "remote.html", "<html>remote</html>");
            _install.Write(_base + "css/remote.css", "body{}");
            _install.Write(_install.App + "content/cars/ks_car/ui/ui_car.json", "{\"name\":\"KS Car\"}");
            _install.Write(_install.App + "content/tracks/monza/ui/ui_track.json", "{\"name\":\"Monza\"}");
        }

        public void Dispose()
        {
            // Each server may still be null here, because a test can fail before RemoteOn runs.
            // The relay stops first, in the same order as RemoteOff.
            if (_websockets != null) _websockets.Stop();
            if (_webserver != null) _webserver.Stop(true);
            _install.Dispose();
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused port. The listener is stopped so the test
        /// can bind that port, though it is only likely to be free, not reserved.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string Get(int port, string path)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                // This is a bare HTTP/1.1 request. ReadToEnd returns once the server closes the
                // connection and includes the status line and headers, which is why callers check
                // both the start and the end of the reply.
                var request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n\r\n");
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// Any running pair is stopped first, so a test can call this again, as
        /// RemoteOffAndOnServesAgain does.
        /// </summary>
        private void RemoteOn(int port)
        {
            if (_websockets != null) _websockets.Stop();
            if (_webserver != null) _webserver.Stop(true);
            _websockets = new ACWebSocket();
            _webserver = new ACWebServer(_base, port);
        }

        private void RemoteOff()
        {
            _websockets.Stop();
            _webserver.Stop(true);
        }

        [Fact]
        public void WebServerServesThePageFilesAndLists()
        {
            RemoteOn(FreePort());
            // The port is read back from the server, because the server can move off the one it
            // was given.
            var port = _webserver.Port;

            Assert.EndsWith("<html>remote</html>", Get(port, "/"));
            var css = Get(port, "/css/remote.css");
            Assert.StartsWith("HTTP/1.1 200", css);
            Assert.Contains("Content-Type: text/css", css);
            // A path that climbs out of the served folder with ".." gets a 404, not the file.
            Assert.StartsWith("HTTP/1.1 404", Get(port, "/../../../cfg/x.ini"));
            Assert.Contains("\"ks_car\":{\"name\":\"KS Car\"", Get(port, "/listcars"));
            Assert.Contains("\"monza\":{\"name\":\"Monza\"", Get(port, "/listtracks"));
            var scripts = Get(port, "/getscripts");
            Assert.StartsWith("HTTP/1.1 200", scripts);
            Assert.Contains("Content-Type: application/javascript", scripts);
            Assert.Contains("jQuery JavaScript Library v1.9.1", scripts);
        }

        [Fact]
        public void BusyPortMovesToTheNextAndRelocateServesTheNewFolder()
        {
            // Keeps a free port occupied so the server has to move. The test expects it to move to
            // the next number up, port + 1.
            var busy = new TcpListener(IPAddress.Loopback, FreePort());
            busy.Start();
            try
            {
                var port = ((IPEndPoint)busy.LocalEndpoint).Port;
                RemoteOn(port);
                Assert.Equal(port + 1, _webserver.Port);
                Assert.EndsWith("<html>remote</html>", Get(_webserver.Port, "/"));
            }
            finally
            {
                busy.Stop();
            }

            var other = _install.App + "launcher/themes/other/";
            _install.Write(other + "remote.html", "<html>other</html>");
            var moved = _webserver.Port;
            // Relocate switches the folder being served but keeps the same port.
            _webserver.Relocate(other);
            Assert.Equal(moved, _webserver.Port);
            Assert.EndsWith("<html>other</html>", Get(moved, "/"));
        }

        [Fact]
        public void RemoteOffAndOnServesAgain()
        {
            var port = FreePort();
            RemoteOn(port);
            RemoteOff();
            // The same port is used again right after a stop, which only works if RemoteOff
            // released it.
            RemoteOn(port);
            Assert.EndsWith("<html>remote</html>", Get(port, "/"));
            using (var ws = Connect(new List<string>()))
                Assert.True(ws.IsAlive);
        }

        private static WebSocket Connect(List<string> received)
        {
            // The relay listens on the fixed port 8090, unlike the web server. OnMessage runs on
            // another thread, so the list is locked while adding.
            var ws = new WebSocket("ws://127.0.0.1:8090/");
            ws.OnMessage += (s, e) => { lock (received) received.Add(e.Data); };
            ws.Connect();
            return ws;
        }

        /// <summary>The clients the relay knows of.</summary>
        private class Known : ACWebSocket
        {
            /// <summary>
            /// contexts is static in ACWebSocket, so this count spans every relay instance the
            /// process has created.
            /// </summary>
            internal static int Count { get { return contexts.Count; } }
        }

        private static void Wait(Func<bool> done)
        {
            // Polls up to 200 times at 25 ms, about five seconds, and returns without failing. The
            // asserts that follow decide the outcome.
            for (var i = 0; i < 200 && !done(); i++) Thread.Sleep(25);
        }

        [Fact]
        public void WebSocketCommandsReachTheSimulatorAndTheOtherClientsAfterSomeHaveLeft()
        {
            RemoteOn(FreePort());
            // The baseline is taken because earlier tests may have left clients counted in the
            // static list.
            var known = Known.Count;
            var left = new List<WebSocket>();
            for (var i = 0; i < 20; i++)
                left.Add(Connect(new List<string>()));
            Wait(() => Known.Count == known + 20);
            left.ForEach(ws => ws.Close());
            // The relay forgets the clients that left.
            Wait(() => Known.Count == known);
            Assert.Equal(known, Known.Count);
            var fromA = new List<string>();
            var fromB = new List<string>();
            // Plays the simulator: the relay sends each command to UDP port 9666 on loopback as
            // the four bytes of its code from BitConverter, for example "camera,1" as the bytes of
            // 67.
            using (var sim = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9666)))
            using (var a = Connect(fromA))
            using (var b = Connect(fromB))
            {
                Wait(() => Known.Count == known + 2);
                // Receive throws after five seconds instead of blocking forever if a datagram
                // never arrives.
                sim.Client.ReceiveTimeout = 5000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                var codes = new Dictionary<string, int> { { "escape", 66 }, { "camera", 67 }, { "reset", 68 }, { "start", 69 } };
                foreach (var command in codes)
                {
                    a.Send(command.Key + ",1");
                    Assert.Equal(BitConverter.GetBytes(command.Value), sim.Receive(ref from));
                }
                // "ping,1" reaches neither the simulator nor client b. "hello,world" is forwarded
                // to the other clients only.
                a.Send("ping,1");
                a.Send("hello,world");
                Wait(() => fromB.Contains("hello,world"));
                // Client b also gets the simulator commands, in the order a sent them, while the
                // sender a gets nothing back.
                Assert.Equal(new[] { "escape,1", "camera,1", "reset,1", "start,1", "hello,world" }, fromB);
                Assert.Empty(fromA);
            }
        }

        [Fact]
        public void WebSocketCopiesTemplatesAndCountsRaces()
        {
            RemoteOn(FreePort());
            _install.Write(_install.User + "templates/hotlap.ini", "[RACE]\nTRACK=imola\n");
            using (var ws = Connect(new List<string>()))
            {
                // Copies the template to the user's cfg/race.ini. The next line's "../../outside"
                // target is refused, which is checked after the wait.
                ws.Send("copyini,hotlap|race");
                ws.Send("copyini,hotlap|../../outside");
                ws.Send("startrace,RACE2|aids1");
                ws.Send("startrace,RACE2|aids1");
                var stats = _install.User + "logs/stats.log";
                // Each "startrace,RACE2|aids1" raises RACE2's total and aids1 counts in
                // logs/stats.log. Handling runs apart from Send, so the test polls until total
                // reaches 2. RACE1 is expected in the file with a total of 0.
                Wait(() => File.Exists(stats) && new IniFile(stats).IniReadValue("RACE2", "total") == "2");
                Assert.Equal("imola", new IniFile(_install.User + "cfg/race.ini").IniReadValue("RACE", "TRACK"));
                Assert.False(File.Exists(_install.User + "../outside.ini"));
                Assert.Equal("2", new IniFile(stats).IniReadValue("RACE2", "aids1"));
                Assert.Equal("0", new IniFile(stats).IniReadValue("RACE1", "total"));
            }
        }
    }
}
