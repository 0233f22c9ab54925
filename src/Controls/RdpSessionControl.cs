using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Threading;
using AxMSTSCLib;
using MSTSCLib;
using Mrdp.Models;

namespace Mrdp.Controls;

/// <summary>
/// Hosts the legacy ActiveX RDP client (mstscax.dll) inside WPF. The ActiveX
/// control is created lazily — only once this panel has loaded and is visible —
/// because ActiveX hosting needs a window handle and measurable layout.
/// </summary>
public class RdpSessionControl : WindowsFormsHost, ISessionControl
{
    private readonly ConnectionProfile _profile;
    private AxMsRdpClient9NotSafeForScripting? _rdp;

    // Cleared on dispose so the secret is not held longer than needed.
    private string? _password;

    private bool _sessionDisposed;

    // Fit-to-window resize is coalesced: only act once the window stops changing size.
    private readonly DispatcherTimer _resizeTimer;

    public ConnectionStatus Status { get; private set; }

    public event Action<ConnectionStatus>? StatusChanged;

    public event Action<int, string>? Disconnected;

    public RdpSessionControl(ConnectionProfile profile, string? password)
    {
        _profile = profile;
        _password = password;

        // Resize requests restart this 400 ms timer, so a drag that keeps changing size only
        // resizes the remote desktop once it pauses.
        _resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _resizeTimer.Tick += (_, _) =>
        {
            _resizeTimer.Stop();
            ApplyRemoteResolution();
        };

        Loaded += OnFirstLoaded;
        SizeChanged += (_, _) =>
        {
            // Size changes before the session is connected are ignored; the OnConnected handler
            // starts the timer itself once the connection is up.
            if (Status == ConnectionStatus.Connected)
            {
                _resizeTimer.Stop();
                _resizeTimer.Start();
            }
        };
    }

    // ----- lazy activation -------------------------------------------------

    // RDP geometry is measured in physical pixels, not DIPs.
    private (uint Width, uint Height) GetDesiredResolution()
    {
        double width, height;
        var dpi = VisualTreeHelper.GetDpi(this);
        width = ActualWidth * dpi.DpiScaleX;
        height = ActualHeight * dpi.DpiScaleY;
        // A freshly laid-out host can still report near-zero size, so the parent's size is tried
        // next, and 1280x800 is the last resort.
        if ((width < 100 || height < 100) && Parent is FrameworkElement parent)
        {
            width = parent.ActualWidth * dpi.DpiScaleX;
            height = parent.ActualHeight * dpi.DpiScaleY;
        }
        if (width < 100 || height < 100)
        {
            width = 1280;
            height = 800;
        }

        // The remote desktop width is kept even.
        var resolvedW = Math.Clamp((uint)Math.Round(width), 640u, 8192u) & ~1u;
        // Values are clamped to 640..8192 by 480..8192 physical pixels. For example, 1001 DIPs at
        // 150% gives 1501.5, which rounds to 1502 and stays even.
        var resolvedH = Math.Clamp((uint)Math.Round(height), 480u, 8192u);
        return (resolvedW, resolvedH);
    }

    private void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the element is re-parented, so the handler detaches itself to
        // run activation at most once.
        Loaded -= OnFirstLoaded;

        // A hidden (Collapsed) panel reports ActualWidth/Height of 0; the ActiveX
        // host must be created only once this panel is actually visible.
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
        // This guard keeps a second visibility change or a late Loaded from creating a second
        // ActiveX control after disposal.
        if (_sessionDisposed || _rdp is not null) return;

        var rdp = new AxMsRdpClient9NotSafeForScripting();
        ((ISupportInitialize)rdp).BeginInit();
        // The control is parented inside the BeginInit/EndInit pair, and CreateControl then forces
        // its window handle to exist before any RDP property is set.
        Child = rdp;
        ((ISupportInitialize)rdp).EndInit();
        rdp.CreateControl();
        _rdp = rdp;

        rdp.OnConnecting += (_, _) => SetStatus(ConnectionStatus.Connecting);
        rdp.OnConnected += (_, _) =>
        {
            SetStatus(ConnectionStatus.Connected);
            _resizeTimer.Start();
        };
        rdp.OnDisconnected += OnRdpDisconnected;

        Connect();
    }

    // ----- lifecycle -------------------------------------------------------
    public void Connect()
    {
        // Connect only runs when a control exists and Connected is 0, so calling it while
        // connected or connecting does nothing.
        if (_sessionDisposed || _rdp is not { Connected: 0 }) return;

        try
        {
            var rdp = _rdp;
            rdp.Server = _profile.Host;
            rdp.UserName = _profile.Username;
            rdp.Domain = _profile.Domain;
            rdp.ColorDepth = _profile.ColorDepth;

            var s = rdp.AdvancedSettings9;
            s.RDPPort = _profile.Port;
            s.EnableCredSspSupport = true;
            s.SmartSizing = _profile.DisplayMode == DisplayMode.ScaleToFit;
            // Authentication level 0 skips server certificate checks and 2 requires them, chosen
            // by the profile's IgnoreCertErrors flag.
            s.AuthenticationLevel = (uint)(_profile.IgnoreCertErrors ? 0 : 2);
            s.ContainerHandledFullScreen = 1;
            s.EnableAutoReconnect = true;
            s.RedirectClipboard = true;
            // A null password leaves the client to prompt for credentials.
            if (_password is not null) s.ClearTextPassword = _password;
            try { rdp.SecuredSettings2.KeyboardHookMode = 1; } catch (COMException) { /* unsupported on older mstscax */ }

            (var w, var h) = GetDesiredResolution();
            // The initial desktop size is taken from the current layout; later changes go through
            // ApplyRemoteResolution.
            rdp.DesktopWidth = (int)w;
            rdp.DesktopHeight = (int)h;

            SetStatus(ConnectionStatus.Connecting);
            rdp.Connect();
        }
        catch (COMException ex)
        {
            SetStatus(ConnectionStatus.Disconnected);
            // A failed setup reports code -1 with the COM message, which no discReason value from
            // the control produces in this class.
            Disconnected?.Invoke(-1, ex.Message);
        }
    }

    private void OnRdpDisconnected(object? sender, IMsTscAxEvents_OnDisconnectedEvent e)
    {
        var reason = DescribeDisconnect(e.discReason);
        SetStatus(ConnectionStatus.Disconnected);
        Disconnected?.Invoke(e.discReason, reason);
    }

    private string DescribeDisconnect(int discReason)
    {
        // Codes 1 and 2 are user-initiated — not errors.
        if (discReason is 1 or 2) return "Disconnected.";

        try
        {
            // Both codes are reinterpreted as uint bit-for-bit, so negative values pass through
            // unchanged in their bits.
            return _rdp?.GetErrorDescription(unchecked((uint)discReason),
                       unchecked((uint)_rdp.ExtendedDisconnectReason))
                   ?? $"Disconnected (code {discReason}).";
        }
        catch (COMException)
        {
            return $"Disconnected (code {discReason}).";
        }
    }

    public void Disconnect()
    {
        try
        {
            if (_rdp is { Connected: not 0 }) _rdp.Disconnect();
        }
        catch (COMException) { /* already gone */ }
    }

    public void FocusSession()
    {
        if (_sessionDisposed) return;
        _rdp?.Focus();
    }

    /// <summary>
    /// Tears down the ActiveX host deterministically: disconnect, detach the
    /// OnDisconnected handler, clear the password, dispose the COM object, then
    /// dispose the WindowsFormsHost.
    /// </summary>
    public void DisposeSession()
    {
        if (_sessionDisposed) return;
        _sessionDisposed = true;

        _password = null;
        _resizeTimer.Stop();

        if (_rdp is not null)
        {
            // The handler is detached before disconnecting, so teardown raises no Disconnected
            // event or status change for a session being destroyed.
            _rdp.OnDisconnected -= OnRdpDisconnected;
            try
            {
                if (_rdp.Connected != 0) _rdp.Disconnect();
            }
            catch (Exception ex) when (ex is COMException or InvalidComObjectException) { /* already gone */ }

            try { _rdp.Dispose(); }
            catch (Exception ex) when (ex is COMException or InvalidComObjectException) { /* already gone */ }

            _rdp = null;
        }

        // Disposing the WindowsFormsHost may throw if its child ActiveX is already torn down,
        // which is tolerated here.
        try { Dispose(); }
        catch (InvalidOperationException) { /* underlying ActiveX already disposed */ }
    }

    // ----- helpers ---------------------------------------------------------
    private void SetStatus(ConnectionStatus status)
    {
        // Repeated states are suppressed, so listeners only see transitions.
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke(status);
    }
    // ----- fit-to-window resize -------------------------------------------
    private void ApplyRemoteResolution()
    {
        // The call only applies in FitToWindow mode while fully connected (Connected == 1).
        // ScaleToFit relies on SmartSizing instead.
        if (_sessionDisposed || _rdp is not { Connected: 1 } || _profile.DisplayMode != DisplayMode.FitToWindow)
            return;
        try
        {
            (var w, var h) = GetDesiredResolution();
            // The physical size is repeated as the logical size, with orientation 0 and both scale
            // factors at 100.
            _rdp.UpdateSessionDisplaySettings(w, h, w, h, 0, 100, 100);
        }
        catch (COMException) { /* older mstscax without UpdateSessionDisplaySettings */ }
    }
}
