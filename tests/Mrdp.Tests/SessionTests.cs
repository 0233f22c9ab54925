/*
 * Tests MainViewModel's session handling: a connect attempt with no licence, closing tabs, and
 * passing run and reconnect requests to the window through events. It also covers the placeholder
 * shown while disconnected and the connection editor's URL parsing and apply rules. Each test
 * builds a view model over a fresh, empty temp folder with the fake dialogs. Because no licence is
 * present, Open adds SessionViewModels straight into Sessions instead of going through
 * ConnectCommand.
 */
using System.ComponentModel;
using Mrdp.Models;
using Mrdp.Services;
using Mrdp.ViewModels;

namespace Mrdp.Tests;

/// <summary>
/// Sessions as MainWindow sees them. No licence exists here, so the tests that need open sessions
/// add them to Sessions themselves, behind the licence check.
/// </summary>
public class SessionTests
{
    private readonly FakeDialogService _dialogs = new();
    private readonly MainViewModel _vm;
    /// <summary>
    /// One Postgres profile is shared by every session the tests open, so sessions can only be told
    /// apart by reference, which is why the tests use Assert.Same.
    /// </summary>
    private readonly ConnectionItemViewModel _connection = new(new ConnectionProfile { Name = "db", Protocol = ConnectionProtocol.Postgres });

    public SessionTests()
    {
        var folder = TestServers.TempFolder();
        var store = new ConfigStore(folder);
        store.Load();
        _vm = new MainViewModel(store, _dialogs, new LicensingService(folder));
    }

    private SessionViewModel[] Open(int count)
    {
        var sessions = Enumerable.Range(0, count).Select(_ => new SessionViewModel(_connection)).ToArray();
        foreach (var session in sessions) _vm.Sessions.Add(session);
        return sessions;
    }

    [Fact]
    public void UnlicensedConnectShowsTheMessageAndOpensNothing()
    {
        // A password answer is set so that a missing password is not what stops the connect.
        _dialogs.PasswordAnswer = "secret";
        _vm.ConnectCommand.Execute(_connection);

        Assert.Single(_dialogs.Messages);
        Assert.Empty(_vm.Sessions);
        Assert.Null(_vm.ActiveSession);
    }

    [Fact]
    public void ClosingTheActiveSessionMovesToANeighbour()
    {
        var s = Open(3);
        _vm.ActiveSession = s[1];
        // Closing the middle of three sessions selects the one after it. Closing the last one then
        // falls back to the one before it, and closing an inactive session keeps the current
        // selection.
        _vm.CloseCommand.Execute(s[1]);
        Assert.Same(s[2], _vm.ActiveSession);

        _vm.CloseCommand.Execute(s[2]);
        Assert.Same(s[0], _vm.ActiveSession);

        var other = Open(1)[0];
        _vm.CloseCommand.Execute(other);
        Assert.Same(s[0], _vm.ActiveSession);

        _vm.CloseCommand.Execute(s[0]);
        Assert.Null(_vm.ActiveSession);
        Assert.Empty(_vm.Sessions);
    }

    [Fact]
    public void RunAndReconnectReachTheWindowWithTheirSession()
    {
        var s = Open(2);
        _vm.ActiveSession = s[1];
        (SessionViewModel, string)? ran = null;
        SessionViewModel? reconnected = null;
        // The handlers record what the window would receive. RunCommand goes to the active session
        // s[1], while ReconnectCommand carries the session it was executed with.
        _vm.RunCommandRequested += (session, text) => ran = (session, text);
        _vm.ReconnectRequested += session => reconnected = session;

        _vm.RunCommand.Execute(new SavedCommand { Name = "disk", CommandText = "df -h" });
        _vm.ReconnectCommand.Execute(s[0]);

        Assert.Equal((s[1], "df -h"), ran);
        Assert.Same(s[0], reconnected);
    }

    [Fact]
    public void ThePlaceholderShowsExactlyWhileDisconnected()
    {
        var session = new SessionViewModel(_connection);
        var changed = new List<string?>();
        ((INotifyPropertyChanged)session).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        Assert.False(session.ShowPlaceholder);

        session.Status = ConnectionStatus.Disconnected;
        Assert.True(session.ShowPlaceholder);
        // Setting Status must also raise PropertyChanged for ShowPlaceholder, or a bound view
        // would not update.
        Assert.Contains(nameof(SessionViewModel.ShowPlaceholder), changed);

        session.Status = ConnectionStatus.Connecting;
        Assert.False(session.ShowPlaceholder);
    }

    [Theory]
    [InlineData("ssh://root@web.local:2222", ConnectionProtocol.Ssh, "root", "web.local", 2222, "")]
    [InlineData("postgres://bob@db.local/sales", ConnectionProtocol.Postgres, "bob", "db.local", 5432, "sales")]
    [InlineData("ftp://files.local", ConnectionProtocol.Ftp, "", "files.local", 21, "")]
    [InlineData("mssql://sa:pw@sql.local:1444/master", ConnectionProtocol.SqlServer, "sa", "sql.local", 1444, "master")]
    public void APastedUrlFillsTheEditor(string url, ConnectionProtocol protocol, string user, string host, int port, string database)
    {
        // The scheme selects the protocol, and its default port applies when no port is given:
        // postgres gives 5432 and ftp gives 21. User, host, port and path fill their fields, and
        // the mssql case shows that a password in the URL does not end up in the username.
        var editor = new ConnectionEditorViewModel(new ConnectionProfile(), Array.Empty<ConnectionGroup>(), isNew: true);

        Assert.True(editor.ApplyHostUrl(url));
        Assert.Equal((protocol, user, host, port, database),
            (editor.Protocol, editor.Username, editor.Host, editor.Port, editor.Database));
    }

    [Fact]
    public void TheEditorRefusesUnknownSchemesAndWritesTheProfileOnlyWithAHost()
    {
        var profile = new ConnectionProfile { Name = "old", Host = "old.local" };
        var editor = new ConnectionEditorViewModel(profile, Array.Empty<ConnectionGroup>(), isNew: false);

        // An unknown scheme returns false and leaves the fields as they were.
        Assert.False(editor.ApplyHostUrl("gopher://old.example"));
        Assert.Equal("old.local", editor.Host);

        editor.Host = "  ";
        // A blank host makes TryApply fail without writing to the profile. With a host it writes
        // through, and a new profile with no name takes the host as its name.
        Assert.False(editor.TryApply(""));
        Assert.Equal("old.local", profile.Host);

        editor.Host = "new.local";
        Assert.True(editor.TryApply(""));
        Assert.Equal(("old", "new.local"), (profile.Name, profile.Host));

        var fresh = new ConnectionProfile();
        var creator = new ConnectionEditorViewModel(fresh, Array.Empty<ConnectionGroup>(), isNew: true) { Host = "fresh.local" };
        Assert.True(creator.TryApply(""));
        Assert.Equal("fresh.local", fresh.Name);
    }
}
