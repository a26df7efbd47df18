using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using CefSharp.VWC.WinForms.Controls;
using VWC.Components;
using VWC.Controls;

namespace VWC
{
    /// <summary>
    /// The main window: hosts the browser that shows the game site and joins it to the Game, the
    /// settings and the log. Only one instance exists; every part reaches it through getSingleton.
    /// </summary>
    public class VirtualWorldCycle : Form
    {
        private static VirtualWorldCycle singleton = null;
        private Logger logger;
        private Settings settings;
        private ChromiumWebBrowser browser;
        private Game game;
        private bool debugMode = false;
        private bool fullscreen = false;
        /// <summary>
        /// Watt override, just for debug: replaces the measured power while it is 0 or more.
        /// </summary>
        private double powerOverrideValue = -1;

        public VirtualWorldCycle(string url)
        {
            // Settings, ANT and Game log through the singleton while they are built.
            singleton = this;
            logger = new Logger();
            settings = new Settings();
            settings.readSettings(Path.Combine(Application.StartupPath, "settings.xml"));

            Text = "VirtualWorldCycle";
            Width = 1280;
            Height = 800;
            ContextMenuStrip = new ContextMenuStrip();
            ContextMenuStrip.Items.Add("Fullscreen (F11)", null, (s, e) => ToggleFullscreen());
            ContextMenuStrip.Items.Add("Quit (X)", null, (s, e) => CloseApplication(true));

            // Without a /URL argument the start page comes from the resources scheme.
            browser = new ChromiumWebBrowser(url.Length > 0 ? url : "resources://resources/");
            browser.Dock = DockStyle.Fill;
            browser.KeyboardHandler = new KeyboardHandler();
            browser.RequestHandler = new CustomResourceRequestHandler();
            browser.RegisterAsyncJsObject("external", new JavaScriptExternal());
            // The game state follows the address before the page's scripts run, so game.php
            // finds its Route.
            browser.AddressChanged += (s, e) => game.UpdateGameState(e.Address);
            browser.FrameLoadEnd += (s, e) => LoginScreen.CheckLogin();
            Controls.Add(browser);

            game = new Game();
        }

        public static VirtualWorldCycle getSingleton()
        {
            return singleton;
        }

        public ChromiumWebBrowser GetBrowser()
        {
            return browser;
        }

        public Game GetGame()
        {
            return game;
        }

        public Player GetPlayer()
        {
            return game.GetPlayer();
        }

        public Settings GetSettings()
        {
            return settings;
        }

        /// <summary>
        /// Loads a page of the site; a bare page name is taken relative to the current address.
        /// </summary>
        public void LoadPage(string page)
        {
            this.InvokeOnUiThreadIfRequired(() => browser.Load(new Uri(new Uri(browser.Address), page).ToString()));
        }

        public void ReloadBrowser()
        {
            this.InvokeOnUiThreadIfRequired(() => browser.Reload());
        }

        public void GoFullscreen(bool on)
        {
            this.InvokeOnUiThreadIfRequired(() =>
            {
                fullscreen = on;
                FormBorderStyle = on ? FormBorderStyle.None : FormBorderStyle.Sizable;
                WindowState = on ? FormWindowState.Maximized : FormWindowState.Normal;
            });
        }

        public void ToggleFullscreen()
        {
            this.InvokeOnUiThreadIfRequired(() => GoFullscreen(!fullscreen));
        }

        /// <summary>
        /// Shows or hides the app menu. The second flag is passed by the keyboard handler only;
        /// what it stands for is not known, so it is not used.
        /// </summary>
        public void showMenu(bool show, bool unused)
        {
            this.InvokeOnUiThreadIfRequired(() =>
            {
                if (show)
                    ContextMenuStrip.Show(this, new System.Drawing.Point(0, 0));
                else
                    ContextMenuStrip.Close();
            });
        }

        public void CloseApplication(bool askquestion)
        {
            this.InvokeOnUiThreadIfRequired(() =>
            {
                if (askquestion && MessageBox.Show(this, "Quit VirtualWorldCycle?", "VirtualWorldCycle", MessageBoxButtons.YesNo) != DialogResult.Yes)
                    return;
                Close();
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            game.Shutdown();
            base.OnFormClosed(e);
        }

        public bool isDebugMode()
        {
            return debugMode;
        }

        public void ToggleDebug()
        {
            debugMode = !debugMode;
        }

        public double getPowerOverrideValue()
        {
            return powerOverrideValue;
        }

        /// <summary>
        /// Called from the timer, the browser and the ANT threads at once, so writes are serialised.
        /// </summary>
        public void DebugOutput(string text)
        {
            lock (logger)
            {
                logger.LogDebug(text);
            }
        }

        public void LogErrorMessage(string text)
        {
            lock (logger)
            {
                logger.LogError(text);
            }
        }

        /// <summary>
        /// Runs a script on the page and ignores the result; does nothing while there is no page.
        /// </summary>
        public static void EvaluateJavaScript(string js)
        {
            if (singleton == null || singleton.browser == null || !singleton.browser.IsBrowserInitialized)
                return;
            singleton.browser.EvaluateScriptAsync(js);
        }

        /// <summary>
        /// Numbers exchanged with the page use "." as the decimal mark and no grouping.
        /// </summary>
        public static IFormatProvider GetFormatProvider()
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
