/*
 * Turns raw Windows event log entries into a diagnosis of recent crashes and problems. Analyze
 * removes duplicate entries and sorts them newest first, then makes passes in a fixed order: the
 * current boot, blue screens, sudden shutdowns not explained by a blue screen, and how the last
 * shutdown ended. It then matches the remaining events in the 30-day window against an ordered
 * rule table. Matched events become one finding per rule, ordered by severity, and unmatched
 * errors are grouped by log, provider and id. The static constructor fills the stop-code and
 * live-kernel tables, which the rules' detail functions and CodeText read.
 */
namespace BraroTo
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Analyze reads only its arguments and the static tables here, not the clock, so a fixed
    /// reference time can be passed in.
    /// </summary>
    internal static partial class EventReader
    {
        /// <summary>
        /// Analyze uses this span for all in-window counts and findings: an event counts when it is
        /// at or after now minus this many days.
        /// </summary>
        internal const int Days = 30;

        // ---------- rules --------------------------------------

        private class Rule
        {
            /// <summary>
            /// Matched events are grouped under this key, so every non-noise rule needs its own.
            /// Both noise rules share one key, but noise events are dropped before grouping.
            /// </summary>
            public string Key;
            /// <summary>
            /// A noise rule skips the level test and only swallows the event, so the event gets no
            /// finding and is not listed among the unmatched errors.
            /// </summary>
            public bool Noise;
            /// <summary>
            /// Compared case-insensitively with the event's log name, so a rule never matches the
            /// other log.
            /// </summary>
            public string Log;                 // "System","Application"
            public string Title;               // Hebrew shown to the customer
            /// <summary>
            /// Prefix match, case-insensitive: "Netwtw" also matches a longer name such as
            /// "Netwtw10". The first matching rule wins, so a prefix listed in both a finding rule
            /// and a noise rule goes to whichever comes first.
            /// </summary>
            public string[] Providers;         // provider names that belong here
            public int[] Ids;                  // event ids (empty = any)
            /// <summary>
            /// Drives the final sort of findings: Bad first, then Warn, then anything else such as
            /// Unknown.
            /// </summary>
            public Level Level;                // severity of the finding
            public string Advice = "";
            /// <summary>
            /// Compared with the raw event level, where smaller is more severe. With the default 3,
            /// events of level 4 and above skip this rule and may fall to a later rule or to noise.
            /// livekernel raises the limit to 4.
            /// </summary>
            public int MaxLevel = 3;           // at most this severity counts here
            /// <summary>
            /// Receives every event this rule claimed inside the window. An exception thrown here
            /// is caught in Analyze and leaves the detail empty.
            /// </summary>
            public Func<List<RawEvent>, string> Detail;
            /// <summary>
            /// Runs only after log, level, id and provider have matched. A false result lets the
            /// event go on to later rules.
            /// </summary>
            public Func<RawEvent, bool> When;  // extra test (by level, path, text)
        }

        /// <summary>
        /// Maps a bug-check code to a symbolic name and a customer explanation. It feeds the BSOD
        /// entries and CodeText.
        /// </summary>
        private static readonly Dictionary<uint, Stop> StopCodes;
        /// <summary>
        /// Keyed by the code text as it appears in the event, compared case-insensitively. Only
        /// LiveCode reads it.
        /// </summary>
        private static readonly Dictionary<string, string> LiveCodes;

        /// <summary>
        /// Order matters because Match returns the first rule that fits. "store" must stay ahead of
        /// "wu", which has the same provider and ids. livekernel must precede the Application noise
        /// rule that lists Windows Error Reporting. wu and net must precede the System noise rule
        /// that lists WindowsUpdateClient and Netwtw.
        /// </summary>
        private static readonly Rule[] Rules = new[]
        {
            // ----- storage and file system -----
            new Rule { Key = "disk-bad", Log = "System", Level = Level.Bad,
                Providers = new[] { "disk" }, Ids = new[] { 7 },
                Title = "סקטורים פגומים בכונן (bad block)",
                Advice = "לגבות מיד ולהחליף את הכונן",
                Detail = ev => Names(ev, e => DiskName(e.Prop(0))) },

            new Rule { Key = "disk-hw", Log = "System", Level = Level.Bad,
                Providers = new[] { "disk" }, Ids = new[] { 154, 157 },
                Title = "כשל חומרה בכונן, או שהכונן נותק במפתיע",
                Advice = "לבדוק כבלים וחיבור, ולגבות" },

            new Rule { Key = "disk-io", Log = "System", Level = Level.Warn,
                Providers = new[] { "disk", "atapi", "cdrom" }, Ids = new[] { 11, 15, 51, 153 },
                Title = "שגיאות קריאה/כתיבה בכונן",
                Advice = "לבדוק SMART וכבלים; אם חוזר, הכונן בדרך לכשל",
                Detail = ev => Names(ev, e => DiskName(e.Prop(0))) },

            new Rule { Key = "stor-reset", Log = "System", Level = Level.Warn,
                Providers = new[] { "stornvme", "storahci", "iaStor", "nvme", "secnvme", "storvsc", "amd_sata", "amdsata", "rcraid" },
                Ids = new[] { 129 },
                Title = "הכונן לא הגיב ואופס (Reset to device)",
                Advice = "קיפאון רגעי של המחשב: דרייבר אחסון, כבל או כונן",
                Detail = ev => Names(ev, e => e.Provider) },

            new Rule { Key = "ntfs", Log = "System", Level = Level.Bad, MaxLevel = 3,
                Providers = new[] { "Ntfs", "Microsoft-Windows-Ntfs" },
                Ids = new[] { 50, 55, 130, 137, 140 },
                Title = "מערכת הקבצים פגומה, או שכתיבה לכונן אבדה (NTFS)",
                Advice = "להריץ chkdsk /f ולבדוק את הכונן",
                Detail = ev => Names(ev, e => e.Prop(1).Length == 2 ? e.Prop(1) : "") },

            new Rule { Key = "volsnap", Log = "System", Level = Level.Warn,
                Providers = new[] { "volsnap" }, Ids = new[] { 25, 35, 36 },
                Title = "נקודות שחזור נמחקו כי נגמר המקום",
                Advice = "לפנות מקום בכונן" },

            new Rule { Key = "diskfull", Log = "System", Level = Level.Warn,
                Providers = new[] { "srv" }, Ids = new[] { 2013 },
                Title = "כונן כמעט מלא",
                Advice = "לפנות מקום",
                Detail = ev => Names(ev, e => e.Prop(1).Length <= 3 ? e.Prop(1) : "") },

            // ----- hardware -----
            new Rule { Key = "whea-fatal", Log = "System", Level = Level.Bad,
                Providers = new[] { "Microsoft-Windows-WHEA-Logger" }, Ids = new[] { 1, 18, 20, 46 },
                Title = "שגיאת חומרה קטלנית (WHEA)",
                Advice = "מעבד, זיכרון, לוח אם, התחממות או ספק כוח" },

            new Rule { Key = "whea-fixed", Log = "System", Level = Level.Warn,
                Providers = new[] { "Microsoft-Windows-WHEA-Logger" }, Ids = new[] { 17, 19, 47 },
                Title = "שגיאות חומרה שתוקנו (WHEA)",
                Advice = "אם זה חוזר הרבה: לבדוק זיכרון, כרטיס הרחבה או התחממות" },

            new Rule { Key = "thermal", Log = "System", Level = Level.Bad,
                Providers = new[] { "Microsoft-Windows-Kernel-Power" }, Ids = new[] { 86 },
                Title = "המחשב כבה בגלל התחממות",
                Advice = "לנקות אבק, לבדוק מאוורר ומשחה תרמית" },

            new Rule { Key = "memdiag", Log = "System", Level = Level.Bad,
                Providers = new[] { "Microsoft-Windows-MemoryDiagnostics-Results" }, Ids = new[] { 1002, 1102 },
                Title = "בדיקת הזיכרון של Windows מצאה שגיאות",
                Advice = "להחליף את זיכרון ה-RAM" },

            new Rule { Key = "lowmem", Log = "System", Level = Level.Warn,
                Providers = new[] { "Microsoft-Windows-Resource-Exhaustion-Detector" }, Ids = new[] { 2004 },
                Title = "הזיכרון במחשב אזל",
                Advice = "יותר מדי תוכנות פתוחות, או שצריך להוסיף RAM" },

            // ----- the picture card -----
            new Rule { Key = "gpu", Log = "System", Level = Level.Warn, MaxLevel = 3,
                Providers = new[] { "Display", "nvlddmkm", "amdkmdag", "amdwddmg", "atikmdag", "igfx", "dxgkrnl" },
                Ids = new int[0],
                Title = "דרייבר כרטיס המסך קרס והתאושש",
                Advice = "לעדכן את דרייבר המסך; אם חוזר, לבדוק התחממות",
                Detail = ev => Names(ev, e => e.Provider) },

            // ----- PnP / drivers / services -----
            new Rule { Key = "pnp", Log = "System", Level = Level.Warn,
                Providers = new[] { "Microsoft-Windows-Kernel-PnP" }, Ids = new[] { 219, 411, 442 },
                Title = "התקן שהדרייבר שלו לא נטען",
                Advice = "לבדוק במנהל ההתקנים",
                Detail = ev => Names(ev, e => FileName(e.Prop(e.Id == 219 ? 4 : 0))) },

            new Rule { Key = "bootdrv", Log = "System", Level = Level.Warn,
                Providers = new[] { "Service Control Manager" }, Ids = new[] { 7026 },
                Title = "דרייברים שלא נטענו בהפעלה",
                Detail = ev => Names(ev, e => e.Prop(0)) },

            new Rule { Key = "svc-crash", Log = "System", Level = Level.Warn,
                Providers = new[] { "Service Control Manager" }, Ids = new[] { 7031, 7034 },
                Title = "שירותים שקרסו",
                Detail = ev => Names(ev, e => e.Prop(0)) },

            new Rule { Key = "svc-start", Log = "System", Level = Level.Warn,
                Providers = new[] { "Service Control Manager" }, Ids = new[] { 7000, 7001, 7009, 7011, 7022, 7023, 7024, 7038 },
                Title = "שירותים שלא הצליחו לעלות",
                Detail = ev => Names(ev, e => (e.Id == 7009 || e.Id == 7011) ? e.Prop(1) : e.Prop(0)) },

            // ----- Windows Update / Store -----
            new Rule { Key = "store", Log = "System", Level = Level.Unknown,
                Providers = new[] { "Microsoft-Windows-WindowsUpdateClient" }, Ids = new[] { 20, 25, 31 },
                When = e => IsStoreApp(e.Prop(1)),
                Title = "עדכוני אפליקציות מ-Microsoft Store שנכשלו",
                Advice = "לא עדכוני Windows: לפתוח את החנות ולעדכן משם",
                Detail = ev => Names(ev, e => StoreAppName(e.Prop(1))) },

            new Rule { Key = "wu", Log = "System", Level = Level.Warn,
                Providers = new[] { "Microsoft-Windows-WindowsUpdateClient" }, Ids = new[] { 20, 25, 31 },
                Title = "עדכוני Windows שנכשלו",
                Detail = ev => Names(ev, e => Short(e.Prop(1), 60)) },

            // ----- network -----
            new Rule { Key = "ipconflict", Log = "System", Level = Level.Warn,
                Providers = new[] { "Tcpip" }, Ids = new[] { 4198, 4199 },
                Title = "התנגשות כתובת IP ברשת",
                Advice = "שני מכשירים עם אותה כתובת: לבדוק כתובות קבועות ו-DHCP" },

            new Rule { Key = "net", Log = "System", Level = Level.Warn,
                Providers = new[] { "e1dexpress", "e1rexpress", "e1iexpress", "e2fexpress", "e2fnexpress", "rt640x64", "rt68cx21",
                    "rtwlane", "Netwtw", "Netwbw", "athr", "Qcamain", "mtkwl", "RTL8", "Microsoft-Windows-NDIS" },
                Ids = new[] { 5002, 5005, 5007, 5010, 10400 },
                Title = "כרטיס הרשת קרס או אופס",
                Advice = "דרייבר רשת, כבל או נתב",
                Detail = ev => Names(ev, e => e.Provider) },

            // ----- applications -----
            new Rule { Key = "appcrash", Log = "Application", Level = Level.Warn,
                Providers = new[] { "Application Error" }, Ids = new[] { 1000 },
                Title = "תוכנות שקרסו",
                Detail = ev => Names(ev, e => e.Prop(0)) },

            new Rule { Key = "apphang", Log = "Application", Level = Level.Warn,
                Providers = new[] { "Application Hang" }, Ids = new[] { 1002 },
                Title = "תוכנות שנתקעו",
                Detail = ev => Names(ev, e => e.Prop(0)) },

            new Rule { Key = "dotnet", Log = "Application", Level = Level.Warn,
                Providers = new[] { ".NET Runtime" }, Ids = new[] { 1000, 1023, 1026 },
                Title = "תוכנות \u200E.NET שקרסו",
                Detail = ev => Names(ev, e =>
                {   // first word of the faulting application path
                    // Takes the first token after a label in the first property, e.g.
                    // "Application: app.exe Framework" gives "app.exe". \S+ stops at a space, so a
                    // path with spaces is cut there.
                    Match m = Regex.Match(e.Prop(0), @"(?:Application|יישום|Category):\s*(\S+)");
                    return m.Success ? m.Groups[1].Value : "";
                }) },

            new Rule { Key = "livekernel", Log = "Application", Level = Level.Warn, MaxLevel = 4,
                Providers = new[] { "Windows Error Reporting" }, Ids = new[] { 1001 },
                When = e => e.Prop(2).Equals("LiveKernelEvent", StringComparison.OrdinalIgnoreCase),
                Title = "כשל חומרה או דרייבר בלי מסך כחול (LiveKernelEvent)",
                Detail = ev => Names(ev, e => LiveCode(e.Prop(5))) },

            // ----- installations -----
            new Rule { Key = "msi", Log = "Application", Level = Level.Warn,
                Providers = new[] { "MsiInstaller" }, Ids = new[] { 1024, 10005, 11708, 11722 },
                Title = "התקנות תוכנה שנכשלו",
                Detail = ev => Names(ev, e => Short(Regex.Replace(Regex.Replace(e.Prop(0), @"^Product:\s*", ""), @"\s+--.*$", ""), 50)) },

            new Rule { Key = "restore", Log = "Application", Level = Level.Warn,
                Providers = new[] { "System Restore" }, Ids = new[] { 8193 },
                Title = "יצירת נקודות שחזור נכשלת",
                Advice = "שגיאה 0x80070422 פירושה שירות מושבת: לבדוק את Windows Update ואת Volume Shadow Copy",
                Detail = ev => Names(ev, e =>
                {
                    // Searches every property plus the message text for the first "0x" followed by
                    // eight hex digits. A longer run still yields only its first eight digits.
                    Match m = Regex.Match(string.Join(" ", e.P) + " " + e.Text, @"0x[0-9A-Fa-f]{8}");
                    return m.Success ? m.Value : "";
                }) },

            new Rule { Key = "intel-ipf", Log = "Application", Level = Level.Unknown,
                Providers = new[] { "IPFSVCHOST", "ESIFSVCHOST", "esifsvc" }, Ids = new int[0],
                Title = "שירות Intel Dynamic Tuning (IPF) מציף את היומן בשגיאות",
                Advice = "לא פוגע בעבודה; לעדכן או להסיר את Intel Dynamic Tuning" },

            new Rule { Key = "profile", Log = "Application", Level = Level.Bad,
                Providers = new[] { "Microsoft-Windows-User Profiles Service" }, Ids = new[] { 1500, 1508, 1511, 1515 },
                Title = "בעיה בפרופיל המשתמש (נטען פרופיל זמני)",
                Advice = "קבצים עלולים שלא להישמר: לתקן את הפרופיל" },

            new Rule { Key = "vss", Log = "Application", Level = Level.Warn,
                Providers = new[] { "VSS" }, Ids = new int[0],
                Title = "שגיאות גיבוי (Volume Shadow Copy)" },

            new Rule { Key = "spp", Log = "Application", Level = Level.Warn,
                Providers = new[] { "Microsoft-Windows-Security-SPP", "Software Protection Platform Service",
                    "Office Software Protection Platform Service" },
                Ids = new[] { 8198, 8200, 8208, 1014, 1017 },
                Title = "שגיאות רישוי (Windows או Office)" },

            new Rule { Key = "esent", Log = "Application", Level = Level.Warn,
                Providers = new[] { "ESENT" }, Ids = new[] { 454, 455, 467, 474, 481, 482, 489, 490 },
                Title = "מסד נתונים פנימי של Windows פגום (ESENT)",
                Advice = "לעיתים סימן לכונן תקול",
                Detail = ev => Names(ev, e => e.Prop(0)) },

            // ----- noise -----
            new Rule { Key = "noise", Noise = true, Log = "System", Ids = new int[0],
                Providers = new[] {
                    "Microsoft-Windows-DistributedCOM", "DCOM", "Microsoft-Windows-DNS-Client", "Schannel",
                    "Microsoft-Windows-TPM-WMI", "Microsoft-Windows-Kernel-EventTracing", "Microsoft-Windows-Time-Service",
                    "Microsoft-Windows-DeviceSetupManager", "volmgr", "BTHUSB", "BTHPORT", "BthLEEnum",
                    "Microsoft-Windows-Kernel-Processor-Power", "Microsoft-Windows-Hyper-V-Hypervisor",
                    "NETLOGON", "LsaSrv", "Microsoft-Windows-DHCPv6-Client", "Microsoft-Windows-WindowsUpdateClient",
                    "Microsoft-Windows-Kernel-General", "Microsoft-Windows-UserModePowerService",
                    "Microsoft-Windows-GroupPolicy", "Microsoft-Windows-Security-Kerberos", "Microsoft-Windows-WinRM",
                    "Netwtw", "VBoxNetLwf", "Microsoft-Windows-Kernel-Boot", "Microsoft-Windows-Wininit",
                    "Microsoft-Windows-Winlogon", "Microsoft-Windows-FilterManager", "Server", "Microsoft-Windows-Iphlpsvc" } },

            new Rule { Key = "noise", Noise = true, Log = "Application", Ids = new int[0],
                Providers = new[] {
                    "SideBySide", "Microsoft-Windows-CAPI2", "Microsoft-Windows-Perflib", "Perflib", "PerfNet",
                    "Microsoft-Windows-RestartManager", "Microsoft-Windows-WMI", "Microsoft-Windows-Immersive-Shell",
                    "Windows Error Reporting", "Microsoft-Windows-AppModel-State", "Microsoft-Windows-Defrag",
                    "Microsoft-Windows-CertificateServicesClient", "Microsoft-Windows-Search", "Windows Search Service",
                    "Microsoft-Windows-EFS", "Microsoft-Windows-LoadPerf", "Microsoft-Windows-Security-SPP",
                    "Microsoft-Windows-Winsrv" } },
        };

        /// <summary>Main entry: find the cause of the last shut down / BSOD in the log.</summary>
        public static EventData Read() { return EventLogSource.Read(); }

        // ---------- code / name helpers ------------------------

        private struct Stop
        {
            public string Name;
            /// <summary>
            /// Customer-facing explanation, copied into BsodInfo.Meaning.
            /// </summary>
            public string Meaning;
            public Stop(string n, string m) { Name = n; Meaning = m; }
        }

        /// <summary>
        /// Null or empty gives "". Directional marks are removed and every whitespace run, line
        /// breaks included, becomes one space before trimming. Example: "  Update\r\n  KB  " with
        /// max 60 gives "Update KB". A 70-character title keeps its first 60 characters plus "…",
        /// so the result can be one character over max.
        /// </summary>
        internal static string Short(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            // LRM/RLM and bidi marks corrupt the text when logged right-to-left
            s = Regex.Replace(s, "[\u200E\u200F\u202A-\u202E]", "");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        /// <summary>
        /// Uppercase hex without leading zeros, plus the name when it is known: 0x116 gives "0x116
        /// VIDEO_TDR_FAILURE", while an unlisted 0x1234 gives just "0x1234".
        /// </summary>
        public static string CodeText(uint code)
        {
            Stop s;
            return "0x" + code.ToString("X") + (StopCodes.TryGetValue(code, out s) ? " " + s.Name : "");
        }

        /// <summary>
        /// Blank names are dropped and names differing only in case merge, keeping the first
        /// spelling seen. Up to three names appear, most frequent first, and a ×count is shown only
        /// when there are several names and that name repeats. Example: Disk 0, disk 0, Disk 1
        /// gives "Disk 0 ×2, Disk 1", while Disk 0, Disk 0 gives just "Disk 0". Ties keep
        /// first-seen order, which favours newer events.
        /// </summary>
        private static string Names(List<RawEvent> ev, Func<RawEvent, string> name)
        {
            List<IGrouping<string, string>> groups = ev.Select(name).Where(n => !string.IsNullOrWhiteSpace(n))
                                              .GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                                              .OrderByDescending(g => g.Count()).ToList();
            return string.Join(", ", groups.Take(3).Select(g => g.Key +
                (groups.Count > 1 && g.Count() > 1 ? " ×" + g.Count() : "")));
        }
        /// <summary>
        /// "\Device\Harddisk1\DR1" gives "Disk 1". Input without HarddiskN is returned with its
        /// outer backslashes trimmed, and null gives "".
        /// </summary>
        private static string DiskName(string device)
        {
            Match m = Regex.Match(device ?? "", @"Harddisk(\d+)", RegexOptions.IgnoreCase);
            return m.Success ? "Disk " + m.Groups[1].Value : (device ?? "").Trim('\\');
        }
        private static bool IsStoreApp(string title)
        {   // Store app names start with a 12-char Store product id
            // The regex is case-sensitive, so a title with lowercase letters in the id or with no
            // dash fails here and falls through to the "wu" rule.
            return Regex.IsMatch(title ?? "", @"^9[A-Z0-9]{11}-");
        }
        private static string StoreAppName(string title)
        {   // "9...-Publisher.App" -> "App"
            string s = Regex.Replace(title ?? "", @"^9[A-Z0-9]{11}-", "");
            int dot = s.LastIndexOf('.');
            // With no dot, or with the dot as the last character, the stripped title is returned
            // whole, so "Name." stays "Name.".
            return dot < 0 || dot >= s.Length - 1 ? s : s.Substring(dot + 1);
        }
        /// <summary>
        /// The code is trimmed and looked up case-insensitively, so "1B8" finds the "1b8" entry.
        /// The label and code are always returned, and the hint is added in parentheses only when
        /// the table has one.
        /// </summary>
        private static string LiveCode(string code)
        {   // "141" -> "קוד 141 (כרטיס המסך)"
            code = (code ?? "").Trim();
            string t;
            return "קוד " + code + (LiveCodes.TryGetValue(code, out t) ? " (" + t + ")" : "");
        }
        /// <summary>
        /// Trims spaces, then surrounding quotes, and keeps the text after the last slash or
        /// backslash. The quoted path C:\Windows\System32\svchost.exe gives svchost.exe, a trailing
        /// separator gives "" and null gives "".
        /// </summary>
        private static string FileName(string path)
        {
            path = (path ?? "").Trim().Trim('"');
            int i = path.LastIndexOfAny(new[] { '\\', '/' });
            return i < 0 ? path : path.Substring(i + 1);
        }

        // ---------- grouping -----------------------------------

        private static Rule Match(RawEvent e)
        {
            // Returns the first rule whose log, level, id list, provider prefix and When test all
            // accept the event, or null when none does. Analyze keeps a null-matched event only if
            // it is critical or an error.
            foreach (Rule r in Rules)
            {
                if (!r.Log.Equals(e.Log, StringComparison.OrdinalIgnoreCase)) { continue; }
                // Example: a level-4 NTFS event fails every rule with the default MaxLevel 3. With
                // no noise rule for its provider it matches nothing and, not being an error, it is
                // dropped.
                if (!r.Noise && e.Level > r.MaxLevel) { continue; }   // an error's info copy = noise
                if (r.Ids.Length != 0 && Array.IndexOf(r.Ids, e.Id) < 0) { continue; }
                if (!r.Providers.Any(p => e.Provider.StartsWith(p, StringComparison.OrdinalIgnoreCase))) { continue; }
                if (r.When != null && !r.When(e)) { continue; }
                return r;
            }
            return null;
        }
        /// <summary>
        /// Requires an exact id, the log name "System" compared case-sensitively, and a provider
        /// equal ignoring case. This is a whole-name test, unlike the prefix test in Match, and
        /// Application-log events never pass.
        /// </summary>
        private static bool Is(RawEvent e, string provider, int id)
        {
            return e.Id == id && e.Log == "System" && e.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The sections must keep their order. The sudden-shutdown pass skips events near entries
        /// already in d.Bsods, and the last-shutdown pass compares the newest BSOD with the newest
        /// crash.
        /// </summary>
        public static EventData Analyze(List<RawEvent> all, DateTime now)
        {
            var d = new EventData { Days = Days };
            // Entries that share log, record number, provider, id and time to the tick collapse to
            // the first copy. The sort puts the newest first, and every later FirstOrDefault or
            // [0] relies on that to mean "most recent".
            List<RawEvent> ev = all.GroupBy(e => e.Log + "|" + e.Record.ToString() + "|" + e.Provider + "|" + e.Id.ToString() + "|" + e.Time.Ticks.ToString())
                                   .Select(g => g.First()).OrderByDescending(e => e.Time).ToList();
            // Only the in-window counts and the findings are cut at this point. The BSOD and crash
            // lists keep older entries.
            DateTime window = now.AddDays(-Days);

            // ----- current session -----
            RawEvent boot = ev.FirstOrDefault(e => Is(e, "Microsoft-Windows-Kernel-General", 12));
            // The newest Kernel-General 12 marks the current session. Without one, LastBoot and
            // BootKind stay unset.
            if (boot != null)
            {
                d.LastBoot = boot.Time;
                // The 3-minute tolerance either side ties the boot-type event to this boot rather
                // than an earlier one.
                RawEvent t = ev.FirstOrDefault(e => Is(e, "Microsoft-Windows-Kernel-Boot", 27) &&
                                                    Math.Abs((e.Time - boot.Time).TotalMinutes) < 3);
                if (t != null)
                {
                    string k = t.Prop(0).Trim();
                    // Matched as text in decimal or 0x form: 1 maps to the Fast Startup label and
                    // 2 to the return-from-hibernation label. Anything else, including an empty
                    // property, maps to the normal-boot label.
                    d.BootKind = (k == "1" || k == "0x1") ? "מהירה (Fast Startup)"
                               : (k == "2" || k == "0x2") ? "חזרה משינה עמוקה" : "רגילה";
                }
            }

            // ----- blue screens (1001 + 41 are the same event twice) -----
            foreach (RawEvent e in ev)
            {
                uint code = 0;
                // Only two sources carry a code: 1001 as hex text and 41 as a decimal property.
                // Every other event leaves code at 0 and is skipped, so a 41 whose first property
                // is zero or unparsable is left for the sudden-shutdown pass.
                if (Is(e, "Microsoft-Windows-WER-SystemErrorReporting", 1001))
                {
                    // One to eight hex digits after "0x", e.g. "0x00000116" gives 0x116, which is
                    // 278 in decimal.
                    Match m = Regex.Match(e.Prop(0), @"0x([0-9a-fA-F]{1,8})");
                    if (m.Success) { uint.TryParse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code); }
                }
                else if (Is(e, "Microsoft-Windows-Kernel-Power", 41))
                {
                    // A failed parse leaves code at 0. A value of 278 here is the same stop code
                    // that a 1001 reports as 0x116.
                    uint.TryParse(e.Prop(0), out code);
                }
                if (code == 0) { continue; }
                // Events arrive newest first, so the newer entry of a pair is kept: a 1001 at
                // 10:05 and a 41 at 10:02 give one entry at 10:05.
                if (d.Bsods.Any(b => Math.Abs((b.Time - e.Time).TotalMinutes) < 20)) { continue; }   // the 1001+41 pair
                Stop s;
                bool known = StopCodes.TryGetValue(code, out s);
                // An unlisted code is still recorded, with an empty name and meaning.
                d.Bsods.Add(new BsodInfo { Time = e.Time, Code = code, Name = known ? s.Name : "", Meaning = known ? s.Meaning : "" });
            }
            d.BsodsInWindow = d.Bsods.Count(b => b.Time >= window);

            // ----- sudden shut downs (41 without a recorded bug check) -----
            var crashes = new List<KeyValuePair<DateTime, string>>();   // actual death -> human reason
            // An event within 20 minutes of a recorded BSOD belongs to that BSOD and is skipped. A
            // 41 that carries a code is always skipped this way, because its own BSOD entry or the
            // matching 1001 lies within 20 minutes.
            foreach (RawEvent e in ev.Where(e => Is(e, "Microsoft-Windows-Kernel-Power", 41) || Is(e, "EventLog", 6008)))
            {
                if (d.Bsods.Any(b => Math.Abs((b.Time - e.Time).TotalMinutes) < 20)) { continue; }
                string reason = "";
                if (e.Id == 41)
                {
                    // a non-zero power button timestamp means the button was held down
                    ulong powerButton;
                    // Parsed as an unsigned decimal. A failed parse leaves 0, which reads as no
                    // button press, and 6008 events get no reason at all.
                    ulong.TryParse(e.Prop(6), out powerButton);
                    reason = powerButton != 0 ? "לחיצה ארוכה על כפתור ההפעלה" : "המחשב כבה בלי סגירה מסודרת (חשמל, סוללה או תקיעה)";
                }
                // Events within 20 minutes of each other become one crash. The first one seen,
                // which is the newest, keeps its time, and a later 41 fills an empty reason.
                // Example: a 6008 at 08:01 and a 41 at 07:59 with Prop(6)=0 give one entry at
                // 08:01 with the no-orderly-shutdown reason.
                int dup = crashes.FindIndex(x => Math.Abs((x.Key - e.Time).TotalMinutes) < 20);
                if (dup < 0) { crashes.Add(new KeyValuePair<DateTime, string>(e.Time, reason)); }
                else if (reason.Length > 0) { if (crashes[dup].Value.Length == 0) { crashes[dup] = new KeyValuePair<DateTime, string>(crashes[dup].Key, reason); } }
            }
            // Only merged crashes inside the window are counted, while LastUnexpected below can be
            // older.
            d.Unexpected = crashes.Count(x => x.Key >= window);
            if (crashes.Count > 0)
            {
                d.LastUnexpected = crashes[0].Key;
                // A crash made only of 6008 events has no reason, so it gets the generic text.
                d.LastUnexpectedKind = crashes[0].Value.Length > 0 ? crashes[0].Value : "המחשב כבה בלי סגירה מסודרת";
            }

            // ----- how the last shut down ended -----
            RawEvent clean = ev.FirstOrDefault(e => Is(e, "Microsoft-Windows-Kernel-General", 13) ||
                                                    Is(e, "EventLog", 6006));
            DateTime lastBsod = d.Bsods.Count > 0 ? d.Bsods[0].Time : DateTime.MinValue;
            DateTime lastUnexp = crashes.Count > 0 ? crashes[0].Key : DateTime.MinValue;
            // Whichever of the newest BSOD and the newest crash is later becomes the last bad end.
            // MinValue stands for "none", so with neither, any clean marker wins.
            DateTime lastBad = lastBsod > lastUnexp ? lastBsod : lastUnexp;
            // A clean marker (Kernel-General 13 or EventLog 6006) counts only if it is at least as
            // new as the last bad end. A clean marker at 18:00 after a crash at 09:00 counts as
            // clean, and a crash at 19:00 makes the end bad. With no marker and no bad end,
            // nothing is set.
            if (clean != null && clean.Time >= lastBad)
            {
                d.LastShutdown = clean.Time;
                d.LastShutdownClean = true;
                d.LastShutdownKind = "כיבוי תקין";
                // who asked for the restart (so "the computer just rebooted" gets an answer)
                RawEvent req = ev.FirstOrDefault(e => Is(e, "User32", 1074) && e.Time <= clean.Time.AddSeconds(30) &&
                                                      (clean.Time - e.Time).TotalMinutes < 10);
                // The request is the newest User32 1074 from up to 10 minutes before the clean
                // marker to 30 seconds after it. Without one, LastShutdownBy stays unset and the
                // kind keeps the plain clean label.
                if (req != null)
                {
                    // Restart words are tested first, so text containing both restart and shutdown
                    // wording counts as a restart. Text with neither keeps the plain clean label.
                    string what = req.Prop(4).ToLowerInvariant();
                    // Strips a trailing parenthesized part, then keeps the file name, e.g.
                    // "C:\Windows\system32\winlogon.exe (HOST)" gives "winlogon.exe".
                    string who  = FileName(Regex.Replace(req.Prop(0), @"\s*\(.*\)\s*$", ""));
                    string user = req.Prop(6);
                    if (what.Contains("restart") || what.Contains("הפעלה מחדש") || what.Contains("אתחול")) { d.LastShutdownKind = "הפעלה מחדש"; }
                    else if (what.Contains("power off") || what.Contains("shutdown") || what.Contains("כיבוי")) { d.LastShutdownKind = "כיבוי תקין"; }
                    // the name on this line is the process that ASKED: Windows Update
                    // and the user's shell get a plain description instead
                    string whoLow = who.ToLowerInvariant();
                    // The tests run in order: update processes, then shell and logon processes,
                    // then shutdown.exe, else the bare requester name. The first match decides,
                    // and Prop(6) is appended only in the shell and shutdown.exe cases.
                    if (whoLow.Contains("trustedinstaller") || whoLow.Contains("mousocoreworker") || whoLow.Contains("usoclient") ||
                        whoLow.Contains("wuauclt") || whoLow.Contains("tiworker")) { d.LastShutdownBy = "עדכון Windows"; }
                    else if (whoLow.Contains("winlogon") || whoLow.Contains("explorer") || whoLow.Contains("startmenuexperiencehost") ||
                             whoLow.Contains("runtimebroker") || whoLow.Contains("shellexperiencehost") || whoLow.Contains("logonui"))
                    { d.LastShutdownBy = "המשתמש" + (user.Length > 0 ? " (" + FileName(user) + ")" : ""); }
                    else if (whoLow.Contains("shutdown.exe")) { d.LastShutdownBy = "פקודת shutdown" + (user.Length > 0 ? " (" + FileName(user) + ")" : ""); }
                    else { d.LastShutdownBy = who; }
                }
            }
            else if (lastBad != DateTime.MinValue)
            {
                d.LastShutdown = lastBad;
                d.LastShutdownClean = false;
                // A tie goes to the BSOD. d.Bsods[0] exists here because lastBad is not MinValue,
                // so LastShutdownBy gets e.g. "0x116 VIDEO_TDR_FAILURE"; otherwise it gets the
                // crash reason.
                d.LastShutdownKind = lastBsod >= lastUnexp ? "מסך כחול (BSOD)" : "לא תקין";
                d.LastShutdownBy = lastBsod >= lastUnexp ? CodeText(d.Bsods[0].Code) : d.LastUnexpectedKind;
            }

            // ----- everything else -----
            // matched findings, and unmatched error events grouped by
            // log, provider and event id
            var hit = new Dictionary<string, List<RawEvent>>();
            // hit holds events per rule key, and unmatched holds the error events no rule claimed,
            // keyed by log|provider|id.
            var unmatched = new Dictionary<string, List<RawEvent>>();
            foreach (RawEvent e in ev)
            {
                if (e.Time < window) { continue; }
                // These counts run before the skip and rule tests, so they include blue-screen,
                // crash and noise errors. Any event whose log is not "System" counts as an
                // application error.
                if (e.Level >= 1 && e.Level <= 2)   // error or critical
                {
                    if (e.Log == "System") { d.SystemErrors++; } else { d.AppErrors++; }
                }
                if (Is(e, "Microsoft-Windows-Kernel-Power", 41) || Is(e, "EventLog", 6008) ||
                    Is(e, "Microsoft-Windows-WER-SystemErrorReporting", 1001)) { continue; }   // already counted above
                Rule r = Match(e);
                if (r == null)
                {   // anything real that is not a known rule still gets its own line
                    // Unmatched warnings and information events are dropped here.
                    if (e.Level >= 1 && e.Level <= 2)
                    {
                        // Example: three errors from one provider with id 5 in System form one
                        // group with count 3.
                        string key = e.Log + "|" + e.Provider + "|" + e.Id.ToString();
                        List<RawEvent> list;
                        if (!unmatched.TryGetValue(key, out list)) { unmatched[key] = list = new List<RawEvent>(); }
                        list.Add(e);
                    }
                    continue;
                }
                // Noise is tested after the unmatched branch, so a noise provider's errors still
                // count toward the totals but appear nowhere else.
                if (r.Noise) { continue; }                      // noise gets no finding
                List<RawEvent> g;
                if (!hit.TryGetValue(r.Key, out g)) { hit[r.Key] = g = new List<RawEvent>(); }
                g.Add(e);
            }

            // Findings follow Rules order, one per rule that claimed at least one event.
            foreach (Rule r in Rules.Where(r => !r.Noise && hit.ContainsKey(r.Key)))
            {
                List<RawEvent> g = hit[r.Key];
                string detail = "";
                // An exception from a Detail function leaves the detail empty instead of ending
                // Analyze.
                try { if (r.Detail != null) { detail = r.Detail(g); } } catch { }
                d.Findings.Add(new EventFinding
                {
                    Key = r.Key, Title = r.Title, Advice = r.Advice, Level = r.Level,
                    Count = g.Count, Last = g.Max(x => x.Time), Detail = detail
                });
            }
            // Bad ranks 2, Warn 1 and anything else 0, and within a rank the most recent finding
            // comes first. The LINQ ordering is stable, so equal rank and time keep Rules order.
            d.Findings = d.Findings.OrderByDescending(f => f.Level == Level.Bad ? 2 : f.Level == Level.Warn ? 1 : 0)
                                   .ThenByDescending(f => f.Last).ToList();

            // anything error-shaped that no rule claimed: name it by
            // publisher + event id so a customer or tech can look it up
            foreach (KeyValuePair<string, List<RawEvent>> kv in unmatched.OrderByDescending(x => x.Value.Count)
                                                                    .ThenByDescending(x => x.Value.Max(v => v.Time)).Take(10))
            {
                // Only ten groups are reported: higher counts first, then the group with the newer
                // last event. first is that group's newest event and gives the "provider (id)"
                // title.
                RawEvent first = kv.Value.OrderByDescending(x => x.Time).First();
                // Each list was filled newest first, so this is the text of the newest event that
                // has any, and it is not shortened. With no text the detail is empty.
                string detail = kv.Value.Select(x => x.Text).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "";
                // Unmatched groups always get Level.Unknown and go to d.Others, apart from the
                // rule findings.
                d.Others.Add(new EventFinding
                {
                    Key = kv.Key, Title = first.Provider + " (" + first.Id.ToString() + ")", Level = Level.Unknown,
                    Count = kv.Value.Count, Last = first.Time, Detail = detail
                });
            }
            return d;
        }

        // ---------- code / error-name tables -------------------

        static EventReader()
        {
            // Static field initializers, including Rules, run before this body. The rules reach
            // LiveCodes only inside Detail, which Analyze calls later. Keys are uint because codes
            // such as 0xC000021A exceed the int range.
            StopCodes = new Dictionary<uint, Stop>
            {
                { 0x0000000A, new Stop("IRQL_NOT_LESS_OR_EQUAL", "דרייבר פגום או זיכרון RAM תקול") },
                { 0x00000019, new Stop("BAD_POOL_HEADER", "דרייבר פגום או זיכרון RAM תקול") },
                { 0x0000001A, new Stop("MEMORY_MANAGEMENT", "בדרך כלל זיכרון RAM תקול; לבדוק זיכרון") },
                { 0x0000001E, new Stop("KMODE_EXCEPTION_NOT_HANDLED", "דרייבר פגום") },
                { 0x00000024, new Stop("NTFS_FILE_SYSTEM", "מערכת הקבצים או הכונן פגומים; להריץ chkdsk") },
                { 0x0000003B, new Stop("SYSTEM_SERVICE_EXCEPTION", "דרייבר פגום, לרוב של כרטיס המסך או אנטי-וירוס") },
                { 0x0000004E, new Stop("PFN_LIST_CORRUPT", "בדרך כלל זיכרון RAM תקול") },
                { 0x00000050, new Stop("PAGE_FAULT_IN_NONPAGED_AREA", "זיכרון RAM תקול או דרייבר פגום") },
                { 0x0000007A, new Stop("KERNEL_DATA_INPAGE_ERROR", "הכונן לא הצליח לקרוא נתונים: כונן או כבל תקולים") },
                { 0x0000007B, new Stop("INACCESSIBLE_BOOT_DEVICE", "Windows לא מגיע לכונן המערכת: מצב SATA/RAID ב-BIOS, דרייבר אחסון או כונן") },
                { 0x0000007E, new Stop("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "דרייבר פגום") },
                { 0x0000007F, new Stop("UNEXPECTED_KERNEL_MODE_TRAP", "תקלת חומרה (RAM או מעבד) או דרייבר") },
                { 0x0000009F, new Stop("DRIVER_POWER_STATE_FAILURE", "דרייבר נתקע במעבר לשינה או ביקיצה") },
                { 0x000000A0, new Stop("INTERNAL_POWER_ERROR", "תקלה בניהול צריכת החשמל (שינה / שינה עמוקה)") },
                { 0x000000BE, new Stop("ATTEMPTED_WRITE_TO_READONLY_MEMORY", "דרייבר פגום") },
                { 0x000000C2, new Stop("BAD_POOL_CALLER", "דרייבר פגום") },
                { 0x000000C4, new Stop("DRIVER_VERIFIER_DETECTED_VIOLATION", "Driver Verifier מצא דרייבר פגום") },
                { 0x000000C5, new Stop("DRIVER_CORRUPTED_EXPOOL", "דרייבר פגום") },
                { 0x000000D1, new Stop("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "דרייבר פגום, לרוב של רשת או אחסון") },
                { 0x000000E2, new Stop("MANUALLY_INITIATED_CRASH", "קריסה שהופעלה ידנית") },
                { 0x000000EF, new Stop("CRITICAL_PROCESS_DIED", "תהליך מערכת קרס: קובצי מערכת פגומים או כונן תקול") },
                { 0x000000F4, new Stop("CRITICAL_OBJECT_TERMINATION", "תהליך מערכת נסגר: לרוב כונן תקול") },
                { 0x000000FC, new Stop("ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY", "דרייבר פגום") },
                { 0x00000101, new Stop("CLOCK_WATCHDOG_TIMEOUT", "ליבת מעבד נתקעה: מעבד, BIOS או Overclock") },
                { 0x00000109, new Stop("CRITICAL_STRUCTURE_CORRUPTION", "דרייבר פגום או זיכרון RAM תקול") },
                { 0x0000010D, new Stop("WDF_VIOLATION", "דרייבר פגום (לרוב של התקן USB)") },
                { 0x00000113, new Stop("VIDEO_DXGKRNL_FATAL_ERROR", "תקלה בדרייבר כרטיס המסך") },
                { 0x00000116, new Stop("VIDEO_TDR_FAILURE", "כרטיס המסך לא הגיב: דרייבר, התחממות או כרטיס תקול") },
                { 0x00000117, new Stop("VIDEO_TDR_TIMEOUT_DETECTED", "כרטיס המסך לא הגיב בזמן") },
                { 0x00000119, new Stop("VIDEO_SCHEDULER_INTERNAL_ERROR", "תקלה בדרייבר כרטיס המסך") },
                { 0x00000124, new Stop("WHEA_UNCORRECTABLE_ERROR", "תקלת חומרה: מעבד, RAM, לוח אם, התחממות או מתח") },
                { 0x00000133, new Stop("DPC_WATCHDOG_VIOLATION", "דרייבר נתקע, לרוב של אחסון (SSD) או רשת") },
                { 0x00000139, new Stop("KERNEL_SECURITY_CHECK_FAILURE", "דרייבר פגום או זיכרון RAM תקול") },
                { 0x0000013A, new Stop("KERNEL_MODE_HEAP_CORRUPTION", "דרייבר פגום") },
                { 0x00000144, new Stop("BUGCODE_USB3_DRIVER", "תקלה בדרייבר USB 3 או בהתקן USB") },
                { 0x00000154, new Stop("UNEXPECTED_STORE_EXCEPTION", "לרוב כונן תקול או דרייבר אחסון") },
                { 0x0000015F, new Stop("CONNECTED_STANDBY_WATCHDOG_TIMEOUT_LIVEDUMP", "המחשב נתקע במצב המתנה מודרני") },
                { 0x000001A8, new Stop("DRIPS_SW_HW_DIVERGENCE_LIVEDUMP", "המחשב לא נכנס למצב המתנה עמוק") },
                { 0x000001CA, new Stop("SYNTHETIC_WATCHDOG_TIMEOUT", "המערכת נתקעה לזמן ממושך") },
                { 0x1000007E, new Stop("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED_M", "דרייבר פגום") },
                { 0x1000008E, new Stop("KERNEL_MODE_EXCEPTION_NOT_HANDLED_M", "דרייבר פגום או זיכרון RAM תקול") },
                { 0xC000021A, new Stop("WINLOGON_FATAL_ERROR", "תהליך מערכת קריטי קרס: קובצי מערכת פגומים") },
                { 0xC0000218, new Stop("REGISTRY_FILE_FAILURE", "קובץ רישום פגום או כונן תקול") },
            };

            // LiveKernelEvent codes with a plain-words hint
            LiveCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "141", "כרטיס המסך" }, { "117", "כרטיס המסך" }, { "193", "כרטיס המסך" },
                { "1b0", "כרטיס המסך" }, { "1b8", "כרטיס המסך, מסך שחור" },
                { "1a8", "מצב המתנה" }, { "15f", "מצב המתנה" }, { "144", "USB" },
                { "124", "שגיאת חומרה" }, { "1a1", "המערכת נתקעה" },
            };
        }

    }
}
