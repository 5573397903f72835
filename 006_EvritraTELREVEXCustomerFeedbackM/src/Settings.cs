using System;
using Microsoft.Win32;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    // Note: you can NOT use Log methods in the Settings class.
    // A circular reference may result in a stack overflow.

    internal static class Settings
    {
        /// <summary>
        /// Registry.GetValue needs a full path that starts with the hive name, so these prefixes
        /// end with a backslash.
        /// </summary>
        private const string REGISTRY_HIVE_CURRENT_USER = @"HKEY_CURRENT_USER\";
        private const string REGISTRY_HIVE_LOCAL_MACHINE = @"HKEY_LOCAL_MACHINE\";

        private const string REGISTRY_SETTINGS_KEY = @"SOFTWARE\Evritra\Customer Feedback";
        /// <summary>
        /// A 64-bit process writes machine settings under Wow6432Node, so 32-bit and 64-bit
        /// processes share the same HKLM values.
        /// </summary>
        private const string REGISTRY_SETTINGS_REDIRECT_KEY = @"SOFTWARE\Wow6432Node\Evritra\Customer Feedback";

        private const string SETTINGS_MACHINE_ID = @"MachineId";
        private const string SETTINGS_USER_ID = @"UserId";

        private static string m_MachineId;
        private static string m_UserId;

#region Accessors

        /// <summary>
        /// Saves the machine id for this machine to the system.
        /// </summary>
        public static string MachineId
        {
            get
            {
                // Null is the only "not loaded" marker, so a missing value is read from the
                // registry again on every access.
                if (m_MachineId == null)
                {
                    m_MachineId = Read(SETTINGS_MACHINE_ID, false);
                }

                return m_MachineId;
            }

            set
            {
                Write(SETTINGS_MACHINE_ID, value, false);
                m_MachineId = value;
            }
        }

        /// <summary>
        /// Saves the per-user-id. This value should be persisted anywhere.
        /// </summary>
        public static string UserId
        {
            get
            {
                if (m_UserId == null)
                {
                    try
                    {
                        // Write the value to the current registry view, and delete the hacked value.
                        // This logic will only execute one time.
                        string value = Registry.GetValue(REGISTRY_HIVE_CURRENT_USER + REGISTRY_SETTINGS_REDIRECT_KEY, SETTINGS_USER_ID, null) as string;

                        if (!string.IsNullOrEmpty(value))
                        {
                            Write(SETTINGS_USER_ID, value, true);

                            // Sttempt to delete an older registry entry.
                            // Bugfix:  Records were saved to the wrong registry view.
                            Registry.CurrentUser.DeleteSubKeyTree(REGISTRY_SETTINGS_REDIRECT_KEY);
                        }
                        // End work-around
                    }
                    catch
                    {
                        // Swallow errors
                    }

                    m_UserId = Read(SETTINGS_USER_ID, true);

                    // When no id is stored, a new 32-character hex GUID, "N" format with no
                    // dashes, is created and saved through the setter.
                    if (null == m_UserId)
                    {
                        string id = System.Guid.NewGuid().ToString("N");

                        UserId = id;
                        m_UserId = id;
                    }
                }

                return m_UserId;
            }

            set
            {
                Write(SETTINGS_USER_ID, value, true);
                m_UserId = value;
            }
        }

#endregion Accessors

#region Private

        /// <summary>
        /// Read a registry value.
        /// </summary>
        /// <param name="name">the name of the value to query in the machine registry</param>
        /// <returns>a string or null</returns>
        private static string Read(string name, bool perUser)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            string subkey;

            // IntPtr.Size is 4 in a 32-bit process, where the normal key path is used directly.
            if (perUser || IntPtr.Size == 4)
            {
                subkey = REGISTRY_SETTINGS_KEY;
            }
            else
            {
                subkey = REGISTRY_SETTINGS_REDIRECT_KEY;
            }

            return Registry.GetValue((perUser ? REGISTRY_HIVE_CURRENT_USER : REGISTRY_HIVE_LOCAL_MACHINE) + subkey, name, null) as string;
        }

        /// <summary>
        /// Write a registry value
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        private static void Write(string name, string value, bool perUser)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            string subkey;

            if (perUser || IntPtr.Size == 4)
            {
                subkey = REGISTRY_SETTINGS_KEY;
            }
            else
            {
                subkey = REGISTRY_SETTINGS_REDIRECT_KEY;
            }

            // CreateSubKey creates the key when it is missing, and HKLM writes need rights that a
            // standard user may lack.
            using (RegistryKey key = (perUser ? Registry.CurrentUser : Registry.LocalMachine).CreateSubKey(subkey))
            {
                if (null != key)
                {
                    // A null value removes the registry entry, and DeleteValue with false does not
                    // throw when the value is absent.
                    if(null == value)
                    {
                        key.DeleteValue(name, false);
                    }
                    else
                    {
                        key.SetValue(name, value);
                    }

                    key.Close();
                }
            }
        }
#endregion Private
    }
}
