/*
 * Pairs one saved connection profile with a drag-over flag that raises change notifications, for
 * one sidebar row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mrdp.Models;

namespace Mrdp.ViewModels;

/// <summary>A connection row in the sidebar.</summary>
public partial class ConnectionItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isDragOver;

    public ConnectionItemViewModel(ConnectionProfile profile) => Profile = profile;

    public ConnectionProfile Profile { get; }
}
