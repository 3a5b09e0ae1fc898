/*
 * Builds the list of network adapters in up to four passes that feed one list. First come physical
 * adapters from MSFT_NetAdapter in root\StandardCimv2; a Win32_NetworkAdapter fallback runs only
 * if that pass added nothing. Next come faulty Net-class device entries whose names were not
 * already listed, and then one Bluetooth radio with its signed-driver details. The netsh wlan
 * output is fetched once and shared by every Wi-Fi standard guess. Each adapter is then rated by
 * Evaluate, and the list is returned ordered Wi-Fi, Ethernet, other kinds, then Bluetooth, keeping
 * insertion order within each group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace BraroTo
{
    // מתאמי רשת: WiFi / Ethernet / Bluetooth, עם התאמה למנהל ההתקנים
    internal static class NetReader
    {
        /// <summary>
        /// devices may be null, in which case only the WMI passes run. Each pass swallows its
        /// exceptions, so a failing query keeps whatever was already added and a list, possibly
        /// empty, is still returned.
        /// </summary>
        public static List<NetAdapterData> Read(DeviceData devices)
        {
            var list = new List<NetAdapterData>();
            // netsh runs even when no Wi-Fi adapter appears. On error or timeout its output is an
            // empty string, and WifiStandard then relies on the adapter name alone.
            string netsh = Netsh();

            // קודם MSFT_NetAdapter: מסנן מתאמים פיזיים אמיתיים
            try
            {
                // One throwing adapter ends this whole pass. Adapters added before it are kept,
                // and because the list is then not empty, the fallback below is also skipped.
                foreach (var mo in Hw.Wmi("SELECT * FROM MSFT_NetAdapter", @"\\.\root\StandardCimv2"))
                {
                    // Bool gives false for a missing or non-bool property, so an adapter without
                    // HardwareInterface is skipped, while one without Virtual is kept.
                    if (!Bool(mo, "HardwareInterface") || Bool(mo, "Virtual")) continue;
                    var n = new NetAdapterData();
                    n.Name = Hw.StripMarks(Hw.Str(mo["InterfaceDescription"]));

                    // Medium values 9, 8 and 10 become Wi-Fi, cellular and Bluetooth, and any
                    // other value becomes Ethernet. The name test below then turns a
                    // wireless-looking name into Wi-Fi unless the medium said cellular.
                    long medium = Hw.Long(Prop(mo, "NdisPhysicalMedium"));
                    n.Kind = medium == 9 ? "Wi-Fi"
                           : medium == 8 ? "סלולר"
                           : medium == 10 ? "Bluetooth"
                           : "Ethernet";
                    if (Regex.IsMatch(n.Name, "Wi-?Fi|Wireless|WLAN|802\\.11", RegexOptions.IgnoreCase) && medium != 8)
                        n.Kind = "Wi-Fi";

                    long state = Hw.Long(Prop(mo, "MediaConnectState"));
                    // Connected is three-valued: 1 for connected, 0 for disconnected and -1 for
                    // any other state.
                    n.Connected = state == 1 ? 1 : state == 2 ? 0 : -1;

                    // If Speed is zero or negative, ReceiveLinkSpeed is used instead. Link speed
                    // is filled only for connected adapters; for example, 866700000 bps gives "867
                    // Mbps" and a LinkMbps of 866.7.
                    long speed = Hw.Long(Prop(mo, "Speed"));
                    if (speed <= 0) speed = Hw.Long(Prop(mo, "ReceiveLinkSpeed"));
                    if (n.Connected == 1 && speed > 0) { n.LinkSpeed = Speed(speed); n.LinkMbps = speed / 1e6; }

                    n.Mac = Mac(Hw.Str(Prop(mo, "PermanentAddress")));
                    n.DriverVersion = Hw.Str(Prop(mo, "DriverVersionString"));
                    n.DriverDate = DateText(Hw.Str(Prop(mo, "DriverDate")));
                    n.DriverProvider = Hw.Str(Prop(mo, "DriverProvider"));
                    if (n.Kind == "Wi-Fi") n.Standard = WifiStandard(n.Name, netsh);
                    list.Add(n);
                }
            }
            catch { }

            // לא מובטח ש-MSFT_NetAdapter קיים: גיבוי מהסטנדרטי
            if (list.Count == 0)
            {
                try
                {
                    // In this pass status 2 means connected and 7 disconnected, and a Speed equal
                    // to long.MaxValue is ignored. Kinds here are only Wi-Fi or Ethernet, and
                    // names matching VirtualLike are dropped even though the query already asks
                    // for physical adapters.
                    foreach (var mo in Hw.Wmi("SELECT Name, NetConnectionStatus, Speed, MACAddress, PNPDeviceID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE", null))
                    {
                        var n = new NetAdapterData { Name = Hw.StripMarks(Hw.Str(mo["Name"])) };
                        if (VirtualLike(n.Name)) continue;
                        n.Kind = Regex.IsMatch(n.Name, "Wi-?Fi|Wireless|WLAN|802\\.11", RegexOptions.IgnoreCase) ? "Wi-Fi" : "Ethernet";
                        long st = Hw.Long(mo["NetConnectionStatus"]);
                        n.Connected = st == 2 ? 1 : st == 7 ? 0 : -1;
                        long speed = Hw.Long(mo["Speed"]);
                        if (n.Connected == 1 && speed > 0 && speed < long.MaxValue) { n.LinkSpeed = Speed(speed); n.LinkMbps = speed / 1e6; }
                        // Colons become dashes so the MAC matches the dashed form that Mac
                        // produces in the first pass.
                        n.Mac = Hw.Str(mo["MACAddress"]).Replace(':', '-');
                        if (n.Kind == "Wi-Fi") n.Standard = WifiStandard(n.Name, netsh);
                        list.Add(n);
                    }
                }
                catch { }
            }

            // מתאמים תקולים במנהל ההתקנים (מושבת, חסר דרייבר) שלא הופיעו למעלה
            if (devices != null)
                foreach (var it in devices.Items.Where(i => i.Class == "Net" && i.Code != 0 && !i.Hidden))
                {
                    // Duplicates are detected by name, ignoring case. An added entry carries only
                    // a name, a kind guessed from that name and the error code, with no link or
                    // driver data.
                    if (list.Any(n => string.Equals(n.Name, it.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    list.Add(new NetAdapterData
                    {
                        Name = it.Name,
                        Kind = Regex.IsMatch(it.Name, "Wi-?Fi|Wireless|WLAN|802\\.11", RegexOptions.IgnoreCase) ? "Wi-Fi" : "רשת",
                        ErrorCode = it.Code
                    });
                }

            // Bluetooth: רכיב הרדיו ממנהל ההתקנים + פרטי הדרייבר החתום
            if (devices != null)
            {
                // Only the first Bluetooth item on a hardware bus whose name is not an enumerator
                // or RFCOMM entry is used. Its error code is copied so that Evaluate rates it like
                // the faulty adapters above.
                var bt = devices.Items.FirstOrDefault(i =>
                    i.Class == "Bluetooth" && DeviceReader.IsRadio(i.DeviceId) &&
                    !Regex.IsMatch(i.Name, "Enumerator|RFCOMM|LE Enumerator", RegexOptions.IgnoreCase));
                if (bt != null)
                {
                    var n = new NetAdapterData { Name = bt.Name, Kind = "Bluetooth", ErrorCode = bt.Code };
                    try
                    {
                        // Driver fields come from the first signed-driver row whose DeviceID
                        // equals the radio's ID, ignoring case. If no row matches, they stay unset
                        // and the radio is still added.
                        foreach (var mo in Hw.Wmi("SELECT DeviceID, DriverVersion, DriverDate, DriverProviderName FROM Win32_PnPSignedDriver WHERE DeviceClass = 'BLUETOOTH'", null))
                        {
                            if (string.Equals(Hw.Str(mo["DeviceID"]), bt.DeviceId, StringComparison.OrdinalIgnoreCase))
                            {
                                n.DriverVersion = Hw.Str(mo["DriverVersion"]);
                                n.DriverDate = Hw.CimDate(mo["DriverDate"]);
                                n.DriverProvider = Hw.Str(mo["DriverProviderName"]);
                                break;
                            }
                        }
                    }
                    catch { }
                    list.Add(n);
                }
            }

            foreach (var n in list) Evaluate(n);
            return list.OrderBy(n => n.Kind == "Wi-Fi" ? 0 : n.Kind == "Ethernet" ? 1 : n.Kind == "Bluetooth" ? 3 : 2).ToList();
        }

        /// <summary>
        /// Code 22 gives an Unknown level with a disabled note. Any other nonzero code gives Warn
        /// with the ErrorText label. Zero rates Good with no note, whatever the value of Connected.
        /// </summary>
        private static void Evaluate(NetAdapterData n)
        {
            if (n.ErrorCode != 0)
            {
                n.Level = n.ErrorCode == 22 ? Level.Unknown : Level.Warn;
                n.Notes.Add(new Note(n.Level, n.ErrorCode == 22
                    ? "ההתקן מושבת במנהל ההתקנים."
                    : "מנהל ההתקנים מדווח: " + DeviceReader.ErrorText(n.ErrorCode) + "."));
                return;
            }
            n.Level = Level.Good;
        }

        private static bool VirtualLike(string name)
        {
            // Used only by the fallback pass. Here "Bluetooth Device" has no parenthesis, so it
            // matches more names than VirtualName in DeviceReader.
            return Regex.IsMatch(name, "Virtual|VPN|TAP-|Hyper-V|VMware|VirtualBox|Loopback|Miniport|Kernel Debug|Bluetooth Device",
                       RegexOptions.IgnoreCase);
        }
        private static object Prop(ManagementBaseObject mo, string name)
        {
            // Returns null when the read throws, so a missing property does not abort the adapter
            // being built.
            try { return mo[name]; } catch { return null; }
        }
        private static bool Bool(ManagementBaseObject mo, string name)
        {
            object v = Prop(mo, name);
            return v is bool && (bool)v;
        }
        private static string Speed(long bps)
        {
            // Whole gigabit values print with no decimal and others with one decimal, so
            // 1000000000 gives "1 Gbps" and 2500000000 gives "2.5 Gbps". Smaller values are
            // rounded to whole megabits, so 54000000 gives "54 Mbps".
            if (bps >= 1000000000L)
            {
                double g = bps / 1e9;
                return g.ToString(bps % 1000000000L == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " Gbps";
            }
            double m = Math.Round(bps / 1e6);
            return m.ToString("0", CultureInfo.InvariantCulture) + " Mbps";
        }
        private static string Mac(string raw)
        {
            // Every non-hex character is removed and the rest is upper-cased. Only a 12-digit
            // result is regrouped, so "001122aabbcc" becomes "00-11-22-AA-BB-CC". Any other length
            // returns the raw text, or an empty string for null.
            string hex = Regex.Replace(raw ?? "", "[^0-9A-Fa-f]", "").ToUpperInvariant();
            if (hex.Length != 12) return raw ?? "";
            return string.Join("-", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        }
        private static string DateText(string s)
        {
            DateTime d;
            // Parses with the invariant culture and reformats as day/month/year. Text that fails
            // to parse is returned unchanged.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : s;
        }

        private static string Netsh()
        {
            try
            {
                // Output is decoded with the current culture's OEM code page. Reading starts
                // before the wait so a full output pipe cannot stall the process. If the process
                // has not exited after 8 seconds it is killed and an empty string is returned.
                var psi = new System.Diagnostics.ProcessStartInfo(
                    System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe"), "wlan show drivers");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.StandardOutputEncoding = System.Text.Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    var read = p.StandardOutput.ReadToEndAsync();
                    if (!p.WaitForExit(8000)) { try { p.Kill(); } catch { } return ""; }
                    return read.Result;
                }
            }
            catch { return ""; }
        }

        // תקן Wi-Fi: מהשם של הכרטיס, או הדיווח של netsh. אין API רשמי שמחזיר את הדור, ונשארים עם ניחוש.
        private static string WifiStandard(string name, string netsh)
        {
            // The adapter name is checked first. The alternation tries 6E before 6, so "WiFi 6e"
            // returns "Wi-Fi 6E" rather than "Wi-Fi 6".
            var m = Regex.Match(name, @"Wi-?Fi\s*(7|6E|6|5)",
                                RegexOptions.IgnoreCase);
            if (m.Success) return "Wi-Fi " + m.Groups[1].Value.ToUpperInvariant();

            // The netsh text is searched from the newest radio type down, so a driver listing both
            // 802.11ax and 802.11n reports Wi-Fi 6. An 802.11ax driver becomes 6E when the text
            // mentions 6 GHz or the name matches one of the listed 6E models.
            string n = (netsh ?? "").ToLowerInvariant();
            bool six = Regex.IsMatch(n, @"\b6\s*ghz");
            if (n.Contains("802.11be")) return "Wi-Fi 7";
            if (n.Contains("802.11ax"))
                return (six || Regex.IsMatch(name, @"AX21[01]|AX411|6E",
                                RegexOptions.IgnoreCase)) ? "Wi-Fi 6E" : "Wi-Fi 6";
            if (n.Contains("802.11ac")) return "Wi-Fi 5";
            if (n.Contains("802.11n"))  return "Wi-Fi 4";

            // ניחוש לפי דגם הכרטיס שבשם
            if (Regex.IsMatch(name, @"\bBE\d{3}", RegexOptions.IgnoreCase))
                return "Wi-Fi 7";
            // Without usable netsh data, model patterns in the name are tried from newest to
            // oldest. "\d{4}AC" catches forms like "1234AC", and if nothing matches an empty
            // string is returned.
            if (Regex.IsMatch(name, @"AX21[01]|AX411", RegexOptions.IgnoreCase))
                return "Wi-Fi 6E";
            if (Regex.IsMatch(name, @"\bAX\d{3}|802\.11ax|Wi-Fi 6",
                                RegexOptions.IgnoreCase))
                return "Wi-Fi 6";
            if (Regex.IsMatch(name, @"\bAC\b|Wireless-AC|802\.11ac|\d{4}AC",
                                RegexOptions.IgnoreCase))
                return "Wi-Fi 5";
            return "";
        }
    }
}
