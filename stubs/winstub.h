/* Stand-in helpers shared by libadvapi32.so and libmpr.so: Windows' UTF-16 strings, and the
 * state file that the program and its --cleanup-rdp copy share, in $WINDOWS_STUB_DIR
 * (default /tmp/windows-stub). Each line of a state file is one entry, its fields apart by tabs. */
#ifndef WINSTUB_H
#define WINSTUB_H
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t wchar16;
#define MAX_ENTRIES 64
#define FIELD_SIZE 512

static void stub_path(char *out, const char *name)
{
    const char *dir = getenv("WINDOWS_STUB_DIR");
    if (!dir || !*dir) dir = "/tmp/windows-stub";
    mkdir(dir, 0700);
    snprintf(out, 4096, "%s/%s", dir, name);
}

/* UTF-16 to UTF-8; NULL gives "". */
static void to_utf8(const wchar16 *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16 at out; returns the number of units written, the terminator included. */
static size_t to_utf16(const char *in, wchar16 *out)
{
    const unsigned char *s = (const unsigned char *)in;
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = ((c & 0x07) << 18) | ((s[0] & 0x3F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 + (c >> 10); out[n++] = 0xDC00 + (c & 0x3FF); }
        else out[n++] = (wchar16)c;
    }
    out[n++] = 0;
    return n;
}

/* Windows compares these names without regard to case. */
static int same_name(const char *a, const char *b)
{
    return strcasecmp(a, b) == 0;
}

/* Reads every line into rows[i][field]; holds an exclusive lock on the open file until
 * stub_write or stub_close. */
typedef char stub_row[8][FIELD_SIZE];

static FILE *stub_open(const char *name, stub_row *rows, int *count)
{
    char path[4096], line[8 * FIELD_SIZE];
    stub_path(path, name);
    FILE *file = fopen(path, "a+");
    if (!file) return NULL;
    flock(fileno(file), LOCK_EX);
    rewind(file);
    *count = 0;
    while (*count < MAX_ENTRIES && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\n")] = 0;
        memset(rows[*count], 0, sizeof(stub_row));
        char *field = line;
        for (int i = 0; i < 8 && field; i++) {
            char *tab = strchr(field, '\t');
            if (tab) *tab = 0;
            snprintf(rows[*count][i], FIELD_SIZE, "%s", field);
            field = tab ? tab + 1 : NULL;
        }
        (*count)++;
    }
    return file;
}

static void stub_write(FILE *file, stub_row *rows, int count, int fields)
{
    if (ftruncate(fileno(file), 0) != 0) return;
    for (int r = 0; r < count; r++)
        for (int i = 0; i < fields; i++) fprintf(file, "%s%c", rows[r][i], i + 1 < fields ? '\t' : '\n');
    fflush(file);
}

static void stub_remove(FILE *file, stub_row *rows, int count, int index, int fields)
{
    memmove(rows[index], rows[index + 1], sizeof(stub_row) * (count - index - 1));
    stub_write(file, rows, count - 1, fields);
}

static void stub_close(FILE *file)
{
    flock(fileno(file), LOCK_UN);
    fclose(file);
}
#endif
