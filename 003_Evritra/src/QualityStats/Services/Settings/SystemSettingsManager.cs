/*
 * Keeps four subscription and conversion timestamps in Settings.xml inside the data folder given
 * to the constructor, stored as a serialized QualityStatsSystemSettings object. The first property
 * access loads the file into _settings, and that cached object is reused from then on, so later
 * changes to the file by another process are not read back. Each setter changes one field and
 * writes the whole cached object back, which also rewrites the other three values from this
 * instance's copy. A machine-wide named mutex serializes the reads and writes of the file between
 * processes.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;
using Evritra.Tools.Logging;

namespace Evritra.QualityStats.Services.Settings
{
    internal sealed class SystemSettingsManager : ISystemSettingsManager
    {
        private const string SettingsFileName = "Settings.xml";
        /// <summary>
        /// This is the name of the system-wide mutex, not a file name; any process must use the
        /// same string to share the lock.
        /// </summary>
        private const string SettingsGuid = "4C979090-880A-4BE3-990A-375B6A8AC7B9";
        private readonly string _qualityStatsSettingsFile;
        private QualityStatsSystemSettings _settings;
        private static Mutex _SettingsLock;

        public SystemSettingsManager(string qualityStatsDataFolder)
        {
            
            bool createdNew = false;

            MutexSecurity securitySettings = new MutexSecurity();
     
            MutexAccessRule rule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null), 
                MutexRights.FullControl, 
                AccessControlType.Allow);

            securitySettings.AddAccessRule(rule);

            // The rule granting full control to the World SID lets processes running under other
            // accounts open this same named mutex.
            _SettingsLock = new Mutex(false, SettingsGuid, out createdNew, securitySettings);

            if (string.IsNullOrEmpty(qualityStatsDataFolder))
            {
                throw new ArgumentNullException("qualityStatsDataFolder");
            }

            _qualityStatsSettingsFile = Path.Combine(qualityStatsDataFolder, SettingsFileName);
        }

        /// <summary>
        /// Returns DateTime.MinValue when there is no file, when the stored string is null or
        /// empty, or when it does not parse, because TryParse sets its out value to MinValue on
        /// failure.
        /// </summary>
        public DateTime SubscriptionFileLastModified
        {
            get
            {
                string dateString = string.Empty;
                DateTime returnDateTime = DateTime.MinValue;

                if (_settings == null)
                {
                    LoadSettings();
                }

                dateString = _settings.SubscriptionFileLastModified;
                DateTime.TryParse(dateString, out returnDateTime);
                return returnDateTime;
            }
            // Setting loads the file first if it was not loaded, so saving keeps the other values.
            set
            {
                if (_settings == null)
                {
                    LoadSettings();
                }

                // ToString uses the current culture's general format, which drops fractional
                // seconds, so 14:30:15.750 reads back as 14:30:15. Parsing uses the culture that
                // is current at read time, so text written under another culture may parse to a
                // different value or to MinValue.
                _settings.SubscriptionFileLastModified = value.ToString();
                SaveSettings();
            }
        }

        /// <summary>
        /// Follows the same load, parse and save pattern as SubscriptionFileLastModified, applied
        /// to its own field.
        /// </summary>
        public DateTime SubscriptionFileLastChecked
        {
            get
            {
                string dateString = string.Empty;
                DateTime returnDateTime = DateTime.MinValue;

                if (_settings == null)
                {
                    LoadSettings();
                }

                dateString = _settings.SubscriptionFileLastChecked;
                DateTime.TryParse(dateString, out returnDateTime);
                return returnDateTime;
            }
            set
            {
                if (_settings == null)
                {
                    LoadSettings();
                }

                _settings.SubscriptionFileLastChecked = value.ToString();
                SaveSettings();
            }
        }

        public DateTime ConversionFileLastModified
        {
            get
            {
                string dateString = string.Empty;
                DateTime returnDateTime = DateTime.MinValue;

                if (_settings == null)
                {
                    LoadSettings();
                }

                dateString = _settings.ConversionFileLastModified;
                DateTime.TryParse(dateString, out returnDateTime);
                return returnDateTime;
            }
            set
            {
                if (_settings == null)
                {
                    LoadSettings();
                }

                _settings.ConversionFileLastModified = value.ToString();
                SaveSettings();
            }
        }

        public DateTime ConversionFileLastChecked
        {
            get
            {
                string dateString = string.Empty;
                DateTime returnDateTime = DateTime.MinValue;

                if (_settings == null)
                {
                    LoadSettings();
                }

                dateString = _settings.ConversionFileLastChecked;
                DateTime.TryParse(dateString, out returnDateTime);
                return returnDateTime;
            }
            set
            {
                if (_settings == null)
                {
                    LoadSettings();
                }

                _settings.ConversionFileLastChecked = value.ToString();
                SaveSettings();
            }
        }

        /// <summary>
        /// _settings is replaced with a fresh default object before anything is read, so a missing
        /// file, a failed deserialize or an exception each leave defaults in place of any earlier
        /// values. It returns true only when deserialization completed. The mutex is held only
        /// while the file is being read.
        /// </summary>
        private bool LoadSettings()
        {
            bool settingsValid = false;
            _settings = new QualityStatsSystemSettings();
            StreamReader streamReader = null;
            bool lockHeld = false;

            try
            {
                // make sure the settings file exists.
                if (File.Exists(_qualityStatsSettingsFile))
                {
                    lockHeld = true;
                    _SettingsLock.WaitOne();
                    var serializer = new XmlSerializer(typeof(QualityStatsSystemSettings));
                    streamReader = new StreamReader(_qualityStatsSettingsFile);
                    _settings = (QualityStatsSystemSettings)serializer.Deserialize(streamReader);
                    settingsValid = true;
                    _SettingsLock.ReleaseMutex();
                    lockHeld = false;
                }

                // Covers a deserializer result of null, so the property getters can still
                // dereference _settings afterwards.
                if (_settings == null)
                {
                    Logger.Log(Logger.LogSeverity.Information, "Unable to deserialize settings XML file, possible corruption");
                    _settings = new QualityStatsSystemSettings();
                }
            }

            catch(Exception exception)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Thrown in LoadSettings: {0}", exception.Message);
            }

            finally
            {
                if (streamReader != null)
                {
                    streamReader.Close();
                }

                // Releases the mutex if an exception skipped the release in the try block.
                if (lockHeld)
                {
                    _SettingsLock.ReleaseMutex();
                }
            }

            return settingsValid;
        }

        /// <summary>
        /// Writes the whole cached object while holding the mutex. The data folder is not created
        /// here: if it is missing, the StreamWriter throws and the exception is only logged.
        /// </summary>
        private bool SaveSettings()
        {
            bool settingSaved = false;
            bool lockHeld = false;

            try
            {
                if (_settings != null)
                {
                    lockHeld = true;
                    _SettingsLock.WaitOne();
                    var serializer = new XmlSerializer(typeof(QualityStatsSystemSettings));
                    // StreamWriter replaces the file's previous content instead of appending to
                    // it.
                    using (TextWriter writer = new StreamWriter(_qualityStatsSettingsFile))
                    {
                        serializer.Serialize(writer, _settings);
                    }

                    // On success the mutex is released inside the try; lockHeld tells the finally
                    // block whether a release is still owed.
                    _SettingsLock.ReleaseMutex();
                    lockHeld = false;
                }

                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "settings object null");
                }

            }
            catch (Exception exception)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Thrown: {0}", exception.Message);
            }
            finally
            {
                if (lockHeld)
                {
                    _SettingsLock.ReleaseMutex();
                }
            }

            return settingSaved;
        }
    }
}
