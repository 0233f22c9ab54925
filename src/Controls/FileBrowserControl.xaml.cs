/*
 * Shows a remote folder listing in a session tab and keeps one remote file connection for it. The
 * first Loaded event calls Connect. Connect opens a RemoteFileBrowser and fetches the first
 * listing on a pool thread, and only then stores the browser in _browser. Navigate runs later
 * listings the same way. Both share the _busy flag, so only one network operation runs at a time.
 * ConnectionLost and DisposeSession clear _browser and pass the old browser to Close, which
 * disposes it off the UI thread.
 */
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FluentFTP.Exceptions;
using Mrdp.Models;
using Mrdp.Services;
using Renci.SshNet.Common;

namespace Mrdp.Controls;

/// <summary>SFTP / FTP file browser: the remote home folder, its subfolders and their parents.</summary>
public partial class FileBrowserControl : UserControl, ISessionControl
{
    private readonly ConnectionProfile _profile;
    private string? _password;
    private RemoteFileBrowser? _browser;
    /// <summary>
    /// Set for the whole await in Connect and Navigate, which both return at once while it is set,
    /// so a second click during a load is dropped, not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Once DisposeSession sets this it is never cleared, and results that arrive from pending
    /// awaits after that are discarded.
    /// </summary>
    private bool _sessionDisposed;

    public ConnectionStatus Status { get; private set; }

    public event Action<ConnectionStatus>? StatusChanged;

    public event Action<int, string>? Disconnected;

    public FileBrowserControl(ConnectionProfile profile, string? password)
    {
        InitializeComponent();
        _profile = profile;
        _password = password;
        Loaded += OnFirstLoaded;
    }

    private void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribed first because WPF can raise Loaded again when the control is re-added to
        // the tree, which would otherwise connect a second time.
        Loaded -= OnFirstLoaded;
        Connect();
    }

    public async void Connect()
    {
        // A connect starts only from Disconnected, and ConnectionLost returns the status there, so
        // a lost session can be connected again.
        if (_sessionDisposed || _busy || Status != ConnectionStatus.Disconnected) return;
        _busy = true;
        SetStatus(ConnectionStatus.Connecting);
        ShowStatus($"Connecting to {_profile.Host}:{_profile.Port}…");
        // Kept in a local until the connect and first listing succeed, so _browser never holds a
        // half-open connection that Navigate could pick up.
        var browser = new RemoteFileBrowser(_profile, _password);
        try
        {
            var entries = await Task.Run(() =>
            {
                // The connect and the first listing both block on the network, so both run on the
                // pool thread.
                browser.Connect();
                return browser.List();
            });
            // The tab can close during the await; the fresh connection is then closed here.
            if (_sessionDisposed)
            {
                Close(browser);
                return;
            }
            _browser = browser;
            SetStatus(ConnectionStatus.Connected);
            ShowListing(browser, entries);
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // Releases whatever the failed attempt had opened before the error is reported.
            Close(browser);
            SetStatus(ConnectionStatus.Disconnected);
            ShowStatus(ex.Message);
            // -1 marks a failed connect, while a lost connection reports 0.
            Disconnected?.Invoke(-1, ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Runs one listing off the UI thread; a failure on a dropped connection ends the session.</summary>
    private async void Navigate(Func<RemoteFileBrowser, IReadOnlyList<RemoteEntry>> operation)
    {
        // Copied to a local so that ConnectionLost or DisposeSession clearing the field during the
        // await does not change which browser this call uses.
        var browser = _browser;
        if (_busy || browser == null) return;
        _busy = true;
        ShowStatus("Loading…");
        try
        {
            var entries = await Task.Run(() => operation(browser));
            if (!_sessionDisposed) ShowListing(browser, entries);
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // Whether the browser still reports a connection decides the outcome: if it does, the
            // error is only shown; if not, ConnectionLost ends the session.
            if (browser.IsConnected) ShowStatus(ex.Message);
            else ConnectionLost(ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private void ShowListing(RemoteFileBrowser browser, IReadOnlyList<RemoteEntry> entries)
    {
        FileList.ItemsSource = entries;
        PathText.Text = browser.CurrentPath;
        ShowStatus($"{entries.Count} item(s)");
    }

    private void ShowStatus(string message) => StatusText.Text = message;

    /// <summary>
    /// Only these exception types are caught by the handlers that use this filter; any other
    /// exception is not handled here.
    /// </summary>
    private static bool IsExpected(Exception ex) => ex is SshException or FtpException or SocketException
        or IOException or TimeoutException or InvalidOperationException or ArgumentException;

    private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only folder entries navigate; a double-click on a file does nothing.
        if (FileList.SelectedItem is RemoteEntry { IsDirectory: true } folder)
            Navigate(b => b.Open(folder.Name));
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Navigate(b => b.Up());

    private void Refresh_Click(object sender, RoutedEventArgs e) => Navigate(b => b.List());

    public void Disconnect() => ConnectionLost("Disconnected.");

    private void ConnectionLost(string message)
    {
        // Returns early after disposal or once disconnected, so Disconnected is raised once for
        // each lost connection.
        if (_sessionDisposed || Status == ConnectionStatus.Disconnected) return;
        Close(_browser);
        _browser = null;
        SetStatus(ConnectionStatus.Disconnected);
        ShowStatus(message);
        Disconnected?.Invoke(0, message);
    }

    public void FocusSession()
    {
        if (!_sessionDisposed) FileList.Focus();
    }

    public void DisposeSession()
    {
        if (_sessionDisposed) return;
        _sessionDisposed = true;
        // The password is no longer needed once the session ends.
        _password = null;
        Close(_browser);
        _browser = null;
    }

    /// <summary>Closing can block on the network, so it runs on a pool thread.</summary>
    private static void Close(RemoteFileBrowser? browser)
    {
        if (browser == null) return;
        // The task is discarded and never awaited; a dispose error of an expected type is
        // swallowed inside it.
        _ = Task.Run(() =>
        {
            try
            {
                browser.Dispose();
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                // Already gone.
            }
        });
    }

    private void SetStatus(ConnectionStatus status)
    {
        // StatusChanged fires only when the value actually changes.
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke(status);
    }
}
