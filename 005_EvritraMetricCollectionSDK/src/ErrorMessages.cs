using System;

/* ErrorMessages are used when an exception is thrown
 * Scope associated with a string is internal
 * These messages contain information on the correct usage of the Metric Collection API in English
*/
namespace Evritra.MetricCollectionSDK
{
    #region Error Messages
    /// <summary>
    /// Each message is the text of the ArgumentException thrown when a required value is missing,
    /// so changing it changes what callers see.
    /// </summary>
    static class ErrorMessages
    {
        public static String MissingArgument = "Metric logging method has a null or empty agrument";
        public static String AppNameNotGiven = "The name of the application which is having metric collection logged, must contain a valid value";
        /// <summary>
        /// Thrown by the constructor when appName, appVersion, country, locale or reportSuite is
        /// null or empty.
        /// </summary>
        public static string RequiredFieldIsEmpty = "One or more required fields are null or empty. These fields are requred: appName, appVersion, usersCountry, usersLocale, reportSuite. This is what Evritra uses to track user metics";
    }
    #endregion
}
