/*
 * Answers opt-in and setting queries from one local subscription file, cached in _subscription.
 * Lookups read the file through the Subscription property, which deserializes it only while the
 * cache is empty and the file passes the trust check; otherwise they find no app or setting and
 * fall back to empty results, NotSet or the default session limits. DownloadSubscriptionFile
 * fetches a new copy only when HaveWeAttemptedToDownloadTheFile reports false or the local file is
 * untrusted, then empties the cache so the next lookup re-reads and re-checks the file. All three
 * opt-in methods derive from DataCollectionGetLocation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Evritra.QualityStats.CoreTypes;
using Evritra.QualityStats.Services.ActiveDirectory;
using Evritra.QualityStats.Services.FileDownloader;
using Evritra.Tools.Logging;

namespace Evritra.QualityStats.Services.SubscriptionCache
{
    /// <summary>
    /// Downloads the signed subscription file and answers from it while it is trusted. An
    /// administrator's policy value decides before the subscription does.
    /// </summary>
    internal sealed class SubscriptionManager : ISubscriptionManager
    {
        private static readonly string ProdSubscriptionFileUrlFolder = "https://download.vendor.example/enm/qualitystats/config/";
        private static readonly string TestSubscriptionFileUrlFolder = "https://download.vendor.example/pccbbs/thinkvantage_en/metroapps/Metrics/Test/";
        private const string SubscriptionFileName = "QualityStatsSubscription.xml";
        private const string MaxMinutesBetweenPostsKey = "MaxMinutesBetweenPosts";
        private const string MaxMinutesForSessionKey = "MaxMinutesForSession";
        private readonly string _subscriptionFileFolder;
        private readonly string _subscriptionFileAndPath;
        /// <summary>
        /// Null when not read yet, cleared after a download, or when the last read failed or found
        /// the file untrusted; in each case the next lookup tries again.
        /// </summary>
        private QualityStatsSubscription _subscription;

        public SubscriptionManager(string fileLocation)
        {
            if (string.IsNullOrEmpty(fileLocation))
            {
                throw new ArgumentNullException("fileLocation");
            }
            _subscriptionFileFolder = fileLocation;
            _subscriptionFileAndPath = Path.Combine(fileLocation, SubscriptionFileName);
        }

        public bool SubscriptionFileLoaded
        {
            get { return Subscription != null; }
        }

        /// <summary>
        /// Returns AlreadyAttemptedDownloadToday without any download when an attempt is already
        /// recorded and the local file is trusted, the downloader's own result when it runs, and
        /// Failed if anything throws. Whatever the attempt check or the downloader writes into the
        /// two dates reaches the caller, even when Failed comes back.
        /// </summary>
        public DownloadSubscriptionFileResult DownloadSubscriptionFile(ref DateTime lastModifiedDate, ref DateTime lastCheckedDate)
        {
            var result = DownloadSubscriptionFileResult.Success;
            try
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering SubscriptionManager.DownloadSubscriptionFile");

                bool beenCheckedToday = SubscriptionFileDownloader.HaveWeAttemptedToDownloadTheFile(ref lastCheckedDate);
                bool fileIsTrusted = SubscriptionFileDownloader.IsFileTrusted(_subscriptionFileAndPath);
                // Example: an earlier attempt with an untrusted file still downloads; no earlier
                // attempt with a trusted file downloads too, keeping lastModifiedDate as given.
                if (!beenCheckedToday || !fileIsTrusted)
                {
                    if (!fileIsTrusted)
                    {
                        // The local copy cannot be reused, so ask for the whole file.
                        lastModifiedDate = DateTime.MinValue;
                    }

                    var urlFolder = SubscriptionFileDownloader.UseDevelopmentServer() ? TestSubscriptionFileUrlFolder : ProdSubscriptionFileUrlFolder;
                    result = SubscriptionFileDownloader.DownloadFile(urlFolder + SubscriptionFileName, _subscriptionFileFolder, SubscriptionFileName, ref lastModifiedDate);
                    // The cache is emptied below whatever the result, so even after a failed
                    // download the next lookup re-reads and re-checks the file on disk.
                    if (result != DownloadSubscriptionFileResult.Success)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Subscription file download result: {0}", result);
                    }
                    // Read the file again on next use.
                    _subscription = null;
                }
                else
                {
                    result = DownloadSubscriptionFileResult.AlreadyAttemptedDownloadToday;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from either check, becomes Failed; lastModifiedDate
                // may already have been reset to MinValue by then.
                result = DownloadSubscriptionFileResult.Failed;
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in SubscriptionManager.DownloadSubscriptionFile: {0}", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Builds a fresh dictionary each call, empty when the file, the app or its list is
        /// missing. Null or empty keys are skipped, keys compare case-sensitively, unlike the
        /// lookups below, and a repeated key keeps its last value: A=1 then A=2 gives A=2.
        /// </summary>
        public Dictionary<string, string> GetSettings(string reportSuite)
        {
            var result = new Dictionary<string, string>();
            QualityStatsApp app = FindApp(reportSuite);
            if (app != null && app.Setting != null)
            {
                foreach (var setting in app.Setting.Where(x => x != null && !string.IsNullOrEmpty(x.Key)))
                {
                    result[setting.Key] = setting.KeyValue;
                }
            }
            return result;
        }

        /// <summary>
        /// Searches the file-wide Settings list, not an app's, ignoring case; the first match wins,
        /// and null comes back when there is no file, list or match.
        /// </summary>
        public string GetSettingsValue(string key)
        {
            QualityStatsSubscription subscription = Subscription;
            if (subscription == null || subscription.Settings == null)
            {
                return null;
            }
            var setting = subscription.Settings.FirstOrDefault(x => x != null && string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            return setting == null ? null : setting.KeyValue;
        }

        /// <summary>
        /// NotSet counts as enabled, so with no policy value and no app entry collection stays on.
        /// </summary>
        public bool DataCollectionEnabled(string reportSuite, string settingName)
        {
            SettingReason reason = DataCollectionGetLocation(reportSuite, settingName);
            return reason != SettingReason.DisabledByAdmin && reason != SettingReason.DisabledByEvritra;
        }

        /// <summary>
        /// Decides in a fixed order: a configured policy value, then the app's
        /// ReportUsageStatistics, then NotSet. No path here returns either UserSetting reason.
        /// </summary>
        public SettingReason DataCollectionGetLocation(string reportSuite, string settingName)
        {
            ActiveDirectoryResults admin = ActiveDirectoryAblenessChecker.GetSettingValue(settingName);
            // A null result and NotConfigured both fall through; any configured value other than
            // Disabled counts as enabled.
            if (admin != null && admin.Value != ActiveDirectoryResults.SettingValue.NotConfigured)
            {
                return admin.Value == ActiveDirectoryResults.SettingValue.Disabled ? SettingReason.DisabledByAdmin : SettingReason.EnabledByAdmin;
            }

            QualityStatsApp app = FindApp(reportSuite);
            if (app != null && !string.IsNullOrEmpty(app.ReportUsageStatistics))
            {
                // As for a policy value, only "0" or "false" disable.
                string value = app.ReportUsageStatistics.Trim();
                // Examples: " FALSE " trims to FALSE and disables, "0" disables, while "00", "no"
                // or "off" enable.
                bool disabled = value.Equals("0") || value.Equals("false", StringComparison.OrdinalIgnoreCase);
                return disabled ? SettingReason.DisabledByEvritra : SettingReason.EnabledByEvritra;
            }

            return SettingReason.NotSet;
        }

        public bool DataCollectionSetByAdminOrEvritra(string reportSuite, string settingName)
        {
            return DataCollectionGetLocation(reportSuite, settingName) != SettingReason.NotSet;
        }

        public int GetMaxMinutesBetweenPosts()
        {
            return GetMinutes(MaxMinutesBetweenPostsKey, Constants.SessionDefaultMaxMinutesBetweenPosts);
        }

        public int GetMaxMinutesForSession()
        {
            return GetMinutes(MaxMinutesForSessionKey, Constants.SessionDefaultMaxMinutesForSession);
        }

        /// <summary>
        /// A missing, null or non-numeric value falls back to the default string, which int.Parse
        /// must accept; a parsed value has no range check, so "0" or "-5" comes back as is.
        /// Example: "20" gives 20, "20min" gives the default.
        /// </summary>
        private int GetMinutes(string key, string defaultValue)
        {
            int minutes;
            if (!int.TryParse(GetSettingsValue(key), out minutes))
            {
                minutes = int.Parse(defaultValue);
            }
            return minutes;
        }

        /// <summary>
        /// Null for an empty report suite or when the file or its app list is missing; otherwise
        /// the first app whose ReportSuiteId matches ignoring case, or null.
        /// </summary>
        private QualityStatsApp FindApp(string reportSuite)
        {
            QualityStatsSubscription subscription = Subscription;
            if (subscription == null || subscription.App == null || string.IsNullOrEmpty(reportSuite))
            {
                return null;
            }
            return subscription.App.FirstOrDefault(x => x != null && string.Equals(x.ReportSuiteId, reportSuite, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The subscription file, read only while it is trusted; null when there is none.
        /// </summary>
        private QualityStatsSubscription Subscription
        {
            // Once a read succeeds, the object is served without a new trust check until
            // DownloadSubscriptionFile clears it. DTDs are refused and no resolver is set, so the
            // XML pulls in no external resources; a read that throws is logged and leaves the
            // cache null.
            get
            {
                if (_subscription == null && SubscriptionFileDownloader.IsFileTrusted(_subscriptionFileAndPath))
                {
                    try
                    {
                        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                        using (FileStream stream = File.OpenRead(_subscriptionFileAndPath))
                        using (XmlReader reader = XmlReader.Create(stream, settings))
                        {
                            _subscription = (QualityStatsSubscription)new XmlSerializer(typeof(QualityStatsSubscription)).Deserialize(reader);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Exception thrown reading the subscription file: {0}", ex.Message);
                    }
                }
                return _subscription;
            }
        }
    }
}
