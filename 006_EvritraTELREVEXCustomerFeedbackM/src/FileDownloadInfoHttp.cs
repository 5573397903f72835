/*
 * Holds the directory, file name, HTTP status and last-modified date of a file fetched from a web
 * server. The four-argument constructor rejects any null argument. The parameterless one leaves
 * all fields null until the properties are set. The status and date setters also refuse null,
 * while the directory and file name setters accept it.
 */
using System;
using System.Net;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    /// <summary>
    /// A value class describe a downloaded file
    /// that was sent by a webserver.
    /// </summary>
    public class FileDownloadInfoHttp
    {
        private string m_downloadDir;
        private string m_fileName;
        private HttpStatusCode? m_httpStatusCode;
        private DateTime? m_dateLastModified;

        /// <summary>
        /// Each argument must be non-null, so an instance built this way starts with all four
        /// fields set.
        /// </summary>
        public FileDownloadInfoHttp(string downloadDir,
                                    string fileName,
                                    HttpStatusCode? httpStatusCode,
                                    DateTime? dateLastModified)
        {
            if(null == downloadDir)
            {
                throw new ArgumentNullException("downloadDir", "The parameter downloadDir is null");
            }

            if(null == fileName)
            {
                throw new ArgumentNullException("fileName", "the parameter fileName is null");
            }

            if(null == httpStatusCode)
            {
                throw new ArgumentNullException("httpStatusCode", "the parameter httpStatusCode is null");
            }

            if (null == dateLastModified)
            {
                throw new ArgumentNullException("dateLastModified", "the parameter dateLastModified is null");
            }

            m_downloadDir = downloadDir;
            m_fileName = fileName;
            m_httpStatusCode = httpStatusCode;
            m_dateLastModified = dateLastModified;
        }

        /// <summary>
        /// Leaves every field null, so HttpStatus and DateLastModified return null until assigned.
        /// </summary>
        public FileDownloadInfoHttp()
        {
        }

        public string DownloadDir
        {
            get
            {
                return m_downloadDir;
            }
            set
            {
                m_downloadDir = value;
            }
        }

        public string FileName
        {
            get
            {
                return m_fileName;
            }
            set
            {
                m_fileName = value;
            }
        }

        public string AbsoulteFileName
        {
            get
            {
                // Joins the two parts with one backslash, so "C:\dl" and "a.txt" give
                // "C:\dl\a.txt". String concatenation treats a null part as empty, so an instance
                // from the parameterless constructor yields just "\".
                return m_downloadDir + "\\" + m_fileName;
            }
        }

        public HttpStatusCode? HttpStatus
        {
            get
            {
                return m_httpStatusCode;
            }
            set
            {
                // The property type is nullable, but null is refused here, so once set the status
                // can only be replaced, never cleared.
                if (null == value)
                {
                    throw new ArgumentNullException("value", "The setter value is null");
                }

                m_httpStatusCode = value;
            }
        }

        public DateTime? DateLastModified
        {
            get
            {
                return m_dateLastModified;
            }
            set
            {
                // The same rule holds for the date: a value can be replaced but not reset to null.
                if (null == value)
                {
                    throw new ArgumentNullException("value", "the setter value is null");
                }

                m_dateLastModified = value;
            }
        }
    }
}
