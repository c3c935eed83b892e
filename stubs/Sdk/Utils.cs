// Stand-in for the broadcaster host's SDK (not the real one): web requests, JSON, logging,
// links, and the host's per-key data storage.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace SplitMediaLabs.Xsplit.AddinFramework
{
    public static class Utils
    {
        /// <summary>"FROM=TO": a request URL that starts with FROM is sent to TO instead.</summary>
        public const string UrlMapVariable = "STREAMSDK_URL_MAP";

        public static string GenerateHttpWebRequestResponse(string url, string data, string method)
        {
            string map = Environment.GetEnvironmentVariable(UrlMapVariable);
            int split = string.IsNullOrEmpty(map) ? -1 : map.IndexOf('=');
            if (split > 0 && url.StartsWith(map.Substring(0, split)))
            {
                url = map.Substring(split + 1) + url.Substring(split);
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Proxy = null;
            if (method == "POST")
            {
                byte[] body = Encoding.UTF8.GetBytes(data ?? "");
                request.ContentType = "application/x-www-form-urlencoded";
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            try
            {
                using (WebResponse response = request.GetResponse()) return ReadBody(response);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (ex.Response) return ReadBody(ex.Response);
            }
        }

        static string ReadBody(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }

        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json); }

        public static void WriteToDebugView(string message) { Console.Error.WriteLine(message); }

        public static void WriteToDebugView(string message, string category)
        {
            Console.Error.WriteLine("[" + category + "] " + message);
        }

        public static void LogException(Exception ex) { Console.Error.WriteLine(ex); }

        public static void LogException(Exception ex, string context, string problem, string advice)
        {
            Console.Error.WriteLine(problem + " (" + context + "): " + ex.Message + ". " + advice);
        }

        public static void OpenLinkInBrowser(string url)
        {
            try
            {
                Process.Start("xdg-open", url);
            }
            catch (Exception ex)
            {
                LogException(ex, url, "The link can't be opened", "Open it in a browser.");
            }
        }
    }

    /// <summary>The host's storage: each key's data in a file of its own.</summary>
    public class AddinHost
    {
        public const string DataFolderVariable = "STREAMSDK_DATA_DIR";
        readonly string folder;

        public AddinHost()
        {
            folder = Environment.GetEnvironmentVariable(DataFolderVariable) ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamingSdk");
            Directory.CreateDirectory(folder);
        }

        string FileOf(string key) { return Path.Combine(folder, Uri.EscapeDataString(key)); }

        public string LoadShareServiceData(string key)
        {
            return File.Exists(FileOf(key)) ? File.ReadAllText(FileOf(key)) : null;
        }

        public void StoreShareServiceData(string key, string data) { File.WriteAllText(FileOf(key), data); }
    }
}
