/*
 * Tests MainViewModel's sidebar operations over a config store in a temp folder. The store is
 * seeded with top-level folders A, B and C; A holds a1 to a3 and a subfolder A1, which holds x.
 * Moves use target indexes worked out the way the window's drop handlers compute them. The other
 * tests drive the folder and saved-command commands with canned answers from the fake dialogs,
 * then check both the view-model tree and the store's config.
 */
using System.Collections.Specialized;
using Mrdp.Models;
using Mrdp.Services;
using Mrdp.ViewModels;

namespace Mrdp.Tests;

/// <summary>The sidebar as MainWindow drives it: indexes are computed as its drop handlers do.</summary>
public class SidebarTests
{
    private readonly string _folder = TestServers.TempFolder();
    private readonly FakeDialogService _dialogs = new();
    private readonly ConfigStore _store;
    private readonly MainViewModel _vm;

    public SidebarTests()
    {
        _store = new ConfigStore(_folder);
        _store.Load();
        _store.Config.Groups.Add(Folder("A", new[] { "a1", "a2", "a3" }, Folder("A1", new[] { "x" })));
        _store.Config.Groups.Add(Folder("B", new[] { "b1" }));
        _store.Config.Groups.Add(Folder("C", Array.Empty<string>()));
        // The groups are added to the config before the view model is built, so the view model
        // starts from this tree.
        _vm = new MainViewModel(_store, _dialogs, new LicensingService(_folder));
    }

    private static ConnectionGroup Folder(string name, string[] connections, params ConnectionGroup[] subGroups) => new()
    {
        Name = name,
        Connections = connections.Select(c => new ConnectionProfile { Name = c, Host = c }).ToList(),
        SubGroups = subGroups.ToList(),
    };

    /// <summary>
    /// Searches only top-level groups and their direct children, which covers the two levels seeded
    /// here; Single throws if a name appears twice.
    /// </summary>
    private GroupViewModel Group(string name) => _vm.Groups.Concat(_vm.Groups.SelectMany(g => g.SubGroups)).Single(g => g.Name == name);

    private ConnectionItemViewModel Conn(GroupViewModel folder, string name) => folder.Connections.Single(c => c.Profile.Name == name);

    private static string Names(GroupViewModel folder) => string.Join(",", folder.Connections.Select(c => c.Profile.Name));

    private string TopLevel() => string.Join(",", _vm.Groups.Select(g => g.Name));

    [Fact]
    public void ConnectionMovesWithinAFolderLandWhereTheDropShowed()
    {
        var a = Group("A");
        // Dropped on the lower half of a3 (index 2), so after it: index 3.
        _vm.MoveConnection(Conn(a, "a1"), a, 3);
        Assert.Equal("a2,a3,a1", Names(a));
        // Dropped on the upper half of a2 (index 0), so before it.
        _vm.MoveConnection(Conn(a, "a1"), a, 0);
        Assert.Equal("a1,a2,a3", Names(a));
        // Dropped on the upper half of a3: a move down by one.
        _vm.MoveConnection(Conn(a, "a1"), a, 2);
        Assert.Equal("a2,a1,a3", Names(a));
    }

    [Fact]
    public void ConnectionMovesAcrossFoldersInsertAtTheIndexOrAppend()
    {
        var a = Group("A");
        var b = Group("B");
        _vm.MoveConnection(Conn(a, "a2"), b, 0);
        // With no index, the connection is appended to the target folder, here after x.
        _vm.MoveConnection(Conn(a, "a3"), Group("A1"));
        Assert.Equal("a1", Names(a));
        Assert.Equal("a2,b1", Names(b));
        Assert.Equal("x,a3", Names(Group("A1")));
        // GroupOf must report the subfolder that the moved connection now sits in.
        Assert.Same(Group("A1"), _vm.GroupOf(Group("A1").Connections[1]));
    }

    [Fact]
    public void FoldersMoveBetweenLevelsButNeverBelowThemselves()
    {
        var a = Group("A");
        var a1 = Group("A1");
        Assert.True(a.IsAncestorOf(a1));
        Assert.False(a1.IsAncestorOf(a));
        Assert.False(a.IsAncestorOf(Group("B")));

        // A dropped after C (index 2 + 1) while still at index 0.
        _vm.MoveGroup(a, null, 3);
        Assert.Equal("B,C,A", TopLevel());

        _vm.MoveGroup(a1, null, 0);
        Assert.Null(a1.Parent);
        Assert.Equal("A1,B,C,A", TopLevel());

        _vm.MoveGroup(Group("B"), a1);
        Assert.Same(a1, Group("B").Parent);
        Assert.True(a1.IsAncestorOf(Group("B")));

        // Moving A1 into B, which is now inside A1, and moving A1 into itself are both refused.
        // The top level therefore stays A1,C,A, with B still under A1.
        _vm.MoveGroup(a1, Group("B"));
        _vm.MoveGroup(a1, a1);
        Assert.Equal("A1,C,A", TopLevel());
    }

    [Fact]
    public void TheTreeAfterMovesComesBackAfterASaveAndALoad()
    {
        _vm.MoveGroup(Group("A1"), Group("B"));
        _vm.MoveConnection(Conn(Group("A"), "a3"), Group("B"), 0);
        _vm.MoveGroup(Group("C"), null, 0);
        // SaveNow writes at once, so the second store reads the moved tree straight away.
        _store.SaveNow();

        var store = new ConfigStore(_folder);
        store.Load();
        var reloaded = new MainViewModel(store, _dialogs, new LicensingService(_folder));

        // A new store and view model over the same folder must rebuild the order, the contents and
        // the Parent links from the saved file.
        Assert.Equal("C,A,B", string.Join(",", reloaded.Groups.Select(g => g.Name)));
        var b = reloaded.Groups[2];
        Assert.Equal("a3,b1", Names(b));
        var a1 = Assert.Single(b.SubGroups);
        Assert.Same(b, a1.Parent);
        Assert.Equal("x", Names(a1));
    }

    [Fact]
    public void NewConnectionJoinsTheFolderOnlyOnOk()
    {
        var c = Group("C");
        // The editor changes the profile even when cancelled; only OK may add it to the folder and
        // to the config.
        _dialogs.EditConnectionAnswer = p => { p.Name = "cancelled"; return false; };
        _vm.NewConnectionCommand.Execute(c);
        Assert.Empty(c.Connections);

        _dialogs.EditConnectionAnswer = p => { p.Name = "kept"; return true; };
        _vm.NewConnectionCommand.Execute(c);
        Assert.Equal("kept", Names(c));
        // Groups[2] in the config is C, so this checks that the view model writes through to the
        // stored model.
        Assert.Equal("kept", _store.Config.Groups[2].Connections.Single().Name);
    }

    [Fact]
    public void SavedCommandsJoinOnOkAreEditedInPlaceAndGoOnlyAfterConfirmation()
    {
        _dialogs.EditCommandAnswer = c => { c.CommandText = "ignored"; return false; };
        _vm.NewCommandCommand.Execute(null);
        Assert.Empty(_vm.Commands);

        foreach (var text in new[] { "uptime", "df -h" })
        {
            _dialogs.EditCommandAnswer = c => { c.CommandText = c.Name = text; return true; };
            _vm.NewCommandCommand.Execute(null);
        }
        var actions = new List<NotifyCollectionChangedAction>();
        _vm.Commands.CollectionChanged += (_, e) => actions.Add(e.Action);
        _dialogs.EditCommandAnswer = c => { c.Name = "load"; return true; };
        // Editing changes the command object in place, so both its list position and the config
        // order stay the same.
        _vm.EditCommandCommand.Execute(_vm.Commands[0]);
        // A Replace with the same item would leave the list showing the old name.
        Assert.DoesNotContain(NotifyCollectionChangedAction.Replace, actions);
        Assert.Equal(new[] { "load", "df -h" }, _store.Config.Commands.Select(c => c.Name));

        _dialogs.ConfirmAnswer = false;
        _vm.DeleteCommandCommand.Execute(_vm.Commands[0]);
        Assert.Equal(2, _vm.Commands.Count);
        _dialogs.ConfirmAnswer = true;
        _vm.DeleteCommandCommand.Execute(_vm.Commands[0]);
        Assert.Equal("df -h", Assert.Single(_store.Config.Commands).Name);
    }

    [Fact]
    public void FolderNamesIgnoreAnEmptyOrCancelledAnswer()
    {
        var b = Group("B");
        _dialogs.PromptAnswer = null;
        _vm.RenameFolderCommand.Execute(b);
        // A blank answer counts as no answer too, and NewFolder with no parent adds nothing when
        // the prompt gives nothing usable.
        _dialogs.PromptAnswer = "  ";
        _vm.RenameFolderCommand.Execute(b);
        _vm.NewFolderCommand.Execute(null);
        Assert.Equal("B", b.Name);
        Assert.Equal(3, _vm.Groups.Count);

        _dialogs.PromptAnswer = "Backups";
        _vm.RenameFolderCommand.Execute(b);
        // With a parent given, NewFolder adds the new folder inside B, so Groups[1] is the renamed
        // B holding one subfolder.
        _vm.NewFolderCommand.Execute(b);
        Assert.Equal("Backups", _store.Config.Groups[1].Name);
        Assert.Equal("Backups", Assert.Single(_store.Config.Groups[1].SubGroups).Name);
    }

    [Fact]
    public void DeletingAFolderTakesItsContentsAfterConfirmation()
    {
        var a = Group("A");
        _dialogs.ConfirmAnswer = false;
        _vm.DeleteFolderCommand.Execute(a);
        Assert.Equal(3, _vm.Groups.Count);

        _dialogs.ConfirmAnswer = true;
        _vm.DeleteFolderCommand.Execute(a);
        Assert.Equal("B,C", TopLevel());
        // The config must lose the folder as well, not only the sidebar.
        Assert.DoesNotContain(_store.Config.Groups, g => g.Name == "A");
    }

    [Fact]
    public void ExportedFoldersImportAgainAndAnUnreadableFileChangesNothing()
    {
        var path = Path.Combine(_folder, "export.json");
        _dialogs.SaveFileAnswer = path;
        _vm.ExportCommand.Execute(null);

        _dialogs.OpenFileAnswer = Path.Combine(_folder, "missing.json");
        // A file that cannot be read reports one message through the dialogs and changes no
        // folder.
        _vm.ImportCommand.Execute(null);
        Assert.Single(_dialogs.Messages);
        Assert.Equal(3, _vm.Groups.Count);

        _dialogs.OpenFileAnswer = path;
        _vm.ImportCommand.Execute(null);
        // Import appends the exported folders, subfolders included, after the existing ones rather
        // than replacing them.
        Assert.Equal("A,B,C,A,B,C", TopLevel());
        Assert.Equal("x", Names(_vm.Groups[3].SubGroups[0]));
    }
}
