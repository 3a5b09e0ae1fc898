/*
 * Collects recent Windows event log entries into flat RawEvent records and hands them to
 * EventReader.Analyze, which returns the EventData summary. Read queries the System log for
 * critical, error and warning events within 30 days plus a fixed set of event IDs within 90 days.
 * It queries the Application log for errors plus Windows Error Reporting 1001 events within 30
 * days, all newest first and capped per query. Afterwards it records which logs were read, any
 * error text, whether the main queries hit their cap, and the number of .dmp files in the Windows
 * Minidump folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;

namespace BraroTo
{
    /// <summary>One event, flattened for the analyzer.</summary>
    internal class RawEvent
    {
        public string[] P = new string[0];
        /// <summary>
        /// Out-of-range indexes and null entries both read as an empty string, so callers need no
        /// bounds checks.
        /// </summary>
        public string Prop(int i) { return i < P.Length ? (P[i] ?? "") : ""; }
        public string Log = "";
        public string Provider = "";
        public int Id, Level;
        public long Record;
        public DateTime Time;
        public string Text = "";
    }
    internal class BsodInfo { public DateTime Time; public uint Code; public string Name = "", Meaning = ""; }
    internal class EventFinding { public Level Level; public int Count; public DateTime Last; public string Key = "", Title = "", Detail = "", Advice = ""; }

    internal class EventData
    {
        public int Days = 30;
        public bool SystemRead, AppRead;
        public string Error = "";
        public int Unexpected, BsodsInWindow, SystemErrors, AppErrors;
        public bool SystemTruncated, AppTruncated;

        public DateTime LastBoot = DateTime.MinValue; public string BootKind = "";
        public DateTime LastShutdown = DateTime.MinValue; public bool LastShutdownClean = true;
        public string LastShutdownKind = "", LastShutdownBy = "";
        public DateTime LastUnexpected = DateTime.MinValue; public string LastUnexpectedKind = "";
        public List<BsodInfo> Bsods = new List<BsodInfo>();
        /// <summary>
        /// -1 means the Minidump folder could not be checked; a missing folder gives 0.
        /// </summary>
        public int Minidumps = -1;
        public List<EventFinding> Findings = new List<EventFinding>(), Others = new List<EventFinding>();
    }

    /// <summary>Reads the Windows event logs. Read-only — never clears or creates anything.</summary>
    static class EventLogSource
    {
        /// <summary>
        /// Cap limits each main error query; the fixed-ID and crash-report queries use their own
        /// smaller limits.
        /// </summary>
        const int Days = 30, InfoDays = 90, Cap = 25000;

        public static EventData Read()
        {
            var raw = new List<RawEvent>();
            described.Clear();
            bool sOk = false, aOk = false, sTrunc = false, aTrunc = false;
            string err = "";
            // The XPath timediff works in milliseconds; 30 days is 2,592,000,000 ms, above
            // int.MaxValue, hence the long arithmetic.
            long ms = (long)Days * 24 * 3600 * 1000, msInfo = (long)InfoDays * 24 * 3600 * 1000;
            try
            {
                // Only this query's truncation is recorded; whether the fixed-ID query below
                // reaches its 3000 limit is not.
                sTrunc = Query(raw, "System",
                    "*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]", Cap);
                // An event matching both System filters, such as a critical event with a listed
                // ID, is added to raw twice.
                Query(raw, "System",
                    "*[System[(EventID=1074 or EventID=6006 or EventID=6008 or EventID=12 or EventID=13 or EventID=27 or EventID=41 or EventID=1001) and TimeCreated[timediff(@SystemTime) <= " + msInfo + "]]]", 3000);
                // sOk is set only when both queries succeed; if the second throws, events from the
                // first stay in raw but SystemRead is false.
                sOk = true;
            }
            catch (Exception e) { err = "System: " + e.Message; }

            // The Application log is tried even when the System log failed, and its error is
            // appended after a semicolon.
            try
            {
                aTrunc = Query(raw, "Application",
                    "*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]", Cap);
                Query(raw, "Application",
                    "*[System[Provider[@Name='Windows Error Reporting'] and EventID=1001 and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]", 1500);
                aOk = true;
            }
            catch (Exception e) { err += (err.Length > 0 ? "; " : "") + "Application: " + e.Message; }

            // Analyze gets whatever was collected, possibly nothing, and the flags set afterwards
            // let callers tell an empty log from an unread one.
            var d = EventReader.Analyze(raw, DateTime.Now);
            d.SystemRead = sOk; d.AppRead = aOk; d.Error = err;
            d.SystemTruncated = sTrunc; d.AppTruncated = aTrunc;
            try
            {
                string md = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
                d.Minidumps = System.IO.Directory.Exists(md) ? System.IO.Directory.GetFiles(md, "*.dmp").Length : 0;
            }
            catch { d.Minidumps = -1; }
            return d;
        }

        /// <summary>
        /// Cleared at the start of each Read: each log, provider and ID combination gets a
        /// description at most once per scan, and because Add runs before the level test, a
        /// first sighting at warning level uses up the key.
        /// </summary>
        static readonly HashSet<string> described = new HashSet<string>();

        /// <summary>
        /// Returns true when the cap was reached, even if exactly max events existed.
        /// </summary>
        static bool Query(List<RawEvent> into, string log, string xpath, int max)
        {
            int got = 0;
            // Reading newest first means the cap keeps the most recent events.
            var q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            using (var reader = new EventLogReader(q))
            {
                for (int i = 0; i < max; i++)
                {
                    EventRecord rec;
                    // A read error ends this query with what was collected instead of failing the
                    // log.
                    try { rec = reader.ReadEvent(); } catch { break; }
                    if (rec == null) break;
                    // Counts every record read, including ones later dropped for an empty
                    // provider.
                    got++;
                    using (rec)
                    {
                        var r = new RawEvent { Log = log };
                        try
                        {
                            r.Provider = rec.ProviderName ?? "";
                            r.Id = rec.Id;
                            // A missing level becomes 4, which keeps the event out of the
                            // description step; a missing time becomes DateTime.MinValue.
                            r.Level = rec.Level ?? 4;
                            r.Record = rec.RecordId ?? 0;
                            r.Time = rec.TimeCreated ?? DateTime.MinValue;
                            // Only the first properties are kept, each shortened.
                            r.P = rec.Properties.Take(14)
                                .Select(p => EventReader.Short(Convert.ToString(p.Value, CultureInfo.InvariantCulture), 300))
                                .ToArray();
                        }
                        catch { }
                        // Description formatting opens provider metadata (slow). Only for the few kinds we display.
                        if (described.Add(log + "|" + r.Provider + "|" + r.Id) && r.Level >= 1 && r.Level <= 2)
                            try { r.Text = EventReader.Short(rec.FormatDescription(), 220); } catch { }
                        // Records without a provider name are discarded, including those whose
                        // provider read threw.
                        if (r.Provider.Length > 0) into.Add(r);
                    }
                }
            }
            return got >= max;
        }
    }
}
