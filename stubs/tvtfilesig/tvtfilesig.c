/*
 * Stand-in for the native signature helper tvtfilesig64.dll / tvtfilesig32.dll, which cannot be had
 * here. Built by scripts/build.sh as libtvtfilesig64.so beside the assemblies, where Mono's
 * DllImport("tvtfilesig64.dll") finds it.
 *
 * VerifyFileSignature(file, companyName, &bValidated), strings in UTF-16 as CharSet.Unicode sends
 * them. It reads the PE file's certificate table (the security directory, where Authenticode keeps
 * its certificates):
 *   no table                          -> 0 (Failure)
 *   a table                           -> 1 (Success); bValidated = 1 when a certificate in it has an
 *                                        organisation (O=) equal to companyName, else 0
 *   unreadable file or not a PE file  -> 2
 * It checks no signature cryptographically: a matching name in the table is all it looks for.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

enum { RC_FAILURE = 0, RC_SUCCESS = 1, RC_ERROR = 2 };

/* UTF-16 (as sent by Mono) to UTF-8; characters outside the BMP are not expected here. */
static char *to_utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint16_t c = w[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xE0 | (c >> 12)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return s;
}

static uint32_t u32(const unsigned char *b) { return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24; }
static uint16_t u16(const unsigned char *b) { return (uint16_t)(b[0] | b[1] << 8); }

/* Looks for an organizationName attribute (OID 2.5.4.10) whose string value is name. */
static int names_organisation(const unsigned char *t, size_t len, const char *name)
{
    static const unsigned char oid[] = { 0x06, 0x03, 0x55, 0x04, 0x0A };
    size_t nl = strlen(name);
    for (size_t i = 0; i + sizeof oid + 2 <= len; i++) {
        if (memcmp(t + i, oid, sizeof oid) != 0) continue;
        size_t p = i + sizeof oid + 1; /* skip the string tag */
        size_t vl = t[p++];
        if (vl == 0x81 && p < len) vl = t[p++];
        if (vl == nl && p + vl <= len && memcmp(t + p, name, nl) == 0) return 1;
    }
    return 0;
}

int VerifyFileSignature(const uint16_t *file, const uint16_t *companyName, int *bValidated)
{
    int rc = RC_ERROR;
    char *path = file ? to_utf8(file) : NULL;
    char *company = companyName ? to_utf8(companyName) : NULL;
    unsigned char *buf = NULL;
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (bValidated) *bValidated = 0;
    if (!f || !company) goto done;

    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    if (size < 0x40 || !(buf = malloc((size_t)size)) || fread(buf, 1, (size_t)size, f) != (size_t)size) goto done;

    if (buf[0] != 'M' || buf[1] != 'Z') goto done;
    uint32_t pe = u32(buf + 0x3C);
    if ((uint64_t)pe + 24 + 2 > (uint64_t)size || memcmp(buf + pe, "PE\0\0", 4) != 0) goto done;
    const unsigned char *opt = buf + pe + 24;
    uint16_t magic = u16(opt);
    size_t dirs = magic == 0x20B ? 112 : magic == 0x10B ? 96 : 0;
    if (!dirs || (uint64_t)pe + 24 + dirs + 5 * 8 > (uint64_t)size) goto done;

    /* data directory 4: file offset and size of the certificate table */
    uint32_t off = u32(opt + dirs + 4 * 8), len = u32(opt + dirs + 4 * 8 + 4);
    if (off == 0 || len == 0) { rc = RC_FAILURE; goto done; }
    if ((uint64_t)off + len > (uint64_t)size) goto done;

    rc = RC_SUCCESS;
    if (bValidated) *bValidated = names_organisation(buf + off, len, company);
done:
    if (f) fclose(f);
    free(buf);
    free(path);
    free(company);
    return rc;
}
