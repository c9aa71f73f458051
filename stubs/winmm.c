/* Stand-in for the Windows audio device (winmm.dll, the MCI string interface), built as
 * libwinmm.so beside RenvaTo.exe so that Mono loads it for "winmm.dll". It plays nothing: it keeps
 * each opened MP3's alias, answers "playing" for as long as the file lasts at 48 kbit/s, and, when
 * WINMM_STUB_LOG names a file, appends every command to it. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <pthread.h>

#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_OUT_OF_MEMORY 264
#define SLOTS 32

struct device { char alias[64]; double seconds; double started; int playing; };
static struct device devices[SLOTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* UTF-16 from the caller to UTF-8. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | (c >> 18)); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static void answer(uint16_t *ret, unsigned int size, const char *text)
{
    unsigned int i = 0;
    if (!ret || size == 0) return;
    for (; text[i] && i + 1 < size; i++) ret[i] = (uint16_t)(unsigned char)text[i];
    ret[i] = 0;
}

static struct device *find(const char *alias)
{
    for (int i = 0; i < SLOTS; i++) if (devices[i].alias[0] && strcmp(devices[i].alias, alias) == 0) return &devices[i];
    return NULL;
}

static int run(const char *cmd, uint16_t *ret, unsigned int size)
{
    char verb[32] = "", alias[64] = "", path[4096] = "", rest[128] = "";
    if (sscanf(cmd, "%31s", verb) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
    if (strcmp(verb, "open") == 0) {
        const char *a = strchr(cmd, '"'), *b = a ? strchr(a + 1, '"') : NULL, *c;
        struct stat st;
        struct device *d = NULL;
        if (!a || !b || (size_t)(b - a - 1) >= sizeof path || !(c = strstr(b, " alias ")) || sscanf(c + 7, "%63s", alias) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
        memcpy(path, a + 1, b - a - 1);
        path[b - a - 1] = 0;
        if (stat(path, &st) != 0 || !S_ISREG(st.st_mode)) return MCIERR_FILE_NOT_FOUND;
        for (int i = 0; i < SLOTS && !d; i++) if (!devices[i].alias[0]) d = &devices[i];
        if (!d) return MCIERR_OUT_OF_MEMORY;
        strcpy(d->alias, alias);
        d->seconds = st.st_size * 8.0 / 48000.0;
        d->playing = 0;
        return 0;
    }
    if (sscanf(cmd, "%*s %63s %127[^\n]", alias, rest) < 1) return MCIERR_UNRECOGNIZED_COMMAND;
    struct device *d = find(alias);
    if (!d) return MCIERR_INVALID_DEVICE_NAME;
    if (strcmp(verb, "play") == 0) { d->started = now(); d->playing = 1; return 0; }
    if (strcmp(verb, "stop") == 0) { d->playing = 0; return 0; }
    if (strcmp(verb, "close") == 0) { memset(d, 0, sizeof *d); return 0; }
    if (strcmp(verb, "setaudio") == 0) return strncmp(rest, "volume to ", 10) == 0 ? 0 : MCIERR_UNRECOGNIZED_COMMAND;
    if (strcmp(verb, "status") == 0 && strcmp(rest, "mode") == 0) {
        answer(ret, size, d->playing && now() - d->started < d->seconds ? "playing" : "stopped");
        return 0;
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}

int mciSendStringW(const uint16_t *command, uint16_t *ret, unsigned int size, void *callback)
{
    char cmd[8192];
    int result;
    (void)callback;
    to_utf8(command, cmd, sizeof cmd);
    pthread_mutex_lock(&lock);
    result = run(cmd, ret, size);
    const char *log = getenv("WINMM_STUB_LOG");
    if (log && *log) {
        FILE *f = fopen(log, "a");
        char said[64] = "";
        if (result == 0 && ret && size) to_utf8(ret, said, sizeof said);
        if (f) { fprintf(f, "%s -> %d%s%s\n", cmd, result, said[0] ? " " : "", said); fclose(f); }
    }
    pthread_mutex_unlock(&lock);
    return result;
}
