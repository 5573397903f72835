/*
 * Sends analytics events. Each public Log method checks its arguments, puts one event identifier
 * and a few custom variables into a new dictionary, and hands it to SafeLogThread. SafeLogEvent
 * sends only while DataCollectionAllowed is true. LogEvent then adds fields shared by every event:
 * a per-app user guid read from or created in the registry, the device and locale properties, the
 * OS label, a UTC timestamp, and the report suite and server URL. It then passes the dictionary to
 * CustomerFeedbackManager.LogEvent. A Log method's return value only reports whether its arguments
 * passed the checks, not whether anything was sent.
 */
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Evritra.TELREVEX.CustomerFeedbackSDK
{
    /// <summary>
    /// Implemented the IMetricCollectionAgent interface using Omniture for 
    /// metric collection capabilities
    /// </summary>
    public class OmnitureMetricCollectionAgent : IMetricCollectionAgent 
    {
        #region private constants

        // the actual reportSuitID is member variable but format is generic
        private readonly string ProductionReportSuite = "PRODUCTION_REPORT_SUITE_ID";
        /// <summary>
        /// Used instead of ProductionReportSuite when LogDataToDevelopmentServer returns true. The
        /// chosen value goes into both reportSuiteID and serverUrl.
        /// </summary>
        private readonly string DevReportSuite = "DEVELOPMENT_REPORT_SUITE_ID";
        //The way EA asked for this to be logged
        private readonly string MetricPostUrlInnerContent = ".112.2o7.net/b/ss/";

        // guids used to find the users ID
        private readonly string CONSUMER_ASSEMBLY = "Evritra.TELREVEX.CustomerFeedback.InnovApps";
        /// <summary>
        /// AppUserID stores one guid per application name under this key, using AppName as the
        /// value name. Because the key is under HKEY_CURRENT_USER, each Windows user gets a
        /// separate ID.
        /// </summary>
        private readonly string GuidRegistryLocation = @"HKEY_CURRENT_USER\SOFTWARE\Evritra\MetricCollectionSDK\UserAppIDs";

        //registry for metric collection SPECIALS
        private readonly string MetricCollectionRegKey = @"HKEY_LOCAL_MACHINE\Software\Evritra\MetricCollectionSDK";
        /// <summary>
        /// LogDataToDevelopmentServer reads this value under MetricCollectionRegKey. An integer
        /// value of exactly 1 sends events to the development report suite.
        /// </summary>
        private readonly string MetricCollectionTestValue = "MetricTest";

        #endregion
        #region Properties

        /// <summary>
        /// An auto-property, so it starts false and the constructor does not set it. Log methods
        /// still validate, build their dictionary and return true, but SafeLogEvent sends nothing
        /// until a caller sets this to true. It is read once per event, so a change takes effect on
        /// the next call.
        /// </summary>
        public bool DataCollectionAllowed { get; set; }

        //These were made public later to build 
        //the top level view mock ups on the dashboard.
        //They are used to create the same threaded views to be produced
        //for both the app and the server top level views
        public string AppName { get; private set; }
        public string AppVersion { get; private set; }

        private string _mtm;

        /// <summary>
        /// Null or empty input is stored as "Unknown". Since the constructor passes every device
        /// value through these setters, Mtm, Brand, SubBrand and Family are never null or empty
        /// when LogEvent copies them.
        /// </summary>
        public string Mtm
        {
            get { return _mtm; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _mtm = Constants.UnknownString;
                }
                else
                {
                    _mtm = value;
                }
            }

        }

        private string _brand;

        /// <summary>
        /// Uses the same substitution as Mtm; for example, assigning "" stores "Unknown", which
        /// LogEvent then sends in eVar3.
        /// </summary>
        public string Brand
        {
            get { return _brand; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _brand = Constants.UnknownString;
                }
                else
                {
                    _brand = value;
                }
            }
        }

        private string _subbrand;

        /// <summary>
        /// Callers may leave SubBrand out. A null here is sent as "Unknown" in eVar4, not as a
        /// missing key.
        /// </summary>
        public string SubBrand
        {
            get { return _subbrand; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _subbrand = Constants.UnknownString;
                }
                else
                {
                    _subbrand = value;
                }
            }
        }

        private string _family;

        public string Family
        {
            get { return _family; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _family = Constants.UnknownString;
                }
                else
                {
                    _family = value;
                }
            }
        }

        //formatted ISOCOUNTRY like USA or CAN
        public string UsersCountry { get; private set; }

        //very general, but international enough to capture all user locales. 
        public string UsersLocale { get; private set; }

        #endregion

        #region Initialization
        /// <summary>
        /// Only appName, appVersion, usersCountry and usersLocale are required. If any of them is
        /// null or empty, an ArgumentException carrying RequiredFieldIsEmpty is thrown before any
        /// property is set. The four device values go through their setters, so a null
        /// systemSubBrand ends up as "Unknown".
        /// </summary>
        public OmnitureMetricCollectionAgent(string appName, string appVersion,  string systemMtm, string systemBrand, string systemSubBrand,
                                             string systemFamily, string usersCountry,string usersLocale)
        {
            if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(appVersion) || string.IsNullOrEmpty(usersCountry) || string.IsNullOrEmpty(usersLocale))
            {
                throw new ArgumentException(ErrorMessages.RequiredFieldIsEmpty);
            }
            AppName = appName;
            AppVersion = appVersion;
            Mtm = systemMtm;
            Brand = systemBrand;
            SubBrand = systemSubBrand;
            Family = systemFamily;
            UsersCountry = usersCountry;
            UsersLocale = usersLocale;
        }
        #endregion

        #region EA Implemented Events

        /// <summary>
        /// Only werSignature is required, and it goes in eVar37 with event15. The two flags become
        /// "True" or "False" in eVar38 and eVar39. A null or empty comment is replaced by
        /// NoUserComment, so eVar40 is never blank.
        /// </summary>
        public bool LogWERActivity(string werSignature, bool patchExists, bool patchInstalled, string userComment)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(werSignature))
            {
                Log.writeError("Metric Event: LogWERActivity has null or empty agrument", "werSignature");
            }
            else
            {
                if (string.IsNullOrEmpty(userComment))
                {
                    userComment = Constants.NoUserComment;
                }
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event15;
                eventData[Constants.eVar37] = werSignature;
                eventData[Constants.eVar38] = patchExists ? Constants.True : Constants.False;
                eventData[Constants.eVar39] = patchInstalled ? Constants.True : Constants.False;
                eventData[Constants.eVar40] = userComment;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Has no argument check, so it always returns true. The latency is sent as decimal text in
        /// eVar30 with event12; for example, 250 becomes "250".
        /// </summary>
        public bool LogMachineActiviated(int latency)
        {
            bool retVal = false;
            var eventData = new Dictionary<string, string>();
            eventData[Constants.events] = Constants.event12;
            eventData[Constants.eVar30] = latency.ToString();
            SafeLogThread(eventData);
            retVal = true;

            return retVal;
        }

        /// <summary>
        /// Requires trackedAppName. Sends event13 with the existence flag in eVar31, the name in
        /// eVar32 and the day count in eVar35, which is also the key LogPreloadCheck uses for its
        /// day count.
        /// </summary>
        public bool LogAppInstallCheck(int daysSinceActivation, string trackedAppName, bool trackedAppExists)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(trackedAppName))
            {
                Log.writeError("Metric Event: LogAppInstallCheck has null or empty agrument", "trackedAppName");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event13;
                eventData[Constants.eVar31] = trackedAppExists ? Constants.True : Constants.False;
                eventData[Constants.eVar32] = trackedAppName;
                eventData[Constants.eVar35] = daysSinceActivation.ToString();
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Always returns true. Sends event14 with the preload flag in eVar34 and the day count in
        /// eVar35.
        /// </summary>
        public bool LogPreloadCheck(int daysSinceActivation, bool prelaodExists)
        {
            bool retVal = false;
            var eventData = new Dictionary<string, string>();
            eventData[Constants.events] = Constants.event14;
            eventData[Constants.eVar34] = prelaodExists ? Constants.True : Constants.False;
            eventData[Constants.eVar35] = daysSinceActivation.ToString();
            SafeLogThread(eventData);
            retVal = true;

            return retVal;
        }

        /// <summary>
        /// Records the choice as "Enable" or "Disable" in eVar10 with event1. Like every other
        /// event, it is sent only if DataCollectionAllowed is true at the time of this call, so an
        /// opt-out logged after that flag is cleared is not sent.
        /// </summary>
        public bool LogMetricCollectionStatusChanged(bool userOptedIn)
        {
            bool retVal = false;
            var eventData = new Dictionary<string, string>();
            eventData[Constants.events] = Constants.event1;
			eventData[Constants.eVar10] = userOptedIn ? Constants.Enable : Constants.Disable;
            SafeLogThread(eventData);
            retVal = true;

            return retVal;
        }

        /// <summary>
        /// Sends event2 with the state text in eVar11. A null or empty appState is written to Log,
        /// and the method returns false without building a dictionary.
        /// </summary>
        public bool LogApplicationStateChanged(string appState)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(appState))
            {
                Log.writeError("Metric Event: LogApplicationStateChanged has null or empty agrument", "LogApplicationStateChanged");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event2;
                eventData[Constants.eVar11] = appState;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// All three arguments are required; otherwise MissingArgument is logged and false is
        /// returned. A valid call sends event3 with the name, type and action in eVar13, eVar14 and
        /// eVar15.
        /// </summary>
        public bool LogComponentActivity(string componentName, string componentType, string componentAction)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(componentName) || string.IsNullOrEmpty(componentType) || string.IsNullOrEmpty(componentAction))
            {
                Log.writeError(ErrorMessages.MissingArgument, "LogComponentActivityEvent");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event3;
                eventData[Constants.eVar13] = componentName;
                eventData[Constants.eVar14] = componentType;
                eventData[Constants.eVar15] = componentAction;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// The component name uses eVar13, the same key as in LogComponentActivity. The parameters
        /// go in eVar16 with event4, and both arguments are required.
        /// </summary>
        public bool LogViewComponentElement(string componentName, string componentParameters)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(componentName) || string.IsNullOrEmpty(componentParameters))
            {
                Log.writeError(ErrorMessages.MissingArgument, "LogViewComponentElementEvent");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event4;
                eventData[Constants.eVar13] = componentName;
                eventData[Constants.eVar16] = componentParameters;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Sends event5 with the status text in eVar17.
        /// </summary>
        public bool LogRegistration(string status)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(status))
            {
                Log.writeError(ErrorMessages.MissingArgument, "LogRegistrationEvent");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event5;
                eventData[Constants.eVar17] = status;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Both arguments are required. Sends event6 with the account type in eVar18 and the
        /// activity in eVar19.
        /// </summary>
        public bool LogAccoutActivity(string accountType, string activityPerformed)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(accountType) || string.IsNullOrEmpty(activityPerformed))
            {
                Log.writeError(ErrorMessages.MissingArgument, "LogAccoutActivityEvent");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event6;
                eventData[Constants.eVar18] = accountType;
                eventData[Constants.eVar19] = activityPerformed;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Sends event7 with the source in eVar20 and the parameters in eVar21.
        /// </summary>
        public bool LogAlert(string alertSource, string alertParams)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(alertSource) || string.IsNullOrEmpty(alertParams))
            {
                Log.writeError(ErrorMessages.MissingArgument, "LogAlert");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event7;
                eventData[Constants.eVar20] = alertSource;
                eventData[Constants.eVar21] = alertParams;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// All four arguments are required. The message ID goes in eVar6, and the other three go in
        /// eVar22 to eVar24.
        /// </summary>
        public bool LogMessageActivity(string messageName, string messageType, string messageID, string messageAction)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(messageName) || 
                string.IsNullOrEmpty(messageType) || 
                string.IsNullOrEmpty(messageID) || 
                string.IsNullOrEmpty(messageAction))
            {
                Log.writeError(ErrorMessages.MissingArgument, "LogMessageActivity");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event8;
                eventData[Constants.eVar22] = messageName;
                eventData[Constants.eVar23] = messageType;
                eventData[Constants.eVar6] = messageID;
                eventData[Constants.eVar24]= messageAction;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Sends event9 with the search text in eVar25.
        /// </summary>
        public bool LogSearchActivity(string searchString)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(searchString))
            {
                Log.writeError(ErrorMessages.MissingArgument, "LogSearchActivity");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event9;
                eventData[Constants.eVar25] = searchString;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Sends event10 with the setting name in eVar26 and its value in eVar27.
        /// </summary>
        public bool LogSettingActivity(string settingName, string settingValue)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(settingName) || string.IsNullOrEmpty(settingValue))
            {
                Log.writeError(ErrorMessages.MissingArgument, "LogSettingActivity");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event10;
                eventData[Constants.eVar26] = settingName;
                eventData[Constants.eVar27] = settingValue;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Sends event11 with the feature name in eVar28 and its parameter in eVar29.
        /// </summary>
        public bool LogFeatureActivity(string featureName, string featureParm)
        {
            bool retVal = false;
            if (string.IsNullOrEmpty(featureName) || string.IsNullOrEmpty(featureParm))
            {
                Log.writeError(ErrorMessages.MissingArgument, "LogFeatureActivity");
            }
            else
            {
                var eventData = new Dictionary<string, string>();
                eventData[Constants.events] = Constants.event11;
                eventData[Constants.eVar28] = featureName;
                eventData[Constants.eVar29] = featureParm;
                SafeLogThread(eventData);
                retVal = true;
            }

            return retVal;
        }
        #endregion

        #region helper methods
        /// <summary>
        /// This method in the manner describes for the Microsoft OS builds
        /// Found here http://support.microsoft.com/kb/97193
        /// </summary>
        /// <returns></returns>
        string GetOS()
        {
            // Worked cases: "6.1" splits into ["6","1"] and gives Win7, "6.3" gives Win8.1, and
            // "5.1" gives WinXP. The inputs "6.0", "6" and "10.0" match no branch and stay
            // "Other".
            string retVal = Constants.OtherString;
            //will only fail if the value for the registr is wicked and changed
            string osValue = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.OSCurrentVersion, Constants.OtherString) as string;
            // Registry.GetValue returns the supplied default "Other" when the value name is
            // missing, and that splits to ["Other"], which maps to "Other". It returns null when
            // the key is missing, and the as cast turns a non-string value into null; both cases
            // skip parsing.
            if (!String.IsNullOrEmpty(osValue))
            {
                string[] versionList = osValue.Split('.');
                if (versionList.Length > 0)
                {
                    if (versionList[Constants.OsMajor].Equals("5"))
                    {
                        retVal = Constants.WinXP;
                    }
                    else if (versionList[Constants.OsMajor].Equals("6") && versionList.Length > 1)
                    {
                        // The length check on the enclosing branch keeps index 1 from being read
                        // when the value has no dot.
                        if (versionList[Constants.OsMinor].Equals("1"))
                        {
                            retVal = Constants.Win7;
                        }
                        else if (versionList[Constants.OsMinor].Equals("2"))
                        {
                            retVal = Constants.Win8;
                        }
                        else if (versionList[Constants.OsMinor].Equals("3"))
                        {
                            retVal = Constants.Win81;
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Made this thread safe for logging on a multithreaded application
        /// </summary>
        /// <param name="eventData"></param>
        void SafeLogThread(Dictionary<string, string> eventData)
        {
            // Wraps SafeLogEvent, which already catches. An exception raised here is written with
            // Log.writeException and is not rethrown to the Log method's caller.
            try
            {
                SafeLogEvent(eventData);
            }
            catch (Exception e)
            {
                Log.writeException("Exception occurred in " + e.Source, e.TargetSite.ToString(), e);
            }
        }

        /// <summary>
        /// This is the wrapper function for LogEvent and exists to provide a safe means to catch nonstop exceptions
        /// If we need more of these we can implement more specific catches.
        /// Best practices disallow try catches that don't do something in the finally block, or don't rethrow
        /// after all this is a public SDK - we don't want to take the app down with us if metric collection eats a bad error
        /// </summary>
        /// <param name="eventData"></param>
        void SafeLogEvent(Dictionary<string, string> eventData)
        {
            try
            {
                // When this is false, LogEvent is skipped entirely, so the registry is not read
                // and no guid is created.
                if (DataCollectionAllowed)
                {
                    LogEvent(eventData);
                }
            }
            catch (Exception e)
            {
                Log.writeException("Exception occurred in " + e.Source, e.TargetSite.ToString(), e);
            }     
        }
        

        /// <summary>
        /// Returns the stored user guid for the given appName, creating one if none exists.
        /// A null or empty appName throws an ArgumentException
        /// </summary>
        /// <param name="appName"></param>
        /// <returns></returns>
        string AppUserID(string appName)
        {
            if (string.IsNullOrEmpty(appName))
            {
                throw new ArgumentException(ErrorMessages.AppNameNotGiven);
            }
            string guid;
            // The lock object is static, so every agent instance in the process takes turns here.
            // Without it, two threads could both find no value and write different guids, which
            // would split one user's events across two IDs.
            lock (LockingVar)
            {   
                // Returns null when the key or the value does not exist yet. A stored value of
                // another type makes the string cast throw, and SafeLogEvent catches that
                // exception.
                guid = (string)Registry.GetValue(GuidRegistryLocation, appName, null);

                //if nothing present set to defaukt
                if (guid == null)
                {
                    // The "N" format gives 32 hex digits with no hyphens or braces. Once written,
                    // later calls for the same appName return this value, so the ID stays the same
                    // across runs for that Windows user.
                    guid = Guid.NewGuid().ToString("N");

                    //sets a new guid for the given appName
                    Registry.SetValue(GuidRegistryLocation, appName, guid, RegistryValueKind.String);
                }
                return guid;
                
            }

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void LogEvent(Dictionary<string, string> eventData) {


            // The guid is sent twice, as visitorID and as eVar1. None of the event methods in this
            // class set the shared keys written below, so no value from a caller is overwritten.
            var guid = AppUserID(AppName);
            eventData[Constants.visitorID] = guid;
            eventData[Constants.eVar1] = guid;

            //Device specifics
            eventData[Constants.eVar2] = Mtm;
            eventData[Constants.eVar3] = Brand;
            eventData[Constants.eVar4] = SubBrand;
            eventData[Constants.eVar5] = Family;
            // GetOS reads the registry on every event; its result is not cached.
            eventData[Constants.eVar7] = GetOS();

            //User Locale info
            eventData[Constants.eVar8] = UsersCountry;
            eventData[Constants.eVar9] = UsersLocale;

            //App and user info
            eventData[Constants.eVar12] = AppVersion;
            eventData[Constants.eVar33] = AppName;

            //This makes the side loaded piece of metric info show up insida the correct folder
            //on both the app and server dashboard since all server side dumps are one model
            //and are associated with only one pagename -> "pageName"
            //The pagename will be eventually set on the server side for the different AppName
            eventData[Constants.pageName] = AppName;

            // This is UTC on a 12-hour clock with an AM/PM marker, in the same form on every
            // machine, for example "03/14/2015 03:04:05 PM".
            eventData[Constants.timestamp] = DateTime.UtcNow.ToString("MM/dd/yyyy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);

            if (LogDataToDevelopmentServer())
            {
                //report suite
                eventData[Constants.reportSuiteID] = DevReportSuite;

                //Direct server calls only allowed from debug process
                eventData[Constants.serverUrl] = "http://" + DevReportSuite + MetricPostUrlInnerContent + DevReportSuite + "/6";
            }
            else
            {

                //report suite
                eventData[Constants.reportSuiteID] = ProductionReportSuite;      

                //Direct server calls only allowed from debug process
                eventData[Constants.serverUrl] = "http://" + ProductionReportSuite + MetricPostUrlInnerContent + ProductionReportSuite + "/6";
            }

            // At this point the dictionary holds the caller's event keys plus the shared ones.
            // Exceptions from this call propagate to SafeLogEvent, which catches them.
            CustomerFeedbackManager.LogEvent(CONSUMER_ASSEMBLY, eventData);
        }

        /// <summary>
        /// The way we let developers known to log to a development metric server
        /// If the value doess't exits this method will never return true
        /// </summary>
        /// <returns></returns>
        bool LogDataToDevelopmentServer()
        {
            bool logToDev = false;
            // The default 0 is returned when the value name is absent, and null when the key is
            // absent. Both cases leave logToDev false.
            object regValue = Registry.GetValue(MetricCollectionRegKey, MetricCollectionTestValue, 0);

            if (regValue != null)
            {
                // An integer registry value comes back as a boxed int. A string value such as "1"
                // is not an int, so the as cast gives null and production is used. Only exactly 1
                // selects development; 0, 2 or -1 do not.
                var intVal = regValue as int?;
                if (intVal != null)
                {
                    if (1 == ((int)intVal))
                    {
                        logToDev = true;
                    }
                }
            }
            return logToDev;
        }

        #endregion

        /// <summary>
        /// Because it is static, all instances share one lock. It guards the read-then-write of the
        /// guid in AppUserID.
        /// </summary>
        static object LockingVar = new object();
    }
}
