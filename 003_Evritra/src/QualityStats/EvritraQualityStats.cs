/*
 * Collects usage events from a host application, adds device, application and session fields to
 * them, and sends them to Adobe from background workers, keeping unsent events in a text-file
 * cache. Each public logging call builds a string dictionary and passes it to ThreadedLogEvent,
 * which starts a BackgroundWorker. The worker's DoWork runs Initialize if needed, checks the
 * subscription settings and the user's opt-in, and sends through AdobeTransmitter. After a
 * successful send it drains the per-user and shared caches. Two static named mutexes are shared by
 * instances and processes: one serializes Initialize, and the other lets one thread at a time
 * drain a cache while the rest skip it. Cancel flags the running workers and signals an event that
 * cuts their pauses short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;

using Evritra.QualityStats.Services;
using Evritra.QualityStats.Services.ActiveDirectory;
using Evritra.QualityStats.Services.EventOfflineCache;
using Evritra.QualityStats.Services.Settings;
using Evritra.QualityStats.Services.SystemInfo;
using Evritra.QualityStats.Services.SubscriptionCache;
using Evritra.QualityStats.Services.ConversionManager;
using Evritra.QualityStats.Services.FileAndDirectroryPermissions;
using Evritra.QualityStats.Services.SessionManagement;
using Evritra.QualityStats.CoreTypes;
using FileDownloader = Evritra.QualityStats.Services.FileDownloader;

using Evritra.Tools.OmnitureTransmitter;
using Evritra.Tools.Logging; //logger

namespace Evritra.QualityStats
{
    /// <summary>
    /// An object used to log events to Adobe.
    /// </summary>
    public sealed class EvritraQualityStats : IEvritraQualityStats
    {
        #region Private Constants
        /// <summary>
        /// TransmitCache pauses when the index of the record just sent is a multiple of this value,
        /// and the pause is cut short by Cancel.
        /// </summary>
        const int PauseAfterRecords = 10;   // number of records to transmit before resting
        const int PauseTime = 100;          // How long to rest for
        /// <summary>
        /// Name of the machine-wide mutex that Initialize waits on, so only one caller in any
        /// process downloads the files at a time.
        /// </summary>
        const string InitializeGuid = "7A62E6A1-AC1C-444B-92E5-4D9444AD330C";
        /// <summary>
        /// Name of the machine-wide mutex that TransmitCache tries without waiting, so at most one
        /// thread drains a cache at once.
        /// </summary>
        const string TransmitCacheGuid = "135CC0D7-9FAF-48C6-986C-9F6998A0955E";

        #endregion // Private Constants
        #region Private Fields

        /// <summary>
        /// Built from appName alone, so every user of the machine shares this folder; it holds the
        /// logs, subscription, settings and the shared cache.
        /// </summary>
        private readonly String _qualityStatsSystemDataFolder;
        /// <summary>
        /// Per-user folder under LocalApplicationData; it holds the user settings and the cache
        /// that new unsent events go to.
        /// </summary>
        private readonly String _qualityStatsUserDataFolder;

        /// <summary>
        /// Used to send to Adobe Servers
        /// </summary>
        private readonly AdobeTransmitter _adobeTransmitter;
        private readonly ISystemSettingsManager _systemSettingsManager;
        private readonly IUserSettingsManager _userSettingsManager;
        private readonly IEventCacheProvider _offlineCacheManager;
        /// <summary>
        /// Cache in the system data folder. This class only reads and drains it in TransmitCache,
        /// and new failed events go to _offlineCacheManager instead.
        /// </summary>
        private readonly IEventCacheProvider _Version10offlineCacheManager;
        private readonly ISubscriptionManager _subscriptionManager;
        private readonly IConversionManager _conversionManager;
        /// <summary>
        /// Null until Initialize runs; LogEventToAdobe and ResetSession read it, so they depend on
        /// Initialize having run first.
        /// </summary>
        private ApplicationSession _applicationSession;

        /// <summary>
        /// Becomes true only when Initialize finishes with no error flags, so any failed download
        /// makes later calls try Initialize again.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Static, and opened by the first instance in the process; every instance shares that
        /// handle to the same named kernel object.
        /// </summary>
        private static Mutex _TransmitCacheLock = null;
        /// <summary>
        /// Serializes the body of Initialize across instances and processes; it is held for the
        /// length of both downloads.
        /// </summary>
        private static Mutex _InitializeLock = null;
        /// <summary>
        /// Holds workers that are still running, so Cancel can reach them. The completion handler
        /// removes each worker from another thread, so every use of the list locks it.
        /// </summary>
        private readonly List<BackgroundWorker> _threadPool = null;
        /// <summary>
        /// Set by SetUserOptInState and read by GetOptInSettingLocation. It lives only for this
        /// instance and is not stored.
        /// </summary>
        private bool _userChangedSetting = false;
        /// <summary>
        /// Overwritten in the constructor. Every timestamp from GetDateTimeNow reuses this captured
        /// offset.
        /// </summary>
        private string _currentTimeZoneOffset = "+00:00";
        /// <summary>
        /// Set by Cancel and waited on in Pause. Because it auto-resets, one Set releases one
        /// waiter and that waiter consumes it.
        /// </summary>
        AutoResetEvent threadKilledEvent = new AutoResetEvent(false);

        #endregion // Private Fields
        #region Constructor Section

        /// <summary>
        /// This is the base constructor of the EvritraQualityStats class.
        /// </summary>
        public EvritraQualityStats(String appName, string appVersion, string reportSuite, bool debug = false, String appID = null)
        {
            this.Debug = debug;

            SystemInfo sysInfo = new SystemInfo(true);
            Logger.LogSeverity severity = Logger.LogSeverity.Error;

            bool mutexWasCreated = false;

            System.Security.AccessControl.MutexSecurity mutexSecruity = new System.Security.AccessControl.MutexSecurity();

            // Validation runs before any mutex is opened or folder created, so a rejected call
            // leaves nothing behind.
            if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(reportSuite) || string.IsNullOrEmpty(appVersion))
            {
                throw new ArgumentNullException(ErrorMessages.RequiredFieldIsEmpty);
            }

            // Grants full control to the World SID so that processes running under any account can
            // open the same named mutexes.
            System.Security.AccessControl.MutexAccessRule mutexRule = new System.Security.AccessControl.MutexAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
            mutexSecruity.AddAccessRule(mutexRule);
            // The ?? assignment means only the first instance in the process opens each mutex, and
            // later instances reuse the static handle.
            _InitializeLock = _InitializeLock ?? new Mutex(false, InitializeGuid, out mutexWasCreated, mutexSecruity);
            _TransmitCacheLock = _TransmitCacheLock ?? new Mutex(false, TransmitCacheGuid, out mutexWasCreated, mutexSecruity);

            // Dump events if in debug mode
            if (debug)
            {
                // If we are debugging lets dump debug messages
                severity = Logger.LogSeverity.Information;
            }

            // populate the current time zone offset
            _currentTimeZoneOffset = GetCurrentTimeZoneOffset();

            // The template receives only appName, so different users of one application resolve to
            // the same system folder.
            this._qualityStatsSystemDataFolder = String.Format(Constants.SystemDataFolderTemplate, appName);
            // The template receives the user's LocalApplicationData path and appName, so each
            // Windows user gets a separate folder.
            this._qualityStatsUserDataFolder = String.Format(Constants.UserDataFolderTemplate, System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), appName);

            this.AppName = appName;
            this.AppVersion = appVersion;
            this.ReportSuite = reportSuite;
            // These setters replace null or empty values from SystemInfo with
            // Constants.UnknownString; Country and Locale are stored as they come.
            this.Mtm = sysInfo.modelNumber;
            this.Brand = sysInfo.brand;
            this.SubBrand = sysInfo.subbrand;
            this.Family = sysInfo.family;
            this.Country = sysInfo.country;
            this.Locale = sysInfo.locale;

            // Post back to Adobe Servers
            this._adobeTransmitter = new AdobeTransmitter(reportSuite, this._qualityStatsSystemDataFolder, debug);
            this._systemSettingsManager = new SystemSettingsManager(this._qualityStatsSystemDataFolder);
            this._userSettingsManager = new UserSettingsManager(this._qualityStatsUserDataFolder);
            this._subscriptionManager = new SubscriptionManager(this._qualityStatsSystemDataFolder);
            // New events that cannot be sent are added here, so the queue is per user.
            this._offlineCacheManager = new TextFileCache(this._qualityStatsUserDataFolder, 10000000L);
            // This cache points at the shared system folder, so its contents are visible to every
            // user's instance.
            this._Version10offlineCacheManager = new TextFileCache(this._qualityStatsSystemDataFolder, 10000000L);
            this._conversionManager = new ConversionManager(this._qualityStatsSystemDataFolder, appName, appVersion);

            _threadPool = new List<BackgroundWorker>();

            // Setup the logger
            Logger.Setup(severity, Constants.ErrorLogFileName);
            // Logger settings are static, so each new instance redirects logging to its own system
            // folder.
            Logger.LogDirectory = _qualityStatsSystemDataFolder;
            Logger.IsLoggingEnabled = true;

            // The shared folder is made modifiable by all users so that instances running under
            // other accounts can write to it. Initialize repeats these checks in case the folders
            // were removed after construction.
            if (!System.IO.Directory.Exists(this._qualityStatsSystemDataFolder))
            {
                // Create System Data folder
                System.IO.Directory.CreateDirectory(this._qualityStatsSystemDataFolder);
                // and enable anyone to modify it
                PermissionManager.SetDirectoryModifyByAll(_qualityStatsSystemDataFolder);
            }

            if (!System.IO.Directory.Exists(this._qualityStatsUserDataFolder))
            {
                // Create User Data folder
                System.IO.Directory.CreateDirectory(this._qualityStatsUserDataFolder);
            }
        }

        /// <summary>
        /// Used to determine whether to default to opted in or out.
        /// 
        /// OptedOut ONLY is done if the user is in a specific country
        /// 
        /// returns false if the user is in a specific country
        /// returns true by default
        /// </summary>
        /// <returns></returns>
        public static bool GetDefaultOptInState()
        {
            bool optedIn = true;
            // Equals with a null argument returns false, so an unknown region keeps the default of
            // opted in.
            string region = CountryInfo.GetUsersTwoLetterCountryCode();

            // find the users country
            string result = OptOutCountryList.FirstOrDefault(x => x.Equals(region, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(result))
            {
                // If we found the country, we opt the user out by default
                optedIn = false;
            }

            return optedIn;
        }

        #endregion Constructor Section

        #region Public Methods
        #region Initialization
        /// <summary>
        /// Lowercase two-letter codes that GetDefaultOptInState compares without regard to case.
        /// </summary>
        private static List<string> OptOutCountryList = new List<string>() {"am","at","au","az","be","bg","by","ca","cy","cz","de","dk","ee","es","fi","fr","gb","gr","hr","hu","ie","it","kz","kg","lt","lu","lv","pl","pt","md","mt","my","nl","ro","ru","se","si","sk","tj","uz"};

        /// <summary>
        /// The values are single bits, so Initialize can OR them together; for example, failures of
        /// both downloads give 1 | 4 = 5.
        /// </summary>
        public class ErrorFlags
        {
            public const int UnableToDownloadSubscriptionFile = 1;
            public const int UnableToLoadSettingsFile = 2;
            public const int UnableToLoadConversionFile = 4;
        }

        /// <summary>
        /// This will initialize the Quality Stats.
        /// </summary>
        /// <returns>Error Codes
        /// 1 Unable to download subscription file
        /// 2 Unable to load settings file
        /// 4 Unable to load conversion file
        /// </returns>
        public Int32 Initialize()
        {
            // Accumulates the ErrorFlags bits; 0 means both downloads counted as successes.
            Int32 returnValue = 0;
            bool lockHeld = false;

            try
            {
                // Blocks until no other process or instance is initialising. An
                // AbandonedMutexException from a crashed holder falls through to the catch, with
                // the mutex held.
                lockHeld = true;
                // The flag is set before the wait because an AbandonedMutexException still leaves
                // this thread owning the mutex, and the finally block must release it.
                _InitializeLock.WaitOne();

                if (!this._initialized)
                {
                    // Repeats the constructor's folder setup, in case the folders were deleted
                    // while the instance was alive.
                    if (!System.IO.Directory.Exists(this._qualityStatsSystemDataFolder))
                    {
                        // Create System Data folder
                        System.IO.Directory.CreateDirectory(this._qualityStatsSystemDataFolder);
                        // and enable anyone to modify it
                        PermissionManager.SetDirectoryModifyByAll(_qualityStatsSystemDataFolder);
                    }

                    if (!System.IO.Directory.Exists(this._qualityStatsUserDataFolder))
                    {
                        // Create User Data folder
                        System.IO.Directory.CreateDirectory(this._qualityStatsUserDataFolder);
                    }

                    Logger.Log(Logger.LogSeverity.Information, "Beginning to initialize");
                    // Try to download the subscription file
                    var returnResult = this.DownloadSubscriptionFile();
                    // Only these three results set the flag; every other result of the download
                    // counts as a success.
                    if (returnResult == FileDownloader.DownloadSubscriptionFileResult.Failed || returnResult == FileDownloader.DownloadSubscriptionFileResult.ServerCannotBeFound || returnResult == FileDownloader.DownloadSubscriptionFileResult.Untrusted)
                    {
                        returnValue |= ErrorFlags.UnableToDownloadSubscriptionFile;
                    }

                    // Try to download the conversion file
                    returnResult = this.DownloadConversionFile();
                    // The conversion download reports with the same result enum as the
                    // subscription download, so the same three values count as failure.
                    if (returnResult == FileDownloader.DownloadSubscriptionFileResult.Failed || returnResult == FileDownloader.DownloadSubscriptionFileResult.ServerCannotBeFound || returnResult == FileDownloader.DownloadSubscriptionFileResult.Untrusted)
                    {
                        returnValue |= ErrorFlags.UnableToLoadConversionFile;
                    }

                    // A new session is created on each pass through this branch, so a retry after
                    // a failed download replaces the earlier session.
                    this._applicationSession = new ApplicationSession(_subscriptionManager, _userSettingsManager);

                    // For example, if only the subscription download fails, returnValue is 1 and
                    // _initialized stays false. The next GetSettings call or worker then runs the
                    // downloads again.
                    if (returnValue == 0)
                    {
                        this._initialized = true;
                    }
                }

                _InitializeLock.ReleaseMutex();
                // Cleared after the normal release so the finally block does not release the mutex
                // a second time.
                lockHeld = false;
            }
            catch (Exception ex)
            {
                // The exception is swallowed and the flags gathered so far are returned; a failure
                // in this path can still return 0.
                Logger.Log(Logger.LogSeverity.Information, "Exception thrown in Initialize: {0}", ex.Message);
            }
            finally
            {
                // Releases the mutex when an exception skipped the release above.
                if (lockHeld)
                {
                    _InitializeLock.ReleaseMutex();
                }
            }

            return returnValue;
        }

        public void Cancel()
        {
            // The list is locked because RunWorkerCompleted removes workers from another thread
            // while this loop enumerates it.
            lock (_threadPool)
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering: {0}, {1} Threads need killing", "Cancel", _threadPool.Count);
                if (_threadPool != null && _threadPool.Any())
                {
                    foreach (BackgroundWorker thread in _threadPool)
                    {
                        // CancelAsync only sets CancellationPending. A worker notices it in
                        // TransmitCache before each record, and stops then.
                        thread.CancelAsync();
                    }
                }
            }
            // Signal that we are exiting so the threads stop trying to push data to Adobe
            if (threadKilledEvent != null)
            {
                // This wakes a worker sleeping in Pause so that it writes its unsent records back
                // to the cache instead of waiting out the pause.
                threadKilledEvent.Set();
            }
        }

        /// <summary>
        /// This will reset the session, causing a new session id to be generated
        /// </summary>
        public void ResetSession()
        {
            // _applicationSession is created by Initialize, so this needs Initialize to have run
            // on this instance first.
            _applicationSession.ResetSession();
        }

        /// <summary>
        /// This function will return the configured settings for the selected report suite, if any were applied
        /// </summary>
        public Dictionary<string, string> GetSettings()
        {
            Dictionary<string, string> returnValue = new Dictionary<string, string>();
            // Initialize runs lazily here, and its error flags are ignored, so the result reflects
            // whatever the subscription manager holds, even after a failed download.
            if (!_initialized)
            {
                Initialize();
            }

            if (_subscriptionManager != null)
            {
                // Settings are looked up for this instance's report suite; with no subscription
                // manager an empty dictionary is returned.
                returnValue = _subscriptionManager.GetSettings(this.ReportSuite);
            }
            return returnValue;
        }

        /// <summary>
        /// This function will set the user's opt in state 
        /// </summary>
        public void SetUserOptInState(bool optedIn)
        {
            // This makes GetOptInSettingLocation report a user-setting reason when the
            // subscription file does not decide.
            _userChangedSetting = true;
            _userSettingsManager.UserOptedIn = optedIn;

            // if the user is opting out then delete the cache if we have one
            if (optedIn == false)
            {
                // Only the per-user cache is cleared; the shared cache in the system folder is
                // left as it is.
                _offlineCacheManager.ClearCache();
            }
        }

        /// <summary>
        /// This will send the Quality Stats Entry to the REST path in a Background Thread, returning control immediately.
        /// </summary>
        public Int32 trackEvent(String eventCategory, String eventAction, String eventLabel, Int32 value, Dictionary<string, string> eventData, EventPriority priority = EventPriority.Normal)
        {
            int returnValue = 0;

            // The dictionary is passed on with formatting enabled, so the worker adds the standard
            // fields to this same dictionary object. The call always returns 0 at once, whatever
            // happens on the worker.
            ThreadedLogEvent(eventData, true);

            return returnValue;
        }

        /// <summary>
        /// This function will return whether Metrics are being sent
        /// </summary>
        public bool AreMetricsEnabled()
        {
            // Metrics are on only when the subscription enables usage statistics for this report
            // suite and the user is opted in.
            bool returnValue = _subscriptionManager.DataCollectionEnabled(this.ReportSuite, Constants.ADConstants.ReportUsageStatistics) && _userSettingsManager.UserOptedIn;
            return returnValue;
        }

        /// <summary>
        /// This function will return where the opt in setting comes from
        /// </summary>
        public CoreTypes.SettingReason GetOptInSettingLocation()
        {
            CoreTypes.SettingReason returnValue = _subscriptionManager.DataCollectionGetLocation(this.ReportSuite, Constants.ADConstants.ReportUsageStatistics);
            // The subscription's answer wins. A user-setting reason is reported only when the
            // subscription gives NotSet and SetUserOptInState was called on this instance.
            if (returnValue == SettingReason.NotSet && _userChangedSetting)
            {
                if (_userSettingsManager.UserOptedIn)
                {
                    returnValue = SettingReason.EnabledByUserSetting;
                }
                else
                {
                    returnValue = SettingReason.DisabledByUserSetting; 
                }
            }

            return returnValue;
        }

        /// <summary>
        /// This function will return if the user can change whether Metrics are being sent
        /// </summary>
        public bool CanUserChangeOptinSetting()
        {
            // The user may change the setting unless the subscription marks it as set by an
            // administrator or by Evritra.
            bool returnValue = !_subscriptionManager.DataCollectionSetByAdminOrEvritra(this.ReportSuite, Constants.ADConstants.ReportUsageStatistics);
            return returnValue;
        }

        #region Information

        public String AppName { get; private set; }

        public bool Debug { get; private set; }

        public String AppVersion { get; private set; }

        public String ReportSuite { get; private set; }

        /// <summary>
        /// Mtm, Brand, SubBrand and Family share one rule: a null or empty value is stored as
        /// Constants.UnknownString, so the getters return null only before the first set.
        /// </summary>
        public String Mtm
        {
            get
            {
                return _mtm;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    _mtm = Constants.UnknownString;
                }
                else
                {
                    _mtm = value;
                }
            }
        }

        public String Brand 
        {
            get
            {
                return _brand;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    _brand = Constants.UnknownString;
                }
                else
                {
                    _brand = value;
                }
            }
        }

        public String SubBrand 
        {
            get
            {
                return _subbrand;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    _subbrand = Constants.UnknownString;
                }
                else
                {
                    _subbrand = value;
                }
            }
        }

        public String Family 
        {
            get
            {
                return _family;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    _family = Constants.UnknownString;
                }
                else
                {
                    _family = value;
                }
            }
        }

        /// <summary>
        /// No substitution is made here, so Country and Locale can hold null or empty values from
        /// SystemInfo.
        /// </summary>
        public String Country { get; private set; }

        public String Locale { get; private set; }

        private string _mtm = null;
        private string _brand = null;
        private string _subbrand = null;
        private string _family = null;
        #endregion Information

        #endregion Initialization
        #region IEvritraQualityStats Methods

        public void LogEvent(String consumerName, Dictionary<string, string> eventData)
        {
            // Formatting is off, so the event is sent without the standard visitor, device and
            // session fields being added; consumerName is not read.
            ThreadedLogEvent(eventData, false);
        }

        public void LogEvent(int eventId, eVarElement[] eVars, EventPriority priority = EventPriority.Normal)
        {
            Logger.Log(Logger.LogSeverity.Information, "Logging event{0}", eventId);
            // Make an empty list of eLists (only used in normal events)
            eListElement[] eLists = new eListElement[0];

            LogEvent(eventId, eVars, eLists, priority);
        }

        public void LogEvent(int eventId, eVarElement[] eVars, eListElement[] eLists, EventPriority priority = EventPriority.Normal)
        {
            Logger.Log(Logger.LogSeverity.Information, "Logging event{0}", eventId);
            // The call throws only when both arrays are null; either one alone may be null.
            if (eVars == null && eLists == null)
            {
                throw new ArgumentNullException();
            }

            Dictionary<string, string> events = new Dictionary<string, string>();
            // The key is eventBase followed by the decimal id; for example, eventId 12 gives
            // eventBase + "12".
            events[Constants.events] = Constants.eventBase + eventId;
            
            // priority
            events[Constants.priority] = priority.ToString();

            // Add eVars
            if (eVars != null && eVars.Any())
            {
                for (int i = 0; i < eVars.Length; i++)
                {
                    // Keys come from each element's Number. When two elements share a number, the
                    // later value overwrites the earlier one.
                    events[Constants.eVarBase + eVars[i].Number] = eVars[i].Value;
                }
            }

            // Add eLists
            if (eLists != null && eLists.Any())
            {
                for (int i = 0; i < eLists.Length; i++)
                {
                    // Null entries are skipped but still use up their position; for example, [a,
                    // null, c] produces keys eListBase + "1" and eListBase + "3".
                    if (eLists[i] != null)
                    {
                        // The element's values are joined with commas, so the values "x" and "y"
                        // become "x,y".
                        events[Constants.eListBase + (i + 1)] = string.Join(",", eLists[i].Values.ToArray());
                    }
                }
            }

            ThreadedLogEvent(events, true);
        }

        #endregion // IEvritraQualityStats Methods
        #endregion // Public Methods
        #region Private Methods

        private FileDownloader.DownloadSubscriptionFileResult DownloadSubscriptionFile()
        {
            var returnResult = FileDownloader.DownloadSubscriptionFileResult.Success;

            try
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering DownloadSubscriptionFile");
                DateTime lastModified = _systemSettingsManager.SubscriptionFileLastModified;
                DateTime lastChecked = _systemSettingsManager.SubscriptionFileLastChecked;

                // The manager receives the stored timestamps by ref and may update them. Only the
                // new lastModified is stored, and only after a Success.
                returnResult = _subscriptionManager.DownloadSubscriptionFile(ref lastModified, ref lastChecked);

                // When the server cannot be found, the last-checked time stays as it was, so the
                // check counts as not having happened.
                if (returnResult != FileDownloader.DownloadSubscriptionFileResult.ServerCannotBeFound)
                {
                    _systemSettingsManager.SubscriptionFileLastChecked = System.DateTime.Now;
                    if (returnResult == FileDownloader.DownloadSubscriptionFileResult.Success)
                    {
                        _systemSettingsManager.SubscriptionFileLastModified = lastModified;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in DownloadSubscriptionFile {0}", ex.Message);
                // Any exception is mapped to Failed, which Initialize treats as a failed download.
                returnResult = FileDownloader.DownloadSubscriptionFileResult.Failed;
            }
           
            return returnResult;
        }

        private FileDownloader.DownloadSubscriptionFileResult DownloadConversionFile()
        {
            var returnResult = FileDownloader.DownloadSubscriptionFileResult.Success;

            try
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering DownloadConversionFile");
                DateTime lastModified = _systemSettingsManager.ConversionFileLastModified;
                DateTime lastChecked = _systemSettingsManager.ConversionFileLastChecked;

                // Follows the same timestamp rules as DownloadSubscriptionFile, using the
                // conversion file's own pair of settings.
                returnResult = _conversionManager.DownloadConversionFile(ref lastModified, ref lastChecked);

                if (returnResult != FileDownloader.DownloadSubscriptionFileResult.ServerCannotBeFound)
                {
                    _systemSettingsManager.ConversionFileLastChecked = System.DateTime.Now;
                    if (returnResult == FileDownloader.DownloadSubscriptionFileResult.Success)
                    {
                        _systemSettingsManager.ConversionFileLastModified = lastModified;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception occurred in DownloadSubscriptionFile");
                returnResult = FileDownloader.DownloadSubscriptionFileResult.Failed;
            }

            return returnResult;
        }

        private string GetCurrentTimeZoneOffset()
        {
            string returnValue = "+00:00";

            TimeZone curTimeZone = System.TimeZone.CurrentTimeZone;

            // The offset with its sign, in hours and minutes, for example "+05:30" or "-05:00".
            TimeSpan offset = curTimeZone.GetUtcOffset(DateTime.Now);
            // The custom hh\:mm format drops the sign of a TimeSpan, so the sign is added by hand;
            // an offset of -4:30 gives "-" + "04:30" = "-04:30".
            returnValue = (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");

            return returnValue;
        }

        /// <summary>
        /// Every call starts a new BackgroundWorker, so events are sent in parallel and their order
        /// of arrival at the server can vary.
        /// </summary>
        private void ThreadedLogEvent(Dictionary<String, String> eventData, Boolean formatData)
        {
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "ThreadedLogEvent");

            try
            {
                var worker = new BackgroundWorker();
                BackgroundWorkerParameters param = new BackgroundWorkerParameters(eventData, formatData);

                // Setup background worker
                worker.WorkerSupportsCancellation = true;
                worker.DoWork += new DoWorkEventHandler(backgroundTransmitter_DoWork);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundTransmitter_RunWorkerCompleted);

                // Workers are added from the caller's thread and removed in RunWorkerCompleted.
                lock (_threadPool)
                {
                    // The worker is listed before it starts, so Cancel can reach it even when it
                    // finishes at once.
                    _threadPool.Add(worker);
                }

                // Send parameters to worker thread
                worker.RunWorkerAsync(param);
            }
            catch (Exception ex)
            {
                // Failures to start a worker are only logged, and the event is dropped.
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in " + ex.Source, ex.TargetSite.ToString());
            }
        }

        /// <summary>
        /// This will log the event to the cache handler
        /// </summary>
        /// <param name="eventData">Critial information send to Adobe</param>
        /// <returns>True if the event is logged successfully</returns>
        private bool LogEventToAdobe(Dictionary<string, string> eventData, bool formatData)
        {
            bool returnValue = false;

            if (eventData != null)
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "LogEventToAdobe");

                // Formatting writes the standard fields into the caller's dictionary, replacing
                // any value the caller gave for those keys.
                if (formatData)
                {
                    string userId = Settings.UserId;
                    string date = GetDateTimeNow();
                    eventData[Constants.visitorID] = userId;
                    eventData[Constants.eVar1] = userId;                 //UserId
                    eventData[Constants.eVar2] = (Debug) ? "Y" : "N";       //DebugFlag
                    eventData[Constants.eVar3] = AppName;                //PartnerID
                    eventData[Constants.eVar4] = date;                   //Date (server date/time the event was logged)
                    eventData[Constants.eVar5] = AppVersion;             //PartnerVersion
                    eventData[Constants.eVar7] = VersionInfo.Sdk;   //ISVersion
                    eventData[Constants.eVar8] = Mtm;               //MTM
                    eventData[Constants.eVar9] = Brand;                        //Brand
                    eventData[Constants.eVar10] = SubBrand;                     //SubBrand
                    eventData[Constants.eVar11] = Family;                      //Family
                    eventData[Constants.eVar12] = GetOS();     //OS
                    eventData[Constants.eVar13] = Country;                  //Country
                    eventData[Constants.eVar14] = Locale;                    //Locale
                    // This needs _applicationSession, which Initialize creates; DoWork runs
                    // Initialize before it gets here.
                    eventData[Constants.eVar15] = this._applicationSession.GetSessionId();
                    eventData[Constants.pageName] = AppName;
                    // The timestamp is UTC on a 12-hour clock with an AM/PM suffix, for example
                    // "03/07/2024 02:05:09 PM".
                    eventData[Constants.timestamp] = DateTime.UtcNow.ToString("MM/dd/yyyy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                    eventData[Constants.reportSuiteID] = ReportSuite;
                }

                // If we have a subscription file, send the data.
                if (this._subscriptionManager.SubscriptionFileLoaded)
                {
                    returnValue = _adobeTransmitter.LogEvent(eventData);
                }

                if (!returnValue)
                {
                    // Unsent events go only to the per-user cache, never to the shared
                    // system-folder cache.
                    this._offlineCacheManager.AddEventToCache(eventData);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// GetDateTimeNow
        /// </summary>
        /// <returns></returns>
        private string GetDateTimeNow()
        {
            // The date and time use the formats in Constants, and the offset is the one captured
            // at construction.
            DateTime curTime = DateTime.Now;
            string curTimeStr = curTime.ToString(Constants.Formatting.Time);
            string curDateStr = curTime.ToString(Constants.Formatting.Date);

            string addInfo = _currentTimeZoneOffset;
            // Local time plus the fixed offset, for example "2024-03-07T14:05:09-05:00".
            string retVal = curDateStr + "T" + curTimeStr + addInfo;
            return retVal;
        }

        /// <summary>
        /// GetOS
        /// </summary>
        /// <returns></returns>
        private string GetOS()
        {
            string returnValue = Constants.OtherString;
            // Registry.GetValue returns null when the key is missing and the default when the
            // value name is missing. The as cast also gives null for a non-string value, and both
            // cases end as Constants.OtherString.
            string value = Microsoft.Win32.Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.OSProductName, Constants.OtherString) as string;
            if (value != null)
            {
                returnValue = value;
            }

            return returnValue;
        }

    

        #endregion // Private Methods

        private EventPriority ParsePriority(string priorityStr)
        {
            EventPriority returnValue = EventPriority.Normal;

            try
            {
                if (!string.IsNullOrEmpty(priorityStr))
                {
                    // Only "High", in any case, maps to High; every other non-empty string gives
                    // Normal.
                    if (priorityStr.Equals("High", StringComparison.OrdinalIgnoreCase))
                    {
                        returnValue = EventPriority.High;
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "priorityStr is null of empty");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in Parse Priority: {0}", ex.Message);
            }

            return returnValue;
        }

        void backgroundTransmitter_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (sender != null)
                {
                    // Remove myself from thread pool
                    BackgroundWorker me = sender as BackgroundWorker;
                    if (me != null)
                    {
                        lock (_threadPool)
                        {
                            // RunWorkerCompleted can run on a different thread from the one that
                            // added the worker, so the removal takes the same lock as
                            // ThreadedLogEvent and Cancel.
                            _threadPool.Remove(me);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in backgroundTransmitter_RunWorkerCompleted: {0}", ex.Message);
            }
        }

        void backgroundTransmitter_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "backgroundTransmitter_DoWork");
            bool sentToAdobe = false;
            // The pool thread's priority is saved so that the finally block can restore it before
            // the thread is reused.
            ThreadPriority poolPriority = Thread.CurrentThread.Priority;
            try
            {
                if (e != null)
                {
                    // Obtain thread information
                    BackgroundWorker me = sender as BackgroundWorker;
                    // Lowers this pool thread's priority for the rest of the work; it is restored
                    // when the work ends.
                    Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;

                    BackgroundWorkerParameters argument = e.Argument as BackgroundWorkerParameters;
                    if (argument != null)
                    {
                       
                        // Are the stats enabled
                        if (!_initialized)
                        {
                            // Initialize runs lazily on the worker; its error flags are ignored,
                            // and the checks below use whatever state it left.
                            this.Initialize();
                        }

                        // if the user is opted in, then send the data
                        if (_subscriptionManager.DataCollectionEnabled(this.ReportSuite, Constants.ADConstants.ReportUsageStatistics) && _userSettingsManager.UserOptedIn)
                        {
                            if (argument.EventData.ContainsKey(Constants.priority))
                            {
                                this.ParsePriority(argument.EventData[Constants.priority]);
                            }

                            // be sure we have a valid number of records.
                            if (LoggingToAdobe())
                            {
                                // Send event to Adobe
                                sentToAdobe = LogEventToAdobe(argument.EventData, argument.FormatData);
                                
                                // The caches are drained only after a live send succeeds, which
                                // shows that the server can be reached; the per-user cache goes
                                // before the shared one.
                                if (sentToAdobe)
                                {
                                    // Transmit any cached events.
                                    if (_offlineCacheManager.CacheHasData)
                                    {
                                        // me is the worker itself, so TransmitCache can see a
                                        // Cancel request through CancellationPending.
                                        TransmitCache(me, _offlineCacheManager);
                                    }

                                    if (_Version10offlineCacheManager.CacheHasData)
                                    {
                                        TransmitCache(me, _Version10offlineCacheManager);
                                    }
                                }
                            }
                            else
                            {
                                // If opting in, ensure the cache is empty since logging will be diabled
                                _offlineCacheManager.ClearCache();
                            }
                        }
                        else
                        {
                            _offlineCacheManager.ClearCache();
                        }
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Parameters passed to worker thread were not created properly");
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "No parameters passed to worker thread");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", ex.Source, ex.Message);
            }
            finally
            {
                // The priority is restored in finally so that an exception cannot leave a pool
                // thread at Lowest.
                Thread.CurrentThread.Priority = poolPriority;
            }
        }

        /// <summary>
        /// Rewrites the cache being drained with the unsent remainder and then empties the list.
        /// </summary>
        private void DumpEventsToCache(IEventCacheProvider offlineCache, List<Dictionary<string, string>> cachedEvents)
        {
            try
            {
                // The cache is emptied and rewritten with only the remaining list, so records
                // already sent are not sent again. On an exception the list is left as it was.
                offlineCache.ClearCache();
                offlineCache.AddEventsToCache(cachedEvents);
                // The list is cleared after the rewrite, so the caller's list is empty after a
                // successful dump.
                cachedEvents.Clear();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", ex.Source, ex.Message);
            }
        }

        private void TransmitCache(BackgroundWorker me, IEventCacheProvider offlineCache)
        {
            Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "TransmitCache");

            // Ensure we lock this thread appropriately in order to not cause multiple threads to repeatedly try to post events.
            if (_TransmitCacheLock.WaitOne(0) == true)
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering: {0}", "TransmitCache Locked area");

                try
                {
                    // Try to post cached events
                    List<Dictionary<string, string>> cachedEvents = offlineCache.ReadEventsFromCache();

                    bool sentSuccessful = true;
                    // attempt to post event
                    if (cachedEvents != null && cachedEvents.Any())
                    {
                        // The loop runs from the end so RemoveAt(i) does not shift the records
                        // still to be sent. The index file is updated to the remaining count after
                        // each success.
                        for (int i = cachedEvents.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                // The check runs before each record, so a cancelled worker writes
                                // back every record not yet sent and stops.
                                if (me != null && me.CancellationPending)
                                {
                                    Logger.Log(Logger.LogSeverity.Information, "Thread aborting");
                                    sentSuccessful = false;
                                    DumpEventsToCache(offlineCache, cachedEvents);
                                    break;
                                }

                                // attempt to post event
                                if (_adobeTransmitter.LogEvent(cachedEvents[i]))
                                {
                                    // post event successful continue processing
                                    cachedEvents.RemoveAt(i);
                                    offlineCache.UpdateIndexFile(cachedEvents.Count);
                                }
                                else
                                {
                                    // Events failed to transmit, Dump them back to the cache file.
                                    DumpEventsToCache(offlineCache, cachedEvents);
                                    sentSuccessful = false;
                                    break;
                                }

                                // have we transmitted 10 processing
                                int success = i % PauseAfterRecords;
                                if (success == 0)
                                {
                                    Logger.Log(Logger.LogSeverity.Information, "Pausing");
                                    // Sleep for a little to (maybe) save the planet
                                    if (this.Pause(PauseTime))
                                    {
                                        // Thread killed event has been set, exit this loop
                                        Logger.Log(Logger.LogSeverity.Information, "Exiting because got thread kill event");
                                        // The records not yet sent go back to the cache.
                                        sentSuccessful = false;
                                        // The remainder goes back to the cache. When i is 0 the
                                        // list is empty here, so this leaves the cache empty.
                                        DumpEventsToCache(offlineCache, cachedEvents);
                                        break;
                                    }
                                }
                                
                            }
                            catch (Exception)
                            {
                                Logger.Log(Logger.LogSeverity.Information, "Exception Occurred while transmitting cache record {0}", i);
                                // The records not yet sent, this one included, go back to the cache.
                                sentSuccessful = false;
                                // The record that threw is still in the list, so it is written
                                // back along with the rest.
                                DumpEventsToCache(offlineCache, cachedEvents);
                                break;
                            }
                        }
                        // sentSuccessful stays true only when the loop ran to the end; an empty or
                        // null read skips this block and leaves the cache untouched.
                        if (sentSuccessful)
                        {
                            // successful delete the cache file
                            Logger.Log(Logger.LogSeverity.Information, "All cached events transmitted, clearing cache file");
                            offlineCache.ClearCache();
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", ex.Source, ex.Message);
                }
                finally
                {
                    // The mutex is released in finally, so an exception in the drain cannot leave
                    // other threads and processes locked out.
                    _TransmitCacheLock.ReleaseMutex();
                }
                Logger.Log(Logger.LogSeverity.Information, "Exiting: {0}", "TransmitCache Locked Area");
            }
            Logger.Log(Logger.LogSeverity.Information, "Exiting: {0}", "TransmitCache");
        }

        bool Pause(int PauseTime)
        {
            bool returnValue = false;
            // It waits up to PauseTime milliseconds and returns true only when Cancel signalled
            // the event during that wait.
            if (this.threadKilledEvent.WaitOne(PauseTime))
            {
                returnValue = true;
            }
            return returnValue;
        }
        private bool LoggingToAdobe(string reportSuite)
        {
            bool returnValue = true;

            if (this._subscriptionManager != null)
            {
                // The global LogToAdobe value is read first: "Disabled" gives false, "Enabled"
                // gives true, and anything else goes through bool.TryParse, which gives false when
                // parsing fails; for example, "yes" gives false.
                string loggedToAdobe = _subscriptionManager.GetSettingsValue("LogToAdobe");
                if (!string.IsNullOrEmpty(loggedToAdobe))
                {
                    if (loggedToAdobe.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                    {
                        returnValue = false;
                    }
                    else if (loggedToAdobe.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        returnValue = true;
                    }
                    else
                    {
                        bool.TryParse(loggedToAdobe, out returnValue);
                    }
                }

                // Only while the global value allows logging does the report-suite value get a
                // say; without a subscription manager the result is true.
                if (returnValue)
                {
                    Dictionary<string,string> conf =  _subscriptionManager.GetSettings(reportSuite);
                    if (conf != null && conf.Any(x => x.Key.Equals("LogToAdobe", StringComparison.OrdinalIgnoreCase)))
                    {
                        // If the report suite's settings hold a LogToAdobe entry, it decides.
                        bool.TryParse(conf.FirstOrDefault(x => x.Key.Equals("LogToAdobe", StringComparison.OrdinalIgnoreCase)).Value, out returnValue);
                    }
                    else
                    {
                        // With no report-suite entry, logging stays on even when the global value
                        // parsed to true from text other than "Enabled".
                        returnValue = true;
                    }
                
                }
            }
            return returnValue;
        }

        private bool LoggingToAdobe()
        {
            return this.LoggingToAdobe(this.ReportSuite);
        }
    }
}
