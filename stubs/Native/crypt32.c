/*
 * Stand-in for Windows crypt32.dll's data protection API (DPAPI): CryptProtectData and CryptUnprotectData,
 * as the game imports them (SyraNoCredentials seals its session token with them). Built into the game's
 * output folder as crypt32.dll.so, the first name .NET probes on Linux for DllImport("crypt32.dll").
 *
 * As DPAPI does, sealed data can be unsealed only by the same user and with the same optional entropy.
 * The user's secret is a random 32-byte key made on first use in
 * $XDG_CONFIG_HOME/dpapi-standin/master.key (else $HOME/.config/...), mode 0600 in a 0700 folder.
 * A sealed blob is:
 *   "DPSI" | version 1 | 3 zero bytes | salt[16] | description length (bytes, LE u32) | description (UTF-16)
 *   | ciphertext | tag[32]
 * keys = HMAC-SHA256(master, "dpapi-standin v1" | SHA-256(entropy) | salt), split into an encryption key
 * HMAC(keys, "enc") and a MAC key HMAC(keys, "mac"); the ciphertext is the data XORed with the keystream
 * HMAC(enc, counter) for counter = 0, 1, ...; the tag is HMAC(mac, everything before it). Unsealing checks
 * the tag first, so other data, another user or other entropy fails (returns FALSE).
 * The output buffer (and the description on unseal) is allocated with malloc; the kernel32 stand-in's
 * LocalFree frees it, as LocalFree frees what DPAPI allocates on Windows.
 */
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

typedef int BOOL;
#define TRUE 1
#define FALSE 0

typedef struct
{
    uint32_t cbData;
    uint8_t *pbData;
} DATA_BLOB;

#define MAGIC "DPSI"
#define VERSION 1
#define SALT_LEN 16
#define TAG_LEN 32
#define HEADER_LEN (4 + 4 + SALT_LEN + 4)
#define KEY_LEN 32

/* ---- SHA-256 (FIPS 180-4) ---- */

typedef struct
{
    uint32_t h[8];
    uint64_t length;
    uint8_t block[64];
    size_t used;
} sha256;

static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2,
};

#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(sha256 *s, const uint8_t *p)
{
    uint32_t w[64], a, b, c, d, e, f, g, h;
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 64; i++)
    {
        uint32_t s0 = ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3);
        uint32_t s1 = ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10);
        w[i] = w[i - 16] + s0 + w[i - 7] + s1;
    }
    a = s->h[0]; b = s->h[1]; c = s->h[2]; d = s->h[3]; e = s->h[4]; f = s->h[5]; g = s->h[6]; h = s->h[7];
    for (int i = 0; i < 64; i++)
    {
        uint32_t t1 = h + (ROR(e, 6) ^ ROR(e, 11) ^ ROR(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
        uint32_t t2 = (ROR(a, 2) ^ ROR(a, 13) ^ ROR(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
        h = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
    }
    s->h[0] += a; s->h[1] += b; s->h[2] += c; s->h[3] += d; s->h[4] += e; s->h[5] += f; s->h[6] += g; s->h[7] += h;
}

static void sha256_init(sha256 *s)
{
    static const uint32_t iv[8] = { 0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19 };
    memcpy(s->h, iv, sizeof iv);
    s->length = 0;
    s->used = 0;
}

static void sha256_update(sha256 *s, const void *data, size_t n)
{
    const uint8_t *p = data;
    s->length += n;
    while (n > 0)
    {
        size_t take = 64 - s->used < n ? 64 - s->used : n;
        memcpy(s->block + s->used, p, take);
        s->used += take; p += take; n -= take;
        if (s->used == 64) { sha256_block(s, s->block); s->used = 0; }
    }
}

static void sha256_final(sha256 *s, uint8_t out[32])
{
    uint64_t bits = s->length * 8;
    uint8_t pad = 0x80, zero = 0, len[8];
    sha256_update(s, &pad, 1);
    while (s->used != 56) sha256_update(s, &zero, 1);
    for (int i = 0; i < 8; i++) len[i] = (uint8_t)(bits >> (56 - 8 * i));
    sha256_update(s, len, 8);
    for (int i = 0; i < 8; i++)
    {
        out[4 * i] = (uint8_t)(s->h[i] >> 24); out[4 * i + 1] = (uint8_t)(s->h[i] >> 16);
        out[4 * i + 2] = (uint8_t)(s->h[i] >> 8); out[4 * i + 3] = (uint8_t)s->h[i];
    }
}

/* ---- HMAC-SHA256 (RFC 2104) over up to three pieces ---- */

static void hmac(const uint8_t key[KEY_LEN], const void *a, size_t an, const void *b, size_t bn,
                 const void *c, size_t cn, uint8_t out[32])
{
    uint8_t pad[64], inner[32];
    sha256 s;
    memset(pad, 0, sizeof pad);
    memcpy(pad, key, KEY_LEN);
    for (int i = 0; i < 64; i++) pad[i] ^= 0x36;
    sha256_init(&s);
    sha256_update(&s, pad, 64);
    if (an) sha256_update(&s, a, an);
    if (bn) sha256_update(&s, b, bn);
    if (cn) sha256_update(&s, c, cn);
    sha256_final(&s, inner);
    for (int i = 0; i < 64; i++) pad[i] ^= 0x36 ^ 0x5c;
    sha256_init(&s);
    sha256_update(&s, pad, 64);
    sha256_update(&s, inner, 32);
    sha256_final(&s, out);
}

/* ---- the user's secret ---- */

static int read_all(int fd, uint8_t *buf, size_t n)
{
    size_t got = 0;
    while (got < n)
    {
        ssize_t r = read(fd, buf + got, n - got);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) return -1;
        got += (size_t)r;
    }
    return 0;
}

static int write_all(int fd, const uint8_t *buf, size_t n)
{
    size_t put = 0;
    while (put < n)
    {
        ssize_t w = write(fd, buf + put, n - put);
        if (w < 0 && errno == EINTR) continue;
        if (w <= 0) return -1;
        put += (size_t)w;
    }
    return 0;
}

static int random_bytes(uint8_t *buf, size_t n)
{
    size_t got = 0;
    while (got < n)
    {
        ssize_t r = getrandom(buf + got, n - got, 0);
        if (r < 0 && errno == EINTR) continue;
        if (r < 0) return -1;
        got += (size_t)r;
    }
    return 0;
}

/* $XDG_CONFIG_HOME/dpapi-standin (or $HOME/.config/dpapi-standin), made with mode 0700 if missing. */
static int key_folder(char *path, size_t size)
{
    const char *config = getenv("XDG_CONFIG_HOME");
    const char *home = getenv("HOME");
    char base[4096];
    if (config && config[0] == '/')
        snprintf(base, sizeof base, "%s", config);
    else
    {
        if (!home || !home[0])
        {
            struct passwd *pw = getpwuid(getuid());
            home = pw ? pw->pw_dir : NULL;
        }
        if (!home) return -1;
        snprintf(base, sizeof base, "%s/.config", home);
    }
    if (mkdir(base, 0700) != 0 && errno != EEXIST) return -1;
    if ((size_t)snprintf(path, size, "%s/dpapi-standin", base) >= size) return -1;
    if (mkdir(path, 0700) != 0 && errno != EEXIST) return -1;
    return 0;
}

static int master_key(uint8_t key[KEY_LEN])
{
    char folder[4200], file[4300];
    if (key_folder(folder, sizeof folder) != 0) return -1;
    snprintf(file, sizeof file, "%s/master.key", folder);
    for (int attempt = 0; attempt < 2; attempt++)
    {
        int fd = open(file, O_RDONLY | O_CLOEXEC);
        if (fd >= 0)
        {
            struct stat st;
            int ok = fstat(fd, &st) == 0 && st.st_size == KEY_LEN && st.st_uid == getuid() && read_all(fd, key, KEY_LEN) == 0;
            close(fd);
            return ok ? 0 : -1; /* a key file that is not the user's own 32 bytes is not trusted */
        }
        if (errno != ENOENT) return -1;
        /* first use: write a random key under a temporary name, then link it into place */
        char temp[4400];
        snprintf(temp, sizeof temp, "%s/master.key.%ld", folder, (long)getpid());
        fd = open(temp, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0600);
        if (fd < 0) return -1;
        uint8_t fresh[KEY_LEN];
        int ok = random_bytes(fresh, KEY_LEN) == 0 && write_all(fd, fresh, KEY_LEN) == 0 && fsync(fd) == 0;
        close(fd);
        if (ok && link(temp, file) != 0 && errno != EEXIST) ok = 0;
        unlink(temp);
        memset(fresh, 0, sizeof fresh);
        if (!ok) return -1;
        /* read back whichever key won */
    }
    return -1;
}

/* ---- sealing ---- */

static int derive(const uint8_t *entropy, size_t entropy_len, const uint8_t salt[SALT_LEN],
                  uint8_t enc[KEY_LEN], uint8_t mac[KEY_LEN])
{
    static const char label[] = "dpapi-standin v1";
    uint8_t master[KEY_LEN], entropy_hash[32], keys[32];
    sha256 s;
    if (master_key(master) != 0) return -1;
    sha256_init(&s);
    if (entropy_len) sha256_update(&s, entropy, entropy_len);
    sha256_final(&s, entropy_hash);
    hmac(master, label, sizeof label - 1, entropy_hash, 32, salt, SALT_LEN, keys);
    hmac(keys, "enc", 3, NULL, 0, NULL, 0, enc);
    hmac(keys, "mac", 3, NULL, 0, NULL, 0, mac);
    memset(master, 0, sizeof master);
    memset(keys, 0, sizeof keys);
    return 0;
}

static void keystream_xor(const uint8_t enc[KEY_LEN], const uint8_t *in, uint8_t *out, size_t n)
{
    uint8_t block[32];
    for (uint64_t counter = 0; n > 0; counter++)
    {
        uint8_t c[8];
        for (int i = 0; i < 8; i++) c[i] = (uint8_t)(counter >> (56 - 8 * i));
        hmac(enc, c, 8, NULL, 0, NULL, 0, block);
        size_t take = n < 32 ? n : 32;
        for (size_t i = 0; i < take; i++) out[i] = in[i] ^ block[i];
        in += take; out += take; n -= take;
    }
    memset(block, 0, sizeof block);
}

static size_t utf16_bytes(const uint16_t *text)
{
    size_t n = 0;
    if (text) while (text[n]) n++;
    return n * 2;
}

static void put_u32(uint8_t *p, uint32_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); p[2] = (uint8_t)(v >> 16); p[3] = (uint8_t)(v >> 24); }

static uint32_t get_u32(const uint8_t *p) { return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24; }

static int entropy_of(const DATA_BLOB *entropy, const uint8_t **data, size_t *len)
{
    *data = NULL;
    *len = 0;
    if (!entropy || entropy->cbData == 0) return 0;
    if (!entropy->pbData) return -1;
    *data = entropy->pbData;
    *len = entropy->cbData;
    return 0;
}

BOOL CryptProtectData(DATA_BLOB *pDataIn, const uint16_t *szDataDescr, DATA_BLOB *pOptionalEntropy,
                      void *pvReserved, void *pPromptStruct, uint32_t dwFlags, DATA_BLOB *pDataOut)
{
    (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    const uint8_t *entropy;
    size_t entropy_len;
    if (!pDataIn || !pDataOut || (pDataIn->cbData && !pDataIn->pbData) || entropy_of(pOptionalEntropy, &entropy, &entropy_len) != 0)
    {
        errno = EINVAL;
        return FALSE;
    }
    size_t descr = utf16_bytes(szDataDescr);
    size_t total = HEADER_LEN + descr + pDataIn->cbData + TAG_LEN;
    if (total > UINT32_MAX) { errno = EINVAL; return FALSE; }
    uint8_t *blob = malloc(total);
    if (!blob) { errno = ENOMEM; return FALSE; }
    memcpy(blob, MAGIC, 4);
    blob[4] = VERSION; blob[5] = blob[6] = blob[7] = 0;
    uint8_t *salt = blob + 8, enc[KEY_LEN], mac[KEY_LEN];
    if (random_bytes(salt, SALT_LEN) != 0 || derive(entropy, entropy_len, salt, enc, mac) != 0)
    {
        free(blob);
        errno = EACCES;
        return FALSE;
    }
    put_u32(blob + 8 + SALT_LEN, (uint32_t)descr);
    if (descr) memcpy(blob + HEADER_LEN, szDataDescr, descr);
    uint8_t *cipher = blob + HEADER_LEN + descr;
    keystream_xor(enc, pDataIn->pbData, cipher, pDataIn->cbData);
    hmac(mac, blob, total - TAG_LEN, NULL, 0, NULL, 0, blob + total - TAG_LEN);
    memset(enc, 0, sizeof enc);
    memset(mac, 0, sizeof mac);
    pDataOut->cbData = (uint32_t)total;
    pDataOut->pbData = blob;
    return TRUE;
}

BOOL CryptUnprotectData(DATA_BLOB *pDataIn, uint16_t **ppszDataDescr, DATA_BLOB *pOptionalEntropy,
                        void *pvReserved, void *pPromptStruct, uint32_t dwFlags, DATA_BLOB *pDataOut)
{
    (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    const uint8_t *entropy;
    size_t entropy_len;
    if (!pDataIn || !pDataOut || (pDataIn->cbData && !pDataIn->pbData) || entropy_of(pOptionalEntropy, &entropy, &entropy_len) != 0)
    {
        errno = EINVAL;
        return FALSE;
    }
    const uint8_t *blob = pDataIn->pbData;
    size_t total = pDataIn->cbData;
    if (total < HEADER_LEN + TAG_LEN || memcmp(blob, MAGIC, 4) != 0 || blob[4] != VERSION) { errno = EINVAL; return FALSE; }
    size_t descr = get_u32(blob + 8 + SALT_LEN);
    if (descr % 2 != 0 || descr > total - HEADER_LEN - TAG_LEN) { errno = EINVAL; return FALSE; }
    uint8_t enc[KEY_LEN], mac[KEY_LEN], tag[TAG_LEN];
    if (derive(entropy, entropy_len, blob + 8, enc, mac) != 0) { errno = EACCES; return FALSE; }
    hmac(mac, blob, total - TAG_LEN, NULL, 0, NULL, 0, tag);
    uint8_t diff = 0;
    for (int i = 0; i < TAG_LEN; i++) diff |= tag[i] ^ blob[total - TAG_LEN + i];
    if (diff != 0)
    {
        memset(enc, 0, sizeof enc);
        memset(mac, 0, sizeof mac);
        errno = EINVAL; /* wrong user, wrong entropy, or not sealed data */
        return FALSE;
    }
    size_t n = total - HEADER_LEN - descr - TAG_LEN;
    uint8_t *clear = malloc(n ? n : 1);
    uint16_t *text = NULL;
    if (ppszDataDescr)
    {
        text = malloc(descr + 2);
        if (text) { memcpy(text, blob + HEADER_LEN, descr); text[descr / 2] = 0; }
    }
    if (!clear || (ppszDataDescr && !text))
    {
        free(clear);
        free(text);
        errno = ENOMEM;
        return FALSE;
    }
    keystream_xor(enc, blob + HEADER_LEN + descr, clear, n);
    memset(enc, 0, sizeof enc);
    memset(mac, 0, sizeof mac);
    if (ppszDataDescr) *ppszDataDescr = text;
    pDataOut->cbData = (uint32_t)n;
    pDataOut->pbData = clear;
    return TRUE;
}
