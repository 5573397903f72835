/*
 * Defines the XML shape of a subscription document. It holds global key/value settings and a list
 * of apps, and each app carries a report suite id, a usage-reporting flag and its own settings.
 * XmlSerializer maps it, using QualityStatsSubscription as the root.
 */
using System;
using System.Xml.Serialization;

namespace Evritra.QualityStats
{
    [Serializable()]
    public class QualityStatsSetting
    {
        public QualityStatsSetting() { }
        public QualityStatsSetting(string key, string keyValue)
        {
            this.Key = key;
            this.KeyValue = keyValue;
        }
        /// <summary>
        /// With XmlText below, each setting serializes as &lt;Setting
        /// Key="k"&gt;value&lt;/Setting&gt;.
        /// </summary>
        [XmlAttribute("Key")]
        public string Key { get; set; }
        [XmlText]
        public string KeyValue { get; set; }
    }

    [Serializable()]
    public class QualityStatsApp
    {
        [XmlAttribute("ReportSuiteId")]
        public string ReportSuiteId { get; set; }
        [XmlAttribute("ReportUsageStatistics")]
        public string ReportUsageStatistics { get; set; }

        /// <summary>
        /// Serializes as a &lt;SettingList&gt; element that wraps the &lt;Setting&gt; items.
        /// </summary>
        [XmlArray("SettingList")]
        [XmlArrayItem("Setting", typeof(QualityStatsSetting))]
        public QualityStatsSetting[] Setting { get; set; }
    }

    [Serializable()]
    [XmlRoot("QualityStatsSubscription")]
    public class QualityStatsSubscription
    {
        [XmlArray("Settings")]
        [XmlArrayItem("Setting", typeof(QualityStatsSetting))]
        public QualityStatsSetting[] Settings { get; set; }

        /// <summary>
        /// Serializes as &lt;AppList&gt; wrapping &lt;App&gt; elements, each with ReportSuiteId and
        /// ReportUsageStatistics attributes.
        /// </summary>
        [XmlArray("AppList")]
        [XmlArrayItem("App", typeof(QualityStatsApp))]
        public QualityStatsApp[] App { get; set; }
    }
}
