// Stand-in for Xilium.CefGlue, the Chromium Embedded Framework binding. The browser is a renderer and
// is not rebuilt here: this holds only the members the launcher calls. It plays the browser's part
// for requests to a registered scheme (CefRuntime.Fetch) and for loading a URL in a frame (events in
// the browser's order); it draws nothing and runs no page script.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Xilium.CefGlue
{
    public enum CefState { Default, Enabled, Disabled }

    public enum CefLogSeverity { Default, Verbose, Info, Warning, Error, Disable }

    public struct CefColor
    {
        public CefColor(byte alpha, byte red, byte green, byte blue)
        {
            A = alpha; R = red; G = green; B = blue;
        }

        public byte A, R, G, B;
    }

    public struct CefPoint
    {
        public int X, Y;
    }

    public sealed class CefMainArgs
    {
        public CefMainArgs(string[] args)
        {
            Args = args ?? new string[0];
        }

        public string[] Args { get; private set; }
    }

    public sealed class CefSettings
    {
        public bool SingleProcess { get; set; }
        public bool MultiThreadedMessageLoop { get; set; }
        public CefLogSeverity LogSeverity { get; set; }
        public string UserAgent { get; set; }
        public string ProductVersion { get; set; }
        public string LogFile { get; set; }
        public string Locale { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public string CachePath { get; set; }
        public bool CommandLineArgsDisabled { get; set; }
        public CefColor BackgroundColor { get; set; }
    }

    public sealed class CefBrowserSettings
    {
        public CefState UniversalAccessFromFileUrls { get; set; }
        public CefState WebSecurity { get; set; }
        public CefState FileAccessFromFileUrls { get; set; }
        public CefState CaretBrowsing { get; set; }
        public CefState ApplicationCache { get; set; }
        public CefState JavaScriptAccessClipboard { get; set; }
        public CefState TabToLinks { get; set; }
        public CefState JavaScriptCloseWindows { get; set; }
        public CefState LocalStorage { get; set; }
        public CefState Plugins { get; set; }
    }

    /// <summary>Switches ("--name" or "--name=value") and plain arguments of a process.</summary>
    public sealed class CefCommandLine
    {
        private readonly Dictionary<string, string> _switches = new Dictionary<string, string>();
        private readonly List<string> _arguments = new List<string>();

        internal CefCommandLine(IEnumerable<string> args)
        {
            foreach (var arg in args)
            {
                if (!arg.StartsWith("--")) { _arguments.Add(arg); continue; }
                var eq = arg.IndexOf('=');
                if (eq < 0) AppendSwitch(arg.Substring(2));
                else AppendSwitch(arg.Substring(2, eq - 2), arg.Substring(eq + 1));
            }
        }

        public Dictionary<string, string> GetSwitches()
        {
            return new Dictionary<string, string>(_switches);
        }

        public void AppendSwitch(string name)
        {
            AppendSwitch(name, "");
        }

        public void AppendSwitch(string name, string value)
        {
            _switches[name] = value;
        }

        public string[] GetArguments()
        {
            return _arguments.ToArray();
        }
    }

    public abstract class CefBrowserProcessHandler { }

    public abstract class CefRenderProcessHandler { }

    public abstract class CefClient { }

    public abstract class CefApp
    {
        protected internal virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine) { }

        protected internal virtual CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return null;
        }

        protected internal virtual CefRenderProcessHandler GetRenderProcessHandler()
        {
            return null;
        }
    }

    public static class CefRuntime
    {
        private static readonly Dictionary<string, CefSchemeHandlerFactory> Factories = new Dictionary<string, CefSchemeHandlerFactory>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Does nothing here, whereas CefGlue's Load loads libcef and fails when the library is
        /// missing or does not match the binding.
        /// </summary>
        public static void Load() { }

        /// <summary>
        /// -1 in the browser (main) process. A subprocess ("--type=..." among the arguments) has
        /// nothing to render here and ends at once with 0.
        /// </summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo)
        {
            var commandLine = new CefCommandLine(args.Args);
            string type;
            commandLine.GetSwitches().TryGetValue("type", out type);
            if (application != null) application.OnBeforeCommandLineProcessing(type ?? "", commandLine);
            return string.IsNullOrEmpty(type) ? -1 : 0;
        }

        /// <summary>
        /// Starts no browser here: settings are ignored, the handlers are fetched and dropped, and
        /// edits to the command line are lost. CEF starts its runtime from all of these.
        /// </summary>
        public static void Initialize(CefMainArgs args, CefSettings settings, CefApp application)
        {
            if (application != null)
            {
                application.OnBeforeCommandLineProcessing("", new CefCommandLine(args.Args));
                application.GetBrowserProcessHandler();
                application.GetRenderProcessHandler();
            }
        }

        /// <summary>
        /// Records nothing yet reports success, so no cross-origin rule takes effect; CEF adds the
        /// entry to its whitelist.
        /// </summary>
        public static bool AddCrossOriginWhitelistEntry(string sourceOrigin, string targetProtocol, string targetDomain, bool allowTargetSubdomains)
        {
            return true;
        }

        /// <summary>
        /// domainName is ignored, so the factory serves every URL of the scheme, whereas CEF can
        /// limit it to that domain.
        /// </summary>
        public static bool RegisterSchemeHandlerFactory(string schemeName, string domainName, CefSchemeHandlerFactory factory)
        {
            Factories[schemeName] = factory;
            return true;
        }

        public static void Shutdown()
        {
            Factories.Clear();
        }

        /// <summary>
        /// Does what the browser does for one request to a registered scheme: asks the factory for
        /// a handler, calls ProcessRequest, waits for the callback's Continue, then reads the headers
        /// and the body until ReadResponse returns false. Returns null when no factory or handler
        /// takes the request, or when ProcessRequest cancels it (returns false).
        /// </summary>
        public static CefResponse Fetch(string url, string method, string postBody, out string body)
        {
            body = null;
            CefSchemeHandlerFactory factory;
            var scheme = new Uri(url).Scheme;
            if (!Factories.TryGetValue(scheme, out factory)) return null;
            var request = new CefRequest { Url = url, Method = method ?? "GET" };
            if (postBody != null) request.PostData = new CefPostData(Encoding.UTF8.GetBytes(postBody));
            // The handler gets a null browser and frame, where CEF passes the ones making the
            // request.
            var handler = factory.Create(null, null, scheme, request);
            if (handler == null) return null;
            using (handler)
            {
                var callback = new CefCallback();
                if (!handler.ProcessRequest(request, callback)) return null;
                if (!callback.Wait(TimeSpan.FromSeconds(30))) return null;
                var response = new CefResponse();
                long length;
                string redirect;
                // The length and redirect URL are dropped. No redirect is followed, and the body
                // is read until ReadResponse returns false, whatever length was announced.
                handler.GetResponseHeaders(response, out length, out redirect);
                var output = new MemoryStream();
                int read;
                // Each read offers 4096 bytes and never waits on the callback. A handler that
                // returns true with 0 bytes read, which CEF allows while data is pending, keeps
                // this loop spinning.
                while (handler.ReadResponse(output, 4096, out read, callback)) { }
                body = Encoding.UTF8.GetString(output.ToArray());
                return response;
            }
        }
    }

    public abstract class CefSchemeHandlerFactory
    {
        protected internal abstract CefResourceHandler Create(CefBrowser browser, CefFrame frame, string schemeName, CefRequest request);
    }

    public abstract class CefResourceHandler : IDisposable
    {
        protected internal abstract bool ProcessRequest(CefRequest request, CefCallback callback);
        protected internal abstract void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl);
        protected internal abstract bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback);
        protected internal abstract bool CanGetCookie(CefCookie cookie);
        protected internal abstract bool CanSetCookie(CefCookie cookie);
        protected internal abstract void Cancel();

        protected virtual void Dispose(bool disposing) { }

        public void Dispose()
        {
            Dispose(true);
        }
    }

    public sealed class CefRequest
    {
        public string Url { get; set; }
        public string Method { get; set; }
        public CefPostData PostData { get; set; }
    }

    public sealed class CefPostData
    {
        private readonly CefPostDataElement[] _elements;

        internal CefPostData(byte[] bytes)
        {
            _elements = new[] { new CefPostDataElement(bytes) };
        }

        public CefPostDataElement[] GetElements()
        {
            return _elements;
        }
    }

    public sealed class CefPostDataElement
    {
        private readonly byte[] _bytes;

        internal CefPostDataElement(byte[] bytes)
        {
            _bytes = bytes;
        }

        public byte[] GetBytes()
        {
            return _bytes;
        }
    }

    public sealed class CefResponse
    {
        public int Status { get; set; }
        public string StatusText { get; set; }
        public string MimeType { get; set; }
    }

    public sealed class CefCallback
    {
        private readonly ManualResetEvent _continued = new ManualResetEvent(false);

        internal bool Wait(TimeSpan timeout)
        {
            return _continued.WaitOne(timeout);
        }

        public void Continue()
        {
            _continued.Set();
        }
    }

    public sealed class CefCookie { }

    public sealed class CefWindowInfo
    {
        public static CefWindowInfo Create()
        {
            return new CefWindowInfo();
        }

        public void SetAsPopup(IntPtr parentHandle, string windowName) { }
    }

    public sealed class CefBrowserHost
    {
        private readonly IntPtr _handle;

        internal CefBrowserHost(IntPtr handle)
        {
            _handle = handle;
        }

        public IntPtr GetWindowHandle()
        {
            return _handle;
        }

        /// <summary>
        /// DevTools neither open nor close here, unlike in CEF.
        /// </summary>
        public void ShowDevTools(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings browserSettings, CefPoint inspectElementAt) { }

        public void CloseDevTools() { }
    }

    public sealed class CefBrowser : IDisposable
    {
        private readonly CefBrowserHost _host;
        private readonly CefFrame _mainFrame;

        internal CefBrowser(IntPtr handle, Action<string, bool> loading)
        {
            _host = new CefBrowserHost(handle);
            _mainFrame = new CefFrame(this, loading);
        }

        public bool IsLoading { get; internal set; }

        public CefBrowserHost GetHost()
        {
            return _host;
        }

        public CefFrame GetMainFrame()
        {
            return _mainFrame;
        }

        public void ReloadIgnoreCache()
        {
            if (!string.IsNullOrEmpty(_mainFrame.Url)) _mainFrame.LoadUrl(_mainFrame.Url);
        }

        public void Dispose() { }
    }

    public sealed class CefFrame : IDisposable
    {
        private readonly CefBrowser _browser;
        private readonly Action<string, bool> _loading;

        internal CefFrame(CefBrowser browser, Action<string, bool> loading)
        {
            _browser = browser;
            _loading = loading;
        }

        public string Url { get; private set; }

        /// <summary>Navigates: the owner hears the start (true) and the end (false) of the load.</summary>
        public void LoadUrl(string url)
        {
            // The load runs on the caller's thread and ends at once, fetching nothing, not even
            // through a registered scheme. CEF loads asynchronously and reports through its load
            // handler.
            Url = url;
            _browser.IsLoading = true;
            _loading(url, true);
            _browser.IsLoading = false;
            _loading(url, false);
        }

        /// <summary>No page script runs in the stand-in.</summary>
        public void ExecuteJavaScript(string code, string url, int line) { }

        public void Dispose() { }
    }
}
