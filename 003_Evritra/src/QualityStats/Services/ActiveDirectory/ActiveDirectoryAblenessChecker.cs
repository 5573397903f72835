/*
 * Reports whether a named setting is turned on. It looks first under the local machine registry
 * hive and, only when nothing is found there, under the current user hive. A machine value marks
 * the result as Policy and a user value marks it as Preference. Either value is read as Disabled
 * when it is "0" or "false" and as Enabled otherwise. Each key is opened, read and closed within
 * one private helper, and failures there or in the caller are logged instead of thrown.
 */
using System;
using Evritra.Tools.Logging;
using Microsoft.Win32;

namespace Evritra.QualityStats.Services.ActiveDirectory
{
    public class ActiveDirectoryAblenessChecker
    {
        /// <summary>
        /// Being thread-static, each thread sees its own copy, so callers on different threads do
        /// not overwrite each other's result.
        /// </summary>
        [ThreadStatic]
        private static ActiveDirectoryResults _result;

        /// <summary>
        /// The result is returned even when an exception is caught, so a caller may get an object
        /// with only part of it set. When neither hive holds a non-empty value, Type and Value keep
        /// their defaults.
        /// </summary>
        public static ActiveDirectoryResults GetSettingValue( string settingName )
        {
            try
            {
                // The result is held in a field of the calling thread and replaced on every call.
                _result = new ActiveDirectoryResults();
                var settingForLocalMachine = GetSettingForLocalMachine(settingName);
                // A missing value comes back from the helper as null, which Convert.ToString turns
                // into an empty string, so a missing value and an empty value both fall through to
                // the user hive.
                if (!string.IsNullOrEmpty(Convert.ToString(settingForLocalMachine)))
                {
                    _result.Type = ActiveDirectoryResults.SettingType.Policy;
                    // The text is trimmed and compared without case. " False " or a DWORD of 0
                    // gives Disabled, while "1", "no" or any other non-empty text gives Enabled.
                    if (Convert.ToString(settingForLocalMachine).Trim().Equals("0", StringComparison.OrdinalIgnoreCase) ||
                        Convert.ToString(settingForLocalMachine).Trim().Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        _result.Value = ActiveDirectoryResults.SettingValue.Disabled;
                    }
                    else
                    {
                        _result.Value = ActiveDirectoryResults.SettingValue.Enabled;
                    }
                }
                else
                {
                    var settingForCurrentUser = GetSettingForCurrentUser(settingName);
                    if (!string.IsNullOrEmpty(Convert.ToString(settingForCurrentUser)))
                    {
                        _result.Type = ActiveDirectoryResults.SettingType.Preference;
                        if (Convert.ToString(settingForCurrentUser).Trim().Equals("0", StringComparison.OrdinalIgnoreCase) ||
                            Convert.ToString(settingForCurrentUser).Trim().Equals("false", StringComparison.OrdinalIgnoreCase))
                        {
                            _result.Value = ActiveDirectoryResults.SettingValue.Disabled;
                        }
                        else
                        {
                            _result.Value = ActiveDirectoryResults.SettingValue.Enabled;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Could not determine if Metric collection was disabled. {0}", ex.Message);
            }
            return _result;
        }

        #region "Privates"
        private static object GetSettingForCurrentUser(string settingName)
        {
            object result = null;
            RegistryKey hkCu = null;
            try
            {
                // OpenSubKey returns null when the key does not exist, in which case nothing is
                // read and null is returned.
                hkCu = Registry.CurrentUser.OpenSubKey(constants.MetricCollectionLocation);
                if (hkCu != null)
                {
                    result = hkCu.GetValue(settingName);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Unable to detect if AD disabled messenger via HKCU. {0}", ex.Message);
            }
            finally
            {
                if (hkCu != null)
                {
                    hkCu.Close();
                }
            }
            return result;
        }

      
        private static object GetSettingForLocalMachine(string settingName)
        { 
            object result = null;
            RegistryKey hkLm = null;
            try
            {
                hkLm = Registry.LocalMachine.OpenSubKey(constants.MetricCollectionLocation);
                if (hkLm != null)
                {
                    result = hkLm.GetValue(settingName);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Unable to detect if AD disabled messenger via HKLM. {0}", ex.Message);
            }
            finally
            {
                if (hkLm != null)
                {
                    hkLm.Close();
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        /// The same subkey path is read under both hives.
        /// </summary>
        internal static class constants
        {
            public static readonly string MetricCollectionLocation = @"Software\Policies\Evritra\QualityStats";
        }
    }
}
