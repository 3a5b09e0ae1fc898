/*
 * Stand-in for System.Diagnostics.Eventing.Reader (the Windows event log), which Mono lacks. It
 * reads the sample machine's event records from machine/events.txt and applies the query's log
 * name and its XPath filter: Level=n, EventID=n, Provider[@Name='x'] and timediff(@SystemTime) <= ms.
 *
 * events.txt: one record per line, "log|provider|id|level|age|properties|description", where age
 * is how long before now the event happened ("3d", "5h", "40m") and properties are separated by ';'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        public readonly string Path, Query;
        public bool ReverseDirection { get; set; }
        /// <summary>
        /// pathType is ignored in this stub, so a FilePath query is matched against log names in
        /// events.txt, whereas the real class reads the named log file.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query) { Path = path; Query = query; }
    }

    public class EventProperty
    {
        public object Value { get; internal set; }
    }

    public class EventRecord : IDisposable
    {
        internal string Description;
        public string ProviderName { get; internal set; }
        public int Id { get; internal set; }
        public byte? Level { get; internal set; }
        public long? RecordId { get; internal set; }
        public DateTime? TimeCreated { get; internal set; }
        public IList<EventProperty> Properties { get; internal set; }
        /// <summary>
        /// This stub returns the description text stored from events.txt, whereas the real method
        /// builds the message from the provider's resources.
        /// </summary>
        public string FormatDescription() { return Description; }
        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        readonly Queue<EventRecord> records;

        public EventLogReader(EventLogQuery query)
        {
            string q = query.Query ?? "";
            // Only these few filter patterns are recognised in this stub; any other XPath
            // condition in the query is ignored rather than applied.
            var levels = Regex.Matches(q, @"Level=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            var ids = Regex.Matches(q, @"EventID=(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Match prov = Regex.Match(q, @"Provider\[@Name='([^']*)'\]"), diff = Regex.Match(q, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
            DateTime now = DateTime.Now;
            var list = new List<EventRecord>();
            long n = 0;
            bool known = false;
            foreach (string line in File.ReadAllLines(Stubs.Machine.File("events.txt")))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split('|');
                n++;
                if (!string.Equals(f[0], query.Path, StringComparison.OrdinalIgnoreCase)) continue;
                known = true;
                var r = new EventRecord
                {
                    ProviderName = f[1], Id = int.Parse(f[2]), Level = byte.Parse(f[3]), RecordId = n,
                    TimeCreated = now - Age(f[4]),
                    Properties = f[5].Length == 0 ? new List<EventProperty>() : f[5].Split(';').Select(p => new EventProperty { Value = p }).ToList(),
                    Description = f.Length > 6 ? f[6] : ""
                };
                if (levels.Count > 0 && !levels.Contains(r.Level.Value)) continue;
                if (ids.Count > 0 && !ids.Contains(r.Id)) continue;
                if (prov.Success && r.ProviderName != prov.Groups[1].Value) continue;
                if (diff.Success && (now - r.TimeCreated.Value).TotalMilliseconds > double.Parse(diff.Groups[1].Value, CultureInfo.InvariantCulture)) continue;
                list.Add(r);
            }
            if (!known) throw new EventLogNotFoundException("The specified channel could not be found: " + query.Path);
            list = list.OrderBy(r => r.TimeCreated).ToList();
            if (query.ReverseDirection) list.Reverse();
            records = new Queue<EventRecord>(list);
        }

        static TimeSpan Age(string s)
        {
            double v = double.Parse(s.Substring(0, s.Length - 1), CultureInfo.InvariantCulture);
            char u = s[s.Length - 1];
            return u == 'd' ? TimeSpan.FromDays(v) : u == 'h' ? TimeSpan.FromHours(v) : TimeSpan.FromMinutes(v);
        }

        public EventRecord ReadEvent() { return records.Count > 0 ? records.Dequeue() : null; }
        public void Dispose() { }
    }

    public class EventLogNotFoundException : Exception { public EventLogNotFoundException(string m) : base(m) { } }
}
