/*
 * Stores the user's opt-in choice and session details in UserSettings.xml inside the data folder
 * passed to the constructor, as a serialized QualityStatsUserSettings object. Properties load the
 * file into _settings on first use and then keep using that cached object. Each setter changes one
 * field and rewrites the whole file from the cache. A system-wide named mutex guards every read
 * and write, and saving creates the data folder if it does not exist yet.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Evritra.Tools.Logging;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Evritra.QualityStats.Services.Settings
{
    internal class UserSettingsManager : IUserSettingsManager
    {
        private const string SettingsFileName = "UserSettings.xml";
        /// <summary>
        /// This mutex name differs from the one SystemSettingsManager uses, so the user and system
        /// settings files are locked independently.
        /// </summary>
        private const string SettingsGuid = "D3D67351-3DA3-44B3-BF19-0C21908F827B";
        private readonly string _qualityStatsSettingsFile;
        private readonly string _qualityStatsSettingsFolder;
        private QualityStatsUserSettings _settings;
        private static Mutex _SettingsLock;

        public UserSettingsManager(string qualityStatsDataFolder)
        {

            bool createdNew = false;

            MutexSecurity securitySettings = new MutexSecurity();

            MutexAccessRule rule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow);

            securitySettings.AddAccessRule(rule);

            // The rule granting full control to the World SID lets processes under any account
            // open this same named mutex.
            _SettingsLock = new Mutex(false, SettingsGuid, out createdNew, securitySettings);

            if (string.IsNullOrEmpty(qualityStatsDataFolder))
            {
                throw new ArgumentNullException("qualityStatsDataFolder");
            }

            _qualityStatsSettingsFolder = qualityStatsDataFolder;
            _qualityStatsSettingsFile = Path.Combine(qualityStatsDataFolder, SettingsFileName);
        }

        /// <summary>
        /// A missing or empty value yields true. When bool.TryParse fails, though, it sets optIn to
        /// false, so unparsable text such as "yes" reads as opted out. "True" and "false" parse in
        /// any letter case, and the setter writes "True" or "False".
        /// </summary>
        public bool UserOptedIn
        {
            get
            {
                // by default always opt-in unless they say otherwise
                bool optIn = true;
                string optInString = string.Empty;

                if (_settings == null)
                {
                    LoadSettings();
                }

                optInString = _settings.UserOptedIn;

                if (!string.IsNullOrEmpty(optInString))
                {
                    bool.TryParse(optInString, out optIn);
                }

                return optIn;
            }
            // Without a prior load, the file is loaded first, so the other stored values are kept.
            set
            {
                if (_settings == null)
                {
                    LoadSettings();
                }

                _settings.UserOptedIn = value.ToString();
                SaveSettings();
            }
        }

        /// <summary>
        /// The string is returned exactly as stored, with no parsing; without a file it is whatever
        /// a new QualityStatsUserSettings holds.
        /// </summary>
        public string SessionID
        {
            get
            {
                string returnString = string.Empty;

                if (_settings == null)
                {
                    LoadSettings();
                }

                returnString = _settings.SessionInformation.SessionID;

                return returnString;
            }
            set
            {
                if (_settings == null)
                {
                    LoadSettings();
                }

                _settings.SessionInformation.SessionID = value;
                SaveSettings();
            }
        }

        /// <summary>
        /// Kept as free text: nothing here parses or validates it, so its format is set entirely by
        /// callers.
        /// </summary>
        public string SessionCreated
        {
            get
            {
                string returnString = string.Empty;

                if (_settings == null)
                {
                    LoadSettings();
                }

                returnString = _settings.SessionInformation.SessionCreated;

                return returnString;
            }
            set
            {
                if (_settings == null)
                {
                    LoadSettings();
                }

                _settings.SessionInformation.SessionCreated = value;
                SaveSettings();
            }
        }

        public string LastEventLogged
        {
            get
            {
               string returnString = string.Empty;

                if (_settings == null)
                {
                    LoadSettings();
                }

                returnString = _settings.SessionInformation.LastEventLogged;

                return returnString;
            }
            set
            {
                if (_settings == null)
                {
                    LoadSettings();
                }

                _settings.SessionInformation.LastEventLogged = value;
                SaveSettings();
            }
        }

        /// <summary>
        /// _settings is reset to defaults before reading, so any failure leaves a default object
        /// rather than stale data. It returns true only after a completed deserialize, and the
        /// mutex is held only while the file is read.
        /// </summary>
        private bool LoadSettings()
        {
            bool settingsValid = false;
            _settings = new QualityStatsUserSettings();
            StreamReader streamReader = null;
            bool lockHeld = false;

            try
            {
                // make sure the settings file exists.
                if (File.Exists(_qualityStatsSettingsFile))
                {
                    lockHeld = true;
                    _SettingsLock.WaitOne();
                    var serializer = new XmlSerializer(typeof(QualityStatsUserSettings));
                    streamReader = new StreamReader(_qualityStatsSettingsFile);
                    _settings = (QualityStatsUserSettings)serializer.Deserialize(streamReader);
                    settingsValid = true;
                    _SettingsLock.ReleaseMutex();
                    lockHeld = false;
                }

                // Guards against a deserializer result of null, so the getters can dereference
                // _settings.
                if (_settings == null)
                {
                    Logger.Log(Logger.LogSeverity.Information, "Unable to deserialize settings XML file, possible corruption");
                    _settings = new QualityStatsUserSettings();
                }
            }

            catch (Exception exception)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Thrown in LoadSettings: {0}", exception.Message);
            }

            finally
            {
                if (streamReader != null)
                {
                    streamReader.Close();
                }

                // This catches the release the try block skipped on an exception.
                if (lockHeld)
                {
                    _SettingsLock.ReleaseMutex();
                }
            }

            return settingsValid;
        }

        /// <summary>
        /// Creates the data folder under the mutex before writing, so the first save succeeds even
        /// when the folder does not exist yet.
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

                    if (!Directory.Exists(_qualityStatsSettingsFolder))
                    {
                        Directory.CreateDirectory(_qualityStatsSettingsFolder);
                    }

                    var serializer = new XmlSerializer(typeof(QualityStatsUserSettings));

                    // The writer replaces the file's previous content, so the file mirrors the
                    // whole cached object, including fields this instance never changed.
                    using (TextWriter writer = new StreamWriter(_qualityStatsSettingsFile))
                    {
                        serializer.Serialize(writer, _settings);
                    }

                    // On success the mutex is released here; lockHeld tells the finally block
                    // whether it still has to release it after an exception.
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
