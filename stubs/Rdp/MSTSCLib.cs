// STAND-IN: replaces the MSTSCLib COM interop of Windows' RDP ActiveX client (mstscax.dll), which
// no package registry serves. It holds only the settings and event types that RdpSessionControl
// uses, as plain property bags; it connects to nothing and draws no remote desktop.
namespace MSTSCLib;

/// <summary>Stand-in for the client's advanced settings; keeps what it is given.</summary>
public class MsRdpClientAdvancedSettings
{
    public int RDPPort { get; set; } = 3389;
    public bool EnableCredSspSupport { get; set; }
    public bool SmartSizing { get; set; }
    public uint AuthenticationLevel { get; set; }
    public int ContainerHandledFullScreen { get; set; }
    public bool EnableAutoReconnect { get; set; }
    public bool RedirectClipboard { get; set; }

    /// <summary>Write-only, as in the real client: the password is never read back.</summary>
    public string ClearTextPassword { set { } }
}

/// <summary>Stand-in for the client's secured settings.</summary>
public class MsRdpClientSecuredSettings
{
    public int KeyboardHookMode { get; set; }
}

/// <summary>Arguments of the OnDisconnected event: the reason code.</summary>
public class IMsTscAxEvents_OnDisconnectedEvent
{
    public int discReason;

    public IMsTscAxEvents_OnDisconnectedEvent(int discReason) => this.discReason = discReason;
}
