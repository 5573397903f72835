/*
 * Drives the toast launcher's non-public Main through reflection, once for each command-line
 * argument, on a single STA thread. The tests check the texts its window shows and the named
 * system events and registry value it leaves behind. Run queues Main on the UI thread and polls
 * for the window it opens. It then reads the control texts, hands the form to a callback that
 * closes or clicks it, and waits for Main to return.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Evritra.Tests
{
    public class ToastTests
    {
        const string PowerEvent = @"Global\EvritraSettingsPowerNotifyEvent";
        const string WifiEvent = @"Global\EvritraSettingsPowerWiFiDetectEvent";
        const string Title = "Evritra Settings";
        const string Normal = "Power notice: your power settings may need attention.";

        /// <summary>
        /// Mono's Windows Forms ends a message loop only on the first thread that ran one, so every
        /// Main runs on this one STA thread.
        /// </summary>
        static readonly BlockingCollection<Action> UiWork = StartUiThread();

        static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // The consumer loop runs queued actions one at a time on this thread for the life of
            // the process. Being a background thread keeps it from holding the test host open.
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Runs LEPToastLnc's Main, hands its toast window to answer, and returns the texts the
        /// window showed (null when none was shown).
        /// </summary>
        static string[] Run(string[] args, Action<Form> answer)
        {
            MethodInfo main = Assembly.Load("LEPToastLnc").GetType("LEPToastLnc.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var ended = new ManualResetEvent(false);
            // ended is set in finally so the caller sees Main finish whether it returned or threw.
            UiWork.Add(() => { try { main.Invoke(null, new object[] { args }); } finally { ended.Set(); } });
            string[] texts = null;
            Form form = null;
            // Polls every 50 ms for at most 200 rounds, about ten seconds. It stops early once a
            // form is open or Main has ended without one, and the first open form is taken as the
            // toast.
            for (int i = 0; i < 200 && form == null && !ended.WaitOne(0); i++)
            {
                Thread.Sleep(50);
                form = Application.OpenForms.Cast<Form>().FirstOrDefault();
            }
            if (form != null)
            {
                // Texts are read and answer runs through Invoke, on the thread that owns the
                // form's controls.
                form.Invoke(new Action(() =>
                {
                    // Texts come back in control order, so the tests expect the title first and
                    // the message second.
                    texts = form.Controls.Cast<Control>().Select(c => c.Text).ToArray();
                    answer(form);
                }));
            }
            // Main gets ten more seconds to return after the answer. texts stays null when no form
            // appeared.
            Assert.True(ended.WaitOne(10000), "the program did not end");
            return texts;
        }

        static void Click(Form form)
        {
            // OnClick is protected, so reflection raises Click on the second control, the one
            // whose text is the message, as if the user had clicked it.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.Controls[1], new object[] { EventArgs.Empty });
        }

        [Fact]
        public void EachTypeShowsTheTitleAndItsText()
        {
            Assert.Equal(new[] { Title, "Important power notice: check your power settings now." }, Run(new[] { "IMPORTANT" }, f => f.Close()));
            Assert.Equal(new[] { Title, Normal }, Run(new[] { "NORMAL" }, f => f.Close()));
            Assert.Equal(new[] { Title, "Wireless detection has been turned on." }, Run(new[] { "WIFI_DETECT_ON" }, f => f.Close()));
            Assert.Equal(new[] { Title, "Wireless detection has been turned off." }, Run(new[] { "WIFI_DETECT_OFF" }, f => f.Close()));
            Assert.Equal(new[] { Title, Normal }, Run(new[] { "TABLETBASE" }, f => f.Close()));
        }

        [Fact]
        public void ActivatingSignalsTheEventAndTabletBaseClearsItsWarning()
        {
            using (var power = new EventWaitHandle(false, EventResetMode.ManualReset, PowerEvent))
            using (var wifi = new EventWaitHandle(false, EventResetMode.ManualReset, WifiEvent))
            {
                // Setting the flag to 1 first means the 0 checked below can only have been written
                // by the TABLETBASE run.
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Evritra\PWRMGRV\LSPToast", "ShowTabletBaseWarning", 1);
                Assert.NotNull(Run(new[] { "TABLETBASE" }, Click));
                Assert.True(power.WaitOne(0));
                Assert.False(wifi.WaitOne(0));
                Assert.Equal(0, Registry.GetValue(@"HKEY_CURRENT_USER\Software\Evritra\PWRMGRV\LSPToast", "ShowTabletBaseWarning", null));

                // The power event is manual-reset and stays signaled, so it is reset before the
                // WIFI_DETECT_OFF run to show that run leaves it unsignaled.
                power.Reset();
                Assert.NotNull(Run(new[] { "WIFI_DETECT_OFF" }, Click));
                Assert.True(wifi.WaitOne(0));
                Assert.False(power.WaitOne(0));
            }
        }

        [Fact]
        public void DismissingEndsWithoutTheEvent()
        {
            using (var power = new EventWaitHandle(false, EventResetMode.ManualReset, PowerEvent))
            {
                // The named event is manual-reset and may still be signaled from an earlier run in
                // this process. Resetting it means a signaled result could only come from this
                // run.
                power.Reset();
                Assert.NotNull(Run(new[] { "IMPORTANT" }, f => f.Close()));
                Assert.False(power.WaitOne(0));
            }
        }

        [Fact]
        public void NoOrUnknownArgumentEndsAtOnce()
        {
            // Null means Main returned before any form opened, so the empty callback is never
            // called.
            Assert.Null(Run(new string[0], f => { }));
            Assert.Null(Run(new[] { "LOUD" }, f => { }));
        }
    }
}
