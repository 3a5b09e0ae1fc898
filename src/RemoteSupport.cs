/*
 * Runs a bundled RustDesk client for a remote-support session and falls back through stages when
 * its server can't be reached. The support EXE can carry a text trailer near its end, read once
 * into Config, giving server host, key, app name and optionally the length of a RustDesk EXE
 * placed just before the trailer; WriteConfigured produces such copies. Start probes the private
 * server, extracts the client to a temp folder, moves the customer's RustDesk config aside, makes
 * a random password, then runs a hidden server for the first stage, and Advance steps on to
 * public, TCP-only and AnyDesk. Stop and RecoverIfNeeded kill the processes this session started
 * and put the saved config back, guided by a state file written at backup time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BraroTo
{
    // RustDesk embedded in the support EXE: the client EXE (optional) followed by a trailer line
    // with the TORRAVIO server settings (host|key|app name|client length|END).
    internal static class RemoteSupport
    {
        public const string RustDeskVersion = "1.5.0";

        /// <summary>
        /// Trailer tag. ReadConfig and WriteConfigured both search for it with a newline in front,
        /// so it only counts at the start of a line.
        /// </summary>
        private const string Marker = "BSDRD2|";
        /// <summary>
        /// Filled lazily by Config from this assembly's file and never reset, so the trailer is
        /// read once per process.
        /// </summary>
        private static RemoteConfig cfg;
        /// <summary>
        /// PIDs of RustDesk-named processes that existed just before our launch; Ours treats
        /// anything not in this set as started by this session. It is null before the first start
        /// and after Stop, and Ours then falls back to a path test.
        /// </summary>
        private static HashSet<int> before;
        private static string installedExe = ""; // set when we attach to an installed RustDesk service
        /// <summary>
        /// Last tail of --get-id output that was logged, so repeated polls only log when the output
        /// changes.
        /// </summary>
        private static string lastGetIdLog = "";

        public static RemoteConfig Config
        {
            get
            {
                if (cfg == null) cfg = ReadConfig(Assembly.GetExecutingAssembly().Location);
                return cfg;
            }
        }

        /// <summary>
        /// All extracted files and the session state file live in this per-user temp subfolder.
        /// </summary>
        private static string Dir { get { return Path.Combine(Path.GetTempPath(), "TORRAVIO-Support"); } }
        private static string Exe { get { return Path.Combine(Dir, Config.AppName + ".exe"); } }
        private static string State { get { return Path.Combine(Dir, "session.state"); } }
        /// <summary>
        /// RustDesk's per-user config folder is named after the app name, so a configured copy with
        /// its own name uses its own folder.
        /// </summary>
        private static string ConfigDir { get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Config.AppName), "config"); } }
        private static string MainFile { get { return Path.Combine(ConfigDir, Config.AppName + ".toml"); } }     // written by RustDesk on startup
        private static string OptionsFile { get { return Path.Combine(ConfigDir, Config.AppName + "2.toml"); } }    // options file

        /// <summary>
        /// Reads at most the last 4096 bytes and finds the last newline followed by the tag. The
        /// text after it is split on '|' and needs five fields, the fifth starting with END.
        /// Otherwise, and on any I/O error, a default RemoteConfig comes back. Example: a
        /// 10,000-byte file whose newline sits at index 4000 of the 4096-byte tail and declares
        /// length 2000 gives ClientOffset = 10000 - 4096 + 4000 - 2000 = 7904, so the client ends
        /// exactly where the trailer's newline begins.
        /// </summary>
        public static RemoteConfig ReadConfig(string path)
        {
            RemoteConfig c = new RemoteConfig();
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    // Files shorter than 4096 bytes are read whole, and the trailer must fit
                    // inside this window.
                    int tail = (int)Math.Min(4096, fs.Length);
                    fs.Seek(-tail, SeekOrigin.End);
                    byte[] tb = new byte[tail];
                    fs.Read(tb, 0, tail);
                    int at = LastIndex(tb, Encoding.ASCII.GetBytes("\n" + Marker));
                    if (at < 0) return c;

                    // Skips the newline and the seven-character tag to land on the host field.
                    int textStart = at + 1 + Marker.Length;
                    string text = Encoding.UTF8.GetString(tb, textStart, tail - textStart);
                    string[] f = text.Split('|');
                    // The written trailer ends with "END\n", so the last field is tested with
                    // StartsWith rather than equality.
                    if (f.Length < 5 || !f[4].StartsWith("END")) return c;
                    c.Host = f[0].Trim();
                    c.Key = f[1].Trim();
                    // An empty app name keeps the default that RemoteConfig already holds.
                    if (f[2].Trim().Length > 0) c.AppName = f[2].Trim();
                    long len;
                    // A missing, unparsable or zero length leaves ClientLength and ClientOffset
                    // untouched.
                    if (long.TryParse(f[3], out len) && len > 0)
                    {
                        c.ClientLength = len;
                        c.ClientOffset = fs.Length - tail + at - len;
                    }
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// Scans backwards from the last position where the needle still fits, so the final
        /// occurrence wins. It returns -1 when there is no match or when the needle is longer than
        /// the haystack, because the loop then never runs.
        /// </summary>
        private static int LastIndex(byte[] hay, byte[] needle)
        {
            for (int i = hay.Length - needle.Length; i >= 0; i--)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        // Builder utility: writes a support EXE that carries this build's copy (host/key plus
        // optionally the RustDesk EXE to use), so the end user never has to enter them.
        public static string WriteConfigured(string self, string host, string key, string clientPath, string appName, string output)
        {
            // Works out how much of this file is the bare program. If a trailer exists, the cut is
            // at the embedded client's start when the trailer marks one (Branded); otherwise it is
            // at the trailer's newline. Re-configuring an already configured copy therefore drops
            // the old payload instead of stacking it.
            RemoteConfig inner = ReadConfig(self);
            long baseLen; // length of this build without any existing settings or client EXE
            using (FileStream fs = File.OpenRead(self))
            {
                baseLen = fs.Length;
                int tail = (int)Math.Min(4096, fs.Length);
                fs.Seek(-tail, SeekOrigin.End);
                byte[] tb = new byte[tail];
                fs.Read(tb, 0, tail);
                int at = LastIndex(tb, Encoding.ASCII.GetBytes("\n" + Marker));
                if (at >= 0) baseLen = inner.Branded ? inner.ClientOffset : fs.Length - tail + at;
            }
            // The default output goes next to this EXE and is named with the app version.
            if (string.IsNullOrEmpty(output))
                output = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(self)), "TORRAVIO-Support-configured-v" + AppInfo.Version + ".exe");

            // Without an app name, the client file's base name is used, or RustDesk when no client
            // file is given.
            if (string.IsNullOrEmpty(appName))
                appName = string.IsNullOrEmpty(clientPath) ? "RustDesk" : Path.GetFileNameWithoutExtension(clientPath);
            // Only ASCII letters, digits, underscore and hyphen are allowed because the name
            // becomes the extracted EXE's file name and the config folder name. Anything else
            // throws with a Hebrew message.
            if (Regex.IsMatch(appName, "[^A-Za-z0-9_\\-]"))
                throw new Exception("שם האפליקציה חייב להיות באנגלית, בלי רווחים: " + appName);

            // Output layout: the base program, then the client bytes if there are any, then the
            // trailer. The trailer records the client's length, so ReadConfig can locate the
            // client by subtracting that length from the trailer's position. An empty client path
            // writes length 0.
            long clientLen = 0;
            using (FileStream dst = File.Create(output))
            {
                using (FileStream src = File.OpenRead(self)) Copy(src, dst, baseLen);
                if (!string.IsNullOrEmpty(clientPath))
                    using (FileStream cl = File.OpenRead(clientPath))
                    {
                        clientLen = cl.Length;
                        cl.CopyTo(dst);
                    }
                // Fields are joined with '|', the separator ReadConfig splits on. The leading
                // newline is what LastIndex searches for.
                byte[] trailer = Encoding.UTF8.GetBytes("\n" + Marker + host.Trim() + "|" + key.Trim() + "|" + appName + "|" + clientLen + "|END\n");
                dst.Write(trailer, 0, trailer.Length);
            }
            return output;
        }

        /// <summary>
        /// Copies up to count bytes from the source's current position through a 1 MB buffer and
        /// stops early at the end of the source. Callers must seek the source first.
        /// </summary>
        private static void Copy(Stream src, Stream dst, long count)
        {
            byte[] buf = new byte[1024 * 1024];
            while (count > 0)
            {
                int n = src.Read(buf, 0, (int)Math.Min(buf.Length, count));
                if (n <= 0) break;
                dst.Write(buf, 0, n);
                count -= n;
            }
        }

        /// <summary>
        /// Runs the start-up steps in order: probe the private server, extract the client, back up
        /// and clear the config, make a password, record the existing RustDesk PIDs, then run the
        /// first stage. The PID snapshot comes before RunStage, so Ours later sees only the
        /// processes this launch creates. preferPublic skips the probe and leaves TorravioReachable
        /// false, so the public stage runs.
        /// </summary>
        public static RemoteSession Start(Action<string> log, bool preferPublic = false)
        {
            RemoteConfig c = Config;
            RemoteSession s = new RemoteSession();
            s.Started = DateTime.Now;

            if (preferPublic)
                log("RustDesk: the public server was chosen in the support window");
            else if (c.Host.Length > 0 && c.Key.Length > 0)
            {
                // The ID port 21116 and then the relay port 21117 must each accept a TCP
                // connection within 3 seconds. The relay port is only probed when the ID port
                // answers.
                bool idSrv = Reachable(c.Host, ConnDoctor.IdPort);
                bool relaySrv = idSrv && Reachable(c.Host, ConnDoctor.RelayPort);
                log("RustDesk server " + c.Host + ": id=" + idSrv + " relay=" + relaySrv);
                s.TorravioReachable = idSrv && relaySrv;
            }
            else log("RustDesk: no TORRAVIO server configured in this EXE");

            Directory.CreateDirectory(Dir);
            Extract();
            BackupAndResetConfig(log);
            s.Password = NewPassword();
            before = new HashSet<int>(AllRustDesk().Select(delegate(Process p) { return p.Id; }));
            RunStage(s, s.TorravioReachable ? "torravio" : "public", log);
            // The Hebrew note tells the customer why the public server is in use: it was chosen,
            // it was unreachable, or no private host is configured.
            if (preferPublic) s.Note = "נבחר השרת הרגיל (הציבורי) של RustDesk.";
            else if (!s.TorravioReachable)
                s.Note = c.Host.Length > 0
                    ? "שרת TORRAVIO לא זמין מהמחשב הזה, ולכן החיבור עובר דרך השרת הציבורי של RustDesk."
                    : "לא הוגדר שרת TORRAVIO בכלי הזה, ולכן החיבור עובר דרך השרת הציבורי של RustDesk.";

            // Blocks for up to about 3 seconds while it waits for RustDesk to rewrite the plain
            // password.
            s.PasswordAccepted = PasswordWasTaken(s.Password);
            log("RustDesk password " + (s.PasswordAccepted ? "taken (encrypted by RustDesk)" : "still plain or missing in " + MainFile));
            // RunStage resets Started only after a 3-second wait that follows the launch. The
            // 5-second look-back lets the search include log lines written during that wait.
            s.Id = ReadId(log, s.Started.AddSeconds(-5));
            s.Active = true;
            return s;
        }

        // An installed RustDesk Service already belongs to the machine; starting a second
        // copy of RustDesk.exe would only confuse things, so we simply attach to it.
        public static string InstalledServiceExe()
        {
            // Returns empty unless a service named RustDesk is running. It then returns the first
            // rustdesk.exe found under the 64-bit, current-process and x86 Program Files folders,
            // or empty if none exists.
            try
            {
                if (!System.ServiceProcess.ServiceController.GetServices().Any(delegate(System.ServiceProcess.ServiceController sc)
                    { return sc.ServiceName.Equals("RustDesk", StringComparison.OrdinalIgnoreCase) && sc.Status == System.ServiceProcess.ServiceControllerStatus.Running; }))
                    return "";
            }
            catch { return ""; }   // service cannot be queried, so it cannot be trusted
            string[] roots = { Environment.GetEnvironmentVariable("ProgramW6432"),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)") };
            foreach (string r in roots)
            {
                if (string.IsNullOrEmpty(r)) continue;
                string p = Path.Combine(r, "RustDesk\\rustdesk.exe");
                if (File.Exists(p)) return p;
            }
            return "";
        }

        /// <summary>
        /// Attaches to an installed RustDesk instead of launching one: no config is backed up or
        /// written and no password is generated. The PID snapshot is still taken, so Ours later
        /// skips the service's existing processes.
        /// </summary>
        public static RemoteSession StartInstalled(string exe, Action<string> log)
        {
            installedExe = exe;
            RemoteSession s = new RemoteSession();
            s.Started = DateTime.Now;
            s.Installed = true;
            s.Stage = "installed";
            s.Active = true;
            before = new HashSet<int>(AllRustDesk().Select(delegate(Process p) { return p.Id; }));
            // Which server is this RustDesk really using? The service runs as LocalService,
            // and the machine-wide setting lives in its profile's config file.
            string server = "";
            // Reads the options file in the LocalService profile first and then the one in the
            // SYSTEM profile. The first custom-rendezvous-server entry found wins, and files that
            // are missing or can't be read are skipped.
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string[] cfgs = { Path.Combine(win, "ServiceProfiles\\LocalService\\AppData\\Roaming\\RustDesk\\config\\RustDesk2.toml"),
                Path.Combine(win, "System32\\config\\systemprofile\\AppData\\Roaming\\RustDesk\\config\\RustDesk2.toml") };
            foreach (string c in cfgs)
            {
                try
                {
                    if (!File.Exists(c)) continue;
                    Match m = Regex.Match(File.ReadAllText(c), "^\\s*custom-rendezvous-server\\s*=\\s*'([^']+)'", RegexOptions.Multiline);
                    if (m.Success) { server = m.Groups[1].Value.Trim(); break; }
                }
                catch { }
            }
            // The session counts as private only when that server equals the configured host,
            // ignoring case; an empty server is never private.
            s.Private = server.Length > 0 && server.Equals(Config.Host, StringComparison.OrdinalIgnoreCase);
            s.Server = server.Length > 0 ? "השירות הקבוע המותקן (" + server + ")" : "השירות הקבוע המותקן";
            // Runs the installed EXE with --get-id, which can take about 12 seconds in the worst
            // case.
            s.Id = InstalledId(log);
            log("RustDesk: installed service in use (" + exe + "), server " + (server.Length > 0 ? server : "unknown") + ", id " + (s.Id.Length > 0 ? s.Id : "not read yet"));
            return s;
        }

        /// <summary>
        /// Returns empty until StartInstalled has set the EXE path. Stdout and stderr are read
        /// asynchronously before the wait, so a full pipe can't block the child. A child that is
        /// still running after 10 seconds is killed, and output not complete within a further 2
        /// seconds counts as none. The first trimmed line of 6 to 12 digits is the ID.
        /// </summary>
        public static string InstalledId(Action<string> log)
        {
            if (installedExe.Length == 0) return "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(installedExe, "--get-id");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(10000)) try { p.Kill(); } catch { }
                    string outText = outTask.Wait(2000) ? outTask.Result : "";
                    foreach (string l in outText.Split('\n'))
                    {
                        string t = l.Trim();
                        if (Regex.IsMatch(t, "^\\d{6,12}$")) return t;
                    }
                }
            }
            catch (Exception ex) { if (log != null) log("RustDesk installed --get-id failed: " + ex.Message); }
            return "";
        }

        /// <summary>
        /// Hebrew server label for each stage. Any stage not listed, including public and
        /// installed, gets the public-server label.
        /// </summary>
        public static string StageServer(string stage)
        {
            switch (stage)
            {
                case "torravio": return "שרת TORRAVIO (" + Config.Host + ")";
                case "public-tcp": return "שרת ציבורי של RustDesk (מצב TCP)";
                case "anydesk": return "AnyDesk";
                default: return "שרת ציבורי של RustDesk";
            }
        }

        /// <summary>
        /// Builds "attempt i of n" for the UI. The list leaves out the private stage when it was
        /// unreachable, so public is attempt 1 of 3 in that case, or 2 of 4 when the private server
        /// was reached. The installed stage isn't in either list and yields empty.
        /// </summary>
        public static string StageProgress(RemoteSession s)
        {
            string[] stages = s.TorravioReachable ? new[] { "torravio", "public", "public-tcp", "anydesk" } : new[] { "public", "public-tcp", "anydesk" };
            int i = Array.IndexOf(stages, s.Stage);
            return i < 0 ? "" : "ניסיון " + (i + 1) + " מתוך " + stages.Length;
        }

        /// <summary>
        /// The order is private, public, public-tcp, then AnyDesk. Any other stage, including
        /// public-tcp, moves to AnyDesk.
        /// </summary>
        private static string NextStage(RemoteSession s)
        {
            if (s.Stage == "torravio") return "public";
            if (s.Stage == "public") return "public-tcp";
            return "anydesk";
        }

        /// <summary>
        /// Resets the per-stage fields, kills the processes this session started, writes a fresh
        /// options file and a plain password, then launches the hidden server and waits 3 seconds.
        /// The options file is rewritten whole, so moving to public drops the private server
        /// settings of the earlier stage. Started is set again after the wait, so watchdog timing
        /// and log searches count from the launch.
        /// </summary>
        private static void RunStage(RemoteSession s, string stage, Action<string> log)
        {
            RemoteConfig c = Config;
            s.Started = DateTime.Now; // elapsed time must belong to this stage
            s.Stage = stage;
            s.Registered = false;
            s.Id = "";
            s.Private = stage == "torravio";
            s.Server = StageServer(stage);
            // Only processes from Ours are killed, which leaves the user's other RustDesk copies
            // running. Kill failures are ignored.
            foreach (Process p in Ours().ToList())
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            Thread.Sleep(500);
            // Only the RustDesk options support needs.
            StringBuilder options = new StringBuilder("[options]\n");
            // Single quotes are removed from the key because every value is written inside a TOML
            // single-quoted string, and such a string has no escape for a quote.
            if (s.Private)
                options.Append("custom-rendezvous-server = '" + c.Host + "'\n"
                    + "relay-server = '" + c.Host + "'\n"
                    + "key = '" + c.Key.Replace("'", "") + "'\n");
            // The TCP-only stage is the same as public apart from this disable-udp option.
            if (stage == "public-tcp") options.Append("disable-udp = 'Y'\n");
            // Do not allow a remote control to appear with only the short support password.
            options.Append("verification-method = 'use-both-passwords'\n");
            Directory.CreateDirectory(ConfigDir);
            // Writes the options file; SetPlainPassword then replaces the main file with a single
            // password line.
            File.WriteAllText(OptionsFile, options.ToString());
            SetPlainPassword(s.Password);
            Launch("--server", true); // hidden: the customer works in TORRAVIO Support
            // Gives RustDesk time to start and read the password before the caller checks whether
            // it was taken.
            Thread.Sleep(3000);
            s.Headless = true;
            s.Started = DateTime.Now;
            log("RustDesk stage: " + stage + " (" + s.Server + ")");
        }

        // Called by the watchdog when the current server is unreachable from this network.
        // Returns the new stage.
        public static string Advance(RemoteSession s, Action<string> log)
        {
            // The AnyDesk step skips RunStage, and SwitchToAnyDesk sets its own flags and note.
            // For every other step, the new stage starts and the Hebrew note says whether the
            // private server or blocked UDP caused the move.
            string next = NextStage(s);
            log("RustDesk: not registered on " + s.Stage + " - next: " + next);
            if (next == "anydesk") { SwitchToAnyDesk(s, log); return next; }
            RunStage(s, next, log);
            s.FailedOver = true;
            s.Note = next == "public"
                ? "השרת של TORRAVIO לא זמין מהרשת הזו, ולכן החיבור עובר דרך השרת הציבורי של RustDesk."
                : "הרשת הזו חוסמת את החיבור הרגיל (UDP), ולכן החיבור עובר דרך השרת הציבורי של RustDesk במצב TCP.";
            return next;
        }

        // A confirmed key in the TOML or a public-key request in the log means the device is registered.
        public static bool Registered(RemoteSession s)
        {
            // Looks for key_confirmed = true in the main config. If the file is missing or
            // unreadable, it checks the log for a request_pk line from 5 seconds before the stage
            // start onward.
            try
            {
                if (File.Exists(MainFile) &&
                    Regex.IsMatch(File.ReadAllText(MainFile), "^\\s*key_confirmed\\s*=\\s*true", RegexOptions.Multiline)) return true;
            }
            catch { }
            return LogLineSince(s.Started.AddSeconds(-5), "request_pk received from");
        }

        /// <summary>
        /// Only log lines from the current stage's start onward count, so an error logged before
        /// this stage began is ignored.
        /// </summary>
        public static bool RegistrationError(RemoteSession s)
        {
            return LogLineSince(s.Started, "rendezvous mediator error");
        }

        /// <summary>
        /// Replaces the whole main config, including any ID RustDesk wrote there, with just a plain
        /// password for RustDesk to pick up.
        /// </summary>
        private static void SetPlainPassword(string pwd)
        {
            File.WriteAllText(MainFile, "password = '" + pwd + "'\n");
        }

        // RustDesk rewrites a plain fixed password in encrypted form once it has started.
        private static bool PasswordWasTaken(string pwd)
        {
            // Polls six times at 500 ms, about 3 seconds in total. It succeeds once the stored
            // value is non-empty and differs from the plain one. A missing file throws and ends
            // the poll as false.
            try
            {
                for (int i = 0; i < 6; i++)
                {
                    Match m = Regex.Match(File.ReadAllText(MainFile), "^\\s*password\\s*=\\s*'([^']*)'", RegexOptions.Multiline);
                    if (m.Success && m.Groups[1].Value != pwd && m.Groups[1].Value.Length > 0) return true;
                    Thread.Sleep(500);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Starts the extracted client without waiting for it. The process is found again later by
        /// name through Ours.
        /// </summary>
        private static void Launch(string args, bool hidden)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Exe, args);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Dir;
            if (hidden) { psi.CreateNoWindow = true; psi.WindowStyle = ProcessWindowStyle.Hidden; }
            Process.Start(psi);
        }

        private static int Run(string args, int timeout)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Exe, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.WorkingDirectory = Dir;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    if (!p.WaitForExit(timeout)) { try { p.Kill(); } catch { } return -1; }
                    return p.ExitCode;
                }
            }
            catch { return -2; }
        }

        /// <summary>
        /// Makes eight decimal digits from a cryptographic RNG. Bytes 250 to 255 are dropped, so
        /// the remaining 250 values split evenly into ten digits, 25 each; for example, byte 137
        /// gives '7'.
        /// </summary>
        private static string NewPassword()
        {
            StringBuilder sb = new StringBuilder();
            byte[] b = new byte[1];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                while (sb.Length < 8)
                {
                    rng.GetBytes(b);
                    if (b[0] >= 250) continue; // avoid modulo bias
                    sb.Append((char)('0' + (b[0] % 10)));
                }
            }
            return sb.ToString();
        }

        // Checks three sources and uses the first one that has an answer.
        public static string ReadId(Action<string> log, DateTime since)
        {
            // Tries three sources in order: the newest "Generated id" in the log since the given
            // time, then the client's --get-id output, then an id entry of 8 to 12 digits in the
            // main config.
            string id = IdFromLogs(since);
            if (id.Length > 0)
            {
                if (log != null) log("RustDesk ID from log: " + id);
                return id;
            }
            id = IdFromGetId(log);
            if (id.Length > 0) return id;
            try
            {
                if (File.Exists(MainFile))
                {
                    Match m = Regex.Match(File.ReadAllText(MainFile), "^\\s*id\\s*=\\s*'(\\d{8,12})'", RegexOptions.Multiline);
                    if (m.Success) return m.Groups[1].Value;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Collects timestamped lines from every .log file under the app's log folder that was
        /// written in the minute before since or later. Files are opened with sharing, so RustDesk
        /// can keep writing. Lines without a leading [yyyy-MM-dd HH:mm:ss] stamp, or older than
        /// since, are dropped, and lines from all files are merged in time order. On an error,
        /// whatever was gathered so far is returned.
        /// </summary>
        private static List<KeyValuePair<DateTime, string>> LogLines(DateTime since)
        {
            List<KeyValuePair<DateTime, string>> lines = new List<KeyValuePair<DateTime, string>>();
            try
            {
                string dir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Config.AppName), "log");
                if (!Directory.Exists(dir)) return lines;
                foreach (FileInfo fi in new DirectoryInfo(dir).GetFiles("*.log", SearchOption.AllDirectories)
                        .Where(delegate(FileInfo x) { return x.LastWriteTime >= since.AddMinutes(-1); }))
                {
                    string text;
                    using (FileStream fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        long len = fs.Length;
                        // Only the last 300,000 bytes are read. Example: a 1,000,000-byte log is
                        // read from byte 700,000, and the partial first line there simply fails
                        // the timestamp match.
                        long start = Math.Max(0, len - 300000);
                        fs.Seek(start, SeekOrigin.Begin);
                        byte[] buf = new byte[len - start];
                        int n = fs.Read(buf, 0, buf.Length);
                        text = Encoding.UTF8.GetString(buf, 0, n);
                    }
                    foreach (string ln in text.Split('\n'))
                    {
                        Match m = Regex.Match(ln, "^\\[(\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d)");
                        DateTime dt;
                        // The stamp is parsed with the invariant culture, so the result doesn't
                        // depend on the PC's regional settings.
                        if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) && dt >= since)
                            lines.Add(new KeyValuePair<DateTime, string>(dt, ln));
                    }
                }
            }
            catch { }
            // OrderBy is stable, so lines that share a second keep the order in which they were
            // read.
            return lines.OrderBy(delegate(KeyValuePair<DateTime, string> x) { return x.Key; }).ToList();
        }

        /// <summary>
        /// Case-insensitive substring search over the log lines from the given time onward.
        /// </summary>
        private static bool LogLineSince(DateTime since, string text)
        {
            return LogLines(since).Any(delegate(KeyValuePair<DateTime, string> l) { return l.Value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0; });
        }

        // Time of the first "start rendezvous mediator" log line of the current stage, if any.
        public static DateTime? MediatorStart(RemoteSession s)
        {
            // Uses the same 5-second look-back as Registered. The lines are already sorted by
            // time, so the first match is the earliest one.
            List<KeyValuePair<DateTime, string>> first = LogLines(s.Started.AddSeconds(-5))
                .Where(delegate(KeyValuePair<DateTime, string> x) { return x.Value.IndexOf("start rendezvous mediator", StringComparison.OrdinalIgnoreCase) >= 0; }).ToList();
            return first.Count > 0 ? (DateTime?)first[0].Key : null;
        }

        /// <summary>
        /// Clears the RustDesk fields (ID, password, private and headless flags), kills our
        /// RustDesk processes, then starts AnyDesk. Started is set both before and after
        /// AnyDeskSupport.Start, so stage timing covers only the AnyDesk run. A non-empty warning
        /// from AnyDeskSupport replaces the default Hebrew instructions and is followed by a
        /// support phone line.
        /// </summary>
        public static void SwitchToAnyDesk(RemoteSession s, Action<string> log)
        {
            s.Started = DateTime.Now;
            s.AnyDesk = true;
            s.FailedOver = true;
            s.Private = false; s.Headless = false;
            s.Stage = "anydesk";
            s.Registered = false; s.Id = ""; s.Password = ""; s.IdSlow = false;
            s.Server = "AnyDesk";
            foreach (Process p in Ours().ToList())
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            log("RustDesk: public servers blocked too (rendezvous error) - switching to AnyDesk");
            string warn = AnyDeskSupport.Start(log);
            s.Started = DateTime.Now;
            s.Note = warn.Length == 0
                ? "התמיכה מרחוק של RustDesk חסומה ברשת הזו, ולכן היא עוברת דרך AnyDesk. כשיופיע חלון AnyDesk שמבקש לאשר חיבור, לחץ \"קבל\" (Accept)."
                : warn + " התקשר ל-TORRAVIO מחשבים: 050-000-0000.";
        }

        // The tail of the two newest RustDesk log files, for the diagnostics report.
        public static string LogTail()
        {
            // Takes the two most recently written .log files, reads at most the last 200,000 bytes
            // of each, and keeps their last 120 non-empty lines under a header with path and write
            // time. A missing folder or an error becomes a header line instead of an exception.
            StringBuilder sb = new StringBuilder();
            try
            {
                string dir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Config.AppName), "log");
                if (!Directory.Exists(dir)) return "\r\n=== RustDesk log: folder not found (" + dir + ") ===\r\n";
                foreach (FileInfo fi in new DirectoryInfo(dir).GetFiles("*.log", SearchOption.AllDirectories)
                        .OrderByDescending(delegate(FileInfo x) { return x.LastWriteTime; }).Take(2))
                {
                    sb.Append("\r\n=== RustDesk log: " + fi.FullName + " (" + fi.LastWriteTime.ToString("HH:mm:ss") + ") ===\r\n");
                    string text;
                    using (FileStream fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        long len = fs.Length;
                        long start = Math.Max(0, len - 200000); // enough for the tail we show
                        fs.Seek(start, SeekOrigin.Begin);
                        byte[] buf = new byte[len - start];
                        int n = fs.Read(buf, 0, buf.Length);
                        text = Encoding.UTF8.GetString(buf, 0, n);
                    }
                    List<string> lines = new List<string>(text.Split('\n').Select(delegate(string l) { return l.TrimEnd('\r'); }).Where(delegate(string l) { return l.Length > 0; }));
                    foreach (string l in lines.Skip(Math.Max(0, lines.Count - 120))) sb.Append(l).Append("\r\n");
                }
            }
            catch (Exception ex) { sb.Append("\r\n=== RustDesk log: " + ex.Message + " ===\r\n"); }
            return sb.ToString();
        }

        /// <summary>
        /// Returns empty when no line since the given time carries a generated ID of 8 to 12
        /// digits.
        /// </summary>
        private static string IdFromLogs(DateTime since)
        {
            // The newest "Generated id" line wins.
            string best = "";
            foreach (KeyValuePair<DateTime, string> kv in LogLines(since))
            {
                Match m = Regex.Match(kv.Value, "Generated id (\\d{8,12})");
                if (m.Success) best = m.Groups[1].Value;
            }
            return best;
        }

        /// <summary>
        /// Runs the extracted client with --get-id and reads stdout and stderr asynchronously so
        /// neither pipe can block it. The child is killed if it runs past 10 seconds, and then both
        /// streams are searched. The logged tail drops lines starting with "skip " and keeps the
        /// last four. Example of the fallback search: "id: 123456789," yields 123456789, but
        /// "1.2.3456789" yields nothing, because digits next to '.' or ':' are excluded.
        /// </summary>
        private static string IdFromGetId(Action<string> log)
        {
            try
            {
                Process p = Process.Start(new ProcessStartInfo(Exe, "--get-id")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir
                });
                try
                {
                    Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                    Task<string> errTask = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } }
                    // 2s on the stdout pipe so a pipe-inheriting child cannot stall us.
                    string text = (outTask.Wait(2000) ? outTask.Result : "") + "\n" + (errTask.Wait(500) ? errTask.Result : "");
                    if (log != null)
                    {
                        string tail = string.Join(" | ", text.Split('\n').Select(delegate(string x) { return x.Trim(); })
                            .Where(delegate(string x) { return x.Length > 0 && !x.StartsWith("skip "); })
                            .Reverse().Take(4).Reverse());
                        if (tail != lastGetIdLog) { lastGetIdLog = tail; log("RustDesk --get-id (tail): '" + tail + "'"); }
                    }
                    // Prefer an exactly-valid line; otherwise take the first digit run between non-digits.
                    foreach (string l in text.Split('\n'))
                    {
                        string t = l.Trim();
                        if (Regex.IsMatch(t, "^\\d{8,12}$")) return t;
                    }
                    Match m = Regex.Match(text, "(?<![\\d.:])(\\d{9,10})(?![\\d.:])");
                    return m.Success ? m.Groups[1].Value : "";
                }
                finally { if (p != null) p.Dispose(); }
            }
            catch (Exception ex)
            {
                if (log != null) log("RustDesk --get-id failed: " + ex.Message);
                return "";
            }
        }

        // Our customised copy of rustdesk.exe; anything else named rustdesk.exe is the user's own.
        public static bool Running() { return Ours().Any(); }

        /// <summary>
        /// Diagnostic list of all RustDesk-named processes. Each is marked ours or other by whether
        /// Ours yields it, with its EXE path, or '?' when the path can't be read; the result is "
        /// none" when there are none.
        /// </summary>
        public static string Processes()
        {
            HashSet<int> mine = new HashSet<int>(Ours().Select(delegate(Process p) { return p.Id; }));
            StringBuilder sb = new StringBuilder();
            foreach (Process p in AllRustDesk())
            {
                string exe = "?";
                try { exe = p.MainModule.FileName; } catch { }
                sb.Append(" [" + p.Id + (mine.Contains(p.Id) ? " ours " : " other ") + exe + "]");
            }
            return sb.Length > 0 ? sb.ToString() : " none";
        }

        /// <summary>
        /// Kills our processes in two passes, then restores the customer's config, stops AnyDesk,
        /// clears the PID snapshot and deletes the extracted EXE. Because Restore runs after the
        /// kills, no client of ours is still running against the folder being restored.
        /// </summary>
        public static void Stop()
        {
            for (int i = 0; i < 2; i++)
                foreach (Process p in Ours().ToList())
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
            Restore();
            AnyDeskSupport.Stop();
            before = null;
            try { if (File.Exists(Exe)) File.Delete(Exe); } catch { }
        }

        // The support process died without cleaning up (e.g. after an in-place update), so the
        // customer's original RustDesk settings must be put back on the next start.
        public static void RecoverIfNeeded()
        {
            // The state file exists only between a backup and its restore. If it is present and
            // none of our processes is running, the leftover backup is restored. In a fresh
            // process before is still null, so Running matches our processes by EXE path.
            try { if (File.Exists(State) && !Running()) Restore(); } catch { }
        }

        /// <summary>
        /// The backup folder sits next to the config folder with a fixed suffix, so Restore can
        /// rebuild its path from the state line alone.
        /// </summary>
        private static string ConfigBackup { get { return ConfigDir + ".torravio-backup"; } }

        // RustDesk settings are global: a different server, ID or fixed password left by another provider
        // would conflict with the TORRAVIO session. We move the customer's settings aside until the
        // session ends, so a support run starts from a clean state and the customer's settings
        // come back untouched afterwards.
        private static void BackupAndResetConfig(Action<string> log)
        {
            // The backup and the state file are written only when no state file exists yet. A
            // repeated start within an unfinished session therefore never overwrites the
            // customer's original backup with this tool's own settings. The folder itself is
            // cleared on every call. On an error the message is logged, and the folder is still
            // created afterwards.
            try
            {
                if (!File.Exists(State))
                {
                    bool had = Directory.Exists(ConfigDir) && Directory.EnumerateFileSystemEntries(ConfigDir).Any();
                    if (had)
                    {
                        if (Directory.Exists(ConfigBackup)) Directory.Delete(ConfigBackup, true);
                        CopyDir(ConfigDir, ConfigBackup);
                    }
                    File.WriteAllText(State, "dir|" + (had ? "had" : "new") + "|" + ConfigDir + "\n");
                    log("RustDesk settings: " + (had ? "backed up and reset" : "none before, starting clean"));
                }
                ClearDir(ConfigDir);
            }
            catch (Exception ex) { log("RustDesk settings reset: " + ex.Message); }
            Directory.CreateDirectory(ConfigDir);
        }

        /// <summary>
        /// Replays the state file. A "dir" line clears the folder and, when it recorded "had",
        /// copies the backup back and deletes the backup; a "new" folder is just left empty. Other
        /// lines are treated as single files marked had or new. The state file is deleted last, so
        /// a failure part-way through leaves it for RecoverIfNeeded to try again.
        /// </summary>
        private static void Restore()
        {
            try
            {
                if (!File.Exists(State)) return;
                foreach (string line in File.ReadAllLines(State))
                {
                    string[] f = line.Split('|');
                    if (f.Length >= 3 && f[0] == "dir")
                    {
                        string d = f[2]; string b = d + ".torravio-backup";
                        ClearDir(d);
                        if (f[1] == "had" && Directory.Exists(b)) { CopyDir(b, d); Directory.Delete(b, true); }
                        continue;
                    }
                    if (f.Length < 2) continue;
                    string p = line.Substring(line.IndexOf('|') + 1), bk = p + ".torravio-backup";
                    if (f[0] == "had" && File.Exists(bk)) { File.Copy(bk, p, true); File.Delete(bk); }
                    else if (f[0] == "new" && File.Exists(p)) File.Delete(p);
                }
                File.Delete(State);
            }
            catch { }
        }

        /// <summary>
        /// Recursive copy that creates the target folders and overwrites files that already exist.
        /// </summary>
        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        /// <summary>
        /// Empties the folder but keeps it. Items that can't be deleted are skipped silently.
        /// </summary>
        private static void ClearDir(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string f in Directory.GetFiles(dir)) { try { File.Delete(f); } catch { } }
            foreach (string d in Directory.GetDirectories(dir)) { try { Directory.Delete(d, true); } catch { } }
        }

        /// <summary>
        /// The name set ignores case and holds no duplicates, so no name is looked up twice. With
        /// the app name RustDesk, for example, all three entries collapse into a single lookup.
        /// Each enumeration queries the running processes afresh.
        /// </summary>
        private static IEnumerable<Process> AllRustDesk()
        {
            // A configured copy may carry its own app name, so look under every name it can run as.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            names.Add("rustdesk");
            names.Add(Config.AppName);
            names.Add(Path.GetFileNameWithoutExtension(Exe));
            foreach (string n in names)
                foreach (Process p in Process.GetProcessesByName(n))
                    yield return p;
        }

        /// <summary>
        /// When a PID snapshot exists, any matching process that was not in it counts as ours.
        /// Without a snapshot, only processes whose EXE path contains the support folder name or a
        /// \Temp\ folder count, and a process whose path can't be read is skipped.
        /// </summary>
        private static IEnumerable<Process> Ours()
        {
            foreach (Process p in AllRustDesk())
            {
                if (before != null && before.Contains(p.Id)) continue;
                if (before == null)
                {
                    string exe = ""; try { exe = p.MainModule.FileName; } catch { }
                    if (exe.IndexOf("TORRAVIO-Support", StringComparison.OrdinalIgnoreCase) < 0 &&
                        exe.IndexOf("\\Temp\\", StringComparison.OrdinalIgnoreCase) < 0) continue;
                }
                yield return p;
            }
        }

        /// <summary>
        /// True when any process named rustdesk or with the app name runs from a path other than
        /// the extracted EXE. A process whose path can't be read counts as running elsewhere.
        /// </summary>
        public static bool InstalledElsewhere()
        {
            return Process.GetProcessesByName("rustdesk").Concat(Process.GetProcessesByName(Config.AppName))
                .Any(delegate(Process p) { try { return !string.Equals(p.MainModule.FileName, Exe, StringComparison.OrdinalIgnoreCase); } catch { return true; } });
        }

        /// <summary>
        /// Extracts the client and returns its path without starting it.
        /// </summary>
        public static string ExtractForInstall()
        {
            Directory.CreateDirectory(Dir);
            Extract();
            return Exe;
        }

        /// <summary>
        /// A configured copy takes ClientLength bytes from ClientOffset of this EXE. Otherwise the
        /// client comes from the embedded resource rustdesk.exe, and if that resource is missing
        /// the method throws. An existing file of the same length is kept and the copy skipped;
        /// only the length is compared.
        /// </summary>
        private static void Extract()
        {
            RemoteConfig c = Config;
            if (c.Branded)
            {
                if (File.Exists(Exe) && new FileInfo(Exe).Length == c.ClientLength) return;
                using (FileStream src = File.OpenRead(Assembly.GetExecutingAssembly().Location))
                using (FileStream dst = File.Create(Exe))
                {
                    src.Seek(c.ClientOffset, SeekOrigin.Begin);
                    Copy(src, dst, c.ClientLength);
                }
                return;
            }
            using (Stream rd = Assembly.GetExecutingAssembly().GetManifestResourceStream("rustdesk.exe"))
            {
                if (rd == null) throw new Exception("RustDesk is not bundled in this build");
                if (File.Exists(Exe) && new FileInfo(Exe).Length == rd.Length) return;
                using (FileStream fs = File.Create(Exe)) rd.CopyTo(fs);
            }
        }

        /// <summary>
        /// TCP connect with a 3-second limit. DNS failure, refusal and timeout all return false;
        /// EndConnect rethrows any connection error that completed within the wait.
        /// </summary>
        private static bool Reachable(string host, int port)
        {
            try
            {
                using (TcpClient tc = new TcpClient())
                {
                    IAsyncResult ar = tc.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) return false;
                    tc.EndConnect(ar);
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
