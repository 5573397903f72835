/*
 * Shows one Windows toast notification chosen by a command-line keyword, then keeps a Windows
 * Forms message loop running until the user or a timer ends it. Main maps the keyword to iMsgType,
 * takes a global named mutex without waiting so a second copy exits at once, and opens a named
 * manual-reset event. ShowToast then builds and shows the toast. Its handlers call
 * Application.Exit, and Main releases the handles afterwards. Only activation signals the event,
 * and for TABLETBASE it also writes a registry value first.
 */
using LEPToastLnc.Strings;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace LEPToastLnc
{
    static class Program
    {
        /// <summary>
        /// App user model ID passed to CreateToastNotifier, so the toast is shown under this ID
        /// rather than this executable's.
        /// </summary>
        private const string LP_APP_ID = @"EvritraCorporation.EvritraSettings_4642shxvsv8s2!App";
        /// <summary>
        /// The Global\ prefix places these named kernel objects in the global namespace, shared
        /// across sessions.
        /// </summary>
        private const string LEP_NOTICE_EVENT_ACTIVE = @"Global\EvritraSettingsPowerNotifyEvent";
        private const string LEP_NOTICE_EVENT_WIFI_DETECT = @"Global\EvritraSettingsPowerWiFiDetectEvent";
        private const string LEP_NOTICE_MUTEX = @"Global\EvritraSettingsPowerNotifyMutex";
        /// <summary>
        /// Set as the toast's launch attribute in ShowToast.
        /// </summary>
        private const string ARGS_POWER = @"evritra-settings:PARAM?section=PowerSection";
        private static Mutex myMutex;
        private static EventWaitHandle EventHandle;
        /// <summary>
        /// Stays 0 only when Main returns early, so every later reader sees a value from 1 to 5.
        /// </summary>
        private static int iMsgType = 0;

        /// <summary>
        /// Milliseconds: 180000 ms is three minutes.
        /// </summary>
        private const int APP_AUTO_CLOSING_TIMER = 180000;
        //TOAST Type
        private const int APP_LAUNCHED_TYPE_IMPORTANT = 1;
        private const int APP_LAUNCHED_TYPE_NORMAL = 2;
        private const int APP_LAUNCHED_TYPE_TABLETBASE = 3;
        private const int APP_LAUNCHED_TYPE_WIFI_DETECT_ON = 4;
        private const int APP_LAUNCHED_TYPE_WIFI_DETECT_OFF = 5;


        [STAThread]
        static void Main(string[] args)
        {
            // With no arguments nothing is shown and no handle is created.
            if (args.Length == 0)
            {
                return;
            }
            else
            {
                // Only the exact keyword text matches. For example, "WIFI_DETECT_ON" gives 4, and
                // any unknown keyword returns at the final else.
                if (args[0].ToString().CompareTo(@"IMPORTANT") == 0)
                {
                    iMsgType = Program.APP_LAUNCHED_TYPE_IMPORTANT;
                }
                else
                {
                    if (args[0].ToString().CompareTo(@"NORMAL") == 0)
                    {
                        iMsgType = Program.APP_LAUNCHED_TYPE_NORMAL;
                    }
                    else
                    {
                        if (args[0].ToString().CompareTo(@"WIFI_DETECT_ON") == 0)
                        {
                            iMsgType = Program.APP_LAUNCHED_TYPE_WIFI_DETECT_ON;
                        }
                        else if (args[0].ToString().CompareTo(@"WIFI_DETECT_OFF") == 0)
                        {
                            iMsgType = Program.APP_LAUNCHED_TYPE_WIFI_DETECT_OFF;
                        }
                        else if (args[0].ToString().CompareTo(@"TABLETBASE") == 0)
                        {
                            iMsgType = Program.APP_LAUNCHED_TYPE_TABLETBASE;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }


            bool fResult = false;
            try
            {

                // Grants the Everyone SID modify and synchronize rights, so processes under other
                // accounts can also open and wait on the mutex.
                MutexAccessRule allowEveryoneRule = new MutexAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow);

                MutexSecurity securitySettings = new MutexSecurity();
                securitySettings.AddAccessRule(allowEveryoneRule);


                // Not initially owned, so ownership comes only from the WaitOne below. An existing
                // mutex with this name is opened instead of created.
                myMutex = new Mutex(false, Program.LEP_NOTICE_MUTEX, out fResult, securitySettings);
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                // A zero timeout makes this a non-blocking test. If another instance holds the
                // mutex, this one closes its handle and quits silently.
                if (!myMutex.WaitOne(0, false))
                {
                    myMutex.Close();
                    return;
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so it must be released
                // before closing.
                myMutex.ReleaseMutex();
                myMutex.Close();
                return;
            }
            catch (Exception)
            {
                myMutex.Close();
                return;
            }

            try
            {
                
                EventWaitHandleSecurity securitySettings = new EventWaitHandleSecurity();
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                securitySettings.AddAccessRule(new EventWaitHandleAccessRule(everyone, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
                // The Wi-Fi types use their own event, so their activation signals a different
                // name from the other types.
                if (iMsgType == Program.APP_LAUNCHED_TYPE_WIFI_DETECT_ON || iMsgType == Program.APP_LAUNCHED_TYPE_WIFI_DETECT_OFF)
                {
                    // Manual reset, initially unsignalled. If the event already exists it is
                    // opened, and the security settings are not applied.
                    EventHandle = new EventWaitHandle(false, EventResetMode.ManualReset, Program.LEP_NOTICE_EVENT_WIFI_DETECT, out fResult, securitySettings);
                }
                else
                {
                    EventHandle = new EventWaitHandle(false, EventResetMode.ManualReset, Program.LEP_NOTICE_EVENT_ACTIVE, out fResult, securitySettings);
                }
            }
            catch (Exception)
            {
                // The mutex was acquired above, so it is released before exiting on failure.
                myMutex.ReleaseMutex();
                myMutex.Close();
                return;
            }

            // Without a shown toast there is nothing to wait for, so execution goes straight to
            // cleanup.
            if (ShowToast() == true)
            {
                // An unanswered toast ends the program after APP_AUTO_CLOSING_TIMER milliseconds.
                System.Windows.Forms.Timer closingTimer = new System.Windows.Forms.Timer();
                closingTimer.Interval = Program.APP_AUTO_CLOSING_TIMER;
                closingTimer.Tick += ToastEventTimer;
                closingTimer.Start();
                // Runs with no form and blocks until one of the toast handlers or the timer calls
                // Application.Exit.
                System.Windows.Forms.Application.Run();
            }

            // Runs on the same thread that acquired the mutex, which ReleaseMutex requires.
            EventHandle.Close();
            myMutex.ReleaseMutex();
            myMutex.Close();
            return;
        }

        /// <summary>
        /// Returns false if a resource string cannot be read or Show throws. Otherwise it returns
        /// true once the toast has been handed to the notifier.
        /// </summary>
        private static bool ShowToast()
        {
            // Get a toast XML template
            XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);

            // Fill in the text elements
            // Get the system's current culture name
            if (System.Threading.Thread.CurrentThread.CurrentUICulture.CompareInfo.LCID == 0x0C04)
            {
                // Changing the UI culture before the resource lookups below makes them return
                // zh-TW strings.
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(@"zh-TW");
            }


            String szTitle = "";
            String szContent = "";
            ToastNotification toast;

            try
            {
                // Any exception while reading the strings cancels the toast rather than showing a
                // partly empty one.
                szTitle = Strings.Resource.LE_TITLE;

                if (iMsgType == Program.APP_LAUNCHED_TYPE_IMPORTANT)
                {
                    szContent = Strings.Resource.TOAST_IMPORTANT_NOTICE;
                }
                else if (iMsgType == Program.APP_LAUNCHED_TYPE_NORMAL)
                {
                    szContent = Strings.Resource.TOAST_NORMAL_NOTICE;
                }
                else if (iMsgType == Program.APP_LAUNCHED_TYPE_WIFI_DETECT_ON)
                {
                    szContent = Strings.Resource.TOAST_WIFI_DETECT_ON_NOTICE;
                }
                else if (iMsgType == Program.APP_LAUNCHED_TYPE_WIFI_DETECT_OFF)
                {
                    szContent = Strings.Resource.TOAST_WIFI_DETECT_OFF_NOTICE;
                }
                else if (iMsgType == Program.APP_LAUNCHED_TYPE_TABLETBASE)
                {
                    // TABLETBASE reuses the normal text. It differs only in what ToastActivated
                    // does.
                    szContent = Strings.Resource.TOAST_NORMAL_NOTICE;
                }
            }
            catch (Exception)
            {
                return false;
            }

            ((XmlElement)toastXml.GetElementsByTagName(@"toast")[0]).SetAttribute("duration", @"Long");
            // The ToastText02 template has two text elements: the first holds the title and the
            // second the content.
            XmlNodeList toastTextElements = toastXml.GetElementsByTagName(@"text");
            toastTextElements[0].AppendChild(toastXml.CreateTextNode(szTitle));
            toastTextElements[1].AppendChild(toastXml.CreateTextNode(szContent));

            // Add launch arguments
            ((XmlElement)toastXml.SelectSingleNode(@"/toast")).SetAttribute("launch", Program.ARGS_POWER);
            // Handlers are attached before Show, so no outcome can fire unobserved.
            toast = new ToastNotification(toastXml);
            toast.Activated += ToastActivated;
            toast.Dismissed += ToastDismissed;
            toast.Failed += ToastFailed;

            try
            {
                ToastNotificationManager.CreateToastNotifier(Program.LP_APP_ID).Show(toast);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only this handler signals the named event. For TABLETBASE it first sets
        /// ShowTabletBaseWarning to 0 under the current user's key, creating the key if needed.
        /// </summary>
        private static void ToastActivated(ToastNotification sender, object e)
        {
            if (iMsgType == Program.APP_LAUNCHED_TYPE_TABLETBASE)
            {
                RegistryKey kKey = Registry.CurrentUser.CreateSubKey(@"Software\Evritra\PWRMGRV\LSPToast");

                kKey.SetValue("ShowTabletBaseWarning", 0);
                kKey.Flush();
                kKey.Close();
            }
            // The event is set before Exit, so it is already signalled by the time Main closes the
            // handle.
            EventHandle.Set();
            System.Windows.Forms.Application.Exit();
        }

        private static void ToastDismissed(ToastNotification sender, ToastDismissedEventArgs e)
        {
            // Dismissal ends the loop without signalling the event.
            System.Windows.Forms.Application.Exit();
        }

        private static void ToastFailed(ToastNotification sender, ToastFailedEventArgs e)
        {
            // A failed toast also exits without signalling.
            System.Windows.Forms.Application.Exit();
        }

        private static void ToastEventTimer(Object sender, EventArgs e)
        {
            // Fires after APP_AUTO_CLOSING_TIMER and ends the loop. Main then runs the same
            // cleanup as the other exits.
            System.Windows.Forms.Application.Exit();
        }
    }
}
