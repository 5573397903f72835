using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Evritra.Tools.Logging;
using Microsoft.Win32;

namespace Evritra.QualityStats.Services.Settings
{
    // *** Warning *** modifying this code may cause catastrophic consequences.
    internal static class Settings
    {
        /// <summary>
        /// The machine ID lives under HKLM and the user ID under HKCU, with the same subkey under
        /// both.
        /// </summary>
        private const string REGISTRY_SETTINGS_KEY = "SOFTWARE\\Evritra\\Customer Feedback";
        private const string REGISTRY_SETTINGS_REDIRECT_KEY = "SOFTWARE\\Wow6432Node\\Evritra\\Customer Feedback";
        private const string SETTINGS_MACHINE_ID = "MachineId";
        private const string SETTINGS_USER_ID = "UserId";
        private static string m_MachineId;
        private static string m_UserId;

        /// <summary>
        /// A missing machine ID is read as null again on every get, since only a non-null value is
        /// cached.
        /// </summary>
        public static string MachineId
        {
            get
            {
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
        /// Creates and stores a GUID the first time no user ID is found, so later reads return the
        /// same ID.
        /// </summary>
        public static string UserId
        {
            get
            {
                if (m_UserId == null)
                {
                    m_UserId = Read(SETTINGS_USER_ID, true);

                    if (m_UserId == null)
                    {
                        // This code is not intended to be hack-proof.
                        string newValue = Guid.NewGuid().ToString("N");
                        // Goes through the setter so the new ID is written to the registry before
                        // it is cached.
                        UserId = newValue;
                        m_UserId = newValue;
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

        private static string Read(string name, bool perUser)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // 64-bit processes aren't redirected from HKLM\SOFTWARE, so use it per user. This makes things more 
            // complicated in the end, but fewer settings will need to be written per machine.
            string subKey = perUser || IntPtr.Size == 4 ? REGISTRY_SETTINGS_KEY : REGISTRY_SETTINGS_REDIRECT_KEY;

            // A value that is not a string is read as null.
            return Registry.GetValue((perUser ? @"HKEY_CURRENT_USER\" : @"HKEY_LOCAL_MACHINE\") + subKey, name, null) as string;
        }

        private static void Write(string name, string value, bool perUser)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // 64-bit processes aren't redirected from HKLM\SOFTWARE, so use it per user. This makes things more 
            // complicated in the end, but fewer settings will need to be written per machine.
            string subKey = perUser || IntPtr.Size == 4 ? REGISTRY_SETTINGS_KEY : REGISTRY_SETTINGS_REDIRECT_KEY;

            using (var key = (perUser ? Registry.CurrentUser : Registry.LocalMachine).CreateSubKey(subKey))
            {
                if (key != null)
                {
                    // A null value deletes the registry entry. The false argument stops an absent
                    // value from throwing.
                    if (value == null)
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
    }
}
