using System;
using System.Diagnostics;

namespace Evritra.TELREVEX.Core.Logging
{
    /// <summary>
    /// CLogData class. Holds the data of a single log entry that is
    /// routed to the configured log outputs.
    /// </summary>
    public class CLogData
    {
// Fields
        private LogLevel m_LogLevel;
        private string m_szLog;
        private string m_szTask;
        private long m_lError;
        private long m_lProcessID;
        private long m_lThreadID;
        private DateTime m_DateTime;
        private string m_szApplicationName;
        private byte[] m_Buffer;
        private StackTrace m_StackTrace;

    // Constructors
        /// <summary>
        /// CLogData class constructor
        /// </summary>
        /// 
        public CLogData()
        {
            // -1 marks the process and thread IDs as unknown. Strings, Buffer and StackTrace stay
            // null until they are set.
            m_lProcessID = -1;
            m_lThreadID = -1;
        }

        /// <summary>
        /// CLogData full constructor with the normal parameters
        /// </summary>
        /// <param name="level">LogLevel for this log entry</param>
        /// <param name="log">log message</param>
        /// <param name="lError">WIN32 IO Completion number</param>
        /// <param name="task">logging task name - defined elsewhere so tasks can be
        /// logically grouped together.</param>
        /// <param name="buffer">optional attached array of bytes for this log entry</param>
        /// <param name="lThreadID">logging thread ID</param>
        /// <param name="lProcessID">logging process ID</param>
        /// <param name="applicationName">application name</param>
        /// <param name="dateTime">date/time of creation of this log data</param>
        /// <param name="stackTrace">stackTrace if requested</param>
        public CLogData(LogLevel level,
                        string log,                        
                        long lError,
                        string task,
                        byte[] buffer,
                        long lThreadID,
                        long lProcessID,
                        string applicationName,
                        DateTime dateTime,
                        StackTrace stackTrace
                        )
        {
            // Values are stored as given, with no checks; the buffer and stack trace are kept by
            // reference.
            m_LogLevel = level;
            m_szLog = log;
            m_lError = lError;
            m_szTask = task;
            m_Buffer = buffer;
            m_lProcessID = lProcessID;
            m_lThreadID = lThreadID;
            m_szApplicationName = applicationName;
            m_DateTime = dateTime;
            m_StackTrace = stackTrace;
        }

// Properties
        /// <summary>
        /// Log message level
        /// </summary>
        public LogLevel Level
        {
            set { m_LogLevel = value; }
            get { return m_LogLevel; }
        }

        /// <summary>
        /// Log message itself
        /// </summary>
        public string Log
        {
            set { m_szLog = value; }
            get { return m_szLog; }
        }

        /// <summary>
        /// Logging task - as defined by the originating application
        /// </summary>
        public string Task
        {
            set { m_szTask = value; }
            get { return m_szTask; }
        }

        /// <summary>
        /// Originating application name 
        /// </summary>
        public string ApplicationName
        {
            set { m_szApplicationName = value; }
            get { return m_szApplicationName; }
        }

        /// <summary>
        /// Windows I/O Error number associated with this log message
        /// </summary>
        public long Error
        {
            set { m_lError = value; }
            get { return m_lError; }
        }

        /// <summary>
        /// Originating process ID
        /// </summary>
        public long ProcessID
        {
            set { m_lProcessID = value; }
            get { return m_lProcessID; }
        }
        
        /// <summary>
        /// Originating thread ID
        /// </summary>
        public long ThreadID
        {
            set { m_lThreadID = value; }
            get { return m_lThreadID; }
        }
        
        /// <summary>
        /// Origination Date/time
        /// </summary>
        public DateTime Time
        {
            set { m_DateTime = value; }
            get { return m_DateTime; }
        }
        
        /// <summary>
        /// Optional attached byte array associated with this log entry
        /// </summary>
        public byte[] Buffer
        {
            // Passed as raw data with event log entries; the text output does not write it.
            set { m_Buffer = value; }
            get { return m_Buffer; }
        }

        /// <summary>
        /// Optional stack trace 
        /// </summary>
        public StackTrace StackTrace
        {
            // When set, the router filters on the declaring type of frame 0, and the text output
            // lists the frames.
            set { m_StackTrace = value; }
            get { return m_StackTrace; }
        }
    }
}
