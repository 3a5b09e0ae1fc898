/*
 * The data model of one health scan: grading levels, notes, status items and one data class per
 * section, gathered in a Snapshot. Numeric fields start at -1 or NaN, meaning "not reported".
 */
using System;
using System.Collections.Generic;

namespace BraroTo
{
    /// <summary>
    /// Grade of a section or of one note. Battery, disk, memory and board data start at Unknown
    /// until graded, while GpuData starts at Good.
    /// </summary>
    internal enum Level { Good, Warn, Bad, Unknown }

    /// <summary>
    /// Colour in which a StatusItem is drawn. Off is the starting tone of every StatusItem and is
    /// also what WarrantyReader uses for an unknown or ended warranty.
    /// </summary>
    internal enum Tone { Good, Warn, Bad, Off, Info }

    /// <summary>
    /// One graded message attached to a section. The section's Level and the Level of its notes are
    /// kept in separate fields.
    /// </summary>
    internal class Note
    {
        public Level Level;
        public string Text;
        public Note(Level level, string text) { Level = level; Text = text; }
    }

    /// <summary>One line of the status strip: a label, its value and the tone it is drawn in.</summary>
    internal class StatusItem
    {
        /// <summary>
        /// Value starts as a fixed placeholder text until a reader replaces it. Detail starts
        /// empty.
        /// </summary>
        public string Label, Value = "לא נבדק", Detail = "";
        public Tone Tone = Tone.Off;
        public StatusItem(string name) { Label = name; }
    }

    /// <summary>
    /// Holds the result of one scan. The lists and most section objects are created up front so
    /// readers can fill them in place. Filter, Security, Events, Speed, Load, CpuBench and
    /// DiskBench start null, so code reading them must check for null first.
    /// </summary>
    internal class Snapshot
    {
        public DateTime Time;
        public SystemData Sys = new SystemData();
        public List<BatteryData> Batteries = new List<BatteryData>();
        public List<DiskData> Disks = new List<DiskData>();
        public CpuData Cpu = new CpuData();
        public MemData Mem = new MemData();
        public List<GpuData> Gpus = new List<GpuData>();
        public BoardData Board = new BoardData();
        public StatusItem Windows = new StatusItem("Windows"), Office = new StatusItem("Office"),
            BitLocker = new StatusItem("BitLocker"), Warranty = new StatusItem("אחריות");
        public List<Note> StatusNotes = new List<Note>();
        public DeviceData Devices = new DeviceData();
        /// <summary>
        /// These section fields start null, unlike the ones above, and stay null until something
        /// assigns them.
        /// </summary>
        public FilterData Filter;
        public SecurityData Security;
        public EventData Events;
        public List<NetAdapterData> Nets = new List<NetAdapterData>();
        /// <summary>
        /// An empty string means no scan-wide error was recorded.
        /// </summary>
        public string Error = "";
        public SpeedTest Speed;
        public LoadTest Load;
        public CpuBench CpuBench;
        public DiskBench DiskBench;
    }

    internal class SystemData
    {
        /// <summary>
        /// Display is built by SystemReader.Read from Manufacturer and Model after both are
        /// cleaned.
        /// </summary>
        public string Manufacturer = "", Model = "", Display = "", Serial = "";
        /// <summary>Estimated battery time left in seconds, or -1.</summary>
        public int SecondsLeft = -1;
    }

    internal class BatteryData
    {
        /// <summary>
        /// These strings start empty, so a value that was never read shows as "" and not null.
        /// </summary>
        public string Name = "", Manufacturer = "", Serial = "", Chemistry = "", ManufactureDate = "";
        /// <summary>Capacities in relative units rather than mWh.</summary>
        public bool Relative;
        /// <summary>
        /// Capacities are in mWh unless Relative is set. Cycles stays -1 when the cycle count is 0
        /// or below.
        /// </summary>
        public long Design = -1, Full = -1, Remaining = -1, Cycles = -1;
        public bool Charging, Discharging, OnAC;
        /// <summary>
        /// RateMw uses int.MinValue as its "not reported" value because a negative rate is a real
        /// reading: it means the battery is discharging.
        /// </summary>
        public int RateMw = int.MinValue, VoltageMv = -1;
        /// <summary>
        /// HealthPct is Full/Design and ChargePct is Remaining/Full, both as percentages capped at
        /// 100. They stay -1 when their inputs are missing.
        /// </summary>
        public double TempC = double.NaN, HealthPct = -1, ChargePct = -1;
        public Level Level = Level.Unknown;
        public List<Note> Notes = new List<Note>();
    }

    internal class DiskData
    {
        /// <summary>
        /// BusType is compared with DiskReader.BusNvme in IsNvme.
        /// </summary>
        public int Index, BusType;
        public bool IsSystem, IsSsd, SmartOk, WrittenApprox;
        public string Model = "", Firmware = "", Serial = "", Source = "";
        public long SizeBytes;
        public double TempC = double.NaN, BytesRead = -1, BytesWritten = -1;
        /// <summary>
        /// Each SMART or NVMe counter stays -1 when the drive did not report it.
        /// </summary>
        public long PowerOnHours = -1, PowerCycles = -1, UnsafeShutdowns = -1, MediaErrors = -1, ErrorLogEntries = -1,
            Reallocated = -1, Pending = -1, Uncorrectable = -1;
        /// <summary>
        /// CriticalWarning and LifeAttr start at 0, unlike the other counters on this line, which
        /// start at -1.
        /// </summary>
        public int CriticalWarning, AvailableSpare = -1, SpareThreshold = -1, PercentUsed = -1, LifeRemaining = -1, LifeAttr;
        public List<int> FailingAttrs = new List<int>();
        /// <summary>MSFT_PhysicalDisk HealthStatus 0 healthy, 1 warning, 2 unhealthy; -1 unread.</summary>
        public int WmiHealth = -1, WmiMediaType = -1;
        /// <summary>
        /// True when either the bus type or the Source text says NVMe, so either source alone is
        /// enough.
        /// </summary>
        public bool IsNvme { get { return BusType == DiskReader.BusNvme || Source == "NVMe"; } }
        public Level Level = Level.Unknown;
        public List<Note> Notes = new List<Note>();
    }

    internal class DiskBench
    {
        /// <summary>
        /// Marked volatile so a thread polling the benchmark sees the latest flag and phase without
        /// locking. The double fields below are not volatile.
        /// </summary>
        public volatile bool Running, Done, Cancelled;
        public volatile int Phase;
        public double PhaseElapsed, CurrentMBps;
        public string Volume = "", Error = "";
        /// <summary>
        /// Each result stays NaN until it is measured.
        /// </summary>
        public double FreePct = double.NaN, WriteMBps = double.NaN, ReadMBps = double.NaN, Rand4kMBps = double.NaN, Iops = double.NaN;
        public long TestBytes;
        public bool Failed, IsSsd, IsNvme;
        public Level Level;
        /// <summary>
        /// The list is readonly, so its reference never changes; notes are only added to or removed
        /// from it.
        /// </summary>
        public readonly List<Note> Notes = new List<Note>();
    }

    internal class CpuData
    {
        public string Name = "", Gen = "", Vendor = "", Socket = "";
        /// <summary>
        /// Count starts at 1 and the other counts start at 0.
        /// </summary>
        public int BaseMHz, Cores, Threads, Count = 1, PCores, ECores;
        public bool PSmt, Hybrid;
        public long L2, L3;
    }

    internal class MemModule
    {
        /// <summary>
        /// Type holds an SMBIOS memory type code, which MemReader.TypeName turns into a name.
        /// </summary>
        public int Type, Speed, ConfSpeed;
        public long SizeMB;
        /// <summary>
        /// Empty marks a placeholder that MemReader adds for each free slot; such a module has no
        /// size or name.
        /// </summary>
        public bool Empty, Soldered;
        public string Locator = "", Manufacturer = "", Part = "";
    }

    internal class MemData
    {
        public List<MemModule> Modules = new List<MemModule>();
        /// <summary>
        /// TotalMB and SolderedMB are sums over the real modules. MaxBytes is summed over every
        /// memory array, and UsableBytes is what Windows reports as installed.
        /// </summary>
        public long TotalMB, SolderedMB, MaxBytes, UsableBytes;
        public int RemovableUsed, EmptySlots;
        public Level Level = Level.Unknown;
        public List<Note> Notes = new List<Note>();
    }

    internal class GpuData
    {
        public string Name = "", DriverVersion = "", DriverDate = "", Resolution = "";
        public bool Dedicated, NoDriver;
        public long VramBytes;
        public int ErrorCode;
        public Level Level = Level.Good;
        public List<Note> Notes = new List<Note>();
    }

    internal class BoardData
    {
        public string Manufacturer = "", Product = "", Version = "", BiosVersion = "", BiosDate = "", Firmware = "", Tpm = "", Serial = "", Display = "";
        /// <summary>1 on, 0 off, -1 unknown.</summary>
        public int SecureBoot = -1;
        public Level Level = Level.Unknown;
        public List<Note> Notes = new List<Note>();
    }

    internal class AvProduct
    {
        public string Name = "";
        /// <summary>
        /// Set when the product's display name contains "Defender".
        /// </summary>
        public bool IsDefender;
        /// <summary>Security Center state nibble: 1 on, 0 off, 2 snoozed, 3 expired.</summary>
        public int State = -1;
        /// <summary>1 up to date, 0 out of date, -1 unknown.</summary>
        public int UpToDate = -1;
    }

    internal class SecurityData
    {
        public List<AvProduct> Products = new List<AvProduct>();
        public bool DefenderKnown, DefenderEnabled, DefenderRealTime, DefenderPassive, DefenderTamper;
        /// <summary>
        /// DateTime.MinValue means the signature time was not read, and Evaluate then skips the
        /// signature-age check.
        /// </summary>
        public DateTime DefenderSignatures = DateTime.MinValue;
        public List<Note> Notes = new List<Note>();
    }

    internal class SpeedTest
    {
        public volatile bool Running, Done, Cancelled;
        public volatile int Phase;
        /// <summary>
        /// Each result stays NaN until measured, while CurrentMbps holds the live rate during a
        /// phase.
        /// </summary>
        public double DownMbps = double.NaN, UpMbps = double.NaN, PingMs = double.NaN, JitterMs = double.NaN, CurrentMbps;
        public string Server = "", Link = "", Error = "";
        public long BytesMoved;
        public Level Level = Level.Unknown;
        public readonly List<Note> Notes = new List<Note>();
    }
}
