/*
 * Runs CustomerFeedbackManager end to end in the environment TestEnv.Setup prepares; xUnit builds
 * a new instance per test, so Setup and Install run before every one. The tests check that
 * LogEvent stores gzip-compressed entries in the feedback event log, that UploadEvents posts each
 * new entry once as XML to its serverUrl by consumer and records the post time, that values and
 * dates survive escaping and culture, that FileDownloadHttp keeps calls independent, and that a
 * served subscription file reaches the registry. GUID-based URLs let each test count only its own
 * posts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Microsoft.Win32;
using Xunit;

namespace Evritra.Tests
{
    public class FeedbackManagerTests
    {
        const string InnovApps = "Evritra.TELREVEX.CustomerFeedback.InnovApps";
        const string Omniture = "Evritra.TELREVEX.CustomerFeedback.OmnitureSiteCatalyst";

        public FeedbackManagerTests()
        {
            TestEnv.Setup();
            CustomerFeedbackManager.Install();
        }

        /// <summary>
        /// serverUrl chooses where the event is posted and is what TestEnv.PostsTo filters on;
        /// eVar7 carries a marker to find the event again.
        /// </summary>
        static Dictionary<string, string> Event(string url, string marker)
        {
            return new Dictionary<string, string> { { "events", "event3" }, { "serverUrl", url }, { "eVar7", marker } };
        }

        [Fact]
        public void InstallCreatesTheLogAndMachineIdAndUninstallRemovesIt()
        {
            Assert.True(EventLog.Exists(TestEnv.FeedbackLog));
            // Both ids are expected as 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", CustomerFeedbackManager.MachineId);
            Assert.Matches("^[0-9a-f]{32}$", CustomerFeedbackManager.UserId);

            // Uninstall must remove both the log and its source, and Install afterwards must bring
            // the log back.
            CustomerFeedbackManager.Uninstall();
            Assert.False(EventLog.Exists(TestEnv.FeedbackLog));
            Assert.False(EventLog.SourceExists(TestEnv.FeedbackLog));
            CustomerFeedbackManager.Install();
            Assert.True(EventLog.Exists(TestEnv.FeedbackLog));
        }

        [Fact]
        public void LogEventStoresTheEventCompressed()
        {
            string marker = Guid.NewGuid().ToString("N");
            CustomerFeedbackManager.LogEvent(InnovApps, Event("http://stored.example/", marker));

            using (var log = new EventLog(TestEnv.FeedbackLog))
            {
                EventLogEntry entry = log.Entries.Cast<EventLogEntry>().Last();
                // 0x1F 0x8B open every gzip stream; the stored copy must also gain assemblyName
                // holding the consumer name.
                Assert.Equal(new byte[] { 0x1F, 0x8B }, entry.Data.Take(2).ToArray());
                Assert.Equal(InnovApps, entry.Message);
                var stored = XmlString.ToDictionary(CompressedString.Decompress(entry.Data));
                Assert.Equal(marker, stored["eVar7"]);
                Assert.Equal(InnovApps, stored["assemblyName"]);
            }
            // An empty consumer name and a null dictionary are both rejected with
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => CustomerFeedbackManager.LogEvent("", Event("http://x.example/", marker)));
            Assert.Throws<ArgumentNullException>(() => CustomerFeedbackManager.LogEvent(InnovApps, null));
        }

        [Fact]
        public void UploadEventsHandsEachNewEventToItsConsumerOnce()
        {
            string innovUrl = "http://innovapps.example/" + Guid.NewGuid().ToString("N");
            string omnitureUrl = "http://omniture.example/" + Guid.NewGuid().ToString("N");
            string defaultUrl = "http://default.example/" + Guid.NewGuid().ToString("N");
            string unknownUrl = "http://unknown.example/" + Guid.NewGuid().ToString("N");

            CustomerFeedbackManager.LogEvent(InnovApps, Event(innovUrl, "a"));
            var omnitureEvent = Event(omnitureUrl, "b");
            // Checked below: "03/04/2021 05:06:07" is read month first and posted as
            // 2021-03-04T05:06:07, so the Omniture consumer rewrites the timestamp.
            omnitureEvent["timestamp"] = "03/04/2021 05:06:07";
            CustomerFeedbackManager.LogEvent(Omniture, omnitureEvent);
            // An event for a consumer the manager does not know is never posted, as asserted
            // below.
            CustomerFeedbackManager.LogEvent("Evritra.NoSuchConsumer", Event(unknownUrl, "c"));
            // An entry that names no consumer goes to the default one; one without events is sent too.
            var noConsumer = Event(defaultUrl, "d");
            noConsumer.Remove("events");
            byte[] data = CompressedString.Compress(XmlString.FromDictionary(noConsumer));
            // Written straight to the event log without LogEvent, so the entry carries no
            // assemblyName; event id and category are 0.
            EventLog.WriteEntry(TestEnv.FeedbackLog, "no consumer", EventLogEntryType.Information, 0, 0, data);

            CustomerFeedbackManager.UploadEvents();

            // Single also proves one post only; the body's root is request, event fields are kept,
            // and serverUrl and assemblyName are stripped.
            XElement innov = XElement.Parse(TestEnv.PostsTo(innovUrl).Single());
            Assert.Equal("request", innov.Name.LocalName);
            Assert.Equal("a", (string)innov.Element("eVar7"));
            Assert.Equal("event3", (string)innov.Element("events"));
            Assert.Null(innov.Element("serverUrl"));
            Assert.Null(innov.Element("assemblyName"));
            XElement omniture = XElement.Parse(TestEnv.PostsTo(omnitureUrl).Single());
            Assert.StartsWith("2021-03-04T05:06:07", (string)omniture.Element("timestamp"));
            Assert.Single(TestEnv.PostsTo(defaultUrl));
            Assert.Empty(TestEnv.PostsTo(unknownUrl));
            // The InnovApps post time is read from the 32-bit registry view, parsed in the current
            // culture, and must fall within the last five minutes.
            string stored = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Evritra\Customer Feedback", "LastPostDateInnovApps", null);
            Assert.True(DateTime.Parse(stored) > DateTime.Now.AddMinutes(-5));

            // A second upload with nothing newly logged must post nothing.
            int posts = TestEnv.Posts().Count;
            CustomerFeedbackManager.UploadEvents();
            Assert.Equal(posts, TestEnv.Posts().Count);

            // Events logged back to back often share a time stamp; each one is still posted.
            for (int i = 0; i < 20; i++)
                CustomerFeedbackManager.LogEvent(InnovApps, Event(innovUrl + "/burst", i.ToString()));
            CustomerFeedbackManager.UploadEvents();
            // Markers 0 to 19 all go to one URL; exactly 20 posts means none was dropped or sent
            // twice.
            Assert.Equal(20, TestEnv.PostsTo(innovUrl + "/burst").Count);
        }

        [Fact]
        public void UploadedValuesArriveAsTheyWereLogged()
        {
            // Holds &, <, > and quotes, which XML must escape; the posted eVar7 must read back
            // unchanged for both consumers.
            const string value = "Sales & Support <EU> \"x\"";
            foreach (string consumer in new[] { InnovApps, Omniture })
            {
                string url = "http://escape.example/" + Guid.NewGuid().ToString("N");
                CustomerFeedbackManager.LogEvent(consumer, Event(url, value));
                CustomerFeedbackManager.UploadEvents();
                Assert.Equal(value, (string)XElement.Parse(TestEnv.PostsTo(url).Single()).Element("eVar7"));
            }
        }

        [Fact]
        public void ModeEventsGetTodaysDateInOneFormatUnderAnyCulture()
        {
            string url = "http://mode.example/" + Guid.NewGuid().ToString("N");
            var modeEvent = Event(url, "m");
            // eVar2 set to Y is what gets eVar6 filled with the date on upload.
            modeEvent["eVar2"] = "Y";
            CustomerFeedbackManager.LogEvent(InnovApps, modeEvent);
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE would write 4 March 2021 as 04.03.2021; the expected value is 03/04/2021, the
            // UTC date with literal slashes whatever the culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { CustomerFeedbackManager.UploadEvents(); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(DateTime.UtcNow.ToString("MM'/'dd'/'yyyy"), (string)XElement.Parse(TestEnv.PostsTo(url).Single()).Element("eVar6"));
        }

        [Fact]
        public void DownloaderAsksAfreshOnEachCall()
        {
            // The file is placed in a WebRoot folder named after the host the URI below asks for.
            string dir = Path.Combine(TestEnv.WebRoot, "files.example");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "f.txt"), "content");
            var uri = new Uri("http://files.example/f.txt");
            string target = Path.Combine(TestEnv.Home, "downloads");
            var downloader = new FileDownloadHttp(null);

            // Repeated checks give their connections back.
            for (int i = 0; i < 4; i++)
            {
                // Each check runs as a task with a 10-second wait, so a hang fails the test
                // instead of blocking it, and all four rounds must answer.
                var check = System.Threading.Tasks.Task.Run(() => downloader.DateLastModified(uri));
                Assert.True(check.Wait(10000), "the check stalled");
                Assert.NotNull(check.Result);
            }
            // A date given for one call does not make the next, plain one conditional.
            Assert.Equal(HttpStatusCode.NotModified, downloader.DownloadFile(uri, DateTime.UtcNow.AddDays(1), target, true).HttpStatus);
            Assert.Equal(HttpStatusCode.OK, downloader.DownloadFile(uri, target, true).HttpStatus);
            Assert.Equal("content", File.ReadAllText(target + "\\f.txt"));
        }

        [Fact]
        public void SubscriptionFromTheServerEndsUpInTheRegistry()
        {
            string dir = Path.Combine(TestEnv.WebRoot, "download.example", "metrics");
            Directory.CreateDirectory(dir);
            // Two apps: suiteon reports metrics with one setting, Interval=30; suiteoff does not
            // and has an empty setting list.
            File.WriteAllText(Path.Combine(dir, "MetricCollectionSubscription.xml"),
                "<MetricCollectionSubscription dateCreated=\"2024-01-01\"><AppList>" +
                "<App reportSuiteId=\"suiteon\" reportMetrics=\"true\"><SettingList><Setting key=\"Interval\">30</Setting></SettingList></App>" +
                "<App reportSuiteId=\"suiteoff\" reportMetrics=\"false\"><SettingList /></App>" +
                "</AppList></MetricCollectionSubscription>");

            Assert.True(CustomerFeedbackManager.DownloadSubscriptionFile());
            // Fetched over TLS: the stub server made a certificate for the host.
            Assert.True(File.Exists(Path.Combine(TestEnv.Home, "..", "certs", "download.example.crt")));
            MetricCollectionSubscription subscription = CustomerFeedbackManager.ReadSubscriptionFile();
            Assert.Equal(2, subscription.AppList.Length);
            CustomerFeedbackManager.PopluateRegistry(subscription);

            string suites = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\MetricCollectionSDK\ReportSuites\";
            // reportMetrics true and false become the integers 1 and 0, settings are stored as
            // strings, an empty setting list creates no Settings key, and the download time is
            // recorded.
            Assert.Equal(1, Registry.GetValue(suites + "suiteon", "ReportMetrics", null));
            Assert.Equal("30", Registry.GetValue(suites + @"suiteon\Settings", "Interval", null));
            Assert.Equal(0, Registry.GetValue(suites + "suiteoff", "ReportMetrics", null));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\MetricCollectionSDK\ReportSuites\suiteoff\Settings"));
            Assert.NotNull(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\MetricCollectionSDK", "SubscriptionLastDownloaded", null));
        }
    }
}
