namespace Evritra.QualityStats.CoreTypes
{
    public enum EventPriority
    {
        Normal,
        High
    }

    /// <summary>
    /// Where the opt-in setting comes from: an administrator's policy value, the subscription
    /// (Evritra), the user's own choice, or nowhere.
    /// </summary>
    public enum SettingReason
    {
        NotSet,
        EnabledByAdmin,
        DisabledByAdmin,
        EnabledByEvritra,
        DisabledByEvritra,
        EnabledByUserSetting,
        DisabledByUserSetting
    }
}
