/*
 * Stand-in for Windows advapi32.dll's registry functions, as the game imports them (LegacyDataMigration copies
 * the PlayerPrefs key of the old company name to the new one): RegOpenKeyExW, RegCreateKeyExW, RegCopyTreeW and
 * RegCloseKey, exported under the names the game's DllImports give (RegOpenKeyEx, RegCreateKeyEx, RegCopyTree:
 * on Windows .NET adds the W for CharSet.Unicode, on Linux it looks the name up as written; strings are UTF-16
 * either way). Built into the game's output folder as advapi32.dll.so, the first name .NET probes on Linux for
 * DllImport("advapi32.dll").
 *
 * The per-user registry (HKEY_CURRENT_USER, the only root the game names) is a directory tree this stand-in
 * keeps under $XDG_CONFIG_HOME/registry-standin/HKEY_CURRENT_USER (else $HOME/.config/...), folders made with
 * mode 0700:
 *   - a key is a directory; its subkeys are the directories in it, named as the subkey;
 *   - its values are the regular files in it, one per value, named "=" followed by the value's name (so "=" alone
 *     is the default value), holding the value's REG_ type (4 bytes, little-endian) and then its data.
 * Names are stored as UTF-8 with '/', '%', and a leading '.' or '=' written as %XX. Names compare as the file
 * system compares them, that is case-sensitively (Windows folds case).
 * Keys opened or created are handles in a table of this library (0x1000 + 4 * slot); HKEY_CURRENT_USER is
 * Windows' predefined handle 0x80000001, sign-extended. Answers are Windows' codes: ERROR_SUCCESS, and
 * ERROR_FILE_NOT_FOUND for a missing key, ERROR_INVALID_HANDLE, ERROR_ACCESS_DENIED (a key opened without the
 * access the call needs), ERROR_BAD_PATHNAME (a path starting with '\'), ERROR_KEY_DELETED (an open key whose
 * folder is gone), ERROR_INVALID_PARAMETER.
 * RegCopyTree copies the source key's values and subkeys, recursively, into the destination key, keeping what
 * the destination holds besides and overwriting values of the same name; a destination inside the source is
 * refused (ERROR_INVALID_PARAMETER), since that copy would never end.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HKEY;

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_BAD_PATHNAME 161
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_REGISTRY_IO_FAILED 1016
#define ERROR_KEY_DELETED 1018

#define KEY_QUERY_VALUE 0x0001
#define KEY_SET_VALUE 0x0002
#define KEY_CREATE_SUB_KEY 0x0004
#define KEY_ENUMERATE_SUB_KEYS 0x0008
#define KEY_ALL_ACCESS 0xF003F

#define REG_CREATED_NEW_KEY 1
#define REG_OPENED_EXISTING_KEY 2

#define HKEY_CURRENT_USER ((HKEY)(intptr_t)(int32_t)0x80000001)
#define HANDLE_BASE 0x1000
#define SLOTS 256
#define PATH_LEN 4096

typedef struct
{
    int used;
    DWORD access;
    char path[PATH_LEN];
} key_slot;

static key_slot slots[SLOTS];
static pthread_mutex_t slots_lock = PTHREAD_MUTEX_INITIALIZER;

static LONG from_errno(int e)
{
    switch (e)
    {
    case ENOENT: case ENOTDIR: return ERROR_FILE_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: return ERROR_ACCESS_DENIED;
    case ENOSPC: case EDQUOT: return ERROR_DISK_FULL;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_REGISTRY_IO_FAILED;
    }
}

/* ---- the store ---- */

static int make_dir(const char *path)
{
    return mkdir(path, 0700) == 0 || errno == EEXIST ? 0 : -1;
}

/* The hive's folder: <config>/registry-standin/HKEY_CURRENT_USER, made (with its parents) when create is set. */
static LONG hive_root(char *out, size_t size, int create)
{
    const char *config = getenv("XDG_CONFIG_HOME");
    const char *home = getenv("HOME");
    char base[PATH_LEN];
    if (config && config[0] == '/')
        snprintf(base, sizeof base, "%s", config);
    else
    {
        if (!home || !home[0])
        {
            struct passwd *pw = getpwuid(getuid());
            home = pw ? pw->pw_dir : NULL;
        }
        if (!home) return ERROR_FILE_NOT_FOUND;
        snprintf(base, sizeof base, "%s/.config", home);
    }
    if ((size_t)snprintf(out, size, "%s/registry-standin/HKEY_CURRENT_USER", base) >= size) return ERROR_FILENAME_EXCED_RANGE;
    if (create)
    {
        char store[PATH_LEN + 32];
        snprintf(store, sizeof store, "%s/registry-standin", base);
        if (make_dir(base) != 0 || make_dir(store) != 0 || make_dir(out) != 0) return from_errno(errno);
    }
    return ERROR_SUCCESS;
}

/* Appends one UTF-16 name (text[0..n)) to path as "/" + its escaped UTF-8 form. */
static LONG append_name(char *path, size_t size, const WCHAR *text, size_t n)
{
    size_t at = strlen(path);
    if (at + 1 >= size) return ERROR_FILENAME_EXCED_RANGE;
    path[at++] = '/';
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        char bytes[4];
        int len;
        if (c == '/' || c == '%' || ((c == '.' || c == '=') && i == 0))
        {
            if (at + 3 >= size) return ERROR_FILENAME_EXCED_RANGE;
            at += (size_t)sprintf(path + at, "%%%02X", c);
            continue;
        }
        if (c < 0x80) { bytes[0] = (char)c; len = 1; }
        else if (c < 0x800) { bytes[0] = (char)(0xC0 | c >> 6); bytes[1] = (char)(0x80 | (c & 0x3F)); len = 2; }
        else if (c < 0x10000)
        {
            bytes[0] = (char)(0xE0 | c >> 12); bytes[1] = (char)(0x80 | ((c >> 6) & 0x3F));
            bytes[2] = (char)(0x80 | (c & 0x3F)); len = 3;
        }
        else
        {
            bytes[0] = (char)(0xF0 | c >> 18); bytes[1] = (char)(0x80 | ((c >> 12) & 0x3F));
            bytes[2] = (char)(0x80 | ((c >> 6) & 0x3F)); bytes[3] = (char)(0x80 | (c & 0x3F)); len = 4;
        }
        if (at + (size_t)len >= size) return ERROR_FILENAME_EXCED_RANGE;
        memcpy(path + at, bytes, (size_t)len);
        at += (size_t)len;
    }
    path[at] = 0;
    return ERROR_SUCCESS;
}

static size_t wide_length(const WCHAR *text)
{
    size_t n = 0;
    if (text) while (text[n]) n++;
    return n;
}

/* ---- handles ---- */

/* The folder and access of an open key; the hive's folder (not made) for HKEY_CURRENT_USER. */
static LONG resolve(HKEY key, char *path, size_t size, DWORD *access)
{
    if (key == HKEY_CURRENT_USER)
    {
        *access = KEY_ALL_ACCESS;
        return hive_root(path, size, 0);
    }
    intptr_t value = (intptr_t)key - HANDLE_BASE;
    if (value < 0 || value % 4 != 0 || value / 4 >= SLOTS) return ERROR_INVALID_HANDLE;
    LONG result = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&slots_lock);
    key_slot *slot = &slots[value / 4];
    if (slot->used)
    {
        snprintf(path, size, "%s", slot->path);
        *access = slot->access;
        result = ERROR_SUCCESS;
    }
    pthread_mutex_unlock(&slots_lock);
    return result;
}

static LONG open_handle(const char *path, DWORD access, HKEY *result)
{
    pthread_mutex_lock(&slots_lock);
    for (int i = 0; i < SLOTS; i++)
    {
        if (slots[i].used) continue;
        slots[i].used = 1;
        slots[i].access = access;
        snprintf(slots[i].path, sizeof slots[i].path, "%s", path);
        pthread_mutex_unlock(&slots_lock);
        *result = (HKEY)(intptr_t)(HANDLE_BASE + 4 * i);
        return ERROR_SUCCESS;
    }
    pthread_mutex_unlock(&slots_lock);
    return ERROR_NOT_ENOUGH_MEMORY;
}

static int is_key(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Walks sub (backslash-separated, empty parts skipped) below base into path. With created, makes each missing
   key and tells whether the last one was new; without (NULL), makes nothing: ERROR_FILE_NOT_FOUND when a key
   on the way is missing. */
static LONG walk(const char *base, const WCHAR *sub, char *path, size_t size, int *created)
{
    if (created) *created = 0;
    snprintf(path, size, "%s", base);
    size_t n = wide_length(sub);
    if (n > 0 && sub[0] == '\\') return ERROR_BAD_PATHNAME;
    for (size_t start = 0; start < n;)
    {
        size_t end = start;
        while (end < n && sub[end] != '\\') end++;
        if (end > start)
        {
            LONG r = append_name(path, size, sub + start, end - start);
            if (r != ERROR_SUCCESS) return r;
            if (created)
            {
                if (mkdir(path, 0700) == 0) *created = 1;
                else if (errno == EEXIST && is_key(path)) *created = 0;
                else return errno == EEXIST ? ERROR_ACCESS_DENIED : from_errno(errno);
            }
        }
        start = end + 1;
    }
    return created || is_key(path) ? ERROR_SUCCESS : ERROR_FILE_NOT_FOUND;
}

/* ---- copying ---- */

/* Writes to a hidden temporary name beside the target (stored names never start with '.'), then renames. */
static int copy_file(const char *from, const char *folder, const char *to)
{
    char temp[PATH_LEN + 32];
    snprintf(temp, sizeof temp, "%s/.copy-%ld", folder, (long)getpid());
    int in = open(from, O_RDONLY | O_CLOEXEC);
    if (in < 0) return -1;
    int out = open(temp, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0600);
    if (out < 0) { int e = errno; close(in); errno = e; return -1; }
    char buffer[65536];
    ssize_t got;
    int ok = 1, e = 0;
    while (ok && (got = read(in, buffer, sizeof buffer)) != 0)
    {
        if (got < 0) { if (errno == EINTR) continue; ok = 0; e = errno; break; }
        for (ssize_t put = 0; ok && put < got;)
        {
            ssize_t w = write(out, buffer + put, (size_t)(got - put));
            if (w < 0) { if (errno == EINTR) continue; ok = 0; e = errno; }
            else put += w;
        }
    }
    close(in);
    if (close(out) != 0 && ok) { ok = 0; e = errno; }
    if (ok && rename(temp, to) != 0) { ok = 0; e = errno; }
    if (!ok) { unlink(temp); errno = e; return -1; }
    return 0;
}

/* Copies the keys (folders) and values ("=" files) in from into to, recursively. */
static int copy_tree(const char *from, const char *to)
{
    DIR *dir = opendir(from);
    if (!dir) return -1;
    struct dirent *entry;
    int result = 0;
    while (result == 0 && (entry = readdir(dir)) != NULL)
    {
        if (entry->d_name[0] == '.') continue; /* ".", "..", and temporaries: never a stored name */
        char source[PATH_LEN], target[PATH_LEN];
        if ((size_t)snprintf(source, sizeof source, "%s/%s", from, entry->d_name) >= sizeof source
            || (size_t)snprintf(target, sizeof target, "%s/%s", to, entry->d_name) >= sizeof target)
        {
            errno = ENAMETOOLONG;
            result = -1;
            break;
        }
        struct stat st;
        if (lstat(source, &st) != 0) { result = -1; break; }
        if (S_ISDIR(st.st_mode))
        {
            if (make_dir(target) != 0) result = -1;
            else if (!is_key(target)) { errno = EEXIST; result = -1; }
            else result = copy_tree(source, target);
        }
        else if (S_ISREG(st.st_mode) && entry->d_name[0] == '=')
            result = copy_file(source, to, target);
    }
    int e = errno;
    closedir(dir);
    errno = e;
    return result;
}

/* ---- the API ---- */

LONG RegOpenKeyEx(HKEY hKey, const WCHAR *lpSubKey, DWORD ulOptions, DWORD samDesired, HKEY *phkResult)
{
    (void)ulOptions;
    if (!phkResult) return ERROR_INVALID_PARAMETER;
    *phkResult = NULL;
    char base[PATH_LEN], path[PATH_LEN];
    DWORD access;
    LONG r = resolve(hKey, base, sizeof base, &access);
    if (r != ERROR_SUCCESS) return r;
    r = walk(base, lpSubKey, path, sizeof path, NULL);
    if (r != ERROR_SUCCESS) return r;
    return open_handle(path, samDesired, phkResult);
}

LONG RegCreateKeyEx(HKEY hKey, const WCHAR *lpSubKey, DWORD Reserved, WCHAR *lpClass, DWORD dwOptions,
                     DWORD samDesired, const void *lpSecurityAttributes, HKEY *phkResult, DWORD *lpdwDisposition)
{
    (void)Reserved; (void)lpClass; (void)dwOptions; (void)lpSecurityAttributes;
    if (!phkResult || !lpSubKey) return ERROR_INVALID_PARAMETER;
    *phkResult = NULL;
    char base[PATH_LEN], path[PATH_LEN];
    DWORD access;
    LONG r = hKey == HKEY_CURRENT_USER ? hive_root(base, sizeof base, 1) : ERROR_SUCCESS;
    if (r == ERROR_SUCCESS) r = resolve(hKey, base, sizeof base, &access);
    if (r != ERROR_SUCCESS) return r;
    if (!is_key(base)) return ERROR_KEY_DELETED;
    if (walk(base, lpSubKey, path, sizeof path, NULL) == ERROR_SUCCESS)
    {
        r = open_handle(path, samDesired, phkResult);
        if (r == ERROR_SUCCESS && lpdwDisposition) *lpdwDisposition = REG_OPENED_EXISTING_KEY;
        return r;
    }
    if (!(access & KEY_CREATE_SUB_KEY)) return ERROR_ACCESS_DENIED;
    int created;
    r = walk(base, lpSubKey, path, sizeof path, &created);
    if (r != ERROR_SUCCESS) return r;
    r = open_handle(path, samDesired, phkResult);
    if (r == ERROR_SUCCESS && lpdwDisposition) *lpdwDisposition = created ? REG_CREATED_NEW_KEY : REG_OPENED_EXISTING_KEY;
    return r;
}

LONG RegCopyTree(HKEY hKeySrc, const WCHAR *lpSubKey, HKEY hKeyDest)
{
    char base[PATH_LEN], source[PATH_LEN], target[PATH_LEN];
    DWORD sourceAccess, targetAccess;
    LONG r = resolve(hKeySrc, base, sizeof base, &sourceAccess);
    if (r != ERROR_SUCCESS) return r;
    r = resolve(hKeyDest, target, sizeof target, &targetAccess);
    if (r != ERROR_SUCCESS) return r;
    if ((sourceAccess & (KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS)) != (KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS)
        || (targetAccess & (KEY_SET_VALUE | KEY_CREATE_SUB_KEY)) != (KEY_SET_VALUE | KEY_CREATE_SUB_KEY))
        return ERROR_ACCESS_DENIED;
    r = walk(base, lpSubKey, source, sizeof source, NULL);
    if (r != ERROR_SUCCESS) return r;
    if (!is_key(target)) return ERROR_KEY_DELETED;
    size_t n = strlen(source);
    if (strncmp(source, target, n) == 0 && target[n] == '/') return ERROR_INVALID_PARAMETER;
    if (strcmp(source, target) == 0) return ERROR_SUCCESS; /* a key copied onto itself is already there */
    errno = 0;
    return copy_tree(source, target) == 0 ? ERROR_SUCCESS : from_errno(errno);
}

LONG RegCloseKey(HKEY hKey)
{
    if (hKey == HKEY_CURRENT_USER) return ERROR_SUCCESS;
    intptr_t value = (intptr_t)hKey - HANDLE_BASE;
    if (value < 0 || value % 4 != 0 || value / 4 >= SLOTS) return ERROR_INVALID_HANDLE;
    LONG result = ERROR_INVALID_HANDLE;
    pthread_mutex_lock(&slots_lock);
    if (slots[value / 4].used)
    {
        slots[value / 4].used = 0;
        result = ERROR_SUCCESS;
    }
    pthread_mutex_unlock(&slots_lock);
    return result;
}
