/*
 * Sets up CEF and then runs the main window. The disk cache goes under the local application data
 * folder, and the application cache and session storage are switched off. The "resources" scheme
 * is served from a local folder. An optional "/URL" first argument sets the start address. Any
 * exception from setup or from the window's run is shown in a message box.
 */
using System;
using System.Windows.Forms;
using CefSharp;
using VWC;
using CefSharp.SchemeHandler;
using System.IO;

namespace VWC
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                Cef.EnableHighDPISupport();
                
                var settings = new CefSettings()
                {
                    //By default CefSharp will use an in-memory cache, you need to specify a Cache Folder to persist data
                    CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"CefSharp\Cache")
                };
                //Disable some caching types
                settings.CefCommandLineArgs.Add("disable-application-cache", "1");
                settings.CefCommandLineArgs.Add("disable-session-storage", "1");

                settings.RegisterScheme(new CefCustomScheme
                {
                    SchemeName = "resources",
                    SchemeHandlerFactory = new FolderSchemeHandlerFactory(
                        rootFolder: @".\resources\",
                        hostName: "resources",
                        defaultPage: "index.html"
                    )
                });


                //Perform dependent initialization of CEF 
                Cef.Initialize(settings, performDependentInitialization: true);
                // The address stays empty when there are no arguments or the first one lacks the
                // prefix.
                string url = "";
                if (args.Length > 0)
                {
                    if (args[0].StartsWith("/URL"))
                    {
                        url = args[0].Substring(4);
                    }
                }

                VirtualWorldCycle mf = new VirtualWorldCycle(url);

                // This blocks until the main form closes.
                Application.Run(mf);
            }
            catch (Exception e)
            {
                MessageBox.Show("An error has occured: \n" + e.ToString()+"\n"+e.StackTrace);
            }
        }


    }
}
