using Mrdp.Models;

namespace Mrdp.Controls;

/// <summary>What the session host and the main window need from every session's control.</summary>
public interface ISessionControl
{
    ConnectionStatus Status { get; }

    event Action<ConnectionStatus>? StatusChanged;

    /// <summary>Code and message: -1 for a failed connect, 0 for a lost connection.</summary>
    event Action<int, string>? Disconnected;

    void Connect();

    void Disconnect();

    void FocusSession();

    void DisposeSession();
}
