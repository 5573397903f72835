/*
 * Sends customer feedback event data to a server as a UTF-8 XML POST and keeps a last-post
 * timestamp in the registry. Upload takes the target URL out of the event dictionary, turns the
 * remaining pairs into XML under a request root and passes it to PostRequest, which waits for the
 * response before returning. LastPostDate reads its value once through Read and caches it in a
 * nullable field, and it saves values through Write. Both helpers choose the key path by the same
 * rule, so a read looks where a write stored.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using Evritra.TELREVEX.CustomerFeedback.Manager;

namespace Evritra.TELREVEX.CustomerFeedback.InnovApps
{
    /// <summary>
    /// Customer feedback consumer that posts event data as XML to a server
    /// </summary>
    public class InnovApps : ICustomerFeedbackConsumer
    {
        // ***********************
        // *** PRIVATE MEMBERS ***
        // ***********************
        #region          --- PRIVATE MEMBERS ---
        private const string REQUEST_METHOD = "POST";
        private const string REQUEST_CONTENT_TYPE = "text/xml; charset=utf-8";
        /// <summary>
        /// Milliseconds, so each request may wait up to 30 seconds.
        /// </summary>
        private const int REQUEST_TIMEOUT = 30000;
        private const string REQUEST_XML_ROOT = "request";

        private const string SERVER_URL_KEY = "serverUrl";
        private const string TIMESTAMP_KEY = "timestamp";

        private const string LAST_POST_DATE = "LastPostDateInnovApps";

        private const string REGISTRY_SETTINGS_KEY = @"SOFTWARE\Evritra\Customer Feedback";
        private const string REGISTRY_SETTINGS_REDIRECT_KEY = @"SOFTWARE\Wow6432Node\Evritra\Customer Feedback";

        private static void Write(string name, string value, bool perUser)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

            string keyPath;
            // With perUser false, a 64-bit process (IntPtr.Size 8) uses the Wow6432Node path,
            // which a 32-bit process sees as plain SOFTWARE, so both bitnesses share one value;
            // per-user paths never use the redirect path.
            if (perUser || IntPtr.Size == 4)
            {
                keyPath = REGISTRY_SETTINGS_KEY;
            }
            else
            {
                keyPath = REGISTRY_SETTINGS_REDIRECT_KEY;
            }

            using (RegistryKey key = (perUser ? Registry.CurrentUser : Registry.LocalMachine).CreateSubKey(keyPath))
            {
                if (null != key)
                {
                    // A null value removes the entry, and false keeps DeleteValue from throwing
                    // when the entry is already absent.
                    if (null == value) key.DeleteValue(name, false);
                    else key.SetValue(name, value);

                    key.Close();
                }
            }
        }
        private static string Read(string name, bool perUser)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

            string keyPath;
            if (perUser || IntPtr.Size == 4)
            {
                keyPath = REGISTRY_SETTINGS_KEY;
            }
            else
            {
                keyPath = REGISTRY_SETTINGS_REDIRECT_KEY;
            }

            // Returns null when the key or the value is missing, or when the stored value is not a
            // string.
            return Registry.GetValue((perUser ? @"HKEY_CURRENT_USER\" : @"HKEY_LOCAL_MACHINE\") + keyPath, name, null) as string;
        }
        #endregion  // *** PRIVATE MEMBERS ***

        // **********************
        // *** STATIC MEMBERS ***
        // **********************
        #region          --- STATIC MEMBERS ---

        private static void PostRequest(Uri url, string xml)
        {
            if (null == url) throw new ArgumentNullException("url");
            if (string.IsNullOrEmpty(xml)) throw new ArgumentNullException("xml", "Value cannot be null or an empty string");

            byte[] byteData = Encoding.UTF8.GetBytes(xml);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // ContentLength must be the UTF-8 byte count, not the string length, because one
            // character can take several bytes.
            request.ContentLength = byteData.Length;
            request.Method = REQUEST_METHOD;
            request.ContentType = REQUEST_CONTENT_TYPE;
            request.Timeout = REQUEST_TIMEOUT;

            using (System.IO.Stream input = request.GetRequestStream())
            {
                input.Write(byteData, 0, byteData.Length);
            }

            // GetResponse blocks until the server answers and throws WebException for error
            // statuses; the response is only disposed and its body is ignored.
            using (request.GetResponse() as HttpWebResponse)
            {
            }
        }
        #endregion  // *** STATIC MEMBERS ***

        // ***************
        // *** PUBLIC ***
        // ***************
        #region          --- PUBLIC ---
        private DateTime? _lastPostDate = null;
        public DateTime LastPostDate
        {
            get
            {
                if (null == _lastPostDate)
                {
                    DateTime date_;
                    string str = Read(LAST_POST_DATE, false);
                    if (str == null)
                    {
                        // With no stored value, default(DateTime) (DateTime.MinValue) is written
                        // back so later reads find an entry.
                        this.LastPostDate = date_ = default(DateTime);
                    }
                    else if (!DateTime.TryParse(str, out date_)) // Error parsing date Set current as default
                    {
                        // An unparseable entry is replaced by the current time, both in the
                        // registry and in the returned value.
                        this.LastPostDate = date_ = DateTime.Now;
                    }
                    _lastPostDate = date_;
                }
                return _lastPostDate.Value;
            }
            set
            {
                // The round-trip "o" format with invariant culture keeps the full precision and
                // can be read back by TryParse.
                Write(LAST_POST_DATE, value.ToString("o", CultureInfo.InvariantCulture), false);
            }
        }

        public void Upload(Dictionary<string, string> eventData)
        {
            if (eventData == null)
                throw new ArgumentNullException("eventData");
            
            string serverUrl;
            // Without a non-empty serverUrl entry, nothing is sent and no error is raised.
            if (eventData.TryGetValue(SERVER_URL_KEY, out serverUrl) && !String.IsNullOrEmpty(serverUrl))
            {
                // Removing the URL keeps it out of the XML; the caller's dictionary no longer
                // holds it afterwards.
                eventData.Remove(SERVER_URL_KEY);

                string xml = XmlString.FromDictionary(eventData, REQUEST_XML_ROOT, false);
                // new Uri throws UriFormatException for a malformed URL, and network errors from
                // PostRequest also reach the caller.
                PostRequest(new Uri(serverUrl), xml);
            }
        }
        #endregion  // ### PUBLIC ###
    }
}
