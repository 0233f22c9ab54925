/*
 * Hosts the main window. It builds the view model and mirrors its Sessions collection into
 * protocol-specific controls inside SessionHost. The visible control switches whenever
 * ActiveSession or a session's status changes. The sidebar collapse state is applied to the grid
 * column and written to the store. Sidebar rows act as drag sources, and drag-over handlers keep a
 * single highlighted target in _dropHighlight. Drop handlers turn the pointer position into
 * view-model move calls. When closing with connected sessions, the user is asked to confirm before
 * every hosted control is disposed.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Mrdp.Controls;
using Mrdp.Models;
using Mrdp.Services;
using Mrdp.ViewModels;

namespace Mrdp.Views;

public partial class MainWindow : Window
{
    // Unique drag format so other apps can't accidentally receive our payloads.
    private const string DragFormat = "mrdp/sidebar-item";

    private readonly ConfigStore _store;
    private readonly MainViewModel _vm;
    private bool _sidebarCollapsed;
    /// <summary>
    /// Width restored on expand. It is only remembered when the column is wider than 50 at collapse
    /// time, so the 30-pixel collapsed width never replaces it.
    /// </summary>
    private GridLength _expandedSidebarWidth = new(260);

    // Drag & drop state
    private Point _dragStart;
    /// <summary>
    /// DataContext of the pressed row. It is set on mouse down and cleared on mouse up or when a
    /// drag starts, so one press starts at most one drag.
    /// </summary>
    private object? _dragCandidate;
    /// <summary>
    /// The single GroupViewModel or ConnectionItemViewModel whose IsDragOver is currently true, or
    /// null when nothing is highlighted.
    /// </summary>
    private object? _dropHighlight;

    public ICommand ToggleSidebarCommand { get; }

    public MainWindow(ConfigStore store, LicensingService licensing)
    {
        // Set before InitializeComponent: the collapsed strip binds it by ElementName, and the
        // window raises no change for it.
        ToggleSidebarCommand = new RelayCommand(() => SetSidebarCollapsed(!_sidebarCollapsed));
        InitializeComponent();
        _store = store;
        _vm = new MainViewModel(store, new DialogService(this), licensing);
        DataContext = _vm;

        // Only a collapsed state needs applying. SetSidebarCollapsed also writes the flag back and
        // schedules a save, so restoring it saves once more.
        if (store.Config.SidebarCollapsed) SetSidebarCollapsed(true);

        _vm.Sessions.CollectionChanged += OnSessionsChanged;
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        _vm.ReconnectRequested += OnReconnectRequested;
        _vm.RunCommandRequested += OnRunCommandRequested;

        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        Closing += OnClosingWindow;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ActiveSession))
            UpdateSessionArea();
    }

    private void OnSessionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Both lists are handled, so a Replace builds a new control and gracefully removes the old
        // one. A Reset from Clear carries neither list, so nothing is created or removed for it.
        if (e.NewItems != null)
        {
            foreach (SessionViewModel session in e.NewItems)
                CreateSessionControl(session);
        }

        if (e.OldItems != null)
        {
            foreach (SessionViewModel session in e.OldItems)
                SessionHost.RemoveSessionGracefully(session.Id);
        }
    }

    /// <summary>
    /// Builds the protocol control, feeds its status and disconnect events back into the session
    /// view model, and registers and shows it under the session id.
    /// </summary>
    private void CreateSessionControl(SessionViewModel session)
    {
        var config = session.Connection.Profile;
        // Saved password if "save password" was on; otherwise the one entered at launch,
        // which is held in memory only and discarded below.
        string? password = PasswordProtector.Unprotect(config.EncryptedPassword)
                           ?? session.TransientPassword;
        // After this, a session without a saved password has no password left in its view model.
        session.TransientPassword = null; // control captures it in its constructor

        // Any protocol not listed, including RDP, falls through to RdpSessionControl.
        FrameworkElement view = config.Protocol switch
        {
            ConnectionProtocol.Ssh => new SshTerminalControl(config, password),
            ConnectionProtocol.Sftp or ConnectionProtocol.Ftp => new FileBrowserControl(config, password),
            ConnectionProtocol.MySql or ConnectionProtocol.Postgres or ConnectionProtocol.SqlServer =>
                new DatabaseSessionControl(config, password),
            _ => new RdpSessionControl(config, password),
        };

        // Assumes every control type in the switch implements ISessionControl; one that did not
        // would throw InvalidCastException here.
        var control = (ISessionControl)view;
        control.StatusChanged += status =>
        {
            session.Status = status;
            // Re-evaluated after every status change, so the area reflects the active session's
            // ShowPlaceholder as it now stands.
            UpdateSessionArea();
        };
        control.Disconnected += (_, message) => session.DisconnectMessage = message;

        SessionHost.AddSession(session.Id, view);
        // Shows the new control at once, before any ActiveSession change; UpdateSessionArea may
        // switch away from it later.
        SessionHost.ShowSession(session.Id);
    }

    private void UpdateSessionArea()
    {
        var active = _vm.ActiveSession;
        // With no active session, or with a placeholder requested, SessionHost is asked to show
        // null instead of a session control.
        if (active == null || active.ShowPlaceholder)
        {
            SessionHost.ShowSession(null);
            return;
        }

        SessionHost.ShowSession(active.Id);
    }

    private void OnReconnectRequested(SessionViewModel session)
    {
        // A session whose control is no longer in SessionHost is ignored.
        SessionHost.GetSession(session.Id)?.Connect();
    }

    private void OnRunCommandRequested(SessionViewModel session, string commandText)
    {
        // Commands only reach SSH terminals; for any other control type the request is dropped.
        if (SessionHost.GetSession(session.Id) is SshTerminalControl ssh)
            ssh.RunCommand(commandText);
    }

    // ---------------- sidebar collapse ----------------

    private void SetSidebarCollapsed(bool collapsed)
    {
        _sidebarCollapsed = collapsed;
        if (collapsed)
        {
            // Example: collapsing at width 320 stores 320. If the stored value is skipped because
            // the width is 50 or less, the earlier value is kept.
            if (SidebarColumn.Width.Value > 50) _expandedSidebarWidth = SidebarColumn.Width;
            // MinWidth and MaxWidth are lowered before the width is set, so the 30-pixel width is
            // not clamped by the expanded limits.
            SidebarColumn.MinWidth = 0;
            SidebarColumn.MaxWidth = 30;
            SidebarColumn.Width = new GridLength(30);
            SidebarPanel.Visibility = Visibility.Collapsed;
            SidebarSplitter.Visibility = Visibility.Collapsed;
            CollapsedStrip.Visibility = Visibility.Visible;
        }
        else
        {
            // Limits are restored before the width, so a stored width outside 180–480 is clamped
            // by the column.
            SidebarColumn.MaxWidth = 480;
            SidebarColumn.MinWidth = 180;
            SidebarColumn.Width = _expandedSidebarWidth;
            SidebarPanel.Visibility = Visibility.Visible;
            SidebarSplitter.Visibility = Visibility.Visible;
            CollapsedStrip.Visibility = Visibility.Collapsed;
        }
        _store.Config.SidebarCollapsed = collapsed;
        _store.ScheduleSave();
    }

    // ---------------- menu handlers inside templates ----------------

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        // The context menu is opened by code on a normal click, and PlacementTarget anchors it to
        // the button.
        if (MoreButton.ContextMenu is { } menu)
        {
            menu.PlacementTarget = MoreButton;
            menu.IsOpen = true;
        }
    }

    private void MoveToGroup_Click(object sender, RoutedEventArgs e)
    {
        // Right-click menu item nested inside a MenuItem: resolve the folder from target.
        if (sender is MenuItem row && e.OriginalSource != row
            && e.OriginalSource is MenuItem target && target.DataContext is GroupViewModel folder
            && row.DataContext is ConnectionItemViewModel conn)
        {
            _vm.MoveConnection(conn, folder);
        }
    }

    private void ConnectionRow_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click connects; a single click does nothing here.
        if (e.ClickCount == 2 && sender is FrameworkElement { DataContext: ConnectionItemViewModel conn })
            _vm.Connect(conn);
    }

    // ---------------- drag & drop ----------------

    private void DragSource_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Taken relative to the window, the same reference DragSource_MouseMove uses.
        _dragStart = e.GetPosition(this);
        _dragCandidate = (sender as FrameworkElement)?.DataContext;
    }

    private void DragSource_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _dragCandidate = null;
    }

    private void DragSource_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragCandidate == null || e.LeftButton != MouseButtonState.Pressed) return;

        Point pos = e.GetPosition(this);
        // A drag starts only once the pointer has moved at least the system drag distance on one
        // axis. With a threshold of 4, a move of (3, 3) is ignored and (4, 0) starts the drag.
        if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        object dragged = _dragCandidate;
        // Cleared before DoDragDrop, so mouse moves after the drag cannot start another one from
        // the same press.
        _dragCandidate = null;
        var data = new DataObject(DragFormat, dragged);
        // DoDragDrop returns only once the drag ends, so the highlight is cleared whether the drop
        // happened or was cancelled.
        DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
        ClearDropHighlight();
    }

    private static object? GetDragged(DragEventArgs e)
    {
        // Only payloads in DragFormat are recognised; anything else yields null and every drop
        // handler rejects it.
        if (!e.Data.GetDataPresent(DragFormat)) return null;
        return e.Data.GetData(DragFormat);
    }

    private void SetDropHighlight(object? target)
    {
        // Repeated DragOver events on the same target return here, so IsDragOver is not toggled
        // off and on.
        if (_dropHighlight == target) return;
        ClearDropHighlight();
        _dropHighlight = target;
        if (target is GroupViewModel g) g.IsDragOver = true;
        else if (target is ConnectionItemViewModel c) c.IsDragOver = true;
    }

    private void ClearDropHighlight()
    {
        if (_dropHighlight is GroupViewModel g) g.IsDragOver = false;
        else if (_dropHighlight is ConnectionItemViewModel c) c.IsDragOver = false;
        _dropHighlight = null;
    }

    /// <summary>
    /// A connection may go into any folder. A folder may not go into itself or into one of its
    /// descendants, which would form a cycle.
    /// </summary>
    private static bool IsValidFolderDrop(object? dragged, GroupViewModel target) => dragged switch
    {
        ConnectionItemViewModel => true,
        GroupViewModel g => !ReferenceEquals(g, target) && !g.IsAncestorOf(target),
        _ => false,
    };

    // ----- folders -----

    private void Folder_DragOver(object sender, DragEventArgs e)
    {
        // Marked handled so the event stops bubbling to ancestor drag handlers, whatever the
        // outcome.
        e.Handled = true;
        if (sender is not FrameworkElement el || el.DataContext is not GroupViewModel target
            || !IsValidFolderDrop(GetDragged(e), target))
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        e.Effects = DragDropEffects.Move;
        SetDropHighlight(target);
    }

    private void Folder_DragLeave(object sender, DragEventArgs e)
    {
        // Clears only when this folder holds the highlight; a leave after another target has taken
        // over is ignored.
        if (sender is FrameworkElement el && el.DataContext is GroupViewModel target
            && ReferenceEquals(_dropHighlight, target))
        {
            ClearDropHighlight();
        }
    }

    private void Folder_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // Cleared first, so the highlight disappears even when the drop is rejected.
        ClearDropHighlight();
        if (sender is not FrameworkElement el || el.DataContext is not GroupViewModel target) return;

        object? dragged = GetDragged(e);
        if (!IsValidFolderDrop(dragged, target)) return;

        if (dragged is ConnectionItemViewModel conn)
        {
            _vm.MoveConnection(conn, target);
            return;
        }

        // Cannot be null here: IsValidFolderDrop passed it, and connections have already returned.
        var movedGroup = (GroupViewModel)dragged!;
        double y = e.GetPosition(el).Y;
        // Clamped to 1 so a zero-height element still gives usable zones.
        double height = Math.Max(1, el.ActualHeight);
        var siblings = target.Parent?.SubGroups ?? _vm.Groups;
        int targetIdx = siblings.IndexOf(target);

        // Example with height 40: y = 8 is below 10 and inserts before the target, y = 35 is above
        // 30 and inserts after it, and y = 20 nests inside. If the target is missing from its
        // siblings (index -1), every drop nests.
        if (y < height * 0.25 && targetIdx >= 0)
        {
            // insert before this folder
            _vm.MoveGroup(movedGroup, target.Parent, targetIdx);
        }
        else if (y > height * 0.75 && targetIdx >= 0)
        {
            // insert after this folder
            _vm.MoveGroup(movedGroup, target.Parent, targetIdx + 1);
        }
        else
        {
            _vm.MoveGroup(movedGroup, target);
        }
    }

    // ----- connections -----

    private void ConnectionRow_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // Only connection-onto-connection drops are accepted here; folders and self-drops show no
        // effect.
        if (sender is not FrameworkElement el || el.DataContext is not ConnectionItemViewModel target
            || GetDragged(e) is not ConnectionItemViewModel dragged
            || ReferenceEquals(dragged, target))
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        e.Effects = DragDropEffects.Move;
        SetDropHighlight(target);
    }

    private void ConnectionRow_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is ConnectionItemViewModel target
            && ReferenceEquals(_dropHighlight, target))
        {
            ClearDropHighlight();
        }
    }

    private void ConnectionRow_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        ClearDropHighlight();
        if (sender is not FrameworkElement el || el.DataContext is not ConnectionItemViewModel target
            || GetDragged(e) is not ConnectionItemViewModel dragged
            || ReferenceEquals(dragged, target))
            return;

        // The connection joins the target's folder; if GroupOf finds none, nothing moves.
        var folder = _vm.GroupOf(target);
        if (folder == null) return;

        int targetIdx = folder.Connections.IndexOf(target);
        if (targetIdx < 0) return;
        // The lower half inserts after the target. Example: height 30 and target index 2; y = 20
        // moves to index 3, y = 10 to index 2.
        if (e.GetPosition(el).Y > el.ActualHeight / 2) targetIdx++;
        _vm.MoveConnection(dragged, folder, targetIdx);
    }

    // ----- drop into empty area / root -----

    private void SidebarRoot_DragOver(object sender, DragEventArgs e)
    {
        // Only folders may be dropped on the empty area; connections show the no-drop effect.
        e.Effects = GetDragged(e) is GroupViewModel ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void SidebarRoot_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        ClearDropHighlight();
        // A null parent moves the folder to the top level.
        if (GetDragged(e) is GroupViewModel g) _vm.MoveGroup(g, null);
    }

    private void OnClosingWindow(object? sender, CancelEventArgs e)
    {
        // Only Connected sessions count; with none, the window closes without asking.
        int activeCount = _vm.Sessions.Count(s => s.Status == ConnectionStatus.Connected);
        if (activeCount > 0)
        {
            var prompt = new PromptDialog("Exit RDP Engine",
                $"{activeCount} session(s) are still connected. Disconnect and exit?", "",
                showInput: false, showCancel: true) { Owner = this };
            // Anything other than true, whether Cancel or closing the dialog, cancels the window
            // close.
            if (prompt.ShowDialog() != true)
            {
                e.Cancel = true;
                return;
            }
        }

        // Reached only when the close goes ahead.
        SessionHost.DisposeAll();
    }
}
