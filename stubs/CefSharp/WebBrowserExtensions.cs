// Stand-in for CefSharp's WebBrowserExtensions: runs a script in the browser's current page.
using System.Threading.Tasks;
using CefSharp.WinForms;

namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Queues the script on the browser's one script thread. The task completes, never on that
        /// thread, with the value of the last statement (a promise is awaited first).
        /// </summary>
        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script)
        {
            return ((ChromiumWebBrowser)browser).Evaluate(script);
        }
    }
}
