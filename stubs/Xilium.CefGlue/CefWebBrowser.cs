// Stand-in for Xilium.CefGlue.WindowsForms (see CefGlue.cs): the Windows Forms control that hosts the
// browser. Loading a URL raises AddressChanged, LoadingStateChanged, LoadStart, LoadEnded and
// LoadingStateChanged again, in the browser's order; nothing is drawn.
using System;
using System.Windows.Forms;

namespace Xilium.CefGlue.WindowsForms
{
    public class LoadEventArgs : EventArgs
    {
        public LoadEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public sealed class LoadErrorEventArgs : LoadEventArgs
    {
        public LoadErrorEventArgs(string value, string messageCode) : base(value)
        {
            MessageCode = messageCode;
        }

        public string MessageCode { get; private set; }
    }

    public sealed class StatusMessageEventArgs : EventArgs
    {
        public string Value { get; set; }
    }

    public sealed class CefWebRenderProcessHandler : CefRenderProcessHandler { }

    public class CefWebBrowser : Control
    {
        public CefWebBrowser(CefBrowserSettings settings)
        {
            BrowserSettings = settings;
        }

        public CefBrowserSettings BrowserSettings { get; private set; }
        public string StartUrl { get; set; }
        public CefBrowser Browser { get; private set; }

        public event EventHandler AddressChanged;
        public event EventHandler LoadingStateChanged;
        /// <summary>
        /// StatusMessage and LoadError are never raised in this stub, while the real control raises
        /// them for status text and failed loads.
        /// </summary>
        public event EventHandler<StatusMessageEventArgs> StatusMessage;
        public event EventHandler<LoadEventArgs> LoadStart;
        public event EventHandler<LoadEventArgs> LoadEnded;
        public event EventHandler<LoadErrorEventArgs> LoadError;

        /// <summary>The browser is created with the control's window and opens StartUrl.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Browser is set at once here; in the real control it is created asynchronously and
            // stays null until creation is reported.
            Browser = new CefBrowser(Handle, OnLoading);
            if (!string.IsNullOrEmpty(StartUrl)) Browser.GetMainFrame().LoadUrl(StartUrl);
        }

        private void OnLoading(string url, bool starting)
        {
            if (starting)
            {
                AddressChanged?.Invoke(this, EventArgs.Empty);
                LoadingStateChanged?.Invoke(this, EventArgs.Empty);
                LoadStart?.Invoke(this, new LoadEventArgs(url));
            }
            else
            {
                LoadEnded?.Invoke(this, new LoadEventArgs(url));
                LoadingStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
