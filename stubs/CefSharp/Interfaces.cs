// Stand-in for CefSharp's browser interfaces, handler callbacks and result types (only what the
// program uses to talk to its embedded browser).
using System;

namespace CefSharp
{
    public interface IWebBrowser
    {
        string Address { get; }

        bool IsBrowserInitialized { get; }

        IKeyboardHandler KeyboardHandler { get; set; }

        IRequestHandler RequestHandler { get; set; }

        void Load(string url);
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
        RawKeyDown,
        KeyDown,
        KeyUp,
        Char
    }

    [Flags]
    public enum CefEventFlags
    {
        None = 0,
        CapsLockOn = 1 << 0,
        ShiftDown = 1 << 1,
        ControlDown = 1 << 2,
        AltDown = 1 << 3
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }

        /// <summary>null, bool, int, double, string, List&lt;object&gt; for arrays, or the script's object.</summary>
        public object Result { get; set; }

        public string Message { get; set; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public AddressChangedEventArgs(string address)
        {
            Address = address;
        }

        public string Address { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(string url, int httpStatusCode)
        {
            Url = url;
            HttpStatusCode = httpStatusCode;
        }

        public string Url { get; }

        public int HttpStatusCode { get; }
    }
}
