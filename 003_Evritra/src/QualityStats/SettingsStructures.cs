/*
 * Defines the XML-serializable settings for a user and for the system. The user settings carry an
 * opt-in flag and a nested session record. The system settings record when the subscription and
 * conversion files were last modified and checked. Every value is stored as a string, so callers
 * must parse dates and flags themselves.
 */
using System;
using System.Xml.Serialization;

namespace Evritra.QualityStats
{
    [Serializable()]
    public sealed class SessionInformation
    {
        [XmlAttribute("SessionId")]
        public string SessionID { get; set; }

        [XmlElement("SessionCreated")]
        public string SessionCreated { get; set; }

        [XmlElement("LastEventLogged")]
        public string LastEventLogged { get; set; }

        public SessionInformation()
        {
            // The "N" format gives 32 hex digits with no hyphens, and a new id is made on every
            // construction, including during deserialization before the stored value overwrites
            // it.
            this.SessionID = Guid.NewGuid().ToString("N");
            // Stores the earliest DateTime as text; ToString without arguments uses the current
            // culture, so the saved text differs between cultures and must be parsed the same way.
            this.SessionCreated = DateTime.MinValue.ToString();
            this.LastEventLogged = DateTime.MinValue.ToString();
        }
    }

    #region user settings structre
    [Serializable()]
    [XmlRootAttribute("QualityStatsUserSettings")]
    public sealed class QualityStatsUserSettings
    {
        [XmlElement("UserOptedIn")]
        public string UserOptedIn { get; set; }

        [XmlElement("SessionInformation")]
        public SessionInformation SessionInformation { get; set; }

        public QualityStatsUserSettings() 
        {
            // New settings start opted in, stored as the text "True" rather than a bool.
            this.UserOptedIn = "True";
            this.SessionInformation = new SessionInformation();
        }
    }
    #endregion //user settings structure

    #region system settings structure
    [Serializable()]
    [XmlRootAttribute("QualityStatsSystemSettings")]
    public sealed class QualityStatsSystemSettings
    {
        [XmlElement("SubscriptionFileLastModified")]
        public string SubscriptionFileLastModified { get; set; }

        [XmlElement("SubscriptionFileLastChecked")]
        public string SubscriptionFileLastChecked { get; set; }

        [XmlElement("ConversionFileLastModified")]
        public string ConversionFileLastModified { get; set; }

        [XmlElement("ConversionFileLastChecked")]
        public string ConversionFileLastChecked { get; set; }

        public QualityStatsSystemSettings() 
        {
            // All four timestamps start at the earliest DateTime as culture-formatted text, so any
            // real file time compares as later after parsing.
            this.SubscriptionFileLastModified = DateTime.MinValue.ToString();
            this.SubscriptionFileLastChecked = DateTime.MinValue.ToString();

            this.ConversionFileLastModified = DateTime.MinValue.ToString();
            this.ConversionFileLastChecked = DateTime.MinValue.ToString();
        }
    }
    #endregion //system settings structure
}
