/* Plain stand-in for the Windows Installer engine (msi.dll), a host that this machine lacks: only
 * the functions that the WiX DTF library calls on this project's paths. A session opened here
 * opens no package; it logs Info messages and drives a progress bar as Windows Installer defines
 * it, writing each as a line to the file named by MsiEnableLog, else to standard output. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define MAX_HANDLES 4096

typedef struct {
    int used, session;
    uint32_t count;        /* a record's fields are 0..count */
    char **fields;
    long long total, done; /* a session's progress bar */
} handle_t;

static handle_t handles[MAX_HANDLES];
static FILE *log_file;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    unsigned char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return (char *)out;
}

/* The handle's entry when it is open and of the kind asked for, else NULL. */
static handle_t *get(int32_t h, int session)
{
    return h > 0 && h < MAX_HANDLES && handles[h].used && handles[h].session == session ? &handles[h] : NULL;
}

static int32_t open_handle(int session, uint32_t count)
{
    for (int32_t h = 1; h < MAX_HANDLES; h++)
        if (!handles[h].used) {
            handles[h] = (handle_t){ 1, session, count, session ? NULL : calloc(count + 1, sizeof(char *)), 0, 0 };
            return h;
        }
    return 0;
}

uint32_t MsiEnableLog(uint32_t mode, const uint16_t *path, uint32_t attributes)
{
    pthread_mutex_lock(&lock);
    if (log_file) fclose(log_file);
    char *name = utf8(path);
    log_file = *name ? fopen(name, attributes & 1 ? "a" : "w") : NULL;
    uint32_t result = *name && !log_file ? ERROR_INVALID_PARAMETER : 0;
    free(name);
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t MsiOpenPackageEx(const uint16_t *path, uint32_t options, int32_t *session)
{
    pthread_mutex_lock(&lock);
    *session = open_handle(1, 0);
    pthread_mutex_unlock(&lock);
    return *session ? 0 : ERROR_NOT_ENOUGH_MEMORY;
}

int32_t MsiCreateRecord(uint32_t count)
{
    pthread_mutex_lock(&lock);
    int32_t h = open_handle(0, count);
    pthread_mutex_unlock(&lock);
    return h;
}

uint32_t MsiRecordGetFieldCount(int32_t record)
{
    pthread_mutex_lock(&lock);
    handle_t *r = get(record, 0);
    uint32_t count = r ? r->count : (uint32_t)-1;
    pthread_mutex_unlock(&lock);
    return count;
}

uint32_t MsiRecordSetString(int32_t record, uint32_t field, const uint16_t *value)
{
    pthread_mutex_lock(&lock);
    handle_t *r = get(record, 0);
    uint32_t result = !r ? ERROR_INVALID_HANDLE : field > r->count ? ERROR_INVALID_PARAMETER : 0;
    if (!result) {
        free(r->fields[field]);
        r->fields[field] = utf8(value);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* A field's integer, or the fallback when it is not set. */
static long long number(handle_t *r, uint32_t field, long long fallback)
{
    return field <= r->count && r->fields[field] && *r->fields[field] ? atoll(r->fields[field]) : fallback;
}

int32_t MsiProcessMessage(int32_t session, uint32_t type, int32_t record)
{
    pthread_mutex_lock(&lock);
    handle_t *s = get(session, 1), *r = get(record, 0);
    int32_t result = s && r ? 0 : -1;
    FILE *out = log_file ? log_file : stdout;
    if (result == 0 && (type & 0xFF000000) == 0x04000000) { /* Info */
        fprintf(out, "%s\n", r->fields[0] ? r->fields[0] : "");
        result = 1;
    } else if (result == 0 && (type & 0xFF000000) == 0x0A000000) { /* Progress */
        long long kind = number(r, 1, -1);
        if (kind == 0) { s->total = number(r, 2, 0); s->done = 0; }
        if (kind == 2) s->done += number(r, 2, 0);
        if (kind == 0 || kind == 2) fprintf(out, "Progress: %lld of %lld\n", s->done, s->total);
        result = 1;
    }
    fflush(out);
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t MsiCloseHandle(int32_t h)
{
    pthread_mutex_lock(&lock);
    handle_t *e = h > 0 && h < MAX_HANDLES && handles[h].used ? &handles[h] : NULL;
    if (e && e->fields) {
        for (uint32_t i = 0; i <= e->count; i++) free(e->fields[i]);
        free(e->fields);
    }
    if (e) e->used = 0;
    pthread_mutex_unlock(&lock);
    return e || h == 0 ? 0 : ERROR_INVALID_HANDLE;
}
