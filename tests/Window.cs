using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoVex
{
    // Shows the installer window on one STA thread with a message loop, as InstallerEntry.Main
    // does, and runs the steps on it once it is up. The window closes when the steps end; past the
    // time limit the test fails, and the thread, a background one, goes with the test process.
    internal static class Window
    {
        // Mono's WinForms posts its async continuations to the first thread that ran a message
        // loop, so every window of the tests shares that one.
        private static readonly SynchronizationContext Ui = StartUiThread();

        private static SynchronizationContext StartUiThread()
        {
            SynchronizationContext context = null;
            using (ManualResetEvent ready = new ManualResetEvent(false))
            {
                Thread thread = new Thread(() =>
                {
                    context = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(context);
                    ready.Set();
                    Application.Run();
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.WaitOne();
            }
            return context;
        }

        public static void Drive(Func<MainForm, Task> steps, int seconds)
        {
            Exception error = null;
            using (ManualResetEvent closed = new ManualResetEvent(false))
            {
                Ui.Post(state =>
                {
                    MainForm form = new MainForm();
                    form.FormClosed += (s, e) => closed.Set();
                    form.Shown += async (s, e) =>
                    {
                        try
                        {
                            // The startup scan ends before the user does anything.
                            await Until(() => !Field<bool>(form, "finding"));
                            await steps(form);
                        }
                        catch (Exception ex) { error = ex; }
                        form.Close();
                    };
                    form.Show();
                }, null);
                Assert.True(closed.WaitOne(TimeSpan.FromSeconds(seconds)), "the installer window didn't finish in time");
            }
            if (error != null) throw new Exception("in the installer window", error);
        }

        public static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static async Task Until(Func<bool> done)
        {
            while (!done()) await Task.Delay(100);
        }
    }
}
