/*
 * Fills the page's email and password fields with the stored Username and Password settings by
 * running a script in the browser; the script does nothing if no email field exists.
 */
using System;
using CefSharp;
using VWC.Controls;

namespace VWC.Components
{
    public class LoginScreen
    {
        static public void CheckLogin()
        {
            Settings set = VirtualWorldCycle.getSingleton().GetSettings();
            string js = "if (document.getElementById('email')!=null) {";
            js += "document.getElementById('email').value='" + EscapeForScript(set.getEntryString("Username")) + "';";
            js += "document.getElementById('password').value='" + EscapeForScript(set.getEntryString("Password")) + "';";
            js += "}";
            VirtualWorldCycle.getSingleton().GetBrowser().EvaluateScriptAsync(js);
        }

        private static string EscapeForScript(string value)
        {
            if (value == null)
                return "";
            // Backslashes are doubled first, so the backslashes added for quotes and line breaks
            // aren't doubled again; O'Neil becomes O\'Neil inside the single-quoted literal.
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
