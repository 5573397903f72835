/*
 * Holds the SDK version string as a static field that is not readonly.
 */
namespace Evritra.QualityStats
{
    internal sealed class VersionInfo
    {
        public static string Sdk = "1.2.2.0";
    }
}
