/* Stand-in for BranchWindowsBridge.dll (the native Branch Windows SDK bridge that
 * src/Assets/_AnalyticsNative/Analytics_Data/Branch/BranchWindowsBridge.cs P/Invokes), built as
 * libBranchWindowsBridge.so. A session resolves its link to the link's parameters, carried in the link's query
 * string as the Branch stand-in makes them (melmebex://open?token=...&action=... or https://app.link.invalid/?...),
 * and calls back at once with {"data":"<link data JSON>"}. The single-instance mutex is a lock file (flock) in the
 * temp folder, one per mutex name, program arguments (a URI argument aside) and data folder (ENTERPRISE_DATA); a
 * second instance appends its command line to a queue file that the owner's watcher thread hands to the callback.
 * Any Branch key is accepted. */
#define _GNU_SOURCE
#include <ctype.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

typedef void (*LogCallback)(int level, const char *message);
typedef void (*SessionCallback)(int isError, const char *payloadOrError, uint64_t userToken);
typedef void (*SecondInstanceCallback)(const uint16_t *commandLine);

static LogCallback log_cb;
static char *app_version;
static int lock_fd = -1;
static uint64_t lock_key;
static char queue_path[512];
static SecondInstanceCallback second_cb;
static pthread_t watcher;
static volatile int watching;

/* A growing string buffer. */
typedef struct { char *s; size_t n, cap; } buf;

static void put(buf *b, const char *s, size_t n) {
    if (b->n + n + 1 > b->cap) { b->cap = (b->n + n + 1) * 2; b->s = realloc(b->s, b->cap); }
    memcpy(b->s + b->n, s, n);
    b->n += n;
    b->s[b->n] = 0;
}

static void puts_(buf *b, const char *s) { put(b, s, strlen(s)); }

static void put_json_string(buf *b, const char *s, size_t n) {
    puts_(b, "\"");
    for (size_t i = 0; i < n; i++) {
        unsigned char c = (unsigned char)s[i];
        char esc[8];
        if (c == '"' || c == '\\') { esc[0] = '\\'; esc[1] = (char)c; put(b, esc, 2); }
        else if (c < 0x20) { snprintf(esc, sizeof esc, "\\u%04x", c); puts_(b, esc); }
        else put(b, (const char *)&c, 1);
    }
    puts_(b, "\"");
}

static void logf_(int level, const char *message) {
    if (log_cb) log_cb(level, message);
}

static char *utf16_to_utf8(const uint16_t *w) {
    buf b = {0};
    puts_(&b, "");
    for (; w && *w; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        char o[4];
        if (c < 0x80) { o[0] = (char)c; put(&b, o, 1); }
        else if (c < 0x800) { o[0] = (char)(0xC0 | c >> 6); o[1] = (char)(0x80 | (c & 0x3F)); put(&b, o, 2); }
        else if (c < 0x10000) { o[0] = (char)(0xE0 | c >> 12); o[1] = (char)(0x80 | (c >> 6 & 0x3F)); o[2] = (char)(0x80 | (c & 0x3F)); put(&b, o, 3); }
        else { o[0] = (char)(0xF0 | c >> 18); o[1] = (char)(0x80 | (c >> 12 & 0x3F)); o[2] = (char)(0x80 | (c >> 6 & 0x3F)); o[3] = (char)(0x80 | (c & 0x3F)); put(&b, o, 4); }
    }
    return b.s;
}

static uint16_t *utf8_to_utf16(const char *s) {
    size_t n = strlen(s), k = 0;
    uint16_t *w = malloc((n + 1) * sizeof *w);
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; w[k++] = (uint16_t)(0xD800 + (c >> 10)); w[k++] = (uint16_t)(0xDC00 + (c & 0x3FF)); }
        else w[k++] = (uint16_t)c;
    }
    w[k] = 0;
    return w;
}

/* A new string holding s[0..n) with its %XX escapes decoded. */
static char *unescape(const char *s, size_t n) {
    char *out = malloc(n + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        if (s[i] == '%' && i + 2 < n && isxdigit((unsigned char)s[i + 1]) && isxdigit((unsigned char)s[i + 2])) {
            char hex[3] = { s[i + 1], s[i + 2], 0 };
            *o++ = (char)strtol(hex, NULL, 16);
            i += 2;
        }
        else *o++ = s[i];
    }
    *o = 0;
    return out;
}

void Bridge_Init(const char *branchKey, const char *appVersion) {
    (void)branchKey;
    free(app_version);
    app_version = strdup(appVersion ? appVersion : "");
    char line[256];
    snprintf(line, sizeof line, "initialised (app version %s)", app_version);
    logf_(0, line);
}

void Bridge_SetLogCallback(LogCallback cb) { log_cb = cb; }

void Bridge_OpenSession(const uint16_t *uri, SessionCallback cb, uint64_t userToken) {
    char *link = uri ? utf16_to_utf8(uri) : NULL;
    buf data = {0};
    char stamp[64];
    snprintf(stamp, sizeof stamp, "%lld", (long long)time(NULL));
    if (!link || !*link) {
        puts_(&data, "{\"+clicked_branch_link\":false,\"+is_first_session\":false}");
    } else {
        const char *scheme = strstr(link, "://");
        if (!scheme) {
            free(link);
            if (cb) cb(1, "Invalid link", userToken);
            return;
        }
        const char *query = strchr(scheme, '?');
        int params = query && query[1];
        puts_(&data, "{\"+clicked_branch_link\":");
        puts_(&data, params ? "true" : "false");
        puts_(&data, ",\"+click_timestamp\":");
        puts_(&data, stamp);
        puts_(&data, ",\"~referring_link\":");
        put_json_string(&data, link, strlen(link));
        for (const char *p = params ? query + 1 : NULL; p && *p;) {
            const char *end = strchr(p, '&'), *eq;
            if (!end) end = p + strlen(p);
            eq = memchr(p, '=', (size_t)(end - p));
            if (end > p) {
                char *key = unescape(p, (size_t)((eq ? eq : end) - p));
                char *value = eq ? unescape(eq + 1, (size_t)(end - eq - 1)) : strdup("");
                puts_(&data, ",");
                put_json_string(&data, key, strlen(key));
                puts_(&data, ":");
                put_json_string(&data, value, strlen(value));
                free(key);
                free(value);
            }
            p = *end ? end + 1 : end;
        }
        puts_(&data, "}");
        char line[600];
        snprintf(line, sizeof line, "session opened from %.500s", link);
        logf_(0, line);
    }
    buf payload = {0};
    puts_(&payload, "{\"data\":");
    put_json_string(&payload, data.s, data.n);
    puts_(&payload, "}");
    if (cb) cb(0, payload.s, userToken);
    free(payload.s);
    free(data.s);
    free(link);
}

static void *watch(void *arg) {
    (void)arg;
    while (watching) {
        usleep(200 * 1000);
        int fd = open(queue_path, O_RDWR | O_CREAT, 0600);
        if (fd < 0) continue;
        flock(fd, LOCK_EX);
        buf all = {0};
        char chunk[4096];
        ssize_t r;
        while ((r = read(fd, chunk, sizeof chunk)) > 0) put(&all, chunk, (size_t)r);
        if (ftruncate(fd, 0) != 0) logf_(1, "could not empty the instance queue");
        flock(fd, LOCK_UN);
        close(fd);
        for (char *line = all.s, *nl; line && (nl = strchr(line, '\n')); line = nl + 1) {
            *nl = 0;
            uint16_t *w = utf8_to_utf16(line);
            if (second_cb && watching) second_cb(w);
            free(w);
        }
        free(all.s);
    }
    return NULL;
}

int Bridge_BeginSingleInstance(const uint16_t *mutexName, const uint16_t *windowClass, const uint16_t *commandLine, SecondInstanceCallback cb) {
    (void)windowClass;
    char *name = utf16_to_utf8(mutexName), *cmd = utf16_to_utf8(commandLine);
    const char *data = getenv("ENTERPRISE_DATA");
    /* The instance key: FNV-1a over the mutex name, the command line's arguments but a URI, and the data folder. */
    uint64_t key = 1469598103934665603ULL;
    buf id = {0};
    puts_(&id, name);
    for (char *tok = cmd, *end; *tok; tok = end) {
        while (*tok == ' ') tok++;
        end = tok;
        while (*end && *end != ' ') end++;
        if (end > tok && !memmem(tok, (size_t)(end - tok), "://", 3)) { puts_(&id, "|"); put(&id, tok, (size_t)(end - tok)); }
    }
    puts_(&id, "|");
    puts_(&id, data ? data : "");
    for (size_t i = 0; i < id.n; i++) key = (key ^ (unsigned char)id.s[i]) * 1099511628211ULL;
    free(id.s);
    free(name);
    if (lock_fd >= 0 && key == lock_key) { free(cmd); return 1; }

    const char *tmp = getenv("TMPDIR");
    char lock_path[512];
    snprintf(lock_path, sizeof lock_path, "%s/BranchWindowsBridge-%016llx.lock", tmp && *tmp ? tmp : "/tmp", (unsigned long long)key);
    snprintf(queue_path, sizeof queue_path, "%s/BranchWindowsBridge-%016llx.queue", tmp && *tmp ? tmp : "/tmp", (unsigned long long)key);
    int fd = open(lock_path, O_RDWR | O_CREAT, 0600);
    if (fd >= 0 && flock(fd, LOCK_EX | LOCK_NB) == 0) {
        lock_fd = fd;
        lock_key = key;
        second_cb = cb;
        watching = 1;
        pthread_create(&watcher, NULL, watch, NULL);
        free(cmd);
        return 1;
    }
    if (fd >= 0) close(fd);
    int q = open(queue_path, O_WRONLY | O_CREAT | O_APPEND, 0600);
    if (q >= 0) {
        flock(q, LOCK_EX);
        for (char *c = cmd; *c; c++) if (*c == '\n' || *c == '\r') *c = ' ';
        if (write(q, cmd, strlen(cmd)) < 0 || write(q, "\n", 1) < 0) logf_(2, "could not hand the command line to the running instance");
        flock(q, LOCK_UN);
        close(q);
    }
    free(cmd);
    return 0;
}

void Bridge_Shutdown(void) {
    if (watching) {
        watching = 0;
        pthread_join(watcher, NULL);
    }
    if (lock_fd >= 0) { close(lock_fd); lock_fd = -1; }
    second_cb = NULL;
}
