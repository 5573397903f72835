/*
 * Stand-in for the three kernel32.dll location functions that QualityStats' CountryInfo calls,
 * which Mono does not have. Built by scripts/build.sh as libkernel32geo.so beside the assemblies;
 * 003_Evritra/Evritra.QualityStats.dll.config maps that assembly's kernel32.dll imports to it.
 *
 * The user's region is the territory of the user's locale: the part after '_' in LC_ALL, else in
 * LANG, up to '.' or '@' (de_DE.UTF-8 gives DE).
 *   GetUserGeoID(GEOCLASS_NATION)  a nation id for that territory (this stand-in's own numbering,
 *                                  not Windows' table), or GEOID_NOT_AVAILABLE when there is none
 *   GetUserDefaultLCID()           LOCALE_USER_DEFAULT: the user's locale, as above
 *   GetGeoInfo(id, GEO_ISO2, ...)  the nation's two-letter code, upper case, with its terminator
 *                                  when cchData leaves room; the characters it needs when cchData
 *                                  is 0; 0 for an unknown id, another type or too small a buffer
 */
#include <stdlib.h>
#include <string.h>

#define GEOCLASS_NATION 16
#define GEO_ISO2 4
#define GEOID_NOT_AVAILABLE (-1)
#define LOCALE_USER_DEFAULT 0x0400

static int is_letter(char c) { return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'); }
static int upper(char c) { return c >= 'a' ? c - 'a' + 'A' : c; }

int GetUserGeoID(int geoClass)
{
    const char *locale = getenv("LC_ALL");
    if (!locale || !*locale) locale = getenv("LANG");
    const char *territory = locale ? strchr(locale, '_') : NULL;
    if (geoClass != GEOCLASS_NATION || !territory) return GEOID_NOT_AVAILABLE;
    territory++;
    if (!is_letter(territory[0]) || !is_letter(territory[1]) || (territory[2] && territory[2] != '.' && territory[2] != '@'))
        return GEOID_NOT_AVAILABLE;
    /* Ids 1..676: the two letters in base 26. */
    return (upper(territory[0]) - 'A') * 26 + (upper(territory[1]) - 'A') + 1;
}

int GetUserDefaultLCID(void)
{
    return LOCALE_USER_DEFAULT;
}

int GetGeoInfo(int geoId, int geoType, char *geoData, int cchData, int langId)
{
    (void)langId; /* the language only matters for names, not for the ISO code */
    if (geoType != GEO_ISO2 || geoId < 1 || geoId > 26 * 26) return 0;
    if (cchData == 0) return 3;
    if (cchData < 3 || !geoData) return 0;
    geoData[0] = (char)('A' + (geoId - 1) / 26);
    geoData[1] = (char)('A' + (geoId - 1) % 26);
    geoData[2] = '\0';
    return 3;
}
