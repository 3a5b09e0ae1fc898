/*
 * Builds one snapshot by running each reader in a fixed order, each in its own try block so a
 * failing part is skipped while the rest still run; only a disk failure records its message in
 * Error.
 */
using System;

namespace BraroTo
{
    static class Collector
    {
        public static Snapshot Collect()
        {
            var s = new Snapshot { Time = DateTime.Now };
            try { s.Sys = SystemReader.Read(); } catch { }
            try { s.Batteries = BatteryReader.ReadAll(); } catch { }
            try { s.Disks = DiskReader.ReadAll(); } catch (Exception e) { s.Error = e.Message; }
            try { s.Cpu = CpuReader.Read(); } catch { }
            try { s.Mem = MemReader.Read(); } catch { }
            try { s.Gpus = GpuReader.Read(); } catch { }
            try { s.Board = BoardReader.Read(); } catch { }
            try { LicenseReader.Read(s); } catch { }
            try { s.Devices = DeviceReader.Read(); } catch { }
            try { s.Filter = FilterReader.Read(); } catch { }
            try { s.Security = SecurityReader.Read(); } catch { }
            try { s.Events = EventReader.Read(); } catch { }
            // Runs after DeviceReader because it receives s.Devices; Warranty runs last because it
            // receives the whole snapshot.
            try { s.Nets = NetReader.Read(s.Devices); } catch { }
            try { s.Warranty = WarrantyReader.Read(s); } catch { }
            return s;
        }
    }
}
