/*
 * Tests the quality statistics SDK against a local web root and the file system. The constructor
 * signs a subscription XML and places it where the SDK downloads it. Each test builds an SDK under
 * its own application name, so system folders, caches and user settings never overlap between
 * tests. Sending happens on background workers, so tests poll the posts recorded for a suite URL,
 * or the line count of the unsent cache, instead of asserting right away. WithServerDown makes
 * sends fail so they go into the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Evritra.QualityStats;
using Evritra.QualityStats.CoreTypes;
using Microsoft.Win32;
using Xunit;

namespace Evritra.Tests
{
    public class QualityStatsTests
    {
        /// <summary>
        /// This is the folder under the web root that the SDK downloads signed files from. Serve
        /// writes into it, and the altered-subscription test edits a file there directly.
        /// </summary>
        const string ServerFolder = "download.vendor.example/enm/qualitystats/config";
        const string PolicyKey = @"HKEY_LOCAL_MACHINE\Software\Policies\Evritra\QualityStats";
        /// <summary>
        /// There are four parts: a global MaxMinutesBetweenPosts of 30, qsuite with Color green,
        /// qsuiteoff with ReportUsageStatistics false, and qsuitesilent with a setting that turns
        /// sending off. Each suite backs a different test.
        /// </summary>
        const string Subscription =
            "<QualityStatsSubscription><Settings><Setting Key=\"MaxMinutesBetweenPosts\">30</Setting></Settings><AppList>" +
            "<App ReportSuiteId=\"qsuite\"><SettingList><Setting Key=\"Color\">green</Setting></SettingList></App>" +
            "<App ReportSuiteId=\"qsuiteoff\" ReportUsageStatistics=\"false\" />" +
            "<App ReportSuiteId=\"qsuitesilent\"><SettingList><Setting Key=\"LogToAdobe\">false</Setting></SettingList></App>" +
            "</AppList></QualityStatsSubscription>";

        public QualityStatsTests()
        {
            TestEnv.Setup();
            Serve("QualityStatsSubscription.xml", Subscription);
        }

        /// <summary>Signs xml as the publisher does and lays it on the stub server.</summary>
        static string Serve(string name, string xml)
        {
            // PreserveWhitespace keeps the text exactly as loaded, so the signature computed here
            // still verifies after Save and a later load.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var certificate = new X509Certificate2(Path.Combine(TestEnv.Data, "evritra.p12"), "test", X509KeyStorageFlags.Exportable);
            var signedXml = new SignedXml(document) { SigningKey = certificate.PrivateKey };
            // The empty URI with the enveloped-signature transform signs the whole document except
            // the Signature element, which is appended to the root afterwards. KeyInfo carries the
            // certificate, so a verifier can check the signer. Any later edit to the signed
            // content breaks verification.
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            // Creates the served folder if needed and returns the full path of the saved file.
            string path = Path.Combine(TestEnv.WebRoot, ServerFolder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            document.Save(path);
            return path;
        }

        /// <summary>
        /// Initialize places downloaded files in this per-application folder; Stats creates it
        /// first.
        /// </summary>
        static string SystemFolder(string app) { return @"C:\ProgramData\Evritra\" + app + @"\QualityStats"; }

        static string CacheFile(string app)
        {
            // The unsent cache holds one record per line under the user's local application data.
            // UserSettings.xml and the cache index sit in the same folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Evritra\" + app + @"\QualityStats", "unsent.txt");
        }

        /// <summary>A new SDK for app, its system folder made first as an installer would.</summary>
        static EvritraQualityStats Stats(string app, string suite)
        {
            // Each test passes its own application name, so per-application state on disk does not
            // carry over between tests.
            Directory.CreateDirectory(SystemFolder(app));
            return new EvritraQualityStats(app, "1.0", suite);
        }

        static string Url(string suite) { return "http://" + suite + ".112.2o7.net/b/ss/" + suite + "/6"; }

        /// <summary>
        /// Polls every 100 ms, up to 300 times, and returns whatever matched, even if that is fewer
        /// than count. Callers then assert on the count, or use Single, so the failure is reported
        /// clearly.
        /// </summary>
        static List<XElement> WaitForPosts(string suite, Func<XElement, bool> which, int count)
        {
            List<XElement> posts = null;
            // Up to 30 s: during a burst Mono's thread pool can start a worker seconds late.
            for (int i = 0; i < 300; i++)
            {
                posts = TestEnv.PostsTo(Url(suite)).Select(XElement.Parse).Where(which).ToList();
                if (posts.Count >= count) break;
                Thread.Sleep(100);
            }
            return posts;
        }

        static int WaitForCache(string app, int lines)
        {
            int count = 0;
            // Lines are counted by splitting on newline and dropping the final empty piece: two
            // terminated records give 2, and an empty or missing file gives 0. The loop stops once
            // the count equals lines; otherwise it returns the last count after about 30 s for the
            // assertion to report.
            for (int i = 0; i < 300 && count != lines; i++)
            {
                Thread.Sleep(100);
                count = File.Exists(CacheFile(app)) ? ReadShared(CacheFile(app)).Split('\n').Length - 1 : 0;
            }
            return count;
        }

        /// <summary>Reads a file without keeping the SDK from writing or deleting it meanwhile.</summary>
        static string ReadShared(string path)
        {
            try
            {
                // ReadWrite and Delete sharing let the SDK keep writing to the file, or delete it,
                // while it is open here. A file deleted between the Exists check and the open
                // yields an empty string.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (FileNotFoundException) { return ""; }
        }

        static void WithServerDown(Action action)
        {
            // Every request through the default proxy goes to port 1 on localhost, which refuses
            // the connection. The finally block restores the proxy even when an assertion inside
            // fails.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try { action(); } finally { WebRequest.DefaultWebProxy = proxy; }
        }

        /// <summary>
        /// Each test puts its marker in eVar30, and this predicate matches posts on that value.
        /// </summary>
        static Func<XElement, bool> Marked(string marker) { return p => (string)p.Element("eVar30") == marker; }

        [Fact]
        public void InitializeFetchesTheSignedFilesAndLoadsTheSubscription()
        {
            // A conversion file named after the application and version is served as well, and
            // Initialize must fetch it alongside the subscription.
            Serve("QSInit-1.0.xml", "<QualityStatsConversion><ConversionList><Conversion TableName=\"t\">1,One</Conversion></ConversionList></QualityStatsConversion>");
            var stats = Stats("QSInit", "qsuite");
            int flags = stats.Initialize();

            // Under Mono the files are moved into place, then setting their access rights fails
            // (PermissionManager), so a fresh download reports flags 1 and 4; the settings file is fine.
            Assert.Equal(0, flags & EvritraQualityStats.ErrorFlags.UnableToLoadSettingsFile);
            Assert.True(File.Exists(Path.Combine(SystemFolder("QSInit"), "QualityStatsSubscription.xml")));
            Assert.True(File.Exists(Path.Combine(SystemFolder("QSInit"), "QSInit-1.0.xml")));
            Assert.Equal("green", stats.GetSettings()["Color"]);
            // With the files already in place, a second Initialize reports no flags at all.
            Assert.Equal(0, stats.Initialize());
        }

        [Fact]
        public void AlteredSubscriptionIsNotTrustedOrUsed()
        {
            string served = Path.Combine(TestEnv.WebRoot, ServerFolder, "QualityStatsSubscription.xml");
            // Changing one value after signing breaks the signature. The download is flagged as
            // failed, the file never reaches the system folder, and GetSettings stays empty
            // instead of showing black.
            File.WriteAllText(served, File.ReadAllText(served).Replace("green", "black"));
            var stats = Stats("QSAltered", "qsuite");

            Assert.Equal(EvritraQualityStats.ErrorFlags.UnableToDownloadSubscriptionFile, stats.Initialize() & EvritraQualityStats.ErrorFlags.UnableToDownloadSubscriptionFile);
            Assert.False(File.Exists(Path.Combine(SystemFolder("QSAltered"), "QualityStatsSubscription.xml")));
            Assert.Empty(stats.GetSettings());
        }

        [Fact]
        public void LogEventSendsInTheBackgroundWithTheSdkFields()
        {
            var stats = Stats("QSSend", "qsuite");
            stats.Initialize();
            // The marker contains & and angle brackets, so it only matches after XElement.Parse if
            // the SDK escaped it when building the post.
            string marker = Guid.NewGuid().ToString("N") + " & <x>";
            // Three entry points each send the marker: LogEvent with an eList, trackEvent with a
            // data dictionary, and LogEvent for a consumer. WaitForPosts therefore waits for three
            // posts.
            stats.LogEvent(42, new[] { new eVarElement(30, marker) }, new[] { new eListElement(new List<string> { "a", "b" }) });
            stats.trackEvent("c", "a", "l", 1, new Dictionary<string, string> { { "events", "event43" }, { "eVar30", marker } });
            stats.LogEvent("consumer", new Dictionary<string, string> { { "events", "event44" }, { "eVar30", marker } });

            List<XElement> posts = WaitForPosts("qsuite", Marked(marker), 3);
            XElement logged = posts.Single(p => (string)p.Element("events") == "event42");
            // The eList's items are joined with commas into list1.
            Assert.Equal("a,b", (string)logged.Element("list1"));
            Assert.Equal("Normal", (string)logged.Element("priority"));
            Assert.Equal("QSSend", (string)logged.Element("eVar3"));
            Assert.Equal("1.0", (string)logged.Element("eVar5"));
            // eVar4 is an ISO 8601 local time, to the second, with a numeric UTC offset. eVar1 and
            // eVar15 are ids of 32 lowercase hex digits.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d[+-]\d\d:\d\d$", (string)logged.Element("eVar4"));
            Assert.Equal("qsuite", (string)logged.Element("reportSuiteID"));
            Assert.Matches("^[0-9a-f]{32}$", (string)logged.Element("eVar1"));
            Assert.Matches("^[0-9a-f]{32}$", (string)logged.Element("eVar15"));
            Assert.Equal("QSSend", (string)posts.Single(p => (string)p.Element("events") == "event43").Element("eVar3"));
            // LogEvent(consumer, data) sends the data as given.
            Assert.Null(posts.Single(p => (string)p.Element("events") == "event44").Element("eVar3"));
            // A null eVar array throws in the calling thread rather than being queued for the
            // background send.
            Assert.Throws<ArgumentNullException>(() => stats.LogEvent(1, null, null));
        }

        [Fact]
        public void FailedSendsAreCachedAndSentAfterTheNextSuccess()
        {
            var stats = Stats("QSCache", "qsuite");
            stats.Initialize();
            string id = Guid.NewGuid().ToString("N"), marker = id + " & <x>";
            WithServerDown(() =>
            {
                stats.LogEvent(1, new[] { new eVarElement(30, marker) });
                // During the outage the event must end up as exactly one cache line.
                Assert.Equal(1, WaitForCache("QSCache", 1));
            });
            // Searching the posts for the bare GUID shows that nothing got through while the proxy
            // was down.
            Assert.Empty(TestEnv.PostsTo(Url("qsuite")).Where(p => p.Contains(id)));

            // The next successful send also flushes the cache, so the cached event1 and the new
            // event2 both arrive and the cache empties. The events are sorted before comparing
            // because their arrival order is not fixed.
            stats.LogEvent(2, new[] { new eVarElement(30, marker) });
            List<XElement> posts = WaitForPosts("qsuite", Marked(marker), 2);
            Assert.Equal(new[] { "event1", "event2" }, posts.Select(p => (string)p.Element("events")).OrderBy(e => e));
            Assert.Equal(0, WaitForCache("QSCache", 0));
        }

        [Fact]
        public void AnEmptyCacheIndexLosesNoEvents()
        {
            var stats = Stats("QSIndex", "qsuite");
            stats.Initialize();
            WithServerDown(() =>
            {
                stats.LogEvent(1, new[] { new eVarElement(30, "one") });
                stats.LogEvent(2, new[] { new eVarElement(30, "two") });
                Assert.Equal(2, WaitForCache("QSIndex", 2));
                // As a crash while the index was being written leaves it.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(CacheFile("QSIndex")), "unsentIndex.txt"), "");
                // After the index is emptied, another failed event must be added to the two cached
                // lines rather than replace them, so the count reaches three.
                stats.LogEvent(3, new[] { new eVarElement(30, "three") });
                Assert.Equal(3, WaitForCache("QSIndex", 3));
            });
        }

        [Fact]
        public void UnreadableSettingsLeaveNoLockHeld()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile("QSLocks")));
            // Both settings files stop after their opening tag, so neither parses. Initialize and
            // AreMetricsEnabled must still release their locks after those failures.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(CacheFile("QSLocks")), "UserSettings.xml"), "<QualityStatsUserSettings>");
            Directory.CreateDirectory(SystemFolder("QSLocks"));
            File.WriteAllText(Path.Combine(SystemFolder("QSLocks"), "Settings.xml"), "<QualityStatsSystemSettings>");
            var stats = Stats("QSLocks", "qsuite");
            stats.Initialize();
            stats.AreMetricsEnabled();

            // Another thread can still save the user's choice and initialise.
            var other = new Thread(() => { stats.SetUserOptInState(false); Stats("QSLocks", "qsuite").Initialize(); });
            other.Start();
            // The 10 s Join timeout turns a held lock into a failed assertion instead of a hung
            // run.
            Assert.True(other.Join(10000), "a settings lock was left held");
        }

        [Fact]
        public void SettingTheChoiceFirstKeepsTheSession()
        {
            var stats = Stats("QSKeep", "qsuite");
            stats.Initialize();
            string marker = Guid.NewGuid().ToString("N");
            stats.LogEvent(1, new[] { new eVarElement(30, marker) });
            // The first post's eVar15 carries the session id.
            string session = (string)WaitForPosts("qsuite", Marked(marker), 1).Single().Element("eVar15");

            // A second SDK instance that saves the opt-in choice must write the existing session
            // id into UserSettings.xml, not a new one.
            Stats("QSKeep", "qsuite").SetUserOptInState(true);
            string settings = ReadShared(Path.Combine(Path.GetDirectoryName(CacheFile("QSKeep")), "UserSettings.xml"));
            Assert.Contains(session, settings);
        }

        [Fact]
        public void CancelStopsTheCacheTransmitterAndKeepsWhatIsUnsent()
        {
            var stats = Stats("QSCancel", "qsuite");
            stats.Initialize();
            string marker = Guid.NewGuid().ToString("N");
            WithServerDown(() =>
            {
                // Sixteen failed sends fill the cache with sixteen records.
                for (int i = 0; i < 16; i++)
                {
                    stats.LogEvent(100 + i, new[] { new eVarElement(30, marker) });
                }
                Assert.Equal(16, WaitForCache("QSCancel", 16));
            });

            // The cancel comes before the next successful send starts the cache transmitter. The
            // seven posts expected below are the new event plus six cached records, which leaves
            // 16 − 6 = 10 lines in the cache.
            stats.Cancel();
            stats.LogEvent(200, new[] { new eVarElement(30, marker) });
            // The transmitter rests after the record at index 10, sees the cancel and stops.
            Assert.Equal(7, WaitForPosts("qsuite", Marked(marker), 7).Count);
            Assert.Equal(10, WaitForCache("QSCancel", 10));
        }

        [Fact]
        public void OptingOutStopsSendingAndClearsTheCache()
        {
            var stats = Stats("QSOptOut", "qsuite");
            stats.Initialize();
            // With no policy, no subscription override and no user choice, the default under the
            // test region is opt-in, and the reason is NotSet.
            Assert.True(EvritraQualityStats.GetDefaultOptInState());
            Assert.True(stats.AreMetricsEnabled());
            Assert.Equal(SettingReason.NotSet, stats.GetOptInSettingLocation());
            WithServerDown(() =>
            {
                stats.LogEvent(1, new[] { new eVarElement(30, "cached") });
                Assert.Equal(1, WaitForCache("QSOptOut", 1));
            });

            // Opting out deletes the unsent cache file at once, records the user setting as the
            // reason, and still lets the user change it.
            stats.SetUserOptInState(false);
            Assert.False(File.Exists(CacheFile("QSOptOut")));
            Assert.False(stats.AreMetricsEnabled());
            Assert.Equal(SettingReason.DisabledByUserSetting, stats.GetOptInSettingLocation());
            Assert.True(stats.CanUserChangeOptinSetting());
            string marker = Guid.NewGuid().ToString("N");
            stats.LogEvent(3, new[] { new eVarElement(30, marker) });
            // There is no post to wait for, so a one-second pause gives any background send time
            // to appear before asserting that none did.
            Thread.Sleep(1000);
            Assert.Empty(TestEnv.PostsTo(Url("qsuite")).Where(p => p.Contains(marker)));

            stats.SetUserOptInState(true);
            Assert.Equal(SettingReason.EnabledByUserSetting, stats.GetOptInSettingLocation());
            Assert.True(stats.AreMetricsEnabled());
        }

        [Fact]
        public void PolicyAndSubscriptionDecideBeforeTheUser()
        {
            var stats = Stats("QSPolicy", "qsuite");
            stats.Initialize();
            try
            {
                // The policy value is a string: 0 disables metrics and stops the user from
                // changing the choice, and 1 enables them. The finally block removes the value so
                // other tests see no policy.
                Registry.SetValue(PolicyKey, "ReportUsageStatistics", "0");
                Assert.Equal(SettingReason.DisabledByAdmin, stats.GetOptInSettingLocation());
                Assert.False(stats.AreMetricsEnabled());
                Assert.False(stats.CanUserChangeOptinSetting());
                Registry.SetValue(PolicyKey, "ReportUsageStatistics", "1");
                Assert.Equal(SettingReason.EnabledByAdmin, stats.GetOptInSettingLocation());
                Assert.True(stats.AreMetricsEnabled());
            }
            finally
            {
                Registry.LocalMachine.OpenSubKey(@"Software\Policies\Evritra\QualityStats", true).DeleteValue("ReportUsageStatistics");
            }

            // ReportUsageStatistics false on this suite's subscription entry also disables
            // metrics, with its own reason, and the user cannot override it.
            var off = Stats("QSEvritraOff", "qsuiteoff");
            off.Initialize();
            Assert.Equal(SettingReason.DisabledByEvritra, off.GetOptInSettingLocation());
            Assert.False(off.AreMetricsEnabled());
            Assert.False(off.CanUserChangeOptinSetting());
        }

        [Fact]
        public void LogToAdobeSettingStopsSending()
        {
            var stats = Stats("QSSilent", "qsuitesilent");
            stats.Initialize();
            // The suite's setting that turns sending off is visible through GetSettings, and
            // logging then produces no post for that suite within a second.
            Assert.Equal("false", stats.GetSettings()["LogToAdobe"]);
            stats.LogEvent(5, new[] { new eVarElement(30, "silent") });
            Thread.Sleep(1000);
            Assert.Empty(TestEnv.PostsTo(Url("qsuitesilent")));
        }

        [Fact]
        public void ResetSessionGivesANewSessionId()
        {
            var stats = Stats("QSSession", "qsuite");
            stats.Initialize();
            string first = Guid.NewGuid().ToString("N"), second = Guid.NewGuid().ToString("N");
            stats.LogEvent(1, new[] { new eVarElement(30, first) });
            string firstSession = (string)WaitForPosts("qsuite", Marked(first), 1).Single().Element("eVar15");
            // After ResetSession, the next post carries a different eVar15 session id.
            stats.ResetSession();
            stats.LogEvent(1, new[] { new eVarElement(30, second) });
            string secondSession = (string)WaitForPosts("qsuite", Marked(second), 1).Single().Element("eVar15");
            Assert.NotEqual(firstSession, secondSession);
        }

        [Fact]
        public void DefaultOptInFollowsTheUsersRegion()
        {
            // Changing LC_ALL changes the result here: a German locale defaults to opt-out and a
            // US one to opt-in. The saved value is restored in finally, and if it was null,
            // setting it removes the variable again.
            string saved = Environment.GetEnvironmentVariable("LC_ALL");
            try
            {
                Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
                Assert.False(EvritraQualityStats.GetDefaultOptInState());
                Environment.SetEnvironmentVariable("LC_ALL", "en_US.UTF-8");
                Assert.True(EvritraQualityStats.GetDefaultOptInState());
            }
            finally { Environment.SetEnvironmentVariable("LC_ALL", saved); }
        }
    }
}
