namespace Mrdp.Models;

/// <summary>A command that can be sent to the active SSH session.</summary>
public class SavedCommand
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string CommandText { get; set; } = "";
}
