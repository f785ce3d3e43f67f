using Xilium.CefGlue;

namespace AC.Launcher
{
    /// <summary>The browser client of the developer tools window.</summary>
    internal sealed class DevToolsWebClient : CefClient
    {
    }
}
