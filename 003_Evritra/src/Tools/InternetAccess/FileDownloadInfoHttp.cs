using System;
using System.Net;

namespace Evritra.Tools.InternetAccess
{
	///<description> An object for containing relevant information about the downloading of a file.
	///</description>
	public class FileDownloadInfoHttp
	{
		private string m_downloadDir;
		private string m_fileName;
		private HttpStatusCode? m_httpStatusCode;
		private DateTime? m_dateLastModified;
		private bool m_NotFoundOK; // Need to differentiate between errors of any sort, and errors that we look at as NotFound but are OK

		/// <summary>
		/// Every argument must be non-null, so an object built here always has all fields set.
		/// </summary>
		public FileDownloadInfoHttp( string downloadDir, string fileName, HttpStatusCode? httpStatusCode, DateTime? dateLastModified, bool notFoundOK )
		{
			if( downloadDir == null )
				throw new System.ArgumentNullException( "downloadDir", "The parameter downloadDir is null" );

			if( fileName == null )
				throw new System.ArgumentNullException( "fileName", "the parameter fileName is null" );

			if( httpStatusCode == null )
				throw new System.ArgumentNullException( "httpStatusCode", "the parameter httpStatusCode is null" );

			if( dateLastModified == null )
				throw new System.ArgumentNullException( "dateLastModified", "the parameter dateLastModified is null" );

			m_downloadDir = downloadDir;
			m_fileName = fileName;
			m_httpStatusCode = httpStatusCode;
			m_dateLastModified = dateLastModified;
			m_NotFoundOK = notFoundOK;
		}

		/// <summary>
		/// Leaves every field null; DownloadFile fills them in as the request proceeds.
		/// </summary>
		public FileDownloadInfoHttp(  )
		{
		}

		public bool NotFoundOK
		{
			get { return m_NotFoundOK; }
			set { m_NotFoundOK = value; }
		}

		public string DownloadDir
		{
			get { return m_downloadDir; }
			set { m_downloadDir = value; }
		}

		public string FileName
		{
			get { return m_fileName; }
			set { m_fileName = value; }
		}

		/// <summary>
		/// The directory and name are joined with Path.Combine, as the readers of the file join them.
		/// </summary>
		public string AbsoulteFileName
		{
			get
			{
				return System.IO.Path.Combine(m_downloadDir, m_fileName);
			}
		}

		public HttpStatusCode? HttpStatus
		{
			get { return m_httpStatusCode; }
			// The setter rejects null, so once a status is set it can change value but never
			// return to null.
			set
			{
				if( value == null )
					throw new System.ArgumentNullException( "value", "The setter value is null" );
				m_httpStatusCode = value;
			}
		}

		public DateTime? DateLastModified
		{
			get { return m_dateLastModified; }
			// Rejects null like HttpStatus, so a date once set can never be cleared.
			set
			{
				if( value == null )
					throw new System.ArgumentNullException( "value", "the setter value is null" );
				m_dateLastModified = value;
			}
		}
	}
}
