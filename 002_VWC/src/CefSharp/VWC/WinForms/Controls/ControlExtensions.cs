using System;
using System.Windows.Forms;

namespace CefSharp.VWC.WinForms.Controls
{
    public static class ControlExtensions
    {
        public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
        {
            //If you are planning on using a similar method around your application you
            //may opt to remove the Control.InvokeRequired check, instead calling BeginInvoke
            //directly, will result in slightly nicer code.
            if (control.InvokeRequired)
            {
                // BeginInvoke queues the action and returns at once, so off the UI thread the
                // caller does not wait for it.
                control.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
