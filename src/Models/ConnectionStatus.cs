namespace Mrdp.Models;

/// <summary>
/// Disconnected is the default value: controls that start from the default connect only from it.
/// A session and the SSH terminal start Idle instead.
/// </summary>
public enum ConnectionStatus
{
    Disconnected,
    Idle,
    Connecting,
    Connected
}
