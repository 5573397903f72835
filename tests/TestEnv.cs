using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Microsoft.Win32;

namespace Evritra.Tests
{
    /// <summary>
    /// What the test run shares: the CLog configuration of this process (written before CLog is
    /// first used, since CLog reads it once), its log files, and the stub server's folders.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        public static readonly string Logs = Path.Combine(Home, "logs");
        public static readonly string Data = Environment.GetEnvironmentVariable("TEST_DATA");
        public static readonly string WebRoot = Environment.GetEnvironmentVariable("STUB_ROOT");
        public static readonly string PostRecord = Environment.GetEnvironmentVariable("STUB_RECORD");
        public static readonly string ProcessName = Process.GetCurrentProcess().ProcessName;
        public const string EventTarget = "EvritraTests";

        static TestEnv()
        {
            // Mono's HttpWebRequest.GetResponse waits for work queued on the thread pool, and each
            // QualityStats event runs on a pool thread that may download (Initialize): with the pool's
            // slow thread injection a burst of events would stall for seconds.
            ThreadPool.SetMinThreads(64, 64);
            Directory.CreateDirectory(Logs);
            // The runner starts in bin/; QualityStats keeps its system folder under the current one.
            Directory.SetCurrentDirectory(Home);
            string app = @"Software\Evritra\Logs\" + ProcessName.Split('.')[0];
            Output(app, "All", 1, 0x7FF, "all.log");
            Output(app, "Errors", 1, 4, "errors.log");
            Output(app, "AllowOther", 1, 0x7FF, "allow-app.log").SetValue("AllowApplications", new[] { "SomeOtherApp" }, RegistryValueKind.MultiString);
            Output(app, "ExcludeSelf", 1, 0x7FF, "exclude-app.log").SetValue("ExcludeApplications", new[] { ProcessName }, RegistryValueKind.MultiString);
            Output(app, "AllowCLog", 1, 0x7FF, "allow-object.log").SetValue("AllowObjects", new[] { "CLog" }, RegistryValueKind.MultiString);
            Output(app, "ExcludeCLog", 1, 0x7FF, "exclude-object.log").SetValue("ExcludeObjects", new[] { "CLog" }, RegistryValueKind.MultiString);
            Output(app, "Threads", 1, 0x7FF, "thread.log").SetValue("SeparateThreads", 1);
            Output(app, "Disabled", 1, 0x7FF, "disabled.log").SetValue("Enabled", 0);
            Output(app, "Event", 2, 0x7FF, null).SetValue("Target", EventTarget);
        }

        static RegistryKey Output(string app, string name, int type, int detail, string file)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(app + @"\" + name);
            key.SetValue("Enabled", 1);
            key.SetValue("Type", type);
            key.SetValue("Detail", detail);
            if (file != null) key.SetValue("Target", Path.Combine(Logs, file));
            return key;
        }

        /// <summary>Makes sure the configuration is written; every test class calls it first.</summary>
        public static void Setup() { }

        public static string Log(string file)
        {
            string path = Path.Combine(Logs, file);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.Unicode) : "";
        }

        public const string FeedbackLog = "Evritra-Customer Feedback";

        /// <summary>The events the manager has stored, decompressed, oldest first.</summary>
        public static List<Dictionary<string, string>> StoredEvents()
        {
            using (var log = new EventLog(FeedbackLog))
            {
                return log.Entries.Cast<EventLogEntry>()
                    .Select(e => XmlString.ToDictionary(CompressedString.Decompress(e.Data))).ToList();
            }
        }

        /// <summary>The bodies the stub server recorded for posts to url.</summary>
        public static List<string> PostsTo(string url)
        {
            return Posts().Where(p => (string)p["url"] == url).Select(p => (string)p["body"]).ToList();
        }

        public static List<Dictionary<string, object>> Posts()
        {
            var json = new JavaScriptSerializer();
            return File.ReadAllLines(PostRecord).Where(l => l.Length > 0)
                .Select(l => json.Deserialize<Dictionary<string, object>>(l)).ToList();
        }
    }
}
