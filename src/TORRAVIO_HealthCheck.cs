/*
 * Gathers a support snapshot of Windows and Office licence state and system-drive encryption, and
 * holds the data for a timed CPU load test. Read clears the diagnostic log and the SPP cache, then
 * fills the snapshot's Windows, Office and BitLocker items one after another, each in its own try
 * so a failure only adds a line to Diag. Licence facts come from WMI and, for Office, from running
 * OSPP.VBS and parsing its text, all reduced to Lic records that Best ranks by status and product.
 * The Windows and Office checks pick a value, tone and detail from the best record's status and
 * channel, and add warning notes for KMS or the Ohook file. LoadSample and LoadTest only hold test
 * state: phase lengths, samples guarded by a lock, and result figures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BraroTo
{
    internal static class LicenseReader
    {
        /// <summary>
        /// Shared log of every record and failure seen during one Read; Read clears it first, so it
        /// only ever describes the latest run.
        /// </summary>
        public static readonly StringBuilder Diag = new StringBuilder();
        /// <summary>
        /// One licence record from any source; Status stays -1 when the source gives no
        /// recognisable status, and Source names where it came from for the log.
        /// </summary>
        class Lic { public string App = "", Name = "", Desc = "", Source = ""; public int Status = -1; }
        /// <summary>
        /// Compared against the lowercased ApplicationID of SPP rows, so these constants must stay
        /// lowercase.
        /// </summary>
        const string WinApp = "55c92734-d682-4d71-983e-d6ec3f16059f";
        const string OfficeApp = "0ff1ce15-a989-479d-af46-f275c6370663";
        /// <summary>
        /// Null means SPP has not been queried in this Read; Windows and Office both filter the
        /// same cached list, so the WMI query runs once per Read.
        /// </summary>
        static List<Lic> sppCache;

        public static void Read(Snapshot s)
        {
            // The cache is reset here so a second Read sees current licences and not those from
            // the previous run.
            Diag.Clear(); sppCache = null;
            try { s.Windows = Windows(s.StatusNotes); } catch (Exception x) { Diag.AppendLine("Windows: " + x.Message); }
            try { s.Office = Office(s.StatusNotes); } catch (Exception x) { Diag.AppendLine("Office: " + x.Message); }
            try { s.BitLocker = BitLocker(s.StatusNotes); } catch (Exception x) { Diag.AppendLine("BitLocker: " + x.Message); }
        }

        static List<Lic> AllSpp()
        {
            // The cache is set before the query, so a failed query leaves an empty list that is
            // not retried until the next Read.
            if (sppCache != null) return sppCache;
            sppCache = new List<Lic>();
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT ApplicationID, Name, Description, LicenseStatus, PartialProductKey FROM SoftwareLicensingProduct", null))
                {
                    // Rows with an empty partial product key are skipped, so only products that
                    // have a key installed become records.
                    if (Hw.Str(o["PartialProductKey"]).Length == 0) continue;
                    Lic l = new Lic { App = Hw.Str(o["ApplicationID"]).ToLowerInvariant(), Name = Hw.Str(o["Name"]), Desc = Hw.Str(o["Description"]), Status = (int)Hw.Long(o["LicenseStatus"]), Source = "SPP" };
                    sppCache.Add(l);
                    Diag.AppendLine("SPP: [" + l.App + "] " + l.Name + " | " + l.Desc + " | status " + l.Status);
                }
            }
            catch (Exception x) { Diag.AppendLine("SPP query failed: " + x.Message); }
            return sppCache;
        }

        /// <summary>
        /// Example: Spp(WinApp) keeps only records whose ApplicationID equals that constant; Office
        /// adds to the returned list, which is a new copy and leaves the cache unchanged.
        /// </summary>
        static List<Lic> Spp(string app) { return AllSpp().Where(l => l.App == app).ToList(); }

        /// <summary>
        /// Same shape as AllSpp but for the OSPP WMI class, which has no ApplicationID, so App
        /// stays empty; it is not cached, and a failed query yields an empty list.
        /// </summary>
        static List<Lic> OsppWmi()
        {
            List<Lic> list = new List<Lic>();
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT Name, Description, LicenseStatus, PartialProductKey FROM OfficeSoftwareProtectionProduct", null))
                {
                    if (Hw.Str(o["PartialProductKey"]).Length == 0) continue;
                    Lic l = new Lic { Name = Hw.Str(o["Name"]), Desc = Hw.Str(o["Description"]), Status = (int)Hw.Long(o["LicenseStatus"]), Source = "OSPP" };
                    list.Add(l);
                    Diag.AppendLine("OSPP WMI: " + l.Name + " | " + l.Desc + " | status " + l.Status);
                }
            }
            catch (Exception x) { Diag.AppendLine("OSPP WMI: " + x.Message); }
            return list;
        }

        static List<Lic> OsppScript()
        {
            List<Lic> list = new List<Lic>();
            string osppPath = null;
            List<string> roots = new List<string>();
            // Candidate Program Files roots without duplicates; on a 64-bit process ProgramW6432
            // and ProgramFiles are often the same folder.
            foreach (string r in new string[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                if (!string.IsNullOrEmpty(r) && !roots.Contains(r)) roots.Add(r);
            foreach (string r in roots)
                foreach (string v in new string[] { "Office16", "Office15", "Office14" })
                {
                    string p = Path.Combine(r, "Microsoft Office\\" + v + "\\OSPP.VBS");
                    // The first existing path wins, in root order and then Office16, Office15,
                    // Office14; later matches are ignored even though the loops continue.
                    if (osppPath == null && File.Exists(p)) osppPath = p;
                }
            if (osppPath == null) { Diag.AppendLine("ospp.vbs: not found"); return list; }
            Diag.AppendLine("ospp.vbs: " + osppPath);
            string txt = "";
            try
            {
                // Runs the script with cscript from the system directory, with //nologo so the
                // output starts directly with the status blocks.
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cscript.exe"), "//nologo \"" + osppPath + "\" /dstatus");
                info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
                // Console scripts write in the OEM code page, so decoding with it keeps non-ASCII
                // text in the output readable.
                info.StandardOutputEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                using (Process p = Process.Start(info))
                {
                    // Reading stdout asynchronously before waiting stops the child from blocking
                    // on a full pipe while this thread waits for it to exit.
                    System.Threading.Tasks.Task<string> reader = p.StandardOutput.ReadToEndAsync();
                    // After 45 seconds the process is killed and an empty list is returned, so
                    // Office falls through to its later checks.
                    if (!p.WaitForExit(45000)) { try { p.Kill(); } catch { } Diag.AppendLine("ospp.vbs: timeout"); return list; }
                    txt = reader.Result;
                }
            }
            catch (Exception x) { Diag.AppendLine("ospp.vbs failed: " + x.Message); return list; }
            Lic cur = null;
            // Each trimmed line splits at its first colon into an uppercased key and a value;
            // lines without a colon are skipped, and Trim also removes the '\r' left by splitting
            // on '\n'.
            foreach (string line in txt.Split('\n'))
            {
                string l = line.Trim();
                int c = l.IndexOf(':');
                if (c < 0) continue;
                string key = l.Substring(0, c).Trim().ToUpperInvariant();
                string val = l.Substring(c + 1).Trim();
                // Each LICENSE NAME line opens a new record; description and status lines that
                // come before any name are ignored.
                if (key == "LICENSE NAME") { cur = new Lic { Name = val, Source = "ospp.vbs" }; list.Add(cur); }
                else if (cur != null && key == "LICENSE DESCRIPTION") cur.Desc = val;
                else if (cur != null && key == "LICENSE STATUS")
                {
                    string s = val.ToUpperInvariant();
                    // UNLICENSED is tested before LICENSED because the second is a substring of
                    // the first; "LICENSED" maps to 1, which every caller treats as active, and
                    // unknown text gives -1.
                    cur.Status = s.Contains("UNLICENSED") ? 0
                        : s.Contains("LICENSED") ? 1
                        : s.Contains("OOB_GRACE") ? 2
                        : s.Contains("OOT_GRACE") ? 3
                        : s.Contains("NON_GENUINE") ? 4
                        : s.Contains("NOTIFICATION") ? 5
                        : s.Contains("EXTENDED") ? 6 : -1;
                }
            }
            foreach (Lic l in list) Diag.AppendLine("ospp.vbs: " + l.Name + " | " + l.Desc + " | status " + l.Status);
            if (list.Count == 0) Diag.AppendLine("ospp.vbs output:\r\n" + txt.Trim());
            return list;
        }

        static Lic Best(List<Lic> lics)
        {
            // Main products are those whose name and description mention neither Visio nor
            // Project.
            Func<Lic, bool> main = l => !Regex.IsMatch(l.Name + " " + l.Desc, "Visio|Project", RegexOptions.IgnoreCase);
            // Preference order is active main product, any active record, any main product, then
            // the first record. Example: [Visio status 1, ProPlus status 0] returns Visio, because
            // an active licence beats a main product; an empty list returns null.
            return lics.FirstOrDefault(l => l.Status == 1 && main(l))
                ?? lics.FirstOrDefault(l => l.Status == 1)
                ?? lics.FirstOrDefault(main)
                ?? lics.FirstOrDefault();
        }

        /// <summary>
        /// Maps a licence description to a channel code by substring, in order, with "" when
        /// nothing matches.
        /// </summary>
        static string Channel(string desc)
        {
            string d = desc.ToUpperInvariant();
            // KMS is tested first and the bare VOLUME test comes last, so "VOLUME_KMSCLIENT" gives
            // KMS and "VOLUME_MAK" gives MAK instead of the generic Volume.
            if (d.Contains("KMSCLIENT") || d.Contains("VOLUME_KMS")) return "KMS";
            if (d.Contains("VOLUME_MAK") || d.Contains("MAK")) return "MAK";
            if (d.Contains("OEM")) return "OEM";
            if (d.Contains("RETAIL")) return "Retail";
            if (d.Contains("TIMEBASED") || d.Contains("SUBSCRIPTION")) return "Sub";
            if (d.Contains("VOLUME")) return "Volume";
            return "";
        }

        /// <summary>
        /// Turns a Channel code into the Hebrew label shown in the detail; an empty or unknown code
        /// gives "", which Join then drops.
        /// </summary>
        static string ChannelLabel(string ch)
        {
            switch (ch)
            {
                case "OEM": return "רישיון יצרן (OEM)";
                case "Retail": return "רישיון קמעונאי";
                case "KMS": return "רישיון ארגוני (KMS)";
                case "MAK": return "רישיון ארגוני (MAK)";
                case "Sub": return "מנוי";
                case "Volume": return "רישיון ארגוני";
                default: return "";
            }
        }

        static StatusItem Windows(List<Note> notes)
        {
            StatusItem it = new StatusItem("Windows");
            string caption = "";
            // Takes the first OS caption and strips a leading "Microsoft" plus surrounding
            // non-word characters, e.g. "Microsoft Windows 11 Pro" becomes "Windows 11 Pro"; any
            // failure leaves the caption empty.
            try { foreach (ManagementObject o in Hw.Wmi("SELECT Caption FROM Win32_OperatingSystem", null)) { caption = Regex.Replace(Hw.Str(o["Caption"]), @"^\W*Microsoft\W+", "", RegexOptions.IgnoreCase); break; } } catch { }
            Lic b = Best(Spp(WinApp));
            string ch = b != null ? Channel(b.Desc) : "";
            it.Detail = Join(caption, ChannelLabel(ch));
            // No record means no key at all, so the result is Bad. Status 1 is Good, or Warn plus
            // a note when the channel is KMS. Statuses 2 to 6 are Warn with a grace or
            // notification detail, and anything else, including -1, is Bad.
            if (b == null) { it.Value = "לא מאוקטב"; it.Tone = Tone.Bad; it.Detail = Join(caption, "לא הוזן מפתח מוצר"); }
            else if (b.Status == 1) { it.Value = ch == "KMS" ? "מאוקטב ב-KMS" : "מאוקטב"; it.Tone = ch == "KMS" ? Tone.Warn : Tone.Good; if (ch == "KMS") notes.Add(new Note(Level.Warn, "Windows מאוקטב דרך KMS. במחשב שלא שייך לארגון זה בדרך כלל כלי הפעלה לא רשמי, וההפעלה פגה אם לא מתחדשת.")); }
            else if (b.Status >= 2 && b.Status <= 6) { it.Value = "לא מאוקטב"; it.Tone = Tone.Warn; it.Detail = Join(caption, "בתקופת חסד או התראה"); }
            else { it.Value = "לא מאוקטב"; it.Tone = Tone.Bad; }
            return it;
        }

        /// <summary>
        /// Office combines the registry name with SPP, OSPP WMI and, if needed, OSPP.VBS records,
        /// then decides in order: active licence, Ohook file, grace status, account licence files,
        /// not activated.
        /// </summary>
        static StatusItem Office(List<Note> notes)
        {
            StatusItem it = new StatusItem("Office");
            string name = InstalledOffice();
            Diag.AppendLine("Office installed: " + (name.Length > 0 ? name : "(none found in registry)"));
            List<Lic> lics = Spp(OfficeApp);
            lics.AddRange(OsppWmi());
            bool anyActive = lics.Any(l => l.Status == 1);
            // The script can take up to 45 seconds, so it runs only when no record is active yet
            // and either the registry or some record shows Office is present.
            if (!anyActive && (name.Length > 0 || lics.Count > 0)) lics.AddRange(OsppScript());
            Lic b = Best(lics);
            if (name.Length == 0 && b == null) { it.Value = "לא מותקן"; it.Tone = Tone.Off; it.Detail = ""; return it; }
            // When the registry gives no name but a licence exists, a name is built from the
            // licence text.
            if (name.Length == 0 && b != null) name = OfficeNameFromLicense(b.Name + " " + b.Desc);

            if (b != null && b.Status == 1)
            {
                string ch = Channel(b.Desc + " " + b.Name);
                it.Detail = Join(name, ChannelLabel(ch));
                if (ch == "KMS") { it.Value = "מאוקטב ב-KMS"; it.Tone = Tone.Warn; notes.Add(new Note(Level.Warn, "Office מאוקטב דרך KMS. במחשב שלא שייך לארגון זה בדרך כלל כלי הפעלה לא רשמי.")); }
                else { it.Value = "מאוקטב"; it.Tone = Tone.Good; }
                return it;
            }
            // Reached only when no record has status 1, so finding the file here is reported as
            // unofficial activation and not as a valid licence.
            if (OhookFile().Length > 0)
            {
                it.Value = "הפעלה לא רשמית"; it.Tone = Tone.Warn;
                it.Detail = Join(name, "עקיפת רישוי (Ohook)");
                notes.Add(new Note(Level.Warn, "Office מציג \"המוצר הופעל\", אבל אין לו רישיון תקף. נמצא קובץ עקיפה בתיקיית Office, כלומר ההפעלה נעשתה בכלי לא רשמי."));
                return it;
            }
            if (b != null && b.Status >= 2 && b.Status <= 6)
            { it.Value = "לא מאוקטב"; it.Tone = Tone.Warn; it.Detail = Join(name, "בתקופת חסד או התראה"); return it; }
            // Licence files left by an account sign-in count as activated only after every
            // record-based check has failed.
            if (HasAccountLicense())
            { it.Value = "מאוקטב"; it.Tone = Tone.Good; it.Detail = Join(name, "מחובר לחשבון Microsoft"); return it; }
            // Bad when a record exists but is neither active nor in grace; only Warn with "no
            // licence found" when no record was found at all.
            it.Value = "לא מאוקטב"; it.Tone = b != null ? Tone.Bad : Tone.Warn; it.Detail = Join(name, b != null ? "" : "לא נמצא רישיון");
            return it;
        }

        /// <summary>
        /// Returns the first existing sppc.dll under either vfs folder in any Program Files root,
        /// or "" when none exists; per-path errors are ignored.
        /// </summary>
        static string OhookFile()
        {
            List<string> roots = new List<string>();
            foreach (string r in new string[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                if (!string.IsNullOrEmpty(r) && !roots.Contains(r)) roots.Add(r);
            foreach (string r in roots)
                foreach (string rel in new string[] { "Microsoft Office\\root\\vfs\\System\\sppc.dll", "Microsoft Office\\root\\vfs\\SystemX86\\sppc.dll" })
                {
                    string p = Path.Combine(r, rel);
                    try { if (File.Exists(p)) { Diag.AppendLine("Ohook file found: " + p); return p; } } catch { }
                }
            Diag.AppendLine("Ohook file: none");
            return "";
        }

        static string InstalledOffice()
        {
            try
            {
                // Click-to-Run config is checked in the 64-bit view first, then the 32-bit view;
                // the first id that PrettyRelease can name is returned.
                foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey c2r = b.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
                {
                    if (c2r == null) continue;
                    string ids = Hw.Str(c2r.GetValue("ProductReleaseIds"));
                    foreach (string raw in ids.Split(','))
                    {
                        string n = PrettyRelease(raw.Trim());
                        if (n.Length > 0) return n;
                    }
                    // Ids exist but all were excluded (for example only Visio), so a generic
                    // "Office" is still reported as installed.
                    if (ids.Length > 0) return "Office";
                }
                foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // Falls back to MSI installs, newest version first; any registry exception
                    // ends the search with "".
                    foreach (string ver in new string[] { "16.0", "15.0", "14.0" })
                        using (RegistryKey msi = b.OpenSubKey(@"SOFTWARE\Microsoft\Office\" + ver + @"\Common\InstallRoot"))
                            if (msi != null && Hw.Str(msi.GetValue("Path")).Length > 0)
                                return ver == "16.0" ? "Office 2016 ומעלה" : ver == "15.0" ? "Office 2013" : "Office 2010";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Turns a Click-to-Run release id into a display name, or "" for add-on products that are
        /// not a main Office suite.
        /// </summary>
        static string PrettyRelease(string id)
        {
            if (id.Length == 0 || Regex.IsMatch(id, "Visio|Project|Language|Proofing|AccessRuntime|SkypeFor|OneNoteFree", RegexOptions.IgnoreCase)) return "";
            if (id.StartsWith("O365", StringComparison.OrdinalIgnoreCase)) return "Microsoft 365";
            // Only 2016, 2019, 2021 and 2024 are recognised; y keeps a leading space so it can be
            // appended directly.
            Match yr = Regex.Match(id, "20(16|19|21|24)");
            string y = yr.Success ? " " + yr.Value : "";
            // LTSC needs both a Volume id and a 2021 or 2024 year. Example: "ProPlus2021Volume"
            // gives "Office LTSC Professional Plus 2021", "O365ProPlusRetail" gives "Microsoft
            // 365", and "VisioPro2021Retail" gives "".
            bool ltsc = Regex.IsMatch(id, "Volume", RegexOptions.IgnoreCase) && Regex.IsMatch(y, "2021|2024");
            if (Regex.IsMatch(id, "^ProPlus", RegexOptions.IgnoreCase)) return (ltsc ? "Office LTSC Professional Plus" : "Office Professional Plus") + y;
            if (ltsc && Regex.IsMatch(id, "^Standard", RegexOptions.IgnoreCase)) return "Office LTSC Standard" + y;
            if (Regex.IsMatch(id, "^HomeBusiness", RegexOptions.IgnoreCase)) return "Office Home & Business" + y;
            if (Regex.IsMatch(id, "^HomeStudent", RegexOptions.IgnoreCase)) return "Office Home & Student" + y;
            if (Regex.IsMatch(id, "^Professional", RegexOptions.IgnoreCase)) return "Office Professional" + y;
            if (Regex.IsMatch(id, "^Standard", RegexOptions.IgnoreCase)) return "Office Standard" + y;
            if (Regex.IsMatch(id, "^Home2024", RegexOptions.IgnoreCase)) return "Office Home 2024";
            return "Office" + y;
        }

        /// <summary>
        /// A four-digit year wins over a two-digit version. Example: "Office 16,
        /// Office16ProPlusVL_KMS_Client edition" has no 20xx, so "Office 16" matches and gives
        /// "Office 2016"; text matching neither gives "Office".
        /// </summary>
        static string OfficeNameFromLicense(string name)
        {
            Match yr = Regex.Match(name, "20(13|16|19|21|24)");
            if (yr.Success) return "Office " + yr.Value;
            Match ver = Regex.Match(name, @"Office\s*(\d{2})", RegexOptions.IgnoreCase);
            if (ver.Success) switch (ver.Groups[1].Value) { case "15": return "Office 2013"; case "16": return "Office 2016"; case "19": return "Office 2019"; case "21": return "Office 2021"; case "24": return "Office 2024"; }
            return "Office";
        }

        /// <summary>
        /// True when any file exists at any depth under the machine-wide or any user's Office
        /// Licenses folder.
        /// </summary>
        static bool HasAccountLicense()
        {
            try
            {
                List<string> dirs = new List<string>();
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (common.Length > 0) dirs.Add(Path.Combine(common, @"Microsoft\Office\Licenses"));
                // SystemDrive falls back to "C:"; each profile folder under Users is checked, and
                // an unreadable one is skipped by the inner catch.
                string usersRoot = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + "\\Users";
                if (Directory.Exists(usersRoot)) foreach (string u in Directory.GetDirectories(usersRoot)) dirs.Add(Path.Combine(u, @"AppData\Local\Microsoft\Office\Licenses"));
                foreach (string d in dirs)
                {
                    try { if (Directory.Exists(d) && Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Any()) return true; } catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads every encryptable volume, keeps the protection and conversion values of the system
        /// drive, and counts other lettered volumes that look protected or converted.
        /// </summary>
        static StatusItem BitLocker(List<Note> notes)
        {
            StatusItem it = new StatusItem("BitLocker");
            // Example: SystemDrive "c:\" becomes "C:", the same form as the uppercased DriveLetter
            // it is compared with.
            string sys = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\').ToUpperInvariant();
            bool found = false; int prot = -1, conv = -1, extra = 0;
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT DriveLetter, ProtectionStatus, ConversionStatus FROM Win32_EncryptableVolume", @"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption"))
                {
                    string ltr = Hw.Str(o["DriveLetter"]).ToUpperInvariant();
                    int p = (int)Hw.Long(o["ProtectionStatus"]), c = (int)Hw.Long(o["ConversionStatus"]);
                    // Other volumes count as extra when protection is 1, or conversion is 1 or
                    // more but not 3; volumes without a letter are never counted.
                    if (ltr == sys) { found = true; prot = p; conv = c; }
                    else if (ltr.Length > 0 && (p == 1 || (c >= 1 && c != 3))) extra++;
                }
            }
            catch { it.Value = "לא ידוע"; it.Tone = Tone.Off; it.Detail = "אי אפשר לקרוא את מצב ההצפנה"; return it; }
            // A query that worked but did not list the system drive is shown as unknown, with no
            // detail.
            if (!found) { it.Value = "לא ידוע"; it.Tone = Tone.Off; return it; }
            // Example: two extra volumes add " ועוד 2 מוצפנים" to whichever detail is chosen
            // below.
            string suffix = extra > 0 ? " ועוד " + extra + " מוצפנים" : "";
            if (prot == 1) { it.Value = "פעיל"; it.Tone = Tone.Info; it.Detail = "כונן " + Present.Ltr(sys) + " מוצפן" + suffix; }
            else if (conv == 2) { it.Value = "בהצפנה"; it.Tone = Tone.Warn; it.Detail = "כונן " + Present.Ltr(sys) + " מוצפן כעת" + suffix; }
            else if (conv == 1 || conv == 4) { it.Value = "מושהה"; it.Tone = Tone.Warn; it.Detail = "מוצפן, ההגנה מושהית" + suffix; }
            else if (conv == 3) { it.Value = "בפענוח"; it.Tone = Tone.Warn; it.Detail = "ההצפנה מוסרת כעת" + suffix; }
            else { it.Value = "כבוי"; it.Tone = Tone.Off; it.Detail = "כונן " + Present.Ltr(sys) + " לא מוצפן" + suffix; }
            // Protection 1 wins over conversion in the branches above; the recovery-key note is
            // added for protection 1 or conversion 1, 2 or 4, but not for 3 alone.
            if (prot == 1 || conv == 1 || conv == 2 || conv == 4) notes.Add(new Note(Level.Unknown, "BitLocker פעיל בכונן המערכת. לפני עדכון BIOS, החלפת לוח אם או העברת הכונן, צריך את מפתח השחזור."));
            return it;
        }

        /// <summary>
        /// Joins two parts with ", " and skips an empty side. Example: ("Windows 11 Pro", "") gives
        /// "Windows 11 Pro", and (null, null) gives "".
        /// </summary>
        static string Join(string a, string b) { if (string.IsNullOrEmpty(a)) return b ?? ""; if (string.IsNullOrEmpty(b)) return a; return a + ", " + b; }
    }

    /// <summary>
    /// One reading of the load test; T is a time value and Phase an integer phase marker, while NaN
    /// temperature or clock means that reading was not taken.
    /// </summary>
    internal class LoadSample
    {
        public double T;
        public int Phase;
        public double TempC = double.NaN;
        public double ClockMHz = double.NaN;
        public Dictionary<string, double> Zones = new Dictionary<string, double>();
    }

    /// <summary>
    /// State of one timed test with idle, load and recovery phases, plus its samples and result
    /// figures.
    /// </summary>
    internal class LoadTest
    {
        /// <summary>
        /// Volatile so these flags are read fresh when another thread changes them.
        /// </summary>
        public volatile bool Running, Done, Cancelled;
        public double IdleSec = 3, LoadSec = 20, RecoverySec = 6;
        /// <summary>
        /// With the default lengths, Total is 3 + 20 + 6 = 29 seconds.
        /// </summary>
        public double Total { get { return IdleSec + LoadSec + RecoverySec; } }
        public double Elapsed;
        public readonly List<LoadSample> Samples = new List<LoadSample>();
        public readonly object Lock = new object();
        public bool OnBattery;
        public int Threads;
        public string Sensor = "";
        public double BaseMHz = double.NaN, IdleTemp = double.NaN, MaxTemp = double.NaN, AvgLoadTemp = double.NaN, EndTemp = double.NaN;
        /// <summary>
        /// Returns the temperature of the newest sample that has one, or NaN if none does; it takes
        /// Lock so the list is read under the same lock other code can hold.
        /// </summary>
        public double CurrentTemp
        {
            get { lock (Lock) { LoadSample s = Samples.LastOrDefault(x => !double.IsNaN(x.TempC)); return s != null ? s.TempC : double.NaN; } }
        }
        public double PeakClock = double.NaN, SustainedClock = double.NaN, ClockDrop = double.NaN;
        public Level Level;
        public readonly List<Note> Notes = new List<Note>();
        /// <summary>
        /// True only once MaxTemp has been set to a real number, since it starts as NaN.
        /// </summary>
        public bool HasTemp { get { return !double.IsNaN(MaxTemp); } }
    }
}
