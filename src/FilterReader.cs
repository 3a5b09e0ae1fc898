/*
 * Gathers evidence of content filtering from several independent sources and combines it into one
 * FilterData. Read runs the checks in a fixed order: TLS handshakes to two public sites, the root
 * certificate stores, installed-program registry entries, running processes, the user's proxy
 * settings, an IP-information lookup and the DNS servers of enabled adapters. Each source whose
 * text matches a provider keyword through Match leaves its own provider string, and Decide weighs
 * these strings to set the provider, the scope and the notes. Every source after the TLS probes
 * has its own try block, and Tls catches its own errors, so one failing check leaves the rest
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace BraroTo
{
    internal class FilterData
    {
        public bool Intercepted;
        public bool HttpsChecked;
        public string Provider = "";
        public string Scope = "";
        /// <summary>
        /// Only meaningful when Intercepted is set; Read copies the handshake's chain result into
        /// it at that moment.
        /// </summary>
        public bool InterceptTrusted = true;
        public string Issuer = "";
        /// <summary>
        /// Each entry is a certificate's organisation or common name plus its expiry month and
        /// year, without duplicates.
        /// </summary>
        public List<string> Certs = new List<string>();
        /// <summary>
        /// Holds both uninstall display names and running process names with ".exe" appended.
        /// </summary>
        public List<string> Software = new List<string>();
        public string Isp = "";
        public string Dns = "";
        public string Proxy = "";
        public List<Note> Notes = new List<Note>();
    }

    internal static class FilterReader
    {
        /// <summary>
        /// Each row holds a display label at index 0 and search keywords from index 1 on; the label
        /// itself is never searched, and row order decides which provider wins when text holds
        /// keywords of several.
        /// </summary>
        private static readonly string[][] Providers =
        {
            new string[]{ "נטפרי (NetFree)", "netfree", "נטפרי", "נט פרי" },
            new string[]{ "רימון", "rimon", "רימון" },
            new string[]{ "נתיב", "netiv", "נתיב" },
            new string[]{ "אתרוג", "etrog", "אתרוג" },
        };

        /// <summary>
        /// Returns the label of the first row with any keyword appearing as a substring of the
        /// lower-cased text, or an empty string for null, empty or unmatched text; Latin keywords
        /// are stored lower-case, so input case does not matter.
        /// </summary>
        private static string Match(string text)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            string lw = text.ToLowerInvariant();
            foreach (string[] p in Providers)
            {
                for (int i = 1; i < p.Length; i++) { if (lw.Contains(p[i])) { return p[0]; } }
            }
            return "";
        }

        public static FilterData Read()
        {
            FilterData f = new FilterData();
            string fromHttps = "", fromCert = "", fromSoft = "", fromIsp = "", fromProxy = "";

            // Each probe pairs a host with a regex its genuine issuer or root should match; a
            // mismatch means another authority signed the certificate this client received.
            string[][] probes = { new string[] { "www.google.com", "google trust services" }, new string[] { "www.bing.com", "microsoft|digicert" } };
            foreach (string[] probe in probes)
            {
                string issuer, root;
                bool ok;
                // A probe that could not connect or capture an issuer is skipped and does not set
                // HttpsChecked.
                if (Tls(probe[0], out issuer, out root, out ok))
                {
                    f.HttpsChecked = true;
                    LicenseReader.Diag.AppendLine("Filter TLS " + probe[0] + ": issuer=" + issuer + " root=" + root + " trusted=" + ok);
                    // Issuer and root are joined so the expected pattern may appear in either one.
                    if (!Regex.IsMatch(issuer + " " + root, probe[1], RegexOptions.IgnoreCase))
                    {
                        f.Intercepted = true;
                        f.InterceptTrusted = ok;
                        f.Issuer = Name(issuer);
                        fromHttps = Match(issuer + " " + root);
                        // The first intercepted probe ends the loop; a later probe would only
                        // repeat the evidence.
                        break;
                    }
                }
            }

            foreach (StoreLocation loc in new StoreLocation[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                try
                {
                    X509Store store = new X509Store(StoreName.Root, loc);
                    // OpenExistingOnly makes a missing store throw, which the catch below turns
                    // into skipping that location.
                    store.Open(OpenFlags.OpenExistingOnly);
                    foreach (X509Certificate2 c in store.Certificates)
                    {
                        string provider = Match(c.Subject);
                        // A certificate without a keyword still counts when interception was seen
                        // and its subject contains the intercepting issuer's name, so an
                        // unidentified filter's root is still listed.
                        if (provider.Length == 0 && f.Intercepted && f.Issuer.Length > 0 && c.Subject.IndexOf(f.Issuer, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            provider = f.Issuer;
                        }
                        if (provider.Length == 0) { continue; }
                        string entry = Name(c.Subject) + " (עד " + c.NotAfter.ToString("MM/yyyy") + ")";
                        if (!f.Certs.Contains(entry)) { f.Certs.Add(entry); }
                        // Only keyword matches feed fromCert; certificates found through the
                        // issuer name are listed but do not name a provider.
                        if (fromCert.Length == 0 && Match(c.Subject).Length > 0) { fromCert = Match(c.Subject); }
                    }
                    store.Close();
                }
                catch { }
            }

            // Both registry views and both hives are read, so 64-bit and 32-bit installers are
            // found in machine-wide and per-user lists; duplicates are dropped by display name.
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            RegistryHive[] hives = { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            foreach (RegistryView view in views)
                foreach (RegistryHive hive in hives)
                {
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey uninst = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            if (uninst == null) { continue; }
                            foreach (string sub in uninst.GetSubKeyNames())
                            {
                                using (RegistryKey app = uninst.OpenSubKey(sub))
                                {
                                    if (app == null) { continue; }
                                    string nm = Hw.Str(app.GetValue("DisplayName"));
                                    string pub = Hw.Str(app.GetValue("Publisher"));
                                    // Publisher is matched along with the display name, so a
                                    // program whose name lacks a keyword is still found through
                                    // its publisher.
                                    string provider = Match(nm + " " + pub);
                                    if (provider.Length == 0 || nm.Length == 0) { continue; }
                                    if (!f.Software.Contains(nm)) { f.Software.Add(nm); }
                                    if (fromSoft.Length == 0) { fromSoft = provider; }
                                }
                            }
                        }
                    }
                    catch { }
                }

            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    string provider = Match(p.ProcessName);
                    if (provider.Length == 0) { continue; }
                    string exe = p.ProcessName + ".exe";
                    if (!f.Software.Contains(exe)) { f.Software.Add(exe); }
                    if (fromSoft.Length == 0) { fromSoft = provider; }
                }
            }
            catch { }

            try
            {
                using (RegistryKey ps = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (ps != null)
                    {
                        object autoConfig = ps.GetValue("AutoConfigURL");
                        // Hw.Long gives -1 for a missing value, so the manual proxy server is read
                        // only when ProxyEnable is exactly 1.
                        string proxy = Hw.Long(ps.GetValue("ProxyEnable")) == 1 ? Hw.Str(ps.GetValue("ProxyServer")) : "";
                        // An automatic-configuration script URL takes precedence over the manual
                        // proxy server.
                        f.Proxy = autoConfig != null && Hw.Str(autoConfig).Length > 0 ? Hw.Str(autoConfig) : proxy;
                        fromProxy = Match(f.Proxy);
                    }
                }
            }
            catch { }

            try
            {
                // Asks a public IP-information service which network the public address belongs
                // to; connect and read each time out after seven seconds.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Settings.Url("https://ipinfo.io/json"));
                req.Timeout = 7000;
                req.ReadWriteTimeout = 7000;
                req.UserAgent = "TORRAVIO-Support";
                req.Accept = "application/json";
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    JavaScriptSerializer json = new JavaScriptSerializer();
                    Dictionary<string, object> info = json.DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>;
                    object org;
                    if (info != null && info.TryGetValue("org", out org))
                    {
                        // Strips a leading autonomous system number, so "AS64500 Example Net"
                        // becomes "Example Net".
                        f.Isp = Regex.Replace(Hw.Str(org), @"^AS\d+\s+", "");
                    }
                    fromIsp = Match(f.Isp);
                }
            }
            catch (Exception e) { LicenseReader.Diag.AppendLine("Filter ISP: " + e.Message); }

            try
            {
                List<string> dns = new List<string>();
                // Adapters without configured DNS return null for the array and are skipped.
                foreach (System.Management.ManagementObject o in Hw.Wmi("SELECT DNSServerSearchOrder FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
                {
                    string[] servers = o["DNSServerSearchOrder"] as string[];
                    if (servers == null) { continue; }
                    foreach (string s in servers) { if (!dns.Contains(s)) { dns.Add(s); } }
                }
                // Servers are deduplicated across adapters in discovery order and at most three
                // are kept.
                f.Dns = string.Join(", ", dns.Take(3));
            }
            catch { }

            Decide(f, fromHttps, fromCert, fromSoft, fromIsp, fromProxy);
            return f;
        }

        /// <summary>
        /// Software and proxy hits mean filtering on the device. A line-level provider comes from
        /// the ISP name, or from the TLS issuer only when there is no device evidence. For example,
        /// an ISP match with nothing on the device gives the line label; installed software plus an
        /// intercepting issuer and no ISP match gives the device label alone.
        /// </summary>
        private static void Decide(FilterData f, string https, string cert, string soft, string isp, string proxy)
        {
            bool onDevice = soft.Length > 0 || proxy.Length > 0;
            string network = isp.Length > 0 ? isp : (https.Length > 0 && !onDevice ? https : "");
            // Provider priority is software, proxy, TLS issuer, ISP, then certificate store.
            f.Provider = new string[] { soft, proxy, https, isp, cert }.FirstOrDefault(x => x.Length > 0) ?? "";
            // An interception with no device evidence counts as line filtering even when no
            // provider was identified.
            bool onLine = network.Length > 0 || (f.Intercepted && !onDevice);
            f.Scope = onLine && onDevice ? "קו ומחשב" : onDevice ? "מחשב" : onLine ? "קו" : "";

            // Interception with no provider from any source gets a placeholder label and an
            // Unknown note naming the intercepting issuer.
            if (f.Provider.Length == 0 && f.Intercepted)
            {
                f.Provider = "סינון לא מזוהה";
                f.Notes.Add(new Note(Level.Unknown, "החיבור המאובטח עובר דרך תעודה של \"" + f.Issuer + "\" ולא דרך התעודה המקורית של האתר. זה סימן לסינון או לאנטי-וירוס שבודק תעבורה."));
            }
            // Warns when the intercepting certificate's chain failed to validate on this machine.
            if (f.Intercepted && !f.InterceptTrusted)
            {
                f.Notes.Add(new Note(Level.Warn, "תעודת הסינון לא מותקנת במחשב. אתרים מאובטחים ותוכנות יציגו שגיאות אבטחה או לא יתחברו."));
            }
            // Reached only when the certificate store is the sole provider evidence: a completed
            // HTTPS check saw no interception and no scope was found.
            if (f.Provider.Length > 0 && cert.Length > 0 && !f.Intercepted && f.HttpsChecked && f.Scope == "")
            {
                f.Notes.Add(new Note(Level.Unknown, "תעודת " + cert + " מותקנת, אבל הקו הנוכחי לא מסונן דרכה. ייתכן שהמחשב עבר לקו אחר."));
            }
            // When neither a TLS probe nor the IP lookup succeeded, results rest on local checks
            // alone and a note says so.
            if (!f.HttpsChecked && f.Isp.Length == 0)
            {
                f.Notes.Add(new Note(Level.Unknown, "אין חיבור לאינטרנט, ולכן נבדקו רק התעודות והתוכנות שבמחשב."));
            }
        }

        private static bool Tls(string host, out string issuer, out string root, out bool chainOk)
        {
            issuer = root = "";
            chainOk = false;
            string iss = "", rt = "";
            bool ok = false;
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult c = tcp.BeginConnect(Settings.Host(host), 443, null, null);
                    // A connect that does not finish within six seconds returns false.
                    if (!c.AsyncWaitHandle.WaitOne(6000)) { return false; }
                    tcp.EndConnect(c);
                    tcp.ReceiveTimeout = 6000;
                    tcp.SendTimeout = 6000;
                    using (SslStream ssl = new SslStream(tcp.GetStream(), false, delegate(object s, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
                    {
                        if (cert != null) { iss = cert.Issuer; }
                        // The last chain element is the root end of the chain as Windows built it.
                        if (chain != null && chain.ChainElements.Count > 0) { rt = chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Subject; }
                        // chainOk looks only at chain errors and ignores name mismatches, so an
                        // intercepting certificate chaining to an installed root counts as
                        // trusted.
                        ok = (errors & SslPolicyErrors.RemoteCertificateChainErrors) == 0;
                        // Rejecting on any error makes the handshake throw for untrusted
                        // certificates; the values captured above survive that and are returned
                        // after the catch.
                        return errors == SslPolicyErrors.None;
                    }))
                    {
                        // Only TLS 1.2 is offered and revocation is not checked.
                        ssl.AuthenticateAsClient(host, null, System.Security.Authentication.SslProtocols.Tls12, false);
                    }
                }
            }
            catch (Exception e) { LicenseReader.Diag.AppendLine("Filter TLS " + host + ": " + e.Message); if (iss.Length == 0) { return false; } }
            issuer = iss;
            root = rt;
            chainOk = ok;
            // True whenever an issuer was captured, whether or not the handshake completed.
            return iss.Length > 0;
        }

        /// <summary>
        /// Returns the O= value of a distinguished name, else its CN= value, else the whole string;
        /// quoted values keep their commas, so CN=Root, O="Example, Ltd" gives Example, Ltd.
        /// </summary>
        private static string Name(string dn)
        {
            Match m = Regex.Match(dn ?? "", @"(?:^|,\s*)O=(""[^""]+""|[^,]+)");
            if (m.Success) { return m.Groups[1].Value.Trim('"', ' '); }
            m = Regex.Match(dn ?? "", @"(?:^|,\s*)CN=(""[^""]+""|[^,]+)");
            return m.Success ? m.Groups[1].Value.Trim('"', ' ') : (dn ?? "");
        }
    }
}
