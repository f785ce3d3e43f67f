using System;
using System.Diagnostics;
using Alchemy;
using System.Net;
using Alchemy.Classes;
using AC.Launcher.Utility;
using System.IO;
using System.Net.Sockets;
using System.Collections.Concurrent;


namespace AC.Launcher.Servers
{
    class ACWebSocket
    {
        /// <summary>
        /// Only the keys are used: OnConnect adds, OnDisconnect removes and OnReceive walks them to
        /// relay. The values are never read.
        /// </summary>
        protected static ConcurrentDictionary<UserContext, string> contexts = new ConcurrentDictionary<UserContext, string>();
        /// <summary>
        /// Static, so constructing another ACWebSocket replaces the server and port that Start and
        /// Stop act on.
        /// </summary>
        static WebSocketServer server;

        static int _port = 8090;

        /// <summary>
        /// Starts listening immediately. A start error is logged, and server may then be left
        /// assigned but not running.
        /// </summary>
        public ACWebSocket(int port = 8090) {
            _port = port;
            try
            {
                Trace.WriteLine("ACWebSocket, starting new instance");
                server = new WebSocketServer(_port, IPAddress.Any)
                {
                    OnReceive = OnReceive,
                    OnSend = OnSend,
                    OnConnect = OnConnect,
                    OnConnected = OnConnected,
                    OnDisconnect = OnDisconnect,
                    FlashAccessPolicyEnabled = false,
                    TimeOut = new TimeSpan(1, 0, 0) // 1 hour timeout
                };
                server.Start();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ACWebSocket, error on starting: "+ ex.Message);
            }
        }

        /// <summary>
        /// Reuses the existing server and builds a new one only when none exists.
        /// </summary>
        public void Start() {
            try
            {
                if (server == null) {
                    Trace.WriteLine("ACWebSocket, no existing server starting new instance");
                    server = new WebSocketServer(_port, IPAddress.Any)
                    {
                        OnReceive = OnReceive,
                        OnSend = OnSend,
                        OnConnect = OnConnect,
                        OnConnected = OnConnected,
                        OnDisconnect = OnDisconnect,
                        FlashAccessPolicyEnabled = false,
                        TimeOut = new TimeSpan(1, 0, 0) // 1 hour timeout
                    };
                }
                server.Start();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ACWebSocket, error on starting: " + ex.Message);
            }
        }

        public void Stop() {
            try
            {
                // If no server was ever built, this throws and the error is logged like any stop
                // failure.
                server.Stop();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ACWebSocket, error on stopping: " + ex.Message);
            }
        }

        static void OnReceive(UserContext context)
        {
            string msg = context.DataFrame.ToString();
            string[] splitdata = msg.Split(',');
            string action = splitdata[0];
            // Pings are dropped before logging and relaying. This test ignores case, but the
            // switch below matches actions case-sensitively.
            if (action.ToLower() == "ping") return;
            Debug.WriteLine("ws data received: " + msg);
            // A message with no comma stops here, so it is neither acted on nor relayed.
            if (splitdata.Length < 2) return;
            // Only the text between the first and second comma is used. For example,
            // "copyini,race|race2" gives parameters race and race2.
            string[] parameters = splitdata[1].Split('|');
            Debug.WriteLine("ws command: " + action + " params: " + parameters.ToString());

            // A UDP socket is created for every message that gets this far and closed after the
            // switch, even for actions that never send.
            Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPAddress serverAddr = IPAddress.Parse("127.0.0.1");
            IPEndPoint endPoint = new IPEndPoint(serverAddr, 9666);

            switch (action)
            {
                case "copyini":
                    // Names are appended directly to the folder paths with .ini added. The copy
                    // overwrites the destination only when both resolve under their folders and
                    // the source exists.
                    string src = AppFolder.UserTemplateDir + parameters[0] + ".ini";
                    string dest = AppFolder.UserConfigDir + parameters[1] + ".ini";
                    Debug.WriteLine("copy from: " + src + " to " + dest + " - " + File.Exists(src));
                    if (IsUnder(AppFolder.UserTemplateDir, src) && IsUnder(AppFolder.UserConfigDir, dest) && File.Exists(src)) File.Copy(src, dest, true);
                    break;
                case "startrace":
                    string section = parameters[0];
                    string key = parameters[1];
                    int raceCount = 0;
                    int totalCount = 0;
                    string raceval = "";
                    string totalval = "";
                    string statsfile = AppFolder.UserLogsDir + "stats.log";
                    // A missing stats.log is seeded with sections RACE1 to RACE4, each holding
                    // aids1 to aids3 and total set to 0.
                    if (!File.Exists(statsfile))
                    {
                        FileStream fs = File.Create(statsfile);
                        StreamWriter writer = new StreamWriter(fs);
                        writer.WriteLine("[RACE1]\naids1=0\naids2=0\naids3=0\ntotal=0\n\n");
                        writer.WriteLine("[RACE2]\naids1=0\naids2=0\naids3=0\ntotal=0\n\n");
                        writer.WriteLine("[RACE3]\naids1=0\naids2=0\naids3=0\ntotal=0\n\n");
                        writer.WriteLine("[RACE4]\naids1=0\naids2=0\naids3=0\ntotal=0");
                        writer.Close();
                        fs.Close();
                    }
                    IniFile stats = new IniFile(statsfile);
                    raceval = stats.IniReadValue(section, key);
                    totalval = stats.IniReadValue(section, "total");
                    // TryParse leaves 0 for a missing or non-numeric value, so counting restarts
                    // at 1. For example, aids2=4 and total=9 become 5 and 10.
                    int.TryParse(raceval, out raceCount);
                    int.TryParse(totalval, out totalCount);
                    raceCount++;
                    totalCount++;
                    stats.IniWriteValue(section, key, raceCount.ToString());
                    stats.IniWriteValue(section, "total", totalCount.ToString());

                    // The snapshot is taken before the check. The executable starts, with the
                    // runas verb, only if it exists and no process has a main window with exactly
                    // that title.
                    Process[] processes = Process.GetProcesses();
                    Process p = new Process();
                    p.StartInfo.FileName = AppFolder.AppPath + "\\acs.exe";
                    p.StartInfo.Verb = "runas";
                    if (File.Exists(p.StartInfo.FileName))
                    {
                        bool started = false;
                        foreach (Process process in processes)
                        {
                            if (process.MainWindowTitle == "Assetto Corsa") started = true;
                        }
                        if (!started) p.Start();
                    }
                    break;
                case "escape":
                    // Each control action sends the four bytes BitConverter produces for its code,
                    // in machine byte order; nothing is read back.
                    client.SendTo(BitConverter.GetBytes(66), endPoint);
                    Trace.WriteLine("Send escape to sim - UDP 9666");
                    break;
                case "camera":
                    client.SendTo(BitConverter.GetBytes(67), endPoint);
                    break;
                case "reset":
                    client.SendTo(BitConverter.GetBytes(68), endPoint);
                    break;
                case "start":
                    client.SendTo(BitConverter.GetBytes(69), endPoint);
                    Trace.WriteLine("Send start to sim - UDP 9666");
                    break;
                default:
                    
                    break;
            }
            client.Close();


            try
            {
                // The received text goes to every tracked client except the sender. An exception
                // while sending is logged and ends the loop for the remaining clients.
                foreach (UserContext other in contexts.Keys)
                {
                    if (context != null && other != null && !other.Equals(context))
                    {
                        if (context.DataFrame != null) other.Send(context.DataFrame.ToString(), false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error handling websocket request");
                Trace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and tests a case-insensitive prefix. An empty
        /// baseDir means the current directory with a trailing separator, and any resolution error
        /// counts as not under.
        /// </summary>
        private static bool IsUnder(string baseDir, string path)
        {
            try
            {
                string root = String.IsNullOrEmpty(baseDir)
                    ? Path.GetFullPath(".").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar
                    : Path.GetFullPath(baseDir);
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        static void OnSend(UserContext context)
        {
            try {
                // Ping frames return early; otherwise nothing is done, and only an error reading
                // the frame is logged.
                if (context.DataFrame.ToString().ToLower().Contains("ping")) return;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("ws data error: " + ex.Message);
            }
        }

        static void OnConnect(UserContext context)
        {
            // TryAdd does nothing for a context already present.
            contexts.TryAdd(context, String.Empty);
        }

        static void OnConnected(UserContext context)
        {
            Debug.WriteLine("websocket request from: " + context.ClientAddress);
        }

        static void OnDisconnect(UserContext context)
        {
            string removed;
            // TryRemove does nothing for a context that was never added.
            contexts.TryRemove(context, out removed);
        }
    }
}
