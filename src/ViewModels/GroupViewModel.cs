using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Mrdp.Models;

namespace Mrdp.ViewModels;

/// <summary>A sidebar folder over its saved <see cref="ConnectionGroup"/>.</summary>
public partial class GroupViewModel : ObservableObject
{
    private readonly ConnectionGroup _model;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _isDragOver;

    public GroupViewModel(ConnectionGroup model, GroupViewModel? parent)
    {
        _model = model;
        Parent = parent;
        _name = model.Name;
        foreach (var sub in model.SubGroups) SubGroups.Add(new GroupViewModel(sub, this));
        foreach (var profile in model.Connections) Connections.Add(new ConnectionItemViewModel(profile));
    }

    /// <summary>Null for a top-level folder.</summary>
    public GroupViewModel? Parent { get; set; }

    public ObservableCollection<GroupViewModel> SubGroups { get; } = new();

    public ObservableCollection<ConnectionItemViewModel> Connections { get; } = new();

    /// <summary>Whether other lies somewhere below this folder.</summary>
    public bool IsAncestorOf(GroupViewModel other)
    {
        for (var p = other.Parent; p != null; p = p.Parent)
            if (ReferenceEquals(p, this)) return true;
        return false;
    }

    /// <summary>Writes the folder's current contents, at every level, back into its model.</summary>
    public ConnectionGroup ToModel()
    {
        _model.Name = Name;
        _model.SubGroups = SubGroups.Select(g => g.ToModel()).ToList();
        _model.Connections = Connections.Select(c => c.Profile).ToList();
        return _model;
    }
}
