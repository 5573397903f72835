/*
 * Holds static message text for failures when logging metrics, including the three fields listed
 * as required.
 */
namespace Evritra.QualityStats
{
    internal static class ErrorMessages
    {
        public static string MissingArgument = "Metric logging method has a null or empty agrument";
        public static string AppNameNotGiven = "The name of the application which is having metric collection logged, must contain a valid value";
        public static string RequiredFieldIsEmpty = "One or more required fields are null or empty. These fields are requred: appName, appVersion, reportSuite. This is what Evritra uses to track user metics";
    }
}
