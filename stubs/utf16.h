/* Shared by the stand-ins in stubs/: turns the UTF-16 strings that Mono hands to a CharSet.Unicode
   import into UTF-8. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static size_t u16len(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

/* A new UTF-8 copy of a NUL-terminated UTF-16 string; NULL when out of memory. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = u16len(s), o = 0;
    char *r = malloc(n * 3 + 1);
    if (!r) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = (char)(0xC0 | c >> 6); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { r[o++] = (char)(0xE0 | c >> 12); r[o++] = (char)(0x80 | (c >> 6 & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else { r[o++] = (char)(0xF0 | c >> 18); r[o++] = (char)(0x80 | (c >> 12 & 0x3F)); r[o++] = (char)(0x80 | (c >> 6 & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    r[o] = 0;
    return r;
}
