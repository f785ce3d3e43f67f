/*
 * Hosts a Windows Forms CEF browser inside a WPF window and keeps one shared instance of that
 * window. GetInstance or Instance creates the window when needed, and DevToolsUrl must be set
 * before the window's source is initialized, because the browser is built at that point with it as
 * its start URL. Closing blanks the page, disposes the browser and clears the shared instance, so
 * the next request builds a new window. Resizing the host resizes the native browser window to
 * match.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using Xilium.CefGlue;
using Xilium.CefGlue.WindowsForms;
using AC.Launcher.Utility;

namespace AC.Launcher {
    public partial class DevTools : Window {
        private static DevTools instance;

        private CefWebBrowser browser;

        public string DevToolsUrl { get; set; }

        public static bool HasInstance {
            get {
                return instance != null;
            }
        }

        public static DevTools Instance {
            get {
                // This path leaves DevToolsUrl unset, so a window created here has no start URL
                // unless one is assigned before it is shown.
                return instance ?? (instance = new DevTools());
            }
        }

        DevTools() {
            this.InitializeComponent();
            this.SourceInitialized += new EventHandler(this.DevTools_SourceInitialized);
            this.Closing += new CancelEventHandler(this.DevTools_Closing);
        }

        public static DevTools GetInstance(string url) {
            if (instance == null)
                instance = new DevTools();

            // The browser reads this URL only once, when it is created, so a new URL given to an
            // already shown instance does not navigate it.
            instance.DevToolsUrl = url;

            return instance;
        }

        private void DevTools_SourceInitialized(object sender, EventArgs e) {
            var browserSettings = new CefBrowserSettings {
                WebSecurity = CefState.Disabled,
            };
            
            browser = new CefWebBrowser(browserSettings) {
                StartUrl = DevToolsUrl
            };
            
            browser.KeyDown += new KeyEventHandler(browser_KeyDown);
            BrowserHost.Focusable = true;
            BrowserHost.Child = browser;
        }

        private void browser_KeyDown(object sender, KeyEventArgs e) {
        }

        private void DevTools_Closing(object sender, CancelEventArgs e) {
            browser.Browser.GetMainFrame().LoadUrl("about:blank");

            browser.Dispose();
            browser = null;
            // Clearing the static field makes HasInstance false, so the next call to GetInstance
            // or Instance creates a fresh window.
            instance = null;
        }

        private void BrowserHost_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Skips size changes that arrive before the underlying CEF browser exists, since its
            // window handle is not available yet.
            if (browser.Browser != null) {
                var handle = browser.Browser.GetHost().GetWindowHandle();
                NativeMethods.SetWindowPos(handle, IntPtr.Zero, 0, 0, (int)e.NewSize.Width, (int)e.NewSize.Height, 
                    SetWindowPosFlags.NoMove | SetWindowPosFlags.NoZOrder);

                browser.Refresh();
            }
        }
    }
}
