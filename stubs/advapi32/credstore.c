/* Stand-in for the Windows credential store (advapi32.dll: CredWriteW, CredReadW, CredFree)
   for Mono on Linux. Each credential is a file in ~/.xscan-credentials/ named by its type and the
   hex of its target name; it holds the persistence, the user name and the secret. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t Low, High; } FILETIME;
typedef struct {
    uint32_t Flags, Type;
    WCHAR *TargetName, *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

static uint32_t wlen(const WCHAR *s) { uint32_t n = 0; while (s && s[n]) n++; return n; }

static FILE *open_credential(const WCHAR *target, uint32_t type, const char *mode, struct stat *st)
{
    char path[4096];
    const char *home = getenv("HOME");
    int n = snprintf(path, sizeof path, "%s/.xscan-credentials", home ? home : ".");
    mkdir(path, 0700);
    n += snprintf(path + n, sizeof path - n, "/%u-", type);
    for (uint32_t i = 0; i < wlen(target) && n < (int)sizeof path - 5; i++) n += sprintf(path + n, "%04x", target[i]);
    if (st && stat(path, st) != 0) return NULL;
    return fopen(path, mode);
}

int CredWriteW(const CREDENTIALW *c, uint32_t flags)
{
    FILE *f = open_credential(c->TargetName, c->Type, "wb", NULL);
    if (!f) return 0;
    uint32_t head[3] = { c->Persist, wlen(c->UserName), c->CredentialBlobSize };
    int ok = fwrite(head, sizeof head, 1, f) == 1
        && fwrite(c->UserName, sizeof(WCHAR), head[1], f) == head[1]
        && fwrite(c->CredentialBlob, 1, head[2], f) == head[2];
    return fclose(f) == 0 && ok;
}

int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **result)
{
    struct stat st;
    uint32_t head[3], tlen = wlen(target);
    FILE *f = open_credential(target, type, "rb", &st);
    if (!f) return 0;
    CREDENTIALW *c = NULL;
    if (fread(head, sizeof head, 1, f) == 1
        && (c = calloc(1, sizeof *c + (tlen + 1 + head[1] + 1) * sizeof(WCHAR) + head[2]))) {
        c->Type = type;
        c->Persist = head[0];
        c->TargetName = (WCHAR *)(c + 1);
        memcpy(c->TargetName, target, tlen * sizeof(WCHAR));
        c->UserName = c->TargetName + tlen + 1;
        c->CredentialBlobSize = head[2];
        c->CredentialBlob = (uint8_t *)(c->UserName + head[1] + 1);
        uint64_t t = ((uint64_t)st.st_mtime + 11644473600ULL) * 10000000ULL;
        c->LastWritten.Low = (uint32_t)t;
        c->LastWritten.High = (uint32_t)(t >> 32);
        if (fread(c->UserName, sizeof(WCHAR), head[1], f) != head[1]
            || fread(c->CredentialBlob, 1, head[2], f) != head[2]) {
            free(c);
            c = NULL;
        }
    }
    fclose(f);
    *result = c;
    return c != NULL;
}

void CredFree(void *buffer) { free(buffer); }
