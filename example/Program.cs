using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Evritra.MetricCollectionSDK;
using Evritra.QualityStats;
using Evritra.TELREVEX.Core.File;
using Evritra.TELREVEX.Core.Logging;
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Evritra.TELREVEX.CustomerFeedbackSDK;
using Microsoft.Win32;

namespace Evritra.Example
{
    /// <summary>
    /// Uses the libraries the way a calling application does and prints what comes back.
    /// Arguments: a signed and an unsigned file for the signature check.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // What an installer would have written: one text output for this application.
            string logFile = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "example.log");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Evritra\Logs\" + Process.GetCurrentProcess().ProcessName + @"\Text"))
            {
                key.SetValue("Enabled", 1);
                key.SetValue("Type", 1);
                key.SetValue("Detail", 0x7FF);
                key.SetValue("Target", logFile);
            }

            bool written = CLog.writeInformation("Example started", "Main", 0, null, null);
            Console.WriteLine("CLog.writeInformation: " + written);
            Console.WriteLine("  " + File.ReadAllText(logFile, Encoding.Unicode).Split('\n').First().Trim());

            foreach (string file in args)
            {
                Console.WriteLine("verify(" + Path.GetFileName(file) + "): " + new CFileSignedBinaryEvritra(file).verify());
            }

            // Customer feedback: install, take the subscription, store events through both SDKs, upload.
            CustomerFeedbackManager.Install();
            Console.WriteLine("MachineId: " + CustomerFeedbackManager.MachineId);
            Console.WriteLine("DownloadSubscriptionFile: " + CustomerFeedbackManager.DownloadSubscriptionFile());
            CustomerFeedbackManager.PopluateRegistry(CustomerFeedbackManager.ReadSubscriptionFile());
            var metrics = new EvritraMetricCollectionCSharp("ExampleApp", "1.0", null, null, null, null, "USA", "en-US", "examplesuite", false);
            Console.WriteLine("GetSettings: " + string.Join(", ", metrics.GetSettings().Select(s => s.Key + "=" + s.Value)));
            Console.WriteLine("EvritraMetricCollectionCSharp.LogEvent: " + metrics.LogEvent(1, new[] { new Evritra.MetricCollectionSDK.eVarElement(20, "hello") }));
            var feedback = new OmnitureMetricCollectionAgent("ExampleApp", "1.0", null, null, null, null, "USA", "en-US") { DataCollectionAllowed = true };
            Console.WriteLine("OmnitureMetricCollectionAgent.LogFeatureActivity: " + feedback.LogFeatureActivity("Example", "run"));
            CustomerFeedbackManager.UploadEvents();

            // QualityStats: the installer has made the system data folder.
            Directory.CreateDirectory(@"C:\ProgramData\Evritra\ExampleApp\QualityStats");
            var stats = new EvritraQualityStats("ExampleApp", "1.0", "examplesuite");
            Console.WriteLine("EvritraQualityStats.Initialize: " + stats.Initialize());
            Console.WriteLine("GetSettings: " + string.Join(", ", stats.GetSettings().Select(s => s.Key + "=" + s.Value)));
            Console.WriteLine("AreMetricsEnabled: " + stats.AreMetricsEnabled());
            stats.LogEvent(7, new[] { new Evritra.QualityStats.eVarElement(30, "from the example") });
            // The event is sent in the background.
            Thread.Sleep(3000);
        }
    }
}
