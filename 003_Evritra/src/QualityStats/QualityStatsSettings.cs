/*
 * Holds the values serialized as the root element of the settings XML file: two subscription-file
 * timestamps stored as text and a nested session-information object.
 */
using System;
using System.Xml.Serialization;

namespace Evritra.QualityStats
{
    [Serializable]
    [XmlRoot("QualityStatsSettings")]
    public sealed class QualityStatsSettings
    {
        [XmlElement("SubscriptionFileLastModified")]
        public string SubscriptionFileLastModified { get; set; }

        [XmlElement("SubscriptionFileLastChecked")]
        public string SubscriptionFileLastChecked { get; set; }

        [XmlElement("SessionInformation")]
        public SessionInformation SessionInformation { get; set; }

        /// <summary>
        /// XmlSerializer runs this constructor before filling in elements, so any element missing
        /// from the file keeps these defaults.
        /// </summary>
        public QualityStatsSettings()
        {
            this.SubscriptionFileLastModified = DateTime.MinValue.ToString();
            this.SubscriptionFileLastChecked = DateTime.MinValue.ToString();
            this.SessionInformation = new SessionInformation();
        }
    }
}
