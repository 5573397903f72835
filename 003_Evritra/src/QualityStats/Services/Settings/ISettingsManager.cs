/*
 * Declares the persisted settings offered to callers: three session strings and two
 * subscription-file timestamps typed as DateTime.
 */
using System;

namespace Evritra.QualityStats.Services.Settings
{
    interface ISettingsManager
    {
        string SessionID { get; set; }
        string SessionCreated { get; set; }
        string LastEventLogged { get; set; }

        DateTime SubscriptionFileLastModified { get; set; }
        DateTime SubscriptionFileLastChecked { get; set; }
    }
}
