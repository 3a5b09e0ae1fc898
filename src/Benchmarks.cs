/*
 * Measures how fast the drive holding the temp folder and the processor run, then turns the
 * numbers into a level, notes and a short verdict for the report. Each Run method fills a
 * caller-supplied result object in phases, calls onUpdate on the thread that called Run so a view
 * can redraw progress, and checks Cancelled between steps to stop early. Run ends in a finally
 * block that sets the last phase, calls Evaluate, clears Running and sets Done only when not
 * cancelled. Verdict checks Running first, so it gives a sensible label at any point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BraroTo
{
    // ----------------------------------------------------------------- disk bench
    internal static class DiskBencher
    {
        /// <summary>
        /// Access and disposition values for CreateFile; CREATE_ALWAYS replaces any existing file
        /// of the same name.
        /// </summary>
        const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, CREATE_ALWAYS = 2;
        /// <summary>
        /// No-buffering makes reads and writes bypass the Windows cache, which requires the buffer,
        /// lengths and offsets to be sector-aligned; delete-on-close removes the test file when the
        /// handle closes, even after an exception.
        /// </summary>
        const uint FILE_FLAG_NO_BUFFERING = 0x20000000, FILE_FLAG_WRITE_THROUGH = 0x80000000,
                   FILE_FLAG_DELETE_ON_CLOSE = 0x04000000;
        /// <summary>
        /// Block is the 4 MiB sequential transfer size and Small the 4 KiB random-read size; both
        /// are multiples of common sector sizes, as unbuffered I/O needs.
        /// </summary>
        const int Block = 4 * 1024 * 1024, Small = 4096;

        /// <summary>
        /// SetLastError = true is what makes Marshal.GetLastWin32Error in the exception messages
        /// below report the failing call's code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tmpl);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(Microsoft.Win32.SafeHandles.SafeFileHandle h, IntPtr buf, int len, out int written, IntPtr ov);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(Microsoft.Win32.SafeHandles.SafeFileHandle h, IntPtr buf, int len, out int read, IntPtr ov);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFilePointerEx(Microsoft.Win32.SafeHandles.SafeFileHandle h, long dist, out long newPos, uint method);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr VirtualAlloc(IntPtr addr, UIntPtr size, uint type, uint protect);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool VirtualFree(IntPtr addr, UIntPtr size, uint type);

        /// <summary>
        /// Runs three timed phases on one temporary file: writes capped at 4 seconds, 3 seconds of
        /// sequential reads looping over what was written, and 1.5 seconds of random 4 KiB reads
        /// inside that range. Speeds are decimal MB per second; errors set Failed and Error instead
        /// of escaping.
        /// </summary>
        public static void Run(DiskBench b, Action onUpdate)
        {
            b.Running = true;
            IntPtr buf = IntPtr.Zero;
            try
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TORRAVIO-Support-bench.tmp");
                var drv = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(path));
                // Volume keeps the root without its trailing backslash, so C:\ becomes C:.
                b.Volume = drv.Name.TrimEnd('\\');
                long free = drv.AvailableFreeSpace;
                // The check avoids dividing by a zero total size; FreePct is then left as it was.
                if (drv.TotalSize > 0) b.FreePct = free * 100.0 / drv.TotalSize;

                // Test size scales with free space: more than 6 GiB free gives 1 GiB, more than 2
                // GiB gives 512 MiB, otherwise 128 MiB; 3 GiB free picks 512 MiB.
                long testSize = free > 6L * 1024 * 1024 * 1024 ? 1024L * 1024 * 1024
                              : free > 2L * 1024 * 1024 * 1024 ? 512L * 1024 * 1024
                              : 128L * 1024 * 1024;
                // Under 400 MiB free the test stops before any file is created; the return still
                // runs the finally block, so Evaluate reports the failure with this message.
                if (free < 400L * 1024 * 1024) { b.Failed = true; b.Error = "אין מספיק מקום פנוי בכונן " + b.Volume; return; }

                // VirtualAlloc returns page-aligned memory, which meets the alignment that
                // unbuffered I/O demands.
                buf = VirtualAlloc(IntPtr.Zero, (UIntPtr)Block, 0x1000 | 0x2000, 0x04);
                if (buf == IntPtr.Zero) throw new Exception("memory");
                // The fixed seed makes every run write the same bytes; they are copied into the
                // aligned buffer once and reused by all three phases.
                var noise = new byte[Block]; new Random(1234).NextBytes(noise);
                System.Runtime.InteropServices.Marshal.Copy(noise, 0, buf, Block);

                // Share mode 0 keeps other processes from opening the file while the test runs.
                using (var h = CreateFile(path, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, CREATE_ALWAYS,
                                          FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH | FILE_FLAG_DELETE_ON_CLOSE, IntPtr.Zero))
                {
                    if (h.IsInvalid) throw new Exception("CreateFile " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());

                    // ---- write
                    b.Phase = 1;
                    // last and lastB hold the time and byte count at the previous progress tick,
                    // so Tick can report the speed of just the latest interval.
                    long written = 0; var sw = Stopwatch.StartNew(); double last = 0; long lastB = 0;
                    // Writing stops at testSize, on cancel or after 4 seconds, whichever comes
                    // first, so a slow drive writes less than testSize: at 100 MB/s only about 400
                    // MB get written.
                    while (written < testSize && !b.Cancelled && (sw.Elapsed.TotalSeconds < 4))
                    {
                        int w;
                        // A zero-byte write also counts as failure; otherwise the loop would spin
                        // without progress until the time cap.
                        if (!WriteFile(h, buf, Block, out w, IntPtr.Zero) || w == 0) throw new Exception("WriteFile " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                        written += w;
                        Tick(b, sw, ref last, ref lastB, written, onUpdate);
                    }
                    // Bytes divided by elapsed seconds, with a 0.01 s floor against division by
                    // zero: 1,073,741,824 bytes in 2.5 s gives about 429.5 MB/s.
                    b.WriteMBps = written / 1e6 / Math.Max(0.01, sw.Elapsed.TotalSeconds);
                    // TestBytes records how much was actually written; written also bounds both
                    // read phases below.
                    b.TestBytes = written;
                    if (b.Cancelled) return;

                    // ---- seq read
                    b.Phase = 2;
                    // Rewind to the start of the file before reading back in 4 MiB blocks.
                    long pos; SetFilePointerEx(h, 0, out pos, 0);
                    long readTot = 0, inFile = 0; sw.Restart(); last = 0; lastB = 0;
                    while (sw.Elapsed.TotalSeconds < 3 && !b.Cancelled)
                    {
                        // Rewinds before a read would pass the written end, so every read is a
                        // full Block of written data: with 512 MiB written, the 129th read rewinds
                        // first.
                        if (inFile + Block > written) { SetFilePointerEx(h, 0, out pos, 0); inFile = 0; }
                        int r;
                        if (!ReadFile(h, buf, Block, out r, IntPtr.Zero) || r == 0) throw new Exception("ReadFile " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                        readTot += r; inFile += r;
                        Tick(b, sw, ref last, ref lastB, readTot, onUpdate);
                    }
                    // Reads run a fixed 3 seconds whatever the file size, so on fast drives the
                    // file is read through more than once.
                    b.ReadMBps = readTot / 1e6 / Math.Max(0.01, sw.Elapsed.TotalSeconds);
                    if (b.Cancelled) return;

                    // ---- random 4K read (queue depth 1 - basic, not CDM value)
                    b.Phase = 3;
                    // The fixed seed repeats the same offset sequence on every run.
                    var rnd = new Random(99);
                    // Offsets come from slots 0 to sectors-2, since NextDouble is below 1, so each
                    // 4 KiB read starts on a 4 KiB boundary and ends inside the written data.
                    long sectors = written / Small;
                    long ops = 0; sw.Restart(); last = 0; lastB = 0;
                    // One request at a time: each read waits for the previous one, so Iops
                    // reflects single-request latency rather than a deep queue.
                    while (sw.Elapsed.TotalSeconds < 1.5 && !b.Cancelled)
                    {
                        long off = (long)(rnd.NextDouble() * (sectors - 1)) * Small;
                        SetFilePointerEx(h, off, out pos, 0);
                        int r;
                        if (!ReadFile(h, buf, Small, out r, IntPtr.Zero)) throw new Exception("ReadFile 4K " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                        ops++;
                        // ops times 4096 stands in as a byte count so the live speed display works
                        // as in the sequential phases.
                        Tick(b, sw, ref last, ref lastB, ops * Small, onUpdate);
                    }
                    // 30,000 reads in 1.5 s give 20,000 IOPS and 81.92 MB/s.
                    b.Iops = ops / Math.Max(0.01, sw.Elapsed.TotalSeconds);
                    b.Rand4kMBps = ops * Small / 1e6 / Math.Max(0.01, sw.Elapsed.TotalSeconds);
                }
            }
            catch (Exception ex)
            {
                // An Error already set keeps priority over the exception text.
                b.Failed = true; if (b.Error.Length == 0) b.Error = ex.Message;
                // The message is also appended to LicenseReader.Diag.
                LicenseReader.Diag.AppendLine("Disk bench: " + ex.Message);
            }
            finally
            {
                // The aligned buffer is released on every exit path; the file itself went away
                // when the using block closed its handle.
                if (buf != IntPtr.Zero) VirtualFree(buf, UIntPtr.Zero, 0x8000);
                b.Phase = 4;
                Evaluate(b);
                b.Running = false;
                // Done stays false after a cancel, so callers can tell a finished run from a
                // stopped one.
                b.Done = !b.Cancelled;
                if (onUpdate != null) onUpdate();
            }
        }

        /// <summary>
        /// Throttles progress to one update per 0.2 s and reports the speed over just that
        /// interval: 40,000,000 more bytes after 0.25 s gives 160 MB/s. The ref parameters let the
        /// caller's loop carry the previous tick between calls.
        /// </summary>
        static void Tick(DiskBench b, Stopwatch sw, ref double lastT, ref long lastB, long bytes, Action onUpdate)
        {
            double t = sw.Elapsed.TotalSeconds;
            if (t - lastT < 0.2) return;
            b.CurrentMBps = (bytes - lastB) / 1e6 / (t - lastT);
            b.PhaseElapsed = t; lastT = t; lastB = bytes;
            if (onUpdate != null) onUpdate();
        }

        /// <summary>
        /// Clears old notes first, so evaluating again never duplicates them. A cancel or a failure
        /// with no read speed ends early; otherwise the read-speed bar depends on drive type: 80
        /// MB/s for a non-SSD, 700 for NVMe, 300 for other SSDs. Warnings for slow writes and low
        /// free space follow, then a note describing the method.
        /// </summary>
        static void Evaluate(DiskBench b)
        {
            b.Notes.Clear();
            if (b.Cancelled) { b.Level = Level.Unknown; b.Notes.Add(new Note(Level.Unknown, "הבדיקה הופסקה לפני הסוף.")); return; }
            // A failure counts as hard only when no read speed was measured, which NaN marks.
            if (b.Failed && double.IsNaN(b.ReadMBps)) { b.Level = Level.Bad; b.Notes.Add(new Note(Level.Bad, "הבדיקה נכשלה: " + b.Error)); return; }

            double rd = b.ReadMBps, wr = b.WriteMBps;
            if (!b.IsSsd)
            {
                // A mechanical drive never rates Good: 80 MB/s or more gives Warn, less gives Bad,
                // and the upgrade note is added either way.
                b.Level = rd >= 80 ? Level.Warn : Level.Bad;
                b.Notes.Add(new Note(Level.Warn, "Windows מותקן על כונן מכני. החלפה ל-SSD תאיץ מאוד את ההדלקה ופתיחת התוכנות."));
            }
            else if (b.IsNvme)
            {
                b.Level = rd >= 700 ? Level.Good : Level.Warn;
                if (rd < 700) b.Notes.Add(new Note(Level.Warn, "מהירות הקריאה נמוכה ביחס לכונן NVMe. סיבות אפשריות: כונן כמעט מלא, התחממות, דרייבר, או חיבור PCIe מוגבל."));
            }
            else
            {
                b.Level = rd >= 300 ? Level.Good : Level.Warn;
                if (rd < 300) b.Notes.Add(new Note(Level.Warn, "מהירות הקריאה נמוכה ביחס ל-SSD SATA (בדרך כלל כ-500 MB/s). ייתכן שהכונן כמעט מלא או בבלאי."));
            }
            // Flags writes under a quarter of reads on SSDs: 500 MB/s read with 100 MB/s write
            // triggers it, since 100 is below 125.
            if (b.IsSsd && !double.IsNaN(wr) && !double.IsNaN(rd) && wr < rd * 0.25)
                b.Notes.Add(new Note(Level.Warn, "מהירות הכתיבה נמוכה בהרבה מהקריאה. זה קורה בכונן כמעט מלא או בכונן זול שמטמון הכתיבה המהיר שלו קטן."));
            // The percentage is rounded for the note, so 7.4% free shows as 7.
            if (!double.IsNaN(b.FreePct) && b.FreePct < 10)
                b.Notes.Add(new Note(Level.Warn, "נשאר רק " + Math.Round(b.FreePct) + "% מקום פנוי בכונן " + Present.Ltr(b.Volume) + ". כונן כמעט מלא איטי יותר."));

            b.Notes.Add(new Note(Level.Unknown, "בדיקה בסיסית על " + Present.Ltr(b.Volume) + ": קובץ זמני, בלי מטמון של Windows, בקשה אחת בכל פעם. התוצאות נמוכות מעט מהמספרים של CrystalDiskMark."));
        }

        /// <summary>
        /// State flags win over Level, so a running or cancelled test never shows a speed word;
        /// Level.Unknown maps to a dash.
        /// </summary>
        public static string Verdict(DiskBench b)
        {
            if (b.Running) return "בודק";
            if (b.Cancelled) return "הופסק";
            if (b.Failed && double.IsNaN(b.ReadMBps)) return "נכשל";
            return b.Level == Level.Good ? "מהיר" : (b.Level == Level.Warn ? "איטי" : (b.Level == Level.Bad ? "איטי מאוד" : "—"));
        }
    }

    // ----------------------------------------------------------------- cpu bench
    internal class CpuBench
    {
        /// <summary>
        /// Volatile because the bench thread writes these while progress callbacks read them; Run
        /// only reads Cancelled, checking it between steps.
        /// </summary>
        public volatile bool Running, Done, Cancelled;
        public volatile int Phase;
        public double PhaseElapsed;
        /// <summary>
        /// NaN marks a score not measured yet; Multi stays NaN if the run is cancelled during the
        /// single-thread phase.
        /// </summary>
        public double Single = double.NaN, Multi = double.NaN;
        /// <summary>
        /// Per-thread scores, sorted fastest first.
        /// </summary>
        public double[] PerThread;
        public int Threads;
        public bool OnBattery;
        public Level Level;
        public readonly List<Note> Notes = new List<Note>();
        /// <summary>
        /// Lengths in seconds of the single-thread and all-thread phases.
        /// </summary>
        public const double SingleSec = 3.0, MultiSec = 3.5;
    }

    internal static class CpuBencher
    {
        /// <summary>
        /// Kernel calls per second are divided by this to give points: 5,400 calls in one second
        /// score 1000.
        /// </summary>
        const double RefRate = 5.4;   // kernel-iterations/sec worth one point

        /// <summary>
        /// Warms up for 0.4 s, runs Kernel on this thread for SingleSec, then on one new thread per
        /// logical processor for MultiSec. sink collects every result so the work has an observable
        /// use.
        /// </summary>
        public static void Run(CpuBench b, Action onUpdate)
        {
            b.Running = true;
            b.Threads = Environment.ProcessorCount;
            // Any status other than Online, including unknown, counts as battery; a failure here
            // is ignored and leaves OnBattery unchanged.
            try { b.OnBattery = System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Online; } catch { }
            double sink = 0;
            try
            {
                // warm-up
                var prio = System.Threading.Thread.CurrentThread.Priority;
                // Raised priority applies only to the warm-up and single-thread phases; it is set
                // back before the workers start.
                System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.AboveNormal;
                b.Phase = 0;
                var warm = Stopwatch.StartNew();
                while (warm.Elapsed.TotalSeconds < 0.4) sink += Kernel(1);

                // single thread
                b.Phase = 1;
                long iters = 0; var sw = Stopwatch.StartNew(); double last = 0;
                while (sw.Elapsed.TotalSeconds < CpuBench.SingleSec && !b.Cancelled)
                {
                    // The loop counter doubles as seed; the cast to int can wrap, and Kernel only
                    // masks or multiplies it, so any value works.
                    sink += Kernel((int)iters); iters++;
                    double t = sw.Elapsed.TotalSeconds;
                    // Progress is reported at most every 0.25 s.
                    if (t - last > 0.25) { last = t; b.PhaseElapsed = t; if (onUpdate != null) onUpdate(); }
                }
                // 16,200 calls in 3.0 s is 5,400 per second, a score of 1000.
                b.Single = iters / sw.Elapsed.TotalSeconds / RefRate;
                System.Threading.Thread.CurrentThread.Priority = prio;
                if (b.Cancelled) return;

                // all threads
                b.Phase = 2;
                long totalIters = 0;
                var threads = new List<System.Threading.Thread>();
                // Every worker lambda captures stop and reads it with Volatile.Read, so the write
                // at the end of the phase reaches them.
                bool stop = false;
                // Each worker writes only its own slot, so per needs no lock.
                var per = new long[b.Threads];
                for (int i = 0; i < b.Threads; i++)
                {
                    // idx copies i so each lambda keeps its own index rather than the loop's final
                    // value.
                    int idx = i;
                    var th = new System.Threading.Thread(() =>
                    {
                        long c = 0; double s = 0;
                        while (!System.Threading.Volatile.Read(ref stop)) { s += Kernel((int)c); c++; }
                        per[idx] = c;
                        // Workers finish at about the same time, so the shared total is added
                        // atomically.
                        System.Threading.Interlocked.Add(ref totalIters, c);
                        // s is compared only so the kernel results feed a branch; the write
                        // practically never runs.
                        if (s == 42) Console.Write("");
                    }) { IsBackground = true };
                    threads.Add(th);
                }
                // The clock restarts just before the threads start, so creating them isn't timed.
                sw.Restart(); foreach (var th in threads) th.Start();
                // The calling thread only sleeps and reports progress while the workers compute.
                while (sw.Elapsed.TotalSeconds < CpuBench.MultiSec && !b.Cancelled)
                {
                    System.Threading.Thread.Sleep(200);
                    b.PhaseElapsed = sw.Elapsed.TotalSeconds;
                    if (onUpdate != null) onUpdate();
                }
                System.Threading.Volatile.Write(ref stop, true);
                // el is read right after stop is signalled, before the joins, so waiting for
                // workers doesn't inflate the time; each join waits at most 2 s.
                double el = sw.Elapsed.TotalSeconds;
                foreach (var th in threads) th.Join(2000);

                if (!b.Cancelled)
                {
                    // 151,200 calls across all threads in 3.5 s is 43,200 per second, 8000 points.
                    b.Multi = totalIters / el / RefRate;
                    var rates = new double[per.Length];
                    for (int i = 0; i < per.Length; i++) rates[i] = per[i] / el / RefRate;
                    // Sorted descending, so PerThread[0] is the fastest thread.
                    Array.Sort(rates); Array.Reverse(rates);
                    b.PerThread = rates;
                }
            }
            finally
            {
                b.Phase = 3;
                Evaluate(b);
                b.Running = false;
                b.Done = !b.Cancelled;
                if (sink == 42) Console.Write("");
                if (onUpdate != null) onUpdate();
            }
        }

        // mixed floating-point and integer kernel with data-dependent branches
        static double Kernel(int seed)
        {
            // Two stages: a 48 by 48 grid over the complex plane, each point iterated at most 64
            // times while its squared magnitude stays under 4, then 20,000 shift-xor rounds. The
            // seed's low 10 bits shift cr by at most 0.0001023 and the whole seed starts the mix,
            // so results vary per call.
            int acc = 0;
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 48; x++)
                {
                    double cr = -2.0 + x * 0.0625 + (seed & 0x3FF) * 0.0000001;
                    double ci = -1.5 + y * 0.0625;
                    double zr = 0, zi = 0; int n = 0;
                    while (n < 64 && zr * zr + zi * zi < 4) { double t = zr * zr - zi * zi + cr; zi = 2 * zr * zi + ci; zr = t; n++; }
                    acc += n;
                }
            }
            // The final OR makes the state odd, so it is never zero, the one value shift-xor steps
            // would leave stuck.
            uint h = (uint)(seed * unchecked((int)0x9E3779B1) | 1);
            uint mix = 0;
            for (int i = 0; i < 20000; i++)
            {
                h ^= h << 13; h ^= h >> 17; h ^= h << 5;
                // Each addition is below 1009; mix may wrap as a uint, which only changes the
                // value returned.
                mix += (uint)(h % 1009);
            }
            return acc + mix;
        }

        static void Evaluate(CpuBench b)
        {
            b.Notes.Clear();
            if (b.Cancelled) { b.Level = Level.Unknown; b.Notes.Add(new Note(Level.Unknown, "הבדיקה הופסקה לפני הסוף.")); return; }
            b.Level = Level.Good;
            // Single is floored at 1 against division by zero; with 4 or more threads, a ratio
            // under 35% of the thread count warns, so 8 threads need at least 2.8.
            double ratio = b.Multi / Math.Max(1, b.Single);
            if (b.Threads >= 4 && ratio < b.Threads * 0.35)
            {
                b.Level = Level.Warn;
                b.Notes.Add(new Note(Level.Warn, "הניקוד הרב-ליבתי נמוך ביחס למספר הליבות. ייתכן שהמעבד מאט בגלל חום או הספק, או שתוכנה אחרת עמוסה ברקע."));
            }
            // The battery note doesn't lower Level.
            if (b.OnBattery) b.Notes.Add(new Note(Level.Warn, "הבדיקה רצה על סוללה. חבר מטען כדי לקבל תוצאה מייצגת."));
            b.Notes.Add(new Note(Level.Unknown, "הניקוד יחסי לכלי הזה: 1000 נקודות הן ליבה אחת של מעבד שרת Xeon ב-2.8GHz. שימושי להשוואה בין מחשבים שבדקת."));
        }

        /// <summary>
        /// Only Warn gives the low-performance label; any other finished level gives the done
        /// label.
        /// </summary>
        public static string Verdict(CpuBench b)
        {
            if (b.Running) return "בודק";
            if (b.Cancelled) return "הופסק";
            if (b.Level == Level.Warn) return "ביצועים נמוכים מהצפוי";
            return "הושלם";
        }
    }
}
