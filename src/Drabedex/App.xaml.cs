using System.Windows;
using System.Windows.Threading;
using Drabedex.Core;
using Drabedex.Ui;

namespace Drabedex;

/// <summary>The start: the theme, the store, the password, read-only mode, the daily backup and the recurring drafts,
/// then the window.</summary>
public partial class App : Application
{
    /// <summary>The theme was given on the command line (<c>--theme light|dark|system</c>), so Settings does not override it.</summary>
    public static bool ThemeForced { get; private set; }

    private readonly DispatcherTimer _backups = new() { Interval = TimeSpan.FromHours(1) };

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Until MainWindow exists, closing the error or password dialogs must not end the
        // application.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        int t = Array.IndexOf(e.Args, "--theme");
        // Only light, dark or system counts; any other value leaves the theme to Settings.
        ThemeForced = t >= 0 && t + 1 < e.Args.Length && e.Args[t + 1] is "light" or "dark" or "system";
        if (ThemeForced) Kit.ApplyTheme(e.Args[t + 1]);

        // Only RuleException is caught here, and it exits with code 1.
        try { Session.Data = new Db(); }
        catch (RuleException ex)
        {
            Dialog.Inform(null, "Drabedex cannot open its data", ex.Message);
            Shutdown(1);
            return;
        }
        if (!ThemeForced) Kit.ApplyTheme(Session.Data.LoadSettings().Theme);

        if (Lock.IsSet(Session.Data))
        {
            string note = "";
            while (true)
            {
                var typed = PasswordDialog.Ask(null, "Drabedex is locked", "Type the password to open Drabedex.", note);
                // Cancelling the password prompt exits without an error code. A wrong password
                // just asks again.
                if (typed == null) { Shutdown(); return; }
                if (Lock.Matches(Session.Data, typed)) break;
                note = "That is not the password.";
            }
        }

        // The trial's end is enforced by the store itself, not only by the buttons it disables.
        Db.CanWrite = () => !Licensing.ReadOnly;

        // This runs once at start and then hourly. Backup.Due decides whether a day has passed.
        BackUpIfDue();
        _backups.Tick += (_, _) => BackUpIfDue();
        _backups.Start();

        if (Session.BusinessId != 0)
        {
            try { Session.Data.PrepareRecurring(Session.BusinessId); }
            catch (RuleException ex) { Log.Write("Recurring drafts: " + ex.Message); }
        }

        MainWindow = new MainWindow();
        // Closing the main window ends the application only from here on.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    /// <summary>A backup once a day, on start and while Drabedex stays open. A failure is logged, not shown.</summary>
    private static void BackUpIfDue()
    {
        try { if (Backup.Due(Session.Data)) Backup.Run(Session.Data); }
        catch (Exception ex) { Log.Write("Automatic backup failed: " + ex.Message); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Data is null when the store failed to open.
        Session.Data?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Closes Drabedex so that the installer just launched can replace it.</summary>
    public static void QuitForUpdate()
    {
        Log.Write("Closing for the update.");
        Current.Shutdown();
    }
}
