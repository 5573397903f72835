/*
 * Declares readable and writable last-modified and last-checked dates for the subscription file
 * and the conversion file.
 */
using System;

namespace Evritra.QualityStats.Services.Settings
{
    internal interface ISystemSettingsManager
    {
        DateTime SubscriptionFileLastModified { get; set; }
        DateTime SubscriptionFileLastChecked { get; set; }
        DateTime ConversionFileLastModified { get; set; }
        DateTime ConversionFileLastChecked { get; set; }
    }
}
