/*
 * Keeps feedback events in a dedicated Windows event log, each stored as gzip-compressed XML in
 * the entry's binary data. Later it replays them to per-assembly consumers that track how far they
 * have posted. Install creates the log and a machine id, LogEvent writes entries, and UploadEvents
 * reads every entry and forwards the ones newer than each consumer's LastPostDate. Separately,
 * DownloadSubscriptionFile fetches an XML subscription into local application data,
 * ReadSubscriptionFile deserializes that same path, and PopluateRegistry mirrors its report suites
 * under HKEY_LOCAL_MACHINE, writing the Wow6432Node copy too when the process is 64-bit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using Evritra.TELREVEX.Core.Logging;
using System.Globalization;
using System.Diagnostics.Eventing.Reader;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    public static class CustomerFeedbackManager
    {
        /// <summary>
        /// Serves as both the log name and the source name. LogEvent writes through the source, and
        /// UploadEvents opens the log.
        /// </summary>
        private const string EVENT_LOG = "Evritra-Customer Feedback";

        public static readonly string ReportMetricsSettingsKeyName = "Settings";
        public static readonly string ReportMetricsValueName = "ReportMetrics";
        public static readonly string ReportSuitesRegKeyName = "ReportSuites";

        public static readonly string MetricCollectionSDKRegistrySubKey = @"SOFTWARE\Evritra\MetricCollectionSDK";

        /// <summary>
        /// Written explicitly so that a 64-bit process also fills the 32-bit registry view.
        /// </summary>
        public static readonly string MetricCollectionSDKRegistrySubKey32Bit = @"SOFTWARE\Wow6432Node\Evritra\MetricCollectionSDK";

        // HKEY_LOCAL_MACHINE
        public static readonly string ReportSuitesRegistrySubKey = MetricCollectionSDKRegistrySubKey + @"\" + ReportSuitesRegKeyName;

        public static readonly string ReportSuitesRegistrySubKey32Bit = MetricCollectionSDKRegistrySubKey32Bit + @"\" + ReportSuitesRegKeyName;


        /// <summary>
        /// The "HKEY_LOCAL_MACHINE\" prefix is needed by Registry.GetValue/SetValue. The ...SubKey
        /// forms are relative and are used with Registry.LocalMachine.
        /// </summary>
        public static readonly string MetricCollectionSDKRegKey = @"HKEY_LOCAL_MACHINE\" + MetricCollectionSDKRegistrySubKey;

        public static readonly string ReportSuitesRegistryLocation = @"HKEY_LOCAL_MACHINE\" + ReportSuitesRegistrySubKey;


        private static readonly string SubscriptionFileName = "MetricCollectionSubscription.xml";
        private static readonly string ProdSubscriptionFileUrl = @"https://download.example/metrics/" + SubscriptionFileName;
        private static readonly string TestSubscriptionFileUrl = @"https://download.example/metrics/Test/" + SubscriptionFileName;

        /// <summary>
        /// Registry value holding, as a string, the server's Last-Modified time from the last
        /// successful subscription download.
        /// </summary>
        private static readonly string MetricCollectionSubscriptionLastDownloadedDate = "SubscriptionLastDownloaded";

        private static readonly string MetricCollectionApplicationSubFolder = @"Evritra\MetricCollectionSDK";

        // Evar2 holds the open/closed mode.  Either 'Y' or 'N'.
        private static readonly string eVar2 = "eVar2";
        private static readonly string eVar6 = "eVar6";

        /// <summary>
        /// Added to each stored event so UploadEvents can pick the consumer. It is removed before
        /// the data is uploaded.
        /// </summary>
        private static readonly string ASSEMBLY_NAME_KEY = "assemblyName";
        /// <summary>
        /// Used when a stored entry carries no assemblyName key.
        /// </summary>
        private static readonly string DEFAULT_CONSUMER_ASSEMBLY = "Evritra.TELREVEX.CustomerFeedback.OmnitureSiteCatalyst";

        /// <summary>
        /// Points at the same key as MetricCollectionSDKRegKey. Registry key names are
        /// case-insensitive.
        /// </summary>
        private static readonly string MetricCollectionRegKey = @"HKEY_LOCAL_MACHINE\Software\Evritra\MetricCollectionSDK";
        private static readonly string MetricCollectionTestValue = "MetricTest";

        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes.
        /// </summary>
        private const long EVENT_LOG_SIZE = 20 * 1024 * 1024;    // 20MB

        public static string MachineId
        {
            get { return Settings.MachineId; }
        }

        public static string UserId
        {
            get { return Settings.UserId; }
        }

        /// <summary>
        /// Returns silently when the log has not been installed; the argument checks run only after
        /// that test. The caller's dictionary is changed in place. Dictionary.Add throws
        /// ArgumentException if it already has an assemblyName key, so passing the same dictionary
        /// twice fails on the second call.
        /// </summary>
        public static void LogEvent(string consumerName, Dictionary<string, string> eventData)
        {
            if (EventLog.Exists(EVENT_LOG))
            {
                if (String.IsNullOrEmpty(consumerName))
                {
                    throw new ArgumentNullException("consumerName", "Value cannot be null or an empty string");
                }

                if (eventData == null)
                {
                    throw new ArgumentNullException("eventData");
                }

                eventData.Add(ASSEMBLY_NAME_KEY, consumerName);

                // UploadEvents reverses both steps with Decompress and XmlString.ToDictionary.
                byte[] data = CompressedString.Compress(XmlString.FromDictionary(eventData));

                if (data != null)
                {
                    // The message text is just the consumer name; the real payload is the
                    // compressed bytes in the entry's Data. Event id and category are both 0.
                    EventLog.WriteEntry(EVENT_LOG, consumerName, EventLogEntryType.Information, 0, 0, data);
                }
            }
        }

        /// <summary>
        /// Can be run repeatedly. The log is created only when missing, and a leftover source of
        /// that name is removed first, because CreateEventSource throws if the source is already
        /// registered.
        /// </summary>
        public static void Install()
        {
            if (!EventLog.Exists(EVENT_LOG))
            {

                if (EventLog.SourceExists(EVENT_LOG))
                {
                    EventLog.DeleteEventSource(EVENT_LOG);
                }


                EventLog.CreateEventSource(EVENT_LOG, EVENT_LOG);


                // In circular mode the oldest entries are overwritten once 20 MB is reached, so
                // events not yet uploaded by then are lost.
                using (EventLogConfiguration eventLogConfiguration = new EventLogConfiguration(EVENT_LOG))
                {
                    eventLogConfiguration.LogMode = EventLogMode.Circular;
                    eventLogConfiguration.MaximumSizeInBytes = EVENT_LOG_SIZE;

                    eventLogConfiguration.SaveChanges();
                }
            }

            // Generated only once, as 32 hex digits without hyphens ("N" format), and kept on
            // later installs.
            if (String.IsNullOrEmpty(Settings.MachineId))
            {
                Settings.MachineId = Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// The log and the source are each checked before being removed, so calling this when
        /// nothing is installed does nothing.
        /// </summary>
        public static void Uninstall()
        {
            if (EventLog.Exists(EVENT_LOG))
            {
                EventLog.Delete(EVENT_LOG);
            }

            if (EventLog.SourceExists(EVENT_LOG))
            {
                EventLog.DeleteEventSource(EVENT_LOG);
            }
        }

        /// <summary>
        /// Entries are never deleted here, so every call walks the whole log. Each consumer's
        /// LastPostDate decides what is new. Example: with LastPostDate 10:00 and entries at 09:59,
        /// 10:00 and 10:01, only 10:01 is uploaded (the comparison is strict), and LastPostDate
        /// becomes 10:01.
        /// </summary>
        public static void UploadEvents()
        {
            Log.writeInformation("Entering", "UploadEvents");
            DateTime lastPostDate;

            // The indexer maps an assembly name to a consumer. A null result is tolerated below,
            // and its entries are skipped.
            Consumers consumers = new Consumers();

            using (EventLog log = new EventLog(EVENT_LOG))
            {
                if (log.Entries != null)
                {
                    foreach (EventLogEntry entry in log.Entries)
                    {
                        try
                        {
                            // Entries whose data is missing or not gzip throw here; the general
                            // catch logs them and moves on to the next entry.
                            string evtData = CompressedString.Decompress(entry.Data);

                            if (!String.IsNullOrEmpty(evtData))
                            {
                                Dictionary<string, string> eventData = XmlString.ToDictionary(evtData);
                                string assemblyName;

                                if (eventData.TryGetValue(ASSEMBLY_NAME_KEY, out assemblyName))
                                {
                                    eventData.Remove(ASSEMBLY_NAME_KEY);
                                }
                                else
                                {
                                    assemblyName = DEFAULT_CONSUMER_ASSEMBLY;
                                }
                                Log.writeInformation("fn = " + assemblyName, "UploadEvents");

                                if (!String.IsNullOrEmpty(assemblyName))
                                {
                                    ICustomerFeedbackConsumer consumer = consumers[assemblyName];
                                    Log.writeInformation("consumer = " + ((object)consumer ?? "null"), "UploadEvents");

                                    if (consumer != null)
                                    {
                                        string events;
                                        eventData.TryGetValue("events", out events);
                                        Log.writeInformation("Using event" + events, "UploadEvents");
                                        // Read for every entry, so progress recorded by an earlier
                                        // entry in this same pass applies to later ones.
                                        lastPostDate = consumer.LastPostDate;
                                        Log.writeInformation("lastPostDate = " + lastPostDate.ToString(), "UploadEvents");

                                        if (entry.TimeGenerated > lastPostDate)
                                        {
                                            // The eVar6 rewrite happens only here, just before an
                                            // upload, and never when the event is stored.
                                            UpdateDictionaryForNewSdkVersion(eventData);
                                            consumer.Upload(eventData);

                                            try
                                            {
                                                // Advanced after each successful upload, so a
                                                // failure on a later entry does not cause earlier
                                                // ones to be sent again. If the value cannot be
                                                // saved, the break ends the whole pass.
                                                consumer.LastPostDate = entry.TimeGenerated;
                                            }
                                            catch (Exception reccordedTimeExc)
                                            {
                                                Log.writeException("Exception recording timestamp of last event record processed.", Log.methodName(), reccordedTimeExc);
                                                break;
                                            }
                                        }

                                    }
                                }
                            }
                        }
                        catch (WebException webExc)
                        {
                            //this type of exception implies connection to the network web could be having issues
                            Log.writeException("Exception uploading event record.", Log.methodName(), webExc);
                            // A network error ends the pass. Because LastPostDate was not
                            // advanced, the failed entry is tried again on the next call. Any
                            // other exception skips only the current entry.
                            break;
                        }
                        catch (Exception exc)
                        {
                            // The timestamp is written in round-trip "o" format with the invariant
                            // culture, so the log text does not depend on machine settings.
                            string errorMessage = String.Format(CultureInfo.InvariantCulture, "Exception occcurred while processing event log record with timestamp {0}.  " +
                                "Record will be skipped.", entry.TimeGenerated.ToString("o", CultureInfo.InvariantCulture));
                            Log.writeException(errorMessage, Log.methodName(), exc);
                            //continue on
                        }
                    }
                }
            }
        }

        /// <summary>
        /// eVar6 is set to today's UTC date as MM/dd/yyyy, for example 03/07/&lt;year&gt;, but only
        /// when eVar2 is exactly "Y" or "N" (case-sensitive). When eVar2 is missing, TryGetValue
        /// leaves evVar2 null and nothing changes.
        /// </summary>
        private static void UpdateDictionaryForNewSdkVersion(Dictionary<string, string> eventData)
        {
            if (eventData != null)
            {
                string evVar2 = string.Empty;
                eventData.TryGetValue(eVar2, out evVar2);
                if (!string.IsNullOrEmpty(evVar2))
                {
                    if (evVar2.Equals("Y") || evVar2.Equals("N"))
                    {
                        // Now EVar6 is used to hold date, and previously used as a placeholder.  Update to current date.
                        // This should only occur on immediate upload.  Submitting via a batched event submission will not update this property.
                        eventData[eVar6] = DateTime.UtcNow.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only on HTTP 200 (OK). A 304 Not Modified, no internet connection, or any
        /// exception returns false and leaves the existing local file in place. Exceptions are
        /// logged, not thrown.
        /// </summary>
        public static bool DownloadSubscriptionFile()
        {
            bool retVal = false;

            try
            {

                if (ToolsInet.IsInternetAvailable())
                {
                    string metricCollectionSubscriptionFileUrl = ProdSubscriptionFileUrl;
                    Uri metricCollectionSubscriptionFileUri = null;

                    // A null user agent means the User-Agent header is not set.
                    FileDownloadHttp fileDownloader = new FileDownloadHttp(null);

                    FileDownloadInfoHttp fileDownloadInfo = null;
                    DateTime lastDateDownloaded = DateTime.MinValue;

                    // This folder and the path below it are the same location that
                    // ReadSubscriptionFile reads.
                    string downloadDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" +
                                MetricCollectionApplicationSubFolder;

                    string subscriptionFileInLocalDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                        @"\" + MetricCollectionApplicationSubFolder + @"\" + SubscriptionFileName;

                    // The test URL is used only when the DWORD MetricTest equals 1.
                    if (UseDevelopmentServer())
                    {
                        metricCollectionSubscriptionFileUrl = TestSubscriptionFileUrl;
                    }

                    // retrieve last date downloaded
                    string dtLastDownloaded = Registry.GetValue(MetricCollectionSDKRegKey, MetricCollectionSubscriptionLastDownloadedDate, null) as string;

                    if (!String.IsNullOrEmpty(dtLastDownloaded))
                    {
                        // Read as UTC and then sent as If-Modified-Since. The value was written
                        // with DateTime.ToString() and is parsed with the current culture, so the
                        // round trip depends on the culture staying the same.
                        lastDateDownloaded = DateTime.Parse(dtLastDownloaded, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    }

                    // if file doesn't exist here, then download

                    if (!File.Exists(subscriptionFileInLocalDir))
                    {
                        // Without a local copy the stored date is ignored, so the stored date
                        // cannot prevent fetching the file again.
                        lastDateDownloaded = DateTime.MinValue;
                    }

                    metricCollectionSubscriptionFileUri = new Uri(metricCollectionSubscriptionFileUrl);
                    // Passing true deletes the old file before writing the new one, because the
                    // downloader creates the file with FileMode.CreateNew.
                    fileDownloadInfo = fileDownloader.DownloadFile(metricCollectionSubscriptionFileUri, lastDateDownloaded, downloadDir, true);

                    if (fileDownloadInfo.HttpStatus == HttpStatusCode.OK &&
                        fileDownloadInfo.HttpStatus != null)
                    {
                        retVal = true;

                        // The date is stored only after a 200 response. It is the server's
                        // Last-Modified converted to UTC, not the local clock.
                        Registry.SetValue(MetricCollectionSDKRegKey, MetricCollectionSubscriptionLastDownloadedDate,
                            fileDownloadInfo.DateLastModified.ToString(), RegistryValueKind.String);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.writeException("General Exception in", "DownloadSubscriptionFile", exc);
            }

            return retVal;
        }

        /// <summary>
        /// Returns null when the file is absent. Deserialization errors are not caught and reach
        /// the caller. DTDs are prohibited and no XmlResolver is set, so no external resources are
        /// loaded while reading.
        /// </summary>
        public static MetricCollectionSubscription ReadSubscriptionFile()
        {
            MetricCollectionSubscription subscription = null;

            string subscriptionFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                            @"\" + MetricCollectionApplicationSubFolder + @"\" + SubscriptionFileName;


            if (File.Exists(subscriptionFile))
            {
                // deserialize
                using (TextReader textReader = new StreamReader(subscriptionFile))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(MetricCollectionSubscription));

                    if (xmlSerializer != null)
                    {
                        XmlReaderSettings readerSettings = new XmlReaderSettings();
                        readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                        readerSettings.XmlResolver = null;

                        subscription = (MetricCollectionSubscription)xmlSerializer.Deserialize(XmlReader.Create(textReader, readerSettings));
                    }

                    textReader.Close();
                }
            }

            return subscription;
        }

        /// <summary>
        /// The existing report suites are always cleared first. Passing null, or a subscription
        /// without AppList, therefore leaves the registry with no report suites. Null entries in
        /// AppList are logged and skipped.
        /// </summary>
        public static void PopluateRegistry(MetricCollectionSubscription xmlData)
        {

            // 1. delete the old keys
            ClearReportSuitesFromRegistry();

            // 2. build the new keys
            if (xmlData != null &&
                xmlData.AppList != null)
            {
                for (int index = 0; index < xmlData.AppList.Length; index++)
                {
                    if (xmlData.AppList[index] != null)
                    {
                        // Write to HKEY_LOCAL_MACHINE
                        BuildReportSuiteTree(xmlData.AppList[index], ReportSuitesRegistrySubKey);

                        // Decides from the pointer size of the process. A 32-bit process reports
                        // false, and its writes to the native path are already redirected into
                        // Wow6432Node by WOW64.
                        if (on64BitWindows())
                        {
                            // Write to HKEY_LOCAL_MACHINE (wow 32 bit version)
                            BuildReportSuiteTree(xmlData.AppList[index], ReportSuitesRegistrySubKey32Bit);
                        }
                    }
                    else
                    {
                        Log.writeError("AppList[" + index + "] is null", "PopulateRegistry");
                    }
                }
            }
            else
            {
                Log.writeError("MetricCollectionSubscription or list of apps (suites) is null", "PopulateRegistry");
            }
        }


        // note. this method will return RegistryKey null if an exception occurred
        // or if the key could not be opened or created

        private static RegistryKey OpenReportSuitesKey(string subKeyLocation)
        {
            RegistryKey reportSuitesKey = null;

            try
            {
                if (!String.IsNullOrEmpty(subKeyLocation))
                {
                    RegistryKey root = Registry.LocalMachine;

                    // Opened writable. If the key is missing, CreateSubKey creates it along with
                    // any missing parent keys. Writing under HKEY_LOCAL_MACHINE needs
                    // administrative rights; otherwise the exception is logged and null is
                    // returned.
                    reportSuitesKey = root.OpenSubKey(subKeyLocation, true);


                    if (reportSuitesKey == null)
                    {
                        reportSuitesKey = root.CreateSubKey(subKeyLocation);
                    }

                    if (reportSuitesKey == null)
                    {
                        Log.writeError("Unable to create or open SubKey: " + subKeyLocation, "OpenReportSuitesKey");
                    }
                }
                else
                {
                    Log.writeError("subKeyLocation is null or empty", "OpenReportSuitesKey");
                }
            }
            catch (Exception exc)
            {
                Log.writeException("Exception occurred in", "OpenReportSuitesKey", exc);
            }

            return reportSuitesKey;
        }

        /// <summary>
        /// Creates a subkey named after reportSuiteId with a DWORD ReportMetrics value. The value
        /// is 0 only when reportMetrics equals "false" (case-insensitive); "False" gives 0, while
        /// "no" or "" give 1. A null reportMetrics throws here, and BuildReportSuiteTree logs it.
        /// The caller must close the returned key.
        /// </summary>
        private static RegistryKey CreateReportSuiteKey(RegistryKey parentKey, App reportSuite)
        {
            RegistryKey key = null;

            if (parentKey != null && reportSuite != null)
            {
                if (!String.IsNullOrEmpty(reportSuite.reportSuiteId))
                {
                    key = parentKey.CreateSubKey(reportSuite.reportSuiteId);


                    if (key != null)
                    {
                        int value = 1;

                        if (reportSuite.reportMetrics.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                        {
                            value = 0;
                        }

                        key.SetValue(ReportMetricsValueName, value, RegistryValueKind.DWord);
                    }
                    else
                    {
                        Log.writeError("Unable to create Key: " + reportSuite.reportSuiteId, "CreateReportSuiteKey");
                    }
                }
                else
                {
                    Log.writeError("reportSuiteId is null or empty", "CreateReportSuiteKey");
                }
            }
            else
            {
                Log.writeError("reportSuiteId is null or empty", "CreateReportSuiteKey");
            }

            return key;
        }

        /// <summary>
        /// Exceptions are logged, not rethrown, so one bad App does not stop PopluateRegistry from
        /// writing the rest. Both keys opened here are closed before returning.
        /// </summary>
        private static void BuildReportSuiteTree(App reportSuite, string subKeyLocation)
        {
            RegistryKey reportSuitesKey = null;

            try
            {
                if (reportSuite != null)
                {

                    reportSuitesKey = OpenReportSuitesKey(subKeyLocation);

                    if (reportSuitesKey != null)
                    {
                        RegistryKey reportSuiteKey = CreateReportSuiteKey(reportSuitesKey, reportSuite);

                        if (reportSuiteKey != null)
                        {
                            CreateReportSuiteSettingsTree(reportSuiteKey, reportSuite.SettingList);
                            reportSuiteKey.Close();
                        }

                    }
                }
                else
                {
                    Log.writeError("reportSuite (argument) is null", "BuildReportSuiteTree");
                }
            }
            catch (Exception exc)
            {
                Log.writeException("Exception occurred in", "BuildReportSuiteTree", exc);
            }
            finally
            {
                if (reportSuitesKey != null)
                {
                    reportSuitesKey.Close();
                }
            }
        }

        /// <summary>
        /// Each setting becomes a REG_SZ value under the Settings key. Entries with an empty key or
        /// a null value are logged and skipped. If a key appears twice, the later value replaces
        /// the earlier one.
        /// </summary>
        private static void AddSettingsToReportSuite(RegistryKey settingsKey, Setting[] settingList)
        {
            if (settingsKey != null && settingList != null)
            {
                for (int index = 0; index < settingList.Length; index++)
                {
                    if (settingList[index] != null)
                    {
                        if (!String.IsNullOrEmpty(settingList[index].Key) && settingList[index].Value != null)
                        {
                            settingsKey.SetValue(settingList[index].Key, settingList[index].Value, RegistryValueKind.String);
                        }
                        else
                        {
                            Log.writeError("Key is null or empty, or Value is null in settingList: index = " + index, "CreateReportSuiteSettingsTree");
                        }
                    }
                    else
                    {
                        Log.writeError("settingsList[" + index + "] is null", "CreateReportSuiteSettingsTree");
                    }
                }

            }
            else
            {
                Log.writeError("reportSuiteKey or settingList is null", "AddSettingsToReportSuite");
            }
        }

        /// <summary>
        /// The Settings subkey is created only when there is at least one setting, so an empty list
        /// leaves no empty subkey behind.
        /// </summary>
        private static void CreateReportSuiteSettingsTree(RegistryKey reportSuiteKey, Setting[] settingList)
        {
            if (reportSuiteKey != null && settingList!=null)
            {
                if (settingList.Length > 0)
                {
                    RegistryKey settingsKey = reportSuiteKey.CreateSubKey(ReportMetricsSettingsKeyName);

                    if (settingsKey != null)
                    {
                        AddSettingsToReportSuite(settingsKey, settingList);
                        settingsKey.Close();
                    }
                }

            }
            else
            {
                Log.writeError("Argument null", "CreateReportSuiteSettingsTree");
            }
        }

        /// <summary>
        /// The ReportSuites subtree is deleted in both registry views. Its existence is checked
        /// first because DeleteSubKeyTree(string) throws when the subkey is missing.
        /// </summary>
        private static void ClearReportSuitesFromRegistry()
        {

            RegistryKey ssdkRegistryKey = null;
            RegistryKey ssdkRegistryKey32Bit = null;

            try
            {

                RegistryKey root = Registry.LocalMachine;

                // 32 bit (native on 32 bit windows; registry redirected on 64 bit windows)

                ssdkRegistryKey = root.OpenSubKey(MetricCollectionSDKRegistrySubKey, true);

                if ((ssdkRegistryKey != null) && doesSubKeyExist(ssdkRegistryKey, ReportSuitesRegKeyName))
                {
                    ssdkRegistryKey.DeleteSubKeyTree(ReportSuitesRegKeyName);
                }

                // if 64 bit windows, delete the 32-bit (Wow6432Node) portion of the registry as well
                if (on64BitWindows())
                {
                    ssdkRegistryKey32Bit = root.OpenSubKey(MetricCollectionSDKRegistrySubKey32Bit, true);

                    if ((ssdkRegistryKey32Bit != null) && doesSubKeyExist(ssdkRegistryKey32Bit, ReportSuitesRegKeyName))
                    {
                        ssdkRegistryKey32Bit.DeleteSubKeyTree(ReportSuitesRegKeyName);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.writeException("Exception occurred in", "ClearReportSuitesFromRegistry", exc);
            }
            finally
            {
                if (ssdkRegistryKey != null)
                {
                    ssdkRegistryKey.Close();
                }
                if (ssdkRegistryKey32Bit != null)
                {
                    ssdkRegistryKey32Bit.Close();
                }

            }
        }

        /// <summary>
        /// Opens the child read-only and closes it right away. Any exception counts as not
        /// existing.
        /// </summary>
        private static bool doesSubKeyExist(RegistryKey parentKey, string subKeyName)
        {
            bool retVal = false;

            try
            {
                if (parentKey != null && !string.IsNullOrEmpty(subKeyName))
                {
                    RegistryKey childKey = parentKey.OpenSubKey(subKeyName);

                    if (childKey != null)
                    {
                        // subkey exists
                        retVal = true;

                        childKey.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                Log.writeException("Exception in", "doesSubKeyExist", exc);
            }

            return retVal;
        }

        private static bool on64BitWindows()
        {
            // A pointer size of 8 bytes means a 64-bit process, whatever the operating system.
            bool retVal = (IntPtr.Size == 8);

            return retVal;
        }

        private static bool UseDevelopmentServer()
        {
            bool retVal = false;

            // Registry.GetValue returns the default 0 when the value is missing, and null when the
            // key itself is missing.
            object metricSubscriptionMode = Registry.GetValue(MetricCollectionRegKey, MetricCollectionTestValue, 0);
            if (metricSubscriptionMode != null)
            {
                // Only a DWORD is boxed as int. A string value such as "1" gives a null mode, so
                // the production URL is used.
                int? mode = metricSubscriptionMode as int?;
                if (mode.HasValue && 1 == mode.Value)
                {
                    retVal = true;
                }
            }

            return retVal;
        }
    }
}
