/*
 * Names the outcomes a subscription-file download can report, from skipping an attempt already
 * made today through success and the failure cases.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Evritra.QualityStats.Services.Settings;
using Evritra.Tools.Logging;


namespace Evritra.QualityStats.Services.FileDownloader
{
    public enum DownloadSubscriptionFileResult
    {
        AlreadyAttemptedDownloadToday,
        Success,
        NotModified,
        ServerCannotBeFound,
        Untrusted,
        Failed
    }
}
