using System;
using System.Windows;
using System.Windows.Forms;
using AC.Launcher.Utility;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
namespace AC.Launcher {
    /// <summary>
    /// Interaction logic for DevTools.xaml
    /// </summary>
    public partial class DevTools {

        /// <summary>
        /// Holds the single open window; cleared again on closing so the next request builds a
        /// fresh window and browser.
        /// </summary>
        private static DevTools instance = null;

        private DevTools() {
            InitializeComponent();
            SourceInitialized += DevTools_SourceInitialized;
            Closing += DevTools_Closing;
        }



        #region Members
      /// <summary>
        /// DevtoolsUrl for CefBrowser to attach
        /// singleton rather than DataContext to provide CefBrowser external access
        /// </summary>
        public string DevToolsUrl { get; set; }

        public static DevTools Instance {
            get {
                return instance ?? (instance = new DevTools());
            }
        }

        /// <summary>
        /// Creates the window if needed and always overwrites the URL, so it must be called before
        /// the window is shown for the browser to open that URL.
        /// </summary>
        public static DevTools GetInstance(string url) {
            if (instance == null) instance = new DevTools();
            instance.DevToolsUrl = url;
            return instance;
        }
        #endregion

        #region UI callbacks
        /// <summary>
        /// Builds the browser only once the native window exists, reading DevToolsUrl at that
        /// moment as its start URL.
        /// </summary>
        private void DevTools_SourceInitialized(object sender, EventArgs e) {
            CefBrowserSettings settings = new CefBrowserSettings {
                AcceleratedCompositing = CefState.Enabled,
                WebSecurity = CefState.Disabled
            };
            browser = new CefWebBrowser(settings) { StartUrl = DevToolsUrl };

            browser.KeyDown += browser_KeyDown;

            BrowserHost.Focusable = true;
            BrowserHost.Child = browser;
        }

        private void browser_KeyDown(object sender, KeyEventArgs e) {
            // Does nothing for WF surface
        }

        private CefWebBrowser browser;

        /// <summary>
        /// Navigating to a blank page before Dispose lets the page unload before the browser is
        /// torn down; clearing instance makes the next GetInstance build a new window.
        /// </summary>
        private void DevTools_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Dispose CefBrowser 
            browser.Browser.GetMainFrame().LoadUrl("about:blank");

            browser.Dispose();
            browser = null;
            instance = null;
        }
        /// <summary>
        /// The inner browser window is not resized with the host, so its size is set directly and a
        /// refresh follows. Before the browser exists nothing is resized.
        /// </summary>
        private void BrowserHost_SizeChanged(object sender, SizeChangedEventArgs e) {
            // You must call browser.Refresh() for 
            // the inspector to know it needs to resize.

            if (browser.Browser != null) {
                var windowHandle = browser.Browser.GetHost().GetWindowHandle();
                // NoMove and NoZOrder keep position and stacking, so only width and height change,
                // truncated to whole pixels.
                NativeMethods.SetWindowPos(windowHandle, IntPtr.Zero, 0, 0,
                    (int)e.NewSize.Width, (int)e.NewSize.Height,
                    SetWindowPosFlags.NoMove | SetWindowPosFlags.NoZOrder);
                browser.Refresh();
            }
        }
        #endregion


    }

}
