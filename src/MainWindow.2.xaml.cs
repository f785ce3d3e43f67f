using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web;
using System.Windows.Threading;
using System.Xml.XPath;
using AC.Launcher.Controls;
using AC.Launcher.Servers;
using AC.Launcher.Utility;
using SHDocVw;
using Xilium.CefGlue;
using Brushes = System.Windows.Media.Brushes;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using WebBrowser = System.Windows.Forms.WebBrowser;
using WebBrowserDocumentCompletedEventArgs = System.Windows.Forms.WebBrowserDocumentCompletedEventArgs;
using System.Windows.Media.Animation;
using Xilium.CefGlue.WindowsForms;
using AC.Launcher.Initialise;


namespace AC.Launcher
{
	public partial class MainWindow
	{
		#region Constructor

		public MainWindow(bool softwaremode = false)
		{
			Software = softwaremode;
			WindowsFormsHost.EnableWindowsFormsInterop();
			InitializeComponent();

			if (!File.Exists(AppFolder.LauncherSupportDir + "AC.CEF3.pdb") || File.Exists(AppFolder.AppPath + "techpreview"))
					CurrentVersion = LauncherVersion.TechPreview;
			if ((File.Exists(AppFolder.LauncherSupportDir + "alnotro") || File.Exists(AppFolder.AppPath + "alnotroCalibration.exe")))
					CurrentVersion = LauncherVersion.Alnotro;

			MainSplash = SplashScreen;

			// We search for any options that should be available on the main splash screen
			if (CurrentVersion == LauncherVersion.Normal) NormalOptions.Visibility = Visibility.Visible;
			if (CurrentVersion == LauncherVersion.TechPreview) { TechPreviewOptions.Visibility = Visibility.Visible; TPIntroAnim.Visibility = Visibility.Visible; }
			if (CurrentVersion == LauncherVersion.Alnotro)
			{
				LargeLogo.Visibility = Visibility.Hidden;
				AlnotroLogo.Visibility = Visibility.Visible;
				AlnotroOptions.Visibility = Visibility.Visible;
				SplashScreen.Background = Brushes.Transparent;
			}

			MainSplash.Visibility = Visibility.Visible;
			MainSplash.Focus();

			GetAvailableThemes(); // Loads up the available themes
			themeListBox.Loaded += ThemeListBoxLoaded; // Sets up event heandling for themelist
			// Sets up event handling for Exit
			Application.Current.Exit += OnApplicationExit;

			var fullscreen = _launcherIni.IniReadValue("WINDOW", "fullscreen");
			if (fullscreen == "1" | fullscreen == "") // Set fullscreen at first load
			{
				WindowState = WindowState.Maximized;
				OnStateChanged(new EventArgs());
			}
			else
			{
				var windowSize = GetWindowDimensions();
				Width = windowSize[0];
				Height = windowSize[1];
			}
			TheControllerSetup.HasClosed += (sender, args) =>
			{
				ControlsOverlay.Visibility = Visibility.Collapsed;
				if (MainSplash.Visibility != Visibility.Visible)
				{
					dockPanel.Visibility = Visibility.Visible;
					_browserControl.Focus();
				}
			};

			TheControllerSetup.ControlsError += (sender, args) =>
					Browser.GetMainFrame().ExecuteJavaScript("$.event.trigger(\"ACControlsEvent\",[\"Error\",\"" +
					                                               args.ErrorMessage.Replace("\n", "") + "\"]);", "", 0);

			StartAcPing();
		}

		private readonly IniFile _launcherIni = new IniFile(AppFolder.UserConfigDir + "\\launcher.ini");
		private readonly List<Theme> _themes = new List<Theme>();

		public static ACWebServer webserver;

		public bool Software = false;

    private readonly LauncherVersion CurrentVersion;

		private readonly Grid MainSplash;

		#endregion

		private CefWebBrowser _browserControl;
		private CefBrowser Browser { get { return _browserControl.Browser; }}
		private string CurrentUrl { get { return Browser == null || Browser.GetMainFrame() == null ? "" : Browser.GetMainFrame().Url ?? ""; } }

		private Theme _currentTheme;

		#region Set up browser

		private void WindowSourceInitialized(object sender, EventArgs e)
		{
			var settings = new CefBrowserSettings
			               	{
				               		AcceleratedCompositing = CefState.Enabled,
				               		WebGL = CefState.Enabled,
				               		UniversalAccessFromFileUrls = CefState.Enabled,
				               		WebSecurity = CefState.Disabled,
				               		FileAccessFromFileUrls = CefState.Enabled,
				               		CaretBrowsing = CefState.Disabled,
				               		PageCache = CefState.Disabled,
				               		ApplicationCache = CefState.Disabled,
				               		JavaScriptAccessClipboard = CefState.Enabled,
				               		TabToLinks = CefState.Disabled,
				               		JavaScriptCloseWindows = CefState.Disabled,
				               		DeveloperTools = CefState.Enabled
				               	};

			_browserControl = new CefWebBrowser(settings);
			var selectedTheme = _launcherIni.IniReadValue("WINDOW", "Theme");

			_currentTheme = _themes.Find(t => t.ID == selectedTheme) ?? _themes[0];

			_browserControl.StartUrl = _currentTheme.URL;

			_browserControl.KeyDown += BrowserKeyDown;
			_browserControl.AddressChanged += BrowserControlAddressChanged;
			_browserControl.LoadingStateChanged += BrowserControlLoadingStateChanged;
			_browserControl.StatusMessage += browserControl_StatusMessage;
			BrowserHost.Focusable = false;
			BrowserHost.Child = _browserControl;

			// We get access to the scheme handler from the App class
			var app = (App)Application.Current;
			app.ACshf.ACSchemeEvent += SchemeEvent;

			//Starts a webserver in case someone is using the new web server method;
			if (CurrentVersion != LauncherVersion.TechPreview)
			{
				ACWebSocket s = new ACWebSocket();
				webserver = new ACWebServer(_currentTheme.Folder);
				Trace.WriteLine("Started webserver on port " + webserver.Port + ", basepath: " + _currentTheme.Folder);
			}

			Soundplayer.Volume = getvolumeUI();

			// Show debug info
			InfoLine.Text = "User Data Path: " + AppFolder.UserDataPath + "\nInstall Path: " +
			                AppFolder.AppPath;
			Version.Text = "Launcher ver. " + Assembly.GetEntryAssembly().GetName().Version + "\nRenderCapability Tier: " + (RenderCapability.Tier >> 16);
			_browserControl.LoadStart += (bs, args) =>
			                             {
			                             };
		}

		#endregion

		private void browserControl_StatusMessage(object sender, StatusMessageEventArgs e)
		{
		}
        [DllImport("user32", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int GetWindowText(IntPtr hWnd, [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpString, int nMaxCount);
        [DllImport("user32")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);
        [DllImport("kernel32.dll")]
        private static extern int GetProcessId(IntPtr handle);




		public void PrintHtml(string html)
		{
			Trace.WriteLine("Print job requested.");
			var wb = new WebBrowser();

			var source = "file://"+_currentTheme.Path.Replace("index.html","").Replace("\\", "/");
			html = HttpUtility.UrlDecode(html).Replace("{basepath}", source);

			var htmlBase = "<!doctype html><html><head>" +
				"<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">" +
				"<base href=" + source + ">" +
				"<link href='" + source + "css/print.css' rel='stylesheet' type='text/css' />" +
				"</head><body>" + html + "</body></html>";

			wb.DocumentText = htmlBase;
			wb.DocumentCompleted += (o, args) =>
			{
				// this sets the print parameters so that it does not print out extra stuff on the margins of the page
				var ie = (InternetExplorer)wb.ActiveXInstance;
				using (var psKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\PageSetup", true))
				{
					if (psKey != null)
					{
						var footer = psKey.GetValue("footer");
						var header = psKey.GetValue("header");

						psKey.SetValue("footer", "");
						psKey.SetValue("header", "");
						object printArgs = (short)2;
						object printOut = Missing.Value;
						ie.ExecWB(OLECMDID.OLECMDID_PRINT, OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref printArgs, ref printOut);

						psKey.SetValue("footer", footer);
						psKey.SetValue("header", header);
					}
				}
			};
		}

		#region Intercepted Scheme Event

		public void SchemeEvent(object sender, ACSchemeHandlerEventArgs e)
		{
			Dispatcher.Invoke(DispatcherPriority.Normal,
											 new Action(() =>
											 {
											 if (e.FunctionName == "exit")
											 {
											 Trace.WriteLine(DateTime.Now + " > exit *");
											 _launcherIni.IniWriteValue("WINDOW", "fullscreen", WindowState == WindowState.Maximized ? "1" : "0");
											 _launcherIni.IniWriteValue("WINDOW", "width", Width.ToString().Replace(",", "."));
											 _launcherIni.IniWriteValue("WINDOW", "height", Height.ToString().Replace(",", "."));

											 Process.GetCurrentProcess().Kill();
											 }
											 if (e.FunctionName == "home")
											 {
											 dockPanel.Visibility = Visibility.Hidden;
											 MainSplash.Visibility = Visibility.Visible;
											 MainSplash.Focus();

											 if (!CurrentUrl.Contains("default/index.html")) LoadUrl("file://" + AppFolder.DefaultThemesDir.Replace("\\", "/") + "default/index.html");
											 }
											 if (e.FunctionName == "print")
											 {
											 var html = e.Parameters["html"];
											 PrintHtml(html);
											 }
											 if (e.FunctionName == "setvolume")
											 {
											 Soundplayer.Volume = getvolumeUI();
											 }
											 if (e.FunctionName == "playsound")
											 {
											 if (e.Parameters != null)
											 {
											 if ((object)e.Parameters["sound"] != null)
											 {
											 var sound = e.Parameters["sound"];
											 Playsound(sound);
											 }
											 }
											 }
											 if (e.FunctionName == "showcontrols")
											 {
											 ToggleControlsSetupVisibility();
											 }
										 }));
		}

		#endregion

		protected override void OnActivated(EventArgs e)
		{
			TheControllerSetup.StartPolling();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// save settings before close
			_launcherIni.IniWriteValue("WINDOW", "fullscreen", WindowState == WindowState.Maximized ? "1" : "0");
			_launcherIni.IniWriteValue("WINDOW", "width", Width.ToString().Replace(",", "."));
			_launcherIni.IniWriteValue("WINDOW", "height", Height.ToString().Replace(",", "."));

			CloseShowRoom();
			base.OnClosing(e);
		}

		protected override void OnDeactivated(EventArgs e)
		{
			TheControllerSetup.StopPolling();
		}

		private void StartAcPing()
		{
			_acping = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

			_acping.Tick += (sender, args) =>
			                {
			                	if (_acticks > 10) _acticks = 0;

			                	var proc = Process.GetProcessesByName("acs");
			                	var x = false;
			                	foreach (var p in proc)
			                	{
			                		if (x) break;
			                		if (p.MainWindowTitle == "Assetto Corsa") x = true;
			                	}

			                	if (ACActive != x)
			                	{
			                		Browser.GetMainFrame().ExecuteJavaScript(x
			                		                                         	? "$.event.trigger('ACRunningEvent');"
			                		                                         	: "$.event.trigger('ACStoppedEvent');", "", 0);
			                	}
			                	ACActive = x;

			                	_acticks++;
			                	if (_acticks == 10 && !x) Browser.GetMainFrame().ExecuteJavaScript("$.event.trigger('ACSoftStoppedEvent');", "", 0);
			                };

			_acping.Start();
		}

		private void StopAcPing()
		{
			if (_acping != null) _acping.Stop();
		}
		public MediaPlayer Soundplayer = new MediaPlayer();
		private bool ACActive;
		private DispatcherTimer _acping;
		private int _acticks;

		#region Window and control events

		#region Keyboard events

		protected override void OnKeyDown(KeyEventArgs e)
		{
			var m = Keyboard.Modifiers;
			if (e.Key == Key.F11) WindowState = (WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
			if (m == ModifierKeys.Control && e.Key == Key.F4)
			{
				MainSplash.Visibility = Visibility.Visible;
				dockPanel.Visibility = Visibility.Hidden;
			}
			if (m == ModifierKeys.Control && e.Key == Key.T && _themes.Count > 1)
			{
				if (MainSplash.Visibility != Visibility.Visible)
				{
					FakeBgr.Source = GetScreenInt();
					dockPanel.Visibility = ToggleVisibility(Overlay) ? Visibility.Collapsed : Visibility.Visible;

					OverlayBgr.Visibility = Overlay.Visibility;
				}
				else ToggleVisibility(Overlay);
			}
			if (CurrentVersion == LauncherVersion.Normal)
			{
				if (((m == ModifierKeys.Control && e.Key == Key.R) || e.Key == Key.F5) && !ACActive) BrowserReload();
				if (m == ModifierKeys.Control && e.Key == Key.S) ToggleVisibility(controlsPanel);
				if (m == ModifierKeys.Control && e.Key == Key.P) ToggleControlsSetupVisibility();
			}
			base.OnKeyDown(e);
		}

		#endregion

		private void ToggleControlsSetupVisibility()
		{
			if (MainSplash.Visibility != Visibility.Visible)
			{
				dockPanel.Visibility = ControlsOverlay.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
				ControlsOverlay.Visibility = ControlsOverlay.Visibility == Visibility.Visible
				                             	? Visibility.Collapsed
				                             	: Visibility.Visible;
			}
			else ToggleVisibility(ControlsOverlay);
			TheControllerSetup.Visibility = ControlsOverlay.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Hidden;
		}

		private DispatcherTimer _sizetimer;
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			if (dockPanel.Visibility == Visibility.Visible)
			{
				dockPanel.Visibility = Visibility.Collapsed;
				_sizetimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
				_sizetimer.Tick += (o, args) =>
				                   {
				                   	dockPanel.Visibility = Visibility.Visible;
				                   	if (_sizetimer != null) _sizetimer.Stop();
				                   	_sizetimer = null;
				                   };
				_sizetimer.Start();
			}
			base.OnRenderSizeChanged(sizeInfo);
		}
		private bool _inStateChange;

    protected override void OnStateChanged(EventArgs e)
		{
			if (WindowState == WindowState.Maximized && !_inStateChange)
			{
				_inStateChange = true;
				WindowState = WindowState.Normal;
				WindowStyle = WindowStyle.None;
				this.ClearValue(MaxWidthProperty);
				this.ClearValue(MaxHeightProperty);
				WindowState = WindowState.Maximized;
				ResizeMode = ResizeMode.NoResize;
				Trace.WriteLine("Set to fullscreen");
				_inStateChange = false;
			}

			if (WindowState == WindowState.Normal)
			{
				MaxHeight = 1024 + 0;
				MaxWidth = 1440 + 0;
				WindowStyle = WindowStyle.SingleBorderWindow;
				ResizeMode = ResizeMode.CanResize;
				Trace.WriteLine("Set to windowed");
			}
			base.OnStateChanged(e);
		}

		private void BrowserKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			ModifierKeys m = Keyboard.Modifiers;

			// Devtools as window
			if (m == ModifierKeys.Control && e.KeyCode == System.Windows.Forms.Keys.D)
			{
				var dev = DevTools.GetInstance(Browser.GetHost().GetDevToolsUrl(false));
				dev.Show();
			}

			if ((m == ModifierKeys.Control && e.KeyCode == System.Windows.Forms.Keys.R) || e.KeyCode == System.Windows.Forms.Keys.F5)
				Browser.Reload();

			e.Handled = false;

			this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate()
			                                                             {
			                                                             	_browserControl.Refresh();
			                                                             	Key k = KeyInterop.KeyFromVirtualKey((int)e.KeyCode);
			                                                             	var keyup = new KeyEventArgs(
			                                                             	Keyboard.PrimaryDevice,
			                                                             	PresentationSource.FromVisual(this), 0, k);
			                                                             	OnKeyDown(keyup);
			                                                             }));
		}

		private void BrowserControlAddressChanged(object sender, EventArgs e)
		{
			Trace.WriteLine("Address Changed: " + Browser.GetMainFrame().Url);
			SetAddress(Browser.GetMainFrame().Url);
		}

		private void BrowserControlLoadingStateChanged(object sender, EventArgs e)
		{
			Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
			{
				Cursor = Browser.IsLoading ? Cursors.Wait : Cursors.Arrow;
				btn_mainACTP.IsEnabled = !Browser.IsLoading;
				btn_mainAC.IsEnabled = !Browser.IsLoading;
				btn_myAC.IsEnabled = !Browser.IsLoading;
			}));

			//Initialise controller boxes in the JS
			if (!Browser.IsLoading && Browser.GetMainFrame().Url.Contains(_currentTheme.URL))
					Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => TheControllerSetup.SetAssignmentBoxes(true)));

			if (!Browser.IsLoading && _displayhandler != null)
			{
				_displayhandler();
				_displayhandler = null;
			}
		}


		private void BrowserHostSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (!_inStateChange)
			{
				if (dockPanel.Visibility == Visibility.Visible)
				{
					if (Browser != null)
					{
						var wndhost = Browser.GetHost().GetWindowHandle();
						var source = PresentationSource.FromVisual(this);
						double dpiw = 0;
						double dpih = 0;
						if (source != null)
						{
							dpiw = source.CompositionTarget.TransformToDevice.M11;
							dpih = source.CompositionTarget.TransformToDevice.M22;
						}
						var adjustedWidth = (dpiw * e.NewSize.Width);
						var adjustedHeight = (dpih * e.NewSize.Height);

						var screenWidth = dpiw * SystemParameters.PrimaryScreenWidth;
						var screenHeight = dpih * SystemParameters.PrimaryScreenHeight;

						if (WindowState == WindowState.Maximized)
						{
							if (adjustedWidth > screenWidth) adjustedWidth = screenWidth;
							if (adjustedHeight > screenHeight) adjustedHeight = screenHeight;
						}
						_browserControl.Width = (int)Math.Round(adjustedWidth);
						_browserControl.Height = (int)Math.Round(adjustedHeight);
						NativeMethods.SetWindowPos(wndhost, BrowserHost.Handle, 0, 0, (int)Math.Round(adjustedWidth), (int)Math.Round(adjustedHeight), SetWindowPosFlags.AsyncWindowPosition | SetWindowPosFlags.NoRedraw | SetWindowPosFlags.NoZOrder);

						Trace.WriteLine("Resize To: " + adjustedWidth + " x " + adjustedHeight);
					}
				}
			}
			e.Handled = true;
		}

		private void BrowserReload()
		{
			Browser.ReloadIgnoreCache();
		}

		private void BrowserReload(object sender, RoutedEventArgs e)
		{
			BrowserReload();
		}

		private void BtnCloseMouseDown(object sender, MouseButtonEventArgs e)
		{
			Process.GetCurrentProcess().CloseMainWindow();
		}

		private Display _displayhandler;

		private void BtnMainAcMouseDown(object sender, MouseButtonEventArgs e)
		{
			_displayhandler = MainLoaded;
			if (!CurrentUrl.Contains(_currentTheme.ID + "/index.html")) LoadUrl(_currentTheme.URL);
			else
			{
				if (!CurrentUrl.Contains("#intro")) LoadUrl(CurrentUrl + "#intro");
				MainSplash.Visibility = Visibility.Collapsed;
				dockPanel.Visibility = Visibility.Visible;
				BrowserHost.Background = System.Windows.Media.Brushes.Black;
			}
		}

		private void BtnMyAcMouseDown(object sender, MouseButtonEventArgs e)
		{
			_displayhandler = MyAcLoaded;
			LoadUrl("file://" + AppFolder.DefaultThemesDir.Replace("\\", "/") + "remote/index.html");
		}

		private void CloseShowRoom()
		{
			if (ACShowroom.ShowroomProcess == null) return;
			if (!ACShowroom.ShowroomProcess.HasExited) ACShowroom.ShowroomProcess.Kill();
			ACShowroom.ShowroomProcess = null;
		}

		private void GetAvailableThemes()
		{
			var themes = Directory.GetDirectories(AppFolder.DefaultThemesDir);
			if (File.Exists(AppFolder.DefaultThemesDir + "default\\index.html"))
			{
				_themes.Add(new Theme("default", "Assetto Corsa", AppFolder.DefaultThemesDir + "default\\index.html",
						"Default AC Theme"));
			}
			Trace.WriteLine("Themes found:");

			foreach (var dir in themes)
			{
				var iniPath = dir + "\\theme.ini";
				var folderName = dir.Replace(AppFolder.DefaultThemesDir, "");
				var iniFile = new IniFile(iniPath);
				if (File.Exists(iniPath)) Trace.WriteLine("\t" + iniFile.IniReadValue("theme", "name"));
				if (!File.Exists(iniFile.Path) && File.Exists(dir + "\\index.html"))
				{
					iniFile.IniWriteValue("theme", "name", char.ToUpper(folderName[0]) + folderName.Substring(1));
					iniFile.IniWriteValue("theme", "description", "");
					iniFile.IniWriteValue("theme", "tags", "");
					iniFile.IniWriteValue("theme", "version", "");
					iniFile.IniWriteValue("theme", "author", "");
					iniFile.IniWriteValue("theme", "UpdateUrl", "");
				}
				if (dir != AppFolder.DefaultThemesDir + "default" && File.Exists(iniFile.Path) && File.Exists(dir + "\\index.html"))
				{
					_themes.Add(new Theme(dir.Replace(AppFolder.DefaultThemesDir, ""), iniFile.IniReadValue("theme", "name"),
							dir + "\\index.html", iniFile.IniReadValue("theme", "description")){Preload=iniFile.IniReadValue("theme", "preload")});
				}
			}
			if (_themes.Count == 0) Trace.WriteLine("No themes available!");
		}



		private RenderTargetBitmap GetImage(FrameworkElement c)
		{
			var screenshot = new RenderTargetBitmap((int)c.ActualWidth, (int)c.ActualHeight, 96d, 96d, PixelFormats.Default);
			screenshot.Render(c);
			return screenshot;
		}

		private BitmapSource GetScreen()
		{
			Bitmap bmp = new System.Drawing.Bitmap(_browserControl.Width, _browserControl.Height);
			_browserControl.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));

			var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
				bmp.GetHbitmap(),
				IntPtr.Zero,
				Int32Rect.Empty,
			BitmapSizeOptions.FromEmptyOptions());
				 bitmapSource.Freeze();
			bmp.Dispose();
			bmp = null;
			return bitmapSource;
		}

		[DllImport("user32.dll", SetLastError = true)]
				static extern bool PrintWindow(IntPtr hwnd, IntPtr hDC, uint nFlags);
		private BitmapSource GetScreenInt()
		{
			Bitmap bmp = new System.Drawing.Bitmap(_browserControl.Width, _browserControl.Height);
			System.Drawing.Graphics memoryGraphics = System.Drawing.Graphics.FromImage(bmp);
			IntPtr dc = memoryGraphics.GetHdc();
			PrintWindow(new WindowInteropHelper(this).Handle, dc, 1);
			memoryGraphics.ReleaseHdc(dc);
			memoryGraphics.Flush();

			var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
				bmp.GetHbitmap(),
				IntPtr.Zero,
				Int32Rect.Empty,
			BitmapSizeOptions.FromEmptyOptions());
				 bitmapSource.Freeze();
			bmp.Dispose();
			bmp = null;
			return bitmapSource;
		}

			private Double getvolumeUI()
		{

			// Get volume
			var t = new IniFile(AppIniFile.Get("audio"));
			var vls = t.IniReadValue("LEVELS", "UISOUNDS");
			var val = 0.5;

			var s = double.TryParse(vls, out val);


			if (!s)
			{
				val = 0.5;
			}

			return val;
		}

		private int[] GetWindowDimensions()
		{
			var value = new int[2];
			var width = _launcherIni.IniReadValue("WINDOW", "width");
			var height = _launcherIni.IniReadValue("WINDOW", "height");

			int.TryParse(width, out value[0]);
			int.TryParse(height, out value[1]);

			return value;
		}

		private void LoadUrl(string url)
		{
			Browser.GetMainFrame().LoadUrl(url);
		}

		public delegate void Display();

		private void MainLoaded()
		{
			Dispatcher.Invoke(DispatcherPriority.Normal,
				new Action(() =>
				{
				MainSplash.Visibility = Visibility.Hidden;
				dockPanel.Visibility = Visibility.Visible;
				if (!CurrentUrl.Contains("#intro")) LoadUrl(CurrentUrl + "#intro");
				}));
		}

		private void MyAcLoaded()
		{
			Dispatcher.Invoke(DispatcherPriority.Normal,
				new Action(() =>
				{
					MainSplash.Visibility = Visibility.Hidden;
					dockPanel.Visibility = Visibility.Visible;
				}));

		}

		private void OnApplicationExit(object sender, ExitEventArgs e)
		{
		}

		private void Playsound(string sound)
		{
			var sp = AppFolder.DefaultThemesDir + @"default\audio\" + sound + ".wav";
			if (File.Exists(sp))
			{
				var u = new Uri(sp, UriKind.Absolute);
				Soundplayer.Open(u);
				Soundplayer.Play();
			}
		}

		private void SetAddress(string address)
		{
			urlTextBox.Dispatcher.Invoke(DispatcherPriority.Normal,
				new Action(() => { urlTextBox.Text = address; }));
		}

		private void ThemeListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var lb = (ListBox)sender;
			var selectedTheme = (Theme)lb.SelectedItem;
			_launcherIni.IniWriteValue("WINDOW", "theme", selectedTheme.ID);
			LoadUrl(selectedTheme.Path);
			ToggleVisibility(Overlay);
			if (webserver != null)
			{
				webserver.Relocate(selectedTheme.Folder);
				Trace.WriteLine("Relocating webserver dir to: " + selectedTheme.Folder);
			}
			OverlayBgr.Visibility = Overlay.Visibility;
			dockPanel.Visibility = Visibility.Visible;
			MainSplash.Visibility = Visibility.Hidden;
		}

		private void ThemeListBoxLoaded(object sender, RoutedEventArgs e)
		{
			themeListBox.ItemsSource = _themes;
			Debug.WriteLine("Current Theme ==>" + _currentTheme.ID + "\n" + "==> Total themes: " + _themes.Count);
			foreach (var themeInfo in _themes)
			{
				if (themeInfo.Path == _currentTheme.Path) themeListBox.SelectedItem = themeInfo;
			}
			themeListBox.SelectionChanged += ThemeListBoxSelectionChanged;
		}

		private bool ToggleVisibility(UIElement target)
		{
			target.Visibility = target.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
			return target.Visibility == Visibility.Visible;
		}

		private void UrlTextBoxKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return) LoadUrl(urlTextBox.Text);
		}

		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
			if (CurrentVersion == LauncherVersion.TechPreview)
			{
				var myStoryboard = TryFindResource("IntroAnimation") as Storyboard;
				myStoryboard.Begin();
			}
			urlTextBox.Text = CurrentUrl;

			Dispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate
			{
					DrawingGroup backingStore = VisualTreeHelper.GetDrawing(BrowserHost);
					DrawingBrush backReflection = new DrawingBrush(backingStore)
					{
						TileMode = TileMode.None,
						Stretch = Stretch.None
					};

				return null;
			}), null);
		}

		private void CloseOverlay(object sender, MouseButtonEventArgs e)
		{
			Overlay.Visibility = Visibility.Hidden;
			OverlayBgr.Visibility = Visibility.Hidden;
			if (MainSplash.Visibility != Visibility.Visible) dockPanel.Visibility = Visibility.Visible;
		}

		#endregion
	}
}
