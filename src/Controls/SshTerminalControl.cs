/*
 * Hosts an interactive SSH shell in a WPF grid: a TerminalView draws a TerminalBuffer, a scroll
 * bar mirrors its scrollback, and key, text and mouse-wheel input become characters written to the
 * shell. Nothing starts until the control is loaded and visible; then the buffer is sized from the
 * view, Connect logs in and opens the shell on a worker thread, and ReadLoop decodes output on
 * another thread, posting each chunk to the dispatcher to feed the buffer. Buffer changes only set
 * a dirty flag, which a 33 ms render timer turns into one repaint plus a scroll bar sync, while
 * size changes are applied by a 250 ms resize timer to both buffer and remote window. Connection
 * loss reported from any thread is handled by OnConnectionLost on the UI thread, which disposes
 * client and shell off the UI thread; DisposeSession is one-way and blocks any later connect.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Mrdp.Controls.Terminal;
using Mrdp.Models;
using Mrdp.Services;
using Renci.SshNet;
using Renci.SshNet.Common;
using Clipboard = System.Windows.Clipboard;
using Keyboard = System.Windows.Input.Keyboard;

namespace Mrdp.Controls;

/// <summary>
/// An SSH terminal page. Switching tabs keeps the control — and its <see cref="TerminalBuffer"/>
/// and the live connection — alive while it is hidden.
/// </summary>
public class SshTerminalControl : Grid, ISessionControl
{
    private readonly ConnectionProfile _profile;
    private readonly TerminalView _view;
    private readonly ScrollBar _scrollBar;
    /// <summary>
    /// Coalesces any number of buffer changes into at most one repaint per 33 ms tick, roughly 30
    /// per second.
    /// </summary>
    private readonly DispatcherTimer _renderTimer;
    private readonly DispatcherTimer _resizeTimer;

    /// <summary>
    /// Read by every Connect, so a reconnect after a drop can log in again; DisposeSession clears
    /// it.
    /// </summary>
    private string? _password;
    /// <summary>
    /// Null until the control first becomes visible; several methods treat null as not yet
    /// initialized and do nothing.
    /// </summary>
    private TerminalBuffer? _buffer;
    private SshClient? _client;
    private ShellStream? _shell;

    /// <summary>
    /// _sessionDisposed is one-way; _connectPending blocks a second Connect during the await;
    /// _dirty is set by the buffer and cleared by the render tick; _syncingScrollBar suppresses
    /// scroll bar feedback.
    /// </summary>
    private bool _sessionDisposed;
    private bool _connectPending;
    private bool _dirty;
    private bool _syncingScrollBar;

    public ConnectionStatus Status { get; private set; } = ConnectionStatus.Idle;
    public event Action<ConnectionStatus>? StatusChanged;
    /// <summary>
    /// The code is -1 when connecting fails and 0 when an established session ends.
    /// </summary>
    public event Action<int, string>? Disconnected;

    public SshTerminalControl(ConnectionProfile profile, string? password)
    {
        _profile = profile;
        _password = password;
        Background = new SolidColorBrush(TerminalView.TerminalBackground);

        // The view takes all remaining width; the scroll bar column sizes to its content.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _view = new TerminalView { Margin = new Thickness(6, 4, 0, 4) };
        Grid.SetColumn(_view, 0);
        Children.Add(_view);

        _scrollBar = new ScrollBar { Orientation = Orientation.Vertical, Minimum = 0, Maximum = 0, SmallChange = 1 };
        _scrollBar.ValueChanged += OnScrollBarChanged;
        Grid.SetColumn(_scrollBar, 1);
        Children.Add(_scrollBar);

        _view.ScrollOffsetChanged += SyncScrollBar;
        _view.PreviewKeyDown += OnTerminalKeyDown;
        _view.TextInput += OnTerminalTextInput;
        PreviewMouseWheel += OnTerminalMouseWheel;

        // Render priority lets repaints keep pace with input handling on the dispatcher.
        _renderTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        _renderTimer.Tick += (_, _) =>
        {
            if (!_dirty) return;
            _dirty = false;
            _view.InvalidateVisual();
            SyncScrollBar();
        };

        _resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _resizeTimer.Tick += (_, _) => { _resizeTimer.Stop(); ApplyTerminalSize(); };

        Loaded += OnFirstLoaded;
        // Size changes before the buffer exists are ignored because InitializeAndConnect sizes the
        // buffer itself; later ones only arm the timer, so a burst of changes costs one resize.
        SizeChanged += (_, _) => { if (_buffer != null) _resizeTimer.Start(); };
    }

    private void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        // One-shot: later Loaded events, such as after switching tabs, must not reinitialize.
        Loaded -= OnFirstLoaded;
        // A hidden control has no usable size, so initialization waits until it is first shown.
        if (IsVisible)
            InitializeAndConnect();
        else
            IsVisibleChanged += OnBecameVisible;
    }

    private void OnBecameVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible) return;
        IsVisibleChanged -= OnBecameVisible;
        InitializeAndConnect();
    }

    private void InitializeAndConnect()
    {
        // Idempotent: runs only once and never after disposal.
        if (_sessionDisposed || _buffer != null) return;
        // Cell metrics must be current before ComputeTerminalSize reads ViewportCols and
        // ViewportRows.
        _view.UpdateMetrics();
        var (cols, rows) = ComputeTerminalSize();
        _buffer = new TerminalBuffer(cols, rows);
        _buffer.Changed += () => _dirty = true;
        // Replies the buffer produces for the remote side go out through Send and are dropped
        // while not connected.
        _buffer.ResponseNeeded += Send;
        _view.Buffer = _buffer;
        _renderTimer.Start();
        Connect();
    }

    /// <summary>The grid size the current control dimensions call for.</summary>
    private (int Cols, int Rows) ComputeTerminalSize()
    {
        // Below 20 px the view is treated as not laid out and the default 80x24 is used; clamping
        // then turns, say, 600 columns into 500 and 3 rows into 5.
        var cols = _view.ActualWidth > 20 ? _view.ViewportCols : 80;
        var rows = _view.ActualHeight > 20 ? _view.ViewportRows : 24;
        return (Math.Clamp(cols, 20, 500), Math.Clamp(rows, 5, 300));
    }

    #region Connection

    public async void Connect()
    {
        // Only Idle or Disconnected may start a connection, so reconnecting after a drop works but
        // a live session is never replaced.
        if (_sessionDisposed || _connectPending || Status is not (ConnectionStatus.Idle or ConnectionStatus.Disconnected) || _buffer == null) return;
        _connectPending = true;
        SetStatus(ConnectionStatus.Connecting);
        _buffer.Feed($"Connecting to {_profile.Host}:{_profile.Port}…\r\n");

        // Profile fields and the password are copied on the UI thread so the worker lambda does
        // not read control state.
        var (cols, rows) = ComputeTerminalSize();
        var host = _profile.Host;
        var port = _profile.Port;
        var username = _profile.Username;
        var password = _password;
        var keyPath = _profile.PrivateKeyPath;

        try
        {
            var (client, shell) = await Task.Run(() =>
            {
                var connectionInfo = SshLogin.CreateConnectionInfo(host, port, username, password, keyPath);

                var client = new SshClient(connectionInfo);
                SshLogin.VerifyHostKey(client, host, port);
                try
                {
                    client.Connect();
                    var shell = client.CreateShellStream("xterm-256color",
                        (uint)cols, (uint)rows, 0, 0, 8192);
                    return (client, shell);
                }
                catch
                {
                    // A failed login or shell leaves no client behind.
                    client.Dispose();
                    throw;
                }
            });

            // If the tab was closed during the await, the new session is disposed on a worker
            // thread and never stored.
            if (_sessionDisposed)
            {
                _ = Task.Run(() =>
                {
                    try { shell.Dispose(); client.Dispose(); } catch { }
                });
                return;
            }

            _client = client;
            _shell = shell;
            // This event can be raised off the UI thread; OnConnectionLost marshals itself back.
            _client.ErrorOccurred += (_, args) => OnConnectionLost(args.Exception.Message);
            SetStatus(ConnectionStatus.Connected);
            // The view may have been resized while connecting; this pushes the current size only
            // if it differs from the buffer's.
            ApplyTerminalSize();
            // ReadLoop blocks on Read, so it runs on the thread pool for the life of the shell.
            _ = Task.Run(() => ReadLoop(shell));
            Dispatcher.BeginInvoke(FocusSession, DispatcherPriority.Input);
        }
        catch (Exception ex) when (ex is SshException or System.Net.Sockets.SocketException
                                       or InvalidOperationException or IOException or ArgumentException
                                       or NotSupportedException)
        {
            // The message is shown in red (SGR 31) and the colour reset with SGR 0.
            _buffer?.Feed($"\r\n\x1b[31m{ex.Message}\x1b[0m\r\n");
            SetStatus(ConnectionStatus.Disconnected);
            Disconnected?.Invoke(-1, ex.Message);
        }
        finally
        {
            // Cleared on every path, including the early return after disposal.
            _connectPending = false;
        }
    }

    private void ReadLoop(ShellStream shell)
    {
        // The decoder keeps state between reads, so a multi-byte UTF-8 character split across two
        // reads is emitted whole on the second; a read holding only such a fragment yields zero
        // chars and is skipped.
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[8192];
        var chars = new char[8192];
        try
        {
            while (true)
            {
                // A result of zero or less ends the loop as end of stream.
                var read = shell.Read(bytes, 0, bytes.Length);
                if (read <= 0) break;
                var charCount = decoder.GetChars(bytes, 0, read, chars, 0);
                if (charCount <= 0) continue;
                // A fresh string per chunk is needed because the chars array is reused by the next
                // read before the posted delegate runs.
                var text = new string(chars, 0, charCount);
                // Disposal is checked on the UI thread, where it is set, so output arriving after
                // close is dropped.
                Dispatcher.BeginInvoke(() => { if (!_sessionDisposed) _buffer?.Feed(text); });
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException or SshException)
        {
        }
        // Reached after both a normal end and a caught exception; a repeat report is ignored by
        // OnConnectionLost.
        Dispatcher.BeginInvoke(() => OnConnectionLost("The connection was closed."));
    }

    private void OnConnectionLost(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnConnectionLost(message));
            return;
        }
        // Reports from ErrorOccurred, ReadLoop and Send can all arrive for one drop; the status
        // check lets only the first one act.
        if (_sessionDisposed || Status is ConnectionStatus.Idle or ConnectionStatus.Disconnected) return;
        // Teardown precedes the status change, so handlers of StatusChanged already see no shell.
        TearDownConnection();
        SetStatus(ConnectionStatus.Disconnected);
        Disconnected?.Invoke(0, message);
    }

    public void Disconnect()
    {
        // Uses the loss path, so listeners receive Disconnected with code 0.
        OnConnectionLost("Disconnected.");
    }

    private void TearDownConnection()
    {
        // Fields are cleared before disposal so Send and ApplyTerminalSize stop using the objects
        // immediately.
        var shell = _shell;
        var client = _client;
        _shell = null;
        _client = null;
        if (shell == null && client == null) return;
        // Closing the channel/socket can block, so it happens off the UI thread.
        _ = Task.Run(() =>
        {
            try { shell?.Dispose(); } catch { }
            try { client?.Dispose(); } catch { }
        });
    }

    #endregion

    #region ISessionControl

    public void FocusSession()
    {
        if (!_sessionDisposed) _view.Focus();
    }

    public void DisposeSession()
    {
        // Stops both timers and drops the password; StatusChanged and Disconnected are not raised
        // here.
        if (_sessionDisposed) return;
        _sessionDisposed = true;
        _password = null;
        _renderTimer.Stop();
        _resizeTimer.Stop();
        TearDownConnection();
    }

    private void SetStatus(ConnectionStatus status)
    {
        // Repeated states raise no event.
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke(status);
    }

    #endregion

    private void ApplyTerminalSize()
    {
        if (_sessionDisposed || _buffer == null) return;
        var (cols, rows) = ComputeTerminalSize();
        // Equal sizes skip both the buffer resize and the remote window-change request.
        if (cols == _buffer.Cols && rows == _buffer.Rows) return;
        _buffer.Resize(cols, rows);
        try
        {
            // Pixel size is cells times cell metrics, e.g. 80 columns of 9 px gives 720; the
            // buffer is resized even when no shell exists yet.
            _shell?.ChangeWindowSize((uint)cols, (uint)rows,
                (uint)(cols * _view.CellWidth), (uint)(rows * _view.CellHeight));
        }
        catch (Exception ex) when (ex is SshException or ObjectDisposedException or IOException)
        {
        }
    }

    public void Send(string text)
    {
        // A local copy keeps the object stable if teardown nulls the field meanwhile.
        var shell = _shell;
        if (shell == null || Status != ConnectionStatus.Connected) return;
        try
        {
            shell.Write(text);
            shell.Flush();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or IOException or SshException)
        {
            // A failed write is treated as a lost connection.
            OnConnectionLost("The connection was closed.");
        }
    }

    /// <summary>Sends a quick command with a trailing Enter, as if typed in the terminal.</summary>
    public void RunCommand(string commandText)
    {
        // Normalize line endings: a pasted "\n" must reach the PTY as "\r".
        var text = commandText.ReplaceLineEndings("\r").TrimEnd('\r');
        // For example "ls\n" becomes "ls" and is sent as "ls\r"; "a\nb" is sent as "a\rb\r".
        // Scrolling to the bottom shows the command's output.
        Send(text + "\r");
        _view.ScrollOffset = 0;
    }

    #region Input

    private void OnTerminalTextInput(object sender, TextCompositionEventArgs e)
    {
        // NUL from text input is skipped; Ctrl+Space is translated in TranslateKey instead.
        if (string.IsNullOrEmpty(e.Text) || e.Text == "\0") return;
        _view.ScrollOffset = 0;
        Send(e.Text);
        e.Handled = true;
    }

    private void OnTerminalKeyDown(object sender, KeyEventArgs e)
    {
        if (_buffer == null) return;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Clipboard
        if ((ctrl && shift && key == Key.C) || (ctrl && key == Key.Insert))
        {
            // Copy uses Ctrl+Shift+C or Ctrl+Insert so that plain Ctrl+C still reaches the shell
            // as 0x03; a clipboard held by another process throws COMException and the copy is
            // dropped.
            var selection = _view.GetSelectedText();
            if (!string.IsNullOrEmpty(selection))
            {
                try { Clipboard.SetText(selection); }
                catch (COMException) { }
            }
            e.Handled = true;
            return;
        }
        if ((ctrl && key == Key.V) || (ctrl && shift && key == Key.V) || (shift && key == Key.Insert))
        {
            // Plain Ctrl+V pastes, so it never sends 0x16 to the shell.
            Paste();
            e.Handled = true;
            return;
        }

        // Local scrollback navigation (terminal-emulator convention).
        if (shift && key is Key.PageUp or Key.PageDown)
        {
            // Pages keep one line of overlap: 24 visible rows scroll 23. A larger offset means
            // further back in scrollback.
            var page = Math.Max(1, _view.ViewportRows - 1);
            _view.ScrollOffset += key == Key.PageUp ? page : -page;
            e.Handled = true;
            return;
        }

        // Keys with no translation stay unhandled so the TextInput event can deliver printable
        // characters.
        var seq = TranslateKey(key, ctrl, shift, alt);
        if (seq != null)
        {
            _view.ScrollOffset = 0;
            _view.ClearSelection();
            Send(seq);
            e.Handled = true;
        }
    }

    /// <summary>Translates a special key to its terminal byte sequence, or null to ignore.</summary>
    private string? TranslateKey(Key key, bool ctrl, bool shift, bool alt)
    {
        // In application cursor mode arrows and Home/End use ESC O, e.g. Up is ESC O A instead of
        // ESC [ A.
        var app = _buffer!.ApplicationCursorKeys;
        string Cursor(char final) => app ? "\x1bO" + final : "\x1b[" + final;

        switch (key)
        {
            case Key.Enter: return "\r";
            case Key.Tab: return shift ? "\x1b[Z" : "\t";
            // Ctrl+Backspace sends 0x17, the same byte as Ctrl+W.
            case Key.Back: return ctrl ? "\x17" : "\x7f";
            case Key.Escape: return "\x1b";
            case Key.Up: return Cursor('A');
            case Key.Down: return Cursor('B');
            case Key.Right: return Cursor('C');
            case Key.Left: return Cursor('D');
            case Key.Home: return Cursor('H');
            case Key.End: return Cursor('F');
            case Key.PageUp: return "\x1b[5~";
            case Key.PageDown: return "\x1b[6~";
            case Key.Insert: return "\x1b[2~";
            case Key.Delete: return "\x1b[3~";
            case Key.F1: return "\x1bOP";
            case Key.F2: return "\x1bOQ";
            case Key.F3: return "\x1bOR";
            case Key.F4: return "\x1bOS";
            case Key.F5: return "\x1b[15~";
            case Key.F6: return "\x1b[17~";
            case Key.F7: return "\x1b[18~";
            case Key.F8: return "\x1b[19~";
            case Key.F9: return "\x1b[20~";
            case Key.F10: return "\x1b[21~";
            case Key.F11: return "\x1b[23~";
            case Key.F12: return "\x1b[24~";
        }

        // Ctrl+Alt combinations are not translated and are left to text input. Example: Key.C
        // minus Key.A plus 1 gives 3, i.e. 0x03.
        if (ctrl && !alt)
        {
            // Ctrl+A..Z → 0x01..0x1A, mirroring PuTTY/xterm:
            //   Ctrl+M = 0x0D (CR)   Ctrl+I = 0x09 (Tab)   Ctrl+[ = 0x1B (Esc)   Ctrl+H = 0x08 (BS)
            // (WPF numbers its letter keys Key.A = 44, so the subtraction must start there.)
            if (key >= Key.A && key <= Key.Z)
                return ((char)(key - Key.A + 1)).ToString();
            // Ctrl+Space sends NUL.
            if (key == Key.Space) return "\0";
            if (key == Key.OemOpenBrackets) return "\x1b";
            if (key == Key.OemPipe) return "\x1c";
        }

        return null;
    }

    private void Paste()
    {
        string? text;
        try { text = Clipboard.GetText(); }
        catch (COMException) { return; }
        if (string.IsNullOrEmpty(text)) return;
        // A terminal's Enter is CR, so pasted newlines must be CR too — otherwise a
        // multi-line paste arrives as line feeds and the shell just buffers the lines.
        text = text.ReplaceLineEndings("\r");
        // When the remote has enabled bracketed paste the text is wrapped in ESC [200~ and ESC
        // [201~; e.g. "a\r\nb" is sent as the wrapped "a\rb".
        if (_buffer?.BracketedPaste == true)
            text = "\x1b[200~" + text + "\x1b[201~";
        _view.ScrollOffset = 0;
        Send(text);
    }

    private void OnTerminalMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel event moves three lines whatever its delta; a positive delta (wheel up)
        // scrolls back.
        _view.ScrollOffset += Math.Sign(e.Delta) * 3;
        e.Handled = true;
    }

    #endregion

    #region Scrollback scrollbar

    private void SyncScrollBar()
    {
        // Guards against OnScrollBarChanged writing the offset back while the bar is being set.
        _syncingScrollBar = true;
        var max = _view.MaxScrollOffset;
        _scrollBar.Maximum = max;
        _scrollBar.LargeChange = Math.Max(1, _view.ViewportRows - 1);
        _scrollBar.ViewportSize = _view.ViewportRows;
        // Inverted mapping: the bar's top is the oldest line while offset 0 is the live bottom, so
        // with max 100 and offset 0 the value is 100.
        _scrollBar.Value = max - _view.ScrollOffset;
        // The bar is hidden while there is no scrollback.
        _scrollBar.Visibility = max > 0 ? Visibility.Visible : Visibility.Collapsed;
        _syncingScrollBar = false;
    }

    private void OnScrollBarChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingScrollBar) return;
        // Inverse of the sync mapping; the bar's fractional value is rounded to a whole line.
        _view.ScrollOffset = _view.MaxScrollOffset - (int)Math.Round(e.NewValue);
    }

    #endregion
}
