// STAND-IN: replaces the AxMSTSCLib ActiveX wrapper of Windows' RDP client (mstscax.dll), which no
// package registry serves. It is a plain WinForms control with the members RdpSessionControl uses:
// Connect opens a TCP connection to Server on AdvancedSettings9.RDPPort and reports it through the
// same events as the real client, but it speaks no RDP and draws no remote desktop.
using System.ComponentModel;
using System.Net.Sockets;
using MSTSCLib;

namespace AxMSTSCLib;

// No designer ever serializes this stand-in, so its properties need no serialization settings.
#pragma warning disable WFO1000

public delegate void IMsTscAxEvents_OnDisconnectedEventHandler(object sender, IMsTscAxEvents_OnDisconnectedEvent e);

public class AxMsRdpClient9NotSafeForScripting : System.Windows.Forms.Control, ISupportInitialize
{
    /// <summary>Reason codes this stand-in raises; 1 is a local disconnect, as in the real client.</summary>
    private const int LocalDisconnect = 1;
    private const int HostNotFound = 260;
    private const int ConnectionRefused = 516;
    private const int ConnectionTimedOut = 264;

    private TcpClient? _tcp;

    public event EventHandler? OnConnecting;
    public event EventHandler? OnConnected;
    public event IMsTscAxEvents_OnDisconnectedEventHandler? OnDisconnected;

    public string Server { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Domain { get; set; } = "";
    public int ColorDepth { get; set; }
    public int DesktopWidth { get; set; }
    public int DesktopHeight { get; set; }

    /// <summary>0 disconnected, 1 connected, 2 connecting.</summary>
    public short Connected { get; private set; }

    public int ExtendedDisconnectReason { get; private set; }

    public MsRdpClientAdvancedSettings AdvancedSettings9 { get; } = new();

    public MsRdpClientSecuredSettings SecuredSettings2 { get; } = new();

    public void BeginInit() { }

    public void EndInit() { }

    public async void Connect()
    {
        if (Connected != 0) return;
        Connected = 2;
        OnConnecting?.Invoke(this, EventArgs.Empty);
        var tcp = new TcpClient();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await tcp.ConnectAsync(Server, AdvancedSettings9.RDPPort, timeout.Token);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException)
        {
            tcp.Dispose();
            Connected = 0;
            var reason = ex switch
            {
                SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData } => HostNotFound,
                SocketException { SocketErrorCode: SocketError.ConnectionRefused } => ConnectionRefused,
                _ => ConnectionTimedOut,
            };
            OnDisconnected?.Invoke(this, new IMsTscAxEvents_OnDisconnectedEvent(reason));
            return;
        }
        _tcp = tcp;
        Connected = 1;
        OnConnected?.Invoke(this, EventArgs.Empty);
    }

    public void Disconnect()
    {
        if (Connected == 0) return;
        _tcp?.Dispose();
        _tcp = null;
        Connected = 0;
        OnDisconnected?.Invoke(this, new IMsTscAxEvents_OnDisconnectedEvent(LocalDisconnect));
    }

    public string GetErrorDescription(uint discReason, uint extendedReason) => discReason switch
    {
        HostNotFound => $"The remote computer \"{Server}\" could not be found.",
        ConnectionRefused => $"The remote computer \"{Server}\" refused the connection on port {AdvancedSettings9.RDPPort}.",
        ConnectionTimedOut => $"The remote computer \"{Server}\" could not be reached.",
        _ => $"Disconnected (code {discReason}).",
    };

    /// <summary>The stand-in has no remote session whose display could change.</summary>
    public void UpdateSessionDisplaySettings(uint desktopWidth, uint desktopHeight, uint physicalWidth,
        uint physicalHeight, uint orientation, uint desktopScaleFactor, uint deviceScaleFactor)
    {
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tcp?.Dispose();
        base.Dispose(disposing);
    }
}
