/*
 * Checks that the customer feedback agent stores one event per Log call with the right contents.
 * Each test builds an agent, makes one Log call, and reads back the newest dictionary from the
 * stored events. It then checks the events value, the eVar the call fills, and the fields every
 * event carries. The constructor runs before every test: it prepares the environment, installs the
 * feedback manager and sets MetricTest to 0, which the assertions tie to the production report
 * suite. Further tests check that disallowed collection and empty arguments store nothing, that
 * the timestamp format ignores the thread culture, and that MetricTest 1 switches to the
 * development suite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Evritra.TELREVEX.CustomerFeedbackSDK;
using Microsoft.Win32;
using Xunit;

namespace Evritra.Tests
{
    public class FeedbackSdkTests
    {
        /// <summary>
        /// The MetricTest DWORD under this key picks the report suite: 0 gives the production suite
        /// the tests expect, and 1 gives the development suite.
        /// </summary>
        const string MetricKey = @"HKEY_LOCAL_MACHINE\Software\Evritra\MetricCollectionSDK";

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every one. Setting
        /// MetricTest back to 0 here means a test that sets it to 1 cannot leave that value for the
        /// next test, even if it fails before restoring it.
        /// </summary>
        public FeedbackSdkTests()
        {
            TestEnv.Setup();
            CustomerFeedbackManager.Install();
            Registry.SetValue(MetricKey, "MetricTest", 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Every agent gets the same application fields and differs only in DataCollectionAllowed.
        /// The tests show that this flag decides whether a Log call stores anything, while the call
        /// still returns true. SdkApp reappears as eVar33 in every stored event.
        /// </summary>
        static OmnitureMetricCollectionAgent Agent(bool allowed)
        {
            return new OmnitureMetricCollectionAgent("SdkApp", "3.0", "MTM2", "Brand", null, "Fam", "CAN", "fr-CA") { DataCollectionAllowed = allowed };
        }

        /// <summary>
        /// Requires the call to report success, then returns the newest stored event. This relies
        /// on each successful call appending exactly one entry at the end. If a store were skipped,
        /// the previous case's event would come back, and the field checks would catch the
        /// mismatch.
        /// </summary>
        static Dictionary<string, string> Stored(Func<bool> log)
        {
            Assert.True(log());
            return TestEnv.StoredEvents().Last();
        }

        [Fact]
        public void EachLogMethodStoresItsEvent()
        {
            var agent = Agent(true);
            // Each case pairs a Log call with its events value, the eVar it must fill and that
            // eVar's text. For example, LogMachineActiviated(250) must store events event12 with
            // eVar30 "250", so numbers are stored as decimal strings. LogMessageActivity stores
            // its third argument, M42, in eVar6, not its last one.
            var cases = new List<Tuple<Func<bool>, string, string, string>>
            {
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogMetricCollectionStatusChanged(true), "event1", "eVar10", "Enable"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogApplicationStateChanged("Open"), "event2", "eVar11", "Open"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogComponentActivity("Comp", "Type", "Click"), "event3", "eVar15", "Click"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogViewComponentElement("Comp", "Params"), "event4", "eVar16", "Params"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogRegistration("Done"), "event5", "eVar17", "Done"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogAccoutActivity("Id", "Login"), "event6", "eVar19", "Login"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogAlert("Battery", "Low"), "event7", "eVar21", "Low"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogMessageActivity("Msg", "Info", "M42", "Read"), "event8", "eVar6", "M42"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogSearchActivity("query"), "event9", "eVar25", "query"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogSettingActivity("Name", "Value"), "event10", "eVar27", "Value"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogFeatureActivity("Feature", "Parm"), "event11", "eVar29", "Parm"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogMachineActiviated(250), "event12", "eVar30", "250"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogAppInstallCheck(3, "Tracked", true), "event13", "eVar32", "Tracked"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogPreloadCheck(4, false), "event14", "eVar35", "4"),
                Tuple.Create<Func<bool>, string, string, string>(() => agent.LogWERActivity("Sig", true, false, null), "event15", "eVar37", "Sig"),
            };
            // The cases run in order against one agent, and Stored reads only the last event, so
            // each case checks the entry its own call just added.
            foreach (var c in cases)
            {
                Dictionary<string, string> stored = Stored(c.Item1);
                Assert.Equal(c.Item2, stored["events"]);
                Assert.Equal(c.Item4, stored[c.Item3]);
                // These fields are the same for every method: the application name, eVar4 as
                // Unknown, the production suite chosen by MetricTest 0, and the assembly name
                // recorded with the event.
                Assert.Equal("SdkApp", stored["eVar33"]);
                Assert.Equal("Unknown", stored["eVar4"]);
                Assert.Equal("PRODUCTION_REPORT_SUITE_ID", stored["reportSuiteID"]);
                Assert.Equal("Evritra.TELREVEX.CustomerFeedback.InnovApps", stored["assemblyName"]);
            }
        }

        [Fact]
        public void NothingIsStoredWhileCollectionIsNotAllowed()
        {
            // Comparing counts before and after, rather than searching for the text, shows that
            // the disallowed agent adds no entry at all, even though its call reports success.
            int before = TestEnv.StoredEvents().Count;
            Assert.True(Agent(false).LogSearchActivity("hidden"));
            Assert.Equal(before, TestEnv.StoredEvents().Count);
        }

        [Fact]
        public void EmptyArgumentIsLoggedAndAnsweredFalse()
        {
            int before = TestEnv.StoredEvents().Count;
            // An empty string and a null argument each make the call return false and store
            // nothing. The two methods write differently worded errors to errors.log, and both are
            // matched exactly as written.
            Assert.False(Agent(true).LogAlert("Battery", ""));
            Assert.False(Agent(true).LogWERActivity(null, false, false, "x"));
            Assert.Equal(before, TestEnv.StoredEvents().Count);
            string errors = TestEnv.Log("errors.log");
            Assert.Contains("Metric logging method has a null or empty agrument\"> <While performing task: \"LogAlert\">", errors);
            Assert.Contains("Metric Event: LogWERActivity has null or empty agrument", errors);
        }

        [Fact]
        public void TimestampHasOneFormatUnderAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German formatting puts the day first and uses a 24-hour clock, so a timestamp built
            // with the current culture would fail the invariant MM/dd/yyyy hh:mm:ss tt parse
            // below. The finally block restores the thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Dictionary<string, string> stored = Stored(() => Agent(true).LogSearchActivity("when"));
                DateTime sent = DateTime.ParseExact(stored["timestamp"], "MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture);
                // The parsed time is compared with UtcNow, so on a machine outside UTC the test
                // passes only if the timestamp is written in UTC. Five minutes leaves room for
                // slow runs.
                Assert.True(Math.Abs((DateTime.UtcNow - sent).TotalMinutes) < 5);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void MetricTestPicksTheDevelopmentSuite()
        {
            // The value is set before the agent is built and logs. It is set back to 0 before any
            // assertion runs, so a failing assertion cannot leave it at 1.
            Registry.SetValue(MetricKey, "MetricTest", 1, RegistryValueKind.DWord);
            Dictionary<string, string> stored = Stored(() => Agent(true).LogSearchActivity("dev"));
            Registry.SetValue(MetricKey, "MetricTest", 0, RegistryValueKind.DWord);
            Assert.Equal("DEVELOPMENT_REPORT_SUITE_ID", stored["reportSuiteID"]);
            // The server URL holds the suite ID twice, once in the host and once in the path, so
            // both must follow the registry value.
            Assert.Equal("http://DEVELOPMENT_REPORT_SUITE_ID.112.2o7.net/b/ss/DEVELOPMENT_REPORT_SUITE_ID/6", stored["serverUrl"]);
        }
    }
}
