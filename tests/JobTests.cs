/*
 * Runs the program against the sample machine. ScanFixture makes one Collector.Collect scan that
 * feeds the tests that only read the snapshot. The other tests run live jobs (benchmarks, speed
 * and load tests, connectivity probes, remote support) and check their results and verdicts. The
 * class belongs to the xUnit collection named machine, so it never runs in parallel with other
 * classes of that collection, which keeps apart the jobs that touch shared files, ports and
 * processes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BraroTo;
using Xunit;

namespace BraroTo.Tests
{
    /// <summary>One scan of the sample machine, shared by the tests that read it.</summary>
    public class ScanFixture
    {
        /// <summary>
        /// xUnit builds this fixture once for the test class, so every test here sees the same
        /// snapshot, and no test may change it.
        /// </summary>
        internal readonly Snapshot Snap = Collector.Collect();
    }

    [Collection("machine")]
    public class JobTests : IClassFixture<ScanFixture>
    {
        readonly Snapshot s;
        public JobTests(ScanFixture f) { s = f.Snap; }

        [Fact]
        public void ScanReadsEverySectionOfTheMachine()
        {
            Assert.Equal("LENOVO ThinkPad T14 Gen 2i", s.Sys.Display);
            // Time left is kept in seconds: 187 minutes gives 11220.
            Assert.Equal(187 * 60, s.Sys.SecondsLeft);
            var b = Assert.Single(s.Batteries);
            Assert.Equal(Level.Warn, b.Level);
            // 37820 × 100 / 50040 ≈ 75.579, compared to three decimal places.
            Assert.Equal(37820 * 100.0 / 50040, b.HealthPct, 3);
            Assert.Equal("Li-ion", Present.Chemistry(b.Chemistry));
            Assert.Equal(2, s.Disks.Count);
            // Disk order matters: the system NVMe drive is expected first and the ATA hard disk
            // second.
            var nvme = s.Disks[0];
            Assert.True(nvme.IsSystem && nvme.IsNvme && nvme.SmartOk);
            Assert.Equal(93, nvme.LifeRemaining);
            Assert.Equal(39, nvme.TempC);
            var hdd = s.Disks[1];
            Assert.Equal("ATA", hdd.Source);
            Assert.Equal(8, hdd.Reallocated);
            // With eight reallocated sectors, the hard disk is expected to be graded Warn.
            Assert.Equal(Level.Warn, hdd.Level);
            Assert.Equal("Intel Core i5-1135G7", s.Cpu.Name);
            Assert.Equal(16384, s.Mem.TotalMB);
            Assert.Equal(8192, s.Mem.SolderedMB);
            Assert.Equal(2, s.Gpus.Count);
            Assert.True(s.Gpus[1].Dedicated);
            Assert.Equal("UEFI", s.Board.Firmware);
            Assert.Equal(1, s.Board.SecureBoot);
            Assert.Equal("מאוקטב", s.Windows.Value);
            Assert.Equal(Tone.Warn, s.Office.Tone);
            Assert.Equal("פעיל", s.BitLocker.Value);
            Assert.Equal(28, s.Devices.Problems.Single().Code);
            Assert.Equal("Sample Antivirus Plus", SecurityReader.MainProduct(s.Security).Name);
            Assert.Equal(Tone.Off, s.Warranty.Tone);
            // First throws if no adapter of kind Wi-Fi was found, so a missing adapter fails here
            // rather than on the next line.
            var wifi = s.Nets.First(n => n.Kind == "Wi-Fi");
            Assert.Equal("Wi-Fi 6", wifi.Standard);
            Assert.Equal("נטפרי (NetFree)", s.Filter.Provider);
            Assert.Equal("Sample Net Ltd", s.Filter.Isp);
        }

        [Fact]
        public void TextReportCarriesEverySection()
        {
            // Checks use substrings only, so the order and layout of the report may change without
            // breaking the test.
            string r = Present.TextReport(s);
            foreach (string part in new[] { "LENOVO ThinkPad T14 Gen 2i", "Windows: מאוקטב", "Samsung SSD 970 EVO Plus 500GB", "i5-1135G7", "זיכרון: 16 GB DDR4",
                "NVIDIA GeForce MX450", "לוח אם: LENOVO 20W0004QIV", "0xD1", "Sample Antivirus Plus", "סינון אינטרנט: נטפרי (NetFree)", "Synaptics UWP WBDI" })
                Assert.Contains(part, r);
        }

        [Fact]
        public void DeviceViewHidesVirtualEntriesUnlessAllAreAsked()
        {
            // Flattens the names of every group into one list; the flag asks for all devices,
            // virtual ones included.
            Func<bool, List<string>> names = all => Present.DeviceGroups(s.Devices, all).SelectMany(g => g.Value).ToList();
            Assert.DoesNotContain("WAN Miniport (IP)", names(false));
            Assert.Contains("WAN Miniport (IP)", names(true));
            // Identical devices are expected to merge into one entry with a ×2 count, and that
            // suffix is wrapped in left-to-right marks.
            Assert.Contains("HID Keyboard Device \u200E×2\u200E", names(false));
            // Old USB Printer must stay hidden even when all entries are asked for.
            Assert.DoesNotContain("Old USB Printer", names(true));
        }

        [Fact]
        public void EventViewFindsTheBlueScreenAndTheUnexpectedShutdown()
        {
            var d = s.Events;
            Assert.True(d.SystemRead && d.AppRead);
            // Single fails on zero or several entries, so exactly one blue screen, with stop code
            // 0xD1, must be on record.
            Assert.Equal(0xD1u, d.Bsods.Single().Code);
            Level lv;
            // The grade comes back through the out parameter; only the level is checked here.
            Present.EventVerdict(d, out lv);
            Assert.Equal(Level.Bad, lv);
            // Asking for all notes may add entries but must not drop any, so the full list is at
            // least as long.
            Assert.True(Present.EventNotes(d, true).Count >= Present.EventNotes(d, false).Count);
            Assert.Contains(Present.EventNotes(d, false), n => n.Text.Contains("0xD1"));
        }

        [Fact]
        public void CpuBenchmarkScoresBothPhases()
        {
            var b = new CpuBench();
            CpuBencher.Run(b, null);
            Assert.True(b.Done);
            Assert.True(b.Single > 0 && b.Multi > 0);
            // One per-thread score is expected for each logical processor.
            Assert.Equal(Environment.ProcessorCount, b.PerThread.Length);
        }

        [Fact]
        public void DiskBenchmarkMeasuresAllThreePhases()
        {
            var b = new DiskBench { IsSsd = true, IsNvme = true };
            DiskBencher.Run(b, null);
            // Error is passed as the assertion message, so a failed run shows why.
            Assert.True(b.Done, b.Error);
            Assert.True(b.WriteMBps > 0 && b.ReadMBps > 0 && b.Iops > 0);
            Assert.NotEqual("נכשל", DiskBencher.Verdict(b));
        }

        [Fact]
        public void SpeedTestMeasuresTheLocalServer()
        {
            var t = new SpeedTest();
            SpeedTester.Run(t, null);
            Assert.True(t.Done, t.Error);
            Assert.True(t.DownMbps > 0 && t.UpMbps > 0 && t.PingMs >= 0);
            Assert.Equal("127.0.0.1", t.Server);
            Assert.Equal("מהיר", SpeedTester.Verdict(t));
        }

        [Fact]
        public void LoadTestReadsTheThermalZoneThroughAllPhases()
        {
            // Phases of 1, 2 and 1 seconds keep the test short. Each phase must still yield at
            // least one sample, and Distinct keeps the phases in first-seen order, which must be
            // 1, 2, 3.
            var t = new LoadTest { IdleSec = 1, LoadSec = 2, RecoverySec = 1 };
            LoadTester.Run(t, null);
            Assert.True(t.Done);
            // The peak temperature read from the sample machine's thermal zone, compared to one
            // decimal place.
            Assert.Equal(55, t.MaxTemp, 1);
            Assert.Equal(new[] { 1, 2, 3 }, t.Samples.Select(x => x.Phase).Distinct().ToArray());
            Assert.Equal("תקין", LoadTester.Verdict(t));
        }

        [Fact]
        public void ConnectivityDoctorProbesEveryPort()
        {
            // Every probe must succeed against the local host; with an empty host the doctor
            // grades the result Warn instead.
            var d = ConnDoctor.Run("127.0.0.1", null);
            Assert.True(d.Internet && d.Dns && d.Tcp && d.TcpData && d.Udp && d.Relay);
            var none = ConnDoctor.Run("", null);
            Assert.Equal(Level.Warn, none.Level);
        }

        [Fact]
        public void SupportExeRoundTripsItsTrailer()
        {
            // A host made only of a space counts as blank and is rejected with a message before
            // anything is written.
            Assert.Equal("יש להזין כתובת שרת.", MainForm.BuildConfigured(" ", "k", "", ""));
            // The assembly file of Collector serves as the base executable, and a five-byte temp
            // file as the client payload.
            string self = typeof(Collector).Assembly.Location, client = Path.GetTempFileName(), output = Path.GetTempFileName();
            File.WriteAllBytes(client, new byte[] { 1, 2, 3, 4, 5 });
            RemoteSupport.WriteConfigured(self, "10.0.0.5", "abc", client, "Helper", output);
            var c = RemoteSupport.ReadConfig(output);
            Assert.Equal("10.0.0.5", c.Host);
            Assert.Equal("Helper", c.AppName);
            Assert.Equal(5, c.ClientLength);
            // The payload starts right after the bytes of the base executable, so its offset
            // equals the length of that file.
            Assert.Equal(new FileInfo(self).Length, c.ClientOffset);
            // Configuring the configured copy again replaces the payload instead of stacking it.
            string again = Path.GetTempFileName();
            RemoteSupport.WriteConfigured(output, "h2", "k2", "", "", again);
            // With an empty client and app name, the result is the base executable plus only the
            // new trailer, where the app name falls back to RustDesk and the client length to 0;
            // the earlier payload and trailer are gone.
            Assert.Equal(new FileInfo(self).Length + ("\nBSDRD2|h2|k2|RustDesk|0|END\n").Length, new FileInfo(again).Length);
            // Assert.Throws demands exactly Exception, not a subclass, for an app name that
            // contains a space.
            Assert.Throws<Exception>(() => RemoteSupport.WriteConfigured(self, "h", "k", "", "bad name", output));
        }

        [Fact]
        public void RemoteSupportRegistersWithTheServerAndStops()
        {
            var log = new List<string>();
            // The log callback locks the list because it may be called from other threads while
            // the test is polling.
            var session = RemoteSupport.Start(l => { lock (log) log.Add(l); }, true);
            try
            {
                Assert.Equal("public", session.Stage);
                Assert.Equal("נבחר השרת הרגיל (הציבורי) של RustDesk.", session.Note);
                Assert.True(session.PasswordAccepted);
                Assert.Matches("^\\d{9}$", session.Id);
                // Registration is polled every half second for up to 20 seconds and then asserted,
                // so a timeout fails the test instead of hanging it.
                var until = DateTime.Now.AddSeconds(20);
                while (!RemoteSupport.Registered(session) && DateTime.Now < until) Thread.Sleep(500);
                Assert.True(RemoteSupport.Registered(session));
                Assert.Equal("ניסיון 1 מתוך 3", RemoteSupport.StageProgress(session));
                // Each Advance moves to the next stage: public, then public-tcp, then anydesk,
                // where the session switches to AnyDesk and the note changes.
                Assert.Equal("public-tcp", RemoteSupport.Advance(session, l => { }));
                until = DateTime.Now.AddSeconds(20);
                while (!RemoteSupport.Registered(session) && DateTime.Now < until) Thread.Sleep(500);
                Assert.True(RemoteSupport.Registered(session));
                Assert.Equal("anydesk", RemoteSupport.Advance(session, l => { }));
                Assert.True(session.AnyDesk);
                Assert.StartsWith("התמיכה מרחוק של RustDesk חסומה", session.Note);
            }
            finally { RemoteSupport.Stop(); }
            // Stop runs in finally even when an assertion fails, so later tests do not inherit a
            // running session.
            Assert.False(RemoteSupport.Running());
        }

        [Fact]
        public void InstallStartsTheClientsOwnInstaller()
        {
            try
            {
                Assert.StartsWith("התקנת RustDesk הופעלה: ", MainForm.InstallClient());
                // ExtractForInstall must return the path of a file that exists on disk.
                Assert.True(File.Exists(RemoteSupport.ExtractForInstall()));
            }
            finally { RemoteSupport.Stop(); }
        }

        [Fact]
        public void DiagnosticsFileHoldsWhatThereIs()
        {
            // Even without a doctor result or a session, the file is written to the desktop with
            // the scan and a process section, but with no stage= line.
            string bare = MainForm.SaveDiagnostics(s, null, null, new List<string>()), bareText = File.ReadAllText(bare);
            File.Delete(bare);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetDirectoryName(bare));
            Assert.Contains("LENOVO ThinkPad T14 Gen 2i", bareText);
            Assert.Contains("RustDesk processes:", bareText);
            Assert.DoesNotContain("stage=", bareText);
            // A hand-made session that was never registered, used to check that the session line
            // reads active=True registered=False.
            var session = new RemoteSession { Stage = "public", Id = "123456789", Server = "public", Started = DateTime.Now, Active = true };
            string path = MainForm.SaveDiagnostics(s, ConnDoctor.Run("", null), session, new List<string> { "12:00:00 support stopped" }), text = File.ReadAllText(path);
            File.Delete(path);
            foreach (string part in new[] { "SPP: [", "לא הוגדר שרת", "stage=public id=123456789", "active=True registered=False", "12:00:00 support stopped", "=== RustDesk log" })
                Assert.Contains(part, text);
        }
    }
}
