/* Stand-in for the two kernel32.dll calls of SystemInfo (GetVersionEx and GetSystemInfo) on a
   machine without Windows: it fills the structures, laid out as SystemInfo declares them (8-bit
   text, as Mono marshals CharSet.Auto here), from this machine's own figures. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef struct {
    int size, major, minor, build, platform;
    char csdVersion[128];
    short servicePackMajor, servicePackMinor;
    unsigned short suiteMask;
    unsigned char productType, reserved;
} OsVersionInfoEx;

typedef struct {
    unsigned short processorArchitecture, reserved;
    unsigned int pageSize;
    void *minimumApplicationAddress, *maximumApplicationAddress;
    uintptr_t activeProcessorMask;
    unsigned int numberOfProcessors, processorType, allocationGranularity;
    unsigned short processorLevel, processorRevision;
} SystemInfo;

/* The kernel release gives major.minor.build; the platform is PlatformID.Unix (4). The service
   pack fields keep what the caller passed in. */
int GetVersionEx(OsVersionInfoEx *info)
{
    struct utsname name;
    if (uname(&name) != 0)
        return 0;
    info->major = info->minor = info->build = 0;
    sscanf(name.release, "%d.%d.%d", &info->major, &info->minor, &info->build);
    info->platform = 4;
    return 1;
}

/* Architecture codes as Windows numbers them: 9 x64, 12 ARM64, 5 ARM, 0 x86, 0xFFFF unknown. */
void GetSystemInfo(SystemInfo *info)
{
    struct utsname name;
    memset(info, 0, sizeof *info);
    info->processorArchitecture = 0xFFFF;
    if (uname(&name) == 0) {
        if (strcmp(name.machine, "x86_64") == 0)
            info->processorArchitecture = 9;
        else if (strcmp(name.machine, "aarch64") == 0)
            info->processorArchitecture = 12;
        else if (strncmp(name.machine, "arm", 3) == 0)
            info->processorArchitecture = 5;
        else if (name.machine[0] == 'i' && strcmp(name.machine + 2, "86") == 0)
            info->processorArchitecture = 0;
    }
    info->pageSize = info->allocationGranularity = (unsigned int)sysconf(_SC_PAGESIZE);
    info->numberOfProcessors = (unsigned int)sysconf(_SC_NPROCESSORS_ONLN);
}
