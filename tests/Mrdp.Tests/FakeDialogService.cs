/*
 * Replaces the dialog service in view-model tests. Each dialog call returns the answer property
 * the test set beforehand, and the two edit dialogs run a test-supplied function that may change
 * the passed object and returns OK or cancel. Every Message call is appended to Messages, so a
 * test can count or read what was shown.
 */
using Mrdp.Models;
using Mrdp.Services;

namespace Mrdp.Tests;

/// <summary>Answers every dialog as the test sets it and records the messages shown.</summary>
internal sealed class FakeDialogService : IDialogService
{
    /// <summary>
    /// Defaults to cancel, so a test that never sets it adds nothing.
    /// </summary>
    public Func<ConnectionProfile, bool> EditConnectionAnswer { get; set; } = _ => false;
    public Func<SavedCommand, bool> EditCommandAnswer { get; set; } = _ => false;
    public string? PromptAnswer { get; set; }
    public string? PasswordAnswer { get; set; }
    public bool ConfirmAnswer { get; set; } = true;
    public string? OpenFileAnswer { get; set; }
    public string? SaveFileAnswer { get; set; }
    public List<string> Messages { get; } = new();

    public bool EditConnection(ConnectionProfile profile, IReadOnlyList<ConnectionGroup> groups, bool isNew) =>
        EditConnectionAnswer(profile);

    public bool EditCommand(SavedCommand command, bool isNew) => EditCommandAnswer(command);
    public string? Prompt(string title, string label, string initial = "") => PromptAnswer;
    public string? PromptPassword(string title, string label) => PasswordAnswer;
    public bool Confirm(string title, string message) => ConfirmAnswer;
    public void Message(string title, string message) => Messages.Add(message);
    public string? SaveFile(string filter, string defaultName) => SaveFileAnswer;
    public string? OpenFile(string filter) => OpenFileAnswer;
    public void ShowDocument(string title, string documentFileName) { }
}
