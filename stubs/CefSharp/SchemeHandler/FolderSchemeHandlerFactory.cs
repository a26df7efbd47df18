// Stand-in for CefSharp's FolderSchemeHandlerFactory: serves <scheme>://<hostName>/<path> from a
// folder relative to the working directory (either path separator), defaultPage for an empty path.
using System;
using System.IO;

namespace CefSharp.SchemeHandler
{
    public class FolderSchemeHandlerFactory : ISchemeHandlerFactory
    {
        private readonly string rootFolder;
        private readonly string hostName;
        private readonly string defaultPage;

        public FolderSchemeHandlerFactory(string rootFolder, string hostName = null, string defaultPage = "index.html")
        {
            this.rootFolder = rootFolder.Replace('\\', Path.DirectorySeparatorChar);
            this.hostName = hostName;
            this.defaultPage = defaultPage;
        }

        public Stream Create(string url)
        {
            Uri uri = new Uri(url);
            if (hostName != null && !string.Equals(uri.Host, hostName, StringComparison.OrdinalIgnoreCase))
                return null;
            string page = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            string file = Path.Combine(Path.GetFullPath(rootFolder), page.Length == 0 ? defaultPage : page);
            // A missing file gives null here, while CefSharp's FolderSchemeHandlerFactory answers
            // with a "File Not Found" error response.
            return File.Exists(file) ? File.OpenRead(file) : null;
        }
    }
}
