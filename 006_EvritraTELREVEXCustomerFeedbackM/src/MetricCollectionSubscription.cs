using System;
using System.Xml.Serialization;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    /// <summary>
    /// Data serialized into this class is formatted
    /// to meet AMTv1 version 1.0 DNA format.
    /// </summary>
    [Serializable]
    public class Setting
    {
        /// <summary>
        /// With XmlText the value is the element's content, and the key is written as an attribute.
        /// </summary>
        [XmlText()]
        public string Value { get; set; }

        [XmlAttribute("key")]
        public string Key { get; set; }
    }

    /// <summary>
    /// Describes an Applicaiton data gathering object.
    /// </summary>
    [Serializable]
    public class App
    {
        [XmlAttribute("reportSuiteId")]
        public string reportSuiteId { get; set; }

        [XmlAttribute("reportMetrics")]
        public string reportMetrics { get; set; }

        [XmlArray("SettingList")]
        [XmlArrayItem("Setting", typeof(Setting))]
        public Setting[] SettingList { get; set; }
    }

    /// <summary>
    /// XmlSerializable class that gloms together all the application configuration data.
    /// </summary>
    [Serializable]
    public class MetricCollectionSubscription
    {
        [XmlAttribute("dateCreated")]
        public string dateCreated { get; set; }

        [XmlArray("AppList")]
        [XmlArrayItem("App", typeof(App))]
        public App[] AppList;
    }
}
