/*
 * Collects processor model, generation, vendor, socket, core and thread counts and cache sizes
 * into a CpuData. CpuReader.Read first lets Topology fill the core layout from the Windows
 * logical-processor records, then queries WMI Win32_Processor, falls back to the registry for name
 * and clock when WMI gives none, and finally cleans the name and derives the generation. Hw holds
 * tolerant conversion and WMI helpers, also used by FilterReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BraroTo
{
    internal static class Hw
    {
        /// <summary>
        /// Null becomes an empty string and surrounding whitespace is trimmed.
        /// </summary>
        public static string Str(object o) { return (Convert.ToString(o) ?? "").Trim(); }
        /// <summary>
        /// Returns -1 for null or unconvertible values, so callers test for positive results
        /// instead of catching.
        /// </summary>
        public static long Long(object o) { try { return o == null ? -1 : Convert.ToInt64(o); } catch { return -1; } }

        /// <summary>
        /// Without a scope the searcher uses the default WMI namespace.
        /// </summary>
        public static ManagementObjectCollection Wmi(string query, string scope = null)
        {
            return (scope == null ? new ManagementObjectSearcher(query) : new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query))).Get();
        }

        /// <summary>
        /// Reads only the first eight characters of a CIM datetime as year, month and day and
        /// returns them as day/month/year; shorter or unparsable input gives an empty string.
        /// </summary>
        public static string CimDate(object o)
        {
            string s = Str(o);
            if (s.Length < 8) { return ""; }
            DateTime d;
            return DateTime.TryParseExact(s.Substring(0, 8), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// Removes (R), (TM) and their symbol forms, then collapses whitespace, so "Core(TM)  i5"
        /// becomes "Core i5".
        /// </summary>
        public static string StripMarks(string s)
        {
            s = Regex.Replace(s ?? "", @"\((R|TM|tm|r)\)|®|™", "");
            return Regex.Replace(s, "\\s+", " ").Trim();
        }
    }

    internal static class CpuReader
    {
        public static CpuData Read()
        {
            CpuData c = new CpuData();
            // Topology runs first and its core counts take precedence; if it throws, WMI supplies
            // the counts instead.
            try { Topology(c); } catch { }
            string raw = "";
            int processors = 0, cores = 0, threads = 0;
            try
            {
                foreach (ManagementObject o in Hw.Wmi("SELECT Name, MaxClockSpeed, SocketDesignation, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
                {
                    // Counts Win32_Processor instances; cores and threads are summed across them
                    // while name, clock and socket come from the first instance that has them.
                    processors++;
                    if (raw.Length == 0) { raw = Hw.Str(o["Name"]); }
                    // A missing clock gives -1, failing the positive test and triggering the
                    // registry fallback below.
                    if (c.BaseMHz <= 0) { c.BaseMHz = (int)Hw.Long(o["MaxClockSpeed"]); }
                    if (c.Socket.Length == 0) { c.Socket = Hw.Str(o["SocketDesignation"]); }
                    cores += (int)Math.Max(0, Hw.Long(o["NumberOfCores"]));
                    threads += (int)Math.Max(0, Hw.Long(o["NumberOfLogicalProcessors"]));
                }
            }
            catch { }
            if (raw.Length == 0 || c.BaseMHz <= 0)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                    {
                        if (k != null)
                        {
                            if (raw.Length == 0) { raw = Hw.Str(k.GetValue("ProcessorNameString")); }
                            // The ~MHz value is used only when stored as a 32-bit integer.
                            if (c.BaseMHz <= 0 && k.GetValue("~MHz") is int) { c.BaseMHz = (int)k.GetValue("~MHz"); }
                        }
                    }
                }
                catch { }
            }
            // WMI counts apply only when Topology set no cores; SMT is inferred from more threads
            // than cores.
            if (c.Cores <= 0 && cores > 0) { c.Cores = cores; c.Threads = threads; c.PSmt = threads > cores; }
            // More than one WMI processor instance overrides any package count Topology set.
            if (processors > 1) { c.Count = processors; }

            string gen;
            c.Name = CleanName(raw, out gen);
            c.Gen = gen;

            string up = c.Name.ToUpperInvariant();
            // Vendor comes from keywords in the cleaned name; an unrecognised name leaves it
            // empty.
            c.Vendor = up.Contains("INTEL") ? "Intel" : up.Contains("AMD") ? "AMD" : (up.Contains("SNAPDRAGON") || up.Contains("QUALCOMM")) ? "Qualcomm" : "";
            // The socket designation is kept only when it looks like a socket name.
            if (!Regex.IsMatch(c.Socket, "LGA|AM\\d|BGA|FP\\d|SP\\d|sTR|TR\\d|Socket", RegexOptions.IgnoreCase)) { c.Socket = ""; }
            return c;
        }

        private static void Topology(CpuData c)
        {
            int len = 0;
            // 0xFFFF requests every relationship type; the first call only learns the buffer size.
            Native.GetLogicalProcessorInformationEx(0xFFFF, null, ref len);
            if (len <= 0) { return; }
            byte[] buf = new byte[len];
            if (!Native.GetLogicalProcessorInformationEx(0xFFFF, buf, ref len)) { return; }

            List<int> effClass = new List<int>();
            List<int> effThreads = new List<int>();
            long l2 = 0, l3 = 0;
            int packages = 0;

            int pos = 0;
            // Records vary in length; each starts with a 32-bit type and size, and the walk
            // advances by size, stopping on a non-positive size that would loop forever.
            while (pos + 8 <= len)
            {
                int type = (int)Native.U32(buf, pos);
                int size = (int)Native.U32(buf, pos + 4);
                if (size <= 0) { break; }
                // Type 0 is one core: byte 9 is its efficiency class and offset 32 its
                // pointer-sized affinity mask, hence the 8- or 4-byte read.
                if (type == 0)
                {
                    effClass.Add(buf[pos + 9]);
                    ulong mask = IntPtr.Size == 8 ? Native.U64(buf, pos + 32) : Native.U32(buf, pos + 32);
                    int bits = 0;
                    // Counts set bits to get the core's logical processors; mask 0b11 gives 2.
                    for (ulong m = mask; m != 0; m >>= 1) { bits += (int)(m & 1); }
                    effThreads.Add(Math.Max(1, bits));
                }
                else if (type == 2)
                {
                    // In cache records byte 8 is the level and offset 12 the size in bytes; all
                    // records of a level are summed, so eight 1 MB L2 caches give 8 MB.
                    int level = buf[pos + 8];
                    long cacheSize = Native.U32(buf, pos + 12);
                    if (level == 2) { l2 += cacheSize; }
                    else if (level == 3) { l3 += cacheSize; }
                }
                else if (type == 3)
                {
                    // Type 3 records are processor packages.
                    packages++;
                }
                pos += size;
            }

            if (effClass.Count == 0) { return; }
            c.Cores = effClass.Count;
            c.Threads = effThreads.Sum();
            int max = effClass.Max();
            // Mixed efficiency classes mark a hybrid layout, with the highest class as performance
            // cores: six class-1 cores of two threads plus eight class-0 cores of one give 14
            // cores, 20 threads, 6 P, 8 E and PSmt true.
            c.Hybrid = effClass.Distinct().Count() > 1;
            if (c.Hybrid)
            {
                c.PCores = effClass.Count(e => e == max);
                c.ECores = c.Cores - c.PCores;
                for (int i = 0; i < effClass.Count; i++) { if (effClass[i] == max && effThreads[i] > 1) { c.PSmt = true; } }
            }
            else
            {
                c.PSmt = effThreads.Any(t => t > 1);
            }
            if (l2 > 0) { c.L2 = l2; }
            if (l3 > 0) { c.L3 = l3; }
            if (packages > 1) { c.Count = packages; }
        }

        /// <summary>
        /// For "i7-8700 CPU @ 3.20GHz" the clock suffix goes, then the trailing CPU, leaving
        /// "i7-8700", and the generation is then taken from the model number.
        /// </summary>
        private static string CleanName(string raw, out string gen)
        {
            gen = "";
            string n = Hw.StripMarks(raw);
            Match g = Regex.Match(n, @"(\d+)(st|nd|rd|th)\s+Gen\s+", RegexOptions.IgnoreCase);
            // "12th Gen " is removed from the name and gen becomes 12.
            if (g.Success) { gen = g.Groups[1].Value; n = n.Remove(g.Index, g.Length); }
            n = Regex.Replace(n, @"\s*@\s*[\d.]+\s*GHz", "", RegexOptions.IgnoreCase);
            n = Regex.Replace(n, @"\s+with\s+Radeon.*$", "", RegexOptions.IgnoreCase);
            n = Regex.Replace(n, @"\s+\d+-Core Processor$", "", RegexOptions.IgnoreCase);
            n = Regex.Replace(n, @"\s+(CPU|Processor)$", "", RegexOptions.IgnoreCase);
            // Also removes CPU inside the name, after the trailing forms are handled.
            n = Regex.Replace(n, @"\s+CPU\b", "", RegexOptions.IgnoreCase);
            n = Regex.Replace(n, @"\s+", " ").Trim();
            if (gen.Length == 0)
            {
                // Five-digit model numbers give a two-digit generation and four-digit ones a
                // single digit: i7-12700 gives 12, i5-8400 gives 8.
                Match m = Regex.Match(n, @"\bi[3579]-(\d{4,5})");
                if (m.Success) { string num = m.Groups[1].Value; gen = num.Length == 5 ? num.Substring(0, 2) : num.Substring(0, 1); }
            }
            return n;
        }
    }
}
