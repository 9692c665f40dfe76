/* Stand-in for the two profile (INI) functions of Windows' kernel32.dll that SetupCore.ReadIni and
   SetupCore.WriteIni call: GetPrivateProfileStringW and WritePrivateProfileStringW. It does the INI
   work on the file it is given: the path as the caller wrote it, the text as UTF-8, section and key
   names matched ignoring case. Mono maps kernel32.dll to its own internals, so it finds these only
   when this library is preloaded (LD_PRELOAD). */
#include <errno.h>
#include <locale.h>
#include <stdio.h>
#include <wctype.h>
#include "utf16.h"

/* Decodes the UTF-8 character at *p (at most end) and moves *p past it. */
static uint32_t next_char(const char **p, const char *end)
{
    const unsigned char *s = (const unsigned char *)*p;
    uint32_t c = *s++;
    int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (extra) c &= 0x3F >> extra;
    while (extra-- > 0 && (const char *)s < end && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
    *p = (const char *)s;
    return c;
}

typedef struct { char *text; size_t size; } Text;
/* Where a key's line stands in its section (its text up to key_end, its line break up to key_next),
   and where a new key of that section goes. */
typedef struct { long key_start, key_end, key_next, insert; const char *value, *value_end; } Spot;

static int load(const char *path, Text *t)
{
    FILE *f = fopen(path, "rb");
    t->text = NULL; t->size = 0;
    if (!f) return errno == ENOENT;
    for (;;) {
        char *grown = realloc(t->text, t->size + 4096);
        if (!grown) { fclose(f); errno = ENOMEM; return 0; }
        t->text = grown;
        size_t got = fread(t->text + t->size, 1, 4096, f);
        t->size += got;
        if (got < 4096) break;
    }
    int failed = ferror(f);
    fclose(f);
    if (failed) errno = EIO;
    return !failed;
}

static void trim(const char **a, const char **b)
{
    while (*a < *b && (**a == ' ' || **a == '\t')) (*a)++;
    while (*b > *a && ((*b)[-1] == ' ' || (*b)[-1] == '\t')) (*b)--;
}

static int same_name(const char *a, const char *a_end, const char *name)
{
    static locale_t unicode;
    if (!unicode) unicode = newlocale(LC_CTYPE_MASK, "C.UTF-8", (locale_t)0);
    const char *b = name, *b_end = name + strlen(name);
    while (a < a_end && b < b_end) {
        uint32_t x = next_char(&a, a_end), y = next_char(&b, b_end);
        if (x != y && (unicode ? towlower_l(x, unicode) != towlower_l(y, unicode) : towlower(x) != towlower(y))) return 0;
    }
    return a == a_end && b == b_end;
}

/* Finds the first section named section and the first line in it whose name is key. */
static Spot find(const Text *t, const char *section, const char *key)
{
    Spot s = { -1, -1, -1, -1, NULL, NULL };
    const char *text = t->text, *end = text + t->size, *line = text;
    int inside = 0;
    if (t->size >= 3 && memcmp(text, "\xEF\xBB\xBF", 3) == 0) line += 3;
    while (line < end) {
        const char *stop = memchr(line, '\n', (size_t)(end - line)), *next = stop ? stop + 1 : end;
        const char *a = line, *b = stop ? stop : end;
        trim(&a, &b);
        if (b > a && b[-1] == '\r') { b--; trim(&a, &b); }
        if (a < b && *a == '[') {
            if (inside) break;
            const char *close = memchr(a, ']', (size_t)(b - a)), *n = a + 1;
            if (close) {
                trim(&n, &close);
                if (same_name(n, close, section)) { inside = 1; s.insert = next - text; }
            }
        } else if (inside && a < b) {
            s.insert = next - text;
            const char *eq = memchr(a, '=', (size_t)(b - a)), *k_end = eq;
            if (eq && s.key_start < 0) {
                trim(&a, &k_end);
                if (same_name(a, k_end, key)) {
                    s.key_start = line - text; s.key_end = b - text; s.key_next = next - text;
                    s.value = eq + 1; s.value_end = b;
                    trim(&s.value, &s.value_end);
                }
            }
        }
        line = next;
    }
    return s;
}

uint32_t GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *fallback,
                                  uint16_t *buffer, uint32_t size, const uint16_t *file)
{
    uint32_t count = 0;
    if (!buffer || size == 0) return 0;
    char *path = file ? to_utf8(file) : NULL, *s = section ? to_utf8(section) : NULL, *k = key ? to_utf8(key) : NULL;
    Text t = { NULL, 0 };
    Spot spot = { -1, -1, -1, -1, NULL, NULL };
    if (path && s && k && load(path, &t)) spot = find(&t, s, k);
    if (spot.value) {
        for (const char *p = spot.value; p < spot.value_end && count + 1 < size;) {
            uint32_t c = next_char(&p, spot.value_end);
            if (c < 0x10000) buffer[count++] = (uint16_t)c;
            else if (count + 2 < size) { buffer[count++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10)); buffer[count++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            else break;
        }
    } else if (fallback) {
        while (fallback[count] && count + 1 < size) { buffer[count] = fallback[count]; count++; }
    }
    buffer[count] = 0;
    free(path); free(s); free(k); free(t.text);
    return count;
}

static int save(const char *path, const char *parts[], const size_t sizes[], int n)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    for (int i = 0; i < n; i++)
        if (sizes[i] && fwrite(parts[i], 1, sizes[i], f) != sizes[i]) { int e = errno; fclose(f); errno = e ? e : EIO; return 0; }
    return fclose(f) == 0;
}

/* A null value deletes the key. A missing file is created for a write. A failure returns 0 with
   errno set. */
int WritePrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *value, const uint16_t *file)
{
    if (!section || !key || !file) { errno = EINVAL; return 0; }
    char *path = to_utf8(file), *s = to_utf8(section), *k = to_utf8(key), *v = value ? to_utf8(value) : NULL, *line = NULL;
    Text t = { NULL, 0 };
    int ok = 0;
    if (!path || !s || !k || (value && !v)) { errno = ENOMEM; goto done; }
    if (!load(path, &t)) goto done;
    Spot spot = find(&t, s, k);
    const char *eol = t.size == 0 || memchr(t.text, '\r', t.size) ? "\r\n" : "\n";
    size_t size = strlen(s) + strlen(k) + (v ? strlen(v) : 0) + 16;
    if (!(line = malloc(size))) { errno = ENOMEM; goto done; }
    long at, resume;
    if (!v) {
        ok = 1;
        if (spot.key_start < 0) goto done;
        /* The key's whole line goes, with its line break. */
        at = spot.key_start; resume = spot.key_next;
        line[0] = 0;
    } else if (spot.key_start >= 0) {
        at = spot.key_start; resume = spot.key_end;
        snprintf(line, size, "%s=%s", k, v);
    } else {
        at = resume = spot.insert >= 0 ? spot.insert : (long)t.size;
        const char *gap = at > 0 && t.text[at - 1] != '\n' ? eol : "";
        if (spot.insert >= 0) snprintf(line, size, "%s%s=%s%s", gap, k, v, eol);
        else snprintf(line, size, "%s[%s]%s%s=%s%s", gap, s, eol, k, v, eol);
    }
    const char *parts[] = { t.text, line, t.text + resume };
    size_t sizes[] = { (size_t)at, strlen(line), t.size - (size_t)resume };
    ok = save(path, parts, sizes, 3);
done:
    free(path); free(s); free(k); free(v); free(line); free(t.text);
    return ok;
}
