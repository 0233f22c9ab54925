/*
 * Tests what is loaded at start. A config store written with SaveNow or ScheduleSave must read
 * back through a new ConfigStore over the same folder, and a missing or broken settings file must
 * yield empty settings. A licence service whose cached file is unreadable must report no licence
 * and send no request. Each test uses its own temp folder.
 */
using Mrdp.Models;
using Mrdp.Services;

namespace Mrdp.Tests;

/// <summary>What the program loads at start: the settings and the cached licence.</summary>
public class StartupTests
{
    [Fact]
    public void SavedSettingsLoadAgainWithFoldersCommandsAndSidebarState()
    {
        var folder = TestServers.TempFolder();
        var store = new ConfigStore(folder);
        store.Load();
        store.Config.SidebarCollapsed = true;
        store.Config.Groups.Add(new ConnectionGroup
        {
            Name = "Servers",
            SubGroups = { new ConnectionGroup { Name = "Linux", Connections = { new ConnectionProfile
            {
                Name = "web", Protocol = ConnectionProtocol.Ssh, Host = "web.local", Port = 2200, Username = "ops",
                PrivateKeyPath = "/keys/id_ed25519", DisplayMode = DisplayMode.ScaleToFit,
            } } } },
        });
        store.Config.Commands.Add(new SavedCommand { Name = "uptime", CommandText = "uptime" });
        store.SaveNow();

        var reloaded = new ConfigStore(folder);
        reloaded.Load();

        Assert.True(reloaded.Config.SidebarCollapsed);
        // Three nested Single calls check the tree shape: one top folder, one subfolder and one
        // connection.
        var web = Assert.Single(Assert.Single(Assert.Single(reloaded.Config.Groups).SubGroups).Connections);
        Assert.Equal(("web", ConnectionProtocol.Ssh, "web.local", 2200, "ops", "/keys/id_ed25519", DisplayMode.ScaleToFit),
            (web.Name, web.Protocol, web.Host, web.Port, web.Username, web.PrivateKeyPath, web.DisplayMode));
        Assert.Equal("uptime", Assert.Single(reloaded.Config.Commands).CommandText);
    }

    [Fact]
    public void NoFileOrABrokenFileLoadsEmptySettings()
    {
        var folder = TestServers.TempFolder();
        var store = new ConfigStore(folder);
        store.Load();
        Assert.Empty(store.Config.Groups);
        Assert.False(store.Config.SidebarCollapsed);

        // A settings file that is not JSON must load as empty settings rather than throw.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ not json");
        store.Load();
        Assert.Empty(store.Config.Groups);
    }

    [Fact]
    public async Task ScheduledSaveIsWrittenShortlyAfterTheChange()
    {
        var folder = TestServers.TempFolder();
        var store = new ConfigStore(folder);
        store.Load();
        store.Config.SidebarCollapsed = true;
        store.ScheduleSave();

        var reloaded = new ConfigStore(folder);
        // The save runs later, so the test reloads every 100 ms for up to 50 tries, about five
        // seconds, until the flag appears.
        for (var i = 0; i < 50 && !reloaded.Config.SidebarCollapsed; i++)
        {
            await Task.Delay(100);
            reloaded.Load();
        }
        Assert.True(reloaded.Config.SidebarCollapsed);
    }

    [Fact]
    public async Task WithNothingCachedTheLicenceIsMissingAndRevalidationSendsNothing()
    {
        var folder = TestServers.TempFolder();
        var handler = new CountingHandler();
        // A file that isn't an entitlement counts as none.
        File.WriteAllText(Path.Combine(folder, "licence.json"), "garbage");
        // The HttpClient sends through the counting handler, so any request that revalidation made
        // would be counted.
        var licensing = new LicensingService(folder, new HttpClient(handler));
        licensing.Load();

        await licensing.RevalidateAsync();

        Assert.False(licensing.IsLicensed);
        Assert.Equal(0, handler.Requests);
    }

    /// <summary>
    /// Counts each request and then fails it as an offline network would, so no test reaches a real
    /// server.
    /// </summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests++;
            throw new HttpRequestException("no network in tests");
        }
    }
}
