using Mrdp.Models;

namespace Mrdp.Services;

/// <summary>The dialogs the view models open, kept behind an interface so tests can answer them.</summary>
public interface IDialogService
{
    bool EditConnection(ConnectionProfile profile, IReadOnlyList<ConnectionGroup> groups, bool isNew);
    bool EditCommand(SavedCommand command, bool isNew);
    string? Prompt(string title, string label, string initial = "");
    string? PromptPassword(string title, string label);
    bool Confirm(string title, string message);
    void Message(string title, string message);
    string? SaveFile(string filter, string defaultName);
    string? OpenFile(string filter);
    void ShowDocument(string title, string documentFileName);
}
