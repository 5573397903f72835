/*
 * Loads the logging output settings for one application from the local machine registry into the
 * CLogConfigData list exposed by data. The key is Software\Evritra\Logs plus the application name,
 * with Software\Evritra\Logs\Default used in its place, and each subkey under it describes one
 * output. data stays empty until load runs, and every call clears the list before filling it
 * again. CLogRouter pairs each list position with an output object, so the list keeps the order in
 * which the registry returns subkey names.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Evritra.TELREVEX.Core.Logging
{
    /// <summary>
    /// CLogConfig class - manages the logging configuration data (read/write)
    /// </summary>
    public class CLogConfig
    {
// Fields
        CLogConfigData m_LogConfigData;
        /// <summary>
        /// Null or empty means load builds the key name from the current process name instead.
        /// </summary>
        string m_ApplicationName;

        // Registry settings used
        public static readonly string m_Enabled = "Enabled";
        public static readonly string m_Target = "Target";
        public static readonly string m_AllowApplications = "AllowApplications";
        public static readonly string m_ExcludeApplications = "ExcludeApplications";
        public static readonly string m_AllowObjects = "AllowObjects";
        public static readonly string m_ExcludeObjects = "ExcludeObjects";
        /// <summary>
        /// Read as an unsigned 32-bit value and used by CLogRouter as a mask of LogLevel bits, e.g.
        /// 12 lets through Error (4) and Warning (8) only.
        /// </summary>
        public static readonly string m_Detail = "Detail";
        /// <summary>
        /// CLogRouter makes a text file output for 1 and an event log output for 2; any other value
        /// leaves a null output at that list position.
        /// </summary>
        public static readonly string m_Type = "Type";
        public static readonly string m_SeparateThreads = "SeparateThreads";
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; the per-application keys and the Default key are its
        /// direct children.
        /// </summary>
        public static readonly string m_LogKey = @"Software\Evritra\Logs";
        public static readonly string m_DefaultKey = "Default";      

// Constructors
        /// <summary>
        /// CLogConfig default constructor. The configuration of the
        /// current application is used when loading.
        /// </summary>
        public CLogConfig()
        {
            // Only the empty container is created here; the registry is not read until load is
            // called.
            m_LogConfigData = new CLogConfigData();
        } // end of CLogConfig - default

        /// <summary>
        /// CLogConfig constructor. Sets the application whose log configuration is loaded.
        /// </summary>
        /// <param name="ApplicationName">application name key to use, pass 
        /// null or an empty string to use current app</param>
        public CLogConfig(string ApplicationName)
        {

            m_LogConfigData = new CLogConfigData();
            m_ApplicationName = ApplicationName;


        } // end of CLogConfig - ApplicationName

// Methods and Events
        /// <summary>
        /// Load - revert to last saved config data
        /// </summary>
        /// <returns>[true|false] - the operation succeeded</returns>
        public bool load()
        {
            // Becomes true once the first enabled output is added and is never reset, so an
            // exception on a later subkey can still return true with a partly filled list.
            bool bRet = false;
            try
            {
                // Clearing first makes load a revert: outputs from an earlier call are dropped
                // even if this read then fails.
                m_LogConfigData.outputData.Clear();
                string AppName = m_ApplicationName;

                if (null == AppName || 0 == AppName.Length)
                {
                    AppName = Process.GetCurrentProcess().ProcessName;
                    // The name is cut at its first dot, so a process named Tool.vshost reads the
                    // same key as Tool.
                    if (-1 != AppName.IndexOf('.'))
                    {
                        string[] szSplitName = AppName.Split(new Char[] { '.' });
                        if (0 != szSplitName.Length)
                        {
                            AppName = szSplitName[0];
                        }
                    }
                }
                string KeyName = m_LogKey + "\\" + AppName;
                string DefaultKeyName = m_LogKey + "\\" + m_DefaultKey;
                string UsedKeyName = KeyName;

                // Opened read-only. The Default key is used only when the application key is
                // missing, not when it exists but holds no outputs.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName, false);
                if(key == null)
                {
                    key = Registry.LocalMachine.OpenSubKey(DefaultKeyName, false);
                    UsedKeyName = DefaultKeyName;
                }
                if(key != null)
                {
                    // The subkey names are captured before the parent is closed; each one is
                    // reopened below by its full path.
                    string[] outputs = key.GetSubKeyNames();
                    key.Close();
                    foreach(string ouput in outputs)
                    {
                        RegistryKey subkey;
                        // Opened with only the rights to query values and enumerate subkeys, so
                        // nothing here can change the registry.
                        subkey = Registry.LocalMachine.OpenSubKey(UsedKeyName + @"\" + ouput, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues | RegistryRights.EnumerateSubKeys);
                        using (subkey)
                        {
                            object regres;
                        
                            // A missing Enabled value skips the subkey, as does one that converts
                            // to false. A DWORD of 1 converts to true, but a string must read True
                            // or False; ToBoolean throws on "1", which ends the whole load.
                            regres = subkey.GetValue(m_Enabled, null);
                            if (regres != null)
                            {
                                bool bEnabled = Convert.ToBoolean(regres, CultureInfo.InvariantCulture);
                                if (true == bEnabled) // only get the enabled stuff
                                { 
                                    CLogConfigOutputData tempdata = new CLogConfigOutputData();
                                    tempdata.Enabled = bEnabled;
                                    // Values that are missing keep the defaults: null for Target
                                    // and the four lists, 0 for Detail and Type, false for
                                    // SeparateThreads.
                                    regres = subkey.GetValue(m_Target, null);
                                    if (regres != null)
                                    {
                                        tempdata.Target = (string)regres;
                                    }
                                    // The string[] casts need multi-string values; a value of any
                                    // other type throws InvalidCastException, which is caught
                                    // below and stops reading the remaining outputs.
                                    regres = subkey.GetValue(m_AllowApplications, null);
                                    if (regres != null) 
                                    {
                                        tempdata.AllowApplications =(string[]) regres;
                                    }
                                    regres = subkey.GetValue(m_ExcludeApplications, null);
                                    if (regres != null)
                                    {
                                        tempdata.ExcludeApplications = (string[])regres;
                                    }
                                    regres = subkey.GetValue(m_AllowObjects, null);
                                    if (regres != null)
                                    {
                                        tempdata.AllowObjects = (string[])regres;
                                    }
                                    regres = subkey.GetValue(m_ExcludeObjects, null);

                                    if (regres != null) 
                                    {
                                         tempdata.ExcludeObjects = (string[])regres;
                                    }
                                    regres = subkey.GetValue(m_Detail, null);
                                    if (regres != null)
                                    {
                                        // Converted to UInt32 and widened into the long property;
                                        // a negative or too large value throws OverflowException
                                        // and ends the load.
                                        tempdata.Detail = Convert.ToUInt32(regres, CultureInfo.InvariantCulture);
                                    }
                                    regres = subkey.GetValue(m_Type, null);
                                    if (regres != null) 
                                    {
                                        tempdata.Type = Convert.ToUInt32(regres, CultureInfo.InvariantCulture);
                                    }
                                    regres = subkey.GetValue(m_SeparateThreads, null);
                                    if (regres != null)
                                    {
                                        tempdata.SeparateThreads = Convert.ToBoolean(regres, CultureInfo.InvariantCulture);
                                    }
                                    m_LogConfigData.outputData.Add(tempdata);

                                    bRet = true;
                                } // if enabled

                            } // null
                        }
                    } // foreach output
                } // null (application)
            }
            catch(System.Security.SecurityException e)
            {
            }

            catch(System.Exception e)
            {
            }
            // Security and all other exceptions are swallowed, so the caller sees only this flag
            // and whatever outputs were added before the failure.
            return bRet;
        }

        /// <summary>
        /// Property accessor to get or set the actual configuration data. Returns a CLogConfigData 
        /// object.
        /// </summary>
        public CLogConfigData data
        {
            // Assigning a new object replaces the whole configuration; a later load clears and
            // refills that new object.
            get { return m_LogConfigData; }
            set { m_LogConfigData = value; }
        }

        /// <summary>
        /// Property accessor to get/set the application name to accessusing predefined path
        /// </summary>
        public string ApplicationName
        {
            // A new name takes effect only at the next load.
            set { m_ApplicationName = value; }
            get { return m_ApplicationName; }
        }
    }
}
