/*
 * A WPF user control opens one database connection for a connection profile. It fills a database
 * picker and an object tree that loads its children only when a node is expanded, and it runs SQL
 * from the editor into a results grid. Every use of the connection goes through a one-slot
 * semaphore: explorer loads use WithConnectionAsync, and RunQuery takes the gate directly for the
 * whole query. Switching databases either opens a new connection from a cloned profile and swaps
 * it in, or changes the database on the existing connection; either way the explorer is then
 * rebuilt. Status changes are reported through StatusChanged, and failed connects or lost sessions
 * are reported through Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mrdp.Models;
using Mrdp.Services.Database;

namespace Mrdp.Controls;

/// <summary>Database query workspace: object tree, SQL editor, results.</summary>
public partial class DatabaseSessionControl : UserControl, ISessionControl
{
    /// <summary>
    /// ExecuteAsync keeps at most this many rows per result set and marks the output truncated when
    /// more exist.
    /// </summary>
    private const int MaxRowsPerResultSet = 5000;
    /// <summary>
    /// Result sets past this count are still read but dropped, which also marks the output
    /// truncated.
    /// </summary>
    private const int MaxResultSets = 10;
    /// <summary>
    /// Row limit passed to BuildSelectTop when a table is previewed from the tree.
    /// </summary>
    private const int PreviewRowCount = 100;

    private readonly ConnectionProfile _profile;
    // Retained in memory only for the session's lifetime (same posture as
    // the network sessions); switching databases re-authenticates with it.
    private string? _password;
    /// <summary>
    /// Null while disconnected; Connect and SwitchDatabaseAsync set it and DisposeConnection clears
    /// it.
    /// </summary>
    private DbConnection? _connection;
    // DbConnection is not thread-safe; every use of _connection — the
    // explorer and the query — queues on this gate so two calls never touch
    // it at once (e.g. the tree loading objects on expand while a query runs).
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    /// <summary>
    /// The database the connection is bound to; it is always compared case-insensitively with
    /// picker items and tree node names.
    /// </summary>
    private string _currentDatabase = "";
    /// <summary>
    /// True only while RunQuery runs, so pressing F5 again during a query returns at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Once set, no path reconnects, and async paths check it after awaits so they can drop
    /// connections that open late.
    /// </summary>
    private bool _sessionDisposed;
    /// <summary>
    /// Set while code fills or resets the picker, so DatabasePicker_SelectionChanged does not start
    /// a switch.
    /// </summary>
    private bool _suppressPickerEvent;
    /// <summary>
    /// Exists only during a query; the Cancel button, ConnectionLost and DisposeSession cancel it.
    /// </summary>
    private CancellationTokenSource? _queryCts;
    /// <summary>
    /// Result sets of the last query; ResultSetPicker's selected index maps directly into this
    /// list.
    /// </summary>
    private List<DataTable> _resultSets = new();

    public ConnectionStatus Status { get; private set; }

    public event Action<ConnectionStatus>? StatusChanged;

    /// <summary>
    /// The arguments are a code and a message: -1 from a failed Connect, 0 from ConnectionLost.
    /// </summary>
    public event Action<int, string>? Disconnected;

    public DatabaseSessionControl(ConnectionProfile profile, string password)
    {
        InitializeComponent();
        _profile = profile;
        _password = password;
        // Both controls stay disabled until Connect succeeds.
        RunButton.IsEnabled = false;
        DatabasePicker.IsEnabled = false;
        // The connection opens only once the control is first loaded.
        Loaded += OnFirstLoaded;
    }

    private void OnFirstLoaded(object? sender, RoutedEventArgs e)
    {
        // Unsubscribing means a later Loaded event does not connect again.
        Loaded -= OnFirstLoaded;
        Connect();
    }

    // ---- Connection ----

    public async void Connect()
    {
        // Connect proceeds only from Disconnected, so repeated calls while Connecting or Connected
        // never open a second connection.
        if (_sessionDisposed || Status != ConnectionStatus.Disconnected)
        {
            return;
        }
        SetStatus(ConnectionStatus.Connecting);
        var product = DatabaseConnectionFactory.DisplayName(_profile.Protocol);
        ShowStatus($"Connecting to {product} at {_profile.Host}…");
        TreePlaceholder.Text = "Connecting…";
        DbConnection? connection = null;
        try
        {
            DisposeConnection();
            connection = DatabaseConnectionFactory.Create(_profile, _password);
            // A cancelled open surfaces as OperationCanceledException, which Concise reports as a
            // timeout.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
            {
                await connection.OpenAsync(timeout.Token);
            }
            // If the tab closed during the open, the new connection is closed rather than stored.
            if (_sessionDisposed)
            {
                connection.Dispose();
                return;
            }
            _connection = connection;
            _currentDatabase = connection.Database;
            SetStatus(ConnectionStatus.Connected);
            RunButton.IsEnabled = true;
            UpdateServerInfo();
            ShowStatus("Connected.");
            FocusSession();
            // LoadExplorerAsync catches its own expected errors, so a failed object listing leaves
            // the session connected.
            await LoadExplorerAsync();
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // A connection that failed to open was never stored, so it is closed here.
            if (connection != _connection) connection?.Dispose();
            // If the failure came after the connection was stored, that connection is released
            // too.
            DisposeConnection();
            // Returning to Disconnected lets a later Connect call retry.
            SetStatus(ConnectionStatus.Disconnected);
            Disconnected?.Invoke(-1, Concise(ex));
        }
    }

    public void Disconnect()
    {
        ConnectionLost("Disconnected.");
    }

    private void ConnectionLost(string message)
    {
        // Returning early here means Disconnected is raised once per loss, not for each caller.
        if (_sessionDisposed || Status == ConnectionStatus.Disconnected)
        {
            return;
        }
        // Cancelling makes a running query end with "Query cancelled." instead of waiting for it
        // to finish.
        _queryCts?.Cancel();
        DisposeConnection();
        SetStatus(ConnectionStatus.Disconnected);
        RunButton.IsEnabled = false;
        DatabasePicker.IsEnabled = false;
        Disconnected?.Invoke(0, message);
    }

    public void FocusSession()
    {
        if (!_sessionDisposed)
        {
            SqlEditor.Focus();
        }
    }

    public void DisposeSession()
    {
        if (_sessionDisposed)
        {
            return;
        }
        _sessionDisposed = true;
        // The password is dropped, and every later connect or switch path returns early on
        // _sessionDisposed.
        _password = null;
        _queryCts?.Cancel();
        DisposeConnection();
    }

    /// <summary>Closes the connection off the calling thread.</summary>
    private void DisposeConnection()
    {
        // The field is cleared before the close is queued, so other code sees no connection at
        // once while Dispose runs on the thread pool and cannot block the UI thread.
        var connection = _connection;
        _connection = null;
        if (connection == null)
        {
            return;
        }
        _ = Task.Run(() =>
        {
            try
            {
                connection.Dispose();
            }
            catch
            {
                // Already dead.
            }
        });
    }

    private void SetStatus(ConnectionStatus status)
    {
        // StatusChanged fires only on a real change.
        if (Status == status)
        {
            return;
        }
        Status = status;
        StatusChanged?.Invoke(status);
    }

    private void UpdateServerInfo()
    {
        if (_connection == null)
        {
            return;
        }
        var product = DatabaseConnectionFactory.DisplayName(_profile.Protocol);
        ServerInfoText.Text = $"{product} {_connection.ServerVersion} — {_currentDatabase}";
    }

    // ---- Exception classification ----

    private static bool IsExpected(Exception ex) => ex is DbException or
        SocketException or TimeoutException or InvalidOperationException or
        OperationCanceledException or IOException or NotSupportedException or ArgumentException;

    private static string Concise(Exception ex)
    {
        // Concise is used only by Connect, where cancellation comes from the 25-second open
        // timeout.
        return ex is OperationCanceledException
            ? "The connection attempt timed out."
            : ex.Message;
    }

    // ---- Explorer ----

    private async Task LoadExplorerAsync()
    {
        if (_connection == null)
        {
            return;
        }
        try
        {
            var databases = new List<string>();
            // If the connection was dropped while waiting for the gate, the lambda never runs and
            // databases stays empty.
            await WithConnectionAsync(async (connection, ct) =>
                databases = await DatabaseExplorer.ListDatabasesAsync(connection, _profile.Protocol, ct));
            _suppressPickerEvent = true;
            DatabasePicker.ItemsSource = databases;
            // When no entry matches the current database, the picker shows no selection.
            DatabasePicker.SelectedItem = databases.FirstOrDefault(d =>
                string.Equals(d, _currentDatabase, StringComparison.OrdinalIgnoreCase));
            DatabasePicker.IsEnabled = true;
            _suppressPickerEvent = false;

            // Each root node gets a placeholder child, so the tree shows an expander before
            // anything is loaded.
            var roots = BuildRootNodes(databases);
            ObjectTree.ItemsSource = roots;
            TreePlaceholder.Visibility = Visibility.Collapsed;
            var current = roots.FirstOrDefault(n =>
                string.Equals(n.Name, _currentDatabase, StringComparison.OrdinalIgnoreCase));
            if (current != null)
            {
                // Only the current database's node is loaded and expanded up front; the others
                // load when the user expands them.
                await EnsureChildrenAsync(current);
                current.IsExpanded = true;
            }
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // The flag is reset whichever step failed, so the picker keeps responding to the user.
            _suppressPickerEvent = false;
            TreePlaceholder.Text = "Objects unavailable.";
            TreePlaceholder.Visibility = Visibility.Visible;
            ShowStatus($"Could not list database objects: {ex.Message}", isError: true);
        }
    }

    private static List<DbNode> BuildRootNodes(List<string> databases)
    {
        var nodes = DatabaseExplorer.BuildDatabaseNodes(databases);
        foreach (var node in nodes)
        {
            node.Children.Add(Placeholder());
        }
        return nodes;
    }

    private static DbNode Placeholder() => new() { Kind = DbNodeKind.Column, Name = "Loading…" };

    private async void TreeItem_Expanded(object sender, RoutedEventArgs e)
    {
        if (sender is TreeViewItem { DataContext: DbNode node })
        {
            // Expanded bubbles up through parent TreeViewItems; marking it handled stops the
            // ancestors from loading again.
            e.Handled = true;
            await EnsureChildrenAsync(node);
        }
    }

    private async Task EnsureChildrenAsync(DbNode node)
    {
        // IsLoading blocks a second load from a double expand, and IsLoaded turns later expansions
        // into no-ops until a refresh resets it.
        if (node.IsLoaded || node.IsLoading || !node.CanExpand || _connection == null || _sessionDisposed)
        {
            return;
        }
        // Engines that bind the catalog to one database at connect time
        // must reconnect to browse another.
        if (node.Kind == DbNodeKind.Database
            && DatabaseExplorer.RequiresReconnectToBrowse(_profile.Protocol)
            && !string.Equals(node.Name, _currentDatabase, StringComparison.OrdinalIgnoreCase))
        {
            // The switch rebuilds the whole explorer, which loads and expands the new current
            // node, so this node object is not loaded here.
            await SwitchDatabaseAsync(node.Name);
            return;
        }
        node.IsLoading = true;
        try
        {
            var children = new List<DbNode>();
            await WithConnectionAsync(async (connection, ct) =>
                children = await DatabaseExplorer.LoadChildrenAsync(
                    connection, _profile.Protocol, node, _currentDatabase, ct));
            // Clearing removes the placeholder before the real children are added.
            node.Children.Clear();
            foreach (var child in children)
            {
                if (child.CanExpand)
                {
                    // Expandable children get their own placeholder and load when they are
                    // expanded.
                    child.Children.Add(Placeholder());
                }
                node.Children.Add(child);
            }
            if (node.Children.Count == 0)
            {
                // The marker lets an object with no children show as expanded and empty, rather
                // than leaving the loading placeholder in place.
                node.Children.Add(new DbNode { Kind = DbNodeKind.Column, Name = "(empty)" });
            }
            // IsLoaded stays false after a failure, so expanding the node again retries the load.
            node.IsLoaded = true;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            node.Children.Clear();
            node.Children.Add(new DbNode { Kind = DbNodeKind.Column, Name = "(failed to load)" });
            ShowStatus(ex.Message, isError: true);
        }
        finally
        {
            node.IsLoading = false;
        }
    }

    /// <summary>Runs one metadata/query operation exclusively on the
    /// connection, so the explorer and the query never interleave on it.</summary>
    private async Task WithConnectionAsync(Func<DbConnection, CancellationToken, Task> operation)
    {
        // The wait has no timeout; the connection is checked only after the gate is taken, because
        // it may have been cleared during the wait.
        await _connectionGate.WaitAsync();
        try
        {
            if (_connection == null || _sessionDisposed)
            {
                return;
            }
            // The 60-second limit is passed to the operation and covers only it, not the time
            // spent waiting for the gate.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await operation(_connection, timeout.Token);
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    private async Task SwitchDatabaseAsync(string database)
    {
        // Blank names and the current database are ignored, so reselecting the same item does
        // nothing.
        if (_sessionDisposed || _connection == null || string.IsNullOrWhiteSpace(database)
            || string.Equals(database, _currentDatabase, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        ShowStatus($"Switching to {database}…");
        // The picker stays disabled during the switch; the finally block re-enables it only if the
        // session is still connected.
        DatabasePicker.IsEnabled = false;
        DbConnection? connection = null;
        try
        {
            if (DatabaseExplorer.RequiresReconnectToBrowse(_profile.Protocol))
            {
                // Open a fresh connection bound to the target database, then
                // swap — keeps the old one usable if the switch fails.
                var profile = _profile.Clone();
                profile.Database = database;
                connection = DatabaseConnectionFactory.Create(profile, _password);
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                {
                    await connection.OpenAsync(timeout.Token);
                }
                // The swap is done under the gate, so no explorer load or query is using the old
                // connection when it is closed. A running query holds the gate, so the swap waits
                // for it to finish.
                await _connectionGate.WaitAsync();
                try
                {
                    DisposeConnection();
                    // The tab can close while the new connection opens; it is then closed, not stored.
                    if (_sessionDisposed)
                    {
                        connection.Dispose();
                        return;
                    }
                    _connection = connection;
                }
                finally
                {
                    _connectionGate.Release();
                }
            }
            else
            {
                // Engines that can browse other databases on one connection change it in place.
                await WithConnectionAsync(async (connection, ct) =>
                    await connection.ChangeDatabaseAsync(database, ct));
            }
            // The database name reported by the connection is preferred; the requested name is
            // used only if no connection remains.
            _currentDatabase = _connection?.Database ?? database;
            UpdateServerInfo();
            ShowStatus($"Using {_currentDatabase}.");
            await LoadExplorerAsync();
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // A new connection that failed to open was never swapped in, so it is closed here.
            if (connection != _connection) connection?.Dispose();
            ShowStatus($"Could not switch database: {ex.Message}", isError: true);
            // The picker goes back to the current database without starting another switch.
            _suppressPickerEvent = true;
            DatabasePicker.SelectedItem = (DatabasePicker.ItemsSource as List<string>)?
                .FirstOrDefault(d => string.Equals(d, _currentDatabase, StringComparison.OrdinalIgnoreCase));
            _suppressPickerEvent = false;
        }
        finally
        {
            DatabasePicker.IsEnabled = Status == ConnectionStatus.Connected;
        }
    }

    private async void DatabasePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPickerEvent || DatabasePicker.SelectedItem is not string database)
        {
            return;
        }
        await SwitchDatabaseAsync(database);
    }

    // ---- Query execution ----

    private async void RunQuery()
    {
        if (_busy || _sessionDisposed || _connection == null)
        {
            return;
        }
        // A selection with non-blank text runs alone; otherwise the whole editor runs. For
        // example, selecting "SELECT 1" out of two statements runs only that one.
        var sql = SqlEditor.SelectionLength > 0 && SqlEditor.SelectedText.Trim().Length > 0
            ? SqlEditor.SelectedText
            : SqlEditor.Text;
        if (string.IsNullOrWhiteSpace(sql))
        {
            return;
        }
        _busy = true;
        RunButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        _queryCts = new CancellationTokenSource();
        var stopwatch = Stopwatch.StartNew();
        ShowStatus("Running…");
        // The query holds the gate for its whole run, so tree expansions wait until it ends.
        await _connectionGate.WaitAsync();
        try
        {
            // The connection may have been dropped while waiting; the finally block still releases
            // the gate.
            if (_connection == null)
            {
                return;
            }
            var (resultSets, rowsAffected, truncated) =
                await ExecuteAsync(_connection, sql, _queryCts.Token);
            stopwatch.Stop();
            ShowResults(resultSets, rowsAffected, truncated, stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            ShowStatus("Query cancelled.");
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            stopwatch.Stop();
            // A closed or broken connection means the session is gone, so ConnectionLost tears it
            // down. Other errors leave the session open and show the message.
            if (_connection is { State: ConnectionState.Closed or ConnectionState.Broken })
            {
                ConnectionLost(ex.Message);
            }
            else
            {
                ShowStatus(ex.Message, isError: true);
                ElapsedText.Text = "";
            }
        }
        finally
        {
            _connectionGate.Release();
            _busy = false;
            _queryCts?.Dispose();
            _queryCts = null;
            CancelButton.Visibility = Visibility.Collapsed;
            // Run is re-enabled only if the query did not end the session.
            RunButton.IsEnabled = Status == ConnectionStatus.Connected;
        }
    }

    private static async Task<(List<DataTable> resultSets, int rowsAffected, bool truncated)>
        ExecuteAsync(DbConnection connection, string sql, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Seconds, separate from the cancellation token that the Cancel button uses.
        command.CommandTimeout = 300;
        var resultSets = new List<DataTable>();
        var truncated = false;
        await using var reader = await command.ExecuteReaderAsync(ct);
        do
        {
            // Result sets with no columns are skipped and never added to the output.
            if (reader.FieldCount == 0)
            {
                continue;
            }
            var table = new DataTable();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                if (string.IsNullOrEmpty(name))
                {
                    // Unnamed columns get 1-based names from their position, such as column3.
                    name = $"column{i + 1}";
                }
                // Duplicate column names (e.g. two "id" columns from a join)
                // are common and must not crash the load.
                var unique = name;
                var suffix = 2;
                // Three columns named id become id, id_2 and id_3.
                while (table.Columns.Contains(unique))
                {
                    unique = $"{name}_{suffix}";
                    suffix++;
                }
                // Typing every column as object lets any provider value be stored without
                // conversion.
                table.Columns.Add(unique, typeof(object));
            }
            // One buffer is reused for all rows, because Rows.Add builds a new DataRow from the
            // array each time.
            var values = new object?[reader.FieldCount];
            while (await reader.ReadAsync(ct))
            {
                // The check runs after ReadAsync, so truncation is flagged only when a 5001st row
                // exists; a set of exactly 5000 rows is not flagged. NextResultAsync skips the
                // rows left in the set.
                if (table.Rows.Count >= MaxRowsPerResultSet)
                {
                    truncated = true;
                    break;
                }
                reader.GetValues(values);
                table.Rows.Add(values);
            }
            // Sets past the tenth are still read up to the row cap, then dropped.
            if (resultSets.Count < MaxResultSets)
            {
                resultSets.Add(table);
            }
            else
            {
                truncated = true;
            }
        } while (await reader.NextResultAsync(ct));
        // RecordsAffected is read after all result sets are consumed; a negative value is shown by
        // ShowResults as "Statement completed."
        return (resultSets, reader.RecordsAffected, truncated);
    }

    private void ShowResults(List<DataTable> resultSets, int rowsAffected, bool truncated, long elapsedMs)
    {
        _resultSets = resultSets;
        // The result set picker appears only when there is more than one set.
        ResultSetPicker.Visibility = resultSets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (resultSets.Count > 1)
        {
            ResultSetPicker.ItemsSource = resultSets.Select((t, i) => $"Result {i + 1} ({t.Rows.Count} rows)").ToList();
            ResultSetPicker.SelectedIndex = 0;
        }
        // With no result sets this passes null, which clears the grid and shows the placeholder.
        ShowResultSet(resultSets.FirstOrDefault());

        string summary;
        if (resultSets.Count > 0)
        {
            var rows = resultSets.Sum(t => t.Rows.Count);
            summary = resultSets.Count == 1
                ? $"{rows} row(s)"
                : $"{resultSets.Count} result sets, {rows} row(s)";
            // When rows were returned, an affected count is added only if it is positive.
            if (rowsAffected > 0)
            {
                summary += $" — {rowsAffected} row(s) affected";
            }
        }
        else
        {
            // An UPDATE that changes 3 rows and returns no sets shows "3 row(s) affected".
            summary = rowsAffected >= 0 ? $"{rowsAffected} row(s) affected" : "Statement completed.";
        }
        if (truncated)
        {
            // The text names the row cap even when the truncation came from the result set limit.
            summary += $" (truncated at {MaxRowsPerResultSet} rows per result set)";
        }
        ShowStatus(summary);
        ElapsedText.Text = $"{elapsedMs:n0} ms";
    }

    private void ShowResultSet(DataTable? table)
    {
        ResultsGrid.ItemsSource = table?.DefaultView;
        ResultsPlaceholder.Visibility = table == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowStatus(string message, bool isError = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(
            isError ? "Brush.Danger" : "Brush.TextDim");
    }

    private void Run_Click(object sender, RoutedEventArgs e) => RunQuery();
    /// <summary>
    /// This does nothing when no query is running.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _queryCts?.Cancel();

    private void SqlEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5 || (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
        {
            // Marking the key handled stops Ctrl+Enter from also inserting a newline in the
            // editor.
            e.Handled = true;
            RunQuery();
        }
    }

    private void ResultSetPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var index = ResultSetPicker.SelectedIndex;
        // The index is -1 while the picker's items are being replaced; this guard ignores that
        // case.
        if (index >= 0 && index < _resultSets.Count)
        {
            ShowResultSet(_resultSets[index]);
        }
    }

    private void ResultsGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Bind the raw value through the DataView row indexer; escape
        // underscores so WPF's access-key parsing doesn't eat them.
        e.Column.Header = e.PropertyName.Replace("_", "__");
        if (e.Column is DataGridTextColumn textColumn)
        {
            // An explicit indexer binding keeps column names with dots, brackets or spaces from
            // being read as a property path; each character is escaped with ^ so commas, brackets,
            // a leading parenthesis and white space at the ends stay part of the one key.
            var key = string.Concat(e.PropertyName.Select(c => $"^{c}"));
            textColumn.Binding = new System.Windows.Data.Binding($"[{key}]");
        }
        // Long values are capped at 480 pixels so one wide column cannot stretch the grid.
        e.Column.MaxWidth = 480;
    }

    // ---- Object tree actions ----

    private void ObjectTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only queryable nodes start a preview; the event is then marked handled.
        if (ObjectTree.SelectedItem is DbNode node && node.IsQueryable)
        {
            e.Handled = true;
            PreviewTable(node);
        }
    }

    private void SelectTop_Click(object sender, RoutedEventArgs e)
    {
        if (ObjectTree.SelectedItem is DbNode node && node.IsQueryable)
        {
            PreviewTable(node);
        }
    }

    private void PreviewTable(DbNode node)
    {
        // The generated query replaces all editor text. Clearing the selection makes RunQuery run
        // this text rather than a stale selection.
        SqlEditor.Text = DatabaseExplorer.BuildSelectTop(_profile.Protocol, node, PreviewRowCount);
        SqlEditor.SelectionLength = 0;
        SqlEditor.CaretIndex = SqlEditor.Text.Length;
        RunQuery();
    }

    private void CopyName_Click(object sender, RoutedEventArgs e)
    {
        if (ObjectTree.SelectedItem is not DbNode node)
        {
            return;
        }
        // Queryable objects are copied with their qualified name, other nodes with their plain
        // name.
        var text = node.IsQueryable
            ? DatabaseExplorer.QualifiedName(_profile.Protocol, node)
            : node.Name;
        try
        {
            Clipboard.SetText(text);
        }
        // A stuck clipboard owner is transient; the copy just doesn't happen.
        catch (System.Runtime.InteropServices.COMException)
        {
        }
    }

    private async void RefreshNode_Click(object sender, RoutedEventArgs e)
    {
        if (ObjectTree.SelectedItem is not DbNode node || !node.CanExpand)
        {
            return;
        }
        // The node is reset to the unloaded state with a placeholder. For a non-current database
        // on an engine that must reconnect, EnsureChildrenAsync switches databases instead of
        // loading children.
        node.IsLoaded = false;
        node.Children.Clear();
        node.Children.Add(Placeholder());
        await EnsureChildrenAsync(node);
    }

    private async void RefreshObjects_Click(object sender, RoutedEventArgs e)
    {
        // Refresh does nothing unless the session is connected.
        if (Status == ConnectionStatus.Connected)
        {
            await LoadExplorerAsync();
        }
    }
}
