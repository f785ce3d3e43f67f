/*
 * Hosts a CEF browser inside a WPF window that shows an HTML theme launcher, and ties the page,
 * the window and outside processes together. The page calls back through the custom scheme
 * handler, and SchemeEvent turns each function name into a window action. The window talks back by
 * injecting jQuery event triggers built by GetJSEvent. WindowSourceInitialized creates the
 * browser, picks the theme and prepares the intro storyboard; the intro's completion loads the
 * theme page, and BrowserLoadEnded then injects scripts and plays the second intro part. After
 * "uiready", a 2-second timer watches the simulator and showroom processes, while flags such as
 * _exiting, _inStateChange and _returnFromGame decide whether close requests, resizes and F11 are
 * honoured.
 */
using Microsoft.Win32;
using Steamworks;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
using AC.Launcher.Servers;
using AC.Launcher.Resources;
using AC.Launcher.Utility;

namespace AC.Launcher {
        public partial class MainWindow : Window {

        /// <summary>
        /// Static, so the remote web server and websocket server are shared by every MainWindow
        /// instance; the "remote" scheme function replaces or stops them, and the web server is
        /// re-pointed when the theme changes.
        /// </summary>
        private static ACWebServer _webserver;
        private static ACWebSocket _websockets;
        /// <summary>
        /// Static flag cleared by BrowserLoadEnded after the first theme page load; "home" uses it
        /// to tell the first visit from later returns to the theme.
        /// </summary>
        private static bool _firstload = true;
        private bool devTools = false;
        private bool devMode = false;
        private bool transMode = false;
        /// <summary>
        /// Set only in the constructor: LauncherVersion.Alnotro when the branding logo file exists,
        /// otherwise left at the enum's default value.
        /// </summary>
        private readonly LauncherVersion _currentVersion;
        /// <summary>
        /// Per-user settings file holding window size, fullscreen flag, theme, language and process
        /// overrides; static so the static BackgroundPing can read it too.
        /// </summary>
        private readonly static IniFile _launcherIni = new IniFile(AppFolder.UserConfigDir + "\\launcher.ini");
        private Grid _mainSplash;
        /// <summary>
        /// Current intro storyboard: the first-half variant chosen in WindowSourceInitialized,
        /// later swapped for the matching second half in BrowserLoadEnded.
        /// </summary>
        private Storyboard tpintro;
        private Storyboard steamanim;
        private List<Theme> _themes = new List<Theme>();
        /// <summary>
        /// _acActive and _acShowroom hold the last observed running state of the simulator and the
        /// showroom; the ping timer raises page events only when a new poll differs from them.
        /// </summary>
        private bool _acActive;
        private bool _acShowroom;
        /// <summary>
        /// Software rendering mode passed to the constructor; it selects how the Steam overlay is
        /// handled and adds the softwaremode class to the page.
        /// </summary>
        public bool Software = false;
        private DispatcherTimer _acping;
        /// <summary>
        /// Counts ping ticks; on the sixth, about 12 seconds at the 2-second interval, soft-stopped
        /// events are sent and the count resets to 0.
        /// </summary>
        private int _acticks = 0;
        private CefWebBrowser _browserControl;
        private Theme _currentTheme;
        /// <summary>
        /// One-shot callback run by BrowserControlLoadingStateChanged when loading finishes, then
        /// cleared.
        /// </summary>
        private Display _displayhandler;
        /// <summary>
        /// True while the window is switching its maximized style or the Steam overlay is open; it
        /// stops OnStateChanged from re-entering itself and blocks browser resizing and F11
        /// meanwhile.
        /// </summary>
        private bool _inStateChange = false;
        private DispatcherTimer _sizetimer;
        private DateTime starttime = DateTime.Now;
        /// <summary>
        /// Records that the overlay handler swapped the theme for the splash in software mode, so
        /// closing the overlay swaps it back.
        /// </summary>
        private bool _toggleSteam = false;
        private bool _exiting = true;
        private bool _isexiting = false;
        private bool _uiready = false;
        private bool _delayedstart = false;
        /// <summary>
        /// Set for the period right after the simulator stops; while true, the resize and
        /// state-change handlers ignore size changes and F11 is refused.
        /// </summary>
        private bool _returnFromGame = false;
        private int _forcedExitRequests = 0;
        private bool _forceClose = false;
        private bool reloadRequested = false;
        /// <summary>
        /// True until the first "home" call after an intro video, or until the intro finishes
        /// without one; while true, "home" builds the intro splash state instead of only loading
        /// the theme.
        /// </summary>
        private bool _intro = true;
        protected Callback<GameOverlayActivated_t> overlaycall;

        public delegate void Display();

        [DllImport("gdi32.dll")]
        public static extern bool SwapBuffers(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32", SetLastError = true)]
        internal static extern int GetWindowText(IntPtr hWnd, [Out, MarshalAs(UnmanagedType.LPTStr)]StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hDC, uint nFlags);
        
        /// <summary>
        /// Looked up from the current App on every access rather than cached in the window.
        /// </summary>
        public LanguageDictionary l18n
        {
            get { return ((App)System.Windows.Application.Current).LangDict; }
        }

        /// <summary>
        /// Reads the language, picks the launcher version from the branding logo, sets element
        /// visibility for that version, builds the theme list and restores fullscreen or the saved
        /// size. WindowSourceInitialized later picks _currentTheme from the list built here.
        /// </summary>
        public MainWindow(bool softwaremode = false)
        {
            // CatchException mode routes unhandled Windows Forms thread exceptions to the
            // ThreadException handler instead of the default error dialog; the handler's body does
            // nothing with them.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += new ThreadExceptionEventHandler((o, ex) => {
                if (ex.Exception is ExternalException)
                {
                }
            });

            App.Language = _launcherIni.IniReadValue("WINDOW", "LANGUAGE");
            Trace.WriteLine("Create main window");
            Software = softwaremode;

            // Needed before hosting the Windows Forms CEF control so keyboard input passes between
            // the WPF and Windows Forms parts.
            System.Windows.Forms.Integration.WindowsFormsHost.EnableWindowsFormsInterop();
           
            InitializeComponent();
            
            // The presence of this logo file alone switches the launcher to the Alnotro layout and
            // loads the logo into AlnotroLogo.
            if (File.Exists(AppFolder.DefaultLauncherDir + @"branding\logo.png"))
            {
                _currentVersion = LauncherVersion.Alnotro;
                var u = new Uri(AppFolder.DefaultLauncherDir + @"branding\logo.png", UriKind.Absolute);
                AlnotroLogo.Source = BitmapFrame.Create(u);
            }

            _mainSplash = SplashScreen;

            // Normal shows the small logo and the JalvizoOptions panel; Alnotro hides the stock
            // logos, options and intro animation, and makes the splash background transparent so
            // only its own logo shows.
            switch (_currentVersion)
            {
                case LauncherVersion.Normal:
                    SmallLogo.Visibility = Visibility.Visible;
                    JalvizoOptions.Visibility = Visibility.Visible;
                    break;
                case LauncherVersion.Alnotro:
                    LargeLogo.Visibility = Visibility.Hidden;
                    AlnotroLogo.Visibility = Visibility.Visible;
                    AlnotroOptions.Visibility = Visibility.Hidden;
                    SplashScreen.Background = System.Windows.Media.Brushes.Transparent;
                    JalvizoOptions.Visibility = Visibility.Hidden;
                    SmallLogo.Visibility = Visibility.Hidden;
                    TPIntroAnim.Visibility = Visibility.Hidden;
                    break;
            }

            _mainSplash.Visibility = Visibility.Visible;
            
            GetAvailableThemes();
            themeListBox.Loaded += ThemeListBoxLoaded;
            System.Windows.Application.Current.Exit += OnApplicationExit;
            string fs = _launcherIni.IniReadValue("WINDOW", "fullscreen");

            // A missing fullscreen entry reads as an empty string, so fullscreen is the default;
            // any other value than "1" restores the saved width and height.
            if (fs == "1" || fs == "")
            {
                WindowState = WindowState.Maximized;
                // Calling the handler directly applies the borderless maximized style that
                // OnStateChanged sets up when the window becomes maximized.
                OnStateChanged(new EventArgs());
            }
            else
            {
                // Saved sizes come back as [width, height], with 0 for a missing or unparsable
                // entry.
                int[] dimension = GetWindowDimensions();
                Width = dimension[0];
                Height = dimension[1];
            }

            //fullscreen=0/1
            ContentRendered += ((sender, args) => TheControllerSetup.SetAssignmentBoxes(true));
            // When the controller setup closes, its overlay is hidden; if the theme rather than
            // the splash is on screen, the browser panel is shown and focused again.
            TheControllerSetup.HasClosed += ((sender, args) =>
            {
                ControlsOverlay.Visibility = Visibility.Collapsed;
                if (_mainSplash.Visibility != Visibility.Visible)
                {
                    dockPanel.Visibility = Visibility.Visible;
                    _browserControl.Focus();
                }
            });
            // Visibility changes are reported to the page as an ACControlsEvent with "Visible" and
            // "true" or "false".
            TheControllerSetup.IsVisibleChanged += ((sender, args) =>
            {
                ExecuteJS(GetJSEvent("ACControlsEvent",
                    new[] {"Visible", args.NewValue.ToString().ToLower()}), "ACEvent");
            });

            // Errors go to the page with newlines removed, since GetJSEvent places each argument
            // in a double-quoted JavaScript string.
            TheControllerSetup.ControlsError += ((sender, args) => { 
                ExecuteJS(GetJSEvent("ACControlsEvent",
                    new[] { "Error", args.ErrorMessage.Replace("\n", "") }), "ACEvent");
            });
        }

        /// <summary>
        /// Steam overlay callback registered in WindowSourceInitialized. Opening the overlay sizes
        /// the browser to the full screen width, ignoring LIMITWIDTH, and tags the page
        /// steamactive. Closing it restores the normal size and removes the class after a 500 ms
        /// delay in the page.
        /// </summary>
        private void OnGameOverlayActivated(GameOverlayActivated_t param)
        {
            var active = Convert.ToBoolean(param.m_bActive);
            Trace.WriteLine("Steam Overlay: " + active + (Software ? " s" : " h"));
            if (active)
            {
                // Keeps BrowserHostSizeChanged and F11 from resizing while the overlay is open.
                _inStateChange = true;
                SetBrowserSize(Width, Height, true,true);
                ExecuteJS(@"if(typeof($) !== 'undefined') $('html,body').addClass('steamactive');", "");
                // In hardware mode, an overlay opened over the splash skips straight into the
                // theme. In software mode, the theme is swapped for the splash, with the browser
                // shrunk and the Steam animation running, and _toggleSteam records that for the
                // closing branch.
                if (!Software)
                {
                    if (_mainSplash.Visibility == Visibility.Visible)
                        EnterTheme("ACIntroEvent");
                }
                else
                {
                    if (_mainSplash.Visibility != Visibility.Visible)
                    {
                        _toggleSteam = true;
                        _mainSplash.Visibility = Visibility.Visible;
                        dockPanel.Visibility = Visibility.Hidden;
                        // A zero height skips the maximized full-screen substitution in
                        // SetBrowserSize, so the browser really becomes 0 by 0.
                        SetBrowserSize(0, 0);
                        SteamAnim(true);
                    }
                }
                Focus();
                Activate();
                Trace.WriteLine("Steam Overlay needs Present: " + SteamUtils.BOverlayNeedsPresent());
            }
            else
            {
                _inStateChange = false;
                SetBrowserSize(Width, Height, true);
                // Undoes only the swap made by the software-mode branch above.
                if (_toggleSteam)
                {
                    _mainSplash.Visibility = Visibility.Hidden;
                    dockPanel.Visibility = Visibility.Visible;
                    SetBrowserSize(Width, Height, true);
                    _toggleSteam = false;
                    SteamAnim(false);
                }
                ExecuteJS(@"if(typeof($) !== 'undefined') window.setTimeout(function () { $('html,body').removeClass('steamactive'); }, 500);", "");
            }
        }

        /// <summary>
        /// CEF browser object
        /// </summary>
        private CefBrowser Browser
        {
            get
            {
                if (_browserControl != null)
                    return _browserControl.Browser;
                return null;
            }
        }

        /// <summary>
        /// Current URL opened in CEF browser
        /// </summary>
        private string CurrentUrl
        {
            get
            {
                // Never returns null: no browser, no main frame or a null URL all give an empty
                // string, so callers can use Contains directly.
                string url = "";
                if (Browser != null)
                {
                    if (Browser.GetMainFrame() != null)
                        url = Browser.GetMainFrame().Url;                    
                }
                return url ?? "";            
            }            
        }
        
        public void PrintHtml(string html)
        {
            Trace.WriteLine("Print job requested.");
            var wb = new System.Windows.Forms.WebBrowser();

            var basepath =  "file://" + _currentTheme.Path.Replace("index.html", "").Replace("\\", "/");

            html = HttpUtility.UrlDecode(html).Replace("{basepath}", basepath);
            var docText =
                "<!doctype html><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"><base href="+basepath+"><link href='"
                + basepath + "/modules/pro/print.css' rel='stylesheet' type='text/css' /></head><body>" + html + "</body></html>";
            wb.DocumentText = docText;
            // Printing waits until the document has loaded. The page setup header and footer are
            // blanked in the registry for the print and restored in the finally block. Nothing is
            // printed when that registry key can't be opened.
            wb.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler((o, args) =>
            {
                var ia = (SHDocVw.InternetExplorer)wb.ActiveXInstance;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\PageSetup", true))
                {
                    if (key != null)
                    {
                        object footer = key.GetValue("footer");
                        object header = key.GetValue("header");
                        key.SetValue("footer", "");
                        key.SetValue("header", "");
                        object oStuff = System.Reflection.Missing.Value;
                        object oData = (short)2;
                        try
                        {
                            ia.ExecWB(SHDocVw.OLECMDID.OLECMDID_PRINT, SHDocVw.OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref oData,
                                ref oStuff);
                        }
                        finally
                        {
                            key.SetValue("footer", footer);
                            key.SetValue("header", header);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Generic function handler for scheme interceptor events
        /// </summary>
        /// <param name="sender">ACSchemeHandlerFactory object calling the event</param>
        /// <param name="e">ACSchemeHandlerEventArgs registered event for the AC custom scheme</param>
        /// <remarks>
        /// It'll redirect the function to a predefined handler.
        /// </remarks>
        public void SchemeEvent(object sender, ACSchemeHandlerEventArgs e)
        {
            // Scheme events are marshalled onto the window's dispatcher with Invoke at Send
            // priority, so the caller blocks until the handler has finished. Each function name is
            // tested separately, and one event matches at most one block.
            Dispatcher.Invoke(DispatcherPriority.Send, (Action) (() =>
            {
                // exit: stops the Steam timer, closes dev tools and saves the window state. The
                // normal version then plays the credits storyboard with the browser detached and
                // closes when it ends; other versions close at once.
                if (e.FunctionName == "exit")
                {
                    if (App.SteamTimer != null)
                    {
                        App.SteamTimer.Stop();
                    }
                    _exiting = true;
                    if (devTools)
                    {
                        Browser.GetHost().CloseDevTools();
                        devTools = false;
                    }
                    Trace.WriteLine(DateTime.Now + " > exit *");
                    // Sizes are written with a dot decimal separator whatever the culture, so
                    // "1280,5" is stored as "1280.5".
                    _launcherIni.IniWriteValue("WINDOW", "fullscreen", WindowState == WindowState.Maximized ? "1" : "0");
                    _launcherIni.IniWriteValue("WINDOW", "width", Width.ToString().Replace(",", "."));
                    _launcherIni.IniWriteValue("WINDOW", "height", Height.ToString().Replace(",", "."));
                    if (_currentVersion == LauncherVersion.Normal)
                    {

                        Trace.WriteLine(DateTime.Now + " > exit 1");
                        dockPanel.Visibility = Visibility.Hidden;
                        Trace.WriteLine(DateTime.Now + " > exit 1.1");
                        _mainSplash.Visibility = Visibility.Hidden;
                        Trace.WriteLine(DateTime.Now + " > exit 1.2");
                        LayoutRoot.Visibility = Visibility.Visible;
                        Trace.WriteLine(DateTime.Now + " > exit 1.3");
                        Blackout.Visibility = Visibility.Visible;
                        Trace.WriteLine(DateTime.Now + " > exit 1.4");
                        Credits.Visibility = Visibility.Collapsed;
                        Trace.WriteLine(DateTime.Now + " > exit 2");

                        // Detaching the browser removes the Windows Forms control from the host so
                        // the WPF credits can show in its place; focusing the window lets the
                        // input handlers below receive keys.
                        BrowserHost.Child = null;
                        this.Focus();
                        Trace.WriteLine(DateTime.Now + " > exit 2.1");
                        var credits = TryFindResource("CreditsAnimation") as Storyboard;

                        Trace.WriteLine(DateTime.Now + " > exit 2.2");
                        // When the credits end, a 5-second timer is armed before Close, and its
                        // tick kills the processes. A Close that throws kills them at once.
                        credits.Completed += delegate
                        {
                            try
                            {
                                Trace.WriteLine("Credits sequence complete");
                                _isexiting = true;
                                Trace.WriteLine("Shutdown");
                                var t = new DispatcherTimer();
                                t.Interval = TimeSpan.FromSeconds(5);
                                t.Tick += ((o, ar) =>
                                {
                                    Trace.WriteLine("Forced shutdown by timer");
                                    Startup.KillProcesses(true);
                                });
                                t.Start();
                                Close();
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine("Unable to close window");
                                Trace.WriteLine(ex.Message);
                                Startup.KillProcesses(true);
                            }
                        };
                        Trace.WriteLine(DateTime.Now + " > exit 2.3");
                        credits.Begin();
                        Trace.WriteLine(DateTime.Now + " > exit 2.4");
                        // Input during the credits works by elapsed time. Before 16.020 s it seeks
                        // to 16.025 s, skipping ahead. Between 16.020 s and 18 s it is ignored,
                        // and after 18 s it closes the window. Without a storyboard, any input
                        // closes the window.
                        MouseDown += delegate(object o, MouseButtonEventArgs args)
                        {
                            if (credits != null)
                            {
                                if (credits.GetCurrentTime() > new TimeSpan(0, 0, 0, 16, 20))
                                {
                                    if (credits.GetCurrentTime() > new TimeSpan(0, 0, 0, 18, 0))
                                    {
                                        try
                                        {
                                            Close();
                                        }
                                        catch (Exception ex)
                                        {
                                            Trace.WriteLine("Unable to close window on mouse input");
                                            Trace.WriteLine(ex.Message);
                                            Startup.KillProcesses(true);
                                        }
                                    }
                                }
                                else
                                    credits.Seek(new TimeSpan(0, 0, 0, 16, 25));
                            }
                            else
                            {
                                try
                                {
                                    Close();
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine("Unable to close window on mouse input");
                                    Trace.WriteLine(ex.Message);
                                    Startup.KillProcesses(true);
                                }
                            }

                        };
                        // Same skip-or-close rules as the mouse handler, applied to keys.
                        PreviewKeyDown += delegate(object o, System.Windows.Input.KeyEventArgs args)
                        {
                            if (credits != null)
                            {
                                if (credits.GetCurrentTime() > new TimeSpan(0, 0, 0, 16, 20))
                                {
                                    if (credits.GetCurrentTime() > new TimeSpan(0, 0, 0, 18, 0))
                                    {
                                        try
                                        {
                                            Close();
                                        }
                                        catch (Exception ex)
                                        {
                                            Trace.WriteLine("Unable to close window on mouse input");
                                            Trace.WriteLine(ex.Message);
                                            Startup.KillProcesses(true);
                                        }
                                    }
                                }
                                else
                                    credits.Seek(new TimeSpan(0, 0, 0, 16, 25));
                            }
                            else
                            {
                                try
                                {
                                    Close();
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine("Unable to close window on keyboard input");
                                    Trace.WriteLine(ex.Message);
                                    Startup.KillProcesses(true);
                                }
                            }

                        };
                        Trace.WriteLine(DateTime.Now + " > exit 2.5");
                        SteamAnim(true);
                        Trace.WriteLine(DateTime.Now + " > exit 2.6");
                        Trace.WriteLine(DateTime.Now + " > exit 3");
                    }
                    else
                    {
                        try
                        {
                            Close();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("Unable to close window for custom version");
                            Trace.WriteLine(ex.Message);
                            Startup.KillProcesses(true);
                        }
                    }
                }
                // setvolume: applies the UI volume level to the sound player.
                if (e.FunctionName == "setvolume")
                {
                    Soundplayer.Volume = getvolumeUI();
                }
                if (e.FunctionName == "playsound")
                {
                    // playsound needs a sound parameter; requests without parameters or without
                    // that entry are ignored.
                    if (e.Parameters != null)
                    {
                        if (e.Parameters["sound"] != null)
                        {
                            Playsound(e.Parameters["sound"]);
                        }
                    }
                }
                if (e.FunctionName == "controlsinit")
                {
                    TheControllerSetup.Visibility = Visibility.Visible;
                    ControlsOverlay.Visibility = Visibility.Visible;
                }
                if (e.FunctionName == "setlanguage")
                {
                    // The language code arrives in the request path with its slashes stripped, so
                    // "/en/" becomes "en".
                    l18n.Refresh(e.Path.Replace("/",""));
                }
                // forcetotheme: stops the intro storyboard and shows the theme immediately.
                if (e.FunctionName == "forcetotheme")
                {
                    Trace.WriteLine("Received forcetotheme");
                    tpintro.Stop();
                    EnterTheme("ACIntroEvent");
                }
                // uiready: the page has initialised. It shows the status text, starts the process
                // ping timer and restores the normal cursor.
                if (e.FunctionName == "uiready")
                {

                    _uiready = true;

                    Trace.WriteLine("Received UIReady");
                    UIActivity.Visibility = Visibility.Visible;
                    VersionNumber.Visibility = Visibility.Visible;
                    StartAcPing();
                    Cursor = System.Windows.Input.Cursors.Arrow;
                    // The nested ifs pair like this. For the normal version, a saved language
                    // enables the options panel and an empty one shows the language picker. For
                    // any other version, a 2-second timer enters the theme once the CEF browser
                    // exists and then stops itself.
                    if(_currentVersion == LauncherVersion.Normal)
                    if (App.Language != "")
                    {
                        JalvizoOptions.Visibility = Visibility.Visible;
                        JalvizoOptions.IsEnabled = true;
                    }
                    else
                    {
                        Languages.Visibility = Visibility.Visible;
                        TPIntroAnim.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        var t = new DispatcherTimer();
                        t.Interval = TimeSpan.FromSeconds(2);
                        t.Tick += ((ob, ar) =>
                        {
                            if (_browserControl.Browser != null)
                            {
                                EnterTheme("ACIntroEvent");
                                t.Stop();
                            }                            
                        });
                        t.Start();
                        
                    }

                }
                // loading: for the normal version, hides and disables a visible options panel and
                // shows the activity text instead.
                if (e.FunctionName == "loading")
                {
                    if (_currentVersion == LauncherVersion.Normal)
                        if (JalvizoOptions.Visibility == Visibility.Visible)
                        {
                            JalvizoOptions.IsEnabled = false;
                            JalvizoOptions.Visibility = Visibility.Collapsed;
                            UIActivity.Visibility = Visibility.Visible;
                        }
                }
                if (e.FunctionName == "uimessage")
                {
                    UIActivity.Text = e.Parameters["msg"];
                    Trace.WriteLine("* " + e.Parameters["msg"]);
                }
                if (e.FunctionName == "messagebox")
                {
                    UIActivity.Text = e.Parameters["msg"];
                    // The warning dialog appears only when show is exactly "true"; the message
                    // always goes to the status text and the log.
                    if (e.Parameters["show"] == "true")
                        System.Windows.MessageBox.Show(e.Parameters["msg"],"Assetto Corsa", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Trace.WriteLine("* " + e.Parameters["msg"]);
                }
                // remote: state "true" restarts the websocket and web servers, and any other value
                // stops them. Ports come from the http and ws parameters.
                if (e.FunctionName == "remote")
                {
                    Trace.WriteLine("UIRemote remote init called");
                    var state = e.Parameters["state"];
                    var userdocs = e.Parameters["userdocs"] == "true";
                    // TryParse writes 0 for a missing or non-numeric value, so the defaults 8085
                    // and 8090 are set again afterwards; an explicit 0 also falls back to them.
                    var http = 8085;
                    Int32.TryParse(e.Parameters["http"], out http);
                    if (http == 0) http = 8085;
                    var ws = 8090;
                    Int32.TryParse(e.Parameters["ws"], out ws);
                    if (ws == 0) ws = 8090;
                    // The served folder is the user themes folder when userdocs is "true",
                    // otherwise the current theme folder, with the given relative basepath
                    // appended.
                    string baseroot = userdocs ? AppFolder.UserThemesDir : _currentTheme.Folder;
                    string basepath = baseroot + e.Parameters["basepath"];

                    // A basepath that resolves outside the chosen root, such as one climbing out
                    // with "..", starts nothing and leaves any running servers as they are.
                    if (state == "true" && !IsWithinFolder(baseroot, basepath))
                    {
                        Trace.WriteLine("UIRemote basepath outside of theme folder: " + basepath);
                    }
                    else if (state == "true")
                    {
                        // Existing servers are stopped before new ones are created on the
                        // requested ports.
                        if (_websockets != null)
                            _websockets.Stop();                                               

                        if (_webserver != null)
                            _webserver.Stop(true);
                        
                        _websockets = new ACWebSocket(ws);
                        Trace.WriteLine("UIRemote started websocket server on port " + ws);             
                        
                        _webserver = new ACWebServer(basepath,http);
                        Trace.WriteLine("UIRemote started webserver on port " + _webserver.Port + ", basepath: " + basepath);

                    }
                    else
                    {
                        if (_websockets != null)
                            _websockets.Stop();
                        if (_webserver != null)
                            _webserver.Stop(true);
                        // A stopped web server no longer follows the theme.
                        _webserver = null;
                    }
                }
                // home: after the first load, it returns to the splash and reloads the theme only
                // if it isn't already open. Before the first load, the first call after an intro
                // video builds the intro splash state and loads the theme; later calls just load
                // the theme URL.
                if (e.FunctionName == "home")
                {

                    if (!_firstload)
                    {
                        dockPanel.Visibility = Visibility.Hidden;
                        _mainSplash.Visibility = Visibility.Visible;
                        JalvizoOptions.IsEnabled = true;
                        if (!CurrentUrl.Contains(_currentTheme.URL) && _currentTheme.URL != null)
                            LoadUrl(_currentTheme.URL);
                    }
                    else
                    {
                        if (_intro)
                        {
                            _intro = false;

                            TPIntroAnim.Visibility = Visibility.Visible;
                            kslogo.Opacity = 0;
                            Blackout.Opacity = 1;
                            UIActivity.Visibility = Visibility.Visible;
                            LayoutRoot.Visibility = Visibility.Collapsed;
                            LayoutRoot.Opacity = 0;
                            dockPanel.Visibility = Visibility.Collapsed;
                            _mainSplash.Visibility = Visibility.Visible;
                            ForceRefresh.Visibility = Visibility.Visible;
                            JalvizoOptions.IsEnabled = false;
                            Focus();                            
                            LoadUrl(_currentTheme.URL);
                        }
                        else
                        {
                            LoadUrl(_currentTheme.URL);
                        }
                    }
                }
                if (e.FunctionName == "print")
                {
                    PrintHtml(e.Parameters["html"]);
                }
                if (e.FunctionName == "cleanup")
                {
                    // cleanup reassigns the process's minimum working set to its own current
                    // value, as the ping timer and BrowserReload also do.
                    Process.GetCurrentProcess().MinWorkingSet = Process.GetCurrentProcess().MinWorkingSet;
                }
                if (e.FunctionName == "runtest")
                {
                    ExecuteJS(GetJSEvent("ACTestRun"), "ACEvent");
                }
                if (e.FunctionName == "fullrestart")
                {
                    // fullrestart uses Windows Forms Application.Restart, which shuts this
                    // instance down and starts a new one.
                    System.Windows.Forms.Application.Restart();
                }
                if (e.FunctionName == "resizewindow")
                {
                    // resizewindow fits the browser again to the current window size.
                    SetBrowserSize(Width, Height, true);
                }
                if (e.FunctionName == "start")
                {
                    Trace.WriteLine(">> " + ResizeMode.ToString());
                }
                if (e.FunctionName == "showcontrols")
                    ToggleControlsSetupVisibility();
            }));
            }

        /// <summary>
        /// Checks whether a path resolves to the given folder or one of its subfolders
        /// </summary>
        private static bool IsWithinFolder(string root, string path)
        {
            try
            {
                // Both paths are made absolute and given exactly one trailing separator before the
                // prefix test, with ".." segments resolved first. So C:\t\a\sub is inside C:\t\a,
                // while the sibling C:\t\ab is not. Empty input counts as the current directory,
                // case is ignored, and any path error gives false.
                var fullRoot = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the blurred state of the theme and resumes controller polling
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            // The blurred class is removed only while the simulator isn't running, so it stays on
            // while the game runs.
            if (_browserControl != null && Browser != null && !_acActive)
                ExecuteJS(@"if(typeof($) !== 'undefined') $('html,body').removeClass('blurred');", "");
            // Controller polling resumes only while the setup panel is visible, matching the
            // StopPolling in OnDeactivated.
            if (TheControllerSetup.Visibility == Visibility.Visible)
                TheControllerSetup.StartPolling();
            base.OnActivated(e);
        }

        /// <summary>
        /// Handles the window closing request
        /// </summary>
        /// <remarks>
        /// While the theme is running the request is passed to the theme, otherwise the browser is disposed and the window settings are saved.
        /// </remarks>
        protected override void OnClosing(CancelEventArgs e)
        {
            // While a theme is running, the close is cancelled and handed to the theme as
            // UIExitRequest; the theme can then call the exit scheme function, which sets _exiting
            // and closes again. Otherwise the browser, showroom, controller setup and ping timer
            // are released, the window settings are saved and memory use is logged.
            Trace.WriteLine("Close requested");
            if (devTools)
            {
                Browser.GetHost().CloseDevTools();
                devTools = false;
            }
            if (!_browserControl.Browser.GetMainFrame().Url.Contains("file://"))
                _exiting = true;
            if (!_exiting)
            {
                e.Cancel = true;
                if (_uiready)
                    EnterTheme("ACIntroEvent");
                ExecuteJS(GetJSEvent("UIExitRequest"), "ui");
                // _exiting is read again after the page event; unless it has been set by then, the
                // close stays cancelled.
                if (!_exiting)
                    return;
            }
            else
            {
                ExecuteJS(GetJSEvent("UIClosing"), "ui");
            }

            try
            {
                // The main frame is disposed before the browser, and the field is nulled so later
                // code sees no browser.
                if (_browserControl.Browser != null)
                {
                    _browserControl.Browser.GetMainFrame().Dispose();
                    _browserControl.Browser.Dispose();
                    _browserControl = null;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Could not dispose browser control");
                Trace.WriteLine(ex.Message);
            }
            CloseShowRoom();
            try
            {
                TheControllerSetup.Dispose();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Cannot dispose controller config");
                Trace.WriteLine(ex.Message);
            }
            try
            {
                // _acping only exists once uiready has started it; a failure here is logged and
                // closing continues.
                _acping.Stop();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Cannot stop process ping timer");
                Trace.WriteLine(ex.Message);
            }
            // When the application has more than one window, only the second entry of its window
            // list is closed here.
            if (System.Windows.Application.Current.Windows.Count > 1)
            {
                try
                {
                    System.Windows.Application.Current.Windows[1].Close();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Cannot close active windows");
                    Trace.WriteLine(ex.Message);
                }
            }
            _launcherIni.IniWriteValue("WINDOW", "fullscreen", WindowState == WindowState.Maximized ? "1" : "0");
            _launcherIni.IniWriteValue("WINDOW", "width", Width.ToString().Replace(",", "."));
            _launcherIni.IniWriteValue("WINDOW", "height", Height.ToString().Replace(",", "."));
            _isexiting = true;
            Trace.WriteLine("Closing window");
            var processName = Process.GetCurrentProcess().ProcessName;
            // Logs the private working set and virtual bytes, in KB, for the current process name.
            var counter = new PerformanceCounter("Process", "Working Set - Private", processName);
            Trace.WriteLine(counter.RawValue / 1024 + " Kb");
            counter = new PerformanceCounter("Process", "Virtual Bytes", processName);
            Trace.WriteLine(counter.RawValue / 1024 + " Kb");
            // If the cancelling branch fell through because _exiting was set meanwhile, this
            // clears its Cancel so the close proceeds.
            e.Cancel = false;
            base.OnClosing(e);
        }

        /// <summary>
        /// Marks the theme as blurred and pauses controller polling
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            try
            {
                // Adds the blurred class and pauses controller polling while the setup panel is
                // visible; failures are only logged.
                ExecuteJS(@"if(typeof($) !== 'undefined') $('html,body').addClass('blurred');", "");
                if (TheControllerSetup.Visibility == Visibility.Visible)
                    TheControllerSetup.StopPolling();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Cannot deactivate window");
                Trace.WriteLine(ex.Message);
            }
        }
        
        /// <summary>
        /// Shows or hides the controlls setup UI 
        /// </summary>
        private void ToggleControlsSetupVisibility()
        {
            // With the theme on screen, the browser panel and the controls overlay swap, so
            // exactly one of them is visible; on the splash, only the overlay toggles. The setup
            // control then follows the overlay.
            if (_mainSplash.Visibility != Visibility.Visible)
            {
                dockPanel.Visibility = ControlsOverlay.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                ControlsOverlay.Visibility = ControlsOverlay.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }
            else
                ToggleVisibility(ControlsOverlay);
            TheControllerSetup.Visibility = ControlsOverlay.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Hidden;     
        }
        
        /// <summary>
        /// Retrieve the event javascript code to be binded in a BrowserControl
        /// </summary>
        /// <param name="eventname">Name of the event to trigger</param>
        /// <returns>Return the javascript code to be executed in the CEF control</returns>
        /// <example>
        /// textBox.Text = GetJSEvent("MainMenu");
        /// </example>
        private string GetJSEvent(string eventname, string[] arguments = null)
        {
            // Builds a jQuery trigger on document that runs only when $ exists. Arguments are
            // joined with commas, and those commas are then turned into quote boundaries. So
            // ["Visible","true"] gives $(document).trigger("ACControlsEvent", ["Visible","true"]),
            // and a comma inside one argument yields two strings. No arguments give an empty
            // array.
            if (arguments == null)
                arguments = new string[0];
            var joined = String.Join(",", arguments);
            if (arguments.Length > 0)
                joined = "\"" + joined.Replace(",", "\",\"") + "\"";

            return "if(typeof $ != 'undefined') $(document).trigger(\"" + eventname + "\", [" + joined + "]);";
        }

        /// <summary>
        /// Sets a DispatcherTimer that looks for the game and showroom processes, and triggers the appropiate action
        /// </summary>
        /// <remarks>
        /// Will output the running status to the console.
        /// </remarks>
        private void StartAcPing()
        {
            // One poll every 2 seconds; uiready starts it and OnClosing stops it.
            _acping = new DispatcherTimer {Interval = TimeSpan.FromSeconds(2)};

            // The watched executable is the SIM entry when it is set and present in the app
            // folder. Otherwise it is acs.exe, or acs_x86.exe on a 32-bit OS or when X86 is 1. If
            // that file isn't found, acs.exe in the app folder is used, and the app folder prefix
            // is then stripped to leave only the file name.
            var exe = _launcherIni.IniReadValue("PROCESS", "SIM");
            exe = exe != "" && File.Exists(AppFolder.AppPath + "\\" + exe) ?
                exe : AppFolder.AppPath + "\\acs" + (Environment.Is64BitOperatingSystem && _launcherIni.IniReadValue("WINDOW", "X86") != "1" ? "" : "_x86") + ".exe";
            if (!File.Exists(exe))
                exe = AppFolder.AppPath + "\\acs.exe";
            exe = exe.Replace(AppFolder.AppPath + "\\", "");
            Trace.WriteLine("Monitoring for: " + exe);
            _acping.Tick += delegate
            {
                var processes = Process.GetProcesses();
                // && binds tighter than ||. A process matches if it has the simulator's name and
                // the expected window title, or is named acshowroom whatever its title. Process
                // names carry no .exe suffix, so acs.exe is compared as acs.
                var running = processes.Where(d => d.ProcessName.ToLower() == exe.Replace(".exe", "") && d.MainWindowTitle == "Assetto Corsa" || d.ProcessName.ToLower() == "acshowroom").ToArray();
                bool simRunning = running.Any(d => d.ProcessName.ToLower() == exe.Replace(".exe", ""));
                bool showroomRunning = running.Any(d => d.ProcessName.ToLower() == "acshowroom");
                // Events fire only on a change from the previous tick, so the page sees one
                // ACRunningEvent or ACStoppedEvent per transition.
                if (_acActive != simRunning)
                {
                    ExecuteJS(simRunning ? GetJSEvent("ACRunningEvent") : GetJSEvent("ACStoppedEvent"), "ACEvent");
                    Trace.WriteLine(DateTime.Now + (simRunning ? " >> acs.exe active" : " >> acs.exe stopped"));
                    Trace.WriteLine(SystemParameters.PrimaryScreenWidth + " / VSW: " + SystemParameters.VirtualScreenWidth + " / W: " + Width);
                    // After the simulator stops, resize handling is suspended and a 5-second timer
                    // runs. Each tick lifts the suspension. If the window is maximized on a
                    // single-monitor setup but narrower than half the screen (under 960 on a 1920
                    // screen), it goes Normal with resizes ignored, then Maximized, so the
                    // borderless style is applied again. The timer focuses the window and stops on
                    // the first tick where the simulator isn't running.
                    if (!simRunning)
                    {
                        _returnFromGame = true;
                        var rtimer = new DispatcherTimer();
                        rtimer.Interval = TimeSpan.FromSeconds(5);
                        rtimer.Tick += delegate(object o, EventArgs eventArgs)
                        {
                            _returnFromGame = false;
                            Trace.WriteLine("Return from session timer end.");
                            if (!_acActive && WindowState == WindowState.Maximized &&
                                SystemParameters.PrimaryScreenWidth == SystemParameters.VirtualScreenWidth &&
                                Width < SystemParameters.VirtualScreenWidth / 2)
                            {
                                Trace.WriteLine("Returned with width: " + Width);
                                _returnFromGame = true;
                                WindowState = WindowState.Normal;
                                _returnFromGame = false;
                                WindowState = WindowState.Maximized;
                                Trace.WriteLine("Restoring maximized window size");

                            }
                            if (!_acActive)
                            {
                                Focus();
                                rtimer.Stop();
                            }
                        };
                        // The Steam timer runs only while the simulator doesn't: it restarts here
                        // and stops when the game starts.
                        if (App.SteamInit && App.SteamTimer != null)
                            App.SteamTimer.Start();
                        rtimer.Start();
                    }
                    else
                    {
                        Process.GetCurrentProcess().MinWorkingSet = Process.GetCurrentProcess().MinWorkingSet;
                        // Unless the app runs as a single process, "ACactive" is written to the
                        // renderer and GPU helper pipes, waiting up to 1 second for each
                        // connection. A failure on the first pipe skips the second and is only
                        // logged.
                        if (!App.SingleProcess)
                        {
                            try
                            {
                                var pipe = new NamedPipeClientStream("ACLauncher.renderer");
                                var writer = new BinaryWriter(pipe);
                                pipe.Connect(1000);
                                writer.Write("ACactive");
                                writer.Flush();
                                writer.Close();
                                pipe.Close();

                                pipe = new NamedPipeClientStream("ACLauncher.gpu-process");
                                writer = new BinaryWriter(pipe);
                                pipe.Connect(1000);
                                writer.Write("ACactive");
                                writer.Flush();
                                writer.Close();
                                pipe.Close();
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine("Could not connect named pipe.");
                            }
                        }
                        if (App.SteamInit && App.SteamTimer != null)
                        {
                            App.SteamTimer.Stop();
                        }
                    }
                }
                // Showroom start and exit are reported the same way, only on a change.
                if (_acShowroom != showroomRunning)
                {
                    ExecuteJS(showroomRunning ? GetJSEvent("ACShowroomStart") : GetJSEvent("ACShowroomExit"), "ACEvent");
                    Trace.WriteLine(showroomRunning ? " >> acShowroom.exe active" : " >> acShowroom.exe stopped");
                }
                _acShowroom = showroomRunning;
                _acActive = simRunning;
                _acticks++;
                // Every sixth tick repeats the soft-stopped events for whatever isn't running,
                // independent of transitions.
                if (_acticks == 6)
                {
                    if (!simRunning)
                    {
                        ExecuteJS(GetJSEvent("ACSoftStoppedEvent"), "ACEvent");
                        
                    }
                    if (!showroomRunning)
                        ExecuteJS(GetJSEvent("ACShowroomSoftStopped"), "ACEvent");
                    _acticks = 0;
                }
                    
            };
            _acping.Start();
        }

        /// <summary>
        /// Blocks the calling thread, checking every 3 seconds, until neither the simulator nor the
        /// showroom is found; the first check comes only after the first 3-second sleep. It reads
        /// the executable choice from launcher.ini again on each pass, without the acs.exe
        /// existence fallback used by StartAcPing.
        /// </summary>
        public static void BackgroundPing()
        {
            bool waitping = true;
            bool waitshowroom = true;
            Trace.WriteLine(DateTime.Now + " >> Background ping started");
            while (waitping || waitshowroom)
            {
                Thread.Sleep(3000);
                var processes = Process.GetProcesses();
                var exe = _launcherIni.IniReadValue("PROCESS", "SIM");
                exe = exe != "" && File.Exists(AppFolder.AppPath + "\\" + exe) ? exe : AppFolder.AppPath + "\\acs" + (Environment.Is64BitOperatingSystem && _launcherIni.IniReadValue("WINDOW", "X86") != "1" ? "" : "_x86") + ".exe";
                exe = exe.Replace(AppFolder.AppPath + "\\", "");
                var p = processes.Where(d => d.ProcessName.ToLower() == exe.Replace(".exe", "") && d.MainWindowTitle == "Assetto Corsa" || d.ProcessName.ToLower() == "acshowroom").ToArray();
                waitping = p.Any(d => d.ProcessName == exe.Replace(".exe", ""));
                waitshowroom = p.Any(d => d.ProcessName == "acShowroom");
            }
            Trace.WriteLine(DateTime.Now + " >> Background ping ended");
        }

        /// <summary>
        /// Handles WPF input events
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl+Alt+F4 is only logged. Alt+F4 arrives as Key.System with the real key in
            // SystemKey; it is counted and marked handled here.
            if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Control) && e.Key == Key.F4)
            {
                Trace.WriteLine(DateTime.Now + " >> Emergency exit");
            }

            if (Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.F4)
            {
                _forcedExitRequests++;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles WPF key events
        /// </summary>
        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            ModifierKeys k = Keyboard.Modifiers;
            // F11 is honoured here only while the splash or the dev controls panel is shown, and
            // only when no game, post-game period or style switch is in progress. With the theme
            // focused, BrowserKeyDown handles F11 under the opposite panel condition.
            if (e.Key == Key.F11 && !_returnFromGame && !_acActive && !_inStateChange && (_mainSplash.Visibility == Visibility.Visible || controlsPanel.Visibility == Visibility.Visible))
            {
                WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
                Trace.WriteLine("Toggle via main window");
            }
            // Ctrl+F4 goes back to the splash without closing anything.
            if (k == ModifierKeys.Control && e.Key == Key.F4)
            {
                _mainSplash.Visibility = Visibility.Visible;
                dockPanel.Visibility = Visibility.Hidden;
            }

            // The theme selector opens only when there is more than one theme to choose from.
            if (k == ModifierKeys.Control && e.Key == Key.T && _themes.Count > 1)
            {
                ShowThemeSelector();
            }
            // Developer shortcuts, for the normal version started with /dev: Ctrl+S toggles the
            // controls panel and F5 reloads the language dictionary.
            if (_currentVersion == LauncherVersion.Normal && devMode)
            {
                if (k == ModifierKeys.Control && e.Key == Key.S)
                    ToggleVisibility(controlsPanel);
                if (e.Key == Key.F5)
                {
                    l18n.Refresh();
                }
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Shows the theme selector overlay
        /// </summary>
        public void ShowThemeSelector()
        {
            // With the theme visible, the hosted browser panel is collapsed while the overlay is
            // open, and a capture of the window goes into FakeBgr behind the overlay. Toggling it
            // closed here shows the browser again. On the splash, only the overlay toggles.
            if (_mainSplash.Visibility != Visibility.Visible)
            {
                FakeBgr.Source = GetScreenInt();
                dockPanel.Visibility = ToggleVisibility(Overlay) ? Visibility.Collapsed : Visibility.Visible;
                OverlayBgr.Visibility = Overlay.Visibility;
            }
            else
                ToggleVisibility(Overlay);
        }

        /// <summary>
        /// Handles Window resizing call
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // While returning from the game, the resize is only logged and the base handler is
            // skipped.
            if (_returnFromGame)
            {
                Trace.WriteLine("ORS - Returned from session: ignoring resize request. W: " + Width);
            }
            else
            {
                // The browser panel is hidden for 1 second after a resize starts. The timer is
                // created only while the panel is visible, so a burst of resize events arms just
                // one timer.
                if (dockPanel.Visibility == Visibility.Visible)
                {
                    dockPanel.Visibility = Visibility.Collapsed;
                    _sizetimer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(1)};
                    _sizetimer.Tick += delegate
                    {
                        dockPanel.Visibility = Visibility.Visible;
                        if (_sizetimer != null)
                            _sizetimer.Stop();
                        _sizetimer = null;
                    };
                    _sizetimer.Start();
                }
                base.OnRenderSizeChanged(sizeInfo);
            }
        }

        /// <summary>
        /// Handles window state changed call
        /// </summary>        
        protected sealed override void OnStateChanged(EventArgs e)
        {
            if (_returnFromGame)
            {
                Trace.WriteLine("OSC - Returned from session: ignoring resize request. W: " + Width);
            }
            else
            {
                // When going maximized, the window is put back to Normal, made borderless and
                // maximized again, so it ends up maximized without a border. Those nested
                // WindowState changes call this method again, and _inStateChange makes those calls
                // skip both branches.
                if (WindowState == WindowState.Maximized && !_inStateChange)
                {
                    _inStateChange = true;
                    WindowState = WindowState.Normal;
                    WindowStyle = WindowStyle.None;
                    WindowState = WindowState.Maximized;
                    ResizeMode = ResizeMode.NoResize;
                    Trace.WriteLine("Set to fullscreen");
                    _inStateChange = false;
                }
                // Restoring to Normal brings back the resizable bordered frame.
                if (WindowState == WindowState.Normal && !_inStateChange)
                {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    ResizeMode = ResizeMode.CanResize;
                    Trace.WriteLine("Set to windowed");
                }
                base.OnStateChanged(e);
            }
        }

        /// <summary>
        /// Handles key events from the CEF Control
        /// </summary>
        /// <remarks>
        /// Will reroute the key events and dispatch methods from the main window when CEF control has HWND focus
        /// </remarks>
        private void BrowserKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Key events from the CEF control arrive as Windows Forms events and are translated
            // into WPF key events, so OnKeyDown's shortcuts also work while the browser has focus.
            var km = Keyboard.Modifiers;
            // While exiting, the key goes to OnKeyDown synchronously at Send priority; if that
            // throws, the processes are killed.
            if (_exiting)
            {
                Dispatcher.Invoke(DispatcherPriority.Send, (Action) (() =>
                {

                    try
                    {
                        var key = KeyInterop.KeyFromVirtualKey((int) e.KeyCode);
                        var args = new System.Windows.Input.KeyEventArgs(Keyboard.PrimaryDevice,
                            PresentationSource.FromVisual(this), 0, key);
                        OnKeyDown(args);
                    }
                    catch (Exception)
                    {
                        Trace.WriteLine("Delayed error closing window");
                        Startup.KillProcesses(true);
                    }
                }));
            }
            // F11 from the browser toggles the window only when neither the splash nor the
            // controls panel is visible, the complement of the OnKeyDown rule.
            if (e.KeyCode == System.Windows.Forms.Keys.F11 && !_returnFromGame && !_acActive && (_mainSplash.Visibility != Visibility.Visible && controlsPanel.Visibility != Visibility.Visible))
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, (Action) (() =>
                {
                    WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
                    Trace.WriteLine("Toggle via browser control");
                }));
                e.Handled = true;
            }
            // Ctrl+D in dev mode opens the CEF dev tools as a popup; devTools is remembered so
            // exit and OnClosing close them.
            if (km == ModifierKeys.Control && e.KeyCode == System.Windows.Forms.Keys.D && devMode)
            {
                try
                {
                    var winfo = CefWindowInfo.Create();
                    winfo.SetAsPopup(IntPtr.Zero, "DevTools");
                    Browser.GetHost().ShowDevTools(winfo, new DevToolsWebClient(), new CefBrowserSettings(),
                        new CefPoint());
                    devTools = true;
                }
                catch (Exception)
                {
                    if (devMode)
                        Trace.WriteLine("Could not open dev tools");
                }
            }

            // Reads as (Ctrl+R or F5) and dev mode.
            if ((km == ModifierKeys.Control && e.KeyCode == System.Windows.Forms.Keys.R || e.KeyCode == System.Windows.Forms.Keys.F5) && devMode)
                BrowserReload();
            // The final Handled value is set here: true only for Alt+F4.
            e.Handled = km == ModifierKeys.Alt && e.KeyCode == System.Windows.Forms.Keys.F4;
            
            // Every key except Alt+F4 is then also forwarded to OnKeyDown, after a refresh of the
            // browser control.
            Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => {
                if (_browserControl != null)
                {
                    _browserControl.Refresh();
                    var key = KeyInterop.KeyFromVirtualKey((int)e.KeyCode);
                    var args = new System.Windows.Input.KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, key);
                    if (Keyboard.Modifiers == ModifierKeys.Alt && e.KeyCode == System.Windows.Forms.Keys.F4)
                    {
                        e.Handled = true;
                        return;                        
                    }
                    OnKeyDown(args);
                }
            }));
        }

        /// <summary>
        /// Handles CEF control address changed call
        /// </summary>
        private void BrowserControlAddressChanged(object sender, EventArgs e)
        {
            // Mirrors each main-frame navigation into the address box.
            if (Browser != null) {
                SetAddress(Browser.GetMainFrame().Url);
            }
        }

        /// <summary>
        /// Handles CEF control loading changed call
        /// </summary>
        /// <remarks>
        /// Will call the pending display handler once the CEF control has finished loading
        /// </remarks>
        private void BrowserControlLoadingStateChanged(object sender, EventArgs e)
        {
            // Waits until the browser exists and has stopped loading; the pending handler, set to
            // MainLoaded by BtnMainAcMouseDown, runs once and is cleared.
            if (Browser == null || Browser.IsLoading || _displayhandler == null )             
                return;

            _displayhandler();
            _displayhandler = null;
        }

        /// <summary>
        /// Sets the internal CEF browser control dimensions
        /// </summary>
        /// <example>
        /// SetBrowserSize(ContainerGrid.ActualWidth, ContainerGrid.ActualHeight);
        /// </example>
        private void SetBrowserSize(double targetWidth, double targetHeight, bool setcontainer = true, bool limitoverride = false)
        {
            // Sizes the CEF control in device pixels. Logical WPF sizes are scaled by the window's
            // DPI factors, so 1000 × 600 at 150 % gives 1500 × 900. A maximized window uses the
            // whole screen instead, unless the target height is 0, so SetBrowserSize(0, 0) still
            // shrinks it to nothing.
            if (Browser != null)
            {
                foreach (var display in System.Windows.Forms.Screen.AllScreens)
                {
                    Trace.WriteLine(display.DeviceName + " " + display.Bounds.X + " / " +
                                    display.WorkingArea.Width);
                }

                // LIMITWIDTH 0 means no limit; any smaller non-zero value is raised to 1280, so
                // 1000 becomes 1280. The result is published as App.LimitWidth, which
                // JSIncludeDefaultLibs reads for the widthlimited class.
                var limitwidth = _launcherIni.IniReadInt32("WINDOW", "LIMITWIDTH");

                if (limitwidth != 0 && limitwidth < 1280)
                    limitwidth = 1280;
                App.LimitWidth = limitwidth;

                var browserHost = Browser.GetHost();
                var hwnd = browserHost.GetWindowHandle();
                var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
                
                // Without a presentation source both factors stay 0, which brings the computed
                // sizes to 0.
                double m11 = 0, m22 = 0;
                var source = PresentationSource.FromVisual(this);
                if (source != null && source.CompositionTarget != null)
                {
                    m11 = source.CompositionTarget.TransformToDevice.M11;
                    m22 = source.CompositionTarget.TransformToDevice.M22;
                }
                var browserWidth = m11*targetWidth;
                var browserHeight = m22*targetHeight;
                if (WindowState == WindowState.Maximized)
                {
                    if (targetHeight != 0)
                    {
                        browserWidth = screen.Bounds.Width;
                        browserHeight = screen.Bounds.Height;
                    }
                }

                // The width cap is the limit, or the screen width when there is no limit or when
                // limitoverride is set, as the Steam overlay does. Example: on a 1920 screen with
                // LIMITWIDTH 1600 and factor 1, a maximized browser becomes 1600 wide. A windowed
                // browser is capped only when a limit exists.
                var widthLimit = App.LimitWidth == 0 ? screen.Bounds.Width : App.LimitWidth;

                if (limitoverride)
                {
                    Trace.WriteLine("Width override: " + limitoverride);
                    widthLimit = screen.Bounds.Width;
                }

                Trace.WriteLine("Width limited: " + widthLimit);

                Trace.WriteLine("Current screen: " + screen.Bounds.Width + " x " + screen.Bounds.Height);
                var maxWidth = m11*widthLimit;
                var maxHeight = m22*screen.Bounds.Height;
                if (WindowState == WindowState.Maximized)
                {
                    if (browserWidth > maxWidth)
                        browserWidth = maxWidth;
                    if (browserHeight > maxHeight)
                        browserHeight = maxHeight;
                }
                if (App.LimitWidth > 0 && browserWidth > maxWidth) //used width is limited the browser view is too wide.
                {
                    browserWidth = maxWidth;
                }
                _browserControl.Width = (int) Math.Round(browserWidth);
                _browserControl.Height = (int) Math.Round(browserHeight);

                // setcontainer also resizes the native browser window to the same size without
                // moving it, redrawing it or changing its z-order.
                if (setcontainer)
                {
                    var rect = new RECT();
                    NativeMethods.GetWindowRect(new HandleRef(Browser.GetHost(), hwnd), out rect);
                    Trace.WriteLine("GetWindowRect: " + (rect.Right - rect.Left) + " x " + (rect.Bottom - rect.Top) + " -- " + rect.Top +
                                    "," + rect.Right + "," + rect.Bottom + "," + rect.Left);

                    NativeMethods.SetWindowPos(hwnd, BrowserHost.Handle, 0, 0, (int) Math.Round(browserWidth), (int) Math.Round(browserHeight),
                        SetWindowPosFlags.NoMove | SetWindowPosFlags.NoRedraw | SetWindowPosFlags.NoZOrder);

                    Trace.WriteLine("Window " + Width + "/" + m11*Width + " x " + Height + "/" + m22*Height + " (" + m11.ToString() + "/" + m22.ToString()+")");
                    Trace.WriteLine("Resize " + targetWidth + "/" + (int) Math.Round(browserWidth) + " x " + targetHeight + "/" + (int) Math.Round(browserHeight) + " (" + m11.ToString() + "/" + m22.ToString() + ")");
                    
                }
            }
        }

        /// <summary>
        /// Handles size changed vents in the Windows Forms BrowserHost
        /// </summary>
        private void BrowserHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizes follow TopGrid only when the theme panel is visible and no state change or
            // overlay is in progress; the event is marked handled in every case.
            if (_returnFromGame)
            {
                e.Handled = true;
                Trace.WriteLine("BHS - Returned from session: ignoring resize request. W: " + Width);
            }
            else
            {
                if (!_inStateChange)
                {
                    if (dockPanel.Visibility == Visibility.Visible)
                    {
                        SetBrowserSize(TopGrid.ActualWidth, TopGrid.ActualHeight, true);
                        Trace.WriteLine("BHS");
                    }
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reloads the CEF browser source
        /// </summary>

        private void BrowserReload()
        {
            // reloadRequested makes BrowserLoadEnded fire ACIntroEvent once the reload finishes;
            // the reload bypasses the cache.
            reloadRequested = true;
            Process.GetCurrentProcess().MinWorkingSet = Process.GetCurrentProcess().MinWorkingSet;
            Browser.ReloadIgnoreCache();
        }

        /// <summary>
        /// Reloads the CEF browser source wrapper
        /// </summary>
        /// <remarks>
        /// This function is connected to the UI debug button
        /// </remarks>
        private void BrowserReload(object sender, RoutedEventArgs e)
        {
            BrowserReload();
        }

        /// <summary>
        /// MainLoaded is queued as the display handler. If the theme page isn't open, it is loaded
        /// and MainLoaded shows it when loading ends. Otherwise the button's Tag picks the page
        /// event: Career, SpecialEvents, or the intro for any other value. The queued handler then
        /// stays pending until the next load finishes.
        /// </summary>
        private void BtnMainAcMouseDown(object sender, MouseButtonEventArgs e)
        {
            var tag = ((FrameworkElement) sender).Tag.ToString();

            _displayhandler = MainLoaded;
            if (!CurrentUrl.Contains(_currentTheme.ID + "/index.html"))
                LoadUrl(_currentTheme.URL);
            else
                switch (tag)
                {
                    default:
                        {
                            EnterTheme("ACIntroEvent");
                            break; 
                        }

                    case "Career":
                        {
                            EnterTheme("ACGotoCareerEvent");
                            break;
                        }
                    case "SpecialEvents":
                        {
                            EnterTheme("ACGotoSpecialEvent");
                            break;
                        }
                    
                }          
        }

        /// <summary>
        /// Handles Steam pseudofullscreen animations
        /// </summary>
        private void SteamAnim(bool active)
        {
            // When active, ForceRefresh fills the window and the TopGridSteam storyboard runs.
            // When inactive, the storyboard stops and ForceRefresh collapses to 0 × 0 at the
            // top-left; clearing Width and Height on activation undoes that size.
            if (active)
            {
                ForceRefresh.ClearValue(WidthProperty);
                ForceRefresh.ClearValue(HeightProperty);
                ForceRefresh.Visibility = Visibility.Visible;
                ForceRefresh.VerticalAlignment = VerticalAlignment.Stretch;
                ForceRefresh.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                steamanim.Begin();
            }
            else
            {
                steamanim.Stop();
                ForceRefresh.Visibility = Visibility.Collapsed;
                ForceRefresh.VerticalAlignment = VerticalAlignment.Top;
                ForceRefresh.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

                ForceRefresh.Width = 0;
                ForceRefresh.Height = 0;
            }
        }

        /// <summary>
        /// Handles visibility toggling of elements when moving away from an arbitrary welcome/intro screen
        /// </summary>
        private void EnterTheme(string jsEvent)
        {
            // Ends the Steam animation and the intro, shows the theme panel, fires the given event
            // followed by ACVisible, and gives focus to the hosted browser. The events are
            // silently skipped if the browser has no main frame yet.
            SteamAnim(false);
            TPIntroAnim.Visibility = Visibility.Collapsed;
            LayoutRoot.Visibility = Visibility.Visible;
            LayoutRoot.Opacity = 1;
            _mainSplash.Visibility = Visibility.Collapsed;
            dockPanel.Visibility = Visibility.Visible;
            ExecuteJS(GetJSEvent(jsEvent), "ACEvent");
            ExecuteJS(GetJSEvent("ACVisible"), "ACEvent");
            BrowserHost.Background = System.Windows.Media.Brushes.Transparent;
            InvalidateVisual();
            _browserControl.Refresh();
            _browserControl.Focus();
            BrowserHost.Focus();
            Trace.WriteLine("Viewing theme");
            Trace.WriteLine("_bC: " + _browserControl.Size.Width + "x" + _browserControl.Size.Height + " " + _browserControl.DisplayRectangle.Width + "x" + _browserControl.DisplayRectangle.Height + " - " + _browserControl.Visible);
            
        }
        
        /// <summary>
        /// Closes the ACShowroom.exe process
        /// </summary>
        private void CloseShowRoom()
        {
            // Kills the showroom process if it is still running and clears the reference, so a
            // second call does nothing.
            if (ACShowroom.ShowroomProcess == null) return;
            if (!ACShowroom.ShowroomProcess.HasExited)
                ACShowroom.ShowroomProcess.Kill();
            ACShowroom.ShowroomProcess = null;
        }

        /// <summary>
        /// Searches the local directories for themes as Html sources
        /// </summary>
        /// <remarks>
        /// Themes are valid only if they contains an index.html file.
        /// </remarks>
        private void GetAvailableThemes()
        {
            // The default theme is listed first when default\index.html exists; its loaddefault
            // and debug flags are true only when its theme.ini says "true".
            var dirs = Directory.GetDirectories(AppFolder.DefaultThemesDir);
            if (File.Exists(AppFolder.DefaultThemesDir + "default\\index.html"))
            {
                var themeIni = AppFolder.DefaultThemesDir + "default\\theme.ini";
                bool loadDefault = false, debug = false;
                if (File.Exists(themeIni))
                {
                    loadDefault = new IniFile(themeIni).IniAssertValue("theme", "loaddefault", "true");
                    debug = new IniFile(themeIni).IniAssertValue("theme", "debug", "true");
                }
                _themes.Add(new Theme
                {
                    ID = "default",
                    Name = "Assetto Corsa",
                    Path = AppFolder.DefaultThemesDir + "default\\index.html",
                    Description = "Default AC Theme",
                    LoadDefaultLibs = loadDefault,
                    Debug = debug,
                    Scripts = new IniFile(themeIni).IniReadValue("THEME", "scripts").Split(',')
                });
            }

            Trace.WriteLine("Themes found:");
            // Each themes subfolder is logged, given a generated theme.ini if it has index.html
            // but no ini, and listed when it isn't the default folder and has both files.
            foreach (var d in dirs)
            {
                var themeIni = d + "\\theme.ini";

                var folderName = d.Replace(AppFolder.DefaultThemesDir, "");
                var ini = new IniFile(themeIni);
                if (File.Exists(themeIni))
                    Trace.WriteLine("\t" + ini.IniReadValue("theme", "name") + " v." +
                                    ini.IniReadValue("theme", "version")
                                    + " " + (ini.IniReadValue("theme", "loaddefault") == "true" ? " *" : ""));
                if (!File.Exists(ini.Path) && File.Exists(d + "\\index.html"))
                {
                    // The generated name is the folder name with a capital first letter, so
                    // "rally" becomes "Rally", and the other fields are left empty. The existence
                    // test below runs after this write.
                    ini.IniWriteValue("theme", "name", char.ToUpper(folderName[0]) + folderName.Substring(1));
                    ini.IniWriteValue("theme", "description", "");
                    ini.IniWriteValue("theme", "tags", "");
                    ini.IniWriteValue("theme", "version", "");
                    ini.IniWriteValue("theme", "author", "");
                    ini.IniWriteValue("theme", "UpdateUrl", "");
                }
                if (d != AppFolder.DefaultThemesDir + "default" && File.Exists(ini.Path) &&
                    File.Exists(d + "\\index.html"))
                {
                    // The ID is the folder name relative to the themes directory, which is the
                    // value the Theme entry in launcher.ini is matched against.
                    _themes.Add(new Theme
                    {
                        ID = d.Replace(AppFolder.DefaultThemesDir, ""),
                        Name = ini.IniReadValue("theme", "name"),
                        Path = d + "\\index.html",
                        Description = ini.IniReadValue("theme", "description"),
                        Preload = ini.IniReadValue("theme", "preload"),
                        LoadDefaultLibs = ini.IniAssertValue("theme", "loaddefault", "true"),
                        Scripts = ini.IniReadValue("THEME", "scripts").Split(','),
                        Version = ini.IniReadValue("THEME", "version")
                    });
                }
            }
            if (_themes.Count == 0)
                Trace.WriteLine("No themes available!");
        }

        /// <summary>
        /// Captures the window content as a bitmap
        /// </summary>
        private BitmapSource GetScreenInt()
        {
            // Captures the main window through PrintWindow into a bitmap the size of the browser
            // control, then converts it into a frozen WPF BitmapSource. The GDI bitmap handle is
            // deleted only after the BitmapSource has been created from it, and the Graphics and
            // Bitmap are then disposed.
            var winformsDrawBitmap = new Bitmap(_browserControl.Width,_browserControl.Height);
            var winformsDrawGraphics = System.Drawing.Graphics.FromImage(winformsDrawBitmap);
            PrintWindow(new WindowInteropHelper(this).Handle, winformsDrawGraphics.GetHdc(),1);
            winformsDrawGraphics.ReleaseHdc();
            winformsDrawGraphics.Flush();
            var hBitmap = winformsDrawBitmap.GetHbitmap();
            var wpfDrawBitmap = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            wpfDrawBitmap.Freeze();
            DeleteObject(hBitmap);
            winformsDrawGraphics.Dispose();
            winformsDrawBitmap.Dispose();

            return wpfDrawBitmap;
        }

        /// <summary>
        /// Gets the current window dimensions from the launcher.ini file
        /// </summary>
        private int[] GetWindowDimensions()
        {
            // Returns [width, height]; a missing or non-integer entry leaves 0 in that slot.
            int[] dimension = new int[2];
            var width = _launcherIni.IniReadValue("WINDOW", "width");
            var height = _launcherIni.IniReadValue("WINDOW", "height");
            Int32.TryParse(width, out dimension[0]);
            Int32.TryParse(height, out dimension[1]);
            return dimension;
        }

        /// <summary>
        /// Loads a URL in the main frame of the CEF browser
        /// </summary>
        private void LoadUrl(string url)
        {
            Trace.WriteLine("lu: " + url);
            // Expects the browser to exist; the Alnotro and uiready timers wait for it before
            // calling.
            Browser.GetMainFrame().LoadUrl(url);
        }

        /// <summary>
        /// Shows the theme once the main page has loaded
        /// </summary>
        private void MainLoaded()
        {
            // Queued on the dispatcher at Send priority. It hides the splash, shows the theme,
            // triggers ACIntroEvent and moves focus into the browser.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action) (() =>
            {
                _mainSplash.Visibility = Visibility.Hidden;
                dockPanel.Visibility = Visibility.Visible;
                Browser.GetMainFrame()
                    .ExecuteJavaScript("if(typeof $ != 'undefined') $.event.trigger('ACIntroEvent');", "ACEvents.js", 0);
                BrowserHost.Focus();
                _browserControl.Focus();
            }));
        }

        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
        }

        /// <summary>
        /// Sets the address text of the address box casted by the provided string
        /// </summary>
        /// <param name="address">string to set in the address box control</param>
        private void SetAddress(string address)
        {
            // Updates the address box through its own dispatcher, so it can be called from any
            // thread.
            urlTextBox.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
            {
                urlTextBox.Text = address;
            }));
        }

        /// <summary>
        /// Executes a function when a theme was selected from the list of available themes in the theme selector
        /// </summary>
        /// <remarks>
        /// The selected theme is saved to the launcher settings and loaded,
        /// and the internal webserver is relocated to its folder if needed.
        /// </remarks>
        private void ThemeListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
            var lb = (System.Windows.Controls.ListBox) sender;
            var item = (Theme) lb.SelectedItem;
            // The choice is saved first. The new theme is then loaded with reloadRequested set, so
            // BrowserLoadEnded fires ACIntroEvent when the page arrives.
            _launcherIni.IniWriteValue("WINDOW", "theme", item.ID);
            reloadRequested = true;            
            LoadUrl(item.URL);
            ToggleVisibility(Overlay);

            // A running remote web server is moved to the new theme folder; a stopped one, which
            // is null, is left alone.
            if (_webserver != null)
            {
                _webserver.Relocate(item.Folder);
                Trace.WriteLine("Relocating webserver dir to: " + item.Folder);
            }
            // _currentTheme switches after LoadUrl; theme scripts and web server paths use it from
            // here on.
            _currentTheme = item;
            OverlayBgr.Visibility = Overlay.Visibility;
            dockPanel.Visibility = Visibility.Visible;
            _mainSplash.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Initializes the themeListBox source
        /// </summary>
        /// <remarks>
        /// Will also setup an event handler for future selection changes
        /// </remarks>
        private void ThemeListBoxLoaded(object sender, RoutedEventArgs e)
        {
            // The current theme is preselected by Path before SelectionChanged is subscribed, so
            // that initial selection doesn't reload the page.
            themeListBox.ItemsSource = _themes;
            Debug.WriteLine("Current Theme: " + _currentTheme.ID + "\nTotal themes: " + _themes.Count);
            foreach (var t in _themes)
            {
                if (t.Path == _currentTheme.Path)
                    themeListBox.SelectedItem = t;
            }
            themeListBox.SelectionChanged += ThemeListBoxSelectionChanged;
        }

        /// <summary>
        /// Toggles the visibility of a provided uiElement object
        /// </summary>
        private bool ToggleVisibility(UIElement target)
        {
            // Visible becomes Collapsed, and Hidden or Collapsed becomes Visible; the result is
            // true when the element is now visible.
            target.Visibility = target.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            return (target.Visibility == Visibility.Visible);
        }

        /// <summary>
        /// Urltextbox key event handler
        /// </summary>
        /// <remarks>
        /// The event is responsible of assigning futures addresses by pressing the return key
        /// </remarks>
        private void UrlTextBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                LoadUrl(urlTextBox.Text);            
        }

        /// <summary>
        /// Window loaded handler
        /// </summary>
        /// <remarks>
        /// Starts the intro animation and shows the current URL in the address box.
        /// </remarks>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            Trace.WriteLine("Type:" + _currentVersion);
            if (tpintro != null && _currentVersion != LauncherVersion.Alnotro)
                tpintro.Begin();
            urlTextBox.Text = CurrentUrl;
            
        }

        /// <summary>
        /// Returns specified javascript file
        /// </summary>
        private string GetJS(string script, string name, string basename = null)
        {
            // With a basename, a file of that name under the themes .base folder replaces the
            // embedded script. An empty or missing file falls back to the JS resource named
            // script. ExecuteJS passes its second argument here as basename, such as
            // jquery-1.9.1.js.
            if (basename != null)
            {
                string loadfrom = AppFolder.DefaultThemesDir + ".base\\" + basename;
                if (File.Exists(loadfrom))
                {
                   string text = File.ReadAllText(loadfrom, Encoding.UTF8);
                   Trace.WriteLine("Loading script " + loadfrom + " ("+text.Length+")");
                    if (text.Length == 0)
                    {
                        Trace.WriteLine(" Loading script from resource.");
                        text = JS.ResourceManager.GetString(script);
                    }
                    
                    return text;
                }
            }
            Trace.WriteLine("Loading script " + basename + " complete.");
            return JS.ResourceManager.GetString(script);
        }

        /// <summary>
        /// Returns specified theme's javascript file
        /// </summary>
        private string GetThemeJS(string script)
        {
            var fn = _currentTheme.Folder + "\\js\\" + script + ".js";
            if (File.Exists(fn))
                return File.ReadAllText(fn, Encoding.UTF8);
            // When the script is missing, a console.log line is returned instead, with each
            // backslash doubled inside the JavaScript string so the logged path shows single
            // backslashes.
            return "console.log('" + script + " not found at " + fn.Replace("\\", "\\\\") + "' );";
        }

        private void ExecuteThemeJS(string script, string name)
        {
            if (Browser != null && Browser.GetMainFrame() != null)            
                Browser.GetMainFrame().ExecuteJavaScript(GetThemeJS(script), "ac://theme/" + _currentTheme.ID + "/js/" + name, 1);
        }

        private void ExecuteJS(string script, string name, string msg)
        {
            if (Browser != null && Browser.GetMainFrame() != null)            
                Browser.GetMainFrame().ExecuteJavaScript(GetJS(script, msg, name), "ac://js/" + name, 1);
        }

        /// <summary>
        /// Runs raw JavaScript in the main frame under the given source name; it is silently
        /// skipped when there is no browser or frame, so events sent before the page exists are
        /// dropped.
        /// </summary>
        private void ExecuteJS(string script, string name)
        {
            if (Browser != null && Browser.GetMainFrame() != null)
                Browser.GetMainFrame()
                    .ExecuteJavaScript(script,
                        name, 1);
        }

        /// <summary>
        /// Sets up rendering, the Steam overlay callback, the intro animation and the CEF control
        /// </summary>
        private void WindowSourceInitialized(object sender, EventArgs e)
        {
            try
            {
                // Forces WPF software rendering for the whole process; a failure is only logged.
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                Trace.WriteLine("WPF in software mode");
            }
            catch (Exception)
            {
                Trace.WriteLine("Could not set rendering to software mode");
            }

            // Registers OnGameOverlayActivated with Steamworks; the field keeps the callback
            // object referenced by the window.
            overlaycall = Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);

            var changelogPath = AppFolder.AppPath + "changelog.txt";
            if (File.Exists(changelogPath))
            {
                using (var sr = new StreamReader(changelogPath))
                {
                    var firstLine = sr.ReadLine();
                    // The changelog's first line is appended to the version label only when it
                    // contains a dot, as in 1.2.3.
                    if (!string.IsNullOrWhiteSpace(firstLine) && firstLine.Contains("."))
                    {
                        VersionNumber.Visibility = Visibility.Visible;
                        VersionNumber.Text += firstLine;
                    }
                } 
            }

            var selectedTheme = _launcherIni.IniReadValue("WINDOW", "Theme");

            // Falls back to the first listed theme when the saved ID matches none.
            _currentTheme = _themes.Find(t => t.ID == selectedTheme) ?? _themes[0];

            steamanim = TryFindResource("TopGridSteam") as Storyboard;

            var commandLineArgs = Environment.GetCommandLineArgs();
           //Parameters check
          if (commandLineArgs.Length > 1)
          {
              // /dev enables the developer shortcuts and the dev page class; /trans adds the trans
              // page class.
              if (Array.IndexOf(commandLineArgs, "/dev") != -1)
              {
                devMode = true;
                Trace.WriteLine(">>> Dev mode enabled");
              }
              if (Array.IndexOf(commandLineArgs, "/trans") != -1)
              {
                transMode = true;
                Trace.WriteLine(">>> Translator mode enabled");
              }
          }

            // The video variant of the first intro half is used when the theme has video\intro.ogv
            // and SKIPINTRO isn't 1. Its Name is what BrowserLoadEnded checks to pick the matching
            // second half.
            if (File.Exists(_currentTheme.Folder + "\\video\\intro.ogv") && _launcherIni.IniReadValue("WINDOW", "SKIPINTRO") != "1")
            {
                tpintro = TryFindResource("FirstHalfIntroVideo") as Storyboard;
                tpintro.Name = "FirstHalfIntroVideo";
            }
            else
               
               tpintro = TryFindResource("FirstHalfIntro") as Storyboard;

            tpintro.Completed += new EventHandler(delegate(object o, EventArgs args)
            {
                
                Trace.WriteLine("Intro Complete");
                Trace.WriteLine(">>>" + _currentTheme.Folder);
                // On completion, a theme with both intro.ogv and player.html plays the video page,
                // passing the URL-encoded video address and the MUSIC level from audio.ini.
                // Otherwise the intro is over and the theme loads directly.
                if (File.Exists(_currentTheme.Folder + "\\video\\intro.ogv")
                    && File.Exists(_currentTheme.Folder + "\\video\\player.html")
                    && _launcherIni.IniReadValue("WINDOW", "SKIPINTRO") != "1")
                {
                    TPIntroAnim.Visibility = Visibility.Hidden;
                    LayoutRoot.Visibility = Visibility.Visible;
                    LayoutRoot.Opacity = 1;
                    LoadUrl(new Uri(_currentTheme.Folder + "\\video\\player.html").ToString()
                        + "?video="+HttpUtility.UrlEncode(new Uri(_currentTheme.Folder + "\\video\\intro.ogv").ToString())
                        +"&volume="+new IniFile(AppFolder.UserConfigDir + "\\audio.ini").IniReadValue("LEVELS","MUSIC"));
                }
                else
                {
                    _intro = false;
                    LoadUrl(_currentTheme.URL);
                }
            });

            var cefsettings = new CefBrowserSettings
            {
                UniversalAccessFromFileUrls = CefState.Enabled,
                WebSecurity = CefState.Disabled,
                FileAccessFromFileUrls = CefState.Enabled,
                CaretBrowsing = CefState.Disabled,
                ApplicationCache = CefState.Enabled,
                JavaScriptAccessClipboard = CefState.Enabled,
                TabToLinks = CefState.Disabled,
                JavaScriptCloseWindows = CefState.Disabled,
                LocalStorage = CefState.Enabled,
                Plugins = CefState.Disabled
            };
            
            // The wait cursor stays until the page reports uiready.
            Cursor = System.Windows.Input.Cursors.Wait;

            UIActivity.Text = "Initializing UI";
            
            _browserControl = new CefWebBrowser(cefsettings);
            
            _browserControl.KeyDown += BrowserKeyDown;
            _browserControl.AddressChanged += BrowserControlAddressChanged;
            _browserControl.LoadingStateChanged += BrowserControlLoadingStateChanged;
            _browserControl.StatusMessage += browserControl_StatusMessage;

            _browserControl.LoadStart += ((bs, args) =>
            {
                Trace.Write("ls: "+args.Value);
                if (!args.Value.Contains("file://"))
                    Trace.Write("\n");
                else
                {
                    Trace.Write(" *\n");
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        SetBrowserSize(TopGrid.ActualWidth, TopGrid.ActualHeight, true);
                        UIActivity.Text = "Starting theme engine";
                        _exiting = false;
                        Trace.WriteLine("Starting theme engine");
                    }));
                }
            });
            
            _browserControl.LoadError += ((o, args) => Trace.WriteLine("Load Error: " + args.Value +" "+args.MessageCode));

            _browserControl.LoadEnded += ((o, args) =>
            {
                Trace.Write("le: "+args.Value);
                if (!args.Value.ToLowerInvariant().Contains("file://"))
                    Trace.Write("\n");
                else
                {
                    Trace.Write(" *\n");
                    var loadEndOperation = Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
                    {
                        Trace.WriteLine("Dispatcher invoked: " + Browser.GetMainFrame().Url);
                        BrowserLoadEnded(args.Value);
                    }));
                    loadEndOperation.Aborted += ((ob, argsb) =>
                    {
                        Trace.WriteLine("Dispatcher operation aborted!");
                        loadEndOperation.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() =>
                        {
                            BrowserLoadEnded(args.Value);
                        }));
                    });
                    loadEndOperation.Completed += ((ob, argsb) => Trace.WriteLine("Dispatcher operation completed.")); 
                }
            });
            
            BrowserHost.Focusable = true;
            BrowserHost.Child = _browserControl;
            Trace.WriteLine("Browser Attached");

            var app = (App) System.Windows.Application.Current;
            // From here on, custom-scheme calls from the page reach SchemeEvent.
            app.ACshf.ACSchemeEvent += SchemeEvent;

            InfoLine.Text = "User Data Path: " + AppFolder.UserDataPath + "\nInstall Path: " + AppFolder.AppPath;
            Version.Text = "Launcher ver. " + Assembly.GetEntryAssembly().GetName().Version;
            if (App.SteamInit)
                if(App.SteamTimer != null)
                    App.SteamTimer.Start();
            // The Alnotro version doesn't start the intro storyboard in WindowLoaded, so it polls
            // every 0.5 s until the CEF browser exists and then loads the theme itself.
            if (_currentVersion == LauncherVersion.Alnotro)
            {
                var t = new DispatcherTimer();
                t.Interval = TimeSpan.FromSeconds(0.5);
                t.Tick += ((ob, ar) =>
                {
                    if (_browserControl.Browser != null)
                    {
                        LoadUrl(_currentTheme.URL);
                        t.Stop();
                    }
                });
                t.Start();
            }
        }

        private void BrowserLoadEnded(string url)
        {
            Trace.WriteLine("Loading theme URL: " + Browser.GetMainFrame().Url.ToLowerInvariant().Contains(_currentTheme.URL.ToLowerInvariant()));
            var cu = Browser.GetMainFrame().Url.ToLowerInvariant();
            // Only local index.html pages count; the intro video page and remote pages return
            // here.
            if (!cu.Contains("file://") || !cu.Contains("index.html")) return;

                // Libraries are injected on every such load, because each navigation starts a
                // fresh page context.
                if (_currentTheme.LoadDefaultLibs)
                {
                    JSIncludeDefaultLibs();
                }

                // First theme load only: fit the browser, enable the theme-driven close path, and
                // start the second intro half that matches the first (video or not). The Alnotro
                // version has no intro.
                if (_firstload)
                {
                    SetBrowserSize(LayoutRoot.ActualWidth, LayoutRoot.ActualHeight, true);
                    _firstload = false;
                    UIActivity.Text = _currentTheme.Name + " theme loaded";
                    _exiting = false;
                    if (_currentVersion != LauncherVersion.Alnotro)
                    {
                        if (tpintro.Name == "FirstHalfIntroVideo")
                            tpintro = TryFindResource("IntroAnimationVideo") as Storyboard;
                        else
                            tpintro = TryFindResource("IntroAnimation") as Storyboard;
                        tpintro.Begin();

                    }
                }

                // After a reload or a theme switch, the page is sent straight into ACIntroEvent.
                if (reloadRequested)
                {
                    ExecuteJS(GetJSEvent("ACIntroEvent"), "ACEvent");
                    reloadRequested = false;
                }

        }

        /// <summary>
        /// Loads the default javascript libraries and the theme scripts
        /// </summary>
        private void JSIncludeDefaultLibs()
        {
            // Order matters: init runs first, then jQuery before its plugins, then the AC
            // namespaces. The class flags below use $ and so need jQuery already loaded.
            Trace.WriteLine("Including default JS libraries");
            ExecuteJS("init", "init.js", "Initialized");
            ExecuteJS("jquery", "jquery-1.9.1.js", "Loaded: jQuery");
            ExecuteJS("jquery_easing", "jquery.easing.js", "Loaded: jQuery.easing");
            ExecuteJS("jquery_flot", "jquery.flot.js", "Loaded: jQuery.flot");
            ExecuteJS("jquery_selectbox", "jquery.selectbox.js", "Loaded: jQuery.selectbox");
            ExecuteJS("jquery_stickyfloat", "jquery.stickyfloat.js", "Loaded: jQuery.stickyfloat");
            ExecuteJS("jquery_ui", "jquery.ui.js", "Loaded: jQuery.ui");
            ExecuteJS("ac_utils", "ac.utils.js", "Loaded: ac.utils");
            ExecuteJS("__ACClasses", "__ACClasses.js", "Loaded: __ACClasses namespace");
            ExecuteJS("__AC", "__AC.js", "Loaded: __AC namespace");
            ExecuteJS("__ACUI", "__ACUI.js", "Loaded: __ACUI namespace");
            
            if (devMode)
                ExecuteJS("$('html').addClass('dev')", "");
            if (transMode)
                ExecuteJS("$('html').addClass('trans')", "");
            if (Software)
                ExecuteJS("$('html').addClass('softwaremode')", "");
            if (App.LimitWidth > 0)
                ExecuteJS("$('html').addClass('widthlimited')", "");
          
            // Theme scripts listed in theme.ini run last, each read from the theme's js folder.
            if(_currentTheme.Scripts != null)
            {
                foreach (var script in _currentTheme.Scripts)
                {
                    ExecuteThemeJS(script,  script + ".js");                
                }
            }
        }

        /// <summary>
        /// Handles status messages from the CEF browser
        /// </summary>
        private void browserControl_StatusMessage(object sender, StatusMessageEventArgs e)
        {
        }

        /// <summary>
        /// Closes the Control overlay when the Cross icon is clicked
        /// </summary>
        private void CloseOverlay(object sender, MouseButtonEventArgs e)
        {
            // Hides the theme selector and its captured background; the browser panel returns
            // unless the splash is showing.
            Overlay.Visibility = Visibility.Hidden;
            OverlayBgr.Visibility = Visibility.Hidden;
            if (_mainSplash.Visibility != Visibility.Visible)
                dockPanel.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Shows the theme selector
        /// </summary>
        private void BtnThemesMouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowThemeSelector();
        }

        /// <summary>
        /// The clicked element's Tag is the language code. It refreshes the dictionary, tells the
        /// page through $.setLanguage, saves the code as LANGUAGE and swaps the language picker for
        /// the options panel; on the next start, uiready then shows the options panel instead of
        /// the picker.
        /// </summary>
        private void SelectLanguage(object sender, MouseButtonEventArgs e)
        {
            var language = ((FrameworkElement)sender).Tag.ToString();
            l18n.Refresh(language);
            ExecuteJS("$.setLanguage('" + language + "'); console.log('test "+language+"' );", "ac.js");
            _launcherIni.IniWriteValue("WINDOW", "LANGUAGE", language);
            Languages.Visibility = Visibility.Hidden;
            JalvizoOptions.Visibility = Visibility.Visible;
            JalvizoOptions.IsEnabled = true;
        }
    }
}
