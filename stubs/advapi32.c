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

/* Opens credentials.txt locked, with room for one more entry, and finds the entry of that target
 * and type (-1 when there is none). */
static FILE *open_at(const wchar16 *targetName, uint32_t type, char *target, stub_row **rows, int *count, int *index)
{
    *rows = malloc(sizeof(stub_row) * (MAX_ENTRIES + 1));
    FILE *file = stub_open("credentials.txt", *rows, count);
    to_utf8(targetName, target, FIELD_SIZE);
    *index = -1;
    for (int i = 0; file && i < *count; i++)
        if (same_name((*rows)[i][TARGET], target) && (uint32_t)atoi((*rows)[i][TYPE]) == type) *index = i;
    return file;
}

int CredWrite(CREDENTIALW *credential, uint32_t flags)
{
    int count, i;
    char target[FIELD_SIZE];
    stub_row *rows;
    (void)flags;
    if (!credential || !credential->TargetName || credential->CredentialBlobSize * 2 >= FIELD_SIZE) { errno = ERROR_INVALID_PARAMETER; return 0; }
    FILE *file = open_at(credential->TargetName, credential->Type, target, &rows, &count, &i);
    if (!file) { free(rows); errno = ERROR_INVALID_PARAMETER; return 0; }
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
    stub_row *rows;
    (void)flags;
    *credential = NULL;
    FILE *file = open_at(targetName, type, target, &rows, &count, &i);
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
    stub_row *rows;
    (void)flags;
    FILE *file = open_at(targetName, type, target, &rows, &count, &i);
    if (i >= 0) stub_remove(file, rows, count, i, 8);
    if (file) stub_close(file);
    free(rows);
    if (i < 0) { errno = ERROR_NOT_FOUND; return 0; }
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
