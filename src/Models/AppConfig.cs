namespace Mrdp.Models;

/// <summary>Everything the program keeps between starts.</summary>
public class AppConfig
{
    public bool SidebarCollapsed { get; set; }
    public List<ConnectionGroup> Groups { get; set; } = new();
    public List<SavedCommand> Commands { get; set; } = new();
}
