/*
 * Runs start-up and crash handling for a desktop launcher built on WPF, using one static class
 * whose Main has three paths. With /spawn it starts the sim executable as a separate process and
 * exits. With a --type switch it runs as a child process hosted by AppCef. Otherwise it prepares
 * the user folders, sets up logging and builds the App and its main window. The fields app, appCef
 * and assemblyMissing are shared between Main, the assembly resolver and the crash handler. The
 * crash handler writes a dump and a trace, offers to zip the logs, and then ends every process
 * with this process's name.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using AC.Launcher.Utility;
using Microsoft.VisualBasic.FileIO;
using ShutdownMode = System.Windows.ShutdownMode;

namespace AC.Launcher
{
    /// <summary>
    /// Static entry point. Its handlers are wired in Main, so the culture default and the assembly
    /// resolver are in place before the App or AppCef types are built.
    /// </summary>
    internal class Startup
    {
        /// <summary>
        /// The WPF application of the main launcher process, created in Main. AssemblyResolve
        /// closes its window and sets it back to null, which is why Main checks it before calling
        /// Run.
        /// </summary>
        private static App app;
        /// <summary>
        /// Set only in child processes started with a --type switch; Main returns its exit code
        /// without creating a window.
        /// </summary>
        private static AppCef appCef;

        /// <summary>
        /// Replaces the process-wide default culture by writing private static fields of
        /// CultureInfo through reflection. Threads that never set their own culture then format
        /// numbers with a dot for decimals and a comma as separator.
        /// </summary>
        private static void SetDefaultCulture(CultureInfo culture)
        {
            // set default culture to ensure it's represented in seperated by comma in the config files.
            var type = typeof(CultureInfo);

            // Each pair of private field names is tried in its own block, so a runtime that lacks
            // the first pair can still take the second. A failed write is ignored and the
            // runtime's own default stays in effect.
            try
            {
                type.InvokeMember("s_userDefaultCulture",
                    BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static, null,
                    culture, new object[] { culture });
                type.InvokeMember("s_userDefaultUICulture",
                    BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static, null,
                    culture, new object[] { culture });
            }
            catch
            {
            }


            try
            {
                type.InvokeMember("m_userDefaultCulture", BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static, null,
                    culture, new object[] { culture });

                type.InvokeMember("m_userDefaultUICulture", BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static, null,
                    culture, new object[] { culture });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Native call that writes a memory dump of a process into an open file handle;
        /// CreateMiniDump passes a combination of dump flags through DumpType.
        /// </summary>
        [DllImport("dbghelp.dll")]
        public static extern bool MiniDumpWriteDump(IntPtr hProcess, int ProcessId,
   IntPtr hFile, int DumpType, IntPtr ExceptionParam, IntPtr UserStreamParam,
   IntPtr CallackParam);

        /// <summary>
        /// Handles an unhandled exception by writing a dump, logging the exception, process memory
        /// and environment, offering the report zip, and then ending this process and every process
        /// with the same name. Main registers it only in the main process when no debugger is
        /// attached.
        /// </summary>
        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            IniFile ini = new IniFile(AppFolder.UserConfigDir + @"\launcher.ini");

            // "1" gives the large dump. If the key reads as empty, "0" is written back so that the
            // setting appears in the user's launcher.ini the next time it is opened.
            string fullReport = ini.IniReadValue("PROCESS", "FullReport");
            CreateMiniDump(fullReport == "1");
            if (fullReport == "") ini.IniWriteValue("PROCESS", "FullReport", "0");


            // Switching both cultures to en-US before logging keeps the exception text and the
            // numbers in the trace in one fixed format, whatever the user's locale is.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("en-US");
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
            var exception = (Exception)e.ExceptionObject;

            Trace.WriteLine("\nError >>> " + DateTime.Now);

            
            Trace.WriteLine(e.ExceptionObject.GetType());
            Trace.WriteLine("Message:"+exception.Message);
            Trace.WriteLine("TargetSite: " +exception.TargetSite);            
            Trace.WriteLine("Source:" + exception.Source);
            Trace.WriteLine("StackTrace:" + exception.StackTrace);
            Trace.WriteLine("InnerException:" +exception.InnerException);
            
            // memory usage process
            string processName = Process.GetCurrentProcess().ProcessName;
            // Working set and virtual size are logged in kilobytes by integer division. For
            // example, a RawValue of 52428800 bytes prints as 51200 Kb.
            var ramCounter = new PerformanceCounter("Process", "Working Set - Private", processName);
            Trace.WriteLine(ramCounter.RawValue / 1024 + " Kb");
            ramCounter = new PerformanceCounter("Process", "Virtual Bytes", processName);
            Trace.WriteLine(ramCounter.RawValue / 1024 + " Kb");


            // process data
            if (exception.Data != null) foreach (DictionaryEntry entry in exception.Data) Trace.WriteLine(entry.Key + " -> " + entry.Value + "\n");
            // Every environment variable is written to the log, including the windir value that
            // Main overrides at start-up.
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables()) Trace.WriteLine(entry.Key + " = " + entry.Value);

            Trace.WriteLine("\n<<< Error");
            // The report prompt comes before the kill, because KillProcesses(true) ends this
            // process and nothing after it would run.
            RequestAuth();
            KillProcesses(true);
        }


        private static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string appPath = AppFolder.AppPath + @"launcher\support\";
            string[] dllInfo = args.Name.Split(new[] { ',' });
            string filename = dllInfo[0] + ".dll";
            string nativeReference = dllInfo[2];

            // Satellite resource assemblies for a specific culture are declined, so the runtime
            // falls back to neutral resources. For example, Culture=de-DE returns null while
            // Culture=neutral carries on.
            if (filename.EndsWith(".resources.dll") && !nativeReference.EndsWith("neutral"))
            {
                return null;
            }

            // PresentationFramework requests are left to the runtime's own lookup and never loaded
            // from the support folder.
            if (filename.StartsWith("PresentationFramework"))
            {
                return null;
            }


            if (!filename.EndsWith(".resources.dll") || !filename.StartsWith("PresentationFramework"))
                Trace.WriteLine("assembly loading: " + filename);


            // A request for system.web.dll is taken as a sign that the required framework is
            // missing. The user may open the download page, and the main window is closed and app
            // cleared so Main does not run it. The lookup below still goes on for the same file.
            if (filename.ToLower() == "system.web.dll")
            {
                Trace.WriteLine("ERROR: .NET 4 not installed, get it from here: http://www.microsoft.com/en-us/download/details.aspx?id=17718");
                MessageBoxResult result = MessageBox.Show(".NET 4 not installed.\nOpen browser to download location?", "Error",
                    MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                if (result == MessageBoxResult.Yes)
                {
                    var sInfo = new ProcessStartInfo { UseShellExecute = true, FileName = "http://www.microsoft.com/en-us/download/details.aspx?id=17718" };
                    Process.Start(sInfo);
                }
                if (app != null && app.MainWindow != null) app.MainWindow.Close();
                app = null;
            }

           

            string assemblyPath = Path.Combine(appPath, filename);

            // assemblyMissing tells Main that a missing-file dialog has already been shown, so the
            // FileNotFoundException that follows from returning null does not produce a second
            // one.
            if ((!File.Exists(assemblyPath)))
            {
                assemblyMissing = true;
                Trace.WriteLine("Missing file: " + assemblyPath);

                if (app != null && app.MainWindow != null) app.MainWindow.Close();
                MessageBox.Show("The Assetto Corsa Launcher is missing a file:\nlauncher\\support\\" + filename, "Missing file",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                // GO HOME
                return null;
            }

            Trace.WriteLine("Loading " + assemblyPath);
            // The file is loaded from its path in the support folder, so its own dependencies are
            // looked up next to it as well as through this handler.
            return Assembly.LoadFrom(assemblyPath);
        }

        // request authorisation to submit a bug report
        private static void RequestAuth()
        {
            // Asks the user whether to zip the launcher logs after a crash. With consent it writes
            // a zip with a timestamp in its name to the logs folder and copies it to ReportDir
            // when that path is set.
            DirectoryInfo d = new DirectoryInfo(AppFolder.UserLogsDir);

            MessageBoxResult result = MessageBox.Show(
               "An unforeseen event has caused the Assetto Corsa Launcher to retire from the race.\n\n" +
               "A memory dump and log files have been generated in:\n" + AppFolder.UserLogsDir + "\n\n" +
               "Would you like to create a .zip file to submit a report?\n" +
               "It might take a minute to collect and compress the data.",
               "Assetto Corsa Launcher Error ",
               MessageBoxButton.YesNo, MessageBoxImage.Hand);


            if (result == MessageBoxResult.Yes)
            {
                // Closing Trace flushes and releases its listeners, so the current launcher log is
                // complete and free before it is read into the zip.
                Trace.Close();

                // save the .zip to the report directory as well if path is set
                IniFile ini = new IniFile(AppFolder.UserConfigDir + @"\launcher.ini");
                string reportDir = ini.IniReadValue("PROCESS", "ReportDir");

                // The name follows yyyyMMdd_HHmmss, so a crash at 14:05:09 ends in
                // _140509_launchercrash.zip and reports made in different seconds do not collide.
                string zipFile = AppFolder.UserLogsDir + @"\" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_launchercrash.zip";

                // Only files matching launcher*.log are added. A log that still cannot be opened
                // is skipped and the rest are still zipped.
                foreach (FileInfo f in d.GetFiles("launcher*.log"))
                {
                    try
                    {
                        ZipFile.AddFileToZip(zipFile, f.FullName);
                    }
                    catch (IOException)
                    {
                        // can't read log file, most likely that's the file that crashed lucky us
                    }
                }


                // An empty ReportDir means only the copy in the logs folder is kept. Otherwise the
                // folder is created if needed and the zip is copied there under the same file
                // name.
                if (reportDir != "")
                {
                    if (!Directory.Exists(reportDir)) Directory.CreateDirectory(reportDir);
                    File.Copy(zipFile, reportDir + @"\" + Path.GetFileName(zipFile));
                }

            }
        }


        /// <summary>
        /// Set by AssemblyResolve when a support DLL is missing and read by Main when showing the
        /// window fails.
        /// </summary>
        private static bool assemblyMissing;

        /// <summary>
        /// Writes a dump of the current process to launcher_crash.dmp after first deleting every
        /// launcher*.dmp in the logs folder, so that only the newest dump is kept. If complete is
        /// true the flags add data segments, handles, private read/write memory and full memory
        /// info. Otherwise a smaller set with thread and module data is written.
        /// </summary>
        private static void CreateMiniDump(bool complete)
        {
            string exceptionFile = AppFolder.UserLogsDir + @"launcher_crash" + ".dmp";

            DirectoryInfo d = new DirectoryInfo(AppFolder.UserLogsDir);

            foreach (FileInfo f in d.GetFiles("launcher*.dmp"))
            {
                f.Delete();
            }

            using (FileStream fs = new FileStream(exceptionFile, FileMode.Create))
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    // The raw handle is borrowed from the FileStream, which stays open until the
                    // using block ends, so the handle is valid for the whole native write.
                    MiniDumpWriteDump(p.Handle, p.Id, fs.SafeFileHandle.DangerousGetHandle(), complete
                        ? MiniDumpType.MiniDumpWithDataSegs | MiniDumpType.MiniDumpWithHandleData | MiniDumpType.MiniDumpWithUnloadedModules
                          | MiniDumpType.MiniDumpWithPrivateReadWriteMemory | MiniDumpType.MiniDumpWithFullMemoryInfo | MiniDumpType.MiniDumpWithThreadInfo
                        : MiniDumpType.MiniDumpWithUnloadedModules | MiniDumpType.MiniDumpWithProcessThreadData | MiniDumpType.MiniDumpWithThreadInfo, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
                fs.Close();
            }
        }

        private static void CheckRunningProcesses()
        {
            // not in use, fixed "memory locking bug"
            Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            Trace.WriteLine("processes:" + processes.Length);
            if (processes.Length == 1) return;

            MessageBoxResult result = MessageBox.Show("You have encountered a rogue Assetto Corsa launcher process. Would you like me to tell it to go away?",
                "Wilderness Encounter", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);

            switch (result)
            {
                case MessageBoxResult.Yes:
                    foreach (var p in processes)
                    {
                        if (p.Id != Process.GetCurrentProcess().Id) p.Kill();
                    }
                    break;
                case MessageBoxResult.No:
                    Process.GetCurrentProcess().Kill();
                    break;
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Sets windir from SystemRoot for this process and for any process it starts, since
            // children inherit this environment.
            Environment.SetEnvironmentVariable("windir", Environment.GetEnvironmentVariable("SystemRoot"));

            
            string processType = "";

            // Spawn mode starts the sim and returns at once without waiting for it. None of the
            // culture, logging or window set-up below runs on this path.
            if (Array.IndexOf(args, "/spawn")>-1)
            {
                // Setting a variable to an empty string removes it, so the started sim does not
                // inherit Python settings from the user's environment.
                Environment.SetEnvironmentVariable("PYTHONHOME", String.Empty);
                Environment.SetEnvironmentVariable("PYTHONOPTIMIZE", String.Empty);
                Environment.SetEnvironmentVariable("PYTHONPATH", String.Empty);

                IniFile configIni = new IniFile(AppFolder.UserConfigDir + "launcher.ini");
                string simExecutable = configIni.IniReadValue("PROCESS", "SIM");
                // Takes the SIM executable from launcher.ini if it is set and exists. Otherwise it
                // uses acs.exe on a 64-bit OS, or acs_x86.exe when the OS is 32-bit or X86=1. For
                // example, a 64-bit OS with X86 unset gives "acs" + "" + ".exe".
                string acExecutable = simExecutable != "" && File.Exists(AppFolder.AppPath + "\\" + simExecutable) ? AppFolder.AppPath + "\\" + simExecutable :
                    AppFolder.AppPath + "\\acs" + (Environment.Is64BitOperatingSystem && configIni.IniReadValue("WINDOW", "X86") != "1" ? "" : "_x86") + ".exe";

                // If the chosen file is missing, plain acs.exe is used as the last fallback.
                // Failure to start is only written to the trace.
                if (!File.Exists(acExecutable)) acExecutable = AppFolder.AppPath + "\\acs.exe";
                StringBuilder lpCommandLine = new StringBuilder(acExecutable);
                
                ProcessInformation lpProcessInformation = new ProcessInformation();
                // Specify all default parameters to create a process. 
                StartupInfo lpStartupInfo = new StartupInfo();
                SecurityAttributes lpProcessAttributes = new SecurityAttributes();
                SecurityAttributes lpThreadAttributes = new SecurityAttributes();

                Trace.WriteLine(lpCommandLine.ToString());
                bool isSuccess = ACUtility.CreateProcess(null, lpCommandLine, lpProcessAttributes, lpThreadAttributes, false,
                    0x20, IntPtr.Zero, null, lpStartupInfo, lpProcessInformation);

                if (isSuccess)
                    Trace.WriteLine(DateTime.Now + " >> acs start ");
                else
                    Trace.WriteLine("Could not start acs.exe : " + Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));

                return 0;
            }

            // Must run before anything formats numbers for config files, and before the App
            // constructor reads them.
            SetDefaultCulture(CultureInfo.CreateSpecificCulture("en-US"));

            // Registered before App or AppCef is constructed, so their support DLLs are resolved
            // from the support folder.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;

            foreach (string s in args)
            {
                Trace.WriteLine(" >> " + s);
                // A switch such as --type=renderer sets processType to "_renderer". An empty
                // processType marks the main launcher process, and every other value marks a child
                // process.
                if (s.StartsWith("--type")) processType = "_" + s.Replace("--type=", "");
            }

            if (processType == "")
            {
                
                // Only the main process gets the crash handler, and not under a debugger, so the
                // debugger still breaks on the exception.
                if (!Debugger.IsAttached) AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

                try
                {
                    // The user folders must exist before the log file is written below.
                    // SetupUserDirectory may itself end the process on a version mismatch or a
                    // folder error.
                    SetupUserDirectory();

                    // Rewrites launcher.log so that it starts with the current time, which drops
                    // the previous session's content.
                    File.WriteAllText(AppFolder.UserLogsDir + @"\launcher.log", DateTime.Now + " ");

                    // log trace
                    var traceListener = new TextWriterTraceListener(AppFolder.UserDataPath + @"logs\launcher.log")
                        {
                            TraceOutputOptions = TraceOptions.Timestamp | TraceOptions.Callstack
                        };
                    foreach (string s in args) Trace.WriteLine(" >> " + s);
                    // AutoFlush writes each trace line to the file at once, so the log is complete
                    // even when the process is killed rather than shut down.
                    Trace.AutoFlush = true;
                    Trace.IndentSize = 4;
                    Trace.Listeners.Add(traceListener);
                }
                catch (AccessViolationException e)
                {
                    MessageBox.Show(e.Message);
                    // Any failure while preparing folders or logging is shown to the user and ends
                    // every launcher process, this one included.
                    KillProcesses(true);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                    KillProcesses(true);
                }
                


                try
                {
     
                    // A failure of the workshop sync is only logged; start-up carries on without
                    // it.
                    SteamWorkshop();
                    
                }
                catch (Exception)
                {
                    Trace.WriteLine("\nMoveUGC failed");
                }
            }

            // True when the GPU is turned off via --disable-gpu; the trace below prints its negation
            // as "Hardware acceleration".
            bool softwareMode = (Array.IndexOf(args, "--disable-gpu") != -1);
            if (File.Exists(AppFolder.UserConfigDir + @"\launcher.ini"))
            {
                IniFile ini = new IniFile(AppFolder.UserConfigDir + @"\launcher.ini");

                // When the switch was given on the command line, GPUACCEL is written and the ini
                // value is not read.
                if (softwareMode)
                    ini.IniWriteValue("WINDOW", "GPUACCEL", "1");
                else
                {
                    string gpuaccel = ini.IniReadValue("WINDOW", "GPUACCEL");
                    // GPUACCEL=0 turns software mode on, and --disable-gpu is appended so the App
                    // receives the same switch as if it had been typed. For example, 2 args grow
                    // to 3 with the switch last.
                    softwareMode = (gpuaccel == "0");
                    if (softwareMode)
                    {
                        Array.Resize(ref args, args.Length + 1);
                        args[args.Length - 1] = "--disable-gpu";
                    }
                }

                string ignoreDpi = ini.IniReadValue("WINDOW", "IGNOREDPI");
                // IGNOREDPI=1 appends a scale-factor switch of 1 to the arguments passed to the
                // App.
                if (ignoreDpi == "1")
                {
                    Array.Resize(ref args, args.Length + 1);
                    args[args.Length - 1] = "--force-device-scale-factor=1";
                }

                int widthLimiter = ini.IniReadInt32("WINDOW", "LIMITWIDTH");
                // 0 means no width limit. Any other value below 1280 is raised to 1280, so 800
                // becomes 1280 and 1600 stays 1600.
                if (widthLimiter != 0 && widthLimiter<1280) widthLimiter = 1280;
                App.LimitWidth = widthLimiter;
            }
            else
            {
                // Without a user launcher.ini the launcher always starts in software mode.
                softwareMode = true;
            }

            // Any process started with arguments watches its parent. EnableRaisingEvents is needed
            // for Exited to fire, and the handler kills this process when the parent ends.
            if (args.Length > 0)
            {
                // monitor exit of parent process to self-destruct
                Process parent = ParentProcessUtilities.GetParentProcess();
                parent.EnableRaisingEvents = true;
                Trace.WriteLine(" PID: " + Process.GetCurrentProcess().Id);
                if (processType!="") Trace.WriteLine(">>> Parent PID: " + parent.Id);
                parent.Exited += ParentProcessExited;
            }



            
            try
            {
                // Only the main process empties launcher_debug.log. If the file is locked the
                // error is logged and start-up goes on.
                if (processType == "")
                        File.WriteAllText(AppFolder.UserLogsDir + @"\launcher_debug.log", " "); // remove debug file from last session
                }
            catch (IOException e)
            {
                Trace.WriteLine(e.Message);
            }


            Trace.WriteLine("\nAC Launcher ver. " + Assembly.GetEntryAssembly().GetName().Version);
            Trace.WriteLine("Running on: " +Environment.OSVersion+ " " + (Environment.Is64BitOperatingSystem ? "x64" : "x86"));
            Trace.WriteLine("Searching for .config at: " + AppDomain.CurrentDomain.FriendlyName + " -> " +
                            AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            Trace.WriteLine("Current Culture: " + CultureInfo.CurrentCulture.Name + " / " + CultureInfo.CurrentUICulture.Name);
            // Logs the argument count after the ini switches were appended, so it can differ from
            // the original command line.
            Trace.WriteLine("Length:" + args.Length);


            try
            {

                if (processType == "")
                {
                    // The App constructor receives the extended argument array. If a support DLL
                    // is missing, the FileNotFoundException below ends start-up with exit code 0.
                    app = new App(args);
                }
                else
                {
                    appCef = new AppCef(args);
                }
            }
            catch (FileNotFoundException e)
            {
                // A missing file whose name contains "Atmos" is reported to the user as a failed
                // initialisation. Every missing file is traced.
                if (e.FileName.Contains("Atmos"))
                {
                    MessageBox.Show("Steam has failed to initialize.", "Missing File", MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                }

                Trace.WriteLine("ERROR >>> Missing file: " + e.FileName + " " + e.TargetSite);
                Trace.WriteLine(e.Message);

                return 0;
                // GO HOME!
            }

            // A renderer child records its own PID in App.RendererPID.
            if (processType == "_renderer") App.RendererPID = Process.GetCurrentProcess().Id;
            // Child processes end here with the exit code from AppCef, so no window code below
            // runs for them.
            if (appCef != null) return appCef.ExitCode;

            app.ShutdownMode = ShutdownMode.OnMainWindowClose;


            // Any exit code other than -1 set while the App was being built ends start-up with
            // that code, before a window is made.
            if (app.ExitCode != -1) return app.ExitCode;

            Trace.WriteLine("Hardware acceleration: " + !softwareMode);

            if (processType == "")
            {
                // softwareMode is the value worked out from the command line and launcher.ini
                // above.
                MainWindow window = new MainWindow(softwareMode);
                app.MainWindow = window;

                try
                {
                    Trace.WriteLine("Showing main window");
                    app.MainWindow.Show();
                }
                catch (FileNotFoundException e)
                {
                    // If AssemblyResolve already showed a missing-file dialog, this handler only
                    // shuts the App down, so the user sees one message.
                    if (!assemblyMissing)
                    {
                        app.MainWindow.Close();
                        MessageBox.Show("Missing file\n:" + e.FileName, "Missing File", MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                        Trace.WriteLine("ERROR >>> Missing file: " + e.FileName + " " + e.TargetSite);
                    }
                    app.Shutdown();
                    return 0;
                }
            }

            // app can be null if AssemblyResolve cleared it. Otherwise Run blocks until the main
            // window closes, as set by ShutdownMode above.
            if (app != null) app.Run();
            return 0;
        }



        /// <summary>
        /// Ends this process at once when the watched parent exits, without a normal App shutdown.
        /// </summary>
        private static void ParentProcessExited(object sender, EventArgs e)
        {
            Process.GetCurrentProcess().Kill();
        }





        

        

        /// <summary>
        /// Kills every other process that has this process's executable name. Access errors and
        /// already-exited processes are logged, and the loop moves on to the next one. When self is
        /// true the current process is killed last, so the method never returns.
        /// </summary>
        public static void KillProcesses(bool self)
        {
            Process[] procs = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);

            foreach (Process proc in procs)
            {
                try
                {
                    if (proc.Id != Process.GetCurrentProcess().Id) proc.Kill();
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    Trace.WriteLine(e.Message + " : couldn't kill all processes - they might be left running: " +
                                    "Win32Exception " + e.NativeErrorCode + " " + e.ErrorCode + "\n" + e.Message);
                    Trace.WriteLine(proc.StartInfo.Arguments);
                }
                catch (InvalidOperationException e)
                {
                    Trace.WriteLine(e.Message +
                                    " : couldn't kill all processes - they might be left running: InvalidOperationException\n" +
                                    e.Message);
                    Trace.WriteLine(proc.StartInfo.Arguments);
                }
            }

            if (self) Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Deletes the whole user data folder recursively. If that fails the user is told and every
        /// launcher process is ended, since start-up cannot go on with a mismatched folder.
        /// </summary>
        private static void DeleteUserData()
        {
            try
            {
                Directory.Delete(AppFolder.UserDataPath, true);
            }
            catch (Exception exception)
            {
                MessageBox.Show("An error occurred while resetting the Assetto Corsa folder:\n\n" + exception.Message,
                    "Exiting", MessageBoxButton.OK, MessageBoxImage.Hand);
                KillProcesses(true);
            }
        }

        /// <summary>
        /// Runs the workshop tool with -moveDownload when it exists under the app path. Start-up
        /// blocks until the tool exits, because WaitForExit is synchronous.
        /// </summary>
        private static void SteamWorkshop()
        {
            // MoveUGC
            if (!File.Exists(AppFolder.AppPath + @"sdk\ACWorkshopManager\MoveUGC.exe"))
            {
                Trace.WriteLine("\nSkipped MoveUGC");
            }
            else
            {
                // UseShellExecute must be false for the redirected input and output.
                // CreateNoWindow keeps the tool from showing a console.
                Process moveUgc = new Process
                {
                    StartInfo =
                        {
                            FileName =
                                AppFolder.AppPath + @"sdk\ACWorkshopManager\MoveUGC.exe",
                            Arguments = "-moveDownload",
                            WorkingDirectory = AppFolder.AppPath,
                            CreateNoWindow = true,
                            
                            RedirectStandardInput=true,
                            RedirectStandardOutput=true,
                            UseShellExecute=false
                        }
                };

                moveUgc.Start();
                moveUgc.WaitForExit();
                moveUgc.Close();

                Trace.WriteLine("\nCompleted Steamworks sync");
            }
        }

        /// <summary>
        /// Prepares the user data folder in order. It checks versions, creates the standard
        /// folders, mirrors cfg and merges the default ini files into the user config, keeps
        /// rotating backups of launcher data, and then copies templates. A folder or ini error is
        /// remembered and ends the process only after the backup step.
        /// </summary>
        private static void SetupUserDirectory()
        {
            string[] folders = { @"cfg" };
            string[] backup = { "databases", "IndexedDB", "Local Storage" };

            bool errorSetup = false;

            if (File.Exists(AppFolder.UserConfigDir + @"launcher.ini"))
            {
                IniFile cfgLauncher = new IniFile(AppFolder.DefaultConfigDir + "launcher.ini");
                IniFile userLauncher = new IniFile(AppFolder.UserConfigDir + "launcher.ini");

                string verCfgLauncher = cfgLauncher.IniReadValue("WINDOW", "VERSION");
                string verUserLauncher = userLauncher.IniReadValue("WINDOW", "VERSION");
                string verLast = userLauncher.IniReadValue("WINDOW", "LASTVER");

                // Runs once for each new launcher version. When the stored LASTVER differs from
                // the entry assembly version, the theme is reset to default and the current
                // version is recorded.
                if (verLast != Assembly.GetEntryAssembly().GetName().Version.ToString())
                {
                    // Theme reset for upgrading users, enforcement of default theme.
                    userLauncher.IniWriteValue("WINDOW", "THEME", "default");
                    userLauncher.IniWriteValue("WINDOW", "LASTVER", Assembly.GetEntryAssembly().GetName().Version.ToString());
                }

                // A different VERSION between the default and user launcher.ini lets the user
                // choose between deleting the user folder (OK) and ending every launcher process
                // (Cancel). After a deletion the folders are recreated below.
                if (verCfgLauncher != verUserLauncher)
                {
                    switch (MessageBox.Show("READ THIS BEFORE PROCEEDING:\n\n" +
                        "WARNING! The Assetto Corsa folder in your documents folder belongs to a different version of Assetto Corsa.\n\n" +
                        "Incompatibilities with the version you are running might exist.\n\n" +
                        "Press \"OK\" to delete the contents of the folder (includes car setups, replays, local databases with PB times, all user settings) " +
                        "or \"Cancel\" if you would like to exit and delete the folder manually or make a backup before proceeding.",
                        "Version Mismatch", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk))
                    {
                        case MessageBoxResult.OK:
                            DeleteUserData();
                            break;
                        case MessageBoxResult.Cancel:
                            KillProcesses(true);
                            // GO HOME!
                            break;
                    }
                }
            }


            // check if any of the top sim directories exist
            try
            {
                // A failure here is shown and flagged, but set-up goes on, and the process is only
                // killed at the errorSetup check after the backups.
                AppFolder.CreateIfNonExistant(AppFolder.UserDataPath);
                AppFolder.CreateIfNonExistant(AppFolder.UserThemesDir);
                AppFolder.CreateIfNonExistant(AppFolder.UserPluginsDir);
                AppFolder.CreateIfNonExistant(AppFolder.UserReplayDir);
                AppFolder.CreateIfNonExistant(AppFolder.UserLicenseDir);
                AppFolder.CreateIfNonExistant(AppFolder.UserLauncherDataDir);
                AppFolder.CreateIfNonExistant(AppFolder.UserLauncherDataFileStoreDir);
                AppFolder.CreateIfNonExistant(AppFolder.UserLauncherDataBackupDir);
                AppFolder.CreateIfNonExistant(AppFolder.UserTemplateDir);
                AppFolder.CreateIfNonExistant(AppFolder.UserLogsDir);
        	    AppFolder.CreateIfNonExistant(AppFolder.UserOutDir);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                MessageBox.Show(AppFolder.UserDataPath + "\n" + e.Message, "Error setting up user folders", MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                errorSetup = true;
            }


            // MirrorFolder
            foreach (var folder in folders)
            {
                AppFolder.CreateIfNonExistant(AppFolder.AppPath + @"\" + folder);

                string source = AppFolder.AppPath + @"\" + folder;
                string destination = AppFolder.UserDataPath + @"\" + folder;

                AppFolder.MirrorFolder(source, destination, false, false);

                // A search pattern with a three-letter extension also returns longer extensions
                // such as .inibak, so the EndsWith check keeps only real .ini files. Each one is
                // merged into the same relative path under the user config folder.
                foreach (string file in Directory.GetFiles(AppFolder.DefaultConfigDir, @"*.ini", System.IO.SearchOption.AllDirectories))
                {
                    if (file.EndsWith(@".ini"))
                    {
                        string destinationFile = file.Replace(AppFolder.DefaultConfigDir, AppFolder.UserConfigDir);
                        AppIniFile.Merge(file, destinationFile);
                        try
                        {
                            AppIniFile.Format(destinationFile);
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message, "Error setting up user folders", MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                            errorSetup = true;
                        }
                    }
                    // A formatting error stops the ini loop and the folder loop, so later files
                    // are not merged.
                    if (errorSetup)
                    {
                        break;
                    }
                }

                if (errorSetup)
                {
                    break;
                }

            }


            // backup
            try
            {
                // Old backups are pruned before the new one is made: sorted newest first, all but
                // five are deleted. For example, 8 existing folders lose the 3 oldest, and 6
                // remain after this run.
                foreach (DirectoryInfo dir in new DirectoryInfo(AppFolder.UserLauncherDataBackupDir).GetDirectories().OrderByDescending(x => x.CreationTime).Skip(5)) dir.Delete(true);

                string backupDir = DateTime.Now.ToString("yyyyMMdd-HHmmss");

                foreach (var folder in backup)
                {
                    string backupFrom = AppFolder.UserLauncherDataDir + folder;
                    // Every folder copied in this run goes under one backup folder named with a
                    // yyyyMMdd-HHmmss timestamp, so the run's backups stay together.
                    string backupInto = AppFolder.UserLauncherDataBackupDir + backupDir;

                    AppFolder.CreateIfNonExistant(backupInto);

                    backupInto = backupInto + @"\" + folder;

                    try
                    {
                        // A folder that cannot be copied, for example because it does not exist
                        // yet, is logged and the other folders are still backed up.
                        FileSystem.CopyDirectory(backupFrom, backupInto);
                    }
                    catch (Exception)
                    {
                        Trace.WriteLine("Error creating backup of: " + folder);
                    }
                }

                
            }
            catch (Exception)
            {
                Trace.WriteLine("Error running backup function.");
            }
            


            // Ends every launcher process if creating folders or formatting ini files failed.
            if (errorSetup) KillProcesses(true); // Bye!

        	AppFolder.MirrorFolder(AppFolder.AppPath + @"cfg\templates", AppFolder.UserTemplateDir, false, true);

        	try
        	{
        		// tracks.ini is overwritten from the app templates only when both copies exist, so
        		// the user copy always matches the installed one.
        		if (File.Exists(AppFolder.AppPath + @"cfg\templates\tracks.ini") && File.Exists(AppFolder.UserTemplateDir + @"tracks.ini")) File.Copy(AppFolder.AppPath + @"cfg\templates\tracks.ini", AppFolder.UserTemplateDir + @"tracks.ini", true);
        	}
        	catch (Exception)
        	{
        		Trace.WriteLine("Unable to copy tracks.ini");
        	}
            AppFolder.CreateIfNonExistant(AppFolder.UserConfigDir + @"ppfilters");
        }

        
    }

    /// <summary>
    /// Exception carrying a fixed HRESULT, which is also written into the message as eight hex
    /// digits.
    /// </summary>
    internal class SecondLevelException : Exception
    {
        private const int SecondLevelHResult = -2128394905;
        public int HResultP;

        public SecondLevelException(string message, Exception inner)
            : base(string.Format("(HRESULT:0x{1:X8}) {0}", message, SecondLevelHResult), inner)
        {
            HResult = SecondLevelHResult;
            // Public field copy of the HResult set above, available to code that reads fields
            // instead of the property.
            HResultP = HResult;
        }
    }
}
