/*
 * Implements IDialogService with WPF windows and the Win32 file dialogs, each shown modally and
 * owned by the window passed to the constructor. Prompt, Confirm and Message all reuse
 * PromptDialog, toggling its input box and Cancel button. Methods that return a string give null
 * when the dialog is not accepted, and the editors report acceptance as a bool.
 */
using Microsoft.Win32;
using Mrdp.Models;
using Mrdp.Services;
using Mrdp.ViewModels;

namespace Mrdp.Views;

public class DialogService : IDialogService
{
    /// <summary>
    /// Null is accepted. The windows then open with no Owner.
    /// </summary>
    private readonly System.Windows.Window? _owner;

    public DialogService(System.Windows.Window? owner) => _owner = owner;

    public bool EditConnection(ConnectionProfile profile, IReadOnlyList<ConnectionGroup> groups, bool isNew)
    {
        // The bool result tells the caller whether the editor closed through a successful save.
        var vm = new ConnectionEditorViewModel(profile, groups, isNew);
        var window = new ConnectionEditorWindow(vm) { Owner = _owner };
        return window.ShowDialog() == true;
    }

    public bool EditCommand(SavedCommand command, bool isNew)
    {
        var window = new CommandEditorWindow(command, isNew) { Owner = _owner };
        return window.ShowDialog() == true;
    }

    public string? Prompt(string title, string label, string initial = "")
    {
        var d = new PromptDialog(title, label, initial) { Owner = _owner };
        // A dismissed dialog yields null, which callers can tell apart from an accepted empty
        // string.
        return d.ShowDialog() == true ? d.InputText : null;
    }

    public string? PromptPassword(string title, string label)
    {
        var d = new PromptDialog(title, label, "", isPassword: true) { Owner = _owner };
        return d.ShowDialog() == true ? d.InputText : null;
    }

    public bool Confirm(string title, string message)
    {
        var d = new PromptDialog(title, message, "", isPassword: false,
            showInput: false, showCancel: true) { Owner = _owner };
        return d.ShowDialog() == true;
    }

    public void Message(string title, string message)
    {
        var d = new PromptDialog(title, message, "", isPassword: false,
            showInput: false, showCancel: false) { Owner = _owner };
        // The result is ignored because the dialog is built without a Cancel button.
        d.ShowDialog();
    }

    public string? SaveFile(string filter, string defaultName)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = defaultName };
        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public string? OpenFile(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public void ShowDocument(string title, string documentFileName)
        => new DocumentWindow(title, documentFileName) { Owner = _owner }.ShowDialog();
}
