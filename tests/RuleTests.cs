/*
 * Checks grading rules on hand-built data without a scan: each case sets a few fields, runs the
 * evaluator and reads the level, notes or verdict, so each expected value follows from the numbers
 * in the test. Only the last test reads the machine, through EventReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraroTo;
using Xunit;

namespace BraroTo.Tests
{
    public class RuleTests
    {
        [Fact]
        public void DiskGradingTakesTheWorstFinding()
        {
            var d = new DiskData { SmartOk = true };
            Evaluator.Disk(d);
            Assert.Equal(Level.Good, d.Level);
            // Evaluator.Disk runs again on the same object after each change, so it must rebuild
            // Level and Notes rather than add to them: 25 percent life left is Warn, and three
            // pending sectors on top raise it to Bad with two notes.
            d.LifeRemaining = 25; Evaluator.Disk(d);
            Assert.Equal(Level.Warn, d.Level);
            d.Pending = 3; Evaluator.Disk(d);
            Assert.Equal(Level.Bad, d.Level);
            Assert.Equal(2, d.Notes.Count);
            // A disk with neither SMART nor WMI health is Unknown; a WMI health of 2, or a spare
            // of 5 below its threshold of 10, gives Bad.
            Assert.Equal(Level.Unknown, Eval(new DiskData()).Level);
            Assert.Equal(Level.Bad, Eval(new DiskData { WmiHealth = 2 }).Level);
            Assert.Equal(Level.Bad, Eval(new DiskData { SmartOk = true, AvailableSpare = 5, SpareThreshold = 10 }).Level);
        }

        static DiskData Eval(DiskData d) { Evaluator.Disk(d); return d; }

        [Fact]
        public void BatteryAndMemoryGradesFollowTheirThresholds()
        {
            var b = new BatteryData { HealthPct = 45 };
            // 45 percent health is Bad; 90 percent with 1200 cycles is Warn, so the cycle count
            // raises the grade by itself.
            Evaluator.Battery(b);
            Assert.Equal(Level.Bad, b.Level);
            b = new BatteryData { HealthPct = 90, Cycles = 1200 };
            Evaluator.Battery(b);
            Assert.Equal(Level.Warn, b.Level);
            var m = new MemData { TotalMB = 4096 };
            // 4096 MB is graded Warn, and 2048 MB is graded Bad.
            Evaluator.Memory(m);
            Assert.Equal(Level.Warn, m.Level);
            m.TotalMB = 2048; Evaluator.Memory(m);
            Assert.Equal(Level.Bad, m.Level);
        }

        [Fact]
        public void SecurityPrefersAnActiveThirdPartyProduct()
        {
            var d = new SecurityData();
            d.Products.Add(new AvProduct { Name = "Windows Defender", IsDefender = true, State = 1, UpToDate = 1 });
            d.Products.Add(new AvProduct { Name = "Other AV", State = 3 });
            // Defender, at state 1 and up to date, is chosen as the main product, while the other
            // product at state 3 still gets a note that names it. Once Defender is at state 0,
            // there is no main product and the single note is Bad.
            SecurityReader.Evaluate(d, DateTime.Now);
            Assert.Equal("Windows Defender", SecurityReader.MainProduct(d).Name);
            Assert.Contains(d.Notes, n => n.Text.Contains("Other AV"));
            d.Products[0].State = 0;
            SecurityReader.Evaluate(d, DateTime.Now);
            Assert.Null(SecurityReader.MainProduct(d));
            Assert.Equal(Level.Bad, d.Notes.Single().Level);
        }

        [Fact]
        public void WarrantyUsesTheOldestDate()
        {
            var s = new Snapshot();
            s.Board.BiosDate = "01/06/2026";
            var now = new DateTime(2026, 12, 1);
            // The tone follows the oldest known date: the board date alone gives Good, an older
            // battery date turns it Off, and with no dates at all the value is a fixed text.
            Assert.Equal(Tone.Good, WarrantyReader.Estimate(s, now).Tone);
            s.Batteries.Add(new BatteryData { ManufactureDate = "01/01/2025" });
            Assert.Equal(Tone.Off, WarrantyReader.Estimate(s, now).Tone);
            Assert.Equal("לא ידוע", WarrantyReader.Estimate(new Snapshot(), now).Value);
        }

        [Fact]
        public void SpeedAndLoadResultsAreGradedByTheirRules()
        {
            var t = new SpeedTest { Error = "refused" };
            // A recorded error alone gives the failure verdict.
            SpeedTester.Evaluate(t);
            Assert.Equal("נכשל", SpeedTester.Verdict(t));
            // Weak results (12 Mbps down, 1 up, 150 ms ping) are expected to give Warn with three
            // notes.
            t = new SpeedTest { DownMbps = 12, UpMbps = 1, PingMs = 150, JitterMs = 5 };
            SpeedTester.Evaluate(t);
            Assert.Equal(Level.Warn, t.Level);
            Assert.Equal(3, t.Notes.Count);

            var l = new LoadTest();
            // Samples 0–2 are idle at 45 °C, 3–22 under load and 23–28 recovering, both at 90 °C.
            // The clock falls from 4000 to 2000 MHz at sample 15, a drop of 0.5, and every phase 2
            // sample is 90, so the load average is 90.
            for (int i = 0; i < 29; i++)
                l.Samples.Add(new LoadSample { T = i, Phase = i < 3 ? 1 : i < 23 ? 2 : 3, TempC = i < 3 ? 45 : 90, ClockMHz = i < 15 ? 4000 : 2000 });
            LoadTester.Evaluate(l);
            Assert.Equal(Level.Warn, l.Level);
            Assert.Equal(0.5, l.ClockDrop, 3);
            Assert.Equal(90, l.AvgLoadTemp);
        }

        [Fact]
        public void EventReaderDescribesEventsOnEveryScan()
        {
            // Two reads in a row must describe the same events identically and in the same order.
            var first = EventReader.Read();
            var second = EventReader.Read();
            Assert.Equal(first.Findings.Select(f => f.Detail), second.Findings.Select(f => f.Detail));
        }
    }
}
