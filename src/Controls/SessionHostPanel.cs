using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Mrdp.Models;

namespace Mrdp.Controls;

/// <summary>
/// Stacks every session control in one spot and shows only the active one.
/// Hidden panels stay alive so an inactive tab keeps its RDP connection.
/// </summary>
public class SessionHostPanel : Grid
{
    private readonly Dictionary<Guid, FrameworkElement> _controls = new();

    public void AddSession(Guid sessionId, FrameworkElement control)
    {
        if (control is not ISessionControl)
            throw new ArgumentException("Session controls must implement ISessionControl.", nameof(control));
        // A control already under this id is removed and disposed, so its connection does not live on.
        RemoveSession(sessionId);
        _controls[sessionId] = control;
        Children.Add(control);
    }

    public void RemoveSession(Guid sessionId)
    {
        // Removing an unknown or already removed id does nothing, so the graceful path's event and
        // timeout can both call this safely.
        if (!_controls.Remove(sessionId, out var control)) return;
        Children.Remove(control);
        ((ISessionControl)control).DisposeSession();
    }

    public ISessionControl? GetSession(Guid sessionId) =>
        _controls.GetValueOrDefault(sessionId) as ISessionControl;

    /// <summary>
    /// Disconnects the ActiveX session and removes it once the remote side has
    /// actually closed (Disconnected fires), with a 2 s fallback so a wedged
    /// handler cannot leak the control forever.
    /// </summary>
    public void RemoveSessionGracefully(Guid sessionId)
    {
        if (!_controls.TryGetValue(sessionId, out var control)) return;
        var session = (ISessionControl)control;

        // A session that is already disconnected will never raise Disconnected again, so it is
        // removed at once instead of waiting out the timer.
        if (session.Status == ConnectionStatus.Disconnected)
        {
            RemoveSession(sessionId);
            return;
        }

        var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        Action<int, string>? onDisconnected = null;
        onDisconnected = (_, _) =>
        {
            session.Disconnected -= onDisconnected;
            timeout.Stop();
            RemoveSession(sessionId);
        };
        // The handler is attached and the timer started before Disconnect is called, in case
        // Disconnected is raised synchronously inside it.
        session.Disconnected += onDisconnected;
        timeout.Tick += (_, _) =>
        {
            timeout.Stop();
            session.Disconnected -= onDisconnected;
            RemoveSession(sessionId);
        };
        timeout.Start();
        session.Disconnect();
    }

    public void ShowSession(Guid? sessionId)
    {
        ISessionControl? focused = null;
        foreach (var (id, control) in _controls)
        {
            var isActive = sessionId is not null && id == sessionId;
            // Inactive sessions are collapsed rather than removed so their connections survive; a
            // null id hides all of them.
            control.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            if (isActive) focused = (ISessionControl)control;
        }
        if (focused is not null)
        {
            // Focus is handed to the RDP control only after the current input
            // processing has finished.
            Dispatcher.BeginInvoke(focused.FocusSession, DispatcherPriority.Input);
        }
    }

    public void DisposeAll()
    {
        foreach (var control in _controls.Values)
        {
            // The dictionary is cleared only after the loop, because changing it while enumerating
            // would throw.
            Children.Remove(control);
            ((ISessionControl)control).DisposeSession();
        }
        _controls.Clear();
    }
}
