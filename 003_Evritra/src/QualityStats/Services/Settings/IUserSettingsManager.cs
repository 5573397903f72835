/*
 * Declares per-user opt-in state plus session id, session creation and last-event values.
 */
namespace Evritra.QualityStats.Services.Settings
{
    internal interface IUserSettingsManager
    {
        bool UserOptedIn { get; set; }
        string SessionID { get; set; }
        string SessionCreated { get; set; }
        string LastEventLogged { get; set; }
    }
}
