/*
 * Stand-in for Windows' exact process start times, preloaded (LD_PRELOAD) into the update launcher
 * by its test. Windows reports a process's start time to the 100 ns tick in every process; on Linux
 * .NET adds the start time from /proc to a boot time it derives from CLOCK_REALTIME_COARSE and
 * CLOCK_BOOTTIME, which differs by a millisecond or two from one process to the next. Here the
 * coarse real-time clock answers the kernel's boot time (btime in /proc/stat) plus the last
 * CLOCK_BOOTTIME reading, so the boot time, and with it every start time, is the same in each
 * process that loads this file.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

static struct timespec last_boot;

static long long boot_time_seconds(void)
{
    char line[256];
    long long btime = 0;
    FILE *stat = fopen("/proc/stat", "r");
    if (stat == NULL) return 0;
    while (fgets(line, sizeof line, stat) != NULL)
        if (sscanf(line, "btime %lld", &btime) == 1) break;
    fclose(stat);
    return btime;
}

int clock_gettime(clockid_t clock, struct timespec *value)
{
    static int (*real)(clockid_t, struct timespec *);
    if (real == NULL) real = (int (*)(clockid_t, struct timespec *))dlsym(RTLD_NEXT, "clock_gettime");
    if (clock != CLOCK_REALTIME_COARSE) {
        int result = real(clock, value);
        if (clock == CLOCK_BOOTTIME && result == 0) last_boot = *value;
        return result;
    }
    *value = last_boot;
    value->tv_sec += boot_time_seconds();
    return 0;
}
