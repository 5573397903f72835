/*
 * Keeps a local XML conversion file, named from the application name and version, and turns
 * numeric IDs into friendly names from tables inside it. DownloadConversionFile refreshes the
 * cached copy at most once a day unless the local copy fails the trust check. It picks the
 * production or test folder and deletes a downloaded file that comes back untrusted. The lookup
 * methods go through GetMappingTable, which parses a table's "id,name;id,name" text on every call.
 * That text comes from a document that is deserialized once and then kept in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Evritra.QualityStats.Services.FileDownloader;
using Evritra.Tools.Logging;
 
namespace Evritra.QualityStats.Services.ConversionManager
{
    internal sealed class ConversionManager : IConversionManager
    {
        private static readonly string ProdSubscriptionFileUrlFolder = "https://download.vendor.example/enm/qualitystats/config/";
        private static readonly string TestSubscriptionFileUrlFolder = "https://download.vendor.example/pccbbs/thinkvantage_en/metroapps/Metrics/Test/";
        /// <summary>
        /// Set on each download attempt from the chosen folder and the file name.
        /// </summary>
        private string UrlPathToConversionFile; 
        private readonly string _conversionFileName;
        private readonly string _conversionFileCacheLocation;
        private readonly string _conversionFileAndPath;
        /// <summary>
        /// Null until the first successful deserialization. After that, this instance never reads
        /// the file again, even if a newer copy is downloaded.
        /// </summary>
        private QualityStatsConversion _conversionTables;
       
        #region "Public"

        public ConversionManager(string fileLocation, string appName, string appVersion)
        {
            if (string.IsNullOrEmpty(fileLocation))
            {
                throw new ArgumentNullException("fileLocation");
            }
            _conversionFileCacheLocation = fileLocation;
            // For example, appName "Reports" and appVersion "2.1" give "Reports-2.1.xml". That
            // name is used both as the cached file name and as the last part of the download URL.
            _conversionFileName = string.Format("{0}-{1}.xml", appName, appVersion);
            _conversionFileAndPath = Path.Combine(_conversionFileCacheLocation, _conversionFileName);
        }

        /// <summary>
        /// Both dates are passed by reference into the downloader calls, so the caller sees any
        /// change those calls make to them.
        /// </summary>
        public DownloadSubscriptionFileResult DownloadConversionFile(ref DateTime lastModifiedDate, ref DateTime lastCheckedDate)
        {
            var result = DownloadSubscriptionFileResult.Success;
            try
            {
                Logger.Log(Logger.LogSeverity.Information, "Entering ConversionManager.DownloadConversionFile");

                bool beenCheckedToday = SubscriptionFileDownloader.HaveWeAttemptedToDownloadTheFile(ref lastCheckedDate);
                bool fileIsTrusted = SubscriptionFileDownloader.IsFileTrusted(_conversionFileAndPath);
                // A download is attempted when no attempt has been recorded today or when the
                // cached file fails the trust check. Otherwise the method returns
                // AlreadyAttemptedDownloadToday without touching the file.
                if (!beenCheckedToday || !fileIsTrusted)
                {
                    if (!fileIsTrusted)
                    {
                        // For an untrusted local copy, the recorded modification date is reset to
                        // the earliest possible value before the download.
                        lastModifiedDate = DateTime.MinValue;
                    }

                    var urlFolder = ProdSubscriptionFileUrlFolder;
                    if(SubscriptionFileDownloader.UseDevelopmentServer())
                    {
                        urlFolder = TestSubscriptionFileUrlFolder;
                    }

                    UrlPathToConversionFile = Path.Combine(urlFolder, _conversionFileName);
                    result = SubscriptionFileDownloader.DownloadFile(UrlPathToConversionFile, _conversionFileCacheLocation, _conversionFileName,
                                                                    ref lastModifiedDate, true);
                    if (result == DownloadSubscriptionFileResult.Untrusted)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Conversion File not trusted");
                        // Removes the untrusted download from the cache folder, so a later load
                        // finds no file to deserialize.
                        File.Delete(_conversionFileAndPath);
                    }
                    else if (result != DownloadSubscriptionFileResult.Success)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Error occurred while attempting to download subscription file");
                    }
                }
                else
                {
                    result = DownloadSubscriptionFileResult.AlreadyAttemptedDownloadToday;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the delete, is reported as Failed rather
                // than rethrown.
                result = DownloadSubscriptionFileResult.Failed;
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in ConversionManager.DownloadConversionFile: {0}", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns an empty list when the file cannot be loaded or when no table matches the name,
        /// which is compared without case. Pairs that do not split into exactly two parts are
        /// skipped, so "1,Alpha;2,Beta;3" gives two mappings.
        /// </summary>
        public List<ConversionMapping> GetMappingTable(string tableName)
        {
            var result = new List<ConversionMapping>();
            var conversion = DeserializeConversionFile();
            if (conversion != null && conversion.ConversionList != null)
            {
                var nodeTable = conversion.ConversionList.FirstOrDefault(x => x.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
                if (nodeTable != null)
                {
                    var mappingPairs = nodeTable.TableData.Split(';');
                    foreach (var pair in mappingPairs)
                    {
                        var values = pair.Split(',');
                        if (values.Length == 2)
                        {
                            result.Add(new ConversionMapping(values[0], values[1]));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns Constants.UnknownString when the table name is null or empty, or when no entry
        /// matches the ID.
        /// </summary>
        public string IdToString(string tableName, int id)
        {
            var result = Constants.UnknownString;
            if (!string.IsNullOrEmpty(tableName))
            {
                var mappingTable = GetMappingTable(tableName);
                ConversionMapping entry = GetTableEntry(mappingTable, id);
                if (entry != null)
                {
                    result = entry.FriendlyName;
                }
            }
            return result;
        }

        /// <summary>
        /// Produces one string per element, in the same order. An element with no mapping becomes
        /// "eVar" followed by its number, so number 7 becomes "eVar7". Returns an empty list for an
        /// empty table name or a null array.
        /// </summary>
        public List<string> EvarstoString(string tableName, eVarElement[] eVars)
        {
            var result = new List<string>();
            if (!string.IsNullOrEmpty(tableName) && eVars != null)
            {
                var mappingTable = GetMappingTable(tableName);
                ConversionMapping entry = null;
                foreach (var evar in eVars)
                {
                    entry = GetTableEntry(mappingTable, evar.Number);
                    if (entry != null)
                    {
                        result.Add(entry.FriendlyName);
                    }
                    else
                    {
                        result.Add("eVar" + evar.Number.ToString());
                    }
                }
            }
            return result;
        }
  
        /// <summary>
        /// True only after DeserializeConversionFile has loaded the file, which happens on the
        /// first lookup and not on download.
        /// </summary>
        public bool ConversionFileLoaded
        {
            get { return _conversionTables != null; }    
        }
        #endregion
        #region "Private"
        private ConversionMapping GetTableEntry(List<ConversionMapping> mappingTable, int id)
        {
            ConversionMapping result = null;
            if (mappingTable != null)
            {
                // IDs are matched as strings against the decimal text of id, so a stored " 5" or
                // "05" does not match 5.
                result = mappingTable.FirstOrDefault(x => x.Id.Equals(id.ToString()));
            }
            return result;
        }

        private QualityStatsConversion DeserializeConversionFile()
        {
            StreamReader reader = null;
            try
            {
                // The trust check is repeated here, so a file that fails it is never deserialized.
                // Errors are logged, and the cached value, possibly null, is returned.
                if (_conversionTables == null && SubscriptionFileDownloader.IsFileTrusted(_conversionFileAndPath))
                {
                    var s = new XmlSerializer(typeof(QualityStatsConversion));
                    reader = new StreamReader(_conversionFileAndPath);
                    _conversionTables = (QualityStatsConversion)s.Deserialize(reader);
                }

            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Thrown in DeserialzeConversionFile. {0}", ex.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return _conversionTables;
        }
        #endregion
    }
}
