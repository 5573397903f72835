/*
 * Tests the metric collection agent, which the assertions show stores its events in the same place
 * as the feedback manager for later upload. The constructor installs the manager and fills the
 * registry from a subscription with two suites: metricon reports metrics and has one setting, and
 * metricoff reports nothing and has no settings. Tests pick a suite by name and check storing, the
 * post sent by UploadEvents, and GetSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Evritra.MetricCollectionSDK;
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Xunit;

namespace Evritra.Tests
{
    public class MetricSdkTests
    {
        public MetricSdkTests()
        {
            TestEnv.Setup();
            CustomerFeedbackManager.Install();
            CustomerFeedbackManager.PopluateRegistry(new MetricCollectionSubscription
            {
                AppList = new[]
                {
                    new App { reportSuiteId = "metricon", reportMetrics = "true", SettingList = new[] { new Setting { Key = "Color", Value = "blue" } } },
                    new App { reportSuiteId = "metricoff", reportMetrics = "false", SettingList = new Setting[0] },
                }
            });
        }

        /// <summary>
        /// Agents differ only by report suite, which selects the subscription entry whose reporting
        /// flag and settings apply.
        /// </summary>
        static EvritraMetricCollectionCSharp Agent(string suite)
        {
            return new EvritraMetricCollectionCSharp("MetricApp", "1.2", "MTM1", null, "Sub", "Fam", "USA", "en-US", suite, true);
        }

        [Fact]
        public void LogEventReachesTheServerThroughInnovApps()
        {
            string marker = Guid.NewGuid().ToString("N");
            // A fresh GUID in eVar20 lets the test find its own post among all earlier posts to
            // the suite URL.
            Assert.True(Agent("metricon").LogEvent(7, new[] { new eVarElement(20, marker) }));
            Dictionary<string, string> stored = TestEnv.StoredEvents().Last();
            Assert.Equal("Evritra.TELREVEX.CustomerFeedback.InnovApps", stored["assemblyName"]);

            // Events stay stored until this call sends them as XML bodies to the suite's URL, so
            // the post can only be looked up afterwards.
            CustomerFeedbackManager.UploadEvents();

            XElement post = TestEnv.PostsTo("http://metricon.112.2o7.net/b/ss/metricon/6")
                .Select(XElement.Parse).Single(p => (string)p.Element("eVar20") == marker);
            Assert.Equal("event7", (string)post.Element("events"));
            // visitorID is 32 lowercase hex digits, and eVar1 carries the same value.
            Assert.Matches("^[0-9a-f]{32}$", (string)post.Element("visitorID"));
            Assert.Equal((string)post.Element("visitorID"), (string)post.Element("eVar1"));
            Assert.Equal("MetricApp", (string)post.Element("eVar3"));
            Assert.Equal("Unknown", (string)post.Element("eVar9"));
            Assert.Equal("metricon", (string)post.Element("reportSuiteID"));
        }

        [Fact]
        public void ReportMetricsZeroStoresNothing()
        {
            int before = TestEnv.StoredEvents().Count;
            // With reportMetrics false, LogEvent stores nothing but still returns true. A null
            // eVar array throws ArgumentNullException instead of returning false.
            Assert.True(Agent("metricoff").LogEvent(7, new eVarElement[0]));
            Assert.Equal(before, TestEnv.StoredEvents().Count);
            Assert.Throws<ArgumentNullException>(() => Agent("metricon").LogEvent(7, null));
        }

        [Fact]
        public void GetSettingsReturnsTheSuiteSettings()
        {
            Dictionary<string, string> settings = Agent("metricon").GetSettings();
            Assert.Equal("blue", settings["Color"]);
            // Single shows the subscription's one setting is the whole dictionary. Assert.Empty
            // fails on null, so metricoff's empty SettingList must give an empty dictionary, not
            // null.
            Assert.Single(settings);
            Assert.Empty(Agent("metricoff").GetSettings());
        }
    }
}
