/*
 * Runs shortcut keys for the app, but only when keyboard focus in the page is outside a text or
 * password field. Each key event starts a script that checks the focused element. The shortcut is
 * chosen only after that script finishes, in a continuation. On a raw key-down, F11 toggles
 * fullscreen, X closes the application, R reloads the browser in debug mode, and Esc shows the
 * menu. Both handlers return false, so CEF and the page still receive every key.
 */
using System;
using System.Threading.Tasks;
using CefSharp.WinForms;
using System.Windows.Forms;
using CefSharp;

public class KeyboardHandler : IKeyboardHandler
{
    /// <summary>
    /// Windows virtual-key codes, compared against windowsKeyCode.
    /// </summary>
    const int KEY_F11 = 0x7A;
    const int KEY_ESC = 0x1B;
    const int KEY_R = 0x52;
    const int KEY_T = 0x54;
    const int KEY_X = 0x58;
    
    public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
    {
        // The script runs in the singleton's browser, not the browserControl passed in. It yields
        // true when the focused element's type is neither "text" nor "password".
        Task<JavascriptResponse> script = VWC.VirtualWorldCycle.getSingleton().GetBrowser().EvaluateScriptAsync(" !(document.activeElement.type==\"text\" || document.activeElement.type==\"password\") ");
        script.ContinueWith(t =>
        {
            // If the script fails, Success is false and the key is ignored.
            if(t.Result.Success == true)
            {
                if ((Boolean)t.Result.Result == true)
                {
                    if (type == CefSharp.KeyType.RawKeyDown)
                    {
                        switch (windowsKeyCode)
                        {
                            case KEY_F11:
                                VWC.VirtualWorldCycle.getSingleton().ToggleFullscreen();
                                break;
                            case KEY_X:
                                VWC.VirtualWorldCycle.getSingleton().CloseApplication(true);
                                break;
                            case KEY_R:
                                if (VWC.VirtualWorldCycle.getSingleton().isDebugMode())
                                    VWC.VirtualWorldCycle.getSingleton().ReloadBrowser();
                                break;
                            case KEY_ESC:
                                VWC.VirtualWorldCycle.getSingleton().showMenu(true, false);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }
        );
        // This returns before the script's answer arrives, so the key can never be consumed here.
        return false;
    }

    public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
    {
        return false;
    }
}
