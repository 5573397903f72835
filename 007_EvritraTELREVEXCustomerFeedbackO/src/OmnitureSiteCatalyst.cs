/*
 * Sends feedback events to a server as XML over HTTP and keeps a last-post date in the Windows
 * registry. Upload rewrites the timestamp in place, takes the target URL out of the event data,
 * serializes what remains and posts it through PostRequest. LastPostDate reads the registry
 * through Read once and caches the result; its setter stores the value through Write.
 */
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Evritra.TELREVEX.CustomerFeedback.OmnitureSiteCatalyst
{
    public class OmnitureSiteCatalyst : ICustomerFeedbackConsumer
    {
        private const string REQUEST_METHOD = "POST";
        private const string REQUEST_CONTENT_TYPE = "text/xml; charset=utf-8";
        private const int REQUEST_TIMEOUT = 30000;
        private const string REQUEST_XML_ROOT = "request";
        private const string SERVER_URL_KEY = "serverUrl";
        private const string TIMESTAMP_KEY = "timestamp";

        private const string LAST_POST_DATE = "LastPostDate";

        private const string REGISTRY_SETTINGS_KEY = @"SOFTWARE\Evritra\Customer Feedback";
        private const string REGISTRY_SETTINGS_REDIRECT_KEY = @"SOFTWARE\Wow6432Node\Evritra\Customer Feedback";
        private DateTime? _lastPostDate = null;

        public DateTime LastPostDate
        {
            get
            {
                // Only the first read touches the registry. If the value is missing, MinValue is
                // stored and cached. If it cannot be parsed, the current time is stored and cached
                // instead.
                if (false == _lastPostDate.HasValue)
                {
                    DateTime date;
                    string str = Read(LAST_POST_DATE, false);
                    if (null == str)
                    {
                        LastPostDate = date = DateTime.MinValue;
                    }
                    else if (false == DateTime.TryParse(str, out date))
                    {
                        LastPostDate = date = DateTime.Now;
                    }
                    _lastPostDate = date;
                }
                return _lastPostDate.Value;
            }
            set
            {
                // The "o" round-trip format keeps the full precision and the offset, so the
                // getter's TryParse can read it back.
                Write(LAST_POST_DATE, value.ToString("o", CultureInfo.InvariantCulture), false);
            }
        }

        public void Upload(Dictionary<string, string> eventData)
        {
            if (null == eventData)
            {
                throw new ArgumentNullException("eventData");
            }

            // The caller's dictionary is changed in place. An offset of two hours east renders as
            // "+02:00" through zzz. A timestamp that cannot be parsed is left as it is.
            if (eventData.TryGetValue(TIMESTAMP_KEY, out string value) && DateTime.TryParse(value, out DateTime timestamp))
            {
                eventData[TIMESTAMP_KEY] = timestamp.ToString(@"yyyy-MM-ddTHH:mm:sszzz");
            }

            // Without a non-empty serverUrl, nothing is sent and nothing is reported. The key is
            // removed before serialization so it stays out of the XML body.
            if (eventData.TryGetValue(SERVER_URL_KEY, out string url) && false == string.IsNullOrEmpty(url))
            {
                eventData.Remove(SERVER_URL_KEY);
                string requestBody = XmlString.FromDictionary(eventData, REQUEST_XML_ROOT, false);
                PostRequest(new Uri(url), requestBody);
            }
        }

        private void Write(string name, string value, bool perUser)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // A 32-bit process or a per-user key uses the plain path. A 64-bit machine-wide key
            // names Wow6432Node directly, so it reaches the same node that a 32-bit process sees.
            string subKey = (perUser || IntPtr.Size == 4) ? REGISTRY_SETTINGS_KEY : REGISTRY_SETTINGS_REDIRECT_KEY;
            using (RegistryKey key = (perUser ? Registry.CurrentUser : Registry.LocalMachine).CreateSubKey(subKey))
            {
                if (null != key)
                {
                    if (null == value)
                    {
                        // A null value removes the entry. Passing false means a missing entry
                        // raises no error.
                        key.DeleteValue(name, false);
                    }
                    else
                    {
                        key.SetValue(name, value);
                    }

                    key.Close();
                }
            }
        }

        private string Read(string name, bool perUser)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            string subKey = (perUser || IntPtr.Size == 4) ? REGISTRY_SETTINGS_KEY : REGISTRY_SETTINGS_REDIRECT_KEY;
            // GetValue returns null when the key or value is absent. The "as" cast also turns a
            // non-string value into null.
            return Registry.GetValue((perUser ? @"HKEY_CURRENT_USER\" : @"HKEY_LOCAL_MACHINE\") + subKey, name, null) as string;
        }

        private static void PostRequest(Uri url, string xml)
        {
            if (null == url)
            {
                throw new ArgumentNullException("url");
            }
            else if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentNullException("xml", "Value cannot be null or an empty string");
            }

            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The length counts UTF-8 bytes, not characters, so multibyte text is not cut short.
            request.ContentLength = bytes.Length;
            request.Method = REQUEST_METHOD;
            request.ContentType = REQUEST_CONTENT_TYPE;
            request.Timeout = REQUEST_TIMEOUT;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            // The response body is ignored and only disposed. A non-success status surfaces as a
            // WebException from GetResponse.
            using (request.GetResponse() as HttpWebResponse) { }
        }
    }
}
