/*
 * Fetches a subscription XML file over HTTP into the temp folder, accepts it only if
 * XMLFileValidator reports it trusted, and then moves it into the subscription folder in place of
 * any earlier copy. DownloadFile drives this flow: it checks connectivity, downloads using the
 * caller's last-modified date, validates through IsFileTrusted, and hands off to
 * CopyNewSubscriptionFile, which uses RemoveAttribute to clear attributes that block deletion.
 * Each outcome maps to a DownloadSubscriptionFileResult value, and exceptions are logged and
 * returned as Failed rather than thrown. HaveWeAttemptedToDownloadTheFile is a
 * once-per-calendar-day check and UseDevelopmentServer reads a registry switch; no other method
 * here calls either of them.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Win32;
using Evritra.Tools.InternetAccess;
using Evritra.Tools.Logging;
using System.Security.Cryptography.Xml;
using Evritra.CertificateValidation;
using Evritra.QualityStats.Services.Settings;
using Evritra.QualityStats.Services.FileAndDirectroryPermissions;

namespace Evritra.QualityStats.Services.FileDownloader
{
    public sealed class SubscriptionFileDownloader
    {
        /// <summary>
        /// Compares calendar dates only, so the time of day is ignored: with lastAttempt at 23:59
        /// one day, a call at 00:01 the next day returns false, while any later call on the same
        /// day returns true. A lastAttempt dated after today also returns true. The ref argument is
        /// read but never written.
        /// </summary>
        public static bool HaveWeAttemptedToDownloadTheFile(ref DateTime lastAttempt)
        {
            // by default we'll assume we've attempted already
            // we're only allow to attempt to download once a day
            bool attemptedToDownload = true;
            if (DateTime.Now.Date > lastAttempt.Date)
            {
                attemptedToDownload = false;
            }

            return attemptedToDownload;
        }

        /// <summary>
        /// A missing file returns false without calling the validator; any status other than
        /// FileTrusted also counts as untrusted.
        /// </summary>
        public static bool IsFileTrusted(string subscriptionFile)
        {
            bool isTrusted = false;

            if (File.Exists(subscriptionFile))
            {

                isTrusted = (XMLFileValidator.GetTrustStatus(subscriptionFile) == XMLFileValidator.TrustStatus.FileTrusted);
            }

            return isTrusted;
        }

        /// <summary>
        /// lastModifiedDate goes to the HTTP download, and only on a trusted 200 response is it
        /// replaced with the server's date, so the caller can store it for the next call. On every
        /// other path it keeps its value.
        /// </summary>
        public static DownloadSubscriptionFileResult DownloadFile(string subscriptionFileUrl, string subscriptionFolder, string xmlFileName, ref DateTime lastModifiedDate, bool notFoundOK = false)
        {
            DownloadSubscriptionFileResult returnValue = DownloadSubscriptionFileResult.Success;

            try
            {
                if (ToolsInet.IsInternetAvailable())
                {
                    Uri subscriptionFileUri = null;
                    FileDownloadHttp httpDownload = new FileDownloadHttp(null);
                    FileDownloadInfoHttp httpDownloadInfo = null;
                    DateTime lastModifiedDateTime = lastModifiedDate;
                    string downloadFolder = Path.GetTempPath();

                    subscriptionFileUri = new Uri(subscriptionFileUrl);
                    Logger.Log(Logger.LogSeverity.Information, "Subscription File information: Uri = {0}, Last Modified Date = {1}, target folder = {2}, delete = true", subscriptionFileUri, lastModifiedDateTime, downloadFolder);
                    httpDownloadInfo = httpDownload.DownloadFile(subscriptionFileUri, lastModifiedDate, downloadFolder, true, notFoundOK);

                    if (httpDownloadInfo.HttpStatus == HttpStatusCode.OK && httpDownloadInfo.HttpStatus.HasValue)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "XML File downloaded");
                        // The check looks in the temp folder under xmlFileName, so the name must
                        // match the file the download produces, or the file is reported Untrusted.
                        if (IsFileTrusted(Path.Combine(downloadFolder, xmlFileName)))
                        {
                            Logger.Log(Logger.LogSeverity.Information,"XML File trusted");
                            // If the response carries no last-modified date, .Value throws and the
                            // outer catch returns Failed.
                            lastModifiedDate = httpDownloadInfo.DateLastModified.Value;
                            returnValue = CopyNewSubscriptionFile(xmlFileName, downloadFolder, subscriptionFolder);
                        }

                        else
                        {
                            Logger.Log(Logger.LogSeverity.Information, "Downloaded File {0} not trusted", subscriptionFileUrl);
                            returnValue = DownloadSubscriptionFileResult.Untrusted;
                        }
                    }

                    else if (httpDownloadInfo.HttpStatus == HttpStatusCode.NotModified && httpDownloadInfo.HttpStatus.HasValue)
                    {
                        // On a 304 response nothing is validated or moved, and lastModifiedDate
                        // keeps its value.
                        returnValue = DownloadSubscriptionFileResult.NotModified;
                    }

                    else
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Http Status was {0}", httpDownloadInfo.HttpStatus);
                    }
                }

                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "Internet not available");
                    returnValue = DownloadSubscriptionFileResult.ServerCannotBeFound;
                }
            }
            catch (Exception exception)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Occurred in {0}: {1}", "SubscriptionManager.DownloadSubscriptionFile:", exception.Message);
                // Errors from the URL, the download or the date lookup all end here, so callers
                // receive Failed instead of an exception.
                returnValue = DownloadSubscriptionFileResult.Failed;
            }

            return returnValue;
        }

        /// <summary>
        /// File.Move will not overwrite an existing file, which is why the destination is deleted
        /// first. A failure in the retry, the move or the permission call is logged and returns
        /// Failed; if the delete succeeded, the subscription folder is then left without the file.
        /// </summary>
        private static DownloadSubscriptionFileResult CopyNewSubscriptionFile(string xmlFileName, string downloadFolder, string subscriptionFolder)
        {
            DownloadSubscriptionFileResult returnValue = DownloadSubscriptionFileResult.Success;

            try
            {
                string sourceFile = Path.Combine(downloadFolder, xmlFileName);
                string destFile = Path.Combine(subscriptionFolder, xmlFileName);

                // get rid of any hidden, read-only or anything else that would keep us from copying a new version of the file over
                try
                {
                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }
                }
                catch
                {
                    // Reached only when the first delete throws: Hidden and ReadOnly are cleared
                    // and the delete is retried, and a second failure goes to the outer catch.
                    FileAttributes attributes = File.GetAttributes(destFile);
                    attributes = RemoveAttribute(attributes, FileAttributes.Hidden);
                    attributes = RemoveAttribute(attributes, FileAttributes.ReadOnly);
                    File.SetAttributes(destFile, attributes);
                    File.Delete(destFile);
                }

                File.Move(sourceFile, destFile);
                PermissionManager.SetFileModifyByAll(destFile);
            }
            catch (Exception exception)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Occurred in {0}: {1}", "SubscriptionManager.CopyNewSubscriptionFile:", exception.Message);
                returnValue = DownloadSubscriptionFileResult.Failed;
            }

            return returnValue;
        }

        /// <summary>
        /// Clears the given bits and keeps the rest: ReadOnly|Hidden|Archive is 1|2|32 = 35, and
        /// removing Hidden gives 35 &amp; ~2 = 33, which is ReadOnly|Archive. Removing a flag that
        /// is not set changes nothing.
        /// </summary>
        private static FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            return attributes & ~attributesToRemove;
        }

        #region DevelopmentServerRequest
        private static readonly string QualityStatsRegKey = @"HKEY_LOCAL_MACHINE\Software\Evritra\QualityStats";
        private static readonly string QualityStatsTestValue = "QSTest";

		public static bool UseDevelopmentServer()
        {
            bool result = false;

            // for unit testing purposes we check a specific registry value:
            // Key: HKEY_LOCAL_MACHINE\Software\Evritra\QualityStats
            // Value (ina i32Bit DWord): QSTest
            // if this value exists and is set to 1 we will point our test to
            // our development server instead of our staging server which is the
            // default.
            object regValue = Microsoft.Win32.Registry.GetValue(QualityStatsRegKey, QualityStatsTestValue, 0);

            // Registry.GetValue returns null when the key is missing and the default 0 when the
            // key exists without the value, so both cases give false.
            if (regValue != null)
            {
                // Only a value that comes back as a boxed int, as a DWORD does, passes this cast;
                // a string "1" or a QWORD yields null.
                int? checkValue = regValue as int?;

                if (checkValue.HasValue && checkValue.Value == 1)
                {
                    result = true;
                }
            }

            return result;
        }
        #endregion
    }
}
