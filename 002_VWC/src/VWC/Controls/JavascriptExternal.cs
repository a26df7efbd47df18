/*
 * Exposes UI and game actions as public methods, each forwarding to the VirtualWorldCycle
 * singleton, its Game, Player or Route, or to WinForms dialogs and processes. Methods that use
 * GetRoute depend on a route existing, and Game only creates one once a game.php URL has been
 * seen.
 */
using CefSharp;
using System.Diagnostics;
using System.Windows.Forms;
using VWC.Components;

namespace VWC.Controls
{
    public class JavaScriptExternal
    {
        public void showMessage(string msg) {
            MessageBox.Show(msg);
        }

        public bool toggleDebug()
        {
            VirtualWorldCycle.getSingleton().ToggleDebug();
            return true;
        }

        public void changeWatt(int cw)
        {
            VirtualWorldCycle.getSingleton().GetPlayer().changeTargetWatt(cw);
        }

        /// <summary>
        /// Body values go to the shared Player, so they also apply to later routes; the token and
        /// timezone go to the current Route only.
        /// </summary>
        public void setRouteParams(double user_kg, double user_cm, string strava_token, int timezoneVirtual)
        {
            VirtualWorldCycle.getSingleton().GetPlayer().SetUserParams(user_kg,user_cm);
            VirtualWorldCycle.getSingleton().GetGame().GetRoute().SetUserStravaToken(strava_token);
            VirtualWorldCycle.getSingleton().GetGame().GetRoute().SetTimezoneVirtual(timezoneVirtual);
        }

        public void goMainScreen()
        {
            VirtualWorldCycle.getSingleton().GetGame().ChangeGameState(GameState.MainPage);
        }

        /// <summary>
        /// Always stops the ride. Only when save is true is the ride named, written as GPX,
        /// uploaded to Strava and returned as JSON; otherwise an empty string is returned. A failed
        /// upload shows a message, but the JSON is still returned.
        /// </summary>
        public string endRide(bool save = false, string title = "No Title")
        {
            string ret = "";
            Game game = VirtualWorldCycle.getSingleton().GetGame();
            game.GetRoute().Stop();
            if (save)
            {
                game.GetRoute().SetRouteName(title);
                game.GetRoute().SaveRouteToGPXFile();
                if (!game.GetRoute().UploadFileToStrava())
                    MessageBox.Show("Error uploading to Strava");

                ret = game.GetRoute().RideToJSON();
            }

            return ret;
        }

        public string getSetting(string key)
        {
            // Returns null for an unknown key.
            return VirtualWorldCycle.getSingleton().GetSettings().getEntryString(key);
        }

        public int getTimeElapsed()
        {
            return VirtualWorldCycle.getSingleton().GetGame().GetRoute().GetTotalTimeElapsed();
        }

        public void quitApplication(bool askquestion)
        {
            VirtualWorldCycle.getSingleton().CloseApplication(askquestion);
        }

        public void restartApplication(bool askquestion)
        {
            Application.Restart();
        }

        public void error(string errorstr)
        {
            DialogResult result = MessageBox.Show(errorstr);
            VirtualWorldCycle.getSingleton().DebugOutput(errorstr);
        }

        public void startUpdate(string url)
        {
            GameUpdater gl = new GameUpdater();
            gl.Run(url);
        }

        public void openExternalBrowser(string url)
        {
            System.Uri uri;
            // Only absolute http and https URLs are passed to Process.Start; any other input is
            // ignored, so local paths and other schemes are not launched.
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out uri) ||
                (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps))
                return;
            Process.Start(uri.AbsoluteUri);
        }
    }
}
