using System.Windows;
using System.Windows.Threading;
using Mrdp.Services;
using Mrdp.Views;

namespace Mrdp;

/// <summary>
/// Application entry. Owns the single config store and licensing service for the
/// process, opens the main window, and kicks off the background re-validation — with
/// the cached entitlement usable immediately, since a user may be offline.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null if startup fails before assignment, hence the check in OnExit.
    /// </summary>
    private ConfigStore? _store;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _store = new ConfigStore();
        _store.Load();

        var licensing = new LicensingService();
        licensing.Load();

        // App.xaml has no StartupUri, so the window is built here, after both loads, from stored
        // settings and the cached licence.
        var main = new MainWindow(_store, licensing);
        MainWindow = main;
        main.Show();

        // Background re-validation. Fire-and-forget is deliberate: it never blocks
        // the UI, and the cached entitlement stays usable if it fails.
        _ = licensing.RevalidateAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Write the config out on graceful shutdown.
        _store?.SaveNow();
        base.OnExit(e);
    }
}
