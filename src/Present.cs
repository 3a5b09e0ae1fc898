using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BraroTo
{
    internal static class Present
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // סימן כיווניות ימין-לשמאל (RLM): מונע ערבוב כשאחריו מילה אנגלית.
        private const string Rlm = "\u200F";

        // מספר/מזהה אנגלי בתוך טקסט עברי ינוע למיקום הנכון ויתערבב. עוטפים אותו
        // בסימני LRM משני הצדדים - ה-BiDi מתייחס אליו כאל יחידה שלמה.
        public static string Ltr(string s)
        {
            return "\u200E" + s + "\u200E";
        }

        public static string N(long v)
        {
            return v.ToString("N0", Inv);
        }

        public static string Wh(BatteryData b, long mWh)
        {
            if (mWh < 0) return "—";
            return b.Relative ? N(mWh) : (mWh / 1000.0).ToString("0.0", Inv) + " Wh";
        }

        public static string Size(long bytes)
        {
            if (bytes <= 0) return "";
            return bytes >= 1000000000000.0
                ? (bytes / 1e12).ToString(bytes >= 10000000000000.0 ? "0" : "0.##", Inv) + " TB"
                : (Math.Round(bytes / 1e9)).ToString("0", Inv) + " GB";
        }

        // בתים ביחידות עשרוניות: GB = 10^9, MB = 10^6.
        public static string Bytes(double b)
        {
            if (b < 0) return "—";
            if (b >= 1e12) return (b / 1e12).ToString(b >= 1e14 ? "0" : "0.0", Inv) + " TB";
            if (b >= 1e9)
                return (Math.Round(b / 1e9)).ToString("0", Inv) + " GB";
            return (Math.Round(b / 1e6)).ToString("0", Inv) + " MB";
        }

        public static string Duration(int seconds)
        {
            if (seconds <= 0) return "";
            int h = seconds / 3600, m = (seconds % 3600) / 60;
            return h == 0 ? m + " דק'" : h == 1 ? "שעה ו-" + m + " דק'" : h + " שעות ו-" + m + " דק'";
        }

        public static string Chemistry(string c)
        {
            string v = (c ?? "").ToUpperInvariant().Replace("-", "").Replace(" ", "");
            if (v == "LION" || v == "LII" || v == "LIION") return "Li-ion";
            if (v == "LIP" || v == "LIPO" || v == "LIPOLY") return "Li-polymer";
            if (v == "PBAC") return "עופרת-חומצה";
            if (v == "NIMH") return "NiMH";
            if (v == "NICD") return "NiCd";
            return c ?? "";
        }

        public static string BatteryVerdict(BatteryData b)
        {
            switch (b.Level)
            {
                case Level.Good: return "תקינה";
                case Level.Warn: return "בלאי בינוני";
                case Level.Bad: return "מומלץ להחליף";
                default: return "לא ידוע";
            }
        }

        public static string BatterySubtitle(BatteryData b)
        {
            return (b.Manufacturer + " " + b.Name).Trim();
        }

        public static string PowerState(BatteryData b)
        {
            if (b.Charging) return "בטעינה";
            if (b.OnAC) return "מחובר לחשמל";
            if (b.Discharging) return "פועל על סוללה";
            return "—";
        }

        public static List<KeyValuePair<string, string>> BatteryStats(BatteryData b, SystemData sys)
        {
            var r = new List<KeyValuePair<string, string>>();
            r.Add(KV("קיבולת מקורית", Wh(b, b.Design)));
            r.Add(KV("קיבולת מלאה היום", Wh(b, b.Full)));
            r.Add(KV("מחזורי טעינה", b.Cycles >= 0 ? N(b.Cycles) : "לא מדווח"));
            r.Add(KV("מצב", PowerState(b)));
            if (b.Discharging && !b.OnAC && sys != null && sys.SecondsLeft > 0)
                r.Add(KV("זמן משוער שנותר", Duration(sys.SecondsLeft)));
            if (b.RateMw != int.MinValue && b.RateMw != 0)
                r.Add(KV(b.RateMw > 0 ? "קצב טעינה" : "צריכת הספק", (Math.Abs(b.RateMw) / 1000.0).ToString("0.0", Inv) + " W"));
            if (b.VoltageMv > 0)
                r.Add(KV("מתח", (b.VoltageMv / 1000.0).ToString("0.00", Inv) + " V"));
            if (!double.IsNaN(b.TempC))
                r.Add(KV("טמפרטורה", b.TempC.ToString("0", Inv) + "°C"));
            string ch = Chemistry(b.Chemistry);
            if (ch.Length > 0) r.Add(KV("כימיה", ch));
            if (b.Manufacturer.Length > 0) r.Add(KV("יצרן", b.Manufacturer));
            if (b.ManufactureDate.Length > 0) r.Add(KV("תאריך ייצור", b.ManufactureDate));
            if (b.Serial.Length > 0) r.Add(KV("מספר סידורי", b.Serial));
            return r;
        }

        public static string DiskVerdict(DiskData d)
        {
            switch (d.Level)
            {
                case Level.Good: return "תקין";
                case Level.Warn: return "דורש מעקב";
                case Level.Bad: return "מומלץ להחליף";
                default: return "אין נתונים";
            }
        }

        public static string BusName(int bus)
        {
            if (bus == DiskReader.BusNvme) return "NVMe";
            if (bus == DiskReader.BusAta || bus == DiskReader.BusSata) return "SATA";
            if (bus == DiskReader.BusRaid) return "RAID";
            if (bus == DiskReader.BusScsi) return "SCSI";
            if (bus == DiskReader.BusSas) return "SAS";
            if (bus == DiskReader.BusMmc) return "eMMC";
            if (bus == DiskReader.BusUfs) return "UFS";
            return "";
        }

        public static string Kind(DiskData d)
        {
            if (d.BusType == DiskReader.BusMmc) return "eMMC";
            if (d.BusType == DiskReader.BusUfs) return "UFS";
            if (d.IsNvme) return "NVMe SSD";
            string b = BusName(d.BusType);
            return ((b.Length > 0 ? b + " " : "") + (d.IsSsd ? "SSD" : "HDD")).Trim();
        }

        public static string LifeSource(DiskData d)
        {
            if (d.Source == "NVMe") return "לפי דיווח הבלאי של הכונן";
            if (d.Source == "ATA") return "לפי נתון SMART של היצרן";
            return "לפי נתוני Windows";
        }

        public static string NoLifeMessage(DiskData d)
        {
            if (!d.SmartOk) return "אי אפשר לקרוא נתוני SMART מהכונן הזה (בקר RAID או דרייבר של יצרן).";
            if (!d.IsSsd) return "כונן מכני: אין מדד בלאי. התקינות נקבעת לפי סקטורים פגומים ושגיאות.";
            return "הכונן לא מדווח אחוז בלאי. התקינות נקבעת לפי שאר נתוני ה-SMART.";
        }

        public static List<KeyValuePair<string, string>> DiskStats(DiskData d)
        {
            var r = new List<KeyValuePair<string, string>>();
            if (!double.IsNaN(d.TempC)) r.Add(KV("טמפרטורה", d.TempC.ToString("0", Inv) + "°C"));
            if (d.PowerOnHours >= 0) r.Add(KV("שעות פעולה", N(d.PowerOnHours) + " שעות"));
            if (d.BytesWritten >= 0) r.Add(KV("נתונים שנכתבו", (d.WrittenApprox ? "~" : "") + Bytes(d.BytesWritten)));
            if (d.BytesRead >= 0) r.Add(KV("נתונים שנקראו", (d.WrittenApprox ? "~" : "") + Bytes(d.BytesRead)));
            if (d.PowerCycles >= 0) r.Add(KV("הדלקות", N(d.PowerCycles)));
            if (d.UnsafeShutdowns >= 0) r.Add(KV("כיבויים לא תקינים", N(d.UnsafeShutdowns)));
            if (d.Source == "NVMe")
            {
                if (d.MediaErrors >= 0) r.Add(KV("שגיאות מדיה", N(d.MediaErrors)));
                if (d.AvailableSpare >= 0) r.Add(KV("רזרבה זמינה", d.AvailableSpare + "%"));
            }
            else
            {
                if (d.Reallocated >= 0) r.Add(KV("סקטורים שהוחלפו", N(d.Reallocated)));
                if (d.Pending >= 0) r.Add(KV("סקטורים לא יציבים", N(d.Pending)));
                if (d.Uncorrectable >= 0) r.Add(KV("שגיאות שלא תוקנו", N(d.Uncorrectable)));
            }
            if (d.Serial.Length > 0) r.Add(KV("מספר סידורי", d.Serial));
            if (d.Firmware.Length > 0) r.Add(KV("קושחה", d.Firmware));
            return r;
        }

        public static string CacheSize(long bytes)
        {
            if (bytes <= 0) return "";
            return bytes >= 1024 * 1024
                ? (bytes / 1048576.0).ToString(bytes % (1024 * 1024) == 0 ? "0" : "0.#", Inv) + " MB"
                : (bytes / 1024) + " KB";
        }

        public static List<string> CpuChips(CpuData c)
        {
            var r = new List<string> { "מעבד" };
            if (c.Gen.Length > 0) r.Add("דור " + c.Gen);
            if (c.Count > 1) r.Add(c.Count + " מעבדים");
            return r;
        }

        public static string CpuThreadsLine(CpuData c)
        {
            return c.Threads > 0 ? c.Threads + " תהליכונים" : "";
        }

        public static string CpuSplitLine(CpuData c)
        {
            if (c.Hybrid) return c.PCores + " ליבות ביצועים, " + c.ECores + " חסכוניות";
            if (c.Threads > 0 && c.Cores > 0 && c.Threads == c.Cores * 2)
                return "2 תהליכונים לכל ליבה";
            return "";
        }

        public static List<KeyValuePair<string, string>> CpuStats(CpuData c)
        {
            var r = new List<KeyValuePair<string, string>>();
            if (c.BaseMHz > 0) r.Add(KV("תדר בסיס", (c.BaseMHz / 1000.0).ToString("0.00", Inv) + " GHz"));
            if (c.Hybrid) r.Add(KV("ליבות ביצועים / חסכוניות", c.PCores + " / " + c.ECores));
            if (c.L2 > 0) r.Add(KV("מטמון L2", CacheSize(c.L2)));
            if (c.L3 > 0) r.Add(KV("מטמון L3", CacheSize(c.L3)));
            if (c.Socket.Length > 0) r.Add(KV("שקע", c.Socket));
            return r;
        }

        public static string GB(double mb)
        {
            double g = mb / 1024.0;
            return g.ToString(Math.Abs(g - Math.Round(g)) < 0.05 ? "0" : "0.#", Inv) + " GB";
        }

        public static string MemTypes(MemData m)
        {
            var set = new List<string>();
            foreach (var mod in m.Modules)
            {
                string t = MemReader.TypeName(mod.Type);
                if (!mod.Empty && t.Length > 0 && !set.Contains(t)) set.Add(t);
            }
            return string.Join(" + ", set);
        }

        private static int MinSpeed(MemData m, bool configured)
        {
            int sp = 0;
            foreach (var mod in m.Modules)
            {
                if (mod.Empty) continue;
                int v = configured ? mod.ConfSpeed : mod.Speed;
                if (v > 0 && (sp == 0 || v < sp)) sp = v;
            }
            return sp;
        }

        public static string MemSubLine(MemData m)
        {
            string ty = MemTypes(m);
            int removable = 0;
            foreach (var mod in m.Modules) if (!mod.Empty && !mod.Soldered) removable++;
            var parts = new List<string>();
            if (ty.Length > 0) parts.Add(ty);
            if (m.SolderedMB > 0) parts.Add(removable > 0 ? "מולחם + " + removable + " מודולים" : "מולחם");
            else if (removable > 0) parts.Add(removable == 1 ? "מודול אחד" : removable + " מודולים");
            return string.Join(", ", parts);
        }

        public static List<string> MemChips(MemData m)
        {
            var r = new List<string>();
            string ty = MemTypes(m);
            if (ty.Length > 0) r.Add(ty);
            int sp = MinSpeed(m, false);
            if (sp > 0) r.Add(sp + " MT/s");
            return r;
        }

        public static List<KeyValuePair<string, string>> MemStats(MemData m)
        {
            var r = new List<KeyValuePair<string, string>>();
            int rated = MinSpeed(m, false);
            int conf = MinSpeed(m, true);
            if (rated > 0) r.Add(KV("מהירות מדורגת", rated + " MT/s"));
            if (conf > 0) r.Add(KV("מהירות בפועל", conf + " MT/s"));
            int all = m.RemovableUsed + m.EmptySlots;
            if (all > 0) r.Add(KV("חריצים בשימוש", m.RemovableUsed + " מתוך " + all));
            if (m.SolderedMB > 0) r.Add(KV("מולחם ללוח", GB(m.SolderedMB)));
            if (m.MaxBytes > 0 && m.MaxBytes >= m.TotalMB * 1048576L)
                r.Add(KV("מקסימום לפי BIOS", GB(m.MaxBytes / 1048576.0)));
            if (m.UsableBytes > 0) r.Add(KV("זמין ל-Windows", (m.UsableBytes / 1073741824.0).ToString("0.0", Inv) + " GB"));
            return r;
        }

        public static List<string> GpuChips(GpuData g)
        {
            var r = new List<string> { g.Dedicated ? "כרטיס מסך ייעודי" : "כרטיס מסך מובנה" };
            if (g.Dedicated && g.VramBytes > 0) r.Add(GB(g.VramBytes / 1048576.0));
            return r;
        }

        public static string GpuVerdict(GpuData g)
        {
            if (g.NoDriver) return "חסר דרייבר";
            if (g.ErrorCode != 0) return "תקלה";
            return null;
        }

        public static List<KeyValuePair<string, string>> GpuStats(GpuData g)
        {
            var r = new List<KeyValuePair<string, string>>();
            r.Add(KV("זיכרון גרפי", g.Dedicated ? (g.VramBytes > 0 ? GB(g.VramBytes / 1048576.0) : "—") : "משותף עם ה-RAM"));
            if (g.DriverVersion.Length > 0) r.Add(KV("גרסת דרייבר", g.DriverVersion));
            if (g.DriverDate.Length > 0) r.Add(KV("תאריך דרייבר", g.DriverDate));
            if (g.Resolution.Length > 0) r.Add(KV("תצוגה פעילה", g.Resolution));
            return r;
        }

        public static List<KeyValuePair<string, string>> BoardStats(BoardData b)
        {
            var r = new List<KeyValuePair<string, string>>();
            if (b.Manufacturer.Length > 0) r.Add(KV("יצרן", b.Manufacturer));
            if (b.Product.Length > 0) r.Add(KV("דגם לוח", b.Product));
            if (b.Version.Length > 0) r.Add(KV("גרסת לוח", b.Version));
            if (b.BiosVersion.Length > 0) r.Add(KV("גרסת BIOS", b.BiosVersion));
            if (b.BiosDate.Length > 0) r.Add(KV("תאריך BIOS", b.BiosDate));
            if (b.Firmware.Length > 0) r.Add(KV("מצב אתחול", b.Firmware));
            if (b.SecureBoot >= 0) r.Add(KV("Secure Boot", b.SecureBoot == 1 ? "פעיל" : "כבוי"));
            if (b.Tpm.Length > 0) r.Add(KV("TPM", b.Tpm));
            if (b.Serial.Length > 0) r.Add(KV("מספר סידורי", b.Serial));
            return r;
        }

        private static KeyValuePair<string, string> KV(string k, string v)
        {
            return new KeyValuePair<string, string>(k, v);
        }

        public static string MBps(double v) { return double.IsNaN(v) ? "—" : v.ToString(v < 10 ? "0.0" : "0", Inv) + " MB/s"; }

        public static string Score(double v) { return double.IsNaN(v) ? "—" : Math.Round(v).ToString("N0", Inv); }

        public static List<KeyValuePair<string, string>> DiskBenchStats(DiskBench b)
        {
            var r = new List<KeyValuePair<string, string>>();
            r.Add(KV("קריאה רציפה", MBps(b.ReadMBps)));
            r.Add(KV("כתיבה רציפה", MBps(b.WriteMBps)));
            r.Add(KV("קריאה אקראית 4K", MBps(b.Rand4kMBps)));
            r.Add(KV("פעולות 4K בשנייה", double.IsNaN(b.Iops) ? "—" : N((long)b.Iops)));
            if (b.TestBytes > 0) r.Add(KV("נפח הבדיקה", Bytes(b.TestBytes)));
            if (!double.IsNaN(b.FreePct)) r.Add(KV("מקום פנוי ב-" + Ltr(b.Volume), Math.Round(b.FreePct).ToString("0", Inv) + "%"));
            return r;
        }

        public static List<KeyValuePair<string, string>> CpuBenchStats(CpuBench b)
        {
            var r = new List<KeyValuePair<string, string>>();
            r.Add(KV("ניקוד חד-ליבתי", Score(b.Single)));
            r.Add(KV("ניקוד רב-ליבתי", Score(b.Multi)));
            r.Add(KV("התרחבות", (!double.IsNaN(b.Multi) && !double.IsNaN(b.Single) && b.Single > 0) ? "×" + (b.Multi / b.Single).ToString("0.0", Inv) : "—"));
            r.Add(KV("תהליכונים", b.Threads.ToString(Inv)));
            return r;
        }

        public static string Mbps(double v) { return double.IsNaN(v) ? "—" : v.ToString(v < 10 ? "0.0" : "0", Inv) + " Mbps"; }

        public static List<KeyValuePair<string, string>> SpeedStats(SpeedTest st)
        {
            var r = new List<KeyValuePair<string, string>>();
            r.Add(KV("הורדה", Mbps(st.DownMbps)));
            r.Add(KV("העלאה", Mbps(st.UpMbps)));
            r.Add(KV("זמן תגובה", double.IsNaN(st.PingMs) ? "—" : st.PingMs.ToString("0", Inv) + " ms"));
            r.Add(KV("ריצוד", double.IsNaN(st.JitterMs) ? "—" : st.JitterMs.ToString("0", Inv) + " ms"));
            if (st.Server.Length > 0) r.Add(KV("שרת", st.Server));
            if (st.Link.Length > 0) r.Add(KV("חיבור", st.Link));
            if (st.BytesMoved > 0) r.Add(KV("נתונים שהועברו", Bytes(st.BytesMoved)));
            return r;
        }

        private static string When(DateTime t)
        {
            return t == DateTime.MinValue ? "לא ידוע" : Ltr(t.ToString("dd/MM/yyyy HH:mm"));
        }

        private static string Day(DateTime t)
        {
            return Ltr(t.ToString("dd/MM"));
        }

        public static List<KeyValuePair<string, string>> EventStats(EventData d)
        {
            var r = new List<KeyValuePair<string, string>>();
            r.Add(KV("הפעלה אחרונה", When(d.LastBoot) + (d.BootKind.Length > 0 && d.BootKind != "רגילה" ? ", " + d.BootKind : "")));
            r.Add(KV(d.LastShutdownClean ? "כיבוי אחרון" : "כיבוי אחרון (התגלה בהפעלה)",
                d.LastShutdown == DateTime.MinValue ? "לא נמצא ביומן" : (When(d.LastShutdown) + ", " + d.LastShutdownKind)));
            if (d.LastShutdownBy.Length > 0)
                r.Add(KV(d.LastShutdownClean ? "יוזם הכיבוי" : "הסיבה", d.LastShutdownBy));
            r.Add(KV("מסך כחול (BSOD)",
                d.Bsods.Count == 0 ? "לא נמצא"
                : d.BsodsInWindow > 0 ? (d.BsodsInWindow + " ב-" + d.Days + " יום, אחרון " + Day(d.Bsods[0].Time))
                : ("אחרון ב-" + Day(d.Bsods[0].Time) + " (לפני יותר מ-" + d.Days + " יום)")));
            r.Add(KV("כיבויים לא תקינים",
                d.Unexpected == 0 ? ("אין ב-" + d.Days + " יום") : (d.Unexpected + " ב-" + d.Days + " יום, אחרון " + Day(d.LastUnexpected))));
            r.Add(KV("שגיאות ביומן המערכת", d.SystemRead ? ((d.SystemTruncated ? "יותר מ-" : "") + d.SystemErrors.ToString("N0") + " ב-" + d.Days + " יום") : "לא נקרא"));
            r.Add(KV("שגיאות ביומן היישומים", d.AppRead ? ((d.AppTruncated ? "יותר מ-" : "") + d.AppErrors.ToString("N0") + " ב-" + d.Days + " יום") : "לא נקרא"));
            if (d.Minidumps > 0) r.Add(KV("קובצי Minidump", d.Minidumps.ToString()));
            return r;
        }

        public static string EventVerdict(EventData d, out Level lv)
        {
            if (!d.SystemRead && !d.AppRead) { lv = Level.Unknown; return "היומן לא נקרא"; }
            bool bad = d.BsodsInWindow > 0 || d.Findings.Any(f => f.Level == Level.Bad);
            int problems = d.Findings.Count(f => f.Level != Level.Unknown)
                + (d.BsodsInWindow > 0 ? 1 : 0) + (d.Unexpected > 0 ? 1 : 0);
            bool notable = d.Unexpected > 0 || problems > 0 || d.Bsods.Count > 0;
            lv = bad ? Level.Bad : (notable ? Level.Warn : Level.Good);
            if (!bad) return !notable ? "לא נמצאו תקלות" : (problems == 1 ? "נמצאה תקלה אחת" : (problems > 1 ? "נמצאו " + problems + " סוגי תקלות" : "יש היסטוריית תקלות"));
            return "נמצאו תקלות חמורות";
        }

        private static string Times(int n) { return n == 1 ? "פעם אחת" : (n + " פעמים"); }

        public static List<Note> EventNotes(EventData d, bool full, string cpu = "")
        {
            var r = new List<Note>();
            if (!d.SystemRead && !d.AppRead)
            {
                r.Add(new Note(Level.Unknown, "לא ניתן היה לקרוא את יומן האירועים" + (d.Error.Length > 0 ? ": " + d.Error : ".")));
                return r;
            }
            // מסכים כחולים חוזרים מסוכמים בשורה אחת לפי קוד, לפני הרשימה.
            // 3 קודים שונים ומעלה מצביעים על חומרה לא יציבה.
            if (d.Bsods.Count >= 3)
            {
                var dist = d.Bsods.GroupBy(b => b.Code).OrderByDescending(g => g.Count()).ToList();
                r.Add(new Note(Level.Bad, d.Bsods.Count + " מסכים כחולים ב-90 הימים האחרונים, לפי קוד: " + Ltr(string.Join(", ", dist.Take(5).Select(g => "0x" + g.Key.ToString("X") + " ×" + g.Count()))) + Rlm));
                if (dist.Count >= 3)
                    r.Add(new Note(Level.Bad, "הקודים מתחלפים בין קריסה לקריסה. זה מצביע בדרך כלל על חומרה לא יציבה (זיכרון, מעבד, מתח או BIOS), ולא על דרייבר אחד."));
                if (System.Text.RegularExpressions.Regex.IsMatch(cpu ?? "", @"i[79]-1[34]\d{3}(KF|KS|K|F)?(?![A-Za-z])"))
                    r.Add(new Note(Level.Warn, "מעבדי Intel Core i7 ו-i9 מדור 13 ו-14 ידועים בבעיית יציבות שגורמת לקריסות כאלה: לעדכן BIOS לגרסה האחרונה, ואם זה נמשך, לפנות לאחריות של Intel."));
            }
            foreach (var b in d.Bsods.Take(full ? 10 : 3))
                r.Add(new Note(Level.Bad, "מסך כחול ב-" + When(b.Time) + Rlm + ": " + Ltr(EventReader.CodeText(b.Code)) + Rlm
                    + (b.Meaning.Length > 0 ? ". " + b.Meaning : "")));
            if (d.Unexpected > 0)
                r.Add(new Note(Level.Warn, "כיבוי לא תקין, " + Times(d.Unexpected) + ", אחרון ב-" + When(d.LastUnexpected) + Rlm + ": " + d.LastUnexpectedKind));
            foreach (var f in d.Findings.Take(full ? 40 : 8))
                r.Add(new Note(f.Level, f.Title + (f.Detail.Length > 0 ? ": " + Ltr(f.Detail) + Rlm : "")
                    + ", " + Times(f.Count) + ", אחרון ב-" + Day(f.Last) + Rlm
                    + ((f.Advice.Length > 0 && (full || f.Detail.Length == 0)) ? ". " + f.Advice : "")));
            if (!full && d.Findings.Count > 8)
                r.Add(new Note(Level.Unknown, "ועוד " + (d.Findings.Count - 8) + " סוגי תקלות. הרשימה המלאה ב\"העתק כטקסט\"."));
            foreach (var o in d.Others.Take(full ? 10 : 3))
                r.Add(new Note(Level.Unknown, "שגיאה נפוצה אחרת, " + Times(o.Count) + Rlm + ": " + Ltr(o.Title + (o.Detail.Length > 0 ? " " + o.Detail : ""))));
            return r;
        }

        public static List<KeyValuePair<string, string>> SecurityStats(SecurityData d)
        {
            var r = new List<KeyValuePair<string, string>>();
            foreach (var p in d.Products.Where(p => !p.IsDefender))
            {
                string upd = p.UpToDate == 1 ? ", מעודכן" : (p.UpToDate == 0 ? ", לא מעודכן" : "");
                r.Add(KV(p.Name, SecurityReader.StateText(p) + upd));
                r.Add(KV("רישיון " + p.Name, SecurityReader.ExpiryText(p)));
            }
            r.Add(KV("Microsoft Defender", SecurityReader.DefenderModeText(d)));
            if (d.DefenderSignatures != DateTime.MinValue)
            {
                int days = (int)(DateTime.Now - d.DefenderSignatures).TotalDays;
                r.Add(KV("עדכון חתימות Defender",
                    d.DefenderSignatures.ToString("dd/MM/yyyy") + (days <= 0 ? " (היום)" : " (לפני " + days + " ימים)")));
            }
            if (d.DefenderKnown) r.Add(KV("הגנה מפני שינויים", d.DefenderTamper ? "פעילה" : "כבויה"));
            return r;
        }

        public static string SecurityVerdict(SecurityData d, out Level lv)
        {
            AvProduct main = SecurityReader.MainProduct(d);
            if (main == null)
            {
                lv = (d.Products.Count == 0 && !d.DefenderKnown) ? Level.Unknown : Level.Bad;
                return lv == Level.Unknown ? "לא ידוע" : "לא מוגן";
            }
            lv = d.Notes.Any(n => n.Level == Level.Bad) ? Level.Bad
                : d.Notes.Any(n => n.Level == Level.Warn) ? Level.Warn : Level.Good;
            return "מוגן: " + main.Name;
        }

        public static List<KeyValuePair<string, string>> FilterStats(FilterData f)
        {
            var r = new List<KeyValuePair<string, string>>();
            r.Add(KV("ספק הסינון", f.Provider.Length > 0 ? f.Provider : "לא זוהה"));
            r.Add(KV("רמת הסינון", f.Scope.Length > 0 ? f.Scope : "—"));
            r.Add(KV("פענוח HTTPS", !f.HttpsChecked ? "לא נבדק" : (f.Intercepted ? f.Issuer : "לא מפוענח")));
            r.Add(KV("תעודת סינון", f.Certs.Count > 0 ? string.Join(", ", f.Certs) : "לא נמצאה"));
            r.Add(KV("תוכנת סינון", f.Software.Count > 0 ? string.Join(", ", f.Software) : "לא נמצאה"));
            if (f.Isp.Length > 0) r.Add(KV("יציאה לאינטרנט", f.Isp));
            if (f.Dns.Length > 0) r.Add(KV("שרתי DNS", f.Dns));
            r.Add(KV("Proxy במחשב", f.Proxy.Length > 0 ? f.Proxy : "ללא"));
            return r;
        }

        public static List<string> NetChips(NetAdapterData n)
        {
            var r = new List<string> { n.Kind };
            if (n.Standard.Length > 0) r.Add(n.Standard);
            return r;
        }

        public static string NetVerdict(NetAdapterData n)
        {
            if (n.ErrorCode == 22) return "מושבת";
            if (n.ErrorCode != 0) return DeviceReader.ErrorText(n.ErrorCode);
            if (n.Kind == "Bluetooth") return "פעיל";
            return n.Connected == 1 ? "מחובר" : (n.Connected == 0 ? "לא מחובר" : "פעיל");
        }

        public static List<KeyValuePair<string, string>> NetStats(NetAdapterData n)
        {
            var r = new List<KeyValuePair<string, string>>();
            if (n.LinkSpeed.Length > 0) r.Add(KV("מהירות חיבור", n.LinkSpeed));
            if (n.Mac.Length > 0) r.Add(KV("כתובת MAC", n.Mac));
            if (n.DriverVersion.Length > 0) r.Add(KV("גרסת דרייבר", n.DriverVersion));
            if (n.DriverDate.Length > 0) r.Add(KV("תאריך דרייבר", n.DriverDate));
            if (n.DriverProvider.Length > 0) r.Add(KV("ספק הדרייבר", n.DriverProvider));
            if (r.Count == 0) r.Add(KV("מצב", NetVerdict(n)));
            return r;
        }

        public static List<KeyValuePair<string, List<string>>> DeviceGroups(DeviceData d, bool all)
        {
            var groups = new List<KeyValuePair<string, List<string>>>();
            var byClass = d.Items.Where(i => all || !i.Hidden).GroupBy(i => i.Class)
                .OrderBy(g => DeviceReader.ClassOrder(g.Key)).ThenBy(g => DeviceReader.ClassName(g.Key));
            foreach (var g in byClass)
            {
                var lines = g.GroupBy(i => i.Name).OrderBy(x => x.Key)
                    .Select(x => x.Count() > 1 ? x.Key + " " + Ltr("×" + x.Count()) : x.Key).ToList();
                groups.Add(new KeyValuePair<string, List<string>>(DeviceReader.ClassName(g.Key) + " (" + g.Count() + ")", lines));
            }
            return groups;
        }

        public static List<KeyValuePair<string, string>> LoadStats(LoadTest lt)
        {
            Func<double, string> t = v => double.IsNaN(v) ? "—" : v.ToString("0", Inv) + "°C";
            Func<double, string> c = v => double.IsNaN(v) ? "—" : (v / 1000.0).ToString("0.00", Inv) + " GHz";
            return new List<KeyValuePair<string, string>>
            {
                KV("במנוחה", t(lt.IdleTemp)),
                KV("ממוצע בסוף העומס", t(lt.AvgLoadTemp)),
                KV("שיא", t(lt.MaxTemp)),
                KV("אחרי התקררות", t(lt.EndTemp)),
                KV("תדר בסיס", c(lt.BaseMHz)),
                KV("תדר שיא בעומס", c(lt.PeakClock)),
                KV("תדר בסוף העומס", c(lt.SustainedClock)),
                KV("ירידת תדר", double.IsNaN(lt.ClockDrop) ? "—" : Math.Round(lt.ClockDrop * 100).ToString("0", Inv) + "%"),
            };
        }

        public static string TextReport(Snapshot s)
        {
            var b = new System.Text.StringBuilder();
            b.AppendLine("דוח בדיקת מחשב - TORRAVIO מחשבים");
            b.AppendLine("נבדק: " + s.Time.ToString("dd/MM/yyyy HH:mm", Inv));
            if (s.Sys.Display.Length > 0) b.AppendLine("דגם: " + s.Sys.Display);
            if (s.Sys.Serial.Length > 0) b.AppendLine("מספר סידורי: " + s.Sys.Serial);
            b.AppendLine();

            // הפעלת Windows, אופיס, הצפנת כונן ואחריות היצרן.
            foreach (var st in new[] { s.Windows, s.Office, s.BitLocker, s.Warranty })
                b.AppendLine(st.Label + ": " + st.Value + (st.Detail.Length > 0 ? " (" + st.Detail + ")" : ""));
            foreach (var n in s.StatusNotes) b.AppendLine("  ! " + n.Text);
            b.AppendLine();

            // בדיקת המהירות של המחשב עצמו, לפני בדיקת האינטרנט.
            if (s.CpuBench != null && s.CpuBench.Done)
            {
                b.AppendLine("ביצועי מעבד: " + CpuBencher.Verdict(s.CpuBench));
                foreach (var kv in CpuBenchStats(s.CpuBench)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in s.CpuBench.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }
            if (s.DiskBench != null && s.DiskBench.Done)
            {
                b.AppendLine("מהירות כונן " + s.DiskBench.Volume + ": " + DiskBencher.Verdict(s.DiskBench));
                foreach (var kv in DiskBenchStats(s.DiskBench)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in s.DiskBench.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }

            if (s.Speed != null && s.Speed.Done)
            {
                b.AppendLine("בדיקת מהירות: " + SpeedTester.Verdict(s.Speed));
                foreach (var kv in SpeedStats(s.Speed)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in s.Speed.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }

            // היסטוריית תקלות של המחשב, בלי לצאת ל-Event Viewer.
            if (s.Events != null)
            {
                Level lvEv;
                b.AppendLine("יומן אירועים (Event Viewer): " + EventVerdict(s.Events, out lvEv));
                foreach (var kv in EventStats(s.Events)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in EventNotes(s.Events, true, s.Cpu.Name)) b.AppendLine("  " + (n.Level == Level.Unknown ? "-" : "!") + " " + n.Text);
                b.AppendLine();
            }

            // מוגנות: אנטי-וירוס, רישיון ו-Defender.
            if (s.Security != null)
            {
                Level lvS;
                b.AppendLine("אנטי-וירוס: " + SecurityVerdict(s.Security, out lvS));
                foreach (var kv in SecurityStats(s.Security)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in s.Security.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }

            // סינון אינטרנט: ספק, רמה ופענוח HTTPS.
            if (s.Filter != null)
            {
                b.AppendLine("סינון אינטרנט: " + (s.Filter.Provider.Length > 0 ? s.Filter.Provider : "לא זוהה סינון")
                    + (s.Filter.Scope.Length > 0 ? " (" + s.Filter.Scope + ")" : ""));
                foreach (var kv in FilterStats(s.Filter)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in s.Filter.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }

            if (s.Batteries.Count == 0) b.AppendLine("סוללה: לא נמצאה");
            for (int bi = 0; bi < s.Batteries.Count; bi++)
            {
                BatteryData batt = s.Batteries[bi];
                string title = s.Batteries.Count > 1 ? "סוללה " + (bi + 1) : "סוללה";
                b.Append(title + ": " + BatteryVerdict(batt));
                if (batt.HealthPct >= 0) b.Append(" (בריאות " + Math.Round(batt.HealthPct) + "%)");
                b.AppendLine();
                if (batt.ChargePct >= 0) b.AppendLine("  טעינה נוכחית: " + Math.Round(batt.ChargePct) + "%");
                foreach (var kv in BatteryStats(batt, s.Sys)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in batt.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }

            if (s.Load != null && s.Load.Done)
            {
                b.AppendLine("בדיקת עומס למעבד (" + s.Load.LoadSec.ToString("0", Inv) + " שניות): " + LoadTester.Verdict(s.Load));
                foreach (var kv in LoadStats(s.Load)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in s.Load.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }

            foreach (var d in s.Disks)
            {
                b.Append(d.Model);
                string extra = Kind(d) + (Size(d.SizeBytes).Length > 0 ? ", " + Size(d.SizeBytes) : "");
                b.AppendLine(" (" + extra + "): " + DiskVerdict(d));
                if (d.LifeRemaining >= 0) b.AppendLine("  חיים נותרים: " + d.LifeRemaining + "%");
                foreach (var kv in DiskStats(d)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in d.Notes) b.AppendLine("  ! " + n.Text);
                if (d.LifeRemaining < 0) b.AppendLine("  " + NoLifeMessage(d));
                b.AppendLine();
            }

            CpuData c = s.Cpu;
            if (c.Name.Length > 0)
            {
                b.AppendLine("מעבד: " + c.Name + (c.Gen.Length > 0 ? " (דור " + c.Gen + ")" : ""));
                if (c.Cores > 0) b.AppendLine("  ליבות: " + c.Cores + (c.Threads > 0 ? ", " + c.Threads + " תהליכונים" : ""));
                foreach (var kv in CpuStats(c)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                b.AppendLine();
            }

            MemData m = s.Mem;
            if (m.TotalMB > 0)
            {
                b.AppendLine("זיכרון: " + GB(m.TotalMB) + " " + MemTypes(m));
                foreach (var kv in MemStats(m)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var mod in m.Modules)
                {
                    string slot = mod.Locator.Length > 0 ? mod.Locator : (mod.Soldered ? "על הלוח" : "חריץ");
                    if (mod.Empty) { b.AppendLine("  " + slot + ": ריק"); continue; }
                    string sp = mod.Speed > 0 ? " " + mod.Speed + " MT/s" : "";
                    string part = (mod.Manufacturer + " " + mod.Part).Trim();
                    b.AppendLine("  " + slot + ": " + GB(mod.SizeMB) + " " + MemReader.TypeName(mod.Type) + sp + (mod.Soldered ? " (מולחם)" : "") + (part.Length > 0 ? ", " + part : ""));
                }
                foreach (var n in m.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }

            foreach (var g in s.Gpus)
            {
                b.AppendLine("כרטיס מסך: " + g.Name + " (" + (g.Dedicated ? "ייעודי" : "מובנה") + ")");
                foreach (var kv in GpuStats(g)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in g.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }

            BoardData bd = s.Board;
            if (bd.Display.Length > 0 || bd.BiosVersion.Length > 0)
            {
                b.AppendLine("לוח אם: " + bd.Display);
                foreach (var kv in BoardStats(bd)) b.AppendLine("  " + kv.Key + ": " + kv.Value);
                foreach (var n in bd.Notes) b.AppendLine("  ! " + n.Text);
                b.AppendLine();
            }

            if (s.Nets.Count > 0)
            {
                b.AppendLine("רשת ותקשורת:");
                foreach (var n in s.Nets)
                {
                    b.AppendLine("  " + n.Name + " (" + string.Join(", ", NetChips(n)) + "): " + NetVerdict(n));
                    foreach (var kv in NetStats(n)) b.AppendLine("    " + kv.Key + ": " + kv.Value);
                }
                b.AppendLine();
            }

            if (s.Devices.Items.Count > 0)
            {
                b.AppendLine("מנהל ההתקנים: " + s.Devices.Items.Count + " התקנים, " + s.Devices.Problems.Count() + " עם בעיה");
                foreach (var p in s.Devices.Problems)
                    b.AppendLine("  ! " + p.Name + ": " + DeviceReader.ErrorText(p.Code) + " [" + DeviceReader.ShortId(p.DeviceId) + "]");
                foreach (var grp in DeviceGroups(s.Devices, true))
                {
                    b.AppendLine("  " + grp.Key);
                    foreach (string item in grp.Value) b.AppendLine("    " + item);
                }
                b.AppendLine();
            }
            b.AppendLine("TORRAVIO מחשבים | 050-000-0000 | TORRAVIO Support " + AppInfo.Version);
            return b.ToString().Replace("\u200E", ""); // ה-RTL עצמו נשמר בטקסט
        }
    }
}
