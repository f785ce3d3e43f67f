using System;
using System.Diagnostics;
using Alchemy;
using System.Net;
using Alchemy.Classes;
using AC.Launcher.Utility;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Text;

namespace AC.Launcher.Servers
{
    class ACWebSocket
    {
        protected static ConcurrentDictionary<UserContext, string> contexts = new ConcurrentDictionary<UserContext, string>();
        static WebSocketServer server;

        static int _port = 8090;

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
            if (action.ToLower() == "ping") return;
            Debug.WriteLine("ws data received: " + msg);
            if (splitdata.Length < 2) return;
            string[] parameters = splitdata[1].Split('|');
            Debug.WriteLine("ws command: " + action + " params: " + parameters.ToString());

            Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPAddress serverAddr = IPAddress.Parse("127.0.0.1");
            IPEndPoint endPoint = new IPEndPoint(serverAddr, 9666);

            switch (action)
            {
                case "copyini":
                    string src = AppFolder.UserTemplateDir + parameters[0] + ".ini";
                    string dest = AppFolder.UserConfigDir + parameters[1] + ".ini";
                    Debug.WriteLine("copy from: " + src + " to " + dest + " - " + File.Exists(src));
                    if (IsUnder(AppFolder.UserTemplateDir, src) && IsUnder(AppFolder.UserConfigDir, dest) && File.Exists(src)) File.Copy(src, dest, true);
                    break;
                case "startrace":
                    string fname = parameters[0];
                    string keyname = parameters[1];
                    int tmpval = 0;
                    int tmpval2 = 0;
                    string raceval = "";
                    string totalval = "";
                    string statsfile = AppFolder.UserLogsDir + "stats.log";
                    if (!File.Exists(statsfile))
                    {
                        FileStream fs = File.Create(statsfile);
                        StreamWriter tr = new StreamWriter(fs);
                        tr.WriteLine("[RACE1]\naids1=0\naids2=0\naids3=0\ntotal=0\n\n");
                        tr.WriteLine("[RACE2]\naids1=0\naids2=0\naids3=0\ntotal=0\n\n");
                        tr.WriteLine("[RACE3]\naids1=0\naids2=0\naids3=0\ntotal=0\n\n");
                        tr.WriteLine("[RACE4]\naids1=0\naids2=0\naids3=0\ntotal=0");
                        tr.Close();
                        fs.Close();
                    }
                    IniFile gst = new IniFile(statsfile);
                    raceval = gst.IniReadValue(fname, keyname);
                    totalval = gst.IniReadValue(fname, "total");
                    int.TryParse(raceval, out tmpval);
                    int.TryParse(totalval, out tmpval2);
                    tmpval++;
                    tmpval2++;
                    gst.IniWriteValue(fname, keyname, tmpval.ToString());
                    gst.IniWriteValue(fname, "total", tmpval2.ToString());

                    Process[] pn = Process.GetProcesses();
                    Process p = new Process();
                    p.StartInfo.FileName = AppFolder.AppPath + "\\acs.exe";
                    p.StartInfo.Verb = "runas";
                    if (File.Exists(p.StartInfo.FileName))
                    {
                        bool started = false;
                        foreach (Process cp in pn)
                        {
                            if (cp.MainWindowTitle == "Assetto Corsa") started = true;
                        }
                        if (!started) p.Start();
                    }
                    break;
                case "escape":
                    byte[] dat2 = BitConverter.GetBytes(66);
                    client.SendTo(dat2, endPoint);
                    Trace.WriteLine("Send escape to sim - UDP 9666");
                    break;
                case "camera":
                    byte[] dat3 = BitConverter.GetBytes(67);
                    client.SendTo(dat3, endPoint);
                    break;
                case "reset":
                    byte[] dat4 = BitConverter.GetBytes(68);
                    client.SendTo(dat4, endPoint);
                    break;
                case "start":
                    byte[] dat = BitConverter.GetBytes(69);
                    client.SendTo(dat, endPoint);
                    Trace.WriteLine("Send start to sim - UDP 9666");
                    break;
                default:
                    
                    break;
            }
            client.Close();


            try
            {
                foreach (UserContext cc in contexts.Keys)
                {
                    if (context != null && cc != null && !cc.Equals(context))
                    {
                        if (context.DataFrame != null) cc.Send(context.DataFrame.ToString(), false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error handling websocket request");
                Trace.WriteLine(ex.Message);
            }
        }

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
                if (context.DataFrame.ToString().ToLower().Contains("ping")) return;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("ws data error: " + ex.Message);
            }
        }

        static void OnConnect(UserContext context)
        {
            contexts.TryAdd(context, String.Empty);
        }

        static void OnConnected(UserContext context)
        {
            Debug.WriteLine("websocket request from: " + context.ClientAddress);
        }

        static void OnDisconnect(UserContext context)
        {
            string removed;
            contexts.TryRemove(context, out removed);
        }
    }
}
