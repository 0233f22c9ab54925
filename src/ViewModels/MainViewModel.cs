/*
 * Keeps the sidebar as observable trees of folder view models and a list of saved commands, built
 * from the store's config at construction, plus the list of open session tabs. Each sidebar change
 * edits these collections first, then Save rebuilds the model groups through ToModel and hands
 * them to the store. The create and edit commands act only when the dialog returns true, and
 * deletions only after a confirmation. Connect checks the licence, may ask for a password and
 * opens a new active session. Reconnect and Run only raise events for the window to act on.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mrdp.Models;
using Mrdp.Services;

namespace Mrdp.ViewModels;

/// <summary>
/// The sidebar's folders and saved commands, and the open sessions. Every change to the sidebar is
/// written back into the settings and saved shortly after.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A file-dialog filter in the "description|pattern" form, shared by export and import.
    /// </summary>
    private const string JsonFilter = "Connection files (*.json)|*.json";

    /// <summary>
    /// The store owns the Config object whose lists Save replaces.
    /// </summary>
    private readonly ConfigStore _store;
    private readonly IDialogService _dialogs;
    private readonly LicensingService _licensing;

    /// <summary>
    /// Set by Connect to each new session and by Close to a neighbour, or null once no session is
    /// open.
    /// </summary>
    [ObservableProperty]
    private SessionViewModel? _activeSession;

    public MainViewModel(ConfigStore store, IDialogService dialogs, LicensingService licensing)
    {
        _store = store;
        _dialogs = dialogs;
        _licensing = licensing;
        // Top-level folders get a null parent; the GroupViewModel constructor builds the
        // subfolders and rows below.
        foreach (var group in store.Config.Groups) Groups.Add(new GroupViewModel(group, null));
        // The list holds the config's own command objects, so a dialog edit changes the stored
        // command itself.
        foreach (var command in store.Config.Commands) Commands.Add(command);
    }

    public ObservableCollection<GroupViewModel> Groups { get; } = new();

    public ObservableCollection<SavedCommand> Commands { get; } = new();

    public ObservableCollection<SessionViewModel> Sessions { get; } = new();

    /// <summary>
    /// The view model holds no connection code; the window subscribes to these events and does the
    /// work.
    /// </summary>
    public event Action<SessionViewModel>? ReconnectRequested;

    public event Action<SessionViewModel, string>? RunCommandRequested;

    // ---------------- folders and connections ----------------

    public GroupViewModel? GroupOf(ConnectionItemViewModel connection) =>
        AllGroups(Groups).FirstOrDefault(g => g.Connections.Contains(connection));

    /// <summary>
    /// Depth-first with each folder before its subfolders: A containing B, beside C, gives A, B, C.
    /// </summary>
    private static IEnumerable<GroupViewModel> AllGroups(IEnumerable<GroupViewModel> groups) =>
        groups.SelectMany(g => AllGroups(g.SubGroups).Prepend(g));

    /// <summary>
    /// The index is a position in the target list counted before the connection leaves its old
    /// place, as the window computes it from the drop; no index appends.
    /// </summary>
    public void MoveConnection(ConnectionItemViewModel connection, GroupViewModel folder, int? index = null)
    {
        var from = GroupOf(connection);
        // A row found in no folder is neither moved nor saved.
        if (from == null) return;
        MoveItem(connection, from.Connections, folder.Connections, index);
        Save();
    }

    /// <summary>A null parent is the top level; a folder never moves into itself or below itself.</summary>
    public void MoveGroup(GroupViewModel group, GroupViewModel? parent, int? index = null)
    {
        // Moving a folder into itself or one of its descendants would cut the subtree off into a
        // cycle.
        if (parent != null && (ReferenceEquals(parent, group) || group.IsAncestorOf(parent))) return;
        // The source list comes from the old Parent, so the list is chosen before Parent changes.
        MoveItem(group, group.Parent?.SubGroups ?? Groups, parent?.SubGroups ?? Groups, index);
        // Later moves, deletes and IsAncestorOf checks read this parent to find the folder's list.
        group.Parent = parent;
        Save();
    }

    /// <summary>
    /// The item must be in from; from and to may be the same list.
    /// </summary>
    private static void MoveItem<T>(T item, ObservableCollection<T> from, ObservableCollection<T> to, int? index)
    {
        int oldIndex = from.IndexOf(item);
        int target = index ?? to.Count;
        // Within one list, the item's own removal shifts every later position up by one.
        if (ReferenceEquals(from, to) && oldIndex < target) target--;
        // In [a,b,c,d], moving a to 3 (before d) makes target 2, so after removal [b,c,d] it lands
        // as [b,c,a,d].
        from.RemoveAt(oldIndex);
        // The clamp turns an index past the end into an append and a negative one into the front.
        to.Insert(Math.Clamp(target, 0, to.Count), item);
    }

    [RelayCommand]
    private void NewConnection(GroupViewModel folder)
    {
        // ModelGroups also writes the current folder state into the model groups, which the dialog
        // receives.
        var profile = new ConnectionProfile();
        // The profile joins the folder only on OK.
        if (!_dialogs.EditConnection(profile, ModelGroups(), isNew: true)) return;
        folder.Connections.Add(new ConnectionItemViewModel(profile));
        Save();
    }

    [RelayCommand]
    private void EditConnection(ConnectionItemViewModel connection)
    {
        // The dialog edits connection.Profile in place, and the row holds that same object, so no
        // row is replaced.
        if (!_dialogs.EditConnection(connection.Profile, ModelGroups(), isNew: false)) return;
        Save();
    }

    [RelayCommand]
    private void DeleteConnection(ConnectionItemViewModel connection)
    {
        if (!_dialogs.Confirm("Delete connection", $"Delete \"{connection.Profile.Name}\"?")) return;
        // Save runs even when the row is in no folder.
        GroupOf(connection)?.Connections.Remove(connection);
        Save();
    }

    /// <summary>A null parent makes a top-level folder.</summary>
    [RelayCommand]
    private void NewFolder(GroupViewModel? parent)
    {
        // Prompt gives null on cancel; a blank or whitespace-only name trims to empty and makes no
        // folder.
        var name = _dialogs.Prompt("New folder", "Folder name:")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        (parent?.SubGroups ?? Groups).Add(new GroupViewModel(new ConnectionGroup { Name = name }, parent));
        Save();
    }

    [RelayCommand]
    private void RenameFolder(GroupViewModel folder)
    {
        var name = _dialogs.Prompt("Rename folder", "Folder name:", folder.Name)?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // Only the view model changes here; ToModel copies the name into the model during Save.
        folder.Name = name;
        Save();
    }

    [RelayCommand]
    private void DeleteFolder(GroupViewModel folder)
    {
        if (!_dialogs.Confirm("Delete folder", $"Delete \"{folder.Name}\" and everything in it?")) return;
        (folder.Parent?.SubGroups ?? Groups).Remove(folder);
        // The removed folder's subtree is no longer reached by ToModel, so its contents leave the
        // saved groups.
        Save();
    }

    [RelayCommand]
    private void Export()
    {
        var path = _dialogs.SaveFile(JsonFilter, "connections.json");
        if (path == null) return;
        // Only the folders are exported; saved commands are not included.
        File.WriteAllText(path, JsonSerializer.Serialize(ModelGroups(), ConfigStore.JsonOptions));
    }

    [RelayCommand]
    private void Import()
    {
        var path = _dialogs.OpenFile(JsonFilter);
        if (path == null) return;
        List<ConnectionGroup>? groups;
        try
        {
            // Only read and JSON errors become a message; other exceptions pass on to the caller.
            groups = JsonSerializer.Deserialize<List<ConnectionGroup>>(File.ReadAllText(path), ConfigStore.JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _dialogs.Message("Import", $"The file could not be read: {ex.Message}");
            return;
        }
        // Imported folders are appended at the top level beside the existing ones; a file holding
        // JSON null adds nothing.
        foreach (var group in groups ?? new List<ConnectionGroup>()) Groups.Add(new GroupViewModel(group, null));
        Save();
    }

    [RelayCommand]
    private void ShowShortcuts() => _dialogs.ShowDocument("Keyboard shortcuts", "Shortcuts.txt");

    /// <summary>
    /// Besides building the list, ToModel writes each folder's name and children back into its
    /// shared model.
    /// </summary>
    private List<ConnectionGroup> ModelGroups() => Groups.Select(g => g.ToModel()).ToList();

    private void Save()
    {
        // Both lists are replaced with fresh copies, so the config holds the current order.
        _store.Config.Groups = ModelGroups();
        _store.Config.Commands = Commands.ToList();
        _store.ScheduleSave();
    }

    // ---------------- sessions ----------------

    [RelayCommand]
    public void Connect(ConnectionItemViewModel connection)
    {
        // The licence check comes before any prompt, so no password is asked for without a
        // licence.
        if (!_licensing.IsLicensed)
        {
            _dialogs.Message("Licence required",
                "RDP Engine is not licensed on this computer, so no session can be opened.");
            return;
        }

        var profile = connection.Profile;
        // Stays null when a saved password decrypts or a key file is set.
        string? password = null;
        // The RDP client asks for credentials itself.
        if (profile.Protocol != ConnectionProtocol.Rdp && PasswordProtector.Unprotect(profile.EncryptedPassword) == null
            && string.IsNullOrWhiteSpace(profile.PrivateKeyPath))
        {
            password = _dialogs.PromptPassword(profile.Name, $"Password for {profile.Username}@{profile.Host}:");
            // Cancelling the prompt opens no session.
            if (password == null) return;
        }

        var session = new SessionViewModel(connection) { TransientPassword = password };
        Sessions.Add(session);
        // Every new session becomes the active tab.
        ActiveSession = session;
    }

    [RelayCommand]
    public void Close(SessionViewModel session)
    {
        int index = Sessions.IndexOf(session);
        // A session not in the list is ignored.
        if (index < 0) return;
        // Read before the removal, which may already clear a bound selection.
        bool wasActive = ReferenceEquals(ActiveSession, session);
        Sessions.RemoveAt(index);
        // With [s0,s1,s2], closing active s1 picks index min(1,1), now s2; closing s2 picks
        // min(2,1), which is s1.
        if (wasActive)
            ActiveSession = Sessions.Count == 0 ? null : Sessions[Math.Min(index, Sessions.Count - 1)];
    }

    /// <summary>
    /// With no subscriber, the event is skipped and nothing happens.
    /// </summary>
    [RelayCommand]
    public void Reconnect(SessionViewModel session) => ReconnectRequested?.Invoke(session);

    // ---------------- saved commands ----------------

    [RelayCommand]
    private void NewCommand()
    {
        var command = new SavedCommand();
        if (!_dialogs.EditCommand(command, isNew: true)) return;
        Commands.Add(command);
        Save();
    }

    [RelayCommand]
    private void EditCommand(SavedCommand command)
    {
        // The dialog edits the command object in place; the rest only refreshes its row.
        if (!_dialogs.EditCommand(command, isNew: false)) return;
        // A replace with the same item would keep the old row; removing and inserting it again
        // redraws it with the edited name.
        int index = Commands.IndexOf(command);
        if (index >= 0)
        {
            Commands.RemoveAt(index);
            Commands.Insert(index, command);
        }
        // Save runs even if the command was not in the list.
        Save();
    }

    [RelayCommand]
    private void DeleteCommand(SavedCommand command)
    {
        if (!_dialogs.Confirm("Delete command", $"Delete \"{command.Name}\"?")) return;
        Commands.Remove(command);
        Save();
    }

    /// <summary>Sends the command's text to the active session.</summary>
    [RelayCommand]
    public void Run(SavedCommand command)
    {
        // With no active session, nothing is sent.
        if (ActiveSession is { } session) RunCommandRequested?.Invoke(session, command.CommandText);
    }
}
