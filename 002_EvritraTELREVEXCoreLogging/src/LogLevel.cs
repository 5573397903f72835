using System;


namespace Evritra.TELREVEX.Core.Logging
{
    /// <summary>
    /// LogLevels Enumeration.Defines how detailed a log entry should be.
    /// </summary>
    [Flags]
    public enum LogLevel : int
    {
        /// <summary>
        /// LogLevel value for no specific log level
        /// </summary>
        None = 0,
        /// <summary>
        /// LogLevel value for Critical log entries
        /// </summary>
        Critical = 1,
        /// <summary>
        /// LogLevel value for Exception log entries
        /// </summary>
        Exception = 2,
        /// <summary>
        /// LogLevel value for Error log entries
        /// </summary>
        Error = 4,
        /// <summary>
        /// LogLevel value for Warning log entries
        /// </summary>
        Warning = 8,
        /// <summary>
        /// LogLevel value for Debug log entries
        /// </summary>
        Debug = 16,
        /// <summary>
        /// LogLevel value for Information log entries
        /// </summary>
        Information = 32,
        /// <summary>
        /// LogLevel value for Success log entries
        /// </summary>
        Success = 64,
        /// <summary>
        /// LogLevel value for Failure log entries
        /// </summary>
        Failure = 128,
        /// <summary>
        /// LogLevel value for UnitTestError log entries
        /// </summary>
        UnitTestFailure = 256,
        /// <summary>
        /// LogLevel value for AuditSuccess log entries
        /// </summary>
        AuditSuccess = 512,
        /// <summary>
        /// LogLevel value for AuditFailure log entries
        /// </summary>
        AuditFailure = 1024,
    };

   
}
