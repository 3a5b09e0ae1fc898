/*
 * Optional redirections read from the program's app config (appSettings). A key "host:NAME" gives
 * the address to connect to instead of host NAME, and "url:URL" the address to fetch instead of
 * URL; without such a key the code keeps its own target.
 */
using System.Configuration;

namespace BraroTo
{
    internal static class Settings
    {
        public static string Get(string key, string fallback)
        {
            string v = null;
            try { v = ConfigurationManager.AppSettings[key]; } catch { }
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        public static string Host(string name) { return Get("host:" + name, name); }
        public static string Url(string url) { return Get("url:" + url, url); }
    }
}
