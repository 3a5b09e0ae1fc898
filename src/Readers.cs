/*
 * Readers for the sections that come straight from WMI and the registry: system identity,
 * batteries, memory, graphics, board and firmware, antivirus and an estimate of the warranty. Each
 * reader catches its own failures and leaves the fields it could not read at their "not reported"
 * values; the grading rules live in Evaluator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BraroTo
{
    /// <summary>
    /// Reads maker, model, serial and battery runtime from WMI. Each query is wrapped on its own,
    /// so one failing query leaves only its own fields empty, and only the first row of each query
    /// is used.
    /// </summary>
    internal static class SystemReader
    {
        /// <summary>Names that firmware leaves in place of a real maker or model.</summary>
        static readonly Regex Placeholder = new Regex("^(To Be Filled.*|System (manufacturer|Product Name|Version)|Default string|O\\.E\\.M\\.|Not Applicable|None)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Strips marks first, then blanks any name that is a placeholder as a whole. The pattern
        /// is anchored at both ends, so "Default string" is blanked but a longer name containing it
        /// is kept.
        /// </summary>
        public static string Clean(string s) { s = Hw.StripMarks(s); return Placeholder.IsMatch(s) ? "" : s; }

        /// <summary>
        /// When the maker is empty, StartsWith("") is true and Display becomes the model alone. For
        /// example, maker "Dell Inc." with model "Latitude 5420" gives "Dell Inc. Latitude 5420",
        /// while a model that already starts with the maker is used as is.
        /// </summary>
        public static SystemData Read()
        {
            var d = new SystemData();
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                { d.Manufacturer = Clean(Hw.Str(o["Manufacturer"])); d.Model = Clean(Hw.Str(o["Model"])); break; }
            }
            catch { }
            try { foreach (ManagementObject o in Hw.Wmi("SELECT SerialNumber FROM Win32_BIOS")) { d.Serial = Clean(Hw.Str(o["SerialNumber"])); break; } } catch { }
            try
            {
                // EstimatedRunTime is in minutes; 71582788 means Windows is still estimating.
                foreach (ManagementObject o in Hw.Wmi("SELECT EstimatedRunTime FROM Win32_Battery"))
                {
                    long m = Hw.Long(o["EstimatedRunTime"]);
                    // For example, 95 minutes gives 5700 seconds. Zero, negative and
                    // still-estimating values leave SecondsLeft at -1.
                    if (m > 0 && m < 71582788) d.SecondsLeft = (int)(m * 60);
                    break;
                }
            }
            catch { }
            // The model usually starts with the maker's name already.
            d.Display = d.Model.StartsWith(d.Manufacturer, StringComparison.OrdinalIgnoreCase) ? d.Model : (d.Manufacturer + " " + d.Model).Trim();
            return d;
        }
    }

    /// <summary>
    /// Builds one BatteryData per battery from the static class, then joins the full-charge,
    /// cycle-count and status classes by InstanceName. It derives health and charge percentages and
    /// finally grades each battery.
    /// </summary>
    internal static class BatteryReader
    {
        const string Ns = @"\\.\root\wmi";
        /// <summary>
        /// Bit of the Capabilities value that marks capacities as relative. A negative Capabilities
        /// value is clamped to 0 first, so it reads as not relative.
        /// </summary>
        const long RelativeFlag = 0x40000000;

        /// <summary>One entry per battery in BatteryStaticData, joined to the other battery classes by InstanceName.</summary>
        public static List<BatteryData> ReadAll()
        {
            var list = new List<BatteryData>();
            var byName = new Dictionary<string, BatteryData>(StringComparer.OrdinalIgnoreCase);
            // This query is not wrapped in a try, so a failure here leaves this method and reaches
            // the caller. The later queries run through Each and are wrapped.
            foreach (ManagementObject o in Hw.Wmi("SELECT * FROM BatteryStaticData", Ns))
            {
                var b = new BatteryData
                {
                    Name = Hw.Str(o["DeviceName"]), Manufacturer = Hw.Str(o["ManufactureName"]), Serial = Hw.Str(o["SerialNumber"]),
                    Chemistry = Chemistry(o["Chemistry"]), Design = Hw.Long(o["DesignedCapacity"]),
                    Relative = (Math.Max(0, Hw.Long(o["Capabilities"])) & RelativeFlag) != 0
                };
                try { b.ManufactureDate = Hw.CimDate(o["ManufactureDate"]); } catch { }
                // The lookup ignores case. If two rows share an InstanceName, both stay in the
                // list, but only the later one receives the joined values.
                byName[Hw.Str(o["InstanceName"])] = b;
                list.Add(b);
            }
            // Runs only after every static row is known. Rows whose InstanceName matches no
            // battery are ignored.
            Each("SELECT * FROM BatteryFullChargedCapacity", byName, (b, o) => b.Full = Hw.Long(o["FullChargedCapacity"]));
            Each("SELECT * FROM BatteryCycleCount", byName, (b, o) => { long c = Hw.Long(o["CycleCount"]); if (c > 0) b.Cycles = c; });
            Each("SELECT * FROM BatteryStatus", byName, (b, o) =>
            {
                b.Remaining = Hw.Long(o["RemainingCapacity"]);
                // The `is bool` test makes a null or non-boolean value read as false instead of
                // throwing.
                b.OnAC = o["PowerOnline"] is bool && (bool)o["PowerOnline"];
                b.Charging = o["Charging"] is bool && (bool)o["Charging"];
                b.Discharging = o["Discharging"] is bool && (bool)o["Discharging"];
                long v = Hw.Long(o["Voltage"]);
                // Only a positive voltage is kept; anything else leaves -1.
                if (v > 0) b.VoltageMv = (int)v;
                // Charging gives a positive rate, discharging a negative one.
                if (b.Charging) b.RateMw = (int)Hw.Long(o["ChargeRate"]);
                else if (b.Discharging) b.RateMw = -(int)Hw.Long(o["DischargeRate"]);
            });
            foreach (var b in list)
            {
                // For example, Design 50000 and Full 42000 give 84. A battery that holds more than
                // its design capacity is capped at 100.
                if (b.Design > 0 && b.Full > 0) b.HealthPct = Math.Min(100.0, b.Full * 100.0 / b.Design);
                // For example, Remaining 21000 of Full 42000 gives 50. A zero Full leaves -1,
                // which avoids dividing by zero.
                if (b.Full > 0 && b.Remaining >= 0) b.ChargePct = Math.Min(100.0, b.Remaining * 100.0 / b.Full);
                // Grading runs only after both percentages are set.
                Evaluator.Battery(b);
            }
            return list;
        }

        /// <summary>
        /// Runs one joined query and fills each matching battery. A failure is swallowed, so one
        /// missing class leaves only its fields unread and the others still run.
        /// </summary>
        static void Each(string query, Dictionary<string, BatteryData> byName, Action<BatteryData, ManagementObject> fill)
        {
            try
            {
                foreach (ManagementObject o in Hw.Wmi(query, Ns))
                {
                    BatteryData b;
                    if (byName.TryGetValue(Hw.Str(o["InstanceName"]), out b)) fill(b, o);
                }
            }
            catch { }
        }

        /// <summary>The chemistry is four ASCII letters packed little-endian into a number, e.g. 0x4E4F494C is "LION".</summary>
        static string Chemistry(object v)
        {
            long n = Hw.Long(v);
            // A zero or negative number is returned as the raw value's text instead of being
            // unpacked. Otherwise trailing NULs and spaces left by shorter names are trimmed.
            if (n <= 0) return Hw.Str(v);
            return Encoding.ASCII.GetString(BitConverter.GetBytes((uint)n)).TrimEnd('\0', ' ');
        }
    }

    /// <summary>
    /// Lists the memory modules, adds one placeholder per free slot, records the maximum and usable
    /// sizes, and grades the result.
    /// </summary>
    internal static class MemReader
    {
        /// <summary>SMBIOS memory type code to name; unknown codes give "".</summary>
        public static string TypeName(int t)
        {
            // Codes not listed here give "", which callers must handle as an unnamed type.
            switch (t)
            {
                case 20: return "DDR";
                case 21: return "DDR2";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 29: return "LPDDR3";
                case 30: return "LPDDR4";
                case 34: return "DDR5";
                case 35: return "LPDDR5";
                default: return "";
            }
        }

        public static MemData Read()
        {
            var m = new MemData();
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, FormFactor, DeviceLocator, Manufacturer, PartNumber FROM Win32_PhysicalMemory"))
                {
                    long ff = Hw.Long(o["FormFactor"]);
                    var mod = new MemModule
                    {
                        SizeMB = Math.Max(0, Hw.Long(o["Capacity"])) / 1048576, Speed = (int)Math.Max(0, Hw.Long(o["Speed"])),
                        ConfSpeed = (int)Math.Max(0, Hw.Long(o["ConfiguredClockSpeed"])), Type = (int)Math.Max(0, Hw.Long(o["SMBIOSMemoryType"])),
                        // DIMM (8) and SODIMM (12) sit in a slot; any other form factor is soldered to the board.
                        Soldered = ff != 8 && ff != 12,
                        Locator = Hw.Str(o["DeviceLocator"]), Manufacturer = Hw.Str(o["Manufacturer"]), Part = Hw.Str(o["PartNumber"])
                    };
                    m.Modules.Add(mod);
                    m.TotalMB += mod.SizeMB;
                    // RemovableUsed counts only filled socketed modules; soldered ones add to
                    // SolderedMB instead.
                    if (mod.Soldered) m.SolderedMB += mod.SizeMB; else m.RemovableUsed++;
                }
            }
            catch { }
            try
            {
                // The slot count is summed over every memory array, and so is MaxBytes.
                int slots = 0;
                foreach (ManagementObject o in Hw.Wmi("SELECT MaxCapacityEx, MemoryDevices FROM Win32_PhysicalMemoryArray"))
                {
                    long kb = Hw.Long(o["MaxCapacityEx"]);
                    // MaxCapacityEx is in KB, so it is multiplied by 1024. Zero or unread values
                    // add nothing.
                    if (kb > 0) m.MaxBytes += kb * 1024;
                    slots += (int)Math.Max(0, Hw.Long(o["MemoryDevices"]));
                }
                // Slots count every memory device; soldered banks take some of them.
                int solderedBanks = m.Modules.Count(x => x.Soldered);
                // The soldered count is taken before placeholders are added. For example, 4 slots
                // with 1 soldered bank and 1 socketed module gives 2 empty slots; the result is
                // clamped at 0.
                m.EmptySlots = Math.Max(0, slots - solderedBanks - m.RemovableUsed);
                // Placeholders go after the real modules, and their size of 0 leaves the totals
                // unchanged.
                for (int i = 0; i < m.EmptySlots; i++) m.Modules.Add(new MemModule { Empty = true });
            }
            catch { }
            try { foreach (ManagementObject o in Hw.Wmi("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem")) { m.UsableBytes = Math.Max(0, Hw.Long(o["TotalPhysicalMemory"])); break; } } catch { }
            // Grading runs even when some queries failed and left their fields at defaults.
            Evaluator.Memory(m);
            return m;
        }
    }

    /// <summary>
    /// Lists every video controller with driver, memory and current resolution, and grades each
    /// one.
    /// </summary>
    internal static class GpuReader
    {
        /// <summary>Names of graphics chips that have their own memory.</summary>
        static readonly Regex DedicatedName = new Regex("GeForce|RTX|GTX|Quadro|Radeon (RX|Pro|R9|HD)|FirePro|Intel\\(R\\)? Arc|Arc A\\d", RegexOptions.IgnoreCase);

        public static List<GpuData> Read()
        {
            var list = new List<GpuData>();
            // This query is not wrapped in a try, so a WMI failure reaches the caller.
            foreach (ManagementObject o in Hw.Wmi("SELECT Name, AdapterRAM, DriverVersion, DriverDate, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate, ConfigManagerErrorCode FROM Win32_VideoController"))
            {
                var g = new GpuData { Name = Hw.StripMarks(Hw.Str(o["Name"])), DriverVersion = Hw.Str(o["DriverVersion"]), DriverDate = Hw.CimDate(o["DriverDate"]) };
                g.ErrorCode = (int)Math.Max(0, Hw.Long(o["ConfigManagerErrorCode"]));
                // NoDriver is judged from the name only, by looking for the generic display and
                // render adapter names.
                g.NoDriver = g.Name.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0 || g.Name.IndexOf("Basic Render", StringComparison.OrdinalIgnoreCase) >= 0;
                // Dedicated is decided by name alone; VramBytes plays no part in it.
                g.Dedicated = DedicatedName.IsMatch(g.Name);
                g.VramBytes = Math.Max(0, Hw.Long(o["AdapterRAM"]));
                long w = Hw.Long(o["CurrentHorizontalResolution"]), h = Hw.Long(o["CurrentVerticalResolution"]), hz = Hw.Long(o["CurrentRefreshRate"]);
                // For example, 1920, 1080 and 60 give "1920×1080 @ 60 Hz". A refresh rate of 0 or
                // 1 is left out.
                if (w > 0 && h > 0) g.Resolution = w + "×" + h + (hz > 1 ? " @ " + hz + " Hz" : "");
                Evaluator.Gpu(g);
                list.Add(g);
            }
            return list;
        }
    }

    /// <summary>
    /// Collects board identity, BIOS, firmware type, Secure Boot and TPM, each in its own guarded
    /// block, then builds the display name and grades the board.
    /// </summary>
    internal static class BoardReader
    {
        public static BoardData Read()
        {
            var b = new BoardData();
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT Manufacturer, Product, Version, SerialNumber FROM Win32_BaseBoard"))
                {
                    // Board fields go through SystemReader.Clean, but the BIOS version below does
                    // not.
                    b.Manufacturer = SystemReader.Clean(Hw.Str(o["Manufacturer"])); b.Product = SystemReader.Clean(Hw.Str(o["Product"]));
                    b.Version = SystemReader.Clean(Hw.Str(o["Version"])); b.Serial = SystemReader.Clean(Hw.Str(o["SerialNumber"]));
                    break;
                }
            }
            catch { }
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
                { b.BiosVersion = Hw.Str(o["SMBIOSBIOSVersion"]); b.BiosDate = Hw.CimDate(o["ReleaseDate"]); break; }
            }
            catch { }
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control"))
                {
                    // PEFirmwareType: 1 legacy BIOS, 2 UEFI.
                    long fw = k == null ? -1 : Hw.Long(k.GetValue("PEFirmwareType"));
                    // Any value other than 1 or 2, or a missing key, leaves Firmware empty.
                    b.Firmware = fw == 2 ? "UEFI" : fw == 1 ? "Legacy BIOS" : "";
                }
                // A missing key leaves SecureBoot at -1. Value 1 gives 1, and any other value
                // gives 0.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                    if (k != null) b.SecureBoot = Hw.Long(k.GetValue("UEFISecureBootEnabled")) == 1 ? 1 : 0;
            }
            catch { }
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT SpecVersion, IsEnabled_InitialValue FROM Win32_Tpm", @"\\.\root\CIMV2\Security\MicrosoftTpm"))
                {
                    // SpecVersion reads like "2.0, 0, 1.38"; its first part is the TPM version.
                    string v = Hw.Str(o["SpecVersion"]).Split(',')[0].Trim();
                    // A missing or non-boolean value counts as enabled.
                    bool on = !(o["IsEnabled_InitialValue"] is bool) || (bool)o["IsEnabled_InitialValue"];
                    // An empty version leaves Tpm empty. A disabled TPM gets a suffix after its
                    // version.
                    b.Tpm = v.Length == 0 ? "" : v + (on ? "" : " (כבוי)");
                    break;
                }
            }
            catch { }
            // Trim removes the space left when either part is empty.
            b.Display = (b.Manufacturer + " " + b.Product).Trim();
            Evaluator.Board(b);
            return b;
        }
    }

    /// <summary>
    /// Reads the antivirus products registered with Security Center and the Defender status, then
    /// adds notes through Evaluate. The helpers turn product state codes into display text.
    /// </summary>
    internal static class SecurityReader
    {
        public static SecurityData Read()
        {
            var d = new SecurityData();
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT displayName, productState FROM AntiVirusProduct", @"\\.\root\SecurityCenter2"))
                {
                    // productState packs the state in bits 12-15 and the signature status in bits 4-7.
                    long st = Hw.Long(o["productState"]);
                    var p = new AvProduct { Name = Hw.Str(o["displayName"]) };
                    p.IsDefender = p.Name.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) >= 0;
                    // For example, productState 0x61000 gives state (0x61000 >> 12) & 0xF = 1, on,
                    // and signature bits (0x61000 >> 4) & 0xF = 0, up to date. A negative value
                    // leaves both at -1.
                    if (st >= 0) { p.State = (int)((st >> 12) & 0xF); p.UpToDate = ((st >> 4) & 0xF) == 0 ? 1 : 0; }
                    d.Products.Add(p);
                }
            }
            catch { }
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT AntivirusEnabled, RealTimeProtectionEnabled, AntivirusSignatureLastUpdated, IsTamperProtected, AMRunningMode FROM MSFT_MpComputerStatus", @"\\.\root\Microsoft\Windows\Defender"))
                {
                    // DefenderKnown is set only when the Defender class returns a row, and only
                    // the first row is read.
                    d.DefenderKnown = true;
                    d.DefenderEnabled = o["AntivirusEnabled"] is bool && (bool)o["AntivirusEnabled"];
                    d.DefenderRealTime = o["RealTimeProtectionEnabled"] is bool && (bool)o["RealTimeProtectionEnabled"];
                    d.DefenderTamper = o["IsTamperProtected"] is bool && (bool)o["IsTamperProtected"];
                    d.DefenderPassive = Hw.Str(o["AMRunningMode"]).IndexOf("Passive", StringComparison.OrdinalIgnoreCase) >= 0;
                    DateTime t;
                    string s = Hw.Str(o["AntivirusSignatureLastUpdated"]);
                    // Only the first 14 characters, the date and time part of a CIM datetime, are
                    // parsed. A shorter or malformed text leaves DateTime.MinValue.
                    if (s.Length >= 14 && DateTime.TryParseExact(s.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) d.DefenderSignatures = t;
                    break;
                }
            }
            catch { }
            Evaluate(d, DateTime.Now);
            return d;
        }

        /// <summary>The product that protects the machine: an active third-party product, else an active Defender.</summary>
        public static AvProduct MainProduct(SecurityData d)
        {
            // An active third-party product is preferred over an active Defender entry.
            AvProduct p = d.Products.FirstOrDefault(x => !x.IsDefender && x.State == 1) ?? d.Products.FirstOrDefault(x => x.IsDefender && x.State == 1);
            // This fallback applies when Security Center lists nothing active but Defender's own
            // status says it is on and not passive. It reuses any listed Defender entry or makes
            // one with State 1 and UpToDate -1, so no out-of-date note follows from it.
            if (p == null && d.DefenderKnown && d.DefenderEnabled && d.DefenderRealTime && !d.DefenderPassive)
                p = d.Products.FirstOrDefault(x => x.IsDefender) ?? new AvProduct { Name = "Microsoft Defender", IsDefender = true, State = 1 };
            return p;
        }

        public static string StateText(AvProduct p)
        {
            // Codes follow the state nibble read in Read; -1 and any other value give the unknown
            // text.
            switch (p.State)
            {
                case 1: return "פעיל";
                case 0: return "כבוי";
                case 2: return "מושהה";
                case 3: return "פג תוקף";
                default: return "לא ידוע";
            }
        }

        public static string ExpiryText(AvProduct p)
        {
            // State 3 reads as expired, any other read state as valid, and -1 as unknown.
            return p.State == 3 ? "פג תוקף" : p.State >= 0 ? "בתוקף" : "לא ידוע";
        }

        public static string DefenderModeText(SecurityData d)
        {
            // Passive is checked before enabled, so a passive Defender never shows as active.
            if (!d.DefenderKnown) return "לא ידוע";
            if (d.DefenderPassive) return "מצב פסיבי (אנטי-וירוס אחר פעיל)";
            if (d.DefenderEnabled && d.DefenderRealTime) return "פעיל";
            return d.DefenderEnabled ? "פעיל, בלי הגנה בזמן אמת" : "כבוי";
        }

        /// <summary>
        /// Read passes DateTime.Now as the time. Notes are cleared first, so running this again
        /// does not duplicate them.
        /// </summary>
        internal static void Evaluate(SecurityData d, DateTime now)
        {
            d.Notes.Clear();
            AvProduct main = MainProduct(d);
            if (main == null)
            {
                // A Bad note is added only when some security data was read. With nothing read,
                // the result has no notes at all.
                if (d.Products.Count > 0 || d.DefenderKnown) d.Notes.Add(new Note(Level.Bad, "אין אנטי-וירוס פעיל במחשב."));
                return;
            }
            // Expired third-party products are reported even when a different product is the main
            // one.
            foreach (var p in d.Products.Where(p => !p.IsDefender && p.State == 3))
                d.Notes.Add(new Note(Level.Warn, "הרישיון של " + p.Name + " פג. צריך לחדש אותו או להסיר את התוכנה."));
            if (main.UpToDate == 0) d.Notes.Add(new Note(Level.Warn, main.Name + " לא מעודכן."));
            // An unread signature time, DateTime.MinValue, is skipped rather than treated as very
            // old.
            if (main.IsDefender && d.DefenderSignatures != DateTime.MinValue && (now - d.DefenderSignatures).TotalDays > 7)
                d.Notes.Add(new Note(Level.Warn, "חתימות Defender לא עודכנו יותר משבוע."));
            // Only checked when Defender is the main product and its status was actually read.
            if (main.IsDefender && d.DefenderKnown && !d.DefenderTamper)
                d.Notes.Add(new Note(Level.Warn, "ההגנה מפני שינויים של Defender כבויה."));
        }
    }

    /// <summary>
    /// Gives a rough warranty status from the machine's age. It never reads a warranty record.
    /// </summary>
    internal static class WarrantyReader
    {
        /// <summary>Months of the maker's basic warranty that the estimate assumes.</summary>
        const int Months = 12;

        /// <summary>
        /// Estimates the machine's age from the oldest date it carries (BIOS release or battery
        /// manufacture) and compares it with the basic warranty period.
        /// </summary>
        public static StatusItem Read(Snapshot s) { return Estimate(s, DateTime.Now); }

        internal static StatusItem Estimate(Snapshot s, DateTime now)
        {
            var it = new StatusItem("אחריות");
            var dates = new List<DateTime>();
            foreach (string t in new[] { s.Board.BiosDate }.Concat(s.Batteries.Select(b => b.ManufactureDate)))
            {
                DateTime d;
                // Empty, null or malformed texts and dates later than now are skipped.
                if (DateTime.TryParseExact(t ?? "", "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && d <= now) dates.Add(d);
            }
            if (dates.Count == 0) { it.Value = "לא ידוע"; it.Tone = Tone.Off; it.Detail = "אין תאריך ייצור במחשב"; return it; }
            DateTime made = dates.Min();
            // Age counts calendar months and ignores days. For example, made in month 3 of one
            // year and checked in month 2 of the next gives 12 + 2 − 3 = 11.
            int age = (now.Year - made.Year) * 12 + now.Month - made.Month;
            it.Detail = "המחשב בן כ-" + age + " חודשים, לפי תאריך " + made.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            // Under 12 months is shown as Good. At 12 or more the tone is Off, not Bad.
            if (age < Months) { it.Value = "כנראה בתוקף"; it.Tone = Tone.Good; }
            else { it.Value = "כנראה הסתיימה"; it.Tone = Tone.Off; }
            return it;
        }
    }
}
