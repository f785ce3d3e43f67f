/*
 * Boots the launcher as a WPF application and, in its own process, brings up CEF and the Steam
 * connection. The argument-taking constructor marks the main process, builds the language
 * dictionary, runs initCef and creates a 100 ms dispatcher timer whose ticks pump Steam callbacks.
 * initCef does one of two things: it hands control to CEF for a subprocess and returns early, or
 * it configures the browser runtime, initializes it in single-process mode and registers the "ac"
 * scheme handler. BrowserApp gives every CEF process its command-line switches and its
 * render-process handler. On session end and on exit, the main process releases Steam; on exit,
 * windows, the showroom process, CEF and leftover processes are also closed, in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using AC.Launcher.Utility;
using Xilium.CefGlue;
using System.Management;
using Steamworks;

namespace AC.Launcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Only the argument-taking constructor assigns this, so it stays null in an App built with
        /// the parameterless constructor.
        /// </summary>
        public LanguageDictionary LangDict;
        /// <summary>
        /// Holds the result of SteamAPI.Init from the main-process constructor; it stays false
        /// until then, or if the Steam connection could not be made.
        /// </summary>
        public static bool SteamInit = false;
        /// <summary>
        /// Created and wired to OnSteamTimerTick in the main-process constructor but not started
        /// there, so Steam callbacks are pumped only once something calls Start on it.
        /// </summary>
        public static DispatcherTimer SteamTimer;

        /// <summary>
        /// Field initializers run before any constructor body, so this exists by the time initCef
        /// registers it for the "ac" scheme.
        /// </summary>
        public ACSchemeHandlerFactory ACshf = new ACSchemeHandlerFactory();
        /// <summary>
        /// Gates the Steam and CEF shutdown work in OnSessionEnding and OnExit; only the
        /// argument-taking constructor sets it to true.
        /// </summary>
        public bool MainProcess = false;
        public static bool SHP = true;
        public static string _H = "69bee18efe39e0bd24b8ac979b560f39";
        /// <summary>
        /// Passed into CefSettings. It also decides whether initCef calls CefRuntime.Initialize,
        /// whether OnExit calls CefRuntime.Shutdown, and whether KillProcesses also runs before
        /// base.OnExit.
        /// </summary>
        public static bool SingleProcess = true;
        public static int LimitWidth = 0;

        /// <summary>
        /// Starts as "en"; every assignment through Language is traced before it is stored.
        /// </summary>
        private static string _language = "en";
        public static string Language
        {
            get { return _language; }
            set
            {
                Trace.WriteLine("App Language set to: " + value);
                _language = value;

            }
        }

        public App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        /// <summary>
        /// The launcher's own (main) process: the language dictionary (made before the window reads
        /// the saved language, so an empty one stays empty), the browser, the Steam connection and
        /// its callback timer.
        /// </summary>
        public App(string[] args) : this()
        {
            MainProcess = true;
            LangDict = new LanguageDictionary();
            initCef(args);
            SteamInit = SteamAPI.Init();
            SteamTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            SteamTimer.Tick += OnSteamTimerTick;
        }

        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Leaving Handled false lets the exception stay unhandled, so WPF ends the application
            // instead of continuing after it.
            e.Handled = false;
        }

        public int ExitCode { get; set; }
        public bool TechPreview { get; set; }
        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            // Only the main process opened the Steam connection, so only it shuts Steam down here.
            // A failure is logged rather than rethrown, so the listener cleanup and the base call
            // still run.
            if (MainProcess)
            {
                // handle app session closure
                // >> to suspend main Steam API thread on logout etc.
                try
                {
                    SteamAPI.Shutdown();
                    Trace.WriteLine("Shutting down Steam API connection (se)");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message + " : couldn't shutdown Steam API.");
                }
                Trace.WriteLine(DateTime.Now + " > session exit");
            }
            // clean up listeners
            Trace.Listeners.Clear();
            // Listeners are cleared before the base call, so trace output written after this point
            // is not recorded by them.
            base.OnSessionEnding(e);
        }

        public static int RendererPID { get; set; }
        /// <summary>
        /// Each tick pumps queued Steam callbacks. _tick makes the "active" trace line appear only
        /// on the first tick.
        /// </summary>
        static void OnSteamTimerTick(object s,EventArgs tickargs) {
            if (!_tick)
            {
                Trace.WriteLine("Steam callback timer active");
            }
            _tick = true;
            SteamAPI.RunCallbacks();
        }
        private static bool _tick = false;
            
        public string ProcessType { get; set; }
        /// <summary>
        /// The order is: windows closed, showroom process released, then in the main process only
        /// CEF and Steam shut down with errors logged and listeners cleared, and finally
        /// KillProcesses.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            foreach (Window window in Windows)
            {
                window.Close();
            }
            // Close releases the Process object's handle. Nulling the field keeps a later exit
            // from closing it a second time.
            if (ACShowroom.ShowroomProcess != null)
            {
                ACShowroom.ShowroomProcess.Close();
                ACShowroom.ShowroomProcess = null;
            }
            if (MainProcess)
            {
                // CefRuntime.Shutdown runs only when SingleProcess is false, and any error is
                // logged so Steam shutdown still follows.
                if (!SingleProcess)
                {
                    try
                    {
                        CefRuntime.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Error shutting down CEF");
                        Trace.WriteLine(ex.Message);
                    }
                }
                try
                {
                    SteamAPI.Shutdown();
                    Trace.WriteLine("Shutting down Steam API connection (oe)");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message + " : couldn't shutdown Steam API.");
                }
                Trace.WriteLine(DateTime.Now + " > app exit");
                // clean up listeners
                Trace.Listeners.Clear();
            }
            // With SingleProcess false, KillProcesses runs both before and after base.OnExit; with
            // it true, only the call after base.OnExit runs.
            if (! SingleProcess) AC.Launcher.Startup.KillProcesses(true);
            base.OnExit(e);
            AC.Launcher.Startup.KillProcesses(true);
        }

        /// <summary>
        /// Returns the ExecuteProcess code when CEF claims the process, -2 when a --type= argument
        /// is present, and 0 after full setup. The constructor ignores this value, but ExitCode
        /// keeps the CEF code.
        /// </summary>
        private int initCef(string[] args)
        {
            CefRuntime.Load();
            var mainArgs = new CefMainArgs(args);
            var app = new BrowserApp(args);

            // CEF's ExecuteProcess returns -1 for the browser process and the subprocess's exit
            // code otherwise, so any other value ends setup before settings are built.
            ExitCode = CefRuntime.ExecuteProcess(mainArgs, app, IntPtr.Zero);
            if (ExitCode != -1) return ExitCode;
            // A --type= argument marks a CEF subprocess, so it returns before the settings or the
            // scheme registration are touched.
            foreach (var arg in args)
            {
                // Skip subprocesses
                if (arg.StartsWith("--type="))
                {
                    return -2;
                }
            }
            
            // The log path is built by plain concatenation, so AppFolder.UserDataPath must end
            // with a separator for the file to land in its logs folder. RemoteDebuggingPort opens
            // DevTools access on that local port.
            var settings = new CefSettings()
            {
                SingleProcess = SingleProcess,
                // The thread running the CEF message loop is separate from the windows message loop
                MultiThreadedMessageLoop = true,
                LogSeverity = CefLogSeverity.Info,
                UserAgent = "Assetto Corsa Launcher",
                ProductVersion= "1.1",
                LogFile = AppFolder.UserDataPath + "logs\\launcher_debug.log",
                Locale = "en-US",
                RemoteDebuggingPort = 30150,
                CachePath = AppFolder.UserLauncherDataDir,
                CommandLineArgsDisabled = false,
                BackgroundColor = new CefColor(0, 0, 0, 0),
            };

            if(SingleProcess) CefRuntime.Initialize(mainArgs, settings, app);
            CefRuntime.AddCrossOriginWhitelistEntry("file://","ac://","",true);
            CefRuntime.RegisterSchemeHandlerFactory("ac", "", ACshf);


            return 0;
        }
    }


    
    /// <summary>
    /// A browser subprocess ("--type=" among the arguments): CEF runs it, and its exit code ends
    /// Main.
    /// </summary>
    internal sealed class AppCef
    {
        /// <summary>
        /// Holds whatever ExecuteProcess returned for these arguments.
        /// </summary>
        public readonly int ExitCode;

        public AppCef(string[] args)
        {
            CefRuntime.Load();
            ExitCode = CefRuntime.ExecuteProcess(new CefMainArgs(args), new BrowserApp(args), IntPtr.Zero);
        }
    }

    /// <summary>
    /// The same instance type serves the main process (through initCef) and subprocesses (through
    /// AppCef), so all of them get the same switch rules.
    /// </summary>
    internal sealed class BrowserApp : CefApp
    {
        /// <summary>
        /// One handler is created per BrowserApp and the same instance is returned on every
        /// render-process request.
        /// </summary>
        private CefRenderProcessHandler _renderProcessHandler = new Xilium.CefGlue.WindowsForms.CefWebRenderProcessHandler();

        string[] _args;

        /// <summary>
        /// Leaves _args null, so OnBeforeCommandLineProcessing forwards no caller switches.
        /// </summary>
        public BrowserApp()
        { }

        public BrowserApp(string[] args)
        {
            _args = args;
        }

        /// <summary>
        /// Reads the display configuration's device name from WMI, then looks up the video
        /// controller of that name and takes its PNP device ID. Where several objects match, the
        /// last one wins. Any exception, including an empty ID when no controller matched, makes it
        /// return false.
        /// </summary>
        private bool GpuMismatch(string gputocheck) {
            try
            {
                var displayDevice = string.Empty;
                var pnpDeviceId = string.Empty;

                var scope = new ManagementScope("\\\\.\\ROOT\\cimv2");
                var query = new ObjectQuery("SELECT * FROM Win32_DisplayConfiguration");
                var searcher = new ManagementObjectSearcher(scope, query);
                foreach (var managementObject in searcher.Get()) {
                    displayDevice = managementObject["DeviceName"].ToString();
                }

                searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController WHERE Name='" + displayDevice.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                foreach (var managementObject in searcher.Get())
                {
                    pnpDeviceId = managementObject["PNPDeviceID"].ToString();
                    Trace.WriteLine(managementObject["Description"] + " --> " + pnpDeviceId);
                }
                // The second '\'-separated segment is split on '&' and its second part is the DEV_
                // field. For example, PCI\VEN_ABCD&DEV_12EF&SUBSYS_0 yields 0x12ef, so gputocheck
                // must be lowercase with a 0x prefix to compare equal.
                string gpu = "0x" + pnpDeviceId.Split('\\')[1].Split('&')[1].Replace("DEV_", "").ToLowerInvariant();
                return (gpu != gputocheck);
            }
            catch {
                Trace.WriteLine("!");
                return false;
            }
        }

        /// <summary>
        /// CEF calls this for each process before reading its switches, and processType is empty
        /// for the browser process.
        /// </summary>
        protected override void OnBeforeCommandLineProcessing(String processType, CefCommandLine commandLine)
        {
            if (!String.IsNullOrEmpty(processType)) Trace.WriteLine(processType);

            // Captured before any switch is appended, so the type test below sees only the
            // switches CEF passed in.
            var dict = commandLine.GetSwitches();


            commandLine.AppendSwitch("disable-extensions");
            commandLine.AppendSwitch("disable-cast");
            commandLine.AppendSwitch("disable-d3d11");

            
            commandLine.AppendSwitch("bwsi");
            commandLine.AppendSwitch("log-file", AppFolder.UserDataPath + "logs\\launcher_debug.log");
            commandLine.AppendSwitch("no-proxy-server");
            commandLine.AppendSwitch("disable-dhcp-wpad");
            commandLine.AppendSwitch("winhttp-proxy-resolver");
            if (_args != null)
            {
                foreach (var arg in _args)
                {
                    // Any argument containing "--" is forwarded with every "--" removed. It is
                    // split on the first '=' only, so --a=b=c becomes switch a with value b=c.
                    if (arg.Contains("--"))
                    {
                        if (arg.Contains("="))
                        {
                            var split = arg.Split(new [] {'='}, 2);
                            commandLine.AppendSwitch(split[0].Replace("--", ""),split[1]);    
                        } else commandLine.AppendSwitch(arg.Replace("--", ""));
                        
                    }
                }
            }
            

            // Only a process whose incoming command line had no type switch, the browser process,
            // gets js-flags exposing V8's gc() function; the quotes are part of the value.
            if (!dict.ContainsKey("type"))
            {
                commandLine.AppendSwitch("js-flags", "\"--expose-gc\"");
            }

            Trace.WriteLine("OnBeforeCommandLineProcessing - switches: "+ commandLine.GetSwitches().Count+" - args: "+ commandLine.GetArguments().Length);
            foreach (KeyValuePair<string, string> kvp in commandLine.GetSwitches())
                Trace.WriteLine(kvp.Key + (!String.IsNullOrEmpty(kvp.Value) ? "=" + kvp.Value : ""));
        }

        protected override CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return base.GetBrowserProcessHandler();
        }

        protected override CefRenderProcessHandler GetRenderProcessHandler()
        {
            return _renderProcessHandler;
        }
    }
}
