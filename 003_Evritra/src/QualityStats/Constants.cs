/*
 * Holds the fixed strings for quality statistics: data folder path templates, session timing
 * defaults, the registry location of the Windows product name, placeholder labels, date and time
 * formats, and the field names for event data such as visitor, page, timestamp and numbered eVar
 * slots.
 */
namespace Evritra.QualityStats
{
    internal sealed class Constants
    {
        /// <summary>
        /// The single {0} placeholder is meant for string.Format and puts one folder level between
        /// Evritra and QualityStats.
        /// </summary>
        public static readonly string SystemDataFolderTemplate = @"C:\ProgramData\Evritra\{0}\QualityStats";
        /// <summary>
        /// Takes two format arguments: {0} is the base directory and {1} fills the same slot that
        /// {0} fills in the system template.
        /// </summary>
        public static readonly string UserDataFolderTemplate = @"{0}\Evritra\{1}\QualityStats";

        public static readonly string ErrorLogFileName = "QualityStatsErrors";
        /// <summary>
        /// The minutes are kept as text, so a caller must parse them before doing arithmetic.
        /// </summary>
        public static readonly string SessionDefaultMaxMinutesBetweenPosts = "30";
        /// <summary>
        /// 1440 minutes is 24 hours, so a session lasts at most one day by default.
        /// </summary>
        public static readonly string SessionDefaultMaxMinutesForSession = "1440";

        /// <summary>
        /// Joined with OSVersionKey, this gives the full HKEY_LOCAL_MACHINE path in the form
        /// Registry.GetValue accepts, and OSProductName is the value name read under it.
        /// </summary>
        public static readonly string HKeyLocalMachine = @"HKEY_LOCAL_MACHINE\";
        public static readonly string OSVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public static readonly string OSProductName = "ProductName";

        public static readonly string UnknownString = "Unknown";
        public static readonly string OtherString = "Other";

        #region ad constants
        internal static class ADConstants
        {
            public static readonly string ReportUsageStatistics = "ReportUsageStatistics";
        }
        #endregion

        #region Formatting Constants
        /// <summary>
        /// Constants for formatting date and time
        /// </summary>
        internal static class Formatting
        {

            /// <summary>
            /// A custom .NET format with a four-digit year and two-digit month and day, joined by
            /// hyphens.
            /// </summary>
            internal const string Date = "yyyy-MM-dd";

            /// <summary>
            /// HH is the 24-hour clock, so 3 PM renders as 15 rather than 03.
            /// </summary>
            internal const string Time = "HH:mm:ss";
        }
        #endregion //Formatting Constants

        #region framework constants
        public static readonly string events = "events";
        /// <summary>
        /// A base prefix: adding a number gives the slot name, for example "eVar" plus 3 gives
        /// "eVar3", which matches the fields below.
        /// </summary>
        public static readonly string eVarBase = "eVar";
        public static readonly string eListBase = "list";
        public static readonly string eventBase = "event";


        public static readonly string visitorID = "visitorID";
        public static readonly string pageName = "pageName";
        public static readonly string timestamp = "timestamp";
        public static readonly string reportSuiteID = "reportSuiteID";
        public static readonly string serverUrl = "serverUrl";
        public static readonly string priority = "priority";

        /// <summary>
        /// There are fifteen fixed slot names, eVar1 through eVar15.
        /// </summary>
        public static readonly string eVar1 = "eVar1";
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
        #endregion //framework constants

    }
}
