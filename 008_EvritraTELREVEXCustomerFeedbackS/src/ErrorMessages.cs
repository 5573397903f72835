/*
 * Holds the message texts that the agent passes to ArgumentException and to Log.writeError when a
 * required argument or constructor field is null or empty.
 */
namespace Evritra.TELREVEX.CustomerFeedbackSDK
{
    static class ErrorMessages
    {
        //PARAMETERS MISSING OR NULL
        public static string MissingArgument = "Metric logging method has a null or empty agrument";
        public static string AppNameNotGiven = "The name of the application which is having metric collection logged, must contain a valid value";
        public static string RequiredFieldIsEmpty = "One or more required fields are null or empty. " +
                                                    "These fields are requred: appName, appVersion, usersCountry, usersLocale. This is what Evritra uses to track user metics";
    }
}
