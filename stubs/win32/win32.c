/* Stand-in for the Windows system DLLs that IxriVex calls, for running it off Windows
   (under Mono). It is built as libshell32.so and placed beside IxriVex.exe. */
#include <unistd.h>

/* Answers the current working directory as the requested special folder. */
int SHGetSpecialFolderPath(void *hwndOwner, char *path, int folder, int create)
{
    return getcwd(path, 260) != NULL;
}
