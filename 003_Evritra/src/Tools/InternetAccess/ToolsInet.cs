/*
 * Static helpers that probe network reachability. One sends a GET to a given HTTP URI and checks
 * for an OK status with a known length. The other resolves a fixed list of host names through DNS
 * and reports whether any of them resolves. Apart from the argument checks, both log failures and
 * return false rather than throwing.
 */
using System;
using System.IO;
using System.Net;

namespace Evritra.Tools.InternetAccess {
	internal sealed class ToolsInet {
		static string ibmHostName = @"www.ibm.com";
		static string evritraHostName = "download.evritra.com";
        static string googleHostName = @"www.google.com";

        /// <summary>
        /// The private constructor leaves the class usable only through its static members.
        /// </summary>
        ToolsInet() {
        }

        public static bool IsWebResourceAvailable(Uri netAddress) {
            if (netAddress == null) {
                throw new System.ArgumentNullException("netAddress", "URI argumnet cannot be null");
            }

            if (!netAddress.OriginalString.StartsWith("http", StringComparison.Ordinal)) {
                throw new System.ArgumentException("URL argument must use the HTTP protocol");
            }

			bool isWebResourceAvailable = false;
            HttpWebRequest webRequest = null;
            HttpWebResponse httpWebResponce = null;
	        try {
				webRequest = (HttpWebRequest) WebRequest.Create(netAddress);
				httpWebResponce = (HttpWebResponse) webRequest.GetResponse();
			    webRequest.Abort();

                // ContentLength is -1 when the server sends no length, so a 200 response without
                // one counts as unavailable.
                if(httpWebResponce.StatusCode == HttpStatusCode.OK
                    && httpWebResponce.ContentLength > -1) {
	                isWebResourceAvailable = true;
                }
            }
            catch(WebException webex ) {
                Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "WebException occurred: {0}", webex.Message);
                isWebResourceAvailable = false;
            }
            catch(Exception ex) {
                Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Exception occurred: {0}", ex.Message);
                isWebResourceAvailable = false;
            }

			return isWebResourceAvailable;
        }

        public static bool IsInternetAvailable() {
			bool isInternetAvailable = false;
            try {
                // This only resolves names and makes no connection, so a working DNS lookup is
                // enough to return true. The loop stops at the first host that has an address.
                // Example: if the first lookup throws SocketException and the second returns
                // addresses, the third host is never tried.
                string[] hostNames = new string[] { evritraHostName, ibmHostName, googleHostName, };
                foreach(var hostName in hostNames) {
                    try {
                        System.Net.IPHostEntry hostEntries = System.Net.Dns.GetHostEntry(hostName);
                        if (hostEntries.AddressList != null && hostEntries.AddressList.Length > 0) {
                            isInternetAvailable = true;
                            break;
                        }
                    }
                        catch (System.Net.Sockets.SocketException se) {
                            Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "SocketException occurred: {0}", se.Message);
                        }
                    }
                if(!isInternetAvailable)
                   Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Warning, "Internet Connection not available");
            }
            catch (System.ArgumentException ae) {
                Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "ArgumentException occurred: {0}", ae.Message);
            }
            catch(Exception ex) {
                Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Exception occurred: {0}", ex.Message);
            }

			return isInternetAvailable;
        }
	}
}
