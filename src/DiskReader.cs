/*
 * Enumerates physical drives 0 to 31 and builds one DiskData for each fixed, non-virtual disk from
 * Windows storage IOCTLs. The device descriptor gives identity and bus type, further queries give
 * media kind and size, and a health read follows by bus: an NVMe health log page or the ATA SMART
 * tables. ReadAll first loads MSFT_PhysicalDisk objects keyed by disk number and finds the system
 * disk. For each disk it then merges WMI health, media type, size and name, and uses WMI
 * reliability counters only when no direct health data was read.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BraroTo
{
    /// <summary>
    /// Reads SMART / NVMe health directly from storage controllers via IOCTL.
    /// No third-party tools.
    /// </summary>
    internal static class DiskReader
    {
        /// <summary>
        /// Bus type codes as read from offset 28 of the storage device descriptor, following the
        /// Windows STORAGE_BUS_TYPE numbering; 0 is handled below as an unreported bus.
        /// </summary>
        internal const int BusScsi = 1, BusAta = 3, BusUsb = 7, BusRaid = 8, BusSas = 10, BusSata = 11,
                           BusSd = 12, BusMmc = 13, BusVirtual = 14, BusFileVirtual = 15, BusSpaces = 16,
                           BusNvme = 17, BusUfs = 19;

        /// <summary>
        /// Returns disks in drive-number order; a drive that is missing, unreadable, filtered out
        /// or throws gets no entry, so list positions need not match Index.
        /// </summary>
        public static List<DiskData> ReadAll()
        {
            // Resolved once before the loop; if WMI fails the map is simply empty and disks are
            // reported from IOCTL data alone.
            Dictionary<int, ManagementObject> wmi = LoadWmi();
            // -1 when the system volume can't be resolved, which matches no drive, so then no disk
            // is marked IsSystem.
            int sysDisk = SystemDiskNumber();
            var list = new List<DiskData>();
            for (int n = 0; n < 32; n++)
            {
                DiskData d = null;
                // An exception from one drive is swallowed so it cannot abort the scan of the
                // others.
                try { d = ReadDisk(n); } catch { }
                if (d == null) continue;

                d.IsSystem = (n == sysDisk);
                ManagementObject mo;
                if (wmi.TryGetValue(n, out mo))
                {
                    // ApplyWmi runs first; the reliability counters are only a fallback when
                    // neither the NVMe nor the ATA path set SmartOk.
                    ApplyWmi(d, mo);
                    if (!d.SmartOk) TryWmiReliability(d, mo);
                }
                // Placeholder name with the drive number, used when neither the descriptor nor WMI
                // supplied a model.
                if (d.Model.Length == 0) d.Model = "דיסק " + n;
                // Called only after every source has filled the record.
                Evaluator.Disk(d);
                list.Add(d);
            }
            return list;
        }

        static DiskData ReadDisk(int i)
        {
            string path = @"\\.\PhysicalDrive" + i;
            // Health queries need no elevation. Fall back to zero-access when the caller can't read.
            SafeFileHandle h = Native.Open(path, Native.GENERIC_READ | Native.GENERIC_WRITE);
            // A zero-access handle is still used for the descriptor, media and length queries, but
            // the NVMe and ATA health reads below are skipped for it.
            bool zeroMode = false;
            if (h.IsInvalid) {
                int err = Marshal.GetLastWin32Error();
                h.Dispose();
                if (err == 2 || err == 3) return null; // doesn't exist
                h = Native.Open(path, 0); zeroMode = true;
                // If even the zero-access open fails the drive is skipped.
                if (h.IsInvalid) { h.Dispose(); return null; }
            }
            using (h)
            {
            int outBytes;
            byte[] query = new byte[12];
            byte[] desc = new byte[1024];
            // A zeroed 12-byte query asks for the standard device descriptor; 1024 bytes leaves
            // room for its header plus the vendor, product, revision and serial strings.
            if (!Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, query, desc, out outBytes)) return null;
            // 32 bytes covers every header field read next: the removable flag at 10, the string
            // offsets at 12 to 24 and the bus type at 28.
            if (outBytes < 32) return null;

            // Each of these four header values is an offset into desc where the matching string
            // starts.
            string vendor = Native.Ansi(desc, (int)Native.U32(desc, 12));
            string product = Native.Ansi(desc, (int)Native.U32(desc, 16));
            string revision = Native.Ansi(desc, (int)Native.U32(desc, 20));
            string serial = Native.Ansi(desc, (int)Native.U32(desc, 24));
            int bus = (int)Native.U32(desc, 28);

            // Removable media, USB, SD and virtual or pooled disks are skipped.
            if (desc[10] != 0 || bus == BusUsb || bus == BusSd || bus == BusVirtual || bus == BusFileVirtual || bus == BusSpaces) return null;

            var d = new DiskData { Index = i, BusType = bus };
            d.Model = CleanModel(vendor, product);
            d.Firmware = revision;
            d.Serial = serial.Trim().TrimEnd('.');

            bool sawSeekPenalty = false;
            byte[] seekQuery = new byte[12];
            // Queries property 7, the seek-penalty descriptor; a reply of at least 9 bytes whose
            // byte 8 is zero marks the disk as an SSD, and this result takes precedence over the
            // guess below.
            Native.W32(seekQuery, 0, 7);
            byte[] seekReply = new byte[12];
            if (Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, seekQuery, seekReply, out outBytes) && outBytes >= 9)
            { sawSeekPenalty = true; d.IsSsd = seekReply[8] == 0; }
            // Used only when that query fails: NVMe, MMC and UFS buses count as solid state, as
            // does a model containing SSD or NVME in any case.
            if (!sawSeekPenalty)
                d.IsSsd = bus == BusNvme || bus == BusMmc || bus == BusUfs ||
                          d.Model.ToUpperInvariant().Contains("SSD") || d.Model.ToUpperInvariant().Contains("NVME");

            byte[] len = new byte[8];
            // On failure this is skipped, and ApplyWmi later takes the WMI Size if SizeBytes is
            // not positive.
            if (Native.Ioctl(h, Native.IOCTL_DISK_GET_LENGTH_INFO, null, len, out outBytes) && outBytes >= 8)
                d.SizeBytes = BitConverter.ToInt64(len, 0);

            if (!zeroMode)
            {
                // NVMe disks use only the health log, MMC and UFS get no health read at all, and
                // every other remaining bus tries ATA SMART first.
                if (bus == BusNvme) TryNvme(h, d);
                else if (bus != BusUsb && bus != BusSd && bus != BusMmc && bus != BusUfs)
                {
                    TryAta(h, d, i);
                    // Bus 0 is included so a disk with an unreported bus type still gets the NVMe
                    // attempt.
                    if (!d.SmartOk && (bus == BusRaid || bus == BusScsi || bus == 0))
                        TryNvme(h, d); // RAID volumes or NVMe bridges — try NVMe protocol too
                }
            }

            return d;
            }
        }

        /// <summary>
        /// The vendor is dropped when empty, one of the generic names ATA, NVME or SCSI, or already
        /// the start of the product, and runs of whitespace collapse to one space. Example: vendor
        /// "ATA" and product "  XYZ   100 " give "XYZ 100", while vendor "ABC" and product "M1"
        /// give "ABC M1".
        /// </summary>
        static string CleanModel(string vendor, string product)
        {
            string prod = product.Trim();
            string vend = vendor.Trim();
            string vendUpper = vend.ToUpperInvariant();
            string s;
            if (vend.Length == 0 || vendUpper == "ATA" || vendUpper == "NVME" || vendUpper == "SCSI" ||
                prod.StartsWith(vend, StringComparison.OrdinalIgnoreCase)) s = prod;
            else s = vend + " " + prod;
            return System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
        }

        // ---------------------------------------------------------------- NVMe
        static void TryNvme(SafeFileHandle h, DiskData d)
        {
            // The first reply that passes the checks below fills the disk and returns; if neither
            // purpose does, the disk is left untouched.
            foreach (int purpose in new[] { 50, 49 }) // ControllerProtocolSpecific, then DeviceProtocolSpecific
            {
                // 560 bytes is the 8-byte property header, the 40 bytes the data offset is
                // measured from, and the 512-byte log page.
                byte[] buf = new byte[560];
                Native.W32(buf, 0, purpose);
                Native.W32(buf, 4, 0);  // standard query
                Native.W32(buf, 8, 3);  // NVMe
                Native.W32(buf, 12, 2); // data type: log page
                Native.W32(buf, 16, 2); // log page: SMART / health
                Native.W32(buf, 20, 0);
                Native.W32(buf, 24, 40); // offset to data
                Native.W32(buf, 28, 512);
                byte[] outb = new byte[buf.Length];
                int n;
                if (!Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, buf, outb, out n)) continue;
                // The reply has the same layout, and its offset counts from the protocol block
                // that starts 8 bytes in, so p = 8 + dataOff, 48 for an offset of 40.
                int dataOff = (int)Native.U32(outb, 24), dataLen = (int)Native.U32(outb, 28);
                int p = 8 + dataOff;
                // 192 bytes covers every field read below, the last being the 8-byte counter at p
                // + 176.
                if (dataOff < 40 || dataLen < 192 || p + 192 > outb.Length) continue;
                // Temperature is a 16-bit Kelvin value: 310 becomes 37 °C, and anything outside
                // 274 to 402 leaves TempC unset.
                int temp = BitConverter.ToUInt16(outb, p + 1);
                ulong hours = Native.U64(outb, p + 128);
                ulong cycles = Native.U64(outb, p + 112);
                // All-zero temperature, hours and cycles is treated as an empty reply, so the next
                // purpose is tried.
                if (temp == 0 && hours == 0 && cycles == 0) continue;

                d.CriticalWarning = outb[p];
                if (temp > 273 && temp < 403) d.TempC = temp - 273;
                d.AvailableSpare = outb[p + 3];
                d.SpareThreshold = outb[p + 4];
                d.PercentUsed = outb[p + 5];
                // A PercentUsed above 100 clamps remaining life to 0; 7 gives 93.
                d.LifeRemaining = Math.Max(0, 100 - Math.Min(100, d.PercentUsed));
                // These counters are in units of 1000 sectors of 512 bytes, so a raw 2,000,000
                // means 1.024e12 bytes.
                d.BytesRead = Native.U64(outb, p + 32) * 512d * 1000;
                d.BytesWritten = Native.U64(outb, p + 48) * 512d * 1000;
                d.PowerCycles = (long)cycles;
                d.PowerOnHours = (long)hours;
                d.UnsafeShutdowns = (long)Native.U64(outb, p + 144);
                d.MediaErrors = (long)Native.U64(outb, p + 160);
                d.ErrorLogEntries = (long)Native.U64(outb, p + 176);
                d.SmartOk = true;
                d.Source = "NVMe";
                // A successful health read marks the disk as SSD whatever the earlier detection
                // said.
                d.IsSsd = true;
                return;
            }
        }

        // ------------------------------------------------------------------ ATA/SATA
        static void TryAta(SafeFileHandle h, DiskData d, int drive)
        {
            // Null when the request fails or the driver reports an error; SmartOk then stays false
            // and ReadDisk may try NVMe next.
            byte[] val = AtaSmart(h, drive, 208); // values
            if (val == null) return;

            var attrs = new Dictionary<int, Attr>();
            // The 512-byte block holds 30 slots of 12 bytes from offset 2: id at 0, current value
            // at 3, worst at 4 and a 6-byte raw value at 5 to 10.
            for (int i = 0; i < 30; i++)
            {
                int p = 2 + i * 12;
                int id = val[p];
                // Empty slots with id 0 are skipped, and only the first slot with a given id is
                // kept.
                if (id == 0 || attrs.ContainsKey(id)) continue;
                ulong raw = 0;
                // Builds the raw value little-endian from p+10 down to p+5; raw bytes 10 27 00 00
                // 00 00 give 10000.
                for (int k = 5; k >= 0; k--) raw = (raw << 8) | val[p + 5 + k];
                attrs[id] = new Attr { Id = id, Cur = val[p + 3], Worst = val[p + 4], Raw = raw };
            }
            // No attributes means no usable SMART data, so the disk is left unchanged.
            if (attrs.Count == 0) return;
            // Same 12-byte slots with the threshold at offset 1; ids missing from the value table
            // are ignored, and without this block every Thr stays 0.
            byte[] thr = AtaSmart(h, drive, 209); // thresholds
            if (thr != null)
                for (int i = 0; i < 30; i++)
                {
                    int p = 2 + i * 12;
                    Attr a;
                    if (thr[p] != 0 && attrs.TryGetValue(thr[p], out a)) a.Thr = thr[p + 1];
                }

            d.SmartOk = true;
            d.Source = "ATA";

            Attr t;
            // Counters keep only the low 32 bits of the 48-bit raw value.
            if (attrs.TryGetValue(9, out t)) d.PowerOnHours = (long)(t.Raw & 0xFFFFFFFF);
            if (attrs.TryGetValue(12, out t)) d.PowerCycles = (long)(t.Raw & 0xFFFFFFFF);

            // temperature: high byte often holds min/max — take low byte, fall back to 190
            int temp = -1;
            if (attrs.TryGetValue(194, out t)) temp = (int)(t.Raw & 0xFF);
            // A low byte of 0x25 gives 37; a reading of 0 or 100 and up rejects attribute 194 and
            // tries 190, and if neither lands in 1 to 99 TempC stays unset.
            if (temp <= 0 || temp >= 100) { if (attrs.TryGetValue(190, out t)) temp = (int)(t.Raw & 0xFF); }
            if (temp > 0 && temp < 100) d.TempC = temp;

            if (attrs.TryGetValue(5, out t)) d.Reallocated = (long)(t.Raw & 0xFFFFFFFF);
            if (attrs.TryGetValue(197, out t)) d.Pending = (long)(t.Raw & 0xFFFFFFFF);
            // Attribute 198 takes precedence over 187, as 174 does over 192 below; only one of
            // each pair is used.
            if (attrs.TryGetValue(198, out t)) d.Uncorrectable = (long)(t.Raw & 0xFFFFFFFF);
            else if (attrs.TryGetValue(187, out t)) d.Uncorrectable = (long)(t.Raw & 0xFFFFFFFF);

            if (attrs.TryGetValue(174, out t)) d.UnsafeShutdowns = (long)(t.Raw & 0xFFFFFFFF);
            else if (attrs.TryGetValue(192, out t)) d.UnsafeShutdowns = (long)(t.Raw & 0xFFFFFFFF);

            // On SSDs the first id in this order whose current value is 1 to 100 supplies
            // remaining life, used life is its complement, and LifeAttr records the id.
            if (d.IsSsd)
            {
                foreach (int id in new[] { 231, 177, 202, 233, 169, 173 })
                    if (attrs.TryGetValue(id, out t) && t.Cur >= 1 && t.Cur <= 100)
                    { d.LifeRemaining = t.Cur; d.PercentUsed = 100 - t.Cur; d.LifeAttr = id; break; }
            }

            // Host read/write counters: these vendors and all HDDs count 512-byte LBAs,
            // Intel counts 32 MiB units, other SSDs are guessed.
            string m = d.Model.ToUpperInvariant();
            // CT and ST match only as model prefixes, and every non-SSD counts as lbaVendor.
            bool lbaVendor = m.Contains("SAMSUNG") || m.StartsWith("CT") || m.Contains("CRUCIAL") ||
                             m.Contains("MICRON") || m.Contains("TOSHIBA") || m.Contains("KIOXIA") ||
                             m.StartsWith("ST") || !d.IsSsd;
            bool intel = m.Contains("INTEL");
            // Attribute 246 wins over 241 and is always read as 512-byte units regardless of
            // vendor; zero raw values are ignored.
            if (attrs.TryGetValue(246, out t) && t.Raw > 0) d.BytesWritten = t.Raw * 512d;
            else if (attrs.TryGetValue(241, out t) && t.Raw > 0)
                d.BytesWritten = HostBytes(t.Raw, lbaVendor, intel, d, true);
            if (attrs.TryGetValue(242, out t) && t.Raw > 0)
                d.BytesRead = HostBytes(t.Raw, lbaVendor, intel, d, false);

            // fold in near-failure report
            foreach (var a in attrs.Values)
                if (a.Thr > 0 && a.Thr < 254 && a.Cur > 0 && a.Cur <= a.Thr) d.FailingAttrs.Add(a.Id);
        }

        // Returns bytes moved by the host. Vendors that size in LBA are authoritative;
        // others are read as LBAs unless that implies implausibly little use, in which
        // case they are read as GiB units. Either way written totals are flagged as approximate.
        static double HostBytes(ulong raw, bool lbaVendor, bool intel, DiskData d, bool isWrite)
        {
            // Intel is checked first, so an Intel model uses 32 MiB units even when lbaVendor is
            // true; raw 100 gives 3,355,443,200 bytes.
            if (intel) return raw * 32768.0 * 1024.0;   // 32 MiB units
            if (lbaVendor) return raw * 512.0;
            double asLba = raw * 512.0;
            // Raw 1,000 read as sectors is only 512,000 bytes, under 50e9, so with 5,000 power-on
            // hours it is taken as 1,000 GiB, about 1.07e12 bytes; with 200 hours or fewer the
            // sector reading stands. PowerOnHours is already set by TryAta before this is called.
            if (asLba < 50e9 && d.PowerOnHours > 200) { if (isWrite) d.WrittenApprox = true; return raw * 1073741824.0; }
            // Only the written total sets WrittenApprox; reads are never flagged.
            if (isWrite) d.WrittenApprox = true;
            return asLba;
        }

        /// <summary>
        /// Sends an ATA SMART command and returns the 512-byte sector it reads, or null; TryAta
        /// passes 208 for attribute values and 209 for thresholds.
        /// </summary>
        static byte[] AtaSmart(SafeFileHandle h, int drive, byte feature)
        {
            var c = new byte[32];
            // The first four bytes give the expected data size of 512.
            Native.W32(c, 0, 512);
            c[4] = feature;              // bFeaturesReg
            c[5] = 1;                    // sector count
            c[6] = 1;                    // sector number
            // These two cylinder register values are the fixed signature the SMART command
            // requires.
            c[7] = 0x4F;                 // cylinder low
            c[8] = 0xC2;                 // cylinder high
            c[9] = 0xA0;                 // device/head: master
            c[10] = 0xB0;                // SMART command
            // The physical drive index is passed as the drive number.
            c[12] = (byte)drive;         // drive number
            // The reply is a 16-byte header carrying the driver status, then the 512 data bytes
            // copied out below.
            var outb = new byte[16 + 512];
            int n;
            if (!Native.Ioctl(h, 0x7C088, c, outb, out n)) return null; // SMART_RCV_DRIVE_DATA
            if (outb[4] != 0) return null; // driver-reported error status
            var data = new byte[512];
            Buffer.BlockCopy(outb, 16, data, 0, 512);
            return data;
        }

        // ---------------------------------------------------------------- WMI join
        static Dictionary<int, ManagementObject> LoadWmi()
        {
            // Keyed by DeviceId parsed as an integer, which ReadAll matches against the
            // PhysicalDrive number; ids that don't parse are skipped and the first object per id
            // is kept.
            var d = new Dictionary<int, ManagementObject>();
            try
            {
                using (var s = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\Microsoft\Windows\Storage"),
                    new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk")))
                using (ManagementObjectCollection c = s.Get())
                foreach (ManagementObject mo in c)
                {
                    int n;
                    if (int.TryParse(Convert.ToString(mo["DeviceId"]), out n) && !d.ContainsKey(n)) d[n] = mo;
                }
            }
            catch { }
            // Any WMI failure returns what was collected so far, possibly nothing.
            return d;
        }

        /// <summary>
        /// Fills gaps without overriding IOCTL results: size only when not positive, model only
        /// when empty; HealthStatus is kept only in 0 to 2, and an exception on any property skips
        /// the rest.
        /// </summary>
        static void ApplyWmi(DiskData d, ManagementObject mo)
        {
            try
            {
                object hs = mo["HealthStatus"];
                if (hs != null) { int v = Convert.ToInt32(hs); if (v >= 0 && v <= 2) d.WmiHealth = v; }
                object mt = mo["MediaType"];
                if (mt != null) d.WmiMediaType = Convert.ToInt32(mt);
                if (d.SizeBytes <= 0 && mo["Size"] != null) d.SizeBytes = Convert.ToInt64(mo["Size"]);
                if (d.Model.Length == 0) d.Model = (Convert.ToString(mo["FriendlyName"]) ?? "").Trim();
            }
            catch { }
        }

        /// <summary>
        /// Only the first related counter is examined. Wear, an in-range temperature or power-on
        /// hours count as data and mark the disk SmartOk with source WMI; cycles and uncorrected
        /// errors are copied even without them but do not set SmartOk.
        /// </summary>
        static void TryWmiReliability(DiskData d, ManagementObject pd)
        {
            try
            {
                foreach (ManagementObject r in pd.GetRelated("MSFT_StorageReliabilityCounter"))
                {
                    bool got = false;
                    object wear = r["Wear"], temp = r["Temperature"], hours = r["PowerOnHours"],
                           cycles = r["StartStopCycleCount"], ru = r["ReadErrorsUncorrected"], wu = r["WriteErrorsUncorrected"];
                    // Wear is applied only on SSDs; a wear of 30 gives PercentUsed 30 and
                    // LifeRemaining 70.
                    if (wear != null && d.IsSsd) { int w = Convert.ToInt32(wear); d.PercentUsed = w; d.LifeRemaining = Math.Max(0, 100 - Math.Min(100, w)); got = true; }
                    if (temp != null) { int t = Convert.ToInt32(temp); if (t > 0 && t < 120) { d.TempC = t; got = true; } }
                    if (hours != null) { d.PowerOnHours = Convert.ToInt64(hours); got = true; }
                    if (cycles != null) d.PowerCycles = Convert.ToInt64(cycles);
                    // Uncorrected read and write errors are summed, a missing one counting as 0; 2
                    // and 3 give 5.
                    if (ru != null || wu != null) d.Uncorrectable = (ru != null ? Convert.ToInt64(ru) : 0) + (wu != null ? Convert.ToInt64(wu) : 0);
                    if (!got) break;
                    d.SmartOk = true;
                    d.Source = "WMI";
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the disk number holding the system volume, or -1 on any failure.
        /// </summary>
        static int SystemDiskNumber()
        {
            try
            {
                string sys = Environment.GetEnvironmentVariable("SystemDrive");
                if (string.IsNullOrEmpty(sys)) sys = "C:";
                // TrimEnd turns "C:\" into "C:" so the path names the volume itself, opened with
                // no access rights.
                using (SafeFileHandle h = Native.Open(@"\\.\" + sys.TrimEnd('\\'), 0))
                {
                    if (h.IsInvalid) return -1;
                    byte[] buf = new byte[256];
                    int n;
                    // The reply starts with the extent count and the first extent's disk number
                    // sits at offset 8, so a volume spanning several disks reports only its first
                    // disk.
                    if (!Native.Ioctl(h, Native.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, buf, out n) || Native.U32(buf, 0) < 1) return -1;
                    return (int)Native.U32(buf, 8);
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Thr stays 0 when no threshold was read, which keeps the attribute out of the failing
        /// check.
        /// </summary>
        class Attr { public int Id, Cur, Worst, Thr; public ulong Raw; }
    }
}
