using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Evritra.TELREVEX.Core.Logging;
using System.Reflection;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    /// <summary>
    /// A class that prevents the JIT compiler from inlining the unsafe methods within CLog.cs.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Return the name of the currently executing method.
        /// </summary>
        /// <returns></returns>
        public static string methodName()
        {
            // Returns an empty string rather than null, so callers can concatenate the result
            // safely.
            string name = null;

            // 1 frame up the stack from this method.
            StackFrame frame = new StackTrace(1).GetFrame(0);

            // StackTrace(1) skips this method, so frame 0 is the caller of methodName.
            if (null != frame)
            {
                MethodBase methodBase = frame.GetMethod();

                if (null != methodBase && !String.IsNullOrEmpty(methodBase.Name))
                {
                    name = methodBase.Name;
                }
            }

            return name ?? "";
        }

        /// <summary>
        /// Write an Exception Logfile
        /// </summary>
        /// <param name="log">The log information.</param>
        /// <param name="task">The task that was being performed when logged.
        /// This value should correspond to a method name in the calling method.</param>
        /// <param name="e">The exception that was thrown.</param>
        public static void writeException(String log, String task, Exception e)
        {
            // Logging must never throw into the calling code, so every public writer swallows all
            // exceptions.
            try
            {
                // Zero, null buffer and null stack trace are passed for every call, so CLog
                // receives no error code or explicit trace from these wrappers.
                Safe_writeException(log, task, e, 0, null, null);
            }
            catch
            {
                // Swallow exceptions that may result from logging.
            }
        } // End Function writeException /////////////////////////////////

        /// <summary> 
        /// Write an error Logfile
        /// </summary>
        /// <param name="log">The log information.</param>
        /// <param name="task">The task that was being performed when logged.
        /// This value should correspond to a method name in the calling method.</param>
        public static void writeError(String log, String task)
        {
            try
            {
                Safe_writeError(log, task, 0, null, null);
            }
            catch
            {
                // Swallow exceptions that may result from logging.
            }
        } // End Function writeError /////////////////////////////////

        /// <summary>
        /// Write an information message to the Logfile
        /// </summary>
        /// <param name="log">The message.</param>
        /// <param name="task">The task that was being performed when logged.
        /// This value should correspond to a method name in the calling method.</param>
        public static void writeInformation(String log, String task)
        {
            try
            {
                Safe_writeInformation(log, task, 0, null, null);
            }
            catch
            {
                // Swallow exceptions that may result from logging.
            }
        } // End Function writeInformation /////////////////////////////////

        /// <summary>
        /// Write a warning to the Logfile
        /// </summary>
        /// <param name="log">The warning message.</param>
        /// <param name="task">The task that was being performed when logged. 
        /// This value should correspond to a method name in the calling method.</param>
        public static void writeWarning(String log, String task)
        {
            try
            {
                Safe_writeWarning(log, task, 0, null, null);
            }
            catch
            {
                // Swallow exceptions that may result from logging.
            }
        } // End Function writeWarning /////////////////////////////////

        /// <summary>
        ///     Write an exception log with the given stack trace. 
        ///     
        ///     Calling this method will prevent inlining of the call stack.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="e"></param>
        /// <param name="error"></param>
        /// <param name="buffer"></param>
        /// <param name="stackTrace"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Safe_writeException(string log, string task, Exception e, long error, byte[] buffer, StackTrace stackTrace)
        {
            CLog.writeException(log, task, e, error, buffer, stackTrace);
        }

        /// <summary>
        ///     Writes an error log with the given stack trace. 
        ///     
        ///     Calling this method will prevent inlining of the call stack.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="task"></param>
        /// <param name="buffer"></param>
        /// <param name="stackTrace"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Safe_writeError(string log, string task, long error, byte[] buffer, StackTrace stackTrace)
        {
            CLog.writeError(log, task, error, buffer, stackTrace);
        }

        /// <summary>
        /// NoInlining keeps each wrapper as its own stack frame, so the frame layout stays fixed
        /// for code that walks the stack.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Safe_writeInformation(string log, string task, long error, byte[] buffer, StackTrace stackTrace)
        {
            CLog.writeInformation(log, task, error, buffer, stackTrace);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Safe_writeWarning(string log, string task, long error, byte[] buffer, StackTrace stackTrace)
        {
            CLog.writeWarning(log, task, error, buffer, stackTrace);
        }
    } // End Class ////////////////////////////////////////////////////
}
