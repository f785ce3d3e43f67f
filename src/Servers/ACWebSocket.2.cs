using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alchemy;
using Alchemy.Classes;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AC.Launcher.Utility;

namespace AC.Launcher.Servers
{
    class ACWebSocket
    {
        protected static ConcurrentDictionary<UserContext, string> contexts = new ConcurrentDictionary<UserContext, string>();

        static ACWebSocket()
        {
            var socketServer = new WebSocketServer(8090, System.Net.IPAddress.Any)
                                       {
                                           OnReceive = OnReceive,
                                           OnSend = OnSend,
                                           OnConnect = OnConnect,
                                           OnConnected = OnConnected,
                                           OnDisconnect = OnDisconnect,
                                           TimeOut = new TimeSpan(1, 0, 0)
                                       };
            socketServer.Start();
        }

        private static void OnReceive(UserContext context)
        {
            string s = context.DataFrame.ToString();

            var strings = s.Split(',');
            var func = strings[0];

            if (context.DataFrame.ToString().ToLower().Contains("ping"))
            {
                return;
            }

            if (strings.Length < 2) return;

            var args = strings[1].Split('|');

            var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            var ip = IPAddress.Parse("127.0.0.1");
            var endPoint = new IPEndPoint(ip, 9666);

            switch (func)
            {
                case "copyini":

                    var src = AppFolder.UserTemplateDir + args[0] + ".ini";
                    var dest = AppFolder.UserConfigDir + args[1] + ".ini";

                    Debug.WriteLine("copy from: " + src + " to " + dest + " - " + File.Exists(src));

                    if (File.Exists(src)) File.Copy(src, dest, true);

                    break;

                case "startrace":
                    var s1 = args[0];
                    var s2 = args[1];

                    var count1 = 0;
                    var count2 = 0;

                    string c1 = "";
                    string c2 = "";
                    
                    string path = AppFolder.UserLogsDir + "stats.log";

                    if (!File.Exists(path)) {
                        FileStream FS = File.Create(path);
                        StreamWriter sw = new StreamWriter(FS);
                        sw.WriteLine("[RACE1]\naids1=0\naids2=0\naids3=0\ntotal=0\n\n");
                        sw.WriteLine("[RACE2]\naids1=0\naids2=0\naids3=0\ntotal=0\n\n");
                        sw.WriteLine("[RACE3]\naids1=0\naids2=0\naids3=0\ntotal=0\n\n");
                        sw.WriteLine("[RACE4]\naids1=0\naids2=0\naids3=0\ntotal=0");
                        sw.Close();
                        FS.Close();
                    }

                    var ini = new AC.Launcher.Utility.IniFile(path);

                    c1 = ini.IniReadValue(s1, s2);
                    c2 = ini.IniReadValue(s1, "total");

                    int.TryParse(c1, out count1);
                    int.TryParse(c2, out count2);

                    count1++;
                    count2++;

                    ini.IniWriteValue(s1, s2, count1.ToString());
                    ini.IniWriteValue(s1, "total", count2.ToString());

                    var p = Process.GetProcesses();

                    var acrace1 = new Process { StartInfo =
                    {
                        FileName = AppFolder.AppPath + @"\acs.exe", Verb = "runas"
                    }};

                        if (File.Exists(acrace1.StartInfo.FileName))
                        {
                            var run_race = false;

                            foreach (var process in p)
                            {
                                if (process.MainWindowTitle == "Assetto Corsa") run_race = true;
                            }

                            if(!run_race) acrace1.Start();
                            
                    }
                    break;
                case "escape":
                    byte[] fake_key_to_send2 = BitConverter.GetBytes(66);
                    sender.SendTo(fake_key_to_send2, endPoint);
                    break;
                case "camera":
                    byte[] fake_key_to_send = BitConverter.GetBytes(67);
                    sender.SendTo(fake_key_to_send, endPoint);
                    break;
                case "reset":
                    byte[] fake_key_p = BitConverter.GetBytes(68);
                    sender.SendTo(fake_key_p, endPoint);
                    break;
            }
            foreach (var cntx in contexts)
            {
                if (context != null && cntx.Key != null && !cntx.Key.Equals(context))
                    if (context.DataFrame != null)
                        cntx.Key.Send(context.DataFrame.ToString());
            }
        }

        private static void OnSend(UserContext context)
        {
            if (context.DataFrame.ToString().ToLower().Contains("ping"))
            {
            }
        }

        private static void OnConnect(UserContext context)
        {
            contexts.TryAdd(context, string.Empty);
        }

        private static void OnConnected(UserContext context)
        {
            Debug.WriteLine("websocket request from: " + context.ClientAddress);
        }

        private static void OnDisconnect(UserContext context)
        {
        }
    }
}
