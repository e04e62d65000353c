/* Stand-in for the Windows Credential Manager in advapi32.dll (CredWrite, CredRead, CredDelete,
 * CredFree), for running GaldaRex under Mono. Entries are kept in credentials.txt in the stub
 * folder (see winstub.h): target, type, flags, persist, user, comment, alias, blob in hex.
 * Errors are set in errno, which Mono hands on as the last Win32 error. */
#include <errno.h>
#include "winstub.h"

#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PARAMETER 87

typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    uint32_t Flags, Type;
    wchar16 *TargetName, *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias, *UserName;
} CREDENTIALW;

enum { TARGET, TYPE, FLAGS, PERSIST, USER, COMMENT, ALIAS, BLOB };

static int find(stub_row *rows, int count, const char *target, uint32_t type)
{
    for (int i = 0; i < count; i++)
        if (same_name(rows[i][TARGET], target) && (uint32_t)atoi(rows[i][TYPE]) == type) return i;
    return -1;
}

int CredWrite(CREDENTIALW *credential, uint32_t flags)
{
    int count, i;
    char target[FIELD_SIZE];
    (void)flags;
    if (!credential || !credential->TargetName || credential->CredentialBlobSize * 2 >= FIELD_SIZE) { errno = ERROR_INVALID_PARAMETER; return 0; }
    stub_row *rows = malloc(sizeof(stub_row) * (MAX_ENTRIES + 1));
    FILE *file = stub_open("credentials.txt", rows, &count);
    if (!file) { free(rows); errno = ERROR_INVALID_PARAMETER; return 0; }
    to_utf8(credential->TargetName, target, sizeof target);
    i = find(rows, count, target, credential->Type);
    if (i < 0) i = count++;
    memset(rows[i], 0, sizeof(stub_row));
    snprintf(rows[i][TARGET], FIELD_SIZE, "%s", target);
    snprintf(rows[i][TYPE], FIELD_SIZE, "%u", credential->Type);
    snprintf(rows[i][FLAGS], FIELD_SIZE, "%u", credential->Flags);
    snprintf(rows[i][PERSIST], FIELD_SIZE, "%u", credential->Persist);
    to_utf8(credential->UserName, rows[i][USER], FIELD_SIZE);
    to_utf8(credential->Comment, rows[i][COMMENT], FIELD_SIZE);
    to_utf8(credential->TargetAlias, rows[i][ALIAS], FIELD_SIZE);
    for (uint32_t b = 0; b < credential->CredentialBlobSize; b++) sprintf(rows[i][BLOB] + 2 * b, "%02x", credential->CredentialBlob[b]);
    stub_write(file, rows, count, 8);
    stub_close(file);
    free(rows);
    return 1;
}

int CredRead(const wchar16 *targetName, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    int count, i;
    char target[FIELD_SIZE];
    (void)flags;
    *credential = NULL;
    stub_row *rows = malloc(sizeof(stub_row) * MAX_ENTRIES);
    FILE *file = stub_open("credentials.txt", rows, &count);
    to_utf8(targetName, target, sizeof target);
    i = file ? find(rows, count, target, type) : -1;
    if (file) stub_close(file);
    if (i < 0) { free(rows); errno = ERROR_NOT_FOUND; return 0; }
    /* One block: the struct, then its strings and the blob, all freed by CredFree. */
    size_t blobSize = strlen(rows[i][BLOB]) / 2;
    CREDENTIALW *result = calloc(1, sizeof(CREDENTIALW) + 4 * 2 * FIELD_SIZE + blobSize);
    wchar16 *text = (wchar16 *)(result + 1);
    result->Type = type;
    result->Flags = (uint32_t)atoi(rows[i][FLAGS]);
    result->Persist = (uint32_t)atoi(rows[i][PERSIST]);
    result->TargetName = text; text += to_utf16(rows[i][TARGET], text);
    result->UserName = text; text += to_utf16(rows[i][USER], text);
    if (*rows[i][COMMENT]) { result->Comment = text; text += to_utf16(rows[i][COMMENT], text); }
    if (*rows[i][ALIAS]) { result->TargetAlias = text; text += to_utf16(rows[i][ALIAS], text); }
    result->CredentialBlob = (uint8_t *)text;
    result->CredentialBlobSize = (uint32_t)blobSize;
    for (size_t b = 0; b < blobSize; b++) sscanf(rows[i][BLOB] + 2 * b, "%2hhx", &result->CredentialBlob[b]);
    free(rows);
    *credential = result;
    return 1;
}

int CredDelete(const wchar16 *targetName, uint32_t type, uint32_t flags)
{
    int count, i;
    char target[FIELD_SIZE];
    (void)flags;
    stub_row *rows = malloc(sizeof(stub_row) * MAX_ENTRIES);
    FILE *file = stub_open("credentials.txt", rows, &count);
    to_utf8(targetName, target, sizeof target);
    i = file ? find(rows, count, target, type) : -1;
    if (i >= 0) {
        memmove(rows[i], rows[i + 1], sizeof(stub_row) * (count - i - 1));
        stub_write(file, rows, count - 1, 8);
    }
    if (file) stub_close(file);
    free(rows);
    if (i < 0) { errno = ERROR_NOT_FOUND; return 0; }
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
