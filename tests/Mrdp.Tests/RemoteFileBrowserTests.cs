/*
 * Runs RemoteFileBrowser against live SFTP and FTP servers on loopback, using profiles and the
 * password from TestServers. Each test connects and then checks one of three things: listing and
 * navigation, the error raised for a wrong password, or how the SSH host key is stored on first
 * login and refused once it changes. The constructor points the known-hosts file into a fresh temp
 * folder, so no saved key carries over between tests.
 */
using FluentFTP.Exceptions;
using Mrdp.Models;
using Mrdp.Services;
using Renci.SshNet.Common;

namespace Mrdp.Tests;

/// <summary>Against the sshd and FTP server that tests/run-tests.sh starts, whose home holds docs/ and readme.txt.</summary>
public class RemoteFileBrowserTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty known-hosts
    /// path.
    /// </summary>
    public RemoteFileBrowserTests() =>
        SshLogin.KnownHostsPath = Path.Combine(TestServers.TempFolder(), "known_hosts");

    [Theory]
    [InlineData(ConnectionProtocol.Sftp)]
    [InlineData(ConnectionProtocol.Ftp)]
    public void TheHomeFolderListsFoldersFirstAndOpensAndGoesUp(ConnectionProtocol protocol)
    {
        using var browser = new RemoteFileBrowser(TestServers.Profile(protocol), TestServers.Password);
        browser.Connect();
        var home = browser.CurrentPath;

        var entries = browser.List();
        // The user's shell dotfiles sit beside them.
        var visible = entries.Where(e => !e.Name.StartsWith('.')).ToList();
        Assert.Equal(new[] { ("docs", true), ("readme.txt", false) }, visible.Select(e => (e.Name, e.IsDirectory)));
        // The unfiltered list must also start with docs, so no dotfile sorts ahead of it.
        Assert.Equal("docs", entries[0].Name);
        Assert.Null(visible[0].Size);
        Assert.Equal("RDP Engine test file\n".Length, visible[1].Size);

        var inside = browser.Open("docs");
        Assert.Equal("notes.txt", Assert.Single(inside).Name);
        Assert.Equal(home.TrimEnd('/') + "/docs", browser.CurrentPath);

        Assert.Equal(entries, browser.Up());
        Assert.Equal(home, browser.CurrentPath);
    }

    [Theory]
    [InlineData(ConnectionProtocol.Sftp, typeof(SshAuthenticationException), "Permission denied")]
    [InlineData(ConnectionProtocol.Ftp, typeof(FtpAuthenticationException), "Authentication failed")]
    public void AWrongPasswordFailsWithTheServersMessage(ConnectionProtocol protocol, Type expected, string message)
    {
        using var browser = new RemoteFileBrowser(TestServers.Profile(protocol), "wrong password");

        var error = Assert.Throws(expected, browser.Connect);

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void TheHostKeyIsSavedOnTheFirstLoginAndADifferentKeyIsRefused()
    {
        var profile = TestServers.Profile(ConnectionProtocol.Sftp);
        using (var first = new RemoteFileBrowser(profile, TestServers.Password))
            first.Connect();
        // The saved line is split on spaces: the first field is the host written as [host]:port
        // and the second is the key type.
        var saved = Assert.Single(File.ReadAllLines(SshLogin.KnownHostsPath)).Split(' ');
        Assert.Equal($"[{profile.Host}]:{profile.Port}", saved[0]);

        // The same server and key type with another key.
        var otherKey = Convert.ToBase64String(new byte[51]);
        // Keeps the host and key type but writes a different key, so the second login must reject
        // the server's real key.
        File.WriteAllText(SshLogin.KnownHostsPath, $"{saved[0]} {saved[1]} {otherKey}\n");
        using var second = new RemoteFileBrowser(profile, TestServers.Password);

        var error = Assert.Throws<SshConnectionException>(second.Connect);
        // A refused key must leave the browser disconnected rather than half open.
        Assert.False(second.IsConnected);
        Assert.Contains("host key", error.Message, StringComparison.OrdinalIgnoreCase);
    }
}
