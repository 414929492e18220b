// Stand-in for CyberSign.Sign.Common, which no registry here serves: the CA feed download and the updater start.
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;

namespace CyberSign.Sign.Common
{
    public static class Information
    {
        public static string DownloadString(string url)
        {
            using (var client = new WebClient())
                return client.DownloadString(url);
        }
    }

    public static class AutoUpdate
    {
        /// <summary>Starts autoUpd.exe beside the program; false when it is not there.</summary>
        public static bool Update()
        {
            string updater = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "autoUpd.exe");
            if (!File.Exists(updater))
                return false;
            Process.Start(updater);
            return true;
        }
    }
}
