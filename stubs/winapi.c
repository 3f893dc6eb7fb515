/*
 * Stand-in for the few kernel32 and user32 functions that src/Settings.cs calls, for Mono off
 * Windows, where they don't exist. src/App.config maps kernel32.dll and user32.dll to this
 * library (libwinapi.so) with dllmaps for os="!windows"; the build compiles it with cc.
 *
 * - GetPrivateProfileStringW and WritePrivateProfileStringW read and write INI files such as
 *   Settings.ini and config.ini. Strings arrive as UTF-16; paths and file text are UTF-8.
 * - EnumDisplaySettingsA stands in for the display: it reports the modes listed in the
 *   environment variable DISPLAY_MODES, separated by spaces, each WIDTHxHEIGHTxBITS, or
 *   WIDTHxHEIGHT for a mode whose depth isn't reported (0), in the order given.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t utf16;

/* A new UTF-8 copy of a NUL-terminated UTF-16 string. */
static char *to_utf8(const utf16 *text)
{
    size_t length = 0;
    while (text[length]) length++;

    unsigned char *out = malloc(length * 3 + 1), *p = out;

    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];

        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }

        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }

    *p = 0;
    return (char *)out;
}

/* Copies UTF-8 text into out as UTF-16, cut to size - 1 units and NUL-terminated; returns the
   number of units copied. */
static uint32_t to_utf16(const char *text, size_t length, utf16 *out, uint32_t size)
{
    const unsigned char *p = (const unsigned char *)text, *end = p + length;
    uint32_t count = 0;

    if (size == 0) return 0;

    while (p < end) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;

        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && p < end) c = c << 6 | (*p++ & 0x3F);

        if (c >= 0x10000) {
            if (count + 2 > size - 1) break;
            c -= 0x10000;
            out[count++] = 0xD800 | c >> 10;
            out[count++] = 0xDC00 | (c & 0x3FF);
        } else {
            if (count + 1 > size - 1) break;
            out[count++] = c;
        }
    }

    out[count] = 0;
    return count;
}

/* The whole file, NUL-terminated, or NULL when it can't be read. */
static char *read_file(const char *path, size_t *length)
{
    FILE *file = fopen(path, "rb");
    char *text = NULL;
    size_t size = 0, used = 0, got;

    if (!file) return NULL;

    do {
        if (size - used < 4096) text = realloc(text, size = size * 2 + 4096);
        got = fread(text + used, 1, size - used - 1, file);
        used += got;
    } while (got > 0);

    if (ferror(file)) {
        free(text);
        text = NULL;
    } else {
        text[used] = 0;
        *length = used;
    }

    fclose(file);
    return text;
}

static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start)) (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1])) (*end)--;
}

static int same_name(const char *start, const char *end, const char *name)
{
    trim(&start, &end);
    size_t length = strlen(name);
    return (size_t)(end - start) == length && strncasecmp(start, name, length) == 0;
}

/* Looks for key in section, both matched case-insensitively. Found: returns 1 with the line's
   start and its trimmed value, which ends where the line's text does. Not found: returns 0
   with *after at the end of the section's last non-blank line, or NULL when there is no such
   section. */
static int find_key(char *text, size_t length, const char *section, const char *key,
                    char **line, const char **value, const char **value_end, char **after)
{
    char *p = text, *end = text + length;
    int inside = 0;

    *after = NULL;

    while (p < end) {
        char *newline = memchr(p, '\n', end - p);
        char *next = newline ? newline + 1 : end;
        const char *start = p, *stop = newline ? newline : end;

        trim(&start, &stop);

        if (start < stop && *start == '[') {
            inside = stop[-1] == ']' && same_name(start + 1, stop - 1, section);
            if (inside) *after = next;
        } else if (inside && start < stop) {
            const char *equals = memchr(start, '=', stop - start);

            if (equals && same_name(start, equals, key)) {
                *line = p;
                *value = equals + 1;
                *value_end = stop;
                trim(value, value_end);
                return 1;
            }

            *after = next;
        }

        p = next;
    }

    return 0;
}

uint32_t GetPrivateProfileStringW(const utf16 *section, const utf16 *key, const utf16 *def,
                                  utf16 *result, uint32_t size, const utf16 *file)
{
    char *path = to_utf8(file), *section8 = to_utf8(section), *key8 = to_utf8(key);
    size_t length = 0;
    char *text = read_file(path, &length);
    char *line, *after;
    const char *value, *value_end;
    uint32_t count;

    if (text && find_key(text, length, section8, key8, &line, &value, &value_end, &after)) {
        count = to_utf16(value, value_end - value, result, size);
    } else {
        static const utf16 empty[1] = { 0 };
        char *def8 = to_utf8(def ? def : empty);
        count = to_utf16(def8, strlen(def8), result, size);
        free(def8);
    }

    free(text);
    free(key8);
    free(section8);
    free(path);
    return count;
}

int WritePrivateProfileStringW(const utf16 *section, const utf16 *key, const utf16 *value,
                               const utf16 *file)
{
    /* Called with section, key and value all NULL to flush: nothing is buffered here. */
    if (!section) return 1;

    char *path = to_utf8(file), *section8 = to_utf8(section), *key8 = to_utf8(key);
    char *value8 = to_utf8(value);
    size_t length = 0;
    char *text = read_file(path, &length);
    char *line, *after, *insert;
    const char *old_value, *old_value_end;
    int ok = 0;

    if (!text) text = calloc(1, 1);

    /* The new text goes between text[0, cut_start) and text[cut_end, length). */
    char *added = malloc(strlen(section8) + strlen(key8) + strlen(value8) + 16);
    char *cut_start, *cut_end;

    if (find_key(text, length, section8, key8, &line, &old_value, &old_value_end, &after)) {
        cut_start = line;
        cut_end = (char *)old_value_end;
        sprintf(added, "%s=%s", key8, value8);
    } else {
        cut_start = cut_end = after ? after : text + length;
        insert = added;
        if (cut_start > text && cut_start[-1] != '\n') insert += sprintf(insert, "\r\n");
        if (!after) insert += sprintf(insert, "[%s]\r\n", section8);
        sprintf(insert, "%s=%s\r\n", key8, value8);
    }

    FILE *out = fopen(path, "wb");

    if (out) {
        fwrite(text, 1, cut_start - text, out);
        fwrite(added, 1, strlen(added), out);
        fwrite(cut_end, 1, text + length - cut_end, out);
        ok = !ferror(out);
        ok = fclose(out) == 0 && ok;
    }

    free(added);
    free(text);
    free(value8);
    free(key8);
    free(section8);
    free(path);
    return ok;
}

/* Mirrors DisplayModes.DevMode in src/Settings.cs field for field. */
struct dev_mode {
    char dmDeviceName[32];
    int16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    int32_t dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    int16_t dmLogPixels;
    int32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
};

int EnumDisplaySettingsA(const char *device, int32_t mode_number, struct dev_mode *mode)
{
    const char *p = getenv("DISPLAY_MODES");
    int index = 0;

    (void)device;

    while (p) {
        int width, height, bits = 0, used = 0;

        p += strspn(p, " \t");
        if (sscanf(p, "%dx%d%n", &width, &height, &used) < 2) return 0;
        p += used;
        if (*p == 'x' && sscanf(p + 1, "%d%n", &bits, &used) == 1) p += 1 + used;

        if (index++ == mode_number) {
            mode->dmBitsPerPel = bits;
            mode->dmPelsWidth = width;
            mode->dmPelsHeight = height;
            return 1;
        }

        p += strcspn(p, " \t");
    }

    return 0;
}
