/* Stand-in for Windows' kernel32.dll, used only off Windows: the memory and processor figures come from
   this machine's own /proc/meminfo and /proc/stat; a process "handle" is its pid. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static uint64_t meminfo(const char *text, const char *key)
{
    const char *p = strstr(text, key);
    unsigned long long kb = 0;
    if (p) sscanf(p + strlen(key), " %llu", &kb);
    return (uint64_t)kb * 1024;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char text[8192];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    size_t n = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[n] = 0;
    m->ullTotalPhys = meminfo(text, "MemTotal:");
    m->ullAvailPhys = meminfo(text, "MemAvailable:");
    m->ullTotalPageFile = m->ullTotalPhys + meminfo(text, "SwapTotal:");
    m->ullAvailPageFile = m->ullAvailPhys + meminfo(text, "SwapFree:");
    m->ullTotalVirtual = m->ullAvailVirtual = m->ullTotalPageFile;
    m->ullAvailExtendedVirtual = 0;
    if (m->ullTotalPhys == 0) return 0;
    m->dwMemoryLoad = (uint32_t)((m->ullTotalPhys - m->ullAvailPhys) * 100 / m->ullTotalPhys);
    return 1;
}

/* FILETIMEs in 100 ns units; as on Windows, kernel time includes idle time. */
int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long us, ni, sy, id, io = 0, irq = 0, sirq = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq);
    fclose(f);
    if (got < 4) return 0;
    int64_t unit = 10000000 / sysconf(_SC_CLK_TCK);
    if (idle) *idle = (int64_t)(id + io) * unit;
    if (kernel) *kernel = (int64_t)(sy + irq + sirq + id + io) * unit;
    if (user) *user = (int64_t)(us + ni) * unit;
    return 1;
}

void *OpenProcess(uint32_t rights, int inherit, uint32_t pid)
{
    char path[32];
    (void)rights; (void)inherit;
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid != 0 && access(path, F_OK) == 0 ? (void *)(uintptr_t)pid : NULL;
}

int CloseHandle(void *handle) { return handle != NULL; }
