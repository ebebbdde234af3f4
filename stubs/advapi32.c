/*
 * Stand-in for the three Windows Credential Manager calls of advapi32.dll that the library uses
 * (CredWriteW, CredReadW, CredFree), for running off Windows. Each credential is one file, named
 * after its target, in the folder advapi32-credentials under $TMPDIR (else /tmp); the file holds
 * the credential's blob. Strings are UTF-16, as .NET passes them.
 * Built by the test project: gcc -shared -fPIC -o advapi32.dll.so advapi32.c
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    uint64_t LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIALW;

/* The file of a target: its characters, with any but letters and digits as '_'. */
static void credential_path(const uint16_t *target, char *path, size_t size)
{
    const char *tmp = getenv("TMPDIR");
    int n = snprintf(path, size, "%s/advapi32-credentials", tmp && *tmp ? tmp : "/tmp");
    mkdir(path, 0700);
    path[n++] = '/';
    for (; *target && n < (int)size - 1; target++)
        path[n++] = (*target < 128 && ((*target >= '0' && *target <= '9') || ((*target | 32) >= 'a' && (*target | 32) <= 'z'))) ? (char)*target : '_';
    path[n] = 0;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    char path[4096];
    (void)flags;
    credential_path(credential->TargetName, path, sizeof path);
    FILE *file = fopen(path, "wb");
    if (!file)
        return 0;
    size_t written = fwrite(credential->CredentialBlob, 1, credential->CredentialBlobSize, file);
    return fclose(file) == 0 && written == credential->CredentialBlobSize;
}

int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    char path[4096];
    (void)flags;
    credential_path(target, path, sizeof path);
    FILE *file = fopen(path, "rb");
    if (!file)
    {
        errno = ENOENT;
        return 0;
    }
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    size_t target_bytes = 0;
    while (target[target_bytes / 2])
        target_bytes += 2;
    /* One block that CredFree releases: the structure, the blob, then the target name. */
    CREDENTIALW *result = calloc(1, sizeof *result + size + target_bytes + 2);
    result->Type = type;
    result->CredentialBlobSize = (uint32_t)size;
    result->CredentialBlob = (uint8_t *)(result + 1);
    result->TargetName = (uint16_t *)(result->CredentialBlob + size);
    memcpy(result->TargetName, target, target_bytes);
    size_t read = fread(result->CredentialBlob, 1, size, file);
    fclose(file);
    if (read != (size_t)size)
    {
        free(result);
        return 0;
    }
    *credential = result;
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
