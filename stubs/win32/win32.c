/* Stand-in for the Windows system DLLs that IxriVex calls, for running it off Windows
   (under Mono). It is built as libshell32.so, libkernel32.so, libadvapi32.so and libuser32.so,
   placed beside IxriVex.exe. Nothing here touches the machine: it lets the program's calls run. */
#include <stdio.h>
#include <unistd.h>

/* Answers the current working directory as the requested special folder. */
int SHGetSpecialFolderPath(void *hwndOwner, char *path, int folder, int create)
{
    return getcwd(path, 260) != NULL;
}

/* The pseudo-handle that stands for the calling process, as on Windows. */
void *GetCurrentProcess(void)
{
    return (void *)-1;
}

/* The token and privilege calls answer success. */
int OpenProcessToken(void *process, int access, void **token)
{
    *token = process;
    return 1;
}

int LookupPrivilegeValue(const char *system, const char *name, long long *luid)
{
    return 1;
}

int AdjustTokenPrivileges(void *token, int disableAll, void *newState, int length, void *previous, void *returnLength)
{
    return 1;
}

/* Powers nothing off: says that Windows was asked to end the session, with the flags given. */
int ExitWindowsEx(int flags, int reason)
{
    printf("ExitWindowsEx: Windows was asked to end the session with flags 0x%08X\n", flags);
    fflush(stdout);
    return 1;
}
