/*
 * Stand-in for Windows kernel32.dll's LocalFree, as the game imports it (SyraNoCredentials frees what
 * CryptProtectData/CryptUnprotectData returned). Built into the game's output folder as kernel32.dll.so,
 * the first name .NET probes on Linux for DllImport("kernel32.dll"). The crypt32 stand-in allocates with
 * malloc, so this frees with free. Returns NULL on success, as LocalFree does.
 */
#include <stdlib.h>

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}
