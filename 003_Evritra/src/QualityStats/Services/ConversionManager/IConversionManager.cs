/*
 * Declares the conversion-file download; its two dates pass by reference so an implementation can
 * update them.
 */
using System;
using Evritra.QualityStats.Services.FileDownloader;

namespace Evritra.QualityStats.Services.ConversionManager
{
    internal interface IConversionManager
    {
        DownloadSubscriptionFileResult DownloadConversionFile(ref DateTime lastModifiedDate, ref DateTime lastCheckedDate);
    }
}
