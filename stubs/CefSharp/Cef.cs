// Stand-in for embedded Chromium's global set-up (CefSharp's Cef, CefSettings, CefCustomScheme):
// it only remembers the settings and the registered schemes, which ChromiumWebBrowser reads.
using System.Collections.Generic;
using System.IO;

namespace CefSharp
{
    public static class Cef
    {
        internal static CefSettings Settings { get; private set; } = new CefSettings();

        public static void EnableHighDPISupport()
        {
        }

        public static bool Initialize(CefSettings settings, bool performDependentInitialization = true)
        {
            Settings = settings;
            return true;
        }
    }

    public class CefSettings
    {
        public string CachePath { get; set; }

        /// <summary>Command line switches; remembered, not acted on.</summary>
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        internal List<CefCustomScheme> Schemes { get; } = new List<CefCustomScheme>();

        public void RegisterScheme(CefCustomScheme scheme)
        {
            Schemes.Add(scheme);
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }

        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    /// <summary>Serves the pages of a custom scheme.</summary>
    public interface ISchemeHandlerFactory
    {
        /// <summary>The content for <paramref name="url"/>, or null when there is none.</summary>
        Stream Create(string url);
    }
}
