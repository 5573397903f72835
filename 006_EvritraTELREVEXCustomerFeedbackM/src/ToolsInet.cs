using System;
using System.Net;
using System.Net.Sockets;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    public sealed class ToolsInet
    {
        private static string ibmHostName = "www.ibm.com";
        private static string evritraHostName = "www.vendor.example";
        private static string googleHostName = "www.google.com";
        private static bool? m_IsInternetAvailable = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolsInet"/> class.
        /// </summary>
        private ToolsInet()
        {
        }

        /// <summary>
        /// Send an HTTP request to a URL, look for a status code of "Success" (200)
        /// and determine whether the resource is available.
        /// </summary>
        /// <param name="netAddress">The required URL address.</param>
        /// <returns></returns>
        public static bool IsWebResourceAvailable(Uri netAddress)
        {
            if (null == netAddress)
            {
                throw new ArgumentNullException("netAddress", "URI argumnet cannot be null");
            }

            // "https" also starts with "http", so only the scheme prefix is checked.
            if (!netAddress.OriginalString.StartsWith("http", StringComparison.Ordinal))
            {
                throw new ArgumentException("URL argument must use the HTTP protocol");
            }

            bool result = false;
            HttpWebRequest req = null;
            HttpWebResponse resp = null;

            try
            {
                req = (HttpWebRequest)HttpWebRequest.Create(netAddress);
                // GetResponse throws a WebException for non-success codes such as 403 or 404, and
                // that is handled as unavailable below.
                resp = (HttpWebResponse)req.GetResponse();
                req.Abort();

                // A websever may return a "403 Forbidden" status code by default.
                // However, our webserver SHOULD not behave this way.
                if (resp.StatusCode == HttpStatusCode.OK && resp.ContentLength > -1)
                {
                    result = true;
                }
            }
            catch (WebException ex)
            {
                Log.writeException("WebException in", "IsWebResourceAvailable", ex);
                if (ex.Response != null)
                {
                    ex.Response.Close();
                }
                result = false; // forbidden
            }
            catch (Exception ex)
            {
                Log.writeException("General Exception in", "IsWebResourceAvailable", ex);
                result = false;
            }
            finally
            {
                if (resp != null)
                {
                    resp.Close();
                }
            }

            return result;
        }

#region InternetAvailable

        /// <summary>
        /// Determine whether a network connection is available.
        /// </summary>
        /// <returns>A value indicating whether an internet connection is available.</returns>
        public static bool IsInternetAvailable()
        {
            // The result is cached for the life of the process, so a change in connectivity after
            // the first call is not seen.
            if (!m_IsInternetAvailable.HasValue)
            {
                // Assume no internet.
                m_IsInternetAvailable = false;

                // Attempt these hosts in order
                string[] hostNames = new string[] {evritraHostName, ibmHostName, googleHostName};

                try
                {
                    foreach (string hostName in hostNames)
                    {
                        // An inet connection is available if we can resolve the IP for
                        // a blessed host such as google.

                        try
                        {
                            // Success means only that DNS resolved a name, not that an HTTP
                            // connection can be made.
                            IPHostEntry iPHostEntry = System.Net.Dns.GetHostEntry(hostName);

                            if (null != iPHostEntry.AddressList && iPHostEntry.AddressList.Length > 0)
                            {
                                m_IsInternetAvailable = true;
                                break;
                            }
                        }
                        catch (SocketException ex)
                        {
                            Log.writeException("SocketException in", "IsInternetAvailable", ex);
                        }
                    }

                    if (!m_IsInternetAvailable.Value)
                    {
                        Log.writeWarning("An internet connection is unavailable.", "IsInternetAvailable");
                    }
                }
                catch (ArgumentException ex)
                {
                    Log.writeException("ArgumentException in", "IsInternetAvailable", ex);
                }
                catch (Exception ex)
                {
                    Log.writeException("General Exception in", "IsInternetAvailable", ex);
                }
            }

            return m_IsInternetAvailable.Value;
        }
#endregion InternetAvailable
    }
}
