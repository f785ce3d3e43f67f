using Xilium.CefGlue;

namespace AC.Launcher
{
    /// <summary>
    /// Creates an ACSchemeHandler for each ac:// request and hands each handler's SchemeEvent on
    /// through ACSchemeEvent.
    /// </summary>
    public class ACSchemeHandlerFactory : CefSchemeHandlerFactory
    {
        public event SchemeEventHandler ACSchemeEvent;

        protected override CefResourceHandler Create(CefBrowser browser, CefFrame frame, string schemeName, CefRequest request)
        {
            var handler = new ACSchemeHandler();
            handler.SchemeEvent += (sender, e) => ACSchemeEvent?.Invoke(sender, e);
            return handler;
        }
    }
}
