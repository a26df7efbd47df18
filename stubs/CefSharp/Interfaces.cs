// Stand-in for CefSharp's browser interfaces, handler callbacks and result types (only what the
// program uses to talk to its embedded browser).
using System;

namespace CefSharp
{
    public interface IWebBrowser
    {
    }

    /// <summary>The browser behind a control; the stand-in has no separate one and passes null.</summary>
    public interface IBrowser
    {
    }

    public interface IRequestHandler
    {
    }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);

        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    public enum KeyType
    {
        RawKeyDown
    }

    public enum CefEventFlags
    {
        None = 0
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }

        /// <summary>null, bool, int, double, string, List&lt;object&gt; for arrays, or the script's object.</summary>
        public object Result { get; set; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(string address)
        {
            Address = address;
        }

        public string Address { get; }
    }
}
