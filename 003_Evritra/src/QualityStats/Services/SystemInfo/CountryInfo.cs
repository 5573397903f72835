using System;
using System.Runtime.InteropServices;
using System.Text;
using Evritra.Tools.Logging;

namespace Evritra.QualityStats.Services.SystemInfo
{
    static class CountryInfo
    {
        private const int GEOCLASS_NATION = 16;  // CDLOCALES* Nations
        private const int GEO_NATION = 0x0001;   // Nation Location Info 
        private const int GEO_LATITUDE = 0x0002;   // Latitude 
        private const int GEO_LONGITUDE = 0x0003;   // Longitude 
        private const int GEO_ISO2 = 0x0004;   // 2-letter ISO Abbreviation 
        private const int GEO_ISO3 = 0x0005;   // 3-letter ISO Abbreviation 
        private const int GEO_RFC1766 = 0x0006;   // RFC 1766 Name 
        private const int GEO_LCID = 0x0007;   // Corresponding LCID 
        private const int GEO_FRIENDLYNAME = 0x0008;   // Friendly Goelocation Name 
        private const int GEO_OFFICIALNAME = 0x0009;   // Official Goelocation Name 
        private const int GEO_TIMEZONES = 0x000A;   // Time Zones 
        private const int GEO_OFFICIALLANGUAGES = 0x000B;   // Official Languages 

        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoId);

        [DllImport("kernel32.dll")]
        private static extern int GetGeoInfo(
            int geoid,
            int GeoType,
            StringBuilder lpGeoData,
            int cchData,
            int langid); 

        [DllImport("kernel32.dll")]
        private static extern int GetUserDefaultLCID(); 

        /// <summary>
        /// Returns the user's region as a two-letter code, or an empty string if the lookups fail.
        /// </summary>
        public static string GetUsersTwoLetterCountryCode()
        {
            // Ten characters leaves room for a two-letter code plus the terminator.
            StringBuilder countryCode = new StringBuilder(10);

            try
            {
                // GEOCLASS_NATION asks for a country-level location rather than a smaller region.
                int nation = GetUserGeoID(GEOCLASS_NATION);
                int userLanguage = GetUserDefaultLCID();

                // Using the currently set Geo (country) and language, we return the two letter country code
                GetGeoInfo(nation, GEO_ISO2, countryCode, countryCode.Capacity, userLanguage);
            }
            catch (Exception exception)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in DownloadSubscriptionFile: {0}", exception.Message);
            }

            return countryCode.ToString();
        }
    }
}
