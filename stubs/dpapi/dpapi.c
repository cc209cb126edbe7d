/*
 * Stand-in for Windows' DPAPI (crypt32.dll: CryptProtectData, CryptUnprotectData) and for
 * kernel32.dll's LocalFree. It exists only so the add-in (src/AddinSettings.cs) can run on this
 * Linux machine; it is never shipped and never built on Windows (see dpapi.targets).
 *
 * NOT REAL CRYPTOGRAPHY. The data is XORed with a SplitMix64 keystream seeded from a per-user
 * random key and a per-blob nonce; anyone who studies this file and gets the blob can attack it.
 * What it does keep is DPAPI's contract as the add-in sees it: a blob protected for one user is
 * refused for another, and a damaged blob is refused rather than returned as garbage.
 *
 * Built twice from this one file by dpapi.targets:
 *   gcc -shared -fPIC -O2                   dpapi.c -o crypt32.dll   (the two Crypt* functions)
 *   gcc -shared -fPIC -O2 -DDPAPI_KERNEL32  dpapi.c -o kernel32.dll  (LocalFree)
 * Both are ordinary ELF shared objects; only the file names copy Windows'.
 *
 * Blob layout: "DPS1" | uid (u32) | nonce (u64) | key check (u64) | data ^ keystream | checksum (u64)
 * The key (32 random bytes) lives in $HOME/.config/dpapi-standin.key, created on first use, 0600.
 * Failures return 0 (FALSE) and set errno, which .NET hands back through Marshal.GetLastWin32Error
 * for imports declared with SetLastError = true: EINVAL for a short or foreign blob (wrong magic),
 * EACCES for one protected for another uid or under another key, or that has been altered.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

#ifdef DPAPI_KERNEL32

/* HLOCAL LocalFree(HLOCAL): the Crypt* functions allocate with malloc, so free releases it. */
void *LocalFree(void *memory)
{
    free(memory);
    return NULL; /* NULL means success */
}

#else

#include <fcntl.h>
#include <pwd.h>
#include <stdio.h>
#include <string.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB; /* C#: struct { int; IntPtr } */

enum { KEY_LEN = 32, HEAD_LEN = 4 + 4 + 8 + 8, TAIL_LEN = 8 };
static const uint8_t MAGIC[4] = { 'D', 'P', 'S', '1' };

static uint64_t splitmix(uint64_t *s)
{
    uint64_t z = (*s += 0x9E3779B97F4A7C15ull);
    z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ull;
    z = (z ^ (z >> 27)) * 0x94D049BB133111EBull;
    return z ^ (z >> 31);
}

static int fill_random(void *buf, size_t len)
{
    for (size_t got = 0; got < len;) {
        ssize_t n = getrandom((uint8_t *)buf + got, len - got, 0);
        if (n < 0) { if (errno == EINTR) continue; return -1; }
        got += (size_t)n;
    }
    return 0;
}

static int read_key(const char *path, uint8_t key[KEY_LEN])
{
    int fd = open(path, O_RDONLY | O_NOFOLLOW | O_CLOEXEC);
    if (fd < 0) return -1;
    struct stat st;
    int ok = fstat(fd, &st) == 0 && S_ISREG(st.st_mode) && st.st_uid == geteuid()
             && st.st_size == KEY_LEN && read(fd, key, KEY_LEN) == KEY_LEN;
    close(fd);
    if (!ok) { errno = EACCES; return -1; }
    return 0;
}

/* Loads the user's key, creating it on first use. The new key is written to a private temporary
 * file and linked into place, so a racing process either wins or reads the complete winner. */
static int user_key(uint8_t key[KEY_LEN])
{
    const char *home = getenv("HOME");
    if (!home || !*home) {
        struct passwd *pw = getpwuid(geteuid());
        if (!pw) { errno = ENOENT; return -1; }
        home = pw->pw_dir;
    }
    char dir[4096], path[4096 + 32], tmp[4096 + 64];
    if (snprintf(dir, sizeof dir, "%s/.config", home) >= (int)sizeof dir) { errno = ENAMETOOLONG; return -1; }
    snprintf(path, sizeof path, "%s/dpapi-standin.key", dir);
    if (read_key(path, key) == 0) return 0;
    if (errno != ENOENT) return -1;

    if (mkdir(dir, 0700) != 0 && errno != EEXIST) return -1;
    snprintf(tmp, sizeof tmp, "%s.%ld.tmp", path, (long)getpid());
    int fd = open(tmp, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0600);
    if (fd < 0) return -1;
    int ok = fill_random(key, KEY_LEN) == 0 && write(fd, key, KEY_LEN) == KEY_LEN && fsync(fd) == 0;
    ok = close(fd) == 0 && ok;
    int linked = ok && link(tmp, path) == 0;
    int lost_race = ok && !linked && errno == EEXIST;
    unlink(tmp);
    if (linked) return 0;
    return lost_race ? read_key(path, key) : -1;
}

static void put64(uint8_t *p, uint64_t v) { memcpy(p, &v, 8); }
static uint64_t get64(const uint8_t *p) { uint64_t v; memcpy(&v, p, 8); return v; }

/* The keystream state for one blob: the key folded in with the blob's nonce. */
static uint64_t seed(const uint8_t key[KEY_LEN], uint64_t nonce)
{
    uint64_t s = nonce;
    for (int i = 0; i < KEY_LEN; i += 8) { s ^= get64(key + i); s = splitmix(&s); }
    return s;
}

/* XORs len bytes with the keystream and returns an FNV-1a checksum of the plaintext. */
static uint64_t xor_stream(uint64_t *s, const uint8_t *in, uint8_t *out, size_t len, int plain_is_in)
{
    uint64_t sum = 0xCBF29CE484222325ull, ks = 0;
    for (size_t i = 0; i < len; i++) {
        if (i % 8 == 0) ks = splitmix(s);
        uint8_t p = plain_is_in ? in[i] : (uint8_t)(in[i] ^ (uint8_t)(ks >> (8 * (i % 8))));
        out[i] = (uint8_t)(in[i] ^ (uint8_t)(ks >> (8 * (i % 8))));
        sum = (sum ^ p) * 0x100000001B3ull;
    }
    return sum;
}

static int fail(int err) { errno = err; return 0; }

/* BOOL CryptProtectData(DATA_BLOB *in, LPCWSTR description, DATA_BLOB *entropy, void *reserved,
 *                       void *prompt, DWORD flags, DATA_BLOB *out) */
int CryptProtectData(const DATA_BLOB *in, const void *description, const void *entropy,
                     void *reserved, const void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || (in->cbData && !in->pbData) || in->cbData > UINT32_MAX - HEAD_LEN - TAIL_LEN)
        return fail(EINVAL);
    uint8_t key[KEY_LEN];
    uint64_t nonce;
    if (user_key(key) != 0) return fail(errno ? errno : EACCES);
    if (fill_random(&nonce, sizeof nonce) != 0) return fail(errno ? errno : EIO);

    size_t total = HEAD_LEN + (size_t)in->cbData + TAIL_LEN;
    uint8_t *buf = malloc(total);
    if (!buf) return fail(ENOMEM);
    uint32_t uid = (uint32_t)geteuid();
    uint64_t s = seed(key, nonce);
    memcpy(buf, MAGIC, 4);
    memcpy(buf + 4, &uid, 4);
    put64(buf + 8, nonce);
    put64(buf + 16, splitmix(&s));
    uint64_t sum = xor_stream(&s, in->pbData, buf + HEAD_LEN, in->cbData, 1);
    put64(buf + HEAD_LEN + in->cbData, sum ^ splitmix(&s));
    memset(key, 0, sizeof key);

    out->cbData = (uint32_t)total;
    out->pbData = buf;
    errno = 0;
    return 1;
}

/* BOOL CryptUnprotectData(DATA_BLOB *in, LPWSTR *description, DATA_BLOB *entropy, void *reserved,
 *                         void *prompt, DWORD flags, DATA_BLOB *out) */
int CryptUnprotectData(const DATA_BLOB *in, void *description, const void *entropy,
                       void *reserved, const void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || !in->pbData || in->cbData < HEAD_LEN + TAIL_LEN) return fail(EINVAL);
    const uint8_t *b = in->pbData;
    if (memcmp(b, MAGIC, 4) != 0) return fail(EINVAL);
    uint32_t uid;
    memcpy(&uid, b + 4, 4);
    if (uid != (uint32_t)geteuid()) return fail(EACCES);

    uint8_t key[KEY_LEN];
    if (user_key(key) != 0) return fail(errno ? errno : EACCES);
    uint64_t s = seed(key, get64(b + 8));
    memset(key, 0, sizeof key);
    if (get64(b + 16) != splitmix(&s)) return fail(EACCES); /* another key: other user/machine */

    size_t len = in->cbData - HEAD_LEN - TAIL_LEN;
    uint8_t *buf = malloc(len ? len : 1);
    if (!buf) return fail(ENOMEM);
    uint64_t sum = xor_stream(&s, b + HEAD_LEN, buf, len, 0);
    if ((sum ^ splitmix(&s)) != get64(b + HEAD_LEN + len)) { free(buf); return fail(EACCES); }

    out->cbData = (uint32_t)len;
    out->pbData = buf;
    errno = 0;
    return 1;
}

#endif
