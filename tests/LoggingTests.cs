/*
 * Tests the logging library through the text files and the event log that its configuration writes
 * to. Each test tags its entries with a unique GUID-based text so it can find its own lines among
 * everything other tests left in the shared files. The configured outputs differ by level mask, by
 * enabled state, by allow and exclude lists of applications and calling objects, by per-thread
 * file naming, and by target. Each test asserts which outputs contain the text and which do not.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.TELREVEX.Core.Logging;
using Xunit;

namespace Evritra.Tests
{
    public class LoggingTests
    {
        public LoggingTests() { TestEnv.Setup(); }

        /// <summary>
        /// Format N gives 32 hex digits with no dashes, so Unique("warn") yields warn- followed by
        /// 32 hex digits, and a search matches only that call's entry.
        /// </summary>
        static string Unique(string what) { return what + "-" + Guid.NewGuid().ToString("N"); }

        [Fact]
        public void WriteHelpersReachTheConfiguredTextFile()
        {
            string info = Unique("info"), warn = Unique("warn"), exc = Unique("exc");
            // The return code 255 is written below as 0x000000FF, eight uppercase hex digits.
            Assert.True(CLog.writeInformation(info, "Task1", 255, null, null));
            CLog.writeWarning(warn, "Task2", 1);
            CLog.writeException(exc, "Task3", new InvalidOperationException("broken"));

            string log = TestEnv.Log("all.log");
            Assert.Contains("<INFORMATION> <" + TestEnv.ProcessName, log);
            Assert.Contains("<\"" + info + "\"> <While performing task: \"Task1\"> <Return Code: 0x000000FF>", log);
            Assert.Contains("<WARNING>", log);
            Assert.Contains(warn, log);
            Assert.Contains(exc + " -> Exception message: broken", log);
            Assert.Contains("<EXCEPTION>", log);
            // The file must begin with the byte order mark FF FE, so it is written as UTF-16
            // little-endian text, not UTF-8.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(Path.Combine(TestEnv.Logs, "all.log")).Take(2).ToArray());
        }

        [Fact]
        public void LevelMaskAndDisabledOutputsFilterEntries()
        {
            string warn = Unique("warn"), error = Unique("error");
            CLog.writeWarning(warn, "T", 0);
            CLog.writeError(error, "T", 0);
            // The errors.log output keeps errors but not warnings, and disabled.log gets neither
            // entry, even though both calls went through.
            Assert.DoesNotContain(warn, TestEnv.Log("errors.log"));
            Assert.Contains(error, TestEnv.Log("errors.log"));
            Assert.DoesNotContain(error, TestEnv.Log("disabled.log"));
        }

        [Fact]
        public void ApplicationAndObjectListsFilterEntries()
        {
            string viaHelper = Unique("helper"), direct = Unique("direct");
            // Through a helper or directly, the calling frame is this class, not CLog.
            CLog.writeInformation(viaHelper, "T", 0, null, null);
            CLog.write(LogLevel.Information, direct, "T", 0, null, null);

            Assert.Contains(viaHelper, TestEnv.Log("all.log"));
            Assert.Contains(direct, TestEnv.Log("all.log"));
            // The assertions show that this process is outside allow-app's list and inside
            // exclude-app's list. They also show that this class is outside allow-object's list
            // and not on exclude-object's list, so only the object exclude output takes both
            // entries.
            Assert.DoesNotContain(viaHelper, TestEnv.Log("allow-app.log"));
            Assert.DoesNotContain(viaHelper, TestEnv.Log("exclude-app.log"));
            Assert.DoesNotContain(viaHelper, TestEnv.Log("allow-object.log"));
            Assert.DoesNotContain(direct, TestEnv.Log("allow-object.log"));
            Assert.Contains(viaHelper, TestEnv.Log("exclude-object.log"));
            Assert.Contains(direct, TestEnv.Log("exclude-object.log"));
            // Frame(0) is the test method itself, written as namespace, class, return type and
            // signature. This is why the calling object the filters see is this class for both the
            // helper and the direct call.
            Assert.Contains("<Frame(0) <Evritra.Tests.LoggingTests.Void ApplicationAndObjectListsFilterEntries()>", TestEnv.Log("all.log"));
        }

        [Fact]
        public void LoadingAgainRevertsToTheSavedConfiguration()
        {
            // Loading twice must replace the outputs read the first time rather than add to them,
            // so the output count stays the same.
            var config = new CLogConfig();
            Assert.True(config.load());
            int outputs = config.data.outputData.Count;
            Assert.True(config.load());
            Assert.Equal(outputs, config.data.outputData.Count);
        }

        [Fact]
        public void SeparateThreadsWritesOneFilePerThread()
        {
            string mine = Unique("main"), other = Unique("other");
            CLog.writeInformation(mine, "T", 0, null, null);
            int otherId = 0;
            // The id is read inside the new thread, because reading ManagedThreadId outside it
            // would give the test thread's id. Join makes sure the write is finished before the
            // files are read.
            var thread = new Thread(() => { otherId = Thread.CurrentThread.ManagedThreadId; CLog.writeInformation(other, "T", 0, null, null); });
            thread.Start();
            thread.Join();

            // The thread output names each file thread_ plus the writing thread's managed id. Each
            // thread therefore gets its own file, and no plain thread.log appears.
            string mineLog = TestEnv.Log("thread_" + Thread.CurrentThread.ManagedThreadId + ".log");
            string otherLog = TestEnv.Log("thread_" + otherId + ".log");
            Assert.Contains(mine, mineLog);
            Assert.DoesNotContain(other, mineLog);
            Assert.Contains(other, otherLog);
            Assert.False(File.Exists(Path.Combine(TestEnv.Logs, "thread.log")));
        }

        [Fact]
        public void EventLogOutputChoosesAdminOrOperational()
        {
            string text = Unique("admin");
            CLog.writeError(text, "T", 0);
            // The assertions below show how this direct write maps: a Log made only of digits
            // becomes the entry's instance id, 4711, under source Numbered/Operational. An error
            // written through CLog goes to the /Admin source with instance id 4.
            var digits = new CLogData { Level = LogLevel.Warning, Log = "4711" };
            Assert.True(new CLogOutputWinEvent().write(digits, "Numbered"));

            // Mono's local event log puts sources named with a "/" into its Application log.
            using (var log = new EventLog("Application"))
            {
                var entries = log.Entries.Cast<EventLogEntry>().ToList();
                // Single requires exactly one entry with this unique text. The fixed message 4711
                // is not unique, so Last takes the newest entry with it.
                EventLogEntry admin = entries.Single(e => e.Message == text);
                Assert.Equal(TestEnv.EventTarget + "/Admin", admin.Source);
                Assert.Equal(EventLogEntryType.Error, admin.EntryType);
                Assert.Equal(4, admin.InstanceId);
                EventLogEntry operational = entries.Last(e => e.Message == "4711");
                Assert.Equal("Numbered/Operational", operational.Source);
                Assert.Equal(EventLogEntryType.Warning, operational.EntryType);
                Assert.Equal(4711, operational.InstanceId);
            }
        }

        [Fact]
        public void EmptyClearsTextFilesAndTheEventLog()
        {
            CLog.writeError(Unique("before-empty"), "T", 0);
            Assert.True(File.Exists(Path.Combine(TestEnv.Logs, "all.log")));

            // Clearing removes the text files outright instead of truncating them, and leaves the
            // event log with no entries.
            Assert.True(CLog.empty());

            Assert.False(File.Exists(Path.Combine(TestEnv.Logs, "all.log")));
            Assert.False(File.Exists(Path.Combine(TestEnv.Logs, "errors.log")));
            using (var log = new EventLog("Application"))
            {
                Assert.Equal(0, log.Entries.Count);
            }
            // Clearing a source that never received an entry also reports success.
            Assert.True(new CLogOutputWinEvent().empty("NeverWritten"));
        }
    }
}
