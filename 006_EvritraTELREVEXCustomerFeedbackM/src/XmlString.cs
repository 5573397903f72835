using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    /// <summary>
    /// Convert back and forth from XML strings and
    /// other objects.
    /// </summary>
    public static class XmlString
    {
        /// <summary>
        /// Converts a Dictionary<string,string> to an XML serialized grouping called "root".
        /// </summary>
        /// <param name="dictionary">A custom dictionary to convert.</param>
        /// <returns>An empty string or a string of well-formed, strong-typed XML.</returns>
        public static string FromDictionary(Dictionary<string, string> dictionary)
        {
            return FromDictionary(dictionary, "root", false);
        }

        public static string FromDictionary(Dictionary<string, string> dictionary, string rootName, bool indent)
        {
            if (null == dictionary)
            {
                throw new ArgumentNullException("dictionary");
            }

            if (string.IsNullOrEmpty(rootName))
            {
                throw new ArgumentNullException("rootName", "Value cannot be null or an empty string");
            }

            StringBuilder sb = new StringBuilder();

            XmlWriterSettings settings = new XmlWriterSettings()
            {
                OmitXmlDeclaration = true,
                Indent = indent
            };
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                if (null != writer)
                {
                    // The check just above has already rejected an empty rootName, so the "root"
                    // fallback never applies here.
                    writer.WriteStartElement(string.IsNullOrEmpty(rootName) ? "root" : rootName);

                    // write elements.
                    WriteElements(writer, dictionary);

                    // The end element must be written before Flush and Close, otherwise the
                    // StringBuilder would hold an unclosed root.
                    writer.WriteEndElement();
                    writer.Flush();
                    writer.Close();
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts an XML string to a dirctionary object. The top-level element is 
        /// not used for anything. No XML validation is performed.
        /// </summary>
        /// <param name="xml">A string containing XML to convert.</param>
        /// <returns>A dict containing the XML.</returns>
        public static Dictionary<string, string> ToDictionary(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentNullException("xml", "Value cannot be null or an empty string.");
            }

            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            // Clearing the resolver stops external DTDs and entities from being fetched while the
            // string is parsed.
            xmlDocument.LoadXml(xml);
            if (null != xmlDocument.DocumentElement && null != xmlDocument.DocumentElement.ChildNodes)
            {
                // Only direct children of the root are read, and each child's InnerText flattens
                // any nested elements into one string.
                foreach (XmlNode node in xmlDocument.DocumentElement.ChildNodes)
                {
                    // Element nodes and text nodes are OK, but it is illegal to encode a dictionary
                    // with an element name that has no not length or contains all whitespace.

                    if (!string.IsNullOrEmpty(node.Name) && !string.IsNullOrEmpty(node.InnerText))
                    {
                        // Add throws ArgumentException when a name repeats, so XML with duplicate
                        // child names cannot be loaded.
                        dictionary.Add(node.Name, node.InnerText);
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Write the elements of a dictionary to an open XMLWriter object.
        /// </summary>
        /// <param name="writer">An open XMLWriter</param>
        /// <param name="dictionary">An open dictionary</param>
        private static void WriteElements(XmlWriter writer, Dictionary<string, string> dictionary)
        {
            // The null checks below make the later null test always true.
            if (null == writer)
            {
                throw new ArgumentNullException("writer");
            }

            if (null == dictionary)
            {
                throw new ArgumentNullException("dictionary");
            }

            if (null != dictionary)
            {
                foreach (KeyValuePair<string, string> pair in dictionary)
                {
                    // A null key or non-existent value is ignored 
                    // because XML data may not be an empty string.
                    if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                    {
                        // WriteElementString escapes the data, so the xml string stays well formed.
                        writer.WriteElementString(pair.Key, pair.Value);
                    }
                }
            }
        }
    }
}
