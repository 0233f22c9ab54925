using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mrdp.Services.Database;

public enum DbNodeKind
{
    Database,
    Table,
    View,
    Column
}

/// <summary>An item of the object tree; its children load when it is first expanded.</summary>
public partial class DbNode : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    public DbNodeKind Kind { get; init; }

    /// <summary>What the tree shows: a table outside the default schema reads "schema.table".</summary>
    public string Name { get; init; } = "";

    /// <summary>The database a table, view or column belongs to.</summary>
    public string Database { get; init; } = "";

    /// <summary>Null where the engine has no schemas (MySQL).</summary>
    public string? Schema { get; init; }

    /// <summary>The table or view's own name, without schema.</summary>
    public string ObjectName { get; init; } = "";

    public ObservableCollection<DbNode> Children { get; } = new();

    public bool IsLoaded { get; set; }

    public bool IsLoading { get; set; }

    public bool CanExpand => Kind is DbNodeKind.Database or DbNodeKind.Table or DbNodeKind.View;

    public bool IsQueryable => Kind is DbNodeKind.Table or DbNodeKind.View;
}
