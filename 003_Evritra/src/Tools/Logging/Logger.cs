using System;
using System.Globalization;
using System.IO;

namespace Evritra.Tools.Logging
{
    /// <summary>
    /// Appends a line for each entry at or above the severity set up to the file named after
    /// Setup's name in LogDirectory. Nothing is written while logging is off or no folder is set,
    /// and logging never throws into its caller.
    /// </summary>
    public static class Logger
    {
        public enum LogSeverity
        {
            Information = 0,
            Warning = 1,
            Error = 2
        }

        private static readonly object LogLock = new object();
        private static LogSeverity _severity = LogSeverity.Error;
        private static string _logName;

        public static string LogDirectory { get; set; }

        public static bool IsLoggingEnabled { get; set; }

        public static void Setup(LogSeverity severity, string logName)
        {
            _severity = severity;
            _logName = logName;
        }

        public static void Log(LogSeverity severity, string format, params object[] args)
        {
            if (severity < _severity || !IsLoggingEnabled || string.IsNullOrEmpty(LogDirectory) || string.IsNullOrEmpty(_logName))
            {
                return;
            }

            try
            {
                string message = (args != null && args.Length > 0) ? string.Format(CultureInfo.InvariantCulture, format, args) : format;
                string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, severity, message, Environment.NewLine);
                lock (LogLock)
                {
                    File.AppendAllText(Path.Combine(LogDirectory, _logName + ".log"), line);
                }
            }
            catch (Exception)
            {
                // Logging must not break the caller.
            }
        }

        public static void Log(Exception exception, string message)
        {
            Log(LogSeverity.Error, "{0}: {1}", message, exception == null ? string.Empty : exception.ToString());
        }
    }
}
