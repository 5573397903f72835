using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Evritra.TELREVEX.Core.File;
using Evritra.TELREVEX.Core.Logging;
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
        }
    }
}
