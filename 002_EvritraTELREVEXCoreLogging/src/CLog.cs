using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;


namespace Evritra.TELREVEX.Core.Logging
{
    /// <summary>
    /// CLog Wrapper class that provides easy to use, event logging,
    /// file logging, and debugging output methods. 
    /// A verbose tracing class is used  to write the log file, regardless of 
    /// the output mechanism selected (file or event logging).
    /// Definition of log outputs - e.g. system event log, 
    /// or a log file is managed in a _global_ configuration file.
    /// </summary>
    public static class CLog
    {
        /// <summary>
        /// The router, and with it the registry configuration, is built once per AppDomain when the
        /// type is first used; later registry changes are not seen.
        /// </summary>
        private static CLogRouter m_LogRouter = new CLogRouter();
        /// <summary>
        /// Emptying all the enabled Log outputs
        /// </summary>
        public static bool empty()
        {
            // Returns false only when no router exists or an output could not be cleared.
            bool bRet = false;
            if(m_LogRouter != null)
            {
                bRet = m_LogRouter.empty();
            }
            return bRet;
        }

        /// <summary>
        /// Basic CLog write. This is a general purpose method.
        /// All of the following more specific write methods are helper methods
        /// to this one. This method is also used internally by CLog.
        /// </summary>
        /// <param name="logLevel">LogLevel for this log entry</param>
        /// <param name="szLog">log message</param>
        /// <param name="szTask">Logging task - they may be defined in a common .h file for example</param>
        /// <param name="lError">lError code, null for no error code</param>
        /// <param name="buffer">buffer to include in the log, null for not included</param>
        /// <param name="stackTrace">stackTrace if requested by the client, or null if its to be auto generated</param>
        /// <returns>[true|false] - the operation succeeded and all log messages were received by
        /// the 1 or more outputs.</returns>
        public static bool write(LogLevel logLevel,
                          string szLog,
                          string szTask,
                          long lError,
                          byte[] buffer,
                          StackTrace stackTrace                        
                        )
        {
            // Fills in the time, process, thread and application, then hands the entry to the
            // router. Returns false when no output accepted it.
            bool bRet = false;
            CLogData data = new CLogData();

            if(data != null)
            {
                data.Log = szLog;
                data.Level = logLevel;
                data.Task = szTask;
                data.Buffer = buffer;
                data.Error = lError;
                data.Time =  DateTime.Now;
                if(stackTrace == null)
                {
                   // Frame 0 is the first caller outside CLog, so a call through a helper such as
                   // writeError names the real caller; true asks for file and line information.
                   int skipFrames = 1;
                   while(new StackFrame(skipFrames).GetMethod()?.DeclaringType == typeof(CLog)) skipFrames++;
                   stackTrace  = new StackTrace(skipFrames, true);
                }
                data.StackTrace = stackTrace;
                data.ProcessID = Process.GetCurrentProcess().Id;
                data.ThreadID = Thread.CurrentThread.ManagedThreadId;
                // This is the full process name. The configuration key is chosen from the name cut
                // at its first dot, but allow and exclude lists compare against the full name.
                data.ApplicationName = Process.GetCurrentProcess().ProcessName;

                if(m_LogRouter != null)
                {
                    bRet = m_LogRouter.route(data);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Write an exception log entry, with the exceptions message embedded in the log message.
        /// Primarily a wrapper method to make coding simpler.
        /// </summary>
        /// <param name="szLog">log message</param>
        /// <param name="szTask">Logging task - they may be defined in a common .h file for example</param>
        /// <param name="e">exception to log, null to not include.</param>
        /// <param name="lError">lError code, null for no error code</param>
        /// <param name="buffer">buffer to include in the log, null for not included</param>
        /// <param name="stackTrace">stackTrace if requested by the client, or null if its to be auto generated</param>
        /// <returns>[true|false] - the operation succeeded</returns>
        public static bool writeException(string szLog,
                          string szTask,
                          Exception e,
                          long lError = 0,
                          byte[] buffer = null,
                          StackTrace stackTrace = null
      
                        )
        {
            if(e != null)
            {
                // The message gets a suffix; for example "Save failed" becomes "Save failed ->
                // Exception message: <text>". A null szLog leaves only the suffix.
                szLog += " -> Exception message: " + e.Message.ToString(CultureInfo.CreateSpecificCulture("en-US"));
            }
            return CLog.write(LogLevel.Exception,
                              szLog,
                              szTask,
                              lError,
                              buffer,
                              stackTrace 
                              );
        }

        /// <summary>
        /// Write a informational log entry.
        /// Primarily a wrapper method to make coding simpler.
        /// </summary>
        /// <param name="szLog">log message</param>
        /// <param name="szTask">Logging task - they may be defined in a common .h file for example</param>
        /// <param name="lError">lError code, null for no error code</param>
        /// <param name="buffer">buffer to include in the log, null for not included</param>
        /// <param name="stackTrace">stackTrace if requested by the client, or null if its to be auto generated</param>
        /// <returns>[true|false] - the operation succeeded</returns>
        public static bool writeInformation(string szLog,
                          string szTask,
                          long lError,
                          byte[] buffer,
                          StackTrace stackTrace 
      
      
                        )
        {
            // Information entries go to an event log output as Information entries.
            return CLog.write(LogLevel.Information,
                              szLog,
                              szTask,
                              lError,
                              buffer,
                              stackTrace 
                              );
        }

        /// <summary>
        /// Write a warning log entry.
        /// Primarily a wrapper method to make coding simpler.
        /// </summary>
        /// <param name="szLog">log message</param>
        /// <param name="szTask">Logging task - they may be defined in a common .h file for example</param>
        /// <param name="lError">lError code, null for no error code</param>
        /// <param name="buffer">buffer to include in the log, null for not included</param>
        /// <param name="stackTrace">stackTrace if requested by the client, or null if its to be auto generated</param>
        /// <returns>[true|false] - the operation succeeded</returns>
        public static bool writeWarning(string szLog,
                          string szTask,
                          long lError,
                          byte[] buffer = null,
                          StackTrace stackTrace = null
        
                        )
        {
            // Warning entries go to an event log output as Warning entries.
            return CLog.write(LogLevel.Warning,
                              szLog,
                              szTask,
                              lError,
                              buffer,
                              stackTrace 
                              );
        }

        /// <summary>
        /// Write a error log entry.
        /// Primarily a wrapper method to make coding simpler.
        /// </summary>
        /// <param name="szLog">log message</param>
        /// <param name="szTask">Logging task - they may be defined in a common .h file for example</param>
        /// <param name="lError">lError code, null for no error code</param>
        /// <param name="buffer">buffer to include in the log, null for not included</param>
        /// <param name="stackTrace">stackTrace if requested by the client, or null if its to be auto generated</param>
        /// <returns>[true|false] - the operation succeeded</returns>
        public static bool writeError(string szLog,
                          string szTask,
                          long lError,
                          byte[] buffer = null,
                          StackTrace stackTrace = null)
        {
            // Error, Exception, Critical and UnitTestFailure all map to the event log Error type.
            return CLog.write(LogLevel.Error,
                              szLog,
                              szTask,
                              lError,
                              buffer,
                              stackTrace 
                              );
        }
        
        /// <summary>
        /// Write a critical error log entry. For critical errors that impact the system.
        /// Primarily a wrapper method to make coding simpler.
        /// </summary>
        /// <param name="szLog">log message</param>
        /// <param name="szTask">Logging task - they may be defined in a common .h file for example</param>
        /// <param name="lError">lError code, null for no error code</param>
        /// <param name="buffer">buffer to include in the log, null for not included</param>
        /// <param name="stackTrace">stackTrace if requested by the client, or null if its to be auto generated</param>
        /// <returns>[true|false] - the operation succeeded</returns>
        public static bool writeCritical(string szLog,
                          string szTask,
                          long lError,
                          byte[] buffer,
                          StackTrace stackTrace 
 
                        )
        {
            // Routed like any other level. An output receives it only when bit 1 is set in its
            // Detail mask.
            return CLog.write(LogLevel.Critical,
                              szLog,
                              szTask,
                              lError,
                              buffer,
                              stackTrace 
                              );
        }

        /// <summary>
        /// Write a unit test failure
        /// Primarily a wrapper method to make coding simpler.
        /// </summary>
        /// <param name="lError">lError code, null for no error code</param>
        /// <param name="buffer">buffer to include in the log, null for not included</param>
        /// <param name="stackTrace">stackTrace if requested by the client, or null if its to be auto generated</param>
        /// <returns>[true|false] - the operation succeeded</returns>
        public static bool writeUnitTestFailure(long lError,
                          byte[] buffer,
                          StackTrace stackTrace 
                        )
        {
            // Message and task are fixed, so only the code, buffer and trace vary between unit
            // test failures.
            return CLog.write(LogLevel.UnitTestFailure,
                              "Unit test failure",
                              "UnitTest",
                              lError,
                              buffer,
                              stackTrace 
                              );
        }
            
        /// <summary>
        /// Write a audit success - general purpose.
        /// Primarily a wrapper method to make coding simpler.
        /// </summary>
        /// <param name="szLog">log message</param>
        /// <param name="szTask">Logging task - they may be defined in a common .h file for example</param>
        /// <param name="lError">lError code, null for no error code</param>
        /// <param name="buffer">buffer to include in the log, null for not included</param>
        /// <param name="stackTrace">stackTrace if requested by the client, or null if its to be auto generated</param>
        /// <returns>[true|false] - the operation succeeded</returns>
        public static bool writeAuditSuccess(string szLog,
                          string szTask,
                          long lError,
                          byte[] buffer,
                          StackTrace stackTrace                     
 
                        )
        {
            // Maps to the event log SuccessAudit type; in text files it is labelled AUDIT_SUCCESS.
            return CLog.write(LogLevel.AuditSuccess,
                              szLog,
                              szTask,
                              lError,
                              buffer,
                              stackTrace 
                              );
        }
        /// <summary>
        /// Write a audit failure - general purpose.
        /// Primarily a wrapper method to make coding simpler.
        /// </summary>
        /// <param name="szLog">log message</param>
        /// <param name="szTask">Logging task - they may be defined in a common .h file for example</param>
        /// <param name="lError">lError code, null for no error code</param>
        /// <param name="buffer">buffer to include in the log, null for not included</param>
        /// <param name="stackTrace">stackTrace if requested by the client, or null if its to be auto generated</param>
        /// <returns>[true|false] - the operation succeeded</returns>
        public static bool writeAuditFailure(string szLog,
                          string szTask,
                          long lError,
                          byte[] buffer,
                          StackTrace stackTrace 
                          
                        )
        {
            // Maps to the event log FailureAudit type; in text files it is labelled AUDIT_FAILURE.
            return  CLog.write(LogLevel.AuditFailure,
                              szLog,
                              szTask,
                              lError,
                              buffer,
                              stackTrace 
                              );
 
        }        
    }
}
