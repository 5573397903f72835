/*
 * Declares subscription access: a download whose dates pass by reference, per-report-suite and
 * file-wide setting lookups, opt-in queries that also tell where the answer came from, and two
 * integer session limits.
 */
using System;
using System.Collections.Generic;
using Evritra.QualityStats.CoreTypes;
using Evritra.QualityStats.Services.FileDownloader;

namespace Evritra.QualityStats.Services.SubscriptionCache
{
    internal interface ISubscriptionManager
    {
        bool SubscriptionFileLoaded { get; }
        DownloadSubscriptionFileResult DownloadSubscriptionFile(ref DateTime lastModifiedDate, ref DateTime lastCheckedDate);
        Dictionary<string, string> GetSettings(string reportSuite);
        string GetSettingsValue(string key);
        bool DataCollectionEnabled(string reportSuite, string settingName);
        SettingReason DataCollectionGetLocation(string reportSuite, string settingName);
        bool DataCollectionSetByAdminOrEvritra(string reportSuite, string settingName);
        int GetMaxMinutesBetweenPosts();
        int GetMaxMinutesForSession();
    }
}
