/*
 * Stand-in for Windows kernel32.dll, as the game imports it:
 *  - LocalFree (SyraNoCredentials frees what CryptProtectData/CryptUnprotectData returned). The crypt32 stand-in
 *    allocates with malloc, so this frees with free. Returns NULL on success, as LocalFree does.
 *  - OpenFileMapping, MapViewOfFile, UnmapViewOfFile, CloseHandle (the Theater's BrowserSharedFrame reads the
 *    browser engine's frames from a named section). OpenFileMapping is exported under the name .NET looks up
 *    off Windows for the game's CharSet.Unicode import (Windows takes OpenFileMappingW): the name is UTF-16.
 *    A named section NAME is the POSIX shared-memory object "/NAME" (/dev/shm/NAME), which the browser
 *    engine's stand-in writes. The section handle is its file descriptor plus one, so that NULL stays the
 *    failure value; a view is mapped whole unless a size is given.
 * Built into the game's output folder as kernel32.dll.so and kernel32.so, the first names .NET probes on Linux
 * for DllImport("kernel32.dll") and DllImport("kernel32").
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define FILE_MAP_WRITE 0x0002
#define MAX_VIEWS 64

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}

void *OpenFileMapping(uint32_t access, int32_t inherit, const uint16_t *name)
{
    char path[256];
    size_t n = 0;
    (void)inherit;
    if (name == NULL) return NULL;
    path[n++] = '/';
    for (const uint16_t *c = name; *c != 0; c++)
    {
        /* plain ASCII names only, no folders */
        if (*c < 0x20 || *c > 0x7e || *c == '/' || n >= sizeof path - 1) return NULL;
        path[n++] = (char)*c;
    }
    path[n] = '\0';
    int fd = shm_open(path, (access & FILE_MAP_WRITE) ? O_RDWR : O_RDONLY, 0);
    return fd < 0 ? NULL : (void *)(intptr_t)(fd + 1);
}

static struct { void *at; size_t size; } views[MAX_VIEWS];

void *MapViewOfFile(void *mapping, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, size_t bytes)
{
    int fd = (int)(intptr_t)mapping - 1;
    struct stat st;
    off_t offset = (off_t)(((uint64_t)offsetHigh << 32) | offsetLow);
    if (mapping == NULL || fstat(fd, &st) != 0 || offset >= st.st_size) return NULL;
    size_t size = bytes != 0 ? bytes : (size_t)(st.st_size - offset);
    int slot = 0;
    while (slot < MAX_VIEWS && views[slot].at != NULL) slot++;
    if (slot == MAX_VIEWS) return NULL;
    int protection = PROT_READ | ((access & FILE_MAP_WRITE) ? PROT_WRITE : 0);
    void *at = mmap(NULL, size, protection, MAP_SHARED, fd, offset);
    if (at == MAP_FAILED) return NULL;
    views[slot].at = at;
    views[slot].size = size;
    return at;
}

int32_t UnmapViewOfFile(const void *view)
{
    for (int slot = 0; slot < MAX_VIEWS; slot++)
    {
        if (views[slot].at != view || view == NULL) continue;
        munmap(views[slot].at, views[slot].size);
        views[slot].at = NULL;
        return 1;
    }
    return 0;
}

int32_t CloseHandle(void *handle)
{
    return handle != NULL && close((int)(intptr_t)handle - 1) == 0;
}
