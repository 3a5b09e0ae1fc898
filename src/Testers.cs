/*
 * The internet speed test and the CPU load (thermal) test. Each Run fills a caller-supplied result
 * object in phases, calls onUpdate so a view can redraw, stops early when Cancelled is set, and
 * ends by grading the result; Verdict gives a short label at any point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace BraroTo
{
    internal static class SpeedTester
    {
        /// <summary>Seconds spent downloading and uploading, and the number of latency probes.</summary>
        const double DownSec = 6, UpSec = 6;
        const int Pings = 8, Chunk = 1 << 20;

        /// <summary>The test server: it sends /__down?bytes=N and accepts uploads at /__up.</summary>
        static string Server { get { return Settings.Get("SpeedTestServer", "https://speed.cloudflare.com").TrimEnd('/'); } }

        /// <summary>
        /// Evaluate and Verdict read a NaN DownMbps as a failed test, and DownMbps is assigned only
        /// after the download loop ends, so an exception in the latency or download phase leaves it
        /// at whatever value it held. The finally block runs on success, error or cancel, so Phase
        /// 4, grading and the last onUpdate happen every time.
        /// </summary>
        public static void Run(SpeedTest t, Action onUpdate)
        {
            t.Running = true;
            try
            {
                t.Server = new Uri(Server).Host;
                t.Link = Link();
                // ---- latency: time to first byte of empty downloads
                t.Phase = 1;
                var times = new List<double>();
                for (int i = 0; i < Pings && !t.Cancelled; i++)
                {
                    var sw = Stopwatch.StartNew();
                    // With bytes=0 the body is empty, so ReadByte returns at end of stream and the
                    // time covers the request, headers and empty body.
                    using (var r = Request("/__down?bytes=0", "GET").GetResponse()) r.GetResponseStream().ReadByte();
                    times.Add(sw.Elapsed.TotalMilliseconds);
                }
                // The first probe also opens the connection, so it is left out when there are others.
                var warm = times.Count > 1 ? times.Skip(1).ToList() : times;
                t.PingMs = warm.Min();
                // Jitter is the mean gap between consecutive warm probes: for 20, 24 and 21 ms the
                // gaps are 4 and 3, giving 3.5 ms.
                t.JitterMs = warm.Count > 1 ? warm.Zip(warm.Skip(1), (a, b) => Math.Abs(a - b)).Average() : 0;
                if (t.Cancelled) return;

                // ---- download
                t.Phase = 2;
                byte[] buf = new byte[Chunk];
                long got = 0; var clock = Stopwatch.StartNew();
                // Each request asks for 25,000,000 bytes; the outer loop fetches another body when
                // one finishes before DownSec, and the inner loop abandons a body mid-stream once
                // time is up, disposing the response.
                while (clock.Elapsed.TotalSeconds < DownSec && !t.Cancelled)
                {
                    using (var r = Request("/__down?bytes=" + 25000000, "GET").GetResponse())
                    using (Stream s = r.GetResponseStream())
                    {
                        int n;
                        // CurrentMbps is the running average since the phase began: 12,500,000
                        // bytes after 2 s is 100,000,000 bits / 1e6 / 2 = 50 Mbps.
                        while ((n = s.Read(buf, 0, buf.Length)) > 0 && clock.Elapsed.TotalSeconds < DownSec && !t.Cancelled)
                        { got += n; t.CurrentMbps = got * 8 / 1e6 / clock.Elapsed.TotalSeconds; if (onUpdate != null) onUpdate(); }
                    }
                }
                // Math.Max keeps the divisor at least 0.01 s when the phase ends almost at once,
                // for example on an immediate cancel.
                t.DownMbps = got * 8 / 1e6 / Math.Max(0.01, clock.Elapsed.TotalSeconds);
                t.BytesMoved += got;
                if (t.Cancelled) return;

                // ---- upload
                t.Phase = 3;
                // The same stopwatch is restarted for the upload, and buf is sent as it is,
                // holding whatever the download last read into it.
                long sent = 0; clock.Restart();
                while (clock.Elapsed.TotalSeconds < UpSec && !t.Cancelled)
                {
                    var req = Request("/__up", "POST");
                    // With write buffering off, the length must be known before writing: 8 chunks
                    // of 1 MiB give 8,388,608 bytes per POST.
                    req.ContentLength = 8 * Chunk;
                    using (Stream s = req.GetRequestStream())
                        for (int i = 0; i < 8; i++) { s.Write(buf, 0, Chunk); sent += Chunk; }
                    // Getting the response completes the POST, and disposing it frees the
                    // connection for the next request.
                    using (req.GetResponse()) { }
                    // The time check runs only between POSTs, so the phase can run past UpSec by
                    // up to one 8 MiB upload, and the speed updates once per POST.
                    t.CurrentMbps = sent * 8 / 1e6 / clock.Elapsed.TotalSeconds;
                    if (onUpdate != null) onUpdate();
                }
                t.UpMbps = sent * 8 / 1e6 / Math.Max(0.01, clock.Elapsed.TotalSeconds);
                t.BytesMoved += sent;
            }
            catch (Exception ex) { t.Error = ex.Message; LicenseReader.Diag.AppendLine("Speed test: " + ex.Message); }
            finally
            {
                t.Phase = 4;
                Evaluate(t);
                t.Running = false;
                // An error still leaves Done true; only a cancel leaves it false.
                t.Done = !t.Cancelled;
                if (onUpdate != null) onUpdate();
            }
        }

        static HttpWebRequest Request(string path, string method)
        {
            var r = (HttpWebRequest)WebRequest.Create(Server + path);
            // Each request may wait up to 10 s for a response and up to 10 s for each read or
            // write before it throws into the catch in Run.
            r.Method = method; r.Timeout = 10000; r.ReadWriteTimeout = 10000; r.UserAgent = "TORRAVIO-Support";
            r.AllowWriteStreamBuffering = false;
            return r;
        }

        /// <summary>The fastest working network adapter, as its type and link speed.</summary>
        static string Link()
        {
            try
            {
                // NetworkInterface.Speed is in bits per second, so an adapter reporting
                // 1,000,000,000 is shown as "1000 Mbps".
                var up = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderByDescending(n => n.Speed).FirstOrDefault();
                if (up == null) return "";
                // Every adapter type other than Wireless80211 is labelled Ethernet.
                string kind = up.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Ethernet";
                return up.Speed > 0 ? kind + ", " + Math.Round(up.Speed / 1e6) + " Mbps" : kind;
            }
            catch { return ""; }
        }

        internal static void Evaluate(SpeedTest t)
        {
            t.Notes.Clear();
            // Cancel is checked before failure, so a cancelled run is graded Unknown even when it
            // also failed.
            if (t.Cancelled) { t.Level = Level.Unknown; t.Notes.Add(new Note(Level.Unknown, "הבדיקה הופסקה לפני הסוף.")); return; }
            if (double.IsNaN(t.DownMbps)) { t.Level = Level.Bad; t.Notes.Add(new Note(Level.Bad, "הבדיקה נכשלה: " + t.Error)); return; }
            // Only download speed sets the level: 18 Mbps is at least 10 but below 25, so it gives
            // Warn plus the low-download note.
            t.Level = t.DownMbps >= 25 ? Level.Good : t.DownMbps >= 10 ? Level.Warn : Level.Bad;
            if (t.Level != Level.Good) t.Notes.Add(new Note(t.Level, "מהירות ההורדה נמוכה. גלישה וסרטונים יהיו איטיים."));
            // Upload, ping and jitter add Warn notes without changing Level, and each is skipped
            // while its value is NaN.
            if (!double.IsNaN(t.UpMbps) && t.UpMbps < 3) t.Notes.Add(new Note(Level.Warn, "מהירות ההעלאה נמוכה. שיחות וידאו ותמיכה מרחוק יהיו איטיות."));
            if (!double.IsNaN(t.PingMs) && t.PingMs > 100) t.Notes.Add(new Note(Level.Warn, "זמן התגובה גבוה."));
            if (!double.IsNaN(t.JitterMs) && t.JitterMs > 30) t.Notes.Add(new Note(Level.Warn, "החיבור לא יציב (ריצוד גבוה)."));
        }

        public static string Verdict(SpeedTest t)
        {
            // Running is checked first, so a test in progress shows its in-progress label even
            // when other fields are already set.
            if (t.Running) return "בודק";
            if (t.Cancelled) return "הופסק";
            if (double.IsNaN(t.DownMbps)) return "נכשל";
            return t.Level == Level.Good ? "מהיר" : t.Level == Level.Warn ? "בינוני" : "איטי";
        }
    }

    /// <summary>
    /// Samples at intervals through three time windows: idle until IdleSec, load until IdleSec +
    /// LoadSec, then cooldown until Total.
    /// </summary>
    internal static class LoadTester
    {
        const int SampleMs = 500;
        /// <summary>The last seconds of the load phase give the sustained figures.</summary>
        const double TailSec = 5;

        public static void Run(LoadTest t, Action onUpdate)
        {
            t.Running = true;
            t.Threads = Environment.ProcessorCount;
            // Any power status other than Online, including Unknown, counts as running on battery.
            try { t.OnBattery = System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Online; } catch { }
            // Only the first Win32_Processor row is read; MaxClockSpeed is in MHz.
            try { foreach (ManagementObject o in Hw.Wmi("SELECT MaxClockSpeed FROM Win32_Processor")) { long m = Hw.Long(o["MaxClockSpeed"]); if (m > 0) t.BaseMHz = m; break; } } catch { }
            bool stop = false;
            var workers = new List<Thread>();
            try
            {
                var sw = Stopwatch.StartNew();
                while (!t.Cancelled && sw.Elapsed.TotalSeconds < t.Total)
                {
                    double el = sw.Elapsed.TotalSeconds;
                    // With IdleSec 10 and LoadSec 60, el = 5 gives phase 1, el = 30 gives phase 2
                    // and el = 75 gives phase 3.
                    int phase = el < t.IdleSec ? 1 : el < t.IdleSec + t.LoadSec ? 2 : 3;
                    // Workers start once, on the first phase 2 sample, one per logical processor;
                    // the Count check stops later samples from starting more.
                    if (phase == 2 && workers.Count == 0)
                        for (int i = 0; i < t.Threads; i++)
                        {
                            // Each worker spins on square roots until stop is set; BelowNormal
                            // priority leaves the normal-priority sampling loop room to run.
                            var th = new Thread(() => { double x = 1; while (!Volatile.Read(ref stop)) x = Math.Sqrt(x + 1.000001) * 1.0000001; if (x == 42) Console.Write(""); }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
                            workers.Add(th); th.Start();
                        }
                    // The stop flag ends the workers when cooldown begins, but they are joined
                    // only in the finally block.
                    if (phase == 3) Volatile.Write(ref stop, true);
                    var s = Sample(el, phase);
                    // Samples are added under t.Lock because Evaluate copies the list under the
                    // same lock.
                    lock (t.Lock) t.Samples.Add(s);
                    t.Elapsed = el;
                    if (onUpdate != null) onUpdate();
                    // The sleep comes after the WMI reads, so samples are spaced by 500 ms plus
                    // the time Sample takes.
                    Thread.Sleep(SampleMs);
                }
            }
            finally
            {
                // Setting stop here also covers a cancel or exception during the load phase; each
                // Join waits at most 2 s.
                Volatile.Write(ref stop, true);
                foreach (var th in workers) th.Join(2000);
                Evaluate(t);
                t.Running = false;
                t.Done = !t.Cancelled;
                if (onUpdate != null) onUpdate();
            }
        }

        /// <summary>One reading: every ACPI thermal zone, the hottest as TempC, and the current clock.</summary>
        static LoadSample Sample(double el, int phase)
        {
            var s = new LoadSample { T = el, Phase = phase };
            try
            {
                // Any WMI failure is swallowed, leaving TempC and the zones unset; Evaluate
                // ignores NaN readings.
                foreach (ManagementObject o in Hw.Wmi("SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", @"\\.\root\wmi"))
                {
                    // Tenths of a kelvin: 3332 is 60.05 °C.
                    long k = Hw.Long(o["CurrentTemperature"]);
                    // Only readings above 2732 tenths of a kelvin, that is above 0 °C, are kept; a
                    // repeated InstanceName overwrites the earlier entry.
                    if (k > 2732) s.Zones[Hw.Str(o["InstanceName"])] = (k - 2732) / 10.0;
                }
                if (s.Zones.Count > 0) s.TempC = s.Zones.Values.Max();
            }
            catch { }
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT CurrentClockSpeed FROM Win32_Processor"))
                { long c = Hw.Long(o["CurrentClockSpeed"]); if (c > 0) s.ClockMHz = c; break; }
            }
            catch { }
            return s;
        }

        internal static void Evaluate(LoadTest t)
        {
            t.Notes.Clear();
            if (t.Cancelled) { t.Level = Level.Unknown; t.Notes.Add(new Note(Level.Unknown, "הבדיקה הופסקה לפני הסוף.")); return; }
            List<LoadSample> all;
            lock (t.Lock) all = t.Samples.ToList();
            var idle = all.Where(x => x.Phase == 1).ToList();
            var load = all.Where(x => x.Phase == 2).ToList();
            double loadEnd = t.IdleSec + t.LoadSec;
            // Tail holds the load samples from the last TailSec seconds: with IdleSec 10 and
            // LoadSec 60 that is T from 65 up to 70.
            var tail = load.Where(x => x.T >= loadEnd - TailSec).ToList();
            // Both helpers drop NaN values and return NaN when none remain, so a missing sensor
            // yields NaN figures rather than an exception.
            Func<IEnumerable<double>, double> avg = v => { var l = v.Where(x => !double.IsNaN(x)).ToList(); return l.Count > 0 ? l.Average() : double.NaN; };
            Func<IEnumerable<double>, double> max = v => { var l = v.Where(x => !double.IsNaN(x)).ToList(); return l.Count > 0 ? l.Max() : double.NaN; };
            t.IdleTemp = avg(idle.Select(x => x.TempC));
            t.MaxTemp = max(all.Select(x => x.TempC));
            t.AvgLoadTemp = avg(tail.Select(x => x.TempC));
            var last = all.LastOrDefault(x => !double.IsNaN(x.TempC));
            t.EndTemp = last != null ? last.TempC : double.NaN;
            t.PeakClock = max(load.Select(x => x.ClockMHz));
            t.SustainedClock = avg(tail.Select(x => x.ClockMHz));
            // With a peak of 3600 MHz and a sustained 2400 MHz, the drop is 1 - 2400/3600 ≈ 0.33,
            // which later adds a 33% throttling note.
            t.ClockDrop = t.PeakClock > 0 && !double.IsNaN(t.SustainedClock) ? Math.Max(0, 1 - t.SustainedClock / t.PeakClock) : double.NaN;
            // Sensor is the first zone name found in sample order, or empty when no zone ever
            // reported.
            var zone = all.SelectMany(x => x.Zones.Keys).FirstOrDefault();
            t.Sensor = zone ?? "";

            if (!t.HasTemp) { t.Level = Level.Unknown; t.Notes.Add(new Note(Level.Unknown, "המחשב לא מדווח טמפרטורה, ולכן נבדק רק התדר.")); }
            else t.Level = t.MaxTemp >= 95 ? Level.Bad : t.MaxTemp >= 85 ? Level.Warn : Level.Good;
            if (t.HasTemp && t.MaxTemp >= 85)
                t.Notes.Add(new Note(t.Level, "המעבד הגיע ל-" + Math.Round(t.MaxTemp) + "°C בעומס. כדאי לנקות את המאוורר ולהחליף משחה תרמית."));
            if (!double.IsNaN(t.ClockDrop) && t.ClockDrop > 0.25)
            {
                // A clock drop raises Good or Unknown to Warn but never lowers Bad.
                if (t.Level == Level.Good || t.Level == Level.Unknown) t.Level = Level.Warn;
                t.Notes.Add(new Note(Level.Warn, "התדר ירד ב-" + Math.Round(t.ClockDrop * 100) + "% במהלך העומס: המעבד מאט את עצמו."));
            }
            // A rise of more than 15 °C from the idle average to the last valid reading counts as
            // slow cooling.
            if (t.HasTemp && !double.IsNaN(t.IdleTemp) && !double.IsNaN(t.EndTemp) && t.EndTemp - t.IdleTemp > 15)
                t.Notes.Add(new Note(Level.Warn, "המעבד מתקרר לאט אחרי העומס."));
            if (t.OnBattery) t.Notes.Add(new Note(Level.Warn, "הבדיקה רצה על סוללה. חבר מטען כדי לקבל תוצאה מייצגת."));
        }

        public static string Verdict(LoadTest t)
        {
            if (t.Running) return "בודק";
            if (t.Cancelled) return "הופסק";
            // Level.Unknown, set when there is no temperature and no large clock drop, maps to the
            // last label.
            return t.Level == Level.Good ? "תקין" : t.Level == Level.Warn ? "חם" : t.Level == Level.Bad ? "התחממות יתר" : "אין חיישן";
        }
    }
}
