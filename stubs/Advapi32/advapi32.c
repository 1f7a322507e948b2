/* Stand-in for the Windows registry functions of advapi32.dll that the desktop app's
 * src/Assets/_AnalyticsNative/Analytics_Data/Branch/BranchWindowsUriScheme.cs P/Invokes (RegCreateKeyExW,
 * RegOpenKeyExW, RegSetValueExW, RegQueryValueExW, RegCloseKey), built as advapi32.dll.so. The current user's
 * registry is a text file, registry.txt in the data folder (ENTERPRISE_DATA, default ~/.enterprise-app), one
 * value a line: key<TAB>name<TAB>type<TAB>data, with REG_SZ data as UTF-8 and REG_DWORD data as a number. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define REG_DWORD 4
#define MAX_KEYS 64

static char *keys[MAX_KEYS];

static void to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint16_t c = *s;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static size_t to_utf16(const char *s, uint16_t *out, size_t count)
{
    size_t n = 0;
    while (*s && n + 1 < count) {
        unsigned char c = (unsigned char)*s;
        if (c < 0x80) { out[n++] = c; s++; }
        else if ((c & 0xE0) == 0xC0) { out[n++] = (uint16_t)((c & 0x1F) << 6 | (s[1] & 0x3F)); s += 2; }
        else { out[n++] = (uint16_t)((c & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F)); s += 3; }
    }
    out[n] = 0;
    return n;
}

static void registry_path(char *out, size_t size)
{
    const char *data = getenv("ENTERPRISE_DATA");
    if (data && *data) snprintf(out, size, "%s/registry.txt", data);
    else snprintf(out, size, "%s/.enterprise-app/registry.txt", getenv("HOME") ? getenv("HOME") : ".");
}

/* The handle of a predefined key (HKEY_CURRENT_USER) or of one that RegCreateKeyExW/RegOpenKeyExW gave. */
static const char *key_name(uintptr_t key)
{
    if (key >= 1 && key <= MAX_KEYS && keys[key - 1]) return keys[key - 1];
    return key == 0x80000001u ? "HKCU" : NULL;
}

static int open_key(uintptr_t parent, const uint16_t *sub, uintptr_t *result, int create)
{
    const char *base = key_name(parent);
    char name[1024], part[512];
    if (!base) return ERROR_FILE_NOT_FOUND;
    to_utf8(sub, part, sizeof part);
    snprintf(name, sizeof name, "%s\\%s", base, part);
    if (!create) {
        char path[1024], line[4096];
        size_t len = strlen(name);
        int found = 0;
        registry_path(path, sizeof path);
        FILE *f = fopen(path, "r");
        while (f && !found && fgets(line, sizeof line, f))
            found = strncmp(line, name, len) == 0 && (line[len] == '\t' || line[len] == '\\');
        if (f) fclose(f);
        if (!found) return ERROR_FILE_NOT_FOUND;
    }
    for (int i = 0; i < MAX_KEYS; i++)
        if (!keys[i]) { keys[i] = strdup(name); *result = (uintptr_t)i + 1; return ERROR_SUCCESS; }
    return ERROR_FILE_NOT_FOUND;
}

int RegCreateKeyExW(uintptr_t key, const uint16_t *sub, int reserved, const uint16_t *cls, uint32_t options, int sam,
                    void *security, uintptr_t *result, uint32_t *disposition)
{
    if (disposition) *disposition = 1;
    return open_key(key, sub, result, 1);
}

int RegOpenKeyExW(uintptr_t key, const uint16_t *sub, uint32_t options, int sam, uintptr_t *result)
{
    return open_key(key, sub, result, 0);
}

int RegCloseKey(uintptr_t key)
{
    if (key >= 1 && key <= MAX_KEYS && keys[key - 1]) { free(keys[key - 1]); keys[key - 1] = NULL; }
    return ERROR_SUCCESS;
}

int RegSetValueExW(uintptr_t key, const uint16_t *value_name, int reserved, uint32_t type, const void *data, int size)
{
    const char *name = key_name(key);
    char path[1024], value[512], text[2048], line[4096], prefix[1600];
    if (!name) return ERROR_FILE_NOT_FOUND;
    to_utf8(value_name, value, sizeof value);
    if (type == REG_DWORD) snprintf(text, sizeof text, "%u", *(const uint32_t *)data);
    else to_utf8((const uint16_t *)data, text, sizeof text);
    snprintf(prefix, sizeof prefix, "%s\t%s\t", name, value);

    registry_path(path, sizeof path);
    char *kept = calloc(1, 1);
    size_t kept_len = 0;
    FILE *f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f)) {
        if (strncmp(line, prefix, strlen(prefix)) == 0) continue;
        size_t n = strlen(line);
        kept = realloc(kept, kept_len + n + 1);
        memcpy(kept + kept_len, line, n + 1);
        kept_len += n;
    }
    if (f) fclose(f);
    *strrchr(path, '/') = 0;
    mkdir(path, 0755);
    path[strlen(path)] = '/';
    f = fopen(path, "w");
    if (!f) { free(kept); return ERROR_FILE_NOT_FOUND; }
    fprintf(f, "%s%s%u\t%s\n", kept, prefix, type, text);
    fclose(f);
    free(kept);
    return ERROR_SUCCESS;
}

int RegQueryValueExW(uintptr_t key, const uint16_t *value_name, void *reserved, uint32_t *type, void *data, int *size)
{
    const char *name = key_name(key);
    char path[1024], value[512], line[4096], prefix[1600];
    if (!name) return ERROR_FILE_NOT_FOUND;
    to_utf8(value_name, value, sizeof value);
    snprintf(prefix, sizeof prefix, "%s\t%s\t", name, value);
    registry_path(path, sizeof path);
    FILE *f = fopen(path, "r");
    int rc = ERROR_FILE_NOT_FOUND;
    while (f && rc == ERROR_FILE_NOT_FOUND && fgets(line, sizeof line, f)) {
        if (strncmp(line, prefix, strlen(prefix)) != 0) continue;
        char *rest = line + strlen(prefix), *text = strchr(rest, '\t');
        if (!text) continue;
        *text++ = 0;
        text[strcspn(text, "\n")] = 0;
        *type = (uint32_t)atoi(rest);
        if (*type == REG_DWORD) {
            if (*size < 4) rc = ERROR_MORE_DATA;
            else { *(uint32_t *)data = (uint32_t)strtoul(text, NULL, 10); *size = 4; rc = ERROR_SUCCESS; }
        } else {
            size_t n = to_utf16(text, (uint16_t *)data, (size_t)*size / 2);
            *size = (int)((n + 1) * 2);
            rc = ERROR_SUCCESS;
        }
    }
    if (f) fclose(f);
    return rc;
}
