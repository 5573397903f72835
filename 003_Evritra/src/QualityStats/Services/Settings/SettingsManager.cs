/*
 * Keeps session strings and subscription-file timestamps in an XML file named Settings.xml inside
 * a folder given to the constructor. Any property get or set first loads the file through
 * XmlSerializer into a cached QualityStatsSettings object. Each setter then changes one field and
 * rewrites the whole file. Dates are stored as strings and parsed on read, so text that can't be
 * parsed reads as DateTime.MinValue. A static lock spans file reads and writes for all instances
 * in the process.
 */
using System;
using Evritra.Tools.Logging;
using System.IO;
using System.Xml.Serialization;

namespace Evritra.QualityStats.Services.Settings
{
    /// <summary>
    /// Manage the settings file
    /// </summary>
    sealed class SettingsManager : ISettingsManager
    {
        // Readonly & const fields
        private const String SettingsFileName = "Settings.xml";
        /// <summary>
        /// Full path built once in the constructor and used by every load and save.
        /// </summary>
        private readonly string _qualityStatsSettingsFile;
        /// <summary>
        /// Static, so all instances in the process share one lock and their file reads and writes
        /// never overlap; it does not coordinate with other processes.
        /// </summary>
        static private object SettingsManagerLock = new object();

        // Private Fields
        private QualityStatsSettings _settings = null;


        /// <summary>
        /// The file is read lazily on the first get or set of any property, so a save keeps the
        /// values the file held.
        /// </summary>
        public string SessionID 
        {
            get 
            {
                string SessionID = String.Empty;

                if (_settings == null)
                    LoadSettings();

                SessionID = _settings.SessionInformation.SessionID;
                return SessionID;
            }
            set 
            {
                if (_settings == null)
                    LoadSettings();

                _settings.SessionInformation.SessionID = value;
                // Every setter saves at once, so setting three properties writes the file three
                // times.
                SaveSettings();
            }
        }

        public string SessionCreated 
        {
            get 
            {
                string sessionCreated = String.Empty;

                if (_settings == null)
                    LoadSettings();

                sessionCreated = _settings.SessionInformation.SessionCreated;
                return sessionCreated;
            }
            set 
            {
                if (_settings == null)
                    LoadSettings();

                _settings.SessionInformation.SessionCreated = value;
                SaveSettings();
            }
        }

        public string LastEventLogged 
        {
            get 
            {
                string lastEventLogged = String.Empty;

                if (_settings == null)
                    LoadSettings();

                lastEventLogged = _settings.SessionInformation.LastEventLogged;
                return lastEventLogged;
            }
            set 
            {
                if (_settings == null)
                    LoadSettings();

                _settings.SessionInformation.LastEventLogged = value;
                SaveSettings();
            }
        }

        public DateTime SubscriptionFileLastModified
        {
            get
            {
                String sSubscriptionFileLastModified = String.Empty;
                DateTime SubscriptionFileLastModified = DateTime.MinValue;

                if (_settings == null)
                    LoadSettings();

                sSubscriptionFileLastModified = _settings.SubscriptionFileLastModified;
                // On a parse failure TryParse sets the out value to DateTime.MinValue, so empty or
                // corrupt text reads as MinValue instead of throwing.
                DateTime.TryParse(sSubscriptionFileLastModified, out SubscriptionFileLastModified);
                return SubscriptionFileLastModified;
            }
            set
            {
                if (_settings == null)
                    LoadSettings();

                // ToString uses the current culture's default pattern, which has no fractional
                // seconds, so 10:15:30.750 reads back as 10:15:30.
                _settings.SubscriptionFileLastModified = value.ToString();
                SaveSettings();
            }
        }

        public DateTime SubscriptionFileLastChecked
        {
            get
            {
                String sSubscriptionFileLastChecked = String.Empty;
                DateTime SubscriptionFileLastChecked = DateTime.MinValue;

                if (_settings == null)
                    LoadSettings();

                sSubscriptionFileLastChecked = _settings.SubscriptionFileLastChecked;
                DateTime.TryParse(sSubscriptionFileLastChecked, out SubscriptionFileLastChecked);
                return SubscriptionFileLastChecked;
            }
            set
            {
                if (_settings == null)
                    LoadSettings();

                _settings.SubscriptionFileLastChecked = value.ToString();
                SaveSettings();
            }
        }

        //---------------------------------------------------------------------------------//
        // Constructor
        //---------------------------------------------------------------------------------//
        public SettingsManager(string qualityStatsDataFolder)
        {
            // An empty string is rejected with the same exception type as null.
            if (String.IsNullOrEmpty(qualityStatsDataFolder)) throw new ArgumentNullException("qualityStatsDataFolder");
            _qualityStatsSettingsFile = Path.Combine(qualityStatsDataFolder, SettingsFileName);
        }

        //---------------------------------------------------------------------------------//
        // Private Helpers
        //---------------------------------------------------------------------------------//
        private bool LoadSettings()
        {
            bool loaded = false;
            // Starting from defaults means a missing file, or a Deserialize that throws, still
            // leaves usable values; the next setter then writes those defaults over the file.
            _settings = new QualityStatsSettings();
            StreamReader reader = null;

            try
            {
                // With no file nothing is read and loaded stays false; the next setter's save
                // creates the file.
                if (File.Exists(_qualityStatsSettingsFile))
                {
                    //Minimize lock time for load. This is at the expense of file i/o
                    lock (SettingsManagerLock)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(QualityStatsSettings));
                        reader = new StreamReader(_qualityStatsSettingsFile);
                        _settings = (QualityStatsSettings)serializer.Deserialize(reader);
                        loaded = true;
                    }
                }
                
                // Covers Deserialize returning null, so the getters can always dereference
                // _settings.
                if (_settings == null)
                {
                    Logger.Log(Logger.LogSeverity.Information, "Unable to deserialize settings XML file, possible corruption");
                    _settings = new QualityStatsSettings();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the properties then serve the defaults created
                // above.
                Logger.Log(ex, "Exception Thrown in LoadSettings");
            }
            finally
            {
                // Closing here, outside the lock, releases the reader even when Deserialize
                // throws.
                if (reader != null)
                    reader.Close();
            }

            return loaded;
        }

        private bool SaveSettings()
        {
            bool saved = false;

            try
            {
                if (_settings != null)
                {
                    //Minimize lock time for settings save
                    //Min lock = fast io
                    lock (SettingsManagerLock)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(QualityStatsSettings));

                        // StreamWriter creates or truncates the file, so each save replaces the
                        // whole document.
                        using (TextWriter writer = new StreamWriter(_qualityStatsSettingsFile))
                        {
                            serializer.Serialize(writer, _settings);
                        }
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "settings object null");
                }
            }
            catch (Exception ex)
            {
                // Write errors are logged and swallowed, so a setter never throws and the new
                // value lives only in memory until a later save succeeds.
                Logger.Log(ex, "Exception Thrown");
            }

            return saved;
        }
    }
}
