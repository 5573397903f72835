/*
 * Holds the fixed strings and indices that the metric agent uses. These include registry paths and
 * value names for reading the Windows version, key names for the event dictionary it sends, event
 * and custom variable identifiers, and text values such as "True", "Unknown" and "Other". Each
 * event method in the agent picks one eventN and a few eVarN keys from here, and LogEvent adds the
 * shared keys. The fields are static readonly, so other code reads them but cannot reassign them.
 */
namespace Evritra.TELREVEX.CustomerFeedbackSDK
{
    /// <summary>
    /// Has no access modifier, so the class is internal and only code in this assembly can read
    /// these values.
    /// </summary>
    static class Constants
    {
        /// <summary>
        /// These constants are set based on statnerd Microsoft Windows 
        ///registry for OS information
        /// </summary>
        public static readonly int OsMajor = 0;
        /// <summary>
        /// OsMajor and OsMinor are array positions, not version numbers. GetOS splits a value such
        /// as "6.2" on '.', then reads index 0 ("6") as the major part and index 1 ("2") as the
        /// minor part, which gives Win8.
        /// </summary>
        public static readonly int OsMinor = 1;
        /// <summary>
        /// Ends with a backslash so that it joins directly with OSVersionKey to form the full key
        /// path passed to Registry.GetValue.
        /// </summary>
        public static readonly string HKeyLocalMachine = @"HKEY_LOCAL_MACHINE\";
        public static readonly string OSVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// OSCurrentVersion names the registry value holding a dotted major.minor string, which
        /// GetOS parses.
        /// </summary>
        public static readonly string OSCurrentVersion = "CurrentVersion";
        public static readonly string OSCurrentBuild = "CurrentBuild";

        //stuff for adobe data points
        public static readonly string events = "events";
        /// <summary>
        /// Key names of the dictionary that LogEvent fills before passing it on. The events key
        /// carries the single eventN identifier, visitorID the per-app user guid, timestamp a UTC
        /// time string, and reportSuiteID and serverUrl the development or production target.
        /// </summary>
        public static readonly string pageName = "pageName";
        public static readonly string visitorID = "visitorID";
        public static readonly string timestamp = "timestamp";
        public static readonly string reportSuiteID = "reportSuiteID";
        public static readonly string serverUrl = "serverUrl";
        public static readonly string sc_xml_ver = "sc_xml_ver";
        /// <summary>
        /// Labels that GetOS returns. Major "5" gives WinXP, and major "6" with minor "1", "2" or
        /// "3" gives Win7, Win8 or Win8.1.
        /// </summary>
        public static readonly string Win7 = "Win7";
        public static readonly string Win8 = "Win8";
        public static readonly string Win81 = "Win8.1";
        public static readonly string WinXP = "WinXP";

        //adode events
        public static readonly string event1 = "event1";
        /// <summary>
        /// Event identifiers stored under the events key. Each Log method in the agent sends one;
        /// for example, LogComponentActivity sends event3 and LogWERActivity sends event15.
        /// </summary>
        public static readonly string event2 = "event2";
        public static readonly string event3 = "event3";
        public static readonly string event4 = "event4";
        public static readonly string event5 = "event5";
        public static readonly string event6 = "event6";
        public static readonly string event7 = "event7";
        public static readonly string event8 = "event8";
        public static readonly string event9 = "event9";
        public static readonly string event10 = "event10";
        public static readonly string event11 = "event11";
        public static readonly string event12 = "event12";
        public static readonly string event13 = "event13";
        public static readonly string event14 = "event14";
        public static readonly string event15 = "event15";

        //adobe custom variables
        public static readonly string eVar1 = "eVar1";
        /// <summary>
        /// Custom variable keys. LogEvent fills eVar1 to eVar5, eVar7 to eVar9, eVar12 and eVar33
        /// on every event, and the individual event methods use the remaining ones.
        /// </summary>
        public static readonly string eVar2 = "eVar2";
        public static readonly string eVar3 = "eVar3";
        public static readonly string eVar4 = "eVar4";
        public static readonly string eVar5 = "eVar5";
        public static readonly string eVar6 = "eVar6";
        public static readonly string eVar7 = "eVar7";
        public static readonly string eVar8 = "eVar8";
        public static readonly string eVar9 = "eVar9";
        public static readonly string eVar10 = "eVar10";
        public static readonly string eVar11 = "eVar11";
        public static readonly string eVar12 = "eVar12";
        public static readonly string eVar13 = "eVar13";
        public static readonly string eVar14 = "eVar14";
        public static readonly string eVar15 = "eVar15";
        public static readonly string eVar16 = "eVar16";
        public static readonly string eVar17 = "eVar17";
        public static readonly string eVar18 = "eVar18";
        public static readonly string eVar19 = "eVar19";
        public static readonly string eVar20 = "eVar20";
        public static readonly string eVar21 = "eVar21";
        public static readonly string eVar22 = "eVar22";
        public static readonly string eVar23 = "eVar23";
        public static readonly string eVar24 = "eVar24";
        public static readonly string eVar25 = "eVar25";
        public static readonly string eVar26 = "eVar26";
        public static readonly string eVar27 = "eVar27";
        public static readonly string eVar28 = "eVar28";
        public static readonly string eVar29 = "eVar29";
        public static readonly string eVar30 = "eVar30";
        public static readonly string eVar31 = "eVar31";
        public static readonly string eVar32 = "eVar32";
        public static readonly string eVar33 = "eVar33";
        public static readonly string eVar34 = "eVar34";
        public static readonly string eVar35 = "eVar35";
        /// <summary>
        /// eVar37 to eVar40 carry the WER signature, the two patch flags and the user comment in
        /// LogWERActivity.
        /// </summary>
        public static readonly string eVar37 = "eVar37";
        public static readonly string eVar38 = "eVar38";
        public static readonly string eVar39 = "eVar39";
        public static readonly string eVar40 = "eVar40";

        //misc strings
        public static readonly string Enable = "Enable";
        /// <summary>
        /// Enable and Disable are the eVar10 values that LogMetricCollectionStatusChanged sends for
        /// opting in and opting out.
        /// </summary>
        public static readonly string Disable = "Disable";
        /// <summary>
        /// The device property setters store UnknownString when given null or empty input.
        /// OtherString is GetOS's result, and its registry default, for any version it does not
        /// map.
        /// </summary>
        public static readonly string UnknownString = "Unknown";
        public static readonly string OtherString = "Other";
        /// <summary>
        /// Boolean flags are sent as these two strings, chosen by a conditional expression in each
        /// agent method.
        /// </summary>
        public static readonly string True = "True";
        public static readonly string False = "False";
        //Bug uncovered in metric collection in the WER service failure. No comment would be sent for some WER failures. 
        public static readonly string NoUserComment = "No comment reported";

    }
}
