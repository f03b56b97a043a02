/*
 * Starts the app: one instance only (the named mutex the update launcher also checks), old update
 * folders swept, settings loaded, the terms accepted once (the app exits otherwise), the licence
 * read, the trial offer on a new installation only, then the main window, minimized when Windows
 * starts the app at sign-in (--startup).
 */
using System.Windows;
using ScreenRecorder.Legal;
using ScreenRecorder.Licensing;
using ScreenRecorder.Settings;
using ScreenRecorder.Updates;
using ScreenRecorder.Views;

namespace ScreenRecorder;

public partial class App : Application
{
    private Mutex? _singleInstance;
    private LicensingService? _licensing;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _singleInstance = new Mutex(true, @"Local\ScreenRecorder.Desktop.Singleton", out var createdNew);
        if (!createdNew)
        {
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        UpdateFiles.CleanupOld();
        var settings = new SettingsStore();
        var terms = new TermsAcceptanceStore();
        if (!terms.EnsureAccepted(() => new TermsWindow(terms).ShowDialog()))
        {
            Shutdown();
            return;
        }

        _licensing = new LicensingService();
        if (settings.IsNewInstallation)
        {
            if (_licensing.NeedsTrialEnrollment) new TrialWelcomeWindow(_licensing).ShowDialog();
            // The first run leaves its settings behind, so the next start is no longer a new installation.
            try { settings.Save(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        var main = new MainWindow(settings, _licensing);
        if (e.Args.Contains("--startup")) main.WindowState = WindowState.Minimized;
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _licensing?.Dispose();
        if (_singleInstance is not null)
        {
            _singleInstance.ReleaseMutex();
            _singleInstance.Dispose();
        }
        base.OnExit(e);
    }
}
