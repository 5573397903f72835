/*
 * Hands out a session ID kept in user settings. The ID is renewed when the session has gone idle
 * too long or run past its total lifetime, with both limits given in minutes by the subscription
 * manager. GetSessionId refreshes the last-event timestamp on each call within a live session.
 * Creating a session writes the new ID and both timestamps together. Timestamps are stored with
 * DateTime.ToString and parsed back with DateTime.Parse, so both use the current culture.
 */
using System;
using Evritra.QualityStats.Services.Settings;
using Evritra.QualityStats.Services.SubscriptionCache;
using Evritra.Tools.Logging;
 

namespace Evritra.QualityStats.Services.SessionManagement
{
    internal sealed class ApplicationSession
    {
        #region "Fields"
        private readonly ISubscriptionManager _subscriptionManager;
        private readonly IUserSettingsManager _userSettingsManager;
        #endregion
        #region "Public"
        public ApplicationSession(ISubscriptionManager subscriptionManager, IUserSettingsManager userSettingsManager)
        {
            if (subscriptionManager == null ||
                userSettingsManager == null)
            {
                throw new ArgumentNullException("Required Argurments Null for ApplicationSession");
            }
            _subscriptionManager = subscriptionManager;
            _userSettingsManager = userSettingsManager; 
        }
        /// <summary>
        /// Resets the Session ID and timestamps
        /// </summary>
        public void ResetSession()
        {
            CreateNewSession();
        }

        /// <summary>
        /// Gets a session ID, creates one if there isn't one or the previous one has expired
        /// </summary>
        /// <returns>Session ID</returns>
        public string GetSessionId()
        {
            var result = string.Empty;
            // Always true after the constructor's null check.
            if (_userSettingsManager != null)
            {

                result = _userSettingsManager.SessionID;
                // For a live session the stored ID is returned unchanged. Only LastEventLogged
                // moves forward, which extends the idle limit but not the total lifetime.
                if (!SessionTimeExpired())
                {
                    var now = DateTime.Now;
                    _userSettingsManager.LastEventLogged = now.ToString();
                }
                else
                {
                    _userSettingsManager.SessionID = result = CreateNewSession();
                }
            }
            return result;
        }
        #endregion
        #region "Private" 
        /// <summary>
        /// Determines if the session is expired.  Expiration occurs after direction of session time in minutes
        /// </summary>
        /// <returns></returns>
        private bool SessionTimeExpired()
        {
            // Starts as expired, so a parse failure, for example of an empty timestamp, yields a
            // new session instead of an exception.
            var expired = true;
            try
            {
                var now = DateTime.Now;
                var maxSinceLastPost = _subscriptionManager.GetMaxMinutesBetweenPosts();
                var maxMinutesForSession = _subscriptionManager.GetMaxMinutesForSession();
                
                var since = DateTime.Parse(_userSettingsManager.LastEventLogged).AddMinutes(maxSinceLastPost);
                var created = DateTime.Parse(_userSettingsManager.SessionCreated).AddMinutes(maxMinutesForSession);
                // Example: with 30 minutes allowed between posts, a last event at 10:00 and the
                // time now 10:31, the session is expired even if it was created at 9:59.
                expired = now > since || now > created;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception Occured in {0}: {1}", "SessionTimeExpired", ex.Message);
            }
            return expired;
        }
        /// <summary>
        /// Creates a new global unique identifier
        /// </summary>
        /// <returns></returns>
        private string CreateNewSession()
        {
            // The "N" format gives 32 hexadecimal digits without hyphens.
            var result = Guid.NewGuid().ToString("N");
            var now = DateTime.Now;
            _userSettingsManager.SessionID = result;
            _userSettingsManager.SessionCreated = now.ToString();
            _userSettingsManager.LastEventLogged = now.ToString();
            return result;
        }
        #endregion 
    }
}
