namespace Mrdp.Models;

/// <summary>
/// Disconnected is the default value: controls that start from the default connect only from it,
/// and a session that never connected reads as Disconnected.
/// </summary>
public enum ConnectionStatus
{
    Disconnected,
    Idle,
    Connecting,
    Connected
}
