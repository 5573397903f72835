// Stand-in for System.Diagnostics.Eventing.Reader.EventLogConfiguration and EventLogMode, which
// Mono's System.Core lacks; compiled into 006 when the build is not on Windows, with only the
// members CustomerFeedbackManager.Install uses. Mono's local event log cannot be given a size or
// a wrap mode, so SaveChanges has nothing to apply.
using System;

namespace System.Diagnostics.Eventing.Reader
{
    public enum EventLogMode
    {
        Circular = 0,
        AutoBackup = 1,
        Retain = 2
    }

    public class EventLogConfiguration : IDisposable
    {
        public EventLogConfiguration(string logName)
        {
            LogName = logName;
        }

        public string LogName { get; private set; }

        public EventLogMode LogMode { get; set; }

        public long MaximumSizeInBytes { get; set; }

        public void SaveChanges()
        {
        }

        public void Dispose()
        {
        }
    }
}
