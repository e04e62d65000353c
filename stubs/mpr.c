/* Stand-in for Windows network connections in mpr.dll (WNetAddConnection2, WNetOpenEnum,
 * WNetEnumResource, WNetCloseEnum, WNetCancelConnection2), for running GaldaRex under Mono.
 * Connections are kept in connections.txt in the stub folder (see winstub.h): remote name, user.
 * Like Windows, a server takes one user at a time: another user gets error 1219. */
#include "winstub.h"

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_SESSION_CREDENTIAL_CONFLICT 1219
#define ERROR_NOT_CONNECTED 2250

typedef struct {
    int32_t dwScope, dwType, dwDisplayType, dwUsage;
    wchar16 *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

typedef struct { int count, next; stub_row *rows; } enumeration;

enum { REMOTE, USER };

/* "\\server\share" gives "server". */
static void server_of(const char *remote, char *out)
{
    while (*remote == '\\') remote++;
    snprintf(out, FIELD_SIZE, "%.*s", (int)strcspn(remote, "\\"), remote);
}

int WNetAddConnection2(NETRESOURCEW *resource, const wchar16 *password, const wchar16 *username, int flags)
{
    int count, result = NO_ERROR, found = -1;
    char remote[FIELD_SIZE], user[FIELD_SIZE], server[FIELD_SIZE], other[FIELD_SIZE];
    (void)password; (void)flags;
    if (!resource || !resource->lpRemoteName) return ERROR_INVALID_PARAMETER;
    to_utf8(resource->lpRemoteName, remote, sizeof remote);
    to_utf8(username, user, sizeof user);
    server_of(remote, server);
    stub_row *rows = malloc(sizeof(stub_row) * (MAX_ENTRIES + 1));
    FILE *file = stub_open("connections.txt", rows, &count);
    if (!file) { free(rows); return ERROR_INVALID_PARAMETER; }
    for (int i = 0; i < count; i++) {
        server_of(rows[i][REMOTE], other);
        if (same_name(other, server) && !same_name(rows[i][USER], user)) result = ERROR_SESSION_CREDENTIAL_CONFLICT;
        if (same_name(rows[i][REMOTE], remote)) found = i;
    }
    if (result == NO_ERROR && found < 0) {
        memset(rows[count], 0, sizeof(stub_row));
        snprintf(rows[count][REMOTE], FIELD_SIZE, "%s", remote);
        snprintf(rows[count][USER], FIELD_SIZE, "%s", user);
        stub_write(file, rows, count + 1, 2);
    }
    stub_close(file);
    free(rows);
    return result;
}

int WNetOpenEnum(int scope, int type, int usage, void *resource, enumeration **handle)
{
    (void)scope; (void)type; (void)usage; (void)resource;
    enumeration *e = calloc(1, sizeof(enumeration));
    e->rows = malloc(sizeof(stub_row) * MAX_ENTRIES);
    FILE *file = stub_open("connections.txt", e->rows, &e->count);
    if (file) stub_close(file);
    *handle = e;
    return NO_ERROR;
}

/* Entries lie back to back at the start of the buffer, their strings after them. */
int WNetEnumResource(enumeration *e, int *count, void *buffer, int *bufferSize)
{
    wchar16 text[FIELD_SIZE];
    int wanted = *count, n = 0;
    size_t used = 0;
    if (e->next >= e->count) return ERROR_NO_MORE_ITEMS;
    for (int i = e->next; i < e->count && (wanted < 0 || n < wanted); i++, n++) {
        size_t need = sizeof(NETRESOURCEW) + 2 * to_utf16(e->rows[i][REMOTE], text);
        if (used + need > (size_t)*bufferSize) break;
        used += need;
    }
    if (n == 0) {
        *bufferSize = (int)(sizeof(NETRESOURCEW) + 2 * to_utf16(e->rows[e->next][REMOTE], text));
        return ERROR_MORE_DATA;
    }
    NETRESOURCEW *entries = buffer;
    wchar16 *strings = (wchar16 *)(entries + n);
    for (int k = 0; k < n; k++) {
        memset(&entries[k], 0, sizeof(NETRESOURCEW));
        entries[k].dwScope = 1;
        entries[k].dwType = 1;
        entries[k].lpRemoteName = strings;
        strings += to_utf16(e->rows[e->next + k][REMOTE], strings);
    }
    e->next += n;
    *count = n;
    return NO_ERROR;
}

int WNetCloseEnum(enumeration *e)
{
    free(e->rows);
    free(e);
    return NO_ERROR;
}

int WNetCancelConnection2(const wchar16 *name, int flags, int force)
{
    int count, found = -1;
    char remote[FIELD_SIZE];
    (void)flags; (void)force;
    to_utf8(name, remote, sizeof remote);
    stub_row *rows = malloc(sizeof(stub_row) * MAX_ENTRIES);
    FILE *file = stub_open("connections.txt", rows, &count);
    for (int i = 0; file && i < count; i++) if (same_name(rows[i][REMOTE], remote)) found = i;
    if (found >= 0) stub_remove(file, rows, count, found, 2);
    if (file) stub_close(file);
    free(rows);
    return found < 0 ? ERROR_NOT_CONNECTED : NO_ERROR;
}
