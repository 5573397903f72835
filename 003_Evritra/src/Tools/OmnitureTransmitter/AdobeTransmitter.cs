/*
 * Sends one event per LogEvent call: the dictionary becomes an XML body that is posted
 * synchronously to an address fixed at construction, and the outcome comes back as a bool. Any
 * exception on the way is logged as a warning and swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Evritra.Tools.Logging;

namespace Evritra.Tools.OmnitureTransmitter
{
    /// <summary>
    /// Posts events as XML, root "request", to the report suite's collection address, as the
    /// customer feedback upload plug-ins do.
    /// </summary>
    public sealed class AdobeTransmitter
    {
        private const string REQUEST_CONTENT_TYPE = "text/xml; encoding='utf-8'";
        /// <summary>
        /// Milliseconds, so 30 seconds, for both getting the request stream and getting the
        /// response.
        /// </summary>
        private const int REQUEST_TIMEOUT = 30000;
        private const string REQUEST_XML_ROOT = "request";
        private readonly string _serverUrl;

        public AdobeTransmitter(string reportSuite, string dataFolder, bool debug)
        {
            if (string.IsNullOrEmpty(reportSuite))
            {
                throw new ArgumentNullException("reportSuite");
            }
            // The report suite appears twice, as the host's first label and as a path segment,
            // inserted without escaping.
            _serverUrl = "http://" + reportSuite + ".112.2o7.net/b/ss/" + reportSuite + "/6";
        }

        /// <summary>
        /// True when the server accepted the event; false, and logged, on any failure.
        /// </summary>
        public bool LogEvent(Dictionary<string, string> eventData)
        {
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(XmlString.FromDictionary(eventData, REQUEST_XML_ROOT, false));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_serverUrl);
                request.Method = "POST";
                request.ContentType = REQUEST_CONTENT_TYPE;
                // The UTF-8 byte count, which exceeds the string length once non-ASCII characters
                // appear.
                request.ContentLength = body.Length;
                request.Timeout = REQUEST_TIMEOUT;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only 200 counts; another success code gives false with no log line, while
                    // error codes throw in GetResponse and land in the catch.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Unable to send the event to {0}: {1}", _serverUrl, ex.Message);
                return false;
            }
        }
    }
}
