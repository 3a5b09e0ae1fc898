/*
 * Stand-in for the kernel32.dll calls the program makes (Windows only), loaded by Mono through a
 * dllmap. Files map to POSIX calls; \\.\PhysicalDriveN and \\.\C: map to the sample machine's
 * disks described in machine/disks.txt (one line per drive, key=value pairs); the storage
 * DeviceIoControl queries are answered from that description; GetLogicalProcessorInformationEx
 * describes this machine's own CPUs from /sys.
 * Build: gcc -shared -fPIC -O2 -o libkernel32.so kernel32.c
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>
#include <errno.h>

#define DRIVE_BASE 0x7000000
#define VOLUME_HANDLE 0x7000100
static __thread uint32_t last_error;
uint32_t GetLastError(void) { return last_error; }

/* UTF-16 path from Mono to a UTF-8 string (ASCII paths are enough here). */
static void narrow(const uint16_t *w, char *out, size_t n)
{
    size_t i = 0;
    for (; w[i] && i < n - 1; i++) out[i] = w[i] < 128 ? (char)w[i] : '?';
    out[i] = 0;
}

/* Finds drive n's line in disks.txt and copies it to line; returns 0 when absent. */
static int drive_line(int n, char *line, size_t size)
{
    char path[1024];
    const char *dir = getenv("BRAROTO_MACHINE");
    snprintf(path, sizeof path, "%s/disks.txt", dir ? dir : "machine");
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int found = 0;
    while (fgets(line, (int)size, f))
        if (line[0] != '#' && atoi(line) == n && line[0] >= '0' && line[0] <= '9') { found = 1; break; }
    fclose(f);
    return found;
}

/* Value of key in a drive line ("key=value", values end at ';' or newline). */
static int field(const char *line, const char *key, char *out, size_t n)
{
    char pat[64];
    snprintf(pat, sizeof pat, ";%s=", key);
    const char *p = strstr(line, pat);
    if (!p) return 0;
    p += strlen(pat);
    size_t i = 0;
    while (p[i] && p[i] != ';' && p[i] != '\n' && i < n - 1) { out[i] = p[i]; i++; }
    out[i] = 0;
    return 1;
}

static unsigned long long num(const char *line, const char *key, unsigned long long dflt)
{
    char v[64];
    return field(line, key, v, sizeof v) ? strtoull(v, NULL, 0) : dflt;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sec, uint32_t disp, uint32_t flags, void *tmpl)
{
    char path[4096], line[4096];
    narrow(name, path, sizeof path);
    if (strncmp(path, "\\\\.\\PhysicalDrive", 17) == 0)
    {
        int n = atoi(path + 17);
        if (!drive_line(n, line, sizeof line)) { errno = ENOENT; return (void *)(intptr_t)-1; }
        return (void *)(intptr_t)(DRIVE_BASE + n);
    }
    if (strncmp(path, "\\\\.\\", 4) == 0) return (void *)(intptr_t)VOLUME_HANDLE;
    int of = O_RDWR;
    if ((access & 0xC0000000u) == 0x80000000u) of = O_RDONLY;
    if ((access & 0xC0000000u) == 0x40000000u) of = O_WRONLY;
    if (disp == 2) of |= O_CREAT | O_TRUNC;          /* CREATE_ALWAYS */
    else if (disp == 1) of |= O_CREAT | O_EXCL;      /* CREATE_NEW */
    else if (disp == 4) of |= O_CREAT;               /* OPEN_ALWAYS */
    int fd = open(path, of | ((flags & 0x20000000u) ? O_DIRECT : 0), 0644);
    if (fd < 0 && errno == EINVAL) fd = open(path, of, 0644); /* file systems without O_DIRECT */
    if (fd < 0) { last_error = errno == ENOENT ? 2 : 5; return (void *)(intptr_t)-1; }
    if (flags & 0x04000000u) unlink(path);           /* FILE_FLAG_DELETE_ON_CLOSE */
    return (void *)(intptr_t)fd;
}

int CloseHandle(void *h) { intptr_t v = (intptr_t)h; if (v < DRIVE_BASE) close((int)v); return 1; }

int WriteFile(void *h, const void *buf, int len, int *done, void *ov)
{
    ssize_t r = write((int)(intptr_t)h, buf, (size_t)len);
    if (r < 0) { last_error = 29; *done = 0; return 0; }
    *done = (int)r; return 1;
}

int ReadFile(void *h, void *buf, int len, int *done, void *ov)
{
    ssize_t r = read((int)(intptr_t)h, buf, (size_t)len);
    if (r < 0) { last_error = 30; *done = 0; return 0; }
    *done = (int)r; return 1;
}

int SetFilePointerEx(void *h, long long dist, long long *pos, uint32_t method)
{
    off_t r = lseek((int)(intptr_t)h, (off_t)dist, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
    if (r < 0) { last_error = 131; return 0; }
    if (pos) *pos = r;
    return 1;
}

void *VirtualAlloc(void *addr, size_t size, uint32_t type, uint32_t protect)
{
    void *p = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    return p == MAP_FAILED ? NULL : p;
}

/* MEM_RELEASE passes size 0; the mapping size is what VirtualAlloc was asked for (one block). */
int VirtualFree(void *addr, size_t size, uint32_t type) { return munmap(addr, size ? size : 4 * 1024 * 1024) == 0; }

static void put32(uint8_t *b, int off, uint32_t v) { memcpy(b + off, &v, 4); }
static void put64(uint8_t *b, int off, uint64_t v) { memcpy(b + off, &v, 8); }

/* Storage queries against drive n: descriptor, seek penalty, NVMe health page, length, ATA SMART. */
static int drive_ioctl(int n, uint32_t code, const uint8_t *in, int inLen, uint8_t *out, int outLen, int *ret)
{
    char line[4096], v[256];
    if (!drive_line(n, line, sizeof line)) { last_error = 2; return 0; }
    memset(out, 0, (size_t)outLen);
    int bus = (int)num(line, "bus", 0);
    if (code == 0x2D1400 && inLen >= 4)
    {
        uint32_t prop = in[0] | in[1] << 8;
        if (prop == 0 && outLen >= 64)
        {
            const char *keys[] = { "vendor", "product", "revision", "serial" };
            int off = 40;
            for (int k = 0; k < 4; k++)
            {
                if (!field(line, keys[k], v, sizeof v)) continue;
                size_t l = strlen(v);
                if (off + (int)l + 1 > outLen) break;
                put32(out, 12 + 4 * k, (uint32_t)off);
                memcpy(out + off, v, l);
                off += (int)l + 1;
            }
            put32(out, 0, 1); put32(out, 4, (uint32_t)off);
            out[10] = (uint8_t)num(line, "removable", 0);
            put32(out, 28, (uint32_t)bus);
            *ret = off; return 1;
        }
        if (prop == 7 && outLen >= 9) { put32(out, 0, 12); put32(out, 4, 12); out[8] = num(line, "ssd", 0) ? 0 : 1; *ret = 12; return 1; }
        if ((prop == 49 || prop == 50) && outLen >= 48 + 512 && bus == 17 && field(line, "used", v, sizeof v))
        {
            memcpy(out, in, 32);
            put32(out, 24, 40); put32(out, 28, 512);
            uint8_t *p = out + 48;
            p[0] = (uint8_t)num(line, "critical", 0);
            uint16_t t = (uint16_t)num(line, "tempk", 0); memcpy(p + 1, &t, 2);
            p[3] = (uint8_t)num(line, "spare", 100); p[4] = (uint8_t)num(line, "sparethr", 10); p[5] = (uint8_t)num(line, "used", 0);
            put64(p, 32, num(line, "unitsread", 0)); put64(p, 48, num(line, "unitswritten", 0));
            put64(p, 112, num(line, "cycles", 0)); put64(p, 128, num(line, "hours", 0)); put64(p, 144, num(line, "unsafe", 0));
            put64(p, 160, num(line, "media", 0)); put64(p, 176, num(line, "errlog", 0));
            *ret = 48 + 512; return 1;
        }
        last_error = 50; return 0;
    }
    if (code == 0x7405C && outLen >= 8) { put64(out, 0, num(line, "size", 0)); *ret = 8; return 1; }
    if (code == 0x7C088 && inLen >= 13 && outLen >= 16 + 512 && field(line, "smart", v, sizeof v))
    {
        /* smart=id:cur:worst:thr:raw,... ; feature 208 gives values, 209 thresholds */
        int thr = in[4] == 209, slot = 0;
        uint8_t *d = out + 16;
        for (char *tok = strtok(v, ","); tok && slot < 30; tok = strtok(NULL, ","), slot++)
        {
            unsigned id, cur, worst, th; unsigned long long raw;
            if (sscanf(tok, "%u:%u:%u:%u:%llu", &id, &cur, &worst, &th, &raw) != 5) continue;
            uint8_t *s = d + 2 + slot * 12;
            s[0] = (uint8_t)id;
            if (thr) s[1] = (uint8_t)th;
            else { s[3] = (uint8_t)cur; s[4] = (uint8_t)worst; for (int k = 0; k < 6; k++) s[5 + k] = (uint8_t)(raw >> (8 * k)); }
        }
        *ret = 16 + 512; return 1;
    }
    last_error = 1; return 0;
}

int DeviceIoControl(void *h, uint32_t code, const uint8_t *in, int inLen, uint8_t *out, int outLen, int *ret, void *ov)
{
    intptr_t v = (intptr_t)h;
    *ret = 0;
    if (v == VOLUME_HANDLE && code == 0x560000 && outLen >= 24)
    {
        char line[4096];
        memset(out, 0, (size_t)outLen);
        for (int n = 0; n < 32; n++)
            if (drive_line(n, line, sizeof line) && num(line, "system", 0)) { put32(out, 0, 1); put32(out, 8, (uint32_t)n); *ret = 24; return 1; }
        last_error = 1; return 0;
    }
    if (v >= DRIVE_BASE && v < DRIVE_BASE + 32) return drive_ioctl((int)(v - DRIVE_BASE), code, in, inLen, out, outLen, ret);
    last_error = 1; return 0;
}

static long read_long(const char *path)
{
    FILE *f = fopen(path, "r"); long v = -1;
    if (f) { char b[64]; if (fgets(b, sizeof b, f)) { v = strtol(b, NULL, 10); if (strchr(b, 'K')) v *= 1024; else if (strchr(b, 'M')) v *= 1024 * 1024; } fclose(f); }
    return v;
}

/* Cores (type 0), caches (type 2) and packages (type 3) of this machine, as Windows lays them out. */
int GetLogicalProcessorInformationEx(int relation, uint8_t *buf, int *len)
{
    uint8_t tmp[65536]; int pos = 0;
    int ncpu = (int)sysconf(_SC_NPROCESSORS_ONLN);
    if (ncpu > 64) ncpu = 64;
    char path[256];
    uint64_t seen = 0, pkgs = 0;
    for (int c = 0; c < ncpu; c++)
    {
        if (seen & (1ull << c)) continue;
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/topology/core_id", c);
        long core = read_long(path);
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/topology/physical_package_id", c);
        long pkg = read_long(path);
        uint64_t mask = 0;
        for (int o = c; o < ncpu; o++)
        {
            char p2[256];
            snprintf(p2, sizeof p2, "/sys/devices/system/cpu/cpu%d/topology/core_id", o);
            long oc = read_long(p2);
            snprintf(p2, sizeof p2, "/sys/devices/system/cpu/cpu%d/topology/physical_package_id", o);
            if (oc == core && read_long(p2) == pkg) mask |= 1ull << o;
        }
        seen |= mask;
        memset(tmp + pos, 0, 48); put32(tmp, pos, 0); put32(tmp, pos + 4, 48);
        tmp[pos + 8] = __builtin_popcountll(mask) > 1; tmp[pos + 30] = 1; put64(tmp, pos + 32, mask);
        pos += 48;
        if (pkg >= 0 && pkg < 64) pkgs |= 1ull << pkg;
        for (int i = 0; i < 8; i++)
        {
            snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/cache/index%d/level", c, i);
            long level = read_long(path);
            if (level < 0) break;
            snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/cache/index%d/shared_cpu_list", c, i);
            long first = read_long(path);
            if (first != c) continue; /* each shared cache once, from its first CPU */
            snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/cache/index%d/size", c, i);
            long size = read_long(path);
            memset(tmp + pos, 0, 56); put32(tmp, pos, 2); put32(tmp, pos + 4, 56);
            tmp[pos + 8] = (uint8_t)level; put32(tmp, pos + 12, (uint32_t)(size > 0 ? size : 0));
            pos += 56;
        }
    }
    for (int p = 0; p < 64; p++)
        if (pkgs & (1ull << p)) { memset(tmp + pos, 0, 48); put32(tmp, pos, 3); put32(tmp, pos + 4, 48); pos += 48; }
    if (!buf || *len < pos) { *len = pos; last_error = 122; return 0; }
    memcpy(buf, tmp, (size_t)pos);
    *len = pos;
    return 1;
}
