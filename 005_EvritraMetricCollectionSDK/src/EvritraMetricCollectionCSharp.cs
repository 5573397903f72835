/*
 * Records usage metrics for one application and passes them to the customer feedback manager. The
 * public LogEvent turns an event number and eVar values into a dictionary. SafeLogEvent checks a
 * per-report-suite registry switch and catches any exception. The private LogEvent then adds
 * identity, system and timing fields before handing the dictionary on. A per-application visitor
 * id is read from, or created under, HKEY_CURRENT_USER behind a static lock shared by all
 * instances. GetSettings separately copies the report suite's setting values from
 * HKEY_LOCAL_MACHINE into strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Microsoft.Win32;

namespace Evritra.MetricCollectionSDK
{
    public class EvritraMetricCollectionCSharp : IMetricCollectionAgent
    {
        static readonly String MetricPostUrlInnerContent = ".112.2o7.net/b/ss/";
        static readonly String CONSUMER_ASSEMBLY = "Evritra.TELREVEX.CustomerFeedback.InnovApps";
        static readonly String GuidRegistryLocation = @"HKEY_CURRENT_USER\SOFTWARE\Evritra\MetricCollectionSDK\UserAppIDs";
        static readonly String ReportMetricsValueName = "ReportMetrics";
        static readonly String ReportSuitesRegKeyName = "ReportSuites";
        static readonly String MetricCollectionSDKRegistrySubKey = @"SOFTWARE\Evritra\MetricCollectionSDK";
        static readonly String ReportSuitesRegistrySubKey = MetricCollectionSDKRegistrySubKey + @"\" + ReportSuitesRegKeyName;

        /// <summary>
        /// Registry.GetValue takes a full path that starts with the hive name, so the local machine
        /// prefix is joined here, while ReportSuitesRegistrySubKey stays relative.
        /// </summary>
        static readonly String ReportSuitesRegistryLocation = @"HKEY_LOCAL_MACHINE\" + ReportSuitesRegistrySubKey;

        private string _mtm;
        private string _brand;
        private string _subbrand;
        private string _family;
        /// <summary>
        /// Static, so the read-then-create of a visitor id in AppUserID is serialised across every
        /// instance in the process, not just per object.
        /// </summary>
        private static Object LockingVar = new Object();


        /// <summary>
        /// Copies without the null and empty checks of the other constructor; Mtm, Brand, SubBrand
        /// and Family still pass through their setters.
        /// </summary>
        public EvritraMetricCollectionCSharp(EvritraMetricCollectionCSharp oldObject)
        {
            this.AppName = oldObject.AppName;
            this.AppVersion = oldObject.AppVersion;
            this.Mtm = oldObject.Mtm;
            this.Brand = oldObject.Brand;
            this.SubBrand = oldObject.SubBrand;
            this.Family = oldObject.Family;
            this.Country = oldObject.Country;
            this.Locale = oldObject.Locale;
            this.ReportSuite = oldObject.ReportSuite;
            this.Debug = oldObject.Debug;
        }
        
        /// <summary>
        /// Only appName, appVersion, country, locale and reportSuite are required; the four system
        /// values are optional and become "Unknown" through their setters.
        /// </summary>
        public EvritraMetricCollectionCSharp(string appName, string appVersion, string systemMtm, string systemBrand, string systemSubBrand, string systemFamily, string country, string locale, string reportSuite, bool debug)
        {
            if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(appVersion) || string.IsNullOrEmpty(country) ||
                string.IsNullOrEmpty(locale) || string.IsNullOrEmpty(reportSuite))
            {
                throw new ArgumentException(ErrorMessages.RequiredFieldIsEmpty);
            }
            this.AppName = appName;
            this.AppVersion = appVersion;
            this.Mtm = systemMtm;
            this.Brand = systemBrand;
            this.SubBrand = systemSubBrand;
            this.Family = systemFamily;
            this.Country = country;
            this.Locale = locale;
            this.ReportSuite = reportSuite;
            this.Debug = debug;
        }

        /// <summary>
        /// Returns an empty dictionary when ReportSuite is empty or the settings key does not
        /// exist, so callers never get null.
        /// </summary>
        public Dictionary<string,string> GetSettings()
        {
            var settings = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(ReportSuite))
            {
                var reportSuiteRegKey = CustomerFeedbackManager.ReportSuitesRegistrySubKey + @"\" + ReportSuite + @"\" +
                                        CustomerFeedbackManager.ReportMetricsSettingsKeyName;

                RegistryKey localMachineRegKey = Registry.LocalMachine;
                var openedSubKey = localMachineRegKey.OpenSubKey(reportSuiteRegKey);

                if (openedSubKey != null)
                {
                    var valueNames = openedSubKey.GetValueNames();
                    if (valueNames != null)
                    {
                        foreach (var settingKeyName in valueNames)
                        {
                            // An empty name is the key's default value, which is left out of the
                            // result.
                            if (!string.IsNullOrEmpty(settingKeyName))
                            {
                                var settingValue = openedSubKey.GetValue(settingKeyName);
                                if (settingValue != null)
                                {
                                    // Every value is stored as its ToString form, so a DWORD 1
                                    // becomes "1"; a repeated name would overwrite the earlier
                                    // entry.
                                    settings[settingKeyName] = settingValue.ToString();
                                }
                            }
                        }
                    }
                    openedSubKey.Close();
                }
            }
            return settings;
        }

        public String AppName
        { get; private set; }

        public bool Debug
        { get; private set; }

        public String AppVersion
        { get; private set; }

        public String ReportSuite
        { get; private set; }


        public String Mtm
        {
            get { return _mtm; } 
            set
            {
                // Null or empty input is replaced by "Unknown", so this field is never empty once
                // set; the same rule holds for Brand, SubBrand and Family.
                if (string.IsNullOrEmpty(value))
                    _mtm = Constants.UnknownString;
                else
                    _mtm = value;
            }
        }

        public String Brand
        {
            get { return _brand; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    _brand = Constants.UnknownString;
                else
                    _brand = value;
            }
        }

        public String SubBrand
        {
            get { return _subbrand; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    _subbrand = Constants.UnknownString;
                else
                    _subbrand = value;
            }
        }

        public String Family
        {
            get { return _family; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    _family = Constants.UnknownString;
                else
                    _family = value;
            }
        }

        public String Country
        { get; private set; }

        public String Locale
        { get; private set; }

        public bool DataCollectionEnabledByEvritra()
        {
            // Collection defaults to on; only an explicit opt-out turns it off.
            bool enabled = true;
            int? registryValue = null;
            var reportSuiteRegKey = ReportSuitesRegistryLocation + "\\" + ReportSuite;
            // GetValue returns null when the report suite key is missing and the default true when
            // the value is missing; both leave collection enabled.
            object val = Registry.GetValue(reportSuiteRegKey, ReportMetricsValueName, true);
            if(val != null)
            {
                // Only an integer value equal to 0 (Convert.ToInt32(false)) disables collection; a
                // string "0" fails the int? conversion and leaves it enabled.
                registryValue = val as int?;
                if (registryValue != null && registryValue.Value == Convert.ToInt32(false))
                {
                    enabled = false;
                }
            }

            return enabled;
        }

        //whenever a consumer of shared libary has a logEvent exception, customer feedback will prevent any
        //exception from surfacing - which prevents the consumer from crashing
        private bool SafeLogEvent(Dictionary<String, String> eventData)
        {
            // Stays false only when an exception is caught; when collection is disabled nothing is
            // sent, yet the method still returns true.
            bool logEventResult = false;
            try
            {
                if (DataCollectionEnabledByEvritra())
                {
                    LogEvent(eventData);
                }
                logEventResult = true;
            }
            catch (Exception exception)
            {
                Log.writeException("Exception occurred in " + exception.Source,
                    exception.TargetSite.ToString(),
                    exception);
            }
            return logEventResult;
        }

        /* 
         * Adds the application, system and user details to the event data and hands it to the shared library
         * The shared library sends the event asynchronously, so a later failure of the request cannot be detected here
         */
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogEvent(Dictionary<String, String> eventData)
        {
            String id = AppUserID(AppName);

            // Two timestamp forms are needed: a 12-hour clock with AM/PM in invariant culture for
            // the timestamp field, and a year-month-day date for eVar4.
            string dt =  DateTime.UtcNow.ToString("MM/dd/yyyy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
            var date = DateTime.UtcNow;
            String adobeFormat = date.ToString("yyyy-MM-dd");

            // The dictionary should already contain an entry for event numbers. It should be of the form
            // C# Dictionary key "events", value "event4".
            eventData[Constants.visitorID] = id;
            // These standard fields are written after the caller's eVars, so a caller value for
            // eVar1 to eVar5 or eVar8 to eVar14 is overwritten; only eVar6, eVar7 and other
            // numbers pass through unchanged.
            eventData[Constants.eVar1] = id;
            eventData[Constants.eVar2] = (Debug) ? "Y" : "N";
            eventData[Constants.eVar3] = AppName;
            eventData[Constants.eVar4] = adobeFormat;
            eventData[Constants.eVar5] = AppVersion;
            eventData[Constants.eVar8] = Mtm;
            eventData[Constants.eVar9] = Brand;
            eventData[Constants.eVar10] = SubBrand;
            eventData[Constants.eVar11] = Family;
            eventData[Constants.eVar12] = GetOS();
            eventData[Constants.eVar13] = Country;
            eventData[Constants.eVar14] = Locale;
            eventData[Constants.pageName] = AppName;
            eventData[Constants.timestamp] = dt;
            eventData[Constants.reportSuiteID] = ReportSuite;   
            eventData[Constants.serverUrl] = "http://" + ReportSuite + MetricPostUrlInnerContent + ReportSuite + "/6";

            CustomerFeedbackManager.LogEvent(CONSUMER_ASSEMBLY, eventData);
        }
        
        /// <summary>
        /// Event 4 with an element numbered 6 yields entries "events" = "event4" and "eVar6" = its
        /// value; with two elements sharing a number, the later one wins. A null array throws here,
        /// outside SafeLogEvent's catch.
        /// </summary>
        public bool LogEvent(int eventId, eVarElement[] eVars)
        {
            bool success = false;
            if (eVars != null)
            {
                Dictionary<String, String> eventData = new Dictionary<String, String>();
                eventData[Constants.events] = Constants.eventBase + eventId.ToString();
                for (int i = 0; i < eVars.Length; i++)
                {
                    eventData[Constants.eVarBase + eVars[i].Number.ToString()] = eVars[i].Value;
                }
                success = SafeLogEvent(eventData);
            }
            else
            {
                throw new System.ArgumentNullException("eVars");
            }
            return success;
        }

        /// <summary>
        /// The id is kept per application name, so every instance created with the same appName
        /// under the same Windows user reports the same visitor.
        /// </summary>
        private String AppUserID(String appName)
        {
            if (string.IsNullOrEmpty(appName))
            {
                throw new ArgumentException(ErrorMessages.AppNameNotGiven);
            }
            String appID;
            lock (LockingVar)
            {
                // Reading and creating happen under one lock so two threads cannot each store a
                // different new id for the same application.
                appID = (String)Registry.GetValue(GuidRegistryLocation, appName, null);
                if (appID == null)
                {
                    //Generate a new GUID string
                    appID = Guid.NewGuid().ToString("N");
                    Registry.SetValue(GuidRegistryLocation, appName, appID, RegistryValueKind.String);
                }
            }
            return appID;
        }

        private string GetOS()
        {
            string os = Constants.OtherString;

            // Passing "Other" as the default covers a missing value; a missing key returns null
            // and a non-string value fails the as-cast, and both also fall back to "Other".
            var buildVersion = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.OSProductName, Constants.OtherString) as String;
            if (buildVersion != null)
            {
                os = buildVersion;
            }

            return os;
        }
    }

    /// <summary>
    /// One caller-supplied eVar: Number picks the "eVar" key suffix, Value is the text sent; the
    /// default constructor gives number 0 and an empty value.
    /// </summary>
    public sealed class eVarElement
    {
        public eVarElement()
        {
            this.Number = 0;
            this.Value = String.Empty;
        }

        public eVarElement(int num, String value)
        {
            // Rejects null only here; the Value setter itself accepts any value.
            if (value == null)
            {
                throw new System.ArgumentNullException("value");
            }
            this.Number = num;
            this.Value = value;
        }

        public int Number { get; set; }
        public String Value { get; set; }

    }
}
