/*
 * kernel32 calls used by the disk and CPU readers, plus little-endian helpers that read and write
 * the binary structures those calls exchange.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BraroTo
{
    internal static class Native
    {
        public const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
        public const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400, IOCTL_DISK_GET_LENGTH_INFO = 0x7405C,
                          IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x560000;
        const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuf, int inLen, byte[] outBuf, int outLen, out int returned, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetLogicalProcessorInformationEx(int relation, byte[] buffer, ref int length);

        /// <summary>Opens a device or volume for queries; the handle is invalid on failure.</summary>
        public static SafeFileHandle Open(string path, uint access)
        {
            return CreateFile(path, access, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        }

        public static bool Ioctl(SafeFileHandle h, uint code, byte[] inBuf, byte[] outBuf, out int returned)
        {
            return DeviceIoControl(h, code, inBuf, inBuf == null ? 0 : inBuf.Length, outBuf, outBuf == null ? 0 : outBuf.Length, out returned, IntPtr.Zero);
        }

        public static uint U32(byte[] b, int off) { return BitConverter.ToUInt32(b, off); }
        public static ulong U64(byte[] b, int off) { return BitConverter.ToUInt64(b, off); }
        public static void W32(byte[] b, int off, int v) { Array.Copy(BitConverter.GetBytes(v), 0, b, off, 4); }

        /// <summary>Zero-terminated ANSI string at off; an offset of 0 or past the end gives "".</summary>
        public static string Ansi(byte[] b, int off)
        {
            if (off <= 0 || off >= b.Length) return "";
            int end = off;
            while (end < b.Length && b[end] != 0) end++;
            return Encoding.ASCII.GetString(b, off, end - off).Trim();
        }
    }
}
