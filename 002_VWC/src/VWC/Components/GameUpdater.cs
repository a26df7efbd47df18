using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace VWC.Components
{
    internal class GameUpdater
    {
        private string update_dir = ".\\update\\";
        private string old_dir = ".\\update\\old\\";
        /// <summary>
        /// Static, so every GameUpdater instance adds its handlers to the same client.
        /// </summary>
        private static WebClient wc = new WebClient(); 

        public GameUpdater()
        {
            wc.DownloadFileCompleted += wc_DownloadFileCompleted;
            wc.DownloadProgressChanged += wc_DownloadProgressChanged;
            Helper.EnsureDirExists(update_dir);
            Helper.EnsureDirExists(old_dir);
        }

        public void Run(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                response.Close();
                Int64 fileSize = response.ContentLength;

            }
            catch (WebException)
            {
                MessageBox.Show("The file was not found on the server.");
                Application.Exit();
            }

            wc.DownloadFileAsync(new Uri(url),update_dir + "VWC.exe");
        }

        private void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesIn = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            double mbIn = bytesIn / 1048576;
            double totalMb = totalBytes / 1048576;
        }

        private void wc_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // A cancelled or failed download leaves the current executable and backup untouched.
            if (e.Cancelled || e.Error != null)
                return;

            if (File.Exists(old_dir + "VWC.exe"))
                File.Delete(old_dir + "VWC.exe");

            File.Move("VWC.exe", old_dir + "VWC.exe");
            File.Copy(update_dir + "VWC.exe", ".\\VWC.exe",true);
            VirtualWorldCycle.EvaluateJavaScript("VWC_UpdateFinished();");
        }

    }
}
