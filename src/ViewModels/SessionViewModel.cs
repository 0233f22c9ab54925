using CommunityToolkit.Mvvm.ComponentModel;
using Mrdp.Models;

namespace Mrdp.ViewModels;

/// <summary>One open session tab.</summary>
public partial class SessionViewModel : ObservableObject
{
    /// <summary>
    /// A new session starts Idle: the RDP and SSH controls connect only once visible, so it must
    /// not start behind the placeholder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlaceholder))]
    private ConnectionStatus _status = ConnectionStatus.Idle;

    [ObservableProperty]
    private string? _disconnectMessage;

    public SessionViewModel(ConnectionItemViewModel connection) => Connection = connection;

    public Guid Id { get; } = Guid.NewGuid();

    public ConnectionItemViewModel Connection { get; }

    /// <summary>A password typed at launch; the window hands it to the control and clears it.</summary>
    public string? TransientPassword { get; set; }

    public bool ShowPlaceholder => Status == ConnectionStatus.Disconnected;
}
