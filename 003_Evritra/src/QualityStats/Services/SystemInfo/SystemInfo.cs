/*
 * Collects four BIOS registry values, the user's two-letter country code and the current culture
 * name, once, in the constructor. With load false every property stays null rather than empty.
 */
using System.Globalization;
using Microsoft.Win32;

namespace Evritra.QualityStats.Services.SystemInfo
{
    /// <summary>
    /// The machine values from the registry's BIOS key, the user's country and the current
    /// locale. A value that is missing stays empty.
    /// </summary>
    internal sealed class SystemInfo
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";

        public SystemInfo(bool load)
        {
            if (load)
            {
                modelNumber = Bios("SystemProductName");
                brand = Bios("SystemManufacturer");
                subbrand = Bios("SystemVersion");
                family = Bios("SystemFamily");
                country = CountryInfo.GetUsersTwoLetterCountryCode();
                locale = CultureInfo.CurrentCulture.Name;
            }
        }

        public string modelNumber { get; private set; }
        public string brand { get; private set; }
        public string subbrand { get; private set; }
        public string family { get; private set; }
        public string country { get; private set; }
        public string locale { get; private set; }

        private static string Bios(string valueName)
        {
            // Registry.GetValue gives null when the key or the value is missing, and a non-string
            // value such as a DWORD fails the as cast, so both become an empty string.
            return Registry.GetValue(BiosKey, valueName, null) as string ?? string.Empty;
        }
    }
}
