/*
 * Holds the value of one setting (not configured, disabled or enabled) together with where it was
 * found (policy or preference); both start as NotConfigured.
 */
namespace Evritra.QualityStats.Services.ActiveDirectory
{
    public class ActiveDirectoryResults
    {
        public ActiveDirectoryResults()
        {
            this.Value = SettingValue.NotConfigured;
            this.Type = SettingType.NotConfigured;
        }

        public enum SettingValue
        {
            NotConfigured = 0,
            Disabled = 1,
            Enabled = 2
        }

        public enum SettingType
        {
            NotConfigured = 0,
            Policy = 1,
            Preference = 2,
        }

        public SettingValue Value { get; set; }

        public SettingType Type { get; set; }
    }
}
