/* Stand-in for Windows' psapi.dll, used only off Windows: EmptyWorkingSet. There is nothing to trim
   here, so it succeeds for a live process (a kernel32 stand-in handle is its pid) and fails for a gone one. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

int EmptyWorkingSet(void *process)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", (unsigned)(uintptr_t)process);
    return process != NULL && access(path, F_OK) == 0;
}
