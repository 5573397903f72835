/*
 * Defines the XML shapes for a conversion table list and a plain id-to-name pair. XmlSerializer
 * reads QualityStatsConversion as the root, with each Conversion item turned into a
 * ConversionData. ConversionMapping has no XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace Evritra.QualityStats
{
    #region mapping structures

    [Serializable()]
    public class ConversionData
    {
        public ConversionData() { }
        public ConversionData(string key, string keyValue)
        {
            this.TableName = key;
            this.TableData = keyValue;
        }
        /// <summary>
        /// Together with XmlText below, each item serializes as &lt;Conversion
        /// TableName="name"&gt;data&lt;/Conversion&gt;.
        /// </summary>
        [XmlAttribute("TableName")]
        public string TableName { get; set; }
        [XmlText]
        public string TableData { get; set; }
    }

    [Serializable()]
    [XmlRoot("QualityStatsConversion")]
    public class QualityStatsConversion
    {
        [XmlArray("ConversionList")]
        [XmlArrayItem("Conversion",typeof(ConversionData))]
        public ConversionData[] ConversionList { get; set; }
    }
    internal class ConversionMapping
    {
        public ConversionMapping() { }
        public ConversionMapping(string id, string friendlyName)
        {
            this.Id = id;
            this.FriendlyName = friendlyName;
        }
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }
    #endregion //mapping structures
}
