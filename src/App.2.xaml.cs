using AC.Launcher.Servers;
using System;
using System.Windows.Threading;
using AC.Launcher;
using Xilium.CefGlue;
using AC.Launcher.Utility;

namespace AC.Launcher
{
    using System;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Windows;


    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        public ACSchemeHandlerFactory ACshf = new ACSchemeHandlerFactory();
        

        public App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        public App(string[] args)
        {
            initCef(args);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = false;
        }

        public int ExitCode { get; set; }
        public bool TechPreview { get; set; }
        public static Int32 RendererPID { get; set; }
        public string ProcessType { get; set; }

        protected override void OnExit(ExitEventArgs e)
        {
            foreach (Window window in Windows)
            {
                window.Close();
            }

            CefRuntime.Shutdown();

            if (ACShowroom.ShowroomProcess != null)
            {
                ACShowroom.ShowroomProcess.Close();
                ACShowroom.ShowroomProcess = null;
            }
            foreach (var process in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
            {
                if (process.Id != Process.GetCurrentProcess().Id)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Win32Exception ex)
                    {
                        Trace.WriteLine(ex.Message + " : couldn't kill all processes - they might be left running.");
                    }
                    catch (InvalidOperationException ex)
                    {
                        Trace.WriteLine(ex.Message + " : couldn't kill all processes - they might be left running.");
                    }
                }
            }

            Trace.WriteLine(DateTime.Now + " > exit");
            base.OnExit(e);
        }

        private int initCef(string[] args)
        {

            CefRuntime.Load();

            var mainArgs = new CefMainArgs(args);
            var app = new BrowserApp();

            ExitCode = CefRuntime.ExecuteProcess(mainArgs, app);

            if (ExitCode != -1)
            {
                return ExitCode;
            }

            foreach (var arg in args)
            {
                if (arg.StartsWith("--type="))
                {

                    return -2;
                }
            }

            var settings = new CefSettings()
            {
                SingleProcess = false,
                MultiThreadedMessageLoop = true,
                LogSeverity = CefLogSeverity.Info,
                UserAgent = "Assetto Corsa Launcher",
                LogFile = AppFolder.UserDataPath + @"logs\launcher_debug.log",
                Locale = "en-US",
                RemoteDebuggingPort = 30150,
                CachePath = AppFolder.UserLauncherDataDir
            };

            
            CefRuntime.Initialize(
                mainArgs,
                settings,
                app
            );


            CefRuntime.AddCrossOriginWhitelistEntry("file://", "ac://", "", true);
            CefRuntime.RegisterSchemeHandlerFactory("ac", "", ACshf);


            return 0;
        }
    }




    internal sealed class BrowserApp : CefApp
    {
        protected override void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
            if (!string.IsNullOrEmpty(processType))
                Trace.WriteLine(processType);

            commandLine.AppendSwitch("log-file", AppFolder.UserDataPath + @"logs\launcher_debug.log");

            Trace.WriteLine("OnBeforeCommandLineProcessing - switches: " + commandLine.GetSwitches().Count + " - args: " + commandLine.GetArguments().Length);
            Trace.WriteLine("OnBeforeCommandLineProcessing - valid commandline: "+ commandLine.IsValid);
            foreach (var item in commandLine.GetSwitches())
                Trace.WriteLine(item.Key + "=" + item.Value);
        }

        protected override CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return base.GetBrowserProcessHandler();
        }

        private CefRenderProcessHandler _renderProcessHandler = new Xilium.CefGlue.WindowsForms.CefWebRenderProcessHandler();

        protected override CefRenderProcessHandler GetRenderProcessHandler()
        {
            return _renderProcessHandler;
        }
    }
}
