/* Stands in for the Windows Credential Manager part of advapi32.dll (CredWriteW, CredReadW,
 * CredDeleteW, CredFree), which Mono lacks; Mono loads it as libadvapi32.so from beside
 * EmailDesk.exe. The credentials are kept in $XDG_CONFIG_HOME/EmailDesk-credentials (else
 * ~/.config/EmailDesk-credentials), readable by the user alone, one a line: the type, then the
 * target, user name and secret as hex of their bytes (strings are UTF-16, as on Windows).
 * Failures are told as Windows tells them, through the last error, which Mono reads from errno.
 * Build: gcc -shared -fPIC -o libadvapi32.so advapi32.c */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;

/* CREDENTIALW; DWORD is 32 bits on both systems, so the layout is Windows' own. */
typedef struct {
    DWORD Flags, Type;
    WCHAR *TargetName, *Comment;
    DWORD LastWritten[2];
    DWORD CredentialBlobSize;
    uint8_t *CredentialBlob;
    DWORD Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

enum { ERROR_NOT_ENOUGH_MEMORY = 8, ERROR_INVALID_PARAMETER = 87, ERROR_NOT_FOUND = 1168, ERROR_CANTWRITE = 1013 };

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* The file's name, after making its folder when that is missing. */
static void path(char *out, size_t size, const char *suffix)
{
    const char *xdg = getenv("XDG_CONFIG_HOME");
    if (xdg && *xdg) snprintf(out, size, "%s", xdg);
    else snprintf(out, size, "%s/.config", getenv("HOME"));
    mkdir(out, 0700);
    strncat(out, "/EmailDesk-credentials", size - strlen(out) - 1);
    strncat(out, suffix, size - strlen(out) - 1);
}

static void put_hex(FILE *f, const void *data, size_t n)
{
    const uint8_t *b = data;
    fputc(' ', f);
    if (n == 0) fputc('-', f);   /* an empty field still takes its place on the line */
    for (size_t i = 0; i < n; i++) fprintf(f, "%02x", b[i]);
}

/* Reads one hex field into a new buffer (with two zero bytes after it, ending a UTF-16 string). */
static uint8_t *get_hex(char **p, size_t *n)
{
    char *field = strtok_r(NULL, " \n", p);
    if (!field) return NULL;
    size_t len = strcmp(field, "-") == 0 ? 0 : strlen(field) / 2;
    uint8_t *b = calloc(len + 2, 1);
    for (size_t i = 0; b && i < len; i++) sscanf(field + 2 * i, "%2hhx", &b[i]);
    *n = len;
    return b;
}

static WCHAR lower(WCHAR c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

/* Windows matches target names without regard to case. */
static int same_target(const uint8_t *stored, size_t n, const WCHAR *target)
{
    if (n != wlen(target) * 2) return 0;
    for (size_t i = 0; i < n / 2; i++)
        if (lower(stored[2 * i] | stored[2 * i + 1] << 8) != lower(target[i])) return 0;
    return 1;
}

typedef struct { DWORD type; size_t n[3]; uint8_t *field[3]; } Entry;   /* target, user, secret */

/* Reads the whole file; a missing file is an empty store. */
static Entry *load(size_t *count)
{
    char name[4096], line[65536];
    path(name, sizeof name, "");
    Entry *all = NULL;
    *count = 0;
    FILE *f = fopen(name, "r");
    if (!f) return NULL;
    while (fgets(line, sizeof line, f)) {
        char *p;
        char *type = strtok_r(line, " \n", &p);
        if (!type) continue;
        Entry e = { (DWORD)strtoul(type, NULL, 10) };
        for (int i = 0; i < 3; i++) e.field[i] = get_hex(&p, &e.n[i]);
        if (!e.field[0] || !e.field[1] || !e.field[2]) { for (int i = 0; i < 3; i++) free(e.field[i]); continue; }
        Entry *grown = realloc(all, (*count + 1) * sizeof *all);
        if (!grown) break;
        all = grown;
        all[(*count)++] = e;
    }
    fclose(f);
    return all;
}

/* Writes the store to a new file and puts it in place, so a failed write loses nothing. */
static BOOL save(Entry *all, size_t count)
{
    char name[4096], temp[4096];
    path(name, sizeof name, "");
    path(temp, sizeof temp, ".new");
    FILE *f = fopen(temp, "w");
    if (!f) { errno = ERROR_CANTWRITE; return 0; }
    chmod(temp, 0600);
    for (size_t i = 0; i < count; i++) {
        fprintf(f, "%u", all[i].type);
        for (int j = 0; j < 3; j++) put_hex(f, all[i].field[j], all[i].n[j]);
        fputc('\n', f);
    }
    if (fclose(f) != 0 || rename(temp, name) != 0) { errno = ERROR_CANTWRITE; return 0; }
    return 1;
}

static void release(Entry *all, size_t count)
{
    for (size_t i = 0; i < count; i++) for (int j = 0; j < 3; j++) free(all[i].field[j]);
    free(all);
}

static long find(Entry *all, size_t count, const WCHAR *target, DWORD type)
{
    for (size_t i = 0; i < count; i++)
        if (all[i].type == type && same_target(all[i].field[0], all[i].n[0], target)) return (long)i;
    return -1;
}

BOOL CredWriteW(const CREDENTIALW *c, DWORD flags)
{
    (void)flags;
    if (!c || !c->TargetName || (c->CredentialBlobSize && !c->CredentialBlob)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    size_t count;
    Entry *all = load(&count);
    long at = find(all, count, c->TargetName, c->Type);
    Entry e = { c->Type, { wlen(c->TargetName) * 2, wlen(c->UserName) * 2, c->CredentialBlobSize } };
    const void *from[3] = { c->TargetName, c->UserName, c->CredentialBlob };
    for (int i = 0; i < 3; i++) {
        e.field[i] = malloc(e.n[i] + 1);
        if (!e.field[i]) { errno = ERROR_NOT_ENOUGH_MEMORY; release(all, count); return 0; }
        if (e.n[i]) memcpy(e.field[i], from[i], e.n[i]);
    }
    if (at >= 0) {
        for (int i = 0; i < 3; i++) free(all[at].field[i]);
        all[at] = e;
    } else {
        Entry *grown = realloc(all, (count + 1) * sizeof *all);
        if (!grown) { errno = ERROR_NOT_ENOUGH_MEMORY; release(all, count); return 0; }
        all = grown;
        all[count++] = e;
    }
    BOOL ok = save(all, count);
    int error = errno;
    release(all, count);
    errno = error;
    return ok;
}

/* Returns one block holding the credential and its strings and secret, freed with CredFree. */
BOOL CredReadW(const WCHAR *target, DWORD type, DWORD flags, CREDENTIALW **credential)
{
    (void)flags;
    if (!target || !credential) { errno = ERROR_INVALID_PARAMETER; return 0; }
    size_t count;
    Entry *all = load(&count);
    long at = find(all, count, target, type);
    if (at < 0) { release(all, count); errno = ERROR_NOT_FOUND; return 0; }
    Entry *e = &all[at];
    CREDENTIALW *c = calloc(1, sizeof *c + e->n[0] + 2 + e->n[1] + 2 + e->n[2]);
    if (!c) { release(all, count); errno = ERROR_NOT_ENOUGH_MEMORY; return 0; }
    uint8_t *p = (uint8_t *)(c + 1);
    c->Type = type;
    c->Persist = 2;   /* CRED_PERSIST_LOCAL_MACHINE: kept across sessions */
    c->TargetName = (WCHAR *)p; memcpy(p, e->field[0], e->n[0]); p += e->n[0] + 2;
    c->UserName = (WCHAR *)p; memcpy(p, e->field[1], e->n[1]); p += e->n[1] + 2;
    c->CredentialBlob = e->n[2] ? p : NULL; memcpy(p, e->field[2], e->n[2]);
    c->CredentialBlobSize = (DWORD)e->n[2];
    release(all, count);
    *credential = c;
    return 1;
}

BOOL CredDeleteW(const WCHAR *target, DWORD type, DWORD flags)
{
    (void)flags;
    if (!target) { errno = ERROR_INVALID_PARAMETER; return 0; }
    size_t count;
    Entry *all = load(&count);
    long at = find(all, count, target, type);
    if (at < 0) { release(all, count); errno = ERROR_NOT_FOUND; return 0; }
    for (int i = 0; i < 3; i++) free(all[at].field[i]);
    all[at] = all[--count];
    BOOL ok = save(all, count);
    int error = errno;
    release(all, count);
    errno = error;
    return ok;
}

void CredFree(void *buffer) { free(buffer); }
