namespace Mrdp.Models;

/// <summary>A sidebar folder; folders nest, and every connection sits in one.</summary>
public class ConnectionGroup
{
    public string Name { get; set; } = "";
    public List<ConnectionGroup> SubGroups { get; set; } = new();
    public List<ConnectionProfile> Connections { get; set; } = new();
}
