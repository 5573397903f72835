using System;

/* Constants used by the C# Evritra Metric Collection API is located here
 * Scope associated with a Constant is internal
 * OS version and name constants are defined here
 * PageName defines the page being displayed for which the metric is being recorded
*/
namespace Evritra.MetricCollectionSDK
{
    /// <summary>
    /// Key names and fallback strings shared by the event builder and the registry lookups.
    /// </summary>
    static class Constants
    {
        //OS version and name constants
        public static readonly string HKeyLocalMachine = @"HKEY_LOCAL_MACHINE\";
        /// <summary>
        /// Read under HKEY_LOCAL_MACHINE to get the Windows product name reported in eVar12.
        /// </summary>
        public static readonly string OSVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public static readonly string OSProductName = @"ProductName";
        public static readonly string OSCurrentBuild = @"CurrentBuild";
        public static readonly String NotApplicable = @"not applicable";

        public static readonly String events = "events";
        public static readonly String pageName = "pageName";
        public static readonly String visitorID = "visitorID";
        public static readonly String timestamp = "timestamp";
        public static readonly String reportSuiteID = "reportSuiteID";
        public static readonly String serverUrl = "serverUrl";
        public static readonly String sc_xml_ver = "sc_xml_ver";

        /// <summary>
        /// Stored for device fields left empty by the caller.
        /// </summary>
        public static readonly String UnknownString = "Unknown";
        /// <summary>
        /// Reported as the OS when the product name cannot be read.
        /// </summary>
        public static readonly String OtherString = "Other";

        /// <summary>
        /// Prefixed to a caller's eVar number to form the key, e.g. "eVar" + 3 gives "eVar3".
        /// </summary>
        public static readonly String eVarBase = "eVar";
        /// <summary>
        /// Prefixed to the event ID, so 4 gives "event4".
        /// </summary>
        public static readonly String eventBase = "event";

        //EVariables
        public static readonly String eVar1 = "eVar1";
        public static readonly String eVar2 = "eVar2";
        public static readonly String eVar3 = "eVar3";
        public static readonly String eVar4 = "eVar4";
        public static readonly String eVar5 = "eVar5";
        public static readonly String eVar6 = "eVar6";
        public static readonly String eVar7 = "eVar7";
        public static readonly String eVar8 = "eVar8";
        public static readonly String eVar9 = "eVar9";
        public static readonly String eVar10 = "eVar10";
        public static readonly String eVar11 = "eVar11";
        public static readonly String eVar12 = "eVar12";
        public static readonly String eVar13 = "eVar13";
        public static readonly String eVar14 = "eVar14";
    }
}
