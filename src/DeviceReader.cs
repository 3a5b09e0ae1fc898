/*
 * Reads every Plug and Play entity through a WMI query on Win32_PnPEntity, turns each present one
 * into a DeviceItem and then rates the collection as a whole. Read builds the list and marks some
 * items as hidden from the display while still keeping them in the data. It finishes by calling
 * Evaluate, which sets the overall level and adds summary notes for faulty and manually disabled
 * devices. IsRadio is shared with NetReader to find the physical Bluetooth radio. ErrorText,
 * ClassName, ClassOrder and ShortId are stateless lookups that turn codes, class names and device
 * IDs into labels, sort positions and short keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroTo
{
    // קריאת התקנים מ-Win32_PnPEntity (CIM).
    internal static class DeviceReader
    {
        /// <summary>
        /// Returns one DeviceItem for each entity that is neither reported absent nor has code 45.
        /// Evaluate runs only after the loop, because it rates the whole collection at once.
        /// </summary>
        public static DeviceData Read()
        {
            var data = new DeviceData();
            foreach (var mo in Hw.Wmi("SELECT Name, PNPClass, ConfigManagerErrorCode, DeviceID, " +
                                      "Manufacturer, Present FROM Win32_PnPEntity", null))
            {
                object pr = null;
                // If reading Present throws, pr stays null, the bool test below fails and the
                // device is kept as present.
                try { pr = mo["Present"]; } catch { }
                if (pr is bool && !(bool)pr) continue; // לא נוכח כרגע, לא מציגים

                // Math.Max clamps a negative error code to 0, so Code is never below zero and such
                // a device counts as having no problem.
                var it = new DeviceItem
                {
                    Class = Hw.Str(mo["PNPClass"]),
                    Name = Hw.StripMarks(Hw.Str(mo["Name"])),
                    DeviceId = Hw.Str(mo["DeviceID"]),
                    Manufacturer = Hw.Str(mo["Manufacturer"]),
                    Code = (int)Math.Max(0L, Hw.Long(mo["ConfigManagerErrorCode"]))
                };
                // The skip comes before the defaults below, so these entries never reach Items.
                if (it.Code == 45) continue; // מנותק פיזית, לא מצב בעייתי
                // An empty class falls back to "Other", which ClassOrder sorts first; the Hidden
                // test below then sees the fallback value, not the empty one.
                if (it.Class.Length == 0) it.Class = "Other";
                if (it.Name.Length == 0) it.Name = "התקן לא ידוע";

                // הסתרה מהתצוגה, אבל נשמר בדו"ח המלא
                it.Hidden = HiddenClasses.Contains(it.Class)
                            || (it.Class == "Net" && VirtualName.IsMatch(it.Name))
                            || (it.Class == "Bluetooth" && !IsRadio(it.DeviceId));

                // Hidden items are still added, so they remain in the data. A Net item is hidden
                // only when its name matches VirtualName, and a Bluetooth item only when its ID is
                // not on a hardware bus. NetReader later skips hidden Net items.
                data.Items.Add(it);
            }

            Evaluate(data);
            return data;
        }

        // רכיב ה-Bluetooth הפיזי יושב על אפיק חומרה (USB, PCI, SDIO, UART, ACPI).
        // שאר רשומות ה-Bluetooth הן התקנים מצומדים או שירותים.
        public static bool IsRadio(string id)
        {
            // The ID is upper-cased first, so a lower-case prefix such as "usb\" also matches.
            // "UART" has no trailing backslash, so any ID beginning with those four letters
            // counts.
            string u = id.ToUpperInvariant();
            return u.StartsWith("USB\\") || u.StartsWith("PCI\\") || u.StartsWith("SDIO\\")
                   || u.StartsWith("UART") || u.StartsWith("ACPI\\");
        }

        /// <summary>
        /// Code 22 is kept out of the warning path, so a machine whose only issues are disabled
        /// devices still rates Good and gets an Unknown-level note. Example: codes 28, 28, 10 and
        /// 22 give missingDrivers 2, a missing-driver note for two devices, a fault note for one and a
        /// separate note for one disabled device.
        /// </summary>
        private static void Evaluate(DeviceData d)
        {
            // 22 = מושבת ידנית, בחירת המשתמש ולא תקלה: נרשם בהערה נפרדת.
            // 28, 18 ו-39 נספרים כחסר דרייבר.
            var actionable = d.Problems.Where(i => i.Code != 22).ToList();
            var disabled = d.Problems.Where(i => i.Code == 22).ToList();
            int missingDrivers = actionable.Count(i => i.Code == 28 || i.Code == 18 || i.Code == 39);

            if (actionable.Count > 0)
            {
                d.Level = Level.Warn;
                if (missingDrivers > 0)
                    d.Notes.Add(new Note(Level.Warn, missingDrivers == 1 ? "להתקן אחד חסר דרייבר."
                                                                      : $"ל-{missingDrivers} התקנים חסרים דרייברים."));
                // missingDrivers is a subset count of actionable, so this difference is never
                // negative. With three actionable items that all lack drivers, no fault note is
                // added.
                if (actionable.Count > missingDrivers)
                    d.Notes.Add(new Note(Level.Warn, $"{actionable.Count - missingDrivers} התקנים מדווחים על תקלה."));
            }
            else d.Level = Level.Good;

            if (disabled.Count > 0)
                d.Notes.Add(new Note(Level.Unknown, disabled.Count == 1
                    ? "התקן אחד מושבת ידנית." : $"{disabled.Count} התקנים מושבתים ידנית."));
        }

        /// <summary>
        /// Maps a ConfigManagerErrorCode to a short label. Codes 18 and 28 share one label, as do
        /// 37 and 39. Any unlisted code falls to the default with its number appended.
        /// </summary>
        public static string ErrorText(int code)
        {
            switch (code)
            {
                case 1: return "לא מוגדר כראוי";
                case 3: return "הדרייבר פגום";
                case 10: return "ההתקן לא מצליח לפעול";
                case 12: return "אין משאבים פנויים";
                case 14: return "דורש הפעלה מחדש";
                case 18: case 28: return "חסר דרייבר";
                case 19: return "שגיאת רישום";
                case 21: return "Windows מסיר את ההתקן";
                case 22: return "מושבת";
                case 24: return "ההתקן לא קיים או לא עובד";
                case 31: return "לא פועל כראוי";
                case 37: case 39: return "הדרייבר נכשל בטעינה";
                case 43: return "Windows עצר את ההתקן (קוד 43)";
                case 52: return "הדרייבר לא חתום";
                default: return "שגיאה, קוד " + code;
            }
        }

        // מזהה חומרה קצר לגילוי כפילויות: PCI\VEN_10DE&DEV_1B80, USB\VID_046D&PID_C52B ו-ACPI\...
        public static string ShortId(string id)
        {
            // The anchored pattern keeps only the bus and the vendor and device (or VID and PID)
            // part and drops subsystem, revision and instance suffixes. For example,
            // PCI\VEN_10DE&DEV_1B80&SUBSYS_... becomes PCI\VEN_10DE&DEV_1B80, so identical
            // hardware yields the same key.
            var m = System.Text.RegularExpressions.Regex.Match(id,
                @"^(PCI\\VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}|USB\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4}|" +
                @"HID\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4}|ACPI\\[A-Z0-9_]+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success) return m.Value;
            // Otherwise the ID is cut before its second backslash, so "ROOT\X\0000" gives
            // "ROOT\X". With fewer than two backslashes the search returns -1 and the whole ID is
            // returned.
            int i = id.IndexOf('\\', id.IndexOf('\\') + 1);
            return i > 0 ? id.Substring(0, i) : id;
        }

        // תרגום שם מחלקת PnP (PNPClass) לעברית
        public static string ClassName(string c)
        {
            // Matching is case-sensitive, so "MEDIA" and "Media" get different labels, and an
            // unlisted class is returned as it stands.
            switch (c)
            {
                case "Display": return "כרטיסי מסך";
                case "Net": return "מתאמי רשת";
                case "Bluetooth": return "Bluetooth";
                case "MEDIA": return "בקרי שמע, וידאו ומשחקים";
                case "AudioEndpoint": return "כניסות ויציאות שמע";
                case "Camera": return "מצלמות";
                case "Image": return "התקני הדמיה";
                case "Biometric": return "התקנים ביומטריים";
                case "DiskDrive": return "כונני דיסקים";
                case "CDROM": return "כונני DVD/CD";
                case "SCSIAdapter": return "בקרי אחסון";
                case "HDC": return "בקרי IDE ATA/ATAPI";
                case "Keyboard": return "מקלדות";
                case "Mouse": return "עכברים והתקני הצבעה";
                case "HIDClass": return "התקני ממשק אנושי";
                case "Monitor": return "צגים";
                case "Printer": return "מדפסות";
                case "PrintQueue": return "תורי הדפסה";
                case "SmartCardReader": return "קוראי כרטיסים חכמים";
                case "SmartCard": return "כרטיסים חכמים";
                case "Battery": return "סוללות";
                case "SecurityDevices": return "התקני אבטחה";
                case "Sensor": return "חיישנים";
                case "USB": return "בקרי USB";
                case "USBDevice": return "התקני USB";
                case "Ports": return "יציאות (COM ו-LPT)";
                case "Firmware": return "קושחה";
                case "System": return "התקני מערכת";
                case "Processor": return "מעבדים";
                case "Computer": return "מחשב";
                case "SoftwareDevice": return "התקני תוכנה";
                case "SoftwareComponent": return "רכיבי תוכנה";
                case "Volume": return "אמצעי אחסון";
                case "VolumeSnapshot": return "צילומי אמצעי אחסון";
                case "WPD": return "התקנים ניידים";
                case "Extension": return "הרחבות";
                case "SDHost": return "בקרי SD";
                case "MTD": return "התקני זיכרון";
                case "Modem": return "מודמים";
                case "Other": return "התקנים אחרים";
                case "UCM": return "מחברי USB";
                case "LegacyDriver": return "דרייברים ישנים";
                case "Media": return "מדיה";
                default: return c;
            }
        }

        // סדר מיון לפי סוג, החשובים קודם
        public static int ClassOrder(string c)
        {
            // Position in this array is the sort key, so "Other" comes first. Classes not listed,
            // such as LegacyDriver, UCM and Media, get 500 and sort after every listed one.
            // Array.IndexOf compares strings ordinally and with case.
            int i = Array.IndexOf(new[]
            {
                "Other","Display","Net","Bluetooth","MEDIA","AudioEndpoint","Camera","Image","Biometric",
                "DiskDrive","SCSIAdapter","HDC","CDROM","Keyboard","Mouse","Monitor","Battery","Sensor",
                "SmartCardReader","SDHost","Printer","USBDevice","WPD","Ports","Modem","Processor",
                "SecurityDevices","USB","HIDClass","Firmware","System","Computer","SoftwareDevice",
                "SoftwareComponent","Volume","VolumeSnapshot","Extension","PrintQueue"
            }, c);
            return i >= 0 ? i : 500;
        }

        /// <summary>
        /// The comparer ignores case, unlike ClassName and ClassOrder, so "system" is hidden as
        /// well as "System".
        /// </summary>
        private static readonly HashSet<string> HiddenClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System","SoftwareDevice","SoftwareComponent","Volume","VolumeSnapshot","LegacyDriver",
            "Computer","Extension","PrintQueue","HIDClass","USB","Firmware","SecurityDevices",
            "Processor","UCM","SWD"
        };

        /// <summary>
        /// Used only for Net-class items. The escaped parenthesis limits the Bluetooth alternative
        /// to names where "Bluetooth Device" is followed by an opening bracket.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex VirtualName =
            new System.Text.RegularExpressions.Regex(
                "WAN Miniport|Kernel Debug|Teredo|6to4|IP-HTTPS|Wi-Fi Direct Virtual|Virtual Adapter|" +
                "Microsoft ISATAP|RAS Async|Bluetooth Device \\(",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
