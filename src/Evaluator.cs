/*
 * Grades each hardware section into a Level with notes for the report. Every method clears the
 * section's notes first, so grading again never repeats them; the worst finding sets the level.
 */
using System;
using System.Globalization;
using System.Linq;

namespace BraroTo
{
    internal static class Evaluator
    {
        /// <summary>
        /// Ranks Bad as 3, Warn as 2, Good as 1 and any other level as 0. It returns b only when b
        /// ranks strictly higher, so a tie keeps a. For example, Worse(Good, Warn) gives Warn and
        /// Worse(Unknown, Good) gives Good.
        /// </summary>
        static Level Worse(Level a, Level b)
        {
            int ra = a == Level.Bad ? 3 : a == Level.Warn ? 2 : a == Level.Good ? 1 : 0;
            int rb = b == Level.Bad ? 3 : b == Level.Warn ? 2 : b == Level.Good ? 1 : 0;
            return rb > ra ? b : a;
        }

        public static void Disk(DiskData d)
        {
            d.Notes.Clear();
            // The disk starts at Good when SMART passed or Windows reported a non-negative health
            // value, and at Unknown otherwise. Because Worse ranks Unknown lowest, any finding on
            // an Unknown disk lifts it straight to that finding's level.
            Level lv = d.SmartOk || d.WmiHealth >= 0 ? Level.Good : Level.Unknown;
            // The lambda captures lv, so each call both records the note and raises the running
            // level, which is written back to the disk only at the end.
            Action<Level, string> add = (l, t) => { lv = Worse(lv, l); d.Notes.Add(new Note(l, t)); };
            if (d.FailingAttrs.Count > 0)
                add(Level.Bad, "נתוני SMART מתחת לסף הכשל של היצרן (מאפיין " + string.Join(", ", d.FailingAttrs) + "). יש לגבות ולהחליף את הכונן.");
            if (d.CriticalWarning != 0) add(Level.Bad, "הכונן מדווח על אזהרה קריטית. יש לגבות ולהחליף אותו.");
            // Needs a known spare (non-negative) and a positive threshold. A spare of 5 against a
            // threshold of 10 gives Bad, and a threshold of 0 skips the check.
            if (d.AvailableSpare >= 0 && d.SpareThreshold > 0 && d.AvailableSpare <= d.SpareThreshold)
                add(Level.Bad, "הרזרבה של הכונן ירדה מתחת לסף.");
            if (d.Pending > 0) add(Level.Bad, N(d.Pending) + " סקטורים לא יציבים. הכונן מתחיל להיכשל.");
            if (d.Uncorrectable > 0) add(Level.Bad, N(d.Uncorrectable) + " שגיאות קריאה שלא תוקנו.");
            // From 1 to 99 reallocated sectors give Warn, and 100 or more give Bad.
            if (d.Reallocated > 0) add(d.Reallocated >= 100 ? Level.Bad : Level.Warn, N(d.Reallocated) + " סקטורים הוחלפו ברזרבה.");
            if (d.MediaErrors > 0) add(Level.Warn, N(d.MediaErrors) + " שגיאות מדיה ביומן הכונן.");
            // A negative value means the remaining life is unknown and adds nothing. The else-if
            // keeps it to one note: 9 gives Bad, and 25 gives Warn.
            if (d.LifeRemaining >= 0 && d.LifeRemaining < 10) add(Level.Bad, "נותרו " + d.LifeRemaining + "% מחיי הכונן.");
            else if (d.LifeRemaining >= 0 && d.LifeRemaining < 30) add(Level.Warn, "נותרו " + d.LifeRemaining + "% מחיי הכונן.");
            // The temperature is printed with no decimals in the invariant culture, so 61.6 shows
            // as 62.
            if (!double.IsNaN(d.TempC) && d.TempC >= 60) add(Level.Warn, "הכונן חם (" + d.TempC.ToString("0", CultureInfo.InvariantCulture) + "°C).");
            // Values of 0 or below add nothing here; only 2 and 1 produce a note.
            if (d.WmiHealth == 2) add(Level.Bad, "Windows מסמן את הכונן כלא תקין.");
            else if (d.WmiHealth == 1) add(Level.Warn, "Windows מסמן את הכונן באזהרה.");
            d.Level = lv;
        }

        public static void Battery(BatteryData b)
        {
            b.Notes.Clear();
            // A negative health percentage means unknown; it returns with no notes.
            if (b.HealthPct < 0) { b.Level = Level.Unknown; return; }
            // At 80 or above the battery is Good, from 50 below that Warn, and under 50 Bad. For
            // example, 65 gives Warn, and the note states the percentage rounded.
            b.Level = b.HealthPct >= 80 ? Level.Good : b.HealthPct >= 50 ? Level.Warn : Level.Bad;
            if (b.Level != Level.Good)
                b.Notes.Add(new Note(b.Level, "הסוללה מחזיקה " + Math.Round(b.HealthPct) + "% מהקיבולת המקורית."));
            // A high cycle count can only raise the level to Warn, so a Bad battery stays Bad, but
            // the cycle note is added either way.
            if (b.Cycles > 1000)
            {
                b.Level = Worse(b.Level, Level.Warn);
                b.Notes.Add(new Note(Level.Warn, "הסוללה עברה " + N(b.Cycles) + " מחזורי טעינה, מעבר לאורך החיים הרגיל."));
            }
        }

        public static void Memory(MemData m)
        {
            m.Notes.Clear();
            // A total of zero or less means memory was not read.
            if (m.TotalMB <= 0) { m.Level = Level.Unknown; return; }
            // Under 4096 MB is Bad, 4096 to 8191 MB is Warn, and 8192 MB or more is Good.
            m.Level = m.TotalMB < 4096 ? Level.Bad : m.TotalMB < 8192 ? Level.Warn : Level.Good;
            if (m.Level != Level.Good)
                m.Notes.Add(new Note(m.Level, "זיכרון של " + Present.GB(m.TotalMB) + " מעט מדי ל-Windows של היום. מומלץ לפחות 8 GB."));
            // Takes the slowest rated speed among filled modules that report one.
            // DefaultIfEmpty(0) stops Min from throwing on an empty sequence, and the resulting 0
            // then fails the check below.
            int rated = m.Modules.Where(x => !x.Empty && x.Speed > 0).Select(x => x.Speed).DefaultIfEmpty(0).Min();
            int conf = m.Modules.Where(x => !x.Empty && x.ConfSpeed > 0).Select(x => x.ConfSpeed).DefaultIfEmpty(0).Min();
            // Rated 3200 with configured 2666 adds the note. Notes at Level.Unknown are
            // informational and leave m.Level as it is.
            if (rated > 0 && conf > 0 && conf < rated)
                m.Notes.Add(new Note(Level.Unknown, "הזיכרון עובד ב-" + conf + " MT/s, פחות מהמהירות המדורגת " + rated + " MT/s."));
            if (m.EmptySlots > 0)
                m.Notes.Add(new Note(Level.Unknown, "יש " + m.EmptySlots + " חריצים פנויים, אפשר להוסיף זיכרון."));
            // Counts the distinct sizes among filled, non-soldered modules. Two 8 GB modules plus
            // one 4 GB module give 2, which adds the note.
            var types = m.Modules.Where(x => !x.Empty && !x.Soldered).Select(x => x.SizeMB).Distinct().Count();
            if (types > 1) m.Notes.Add(new Note(Level.Unknown, "המודולים בגדלים שונים, ולכן חלק מהזיכרון לא עובד בערוץ כפול."));
        }

        public static void Gpu(GpuData g)
        {
            g.Notes.Clear();
            // Starts at Good. A missing driver takes precedence over an error code, so at most one
            // note is added.
            g.Level = Level.Good;
            if (g.NoDriver) { g.Level = Level.Bad; g.Notes.Add(new Note(Level.Bad, "כרטיס המסך עובד בלי דרייבר של היצרן. יש להתקין דרייבר.")); }
            else if (g.ErrorCode != 0) { g.Level = Level.Bad; g.Notes.Add(new Note(Level.Bad, "כרטיס המסך מדווח על תקלה: " + DeviceReader.ErrorText(g.ErrorCode))); }
        }

        public static void Board(BoardData b)
        {
            b.Notes.Clear();
            // Unknown only when both the display name and the BIOS version are empty.
            if (b.Display.Length == 0 && b.BiosVersion.Length == 0) { b.Level = Level.Unknown; return; }
            b.Level = Level.Good;
            // Only a value of exactly 0 warns; any other value adds nothing.
            if (b.SecureBoot == 0) { b.Level = Level.Warn; b.Notes.Add(new Note(Level.Warn, "Secure Boot כבוי.")); }
            // Any TPM string not starting with "2.0", including an empty one, sets Warn. The empty
            // case gets its own wording.
            if (!b.Tpm.StartsWith("2.0")) { b.Level = Level.Warn; b.Notes.Add(new Note(Level.Warn, b.Tpm.Length == 0 ? "לא נמצא TPM. Windows 11 דורש TPM 2.0." : "ה-TPM אינו 2.0 פעיל, כפי ש-Windows 11 דורש.")); }
            DateTime bios;
            // The date must parse exactly as day/month/year, or the check is skipped silently.
            // Older than 1825 days (5 × 365) adds a note that leaves the level unchanged.
            if (DateTime.TryParseExact(b.BiosDate, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out bios) && (DateTime.Now - bios).TotalDays > 5 * 365)
                b.Notes.Add(new Note(Level.Unknown, "גרסת ה-BIOS ישנה מחמש שנים. כדאי לבדוק אם יש עדכון אצל היצרן."));
        }

        /// <summary>
        /// A local shorthand for the shared number formatter.
        /// </summary>
        static string N(long v) { return Present.N(v); }
    }
}
