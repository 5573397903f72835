using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using Evritra.TELREVEX.Core.Logging;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{   
    /// <summary>
    /// Class downloads files using Http requests
    /// </summary>
    public class FileDownloadHttp
    { 
        private  string m_strUserAgent;
        /// <summary>
        /// 120,000 ms = 2 minutes. It applies to each read or write on the response stream, not to
        /// the whole request.
        /// </summary>
        private readonly int m_readWriteTimeOut = 120000;
        /// <summary>
        /// Per-call state on the instance. The overloads set it for one call and clear it in
        /// finally, so one instance must not run two downloads at the same time.
        /// </summary>
        private DateTime? m_lastModified = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="strUserAgent">User agent string has to match the other applications</param>
        public FileDownloadHttp(string strUserAgent)
        {
            // A null or empty agent leaves the request's default User-Agent in place.
            m_strUserAgent = strUserAgent;            
        }
        
        /// <summary>
        /// downloads a set of files from a server using http 
        /// </summary>
        /// <param name="uris">the uri of the files to be downloaded</param>
        /// <param name="downloadDir">the destination download directory of the file</param>
        /// <returns>An array of FileDownloadInfoHttp</returns>
        public FileDownloadInfoHttp[] DownloadFiles(Uri[] uris, string downloadDir)
        {
            // Stays null when there is no internet or the outer block fails. Otherwise it has one
            // slot per uri, and the slot is null where the uri was null or the download threw.
            FileDownloadInfoHttp[] fileDownloadInfos = null;
                       

            if (uris == null)
            {
                throw new ArgumentNullException("uris", "The parameter uris is null");
            }

            if (downloadDir == null)
            {
                throw new ArgumentNullException("downloadDir", "The parameter downloadDir is null");
            }

            try
            {                
                if (ToolsInet.IsInternetAvailable())
            {               
                    fileDownloadInfos =  new FileDownloadInfoHttp[uris.Length];
         
                for (int i = 0; i < uris.Length; i++)
                    {
                        try
                        {
                            if (uris[i] != null)
                            {
                               
                                // Any existing file of the same name is deleted before each
                                // download.
                                fileDownloadInfos[i] = DownloadFile(uris[i], downloadDir, true);
                            }
                            else
                            {
                                Log.writeError("the uri at index " + i + " is null", "DownloadFiles");
                            }
                        }

                        catch (Exception ex)
                        {
                            fileDownloadInfos[i] = null;

                            Log.writeException(  "Exception occurred in", "DownloadFiles", ex); 
                        }
                    }                
             
                }
                else
                {
                    Log.writeInformation("A connection to the internet is not available", "DownloadFiles");
                }          
                
            }
            catch (Exception ex)
            {
                Log.writeException("Exception occurred in", "DownloadFiles",ex);  
            }

            return fileDownloadInfos;
        }
        
        /// <summary>
        /// downloads a set of files from a server using http, only if the last modified date
        /// on the server doesn't match the date provided to the lastModified argument 
        /// </summary>
        /// <param name="uris">the uri's of the files to be downloaded</param>
        /// <param name="lastModified">the date of the file to be downloaded</param>
        /// <param name="downloadDir">the destination download directory of the file </param>
        /// <returns> An array of FileDownloadInfoHttp</returns>
        public FileDownloadInfoHttp[] DownloadFiles(Uri[] uris, DateTime? lastModified, string downloadDir)
        {
            // The same date is sent as If-Modified-Since for every uri in the batch.
            if (!lastModified.HasValue)
            {
                throw new ArgumentNullException("lastModified", "The parameter lastModified is null");
            }

            m_lastModified = lastModified;

            try
            {
                return DownloadFiles(uris, downloadDir);
            }
            finally
            {
                m_lastModified = null;
            }
        }

        /// <summary>
        /// downloads a file from a server using http, only if the last modified date
        /// on the serrver doesn't match the date provided to the lastModified argument
        /// Convienience method with param order altered
        /// </summary>
        /// <param name="uri">the uri of the file to be downloaded</param>
        /// <param name="lastModified">the date of the file to be downloaded</param>
        /// <param name="downloadDir">the destination download directory of the file</param>
        /// <param name="deleteExsitingFile">the flag to indicate whether or not a file of the 
        /// same name as the currently downloading file should be deleted </param>
        /// <returns> An instance of FileDownloadInfoHttp</returns>
        public FileDownloadInfoHttp DownloadFile(Uri uri, DateTime? lastModified, string downloadDir, bool deleteExsitingFile)
        {
            // A null date leaves HasValue false, so the request is unconditional.
            m_lastModified = lastModified;

            try
            {
                return DownloadFile(uri, downloadDir, deleteExsitingFile);
            }
            finally
            {
                m_lastModified = null;
            }
        }

        /// <summary>
        /// determine the last modified date of a file on the remote web server.
        /// </summary>
        /// <param name="uri">the uri of the file</param>
        /// <returns>the last modified date of the file in universal time, or null on failure</returns>
        public DateTime? DateLastModified(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri", "The parameter uri is null");
            }

            // Anything other than http or https is rejected before a request is made.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("the uri object must follow the http protocol");
            }

            DateTime? retVal = null;

            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;       
      
            try
            {
                // This is a full GET. The body is never read, and the response is only closed.
                httpRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpRequest.AllowAutoRedirect = true;
                httpRequest.ReadWriteTimeout = m_readWriteTimeOut;

                if (!string.IsNullOrEmpty(m_strUserAgent))
                {
                    httpRequest.UserAgent = this.m_strUserAgent;
                }

                httpResponse = (HttpWebResponse)httpRequest.GetResponse();

                if (httpResponse != null)
                {   
                    retVal = httpResponse.LastModified.ToUniversalTime();                    
                }
            }
            catch (WebException webEx)
            {
                Log.writeException("WebException occurred in", "DateLastModified", webEx); 
                retVal = null;
            }
            catch (Exception ex)
            {
                Log.writeException("General Exception occurred in", "DateLastModified", ex);
                retVal = null;
            }
            finally
            {
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }
            }

            return retVal;
        }

        /// <summary>
        /// downloads a file from a server using http 
        /// </summary>
        /// <param name="uri">the uri of the file to be downloaded</param>
        /// <param name="downloadDir">the destination download directory of the file</param>
        /// <param name="deleteExsitingFile">the flag to indicate whether or not a file of the 
        /// same name as the currently downloading file should be deleted </param>
        /// <returns></returns>
        public FileDownloadInfoHttp DownloadFile(Uri uri, string downloadDir, bool deleteExsitingFile)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri", "The parameter uri is null");
            }

            if (downloadDir == null)
            {
                throw new ArgumentNullException("downloadDir", "The parameter downloadDir is null");
            }

            FileDownloadInfoHttp fileDownloadInfo = null;

            HttpWebResponse fileDownloadResponse = null;
                        
            try
            {
                // Created before the request so every failure path can record a status on it. The
                // method therefore returns an object even when nothing was downloaded.
                fileDownloadInfo = new FileDownloadInfoHttp();

                fileDownloadResponse = RequestFile(uri, fileDownloadInfo);

                if (fileDownloadResponse != null)
                {                   
                    fileDownloadInfo.DateLastModified = fileDownloadResponse.LastModified.ToUniversalTime();
                    fileDownloadInfo.DownloadDir = downloadDir;
                    fileDownloadInfo.HttpStatus = fileDownloadResponse.StatusCode; //set as ok

                    string[] fileNameTokens = null;

                    // The name comes from ResponseUri, the address after redirects, without any
                    // query string. For example, ".../metrics/MetricCollectionSubscription.xml"
                    // gives "MetricCollectionSubscription.xml".
                    fileNameTokens = fileDownloadResponse.ResponseUri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                    if (fileNameTokens == null)
                    {
                        throw new InvalidDataException("The FileName tokens from the ResponseUri.AbsolutePath are Null");
                    }
                    
                    // A root path gives no tokens, so this index throws. The general catch records
                    // ExpectationFailed.
                    fileDownloadInfo.FileName = fileNameTokens[fileNameTokens.Length - 1];

                    // Runs after FileName and DownloadDir are set, because it reads both.
                    PrepareDownloadFolder(downloadDir, uri, fileDownloadInfo, deleteExsitingFile);

                    DownloadFileFromWeb(fileDownloadInfo, fileDownloadResponse, uri);
                }
            }
            catch (WebException webExs)
            {
                var hResp = (HttpWebResponse)webExs.Response;
                fileDownloadInfo.HttpStatus = (hResp != null) ? hResp.StatusCode : HttpStatusCode.ExpectationFailed;

            }
            catch (Exception exs)
            {
                Log.writeException("General Exception in", "DownloadFile", exs); 
                fileDownloadInfo.HttpStatus = HttpStatusCode.ExpectationFailed;
            }
            finally
            {
                if (fileDownloadResponse != null)
                {
                    fileDownloadResponse.Close();
                }
            }

            return fileDownloadInfo;
        }

        private void PrepareDownloadFolder(string downloadDir, Uri uri, FileDownloadInfoHttp fileDownloadInfo, bool deleteExsitingFile)
        {
            // downloadDir and fileDownloadInfo.DownloadDir are the same string, set in
            // DownloadFile. CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(downloadDir))
            {
                Directory.CreateDirectory(fileDownloadInfo.DownloadDir);
            }

            if (fileDownloadInfo.FileName == null ||
                fileDownloadInfo.FileName.Length == 0)
            {
                throw new InvalidDataException("No File Name Could be obtained from the URL " + uri.AbsoluteUri);
            }

            // Without the delete, CreateNew in DownloadFileFromWeb throws IOException on an
            // existing file, which is recorded as ExpectationFailed.
            if (deleteExsitingFile == true)
            {
                if (File.Exists(fileDownloadInfo.AbsoulteFileName))
                {
                    File.Delete(fileDownloadInfo.AbsoulteFileName);
                }
            }
        }

        private void DownloadFileFromWeb(FileDownloadInfoHttp fileDownloadInfo, HttpWebResponse fileDownloadResponse, Uri uri)
        {
            BinaryReader webResourceReader = null;
            BinaryWriter webResourceWriter = null;

            const Int32 bufferSize = 1024;

            try
            {
                Int32 bytesReadInt32 = 0;

                Int32 bytesWrittenInt32 = 0;

                long contentLength = 0;

                byte[] bBuffer = new byte[bufferSize + 1];

                contentLength = fileDownloadResponse.ContentLength;

                // BinaryReader.Read into a byte array copies raw bytes. The encoding affects only
                // character reads, which are not used here.
                webResourceReader = new BinaryReader(fileDownloadResponse.GetResponseStream(), System.Text.Encoding.Default);

                // CreateNew together with FileShare.None means a leftover file or another open
                // handle makes this fail instead of being overwritten.
                webResourceWriter = new BinaryWriter(new FileStream(fileDownloadInfo.AbsoulteFileName, FileMode.CreateNew, FileAccess.Write, FileShare.None));

                bytesReadInt32 = webResourceReader.Read(bBuffer, 0, bufferSize);

                while (bytesReadInt32 > 0)
                {
                    bytesWrittenInt32 += bytesReadInt32;

                    webResourceWriter.Write(bBuffer, 0, bytesReadInt32);

                    bytesReadInt32 = webResourceReader.Read(bBuffer, 0, bufferSize);
                }

                // ContentLength is -1 when the server sends no length, so such downloads always
                // log a mismatch. A mismatch is only logged: both branches record the response
                // status.
                if (contentLength == bytesWrittenInt32)
                {
                    fileDownloadInfo.HttpStatus = fileDownloadResponse.StatusCode;
                }
                else // somehow the file wasn't download correctly
                {
                    Log.writeError(
                        "The file size of the downloaded file " + uri.AbsolutePath + " is not the same as the file size of the file on the server", 
                        "DownloadFileFromWeb"); 

                    fileDownloadInfo.HttpStatus = fileDownloadResponse.StatusCode;
                }
            }
            catch (WebException webEx)
            {
                var hResponse = (HttpWebResponse)webEx.Response;
               
                fileDownloadInfo.HttpStatus = (hResponse != null) ? hResponse.StatusCode : HttpStatusCode.ExpectationFailed;
            }
            catch (IOException ioEx)
            {
                Log.writeException("IOException in", "DownloadFileFromWeb", ioEx); 

                fileDownloadInfo.HttpStatus = HttpStatusCode.ExpectationFailed;
            }
            catch (Exception ex)
            {
                Log.writeException("General Exception in", "DownloadFileFromWeb", ex); 

                fileDownloadInfo.HttpStatus = HttpStatusCode.ExpectationFailed;
            }

            finally
            {
                CloseWebResources(webResourceReader, webResourceWriter);
            }

        }

        private void CloseWebResources(BinaryReader webResourceReader, BinaryWriter webResourceWriter)
        {
            if (webResourceReader != null)
            {
                webResourceReader.Close();
            }

            if (webResourceWriter != null)
            {
                webResourceWriter.Close();
            }
        }

        private  HttpWebResponse RequestFile(Uri uri, FileDownloadInfoHttp fileDownloadInfo)
        {
            HttpWebResponse fileDownloadResponse = null;

            HttpWebRequest fileDownloadRequest = null;
           
            try
            {
                // Returns null on any failure, with the status recorded on fileDownloadInfo. The
                // caller must close a non-null response.
                fileDownloadRequest = (HttpWebRequest)WebRequest.Create(uri);

                fileDownloadRequest.AllowAutoRedirect = true;

                fileDownloadRequest.ReadWriteTimeout = m_readWriteTimeOut;

                // The request is not answered from the local cache, so a stale local copy cannot
                // hide a newer file on the server.
                fileDownloadRequest.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.Refresh);

                // HttpWebRequest reports a 304 Not Modified reply as a WebException, which the
                // catch below handles.
                if (m_lastModified.HasValue)
                {
                    fileDownloadRequest.IfModifiedSince = m_lastModified.Value;
                }

                if (!string.IsNullOrEmpty(m_strUserAgent))
                {
                    fileDownloadRequest.UserAgent = this.m_strUserAgent;
                }                
              
                fileDownloadResponse = (HttpWebResponse)fileDownloadRequest.GetResponse();
            }           
            catch (WebException webEx)
            {
                var hResponse = (HttpWebResponse)webEx.Response;

                // Error responses are closed here, since the caller closes only a response
                // returned normally.
                fileDownloadInfo.HttpStatus = (hResponse != null) ? hResponse.StatusCode : HttpStatusCode.ExpectationFailed;

                if (hResponse != null)
                {
                    hResponse.Close();
                }

                // 304 is the expected result of a conditional request and is not logged. Every
                // other status, and a failure with no response, is logged.
                if (fileDownloadInfo.HttpStatus != HttpStatusCode.NotModified ||
                    !fileDownloadInfo.HttpStatus.HasValue)
                {
                    Log.writeException("WebException in", "RequestFile", webEx); 
                }

            }
            catch (IOException ioEx)
            {
                Log.writeException("IOException in", "RequestFile", ioEx); 
                fileDownloadInfo.HttpStatus = HttpStatusCode.ExpectationFailed;
            }
            catch (Exception ex)
            {
                Log.writeException("General Exception in", "RequestFile", ex); 
                fileDownloadInfo.HttpStatus = HttpStatusCode.ExpectationFailed;
            }

            return fileDownloadResponse;
        }
    }
}
