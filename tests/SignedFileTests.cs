/*
 * Checks the signature verifier against prepared binaries in the test data folder, then reads the
 * shared log files to see what each failing case records. A file from the expected signer
 * verifies, and a file from another signer fails without its path reaching all.log. An unsigned
 * file fails with a warning in all.log. A file that is not a PE image, a missing path and null
 * inputs fail with entries in errors.log.
 */
using System;
using System.IO;
using Evritra.TELREVEX.Core.File;
using Xunit;

namespace Evritra.Tests
{
    public class SignedFileTests
    {
        /// <summary>
        /// Setup's body is empty; calling it runs TestEnv's static constructor, so the logging
        /// configuration is written before any verifier logs.
        /// </summary>
        public SignedFileTests() { TestEnv.Setup(); }

        static string DataFile(string name) { return Path.Combine(TestEnv.Data, name); }

        [Fact]
        public void EvritraSignedFileVerifies()
        {
            Assert.True(new CFileSignedBinaryEvritra(DataFile("signed-evritra.dll")).verify());
        }

        [Fact]
        public void OtherSignerIsNoMatchAndLogsNothing()
        {
            string path = DataFile("signed-other.dll");
            Assert.False(new CFileSignedBinaryEvritra(path).verify());
            // Log returns an empty string when all.log does not exist, so this also passes when
            // nothing was logged at all.
            Assert.DoesNotContain(path, TestEnv.Log("all.log"));
        }

        [Fact]
        public void UnsignedFileLogsAWarning()
        {
            string path = DataFile("unsigned.dll");
            Assert.False(new CFileSignedBinaryEvritra(path).verify());
            Assert.Contains("<WARNING>", TestEnv.Log("all.log"));
            Assert.Contains("of ( " + path + " ) failed validation", TestEnv.Log("all.log"));
        }

        [Fact]
        public void FileThatIsNoPeFileLogsAnError()
        {
            // A unique name keeps a run from reusing a file left by an earlier one. The plain text
            // makes it a file that is not a PE image.
            string path = DataFile("not-a-pe-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "plain text");
            Assert.False(new CFileSignedBinaryEvritra(path).verify());
            Assert.Contains("An error occurred while validating the signature ( Evritra Information Products (Shenzhen) Co.,Ltd ) of ( " + path + " )", TestEnv.Log("errors.log"));
        }

        [Fact]
        public void MissingOrNullInputsLogErrors()
        {
            string missing = DataFile("missing-" + Guid.NewGuid().ToString("N") + ".dll");
            Assert.False(new CFileSignedBinaryEvritra(missing).verify());
            Assert.Contains("File could not be found ( " + missing + " )", TestEnv.Log("errors.log"));

            // Deleting errors.log first means the null-input assertions below can only be met by
            // what the second call logs, not by the missing-file entry checked above.
            File.Delete(Path.Combine(TestEnv.Logs, "errors.log"));
            Assert.False(new CFileSignedBinary(null, null).verify());
            string log = TestEnv.Log("errors.log");
            Assert.Contains("FilePath is null", log);
            Assert.Contains("Corporate signatureName is null", log);
        }
    }
}
