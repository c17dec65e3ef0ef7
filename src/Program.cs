/*
 * Makes one instance per session the one that runs, using a named mutex and a named auto-reset
 * event. A later launch that can't take the mutex sets the event and exits at once. The owner
 * installs crash handlers, settles the identity, and runs the main window, releasing the mutex
 * afterwards.
 */
using System.Threading;
using System.Windows.Forms;

// A second launch asks the first to show itself instead of starting again.

namespace EmailDesk;

internal static class Program
{
    public static EventWaitHandle? ShowSignal { get; private set; }

    [STAThread]
    static void Main(string[] args)
    {
        // CatchException sends UI-thread exceptions to the ThreadException handler below instead
        // of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Log.Crash(e.Exception, "UI");
            ErrorReports.Automatically(e.Exception, "UI");
            MessageBox.Show("Something went wrong in Email Desk:\r\n\r\n" + e.Exception.Message, "Email Desk",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) { Log.Crash(ex, "background"); ErrorReports.Automatically(ex, "background"); }
        };
        // SetObserved marks the exception as handled, so it is only logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Error(e.Exception, "unobserved task"); e.SetObserved(); };

        ApplicationConfiguration.Initialize();

        using var mutex = new Mutex(false, @"Local\EmailDesk");
        // Opened before the ownership check, so both the first and a second launch get the same
        // named event.
        ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\EmailDesk-Show");

        bool owned;
        // WaitOne(0) never blocks; an AbandonedMutexException still hands ownership to this
        // thread, so it counts as owned.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned)
        {
            ShowSignal.Set();
            return;
        }

        // Which identity to work as is settled before anything else loads. The question is asked
        // once, and only when there is more than one identity to choose from.
        Settings.Identity = Identities.Current();
        if (Identities.AskAtStart)
        {
            // Cleared before the dialog, so the question is not asked again.
            Identities.AskAtStart = false;
            if (Identities.All().Count > 1)
            {
                using var d = new IdentitiesDialog(startup: true);
                d.ShowDialog();
                if (d.SwitchTo != null) { Identities.SetCurrent(d.SwitchTo); Settings.Identity = d.SwitchTo; }
            }
        }

        Log.Info("Email Desk started" + (Settings.Identity.Length > 0 ? " as " + Settings.Identity : "") + (Settings.Portable ? " (portable)" : ""));
        try
        {
            Application.Run(new MainForm());
        }
        finally
        {
            // Failures here are ignored, so they can't replace an exception already leaving
            // Application.Run.
            try { mutex.ReleaseMutex(); } catch (Exception) { }
        }
    }
}
