using System;

namespace Evritra.TELREVEX.CustomerFeedbackSDK
{
    /// <summary>
    /// All Evritra data collection/metric collection SDKs must implement this interface in order to conform to standards
    /// </summary>
    interface IMetricCollectionAgent
    {
        #region Agent Properties

        /// <summary>
        /// metric collection library should already have a static instance to check the app
        /// metric collection setting so they can turn on and off logging at runtime if the
        /// metric collection setting changes
        /// </summary>
        bool DataCollectionAllowed { get; set; }
        /// <summary>
        /// The app name for logging and registry
        /// </summary>
        string AppName { get; }
        /// <summary>
        /// App Version for logging
        /// </summary>
        string AppVersion { get; }

        //Begin device specifics
        /// <summary>
        /// System.computerModel - MTM 
        /// </summary>
        string Mtm { get; set; }
        /// <summary>
        /// System.hardware.manufacture
        /// </summary>
        string Brand { get; set; }
        /// <summary>
        /// It is an optional value
        /// </summary>
        string SubBrand { get; set; }
        /// <summary>
        /// system.hardware.SystemFamily
        /// </summary>
        string Family { get; set; }

        //begin user locale specifics
        /// <summary>
        /// formatted ISOCOUNTRY like USA or CAN
        /// </summary>
        string UsersCountry { get; }
        /// <summary>
        /// for now this is not ISO specific but it will have to be in the future
        /// </summary>
        string UsersLocale { get; }

        #endregion Agent Properties


        #region User Collection Events
        /// <summary>
        /// Please implement this function so users can opt out of data collection at any time while using the app
        /// This request must be respected if it is given more than once anytime during the main apps runtime
        /// </summary>
        /// <param name="userOptedIn"></param>
        /// <returns></returns>
        bool LogMetricCollectionStatusChanged(bool userOptedIn);

        /// <returns>
        /// Suggested values to pass are strings like:
        /// "Low Priority Notification Shown"
        /// "App opened in Preferences Mode"
        /// "background timer"
        /// "user changed device status"
        bool LogApplicationStateChanged(string appState);

        #endregion 

        #region App specific Metric Events (for general use)
         /// <summary>
        /// Allows analysts to segment any action based on the a component name, it's type, and the action
        /// </summary>
        /// <param name="componentName">eAUIExpertMode</param>
        /// <param name="componentType">Button</param>
        /// <param name="componentAction">Clicked</param>
        /// <returns></returns>
        bool LogComponentActivity(string componentName, string componentType, string componentAction);

        /// <summary>
        /// Allows the data collection agent to create a log entry stating what parameters 
        /// are in a view element 
        /// </summary>
        /// <param name="componentName"></param>
        /// <param name="componentParameters"></param>
        /// <returns></returns>
        bool LogViewComponentElement(string componentName, string componentParameters);

        #endregion


        #region App specific Metric Events (to be removed in future revisions of collection agents)

        /// <summary>
        /// To be removed as per direction Evritra Analyst teams
        /// Which suggest more granularity using the generic methods provided
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        bool LogRegistration(string status);

        /// <summary>
        /// To be removed as per direction Evritra Analyst teams
        /// Which suggest more granularity using the generic methods provided
        /// </summary>
        /// <param name="accountType"></param>
        /// <param name="activityPerformed"></param>
        /// <returns></returns>
        bool LogAccoutActivity(string accountType, string activityPerformed);

        /// <summary>
        /// To be removed as per direction Evritra Analyst teams
        /// Which suggest more granularity using the generic methods provided
        /// </summary>
        /// <param name="alertSource"></param>
        /// <param name="alertParams"></param>
        /// <returns></returns>
        bool LogAlert(string alertSource, string alertParams);

        /// <summary>
        /// To be removed as per direction Evritra Analyst teams
        /// Which suggest more granularity using the generic methods provided
        /// </summary>
        /// <param name="messageName"></param>
        /// <param name="messageType"></param>
        /// <param name="messageID"></param>
        /// <param name="messageAction"></param>
        /// <returns></returns>
        bool LogMessageActivity(string messageName, string messageType, string messageID, string messageAction);

        /// <summary>
        /// To be removed as per direction Evritra Analyst teams
        /// Which suggest more granularity using the generic methods provided
        /// </summary>
        /// <param name="searchString"></param>
        /// <returns></returns>
        bool LogSearchActivity(string searchString);

        /// <summary>
        /// To be removed as per direction Evritra Analyst teams
        /// Which suggest more granularity using the generic methods provided
        /// </summary>
        /// <param name="settingName"></param>
        /// <param name="settingValue"></param>
        /// <returns></returns>
        bool LogSettingActivity(string settingName, string settingValue);

        /// <summary>
        /// To be removed as per direction Evritra Analyst teams
        /// Which suggest more granularity using the generic methods provided
        /// </summary>
        /// <param name="featureName"></param>
        /// <param name="featureParm"></param>
        /// <returns></returns>
        bool LogFeatureActivity(string featureName, string featureParm);

        #endregion
    }
}
