/*
 * Downloads files over HTTP into a local directory and reports each outcome as a
 * FileDownloadInfoHttp holding the status, file name, directory and server timestamp.
 * DownloadFiles checks connectivity through ToolsInet, then calls DownloadFile for each URI.
 * DownloadFile runs RequestFile, then PrepareDownloadFolder, then DownloadFileFromWeb, which
 * streams the body to disk. The overloads taking lastModified store it in m_lastModified, and
 * RequestFile sends it as If-Modified-Since on every later request from the same instance until
 * another such overload replaces it. Most failures are logged and recorded as a status on the
 * result rather than thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Evritra.Tools.InternetAccess
{
	public class FileDownloadHttp {
		private string m_strUserAgent;
		/// <summary>
		/// Applied as HttpWebRequest.ReadWriteTimeout, so it bounds reads and writes on the
		/// response stream (120000 ms is two minutes).
		/// </summary>
		private readonly int		m_readWriteTimeOut = 120000; //Timeout value (miliseconds) for connection to server
		//Time file was loaded on client
		private DateTime? m_lastModified = null;

		/// <summary>
		/// A null or empty user agent leaves the request's default User-Agent header in place.
		/// </summary>
		public FileDownloadHttp(string strUserAgent) {
			m_strUserAgent = strUserAgent;
		}

		/// <summary>
		/// Returns an array parallel to uris, where a null URI or a download that throws leaves a
		/// null slot. It returns null instead of an array when no connection is detected or the
		/// check throws. Existing files are deleted before each download. Example: for three URIs
		/// with the second null, the result holds info, null, info.
		/// </summary>
		public FileDownloadInfoHttp[] DownloadFiles(Uri[] uris, string downloadDir, bool notFoundOK) {
			FileDownloadInfoHttp[] fileDownloadInfoArray = null;

			if(uris == null) {
				throw new System.ArgumentNullException("uris", "The parameter uris is null");
			}

			if(downloadDir == null) {
				throw new System.ArgumentNullException("downloadDir", "The parameter downloadDir is null");
			}


			try {
                // Connectivity is checked once for the whole batch, not per URI.
                if(ToolsInet.IsInternetAvailable()) {
				    fileDownloadInfoArray = new FileDownloadInfoHttp[uris.Length];
				    for(int uriIndex = 0; uriIndex < uris.Length; uriIndex++) {
					    try {
						    if(uris[uriIndex] != null)
						        fileDownloadInfoArray[uriIndex] = DownloadFile(uris[uriIndex], downloadDir, true, notFoundOK);
						    else
							    Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "the uri at index " + uriIndex + " is null");
					    }
					    catch(Exception ex) {		// continue onto the next download
						    fileDownloadInfoArray[uriIndex] = null;
						    Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Exception occurred: {0}", ex.Message);
					    }
				    }
				}
				else {
                    Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "A connection to the internet is not available");
                }
			}
			catch(Exception ex) {
                Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Exception occurred: {0}", ex.Message);
            }

			return fileDownloadInfoArray;
		}

		/// <summary>
		/// Setting m_lastModified before delegating makes each request in the batch carry
		/// If-Modified-Since, so unchanged files come back with NotModified status and are not
		/// written.
		/// </summary>
		public FileDownloadInfoHttp[] DownloadFiles(Uri[] uris, DateTime? lastModified, string downloadDir, bool notFoundOK) {
			if(lastModified == null) {
				throw new System.ArgumentNullException("lastModified", "The parameter lastModified is null");
			}

			//Set time file was last updated for DownloadFile() method
			m_lastModified = lastModified;

			return DownloadFiles(uris, downloadDir, notFoundOK);
		}

		/// <summary>
		/// Unlike the batch overload, this accepts a null lastModified, which clears the stored
		/// value so later requests go out without If-Modified-Since.
		/// </summary>
		public FileDownloadInfoHttp DownloadFile(Uri uri, DateTime? lastModified, string downloadDir, bool deleteExsitingFile, bool notFoundOK) {
			//Set DateTime for when file was last modified
			m_lastModified = lastModified;
			return DownloadFile(uri, downloadDir, deleteExsitingFile, notFoundOK);
		}

		/// <returns>The file's <c>DateTime</c> stamp, or <c>null</c> if the file was not found on the server</returns>
		public DateTime? DateLastModified(Uri uri) {
			if(uri == null) {
				throw new System.ArgumentNullException("uri", "The parameter uri is null");
			}
			// The check is on the raw string prefix, so "https" URIs also pass.
			if(!uri.OriginalString.StartsWith("http", System.StringComparison.Ordinal)) {
				throw new System.IO.InvalidDataException("the uri object must follow the http protocol");
			}

			//This is the DateTime that will be returned.
			DateTime? lastModified = null;

			System.Net.HttpWebRequest fileDownloadRequest = null;
			System.Net.HttpWebResponse fileDownloadResponse = null;

			try {
				// Sends a full GET without If-Modified-Since, so m_lastModified has no effect on
				// this result.
				fileDownloadRequest = (HttpWebRequest) WebRequest.Create(uri);
				fileDownloadRequest.AllowAutoRedirect = true;
				fileDownloadRequest.ReadWriteTimeout = m_readWriteTimeOut;
				if(!String.IsNullOrEmpty(m_strUserAgent)) {
					fileDownloadRequest.UserAgent = m_strUserAgent;
				}


				fileDownloadResponse = (HttpWebResponse) fileDownloadRequest.GetResponse();

				if(fileDownloadResponse != null) {
					// Converted to UTC here, whereas DownloadFile stores the response's
					// LastModified as returned.
					lastModified = fileDownloadResponse.LastModified.ToUniversalTime();
				}
			}
			catch(System.Net.WebException webex) {
				// Error statuses such as 404 surface as a WebException from GetResponse, so a
				// missing file yields null.
				Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "WebException occurred: {0}", webex.Message);
				lastModified = null;
			}
			catch(Exception ex) {
				Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Exception occurred: {0}", ex.Message);
				lastModified = null;
			}
			finally {
				if(fileDownloadResponse != null) {
					fileDownloadResponse.Close();
				}
			}

			return lastModified;
		}

		/// <summary>
		/// Returns a FileDownloadInfoHttp once the argument checks pass, and HttpStatus tells the
		/// outcome. HttpStatus stays null when the request failed without any HTTP response.
		/// </summary>
		public FileDownloadInfoHttp DownloadFile(Uri uri, string downloadDir, bool deleteExsitingFile, bool notFoundOK) {
			if(uri == null) {
				throw new System.ArgumentNullException("uri", "The parameter uri is null");
			}

			if(downloadDir == null) {
				throw new System.ArgumentNullException("downloadDir", "The parameter downloadDir is null");
			}

			FileDownloadInfoHttp fileDownloadInfo = null;
			HttpWebResponse fileDownloadResponse = null;

			try {
				fileDownloadInfo = new FileDownloadInfoHttp();
				fileDownloadInfo.NotFoundOK = notFoundOK;

				// A null response means RequestFile has already recorded the outcome, for example
				// NotModified when the server answers 304, so nothing is downloaded.
				fileDownloadResponse = RequestFile(uri, fileDownloadInfo);
				if(fileDownloadResponse != null) {
					fileDownloadInfo.DateLastModified = fileDownloadResponse.LastModified;
					fileDownloadInfo.DownloadDir = downloadDir;
					fileDownloadInfo.HttpStatus = fileDownloadResponse.StatusCode;
					// The name is taken from the last path segment of ResponseUri, the final URI
					// after redirects, not from the requested one. Example: a request redirected
					// to /files/v2/setup.zip saves setup.zip. If the path has no segments, as with
					// "/", indexing at -1 throws and the general catch sets ExpectationFailed.
					string[] absolutePathTokens =
						fileDownloadResponse.ResponseUri.AbsolutePath.Split(new char[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
					if(absolutePathTokens == null) {
						throw new System.IO.InvalidDataException("The FileName tokens from the ResponseUri.AbsolutePath are Null");
					}
					fileDownloadInfo.FileName = absolutePathTokens[absolutePathTokens.Length - 1];
					//The initial request was successful

					PrepareDownloadFolder(downloadDir, uri, fileDownloadInfo, deleteExsitingFile);

					// The file is opened with FileMode.CreateNew, so when deleteExsitingFile is
					// false and the file already exists, the write fails and the status becomes
					// ExpectationFailed.
					DownloadFileFromWeb(fileDownloadInfo, fileDownloadResponse, uri);
				}
			}
			catch(System.Net.WebException webex) {
				System.Net.HttpWebResponse errorResponse = (HttpWebResponse) webex.Response;
				fileDownloadInfo.HttpStatus = errorResponse.StatusCode;
			}
			catch(Exception ex) {
				Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Exception occurred: {0}", ex.Message);
				// ExpectationFailed serves as a marker for local failures that have no real HTTP
				// status.
				fileDownloadInfo.HttpStatus = System.Net.HttpStatusCode.ExpectationFailed;
			}
			finally {
				if(fileDownloadResponse != null) {
					// Closing the response releases the connection. The body stream has already
					// been closed through the reader whenever a download ran.
					fileDownloadResponse.Close();
				}
			}

			return fileDownloadInfo;
		}

		/// <summary>
		/// Creates the directory if it is missing, then requires a non-empty file name, then
		/// removes any existing target so the CreateNew write can succeed.
		/// </summary>
		private void PrepareDownloadFolder(string downloadDir, Uri uri, FileDownloadInfoHttp fileDownloadInfo, bool deleteExsitingFile) {
			if(!System.IO.Directory.Exists(downloadDir)) {
				System.IO.Directory.CreateDirectory(fileDownloadInfo.DownloadDir);
			}

			if(fileDownloadInfo.FileName == null || fileDownloadInfo.FileName.Length == 0) {
				throw new System.IO.InvalidDataException("No File Name Could be obtained from the URL " + uri.AbsoluteUri);
			}

			// check for existing files at the destination.  Notice this just does an overwrite.  This could	cause problems if
			// a destination is specified for more than one file
			if(deleteExsitingFile && System.IO.File.Exists(fileDownloadInfo.AbsoulteFileName)) {
				System.IO.File.Delete(fileDownloadInfo.AbsoulteFileName);
			}
		}

		/// <summary>
		/// Copies the body to disk in 1024-byte chunks and sets HttpStatus from the response.
		/// Example: a 3000-byte body is read as 1024, 1024 and 952 bytes, totalFileSize ends at
		/// 3000, and because that equals ContentLength nothing is logged.
		/// </summary>
		private void DownloadFileFromWeb(FileDownloadInfoHttp fileDownloadInfo, HttpWebResponse fileDownloadResponse, Uri uri) {
			System.IO.BinaryReader webResourceReader = null;
			System.IO.BinaryWriter webResourceWriter = null;

			try {
				int numOfBytesRead = 0;
				int totalFileSize = 0;
				long webResourceLength = 0; //Total size of webResource
				const int READ_BUFF_SIZE = 1 << 10;
				// The extra byte is never filled, since each Read asks for at most READ_BUFF_SIZE
				// bytes.
				byte[] buffer = new byte[READ_BUFF_SIZE + 1];

				// ContentLength is -1 when the server sends no length, which then triggers the
				// size-mismatch log below.
				webResourceLength = fileDownloadResponse.ContentLength;

				webResourceReader = new System.IO.BinaryReader(fileDownloadResponse.GetResponseStream(), Encoding.Default);

				webResourceWriter = new System.IO.BinaryWriter(
					new FileStream(
						fileDownloadInfo.AbsoulteFileName,
						System.IO.FileMode.CreateNew,
						System.IO.FileAccess.Write,
						System.IO.FileShare.None
						)
					);

				numOfBytesRead = webResourceReader.Read(buffer, 0, READ_BUFF_SIZE);

				// Read returns 0 only at the end of the stream, so a short read in mid-body just
				// continues the loop.
				while(numOfBytesRead > 0) {
					totalFileSize += numOfBytesRead;
					// write the bytes downloaded to the file on the disk

					webResourceWriter.Write(buffer, 0, numOfBytesRead);

					//Wait for more data to arrive
					numOfBytesRead = webResourceReader.Read(buffer, 0, READ_BUFF_SIZE);
				}

				// Both branches set the same status; a size difference is only logged, and the
				// written file is kept.
				if(webResourceLength != totalFileSize) {
					Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "The file size of the downloaded file " + uri.AbsolutePath +
						" is not the same as the file size of the file on the server");
					fileDownloadInfo.HttpStatus = fileDownloadResponse.StatusCode;
				}
				else {
					fileDownloadInfo.HttpStatus = fileDownloadResponse.StatusCode;
				}
			}
			catch(System.Net.WebException webex) {
				System.Net.HttpWebResponse errorResponse = (HttpWebResponse) webex.Response;
				fileDownloadInfo.HttpStatus = errorResponse.StatusCode;
			}
			catch(System.IO.IOException ioex) {
				Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "IOException occurred: {0}", ioex.Message);
				fileDownloadInfo.HttpStatus = System.Net.HttpStatusCode.ExpectationFailed;
			}
			catch(Exception ex) {
				Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Exception occurred: {0}", ex.Message);
				fileDownloadInfo.HttpStatus = System.Net.HttpStatusCode.ExpectationFailed;
			}
			finally {
				// Closing the reader also closes the response stream, and closing the writer
				// flushes and closes the file.
				CloseWebResources(webResourceReader, webResourceWriter);
			}
		}

		private void CloseWebResources(System.IO.BinaryReader webResourceReader, System.IO.BinaryWriter webResourceWriter) {
			if(webResourceReader != null) {
				webResourceReader.Close();
			}

			if(webResourceWriter != null) {
				webResourceWriter.Close();
			}

		}

		/// <summary>
		/// Builds and sends the GET, returning the open response on success or null after recording
		/// the status on fileDownloadInfo. Error statuses, including 304 Not Modified and 404 Not
		/// Found, arrive as a WebException from GetResponse.
		/// </summary>
		private HttpWebResponse RequestFile(Uri uri, FileDownloadInfoHttp fileDownloadInfo) {
			HttpWebResponse fileDownloadResponse = null;
			HttpWebRequest fileDownloadRequest = null;
			try {
				Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Entered FileDownloadhttp.RequestFile uri = {0}, fileDownloadInfo = {1}", uri, fileDownloadInfo);
				fileDownloadRequest = (HttpWebRequest) WebRequest.Create(uri);
				if(fileDownloadRequest != null) {
					fileDownloadRequest.AllowAutoRedirect = true;
					fileDownloadRequest.ReadWriteTimeout = m_readWriteTimeOut;
					// The Refresh level keeps the local cache from answering, so the request
					// reaches the server or a revalidating intermediate cache.
					fileDownloadRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.Refresh);
					if(m_lastModified != null) {
						fileDownloadRequest.IfModifiedSince = m_lastModified.Value;
					}

					if(!String.IsNullOrEmpty(m_strUserAgent)) {
						fileDownloadRequest.UserAgent = m_strUserAgent;
					}

					fileDownloadResponse = (HttpWebResponse) fileDownloadRequest.GetResponse();
				}
				else {
					Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Response from (HttpWebRequest)WebRequest.Create({0}) was null", uri);
				}
			}
			catch(System.Net.WebException webex) {
				Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "WebException in RequestFile");
				HttpWebResponse errorResponse = webex.Response as HttpWebResponse;
				if(errorResponse != null) {
					fileDownloadInfo.HttpStatus = errorResponse.StatusCode;
					if(fileDownloadInfo.HttpStatus != System.Net.HttpStatusCode.NotModified || fileDownloadInfo.HttpStatus == null) {
						if(fileDownloadInfo.HttpStatus == System.Net.HttpStatusCode.NotFound && fileDownloadInfo.HttpStatus != null && fileDownloadInfo.NotFoundOK == false) {
							Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "WebException other than NotModified or NotFound in RequestFile for file {0}", uri);
						}
					}
					// The error response is closed here because it is never returned to the
					// caller.
					errorResponse.Close();
				}
				else {
					Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Response from web request was {0}", webex.Response);
				}
			}
			catch(System.IO.IOException ioex) {
				Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "IOException occurred: {0}", ioex.Message);
				fileDownloadInfo.HttpStatus = System.Net.HttpStatusCode.ExpectationFailed;
			}
			catch(Exception ex) {
				Evritra.Tools.Logging.Logger.Log(Evritra.Tools.Logging.Logger.LogSeverity.Information, "Exception occurred: {0}", ex.Message);
				fileDownloadInfo.HttpStatus = System.Net.HttpStatusCode.ExpectationFailed;
			}


			return fileDownloadResponse;
		}
	}
}
