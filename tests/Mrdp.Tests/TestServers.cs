/*
 * Supplies connection settings for the loopback test servers. The user, the password and the SFTP
 * and FTP ports come from environment variables when these are set, and otherwise from built-in
 * values. TempFolder gives each caller a new, uniquely named folder.
 */
using Mrdp.Models;

namespace Mrdp.Tests;

/// <summary>The loopback servers and the user that tests/run-tests.sh sets up.</summary>
internal static class TestServers
{
    public const string Host = "127.0.0.1";

    public static string User => Environment.GetEnvironmentVariable("MRDP_TEST_USER") ?? "mrdptest";

    public static string Password => Environment.GetEnvironmentVariable("MRDP_TEST_PASSWORD") ?? "mrdp-test-pw";

    /// <summary>
    /// Any protocol other than SFTP or FTP gets a database profile on that protocol's default port.
    /// </summary>
    public static ConnectionProfile Profile(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Sftp => new() { Protocol = protocol, Host = Host, Username = User, Port = Port("MRDP_TEST_SSH_PORT", 2222) },
        ConnectionProtocol.Ftp => new() { Protocol = protocol, Host = Host, Username = User, Port = Port("MRDP_TEST_FTP_PORT", 2121) },
        _ => new()
        {
            Protocol = protocol, Host = Host, Username = "mrdp", Database = "mrdp_test",
            Port = ConnectionProfile.DefaultPort(protocol),
        },
    };

    private static int Port(string variable, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(variable), out var port) ? port : fallback;

    /// <summary>A fresh, empty folder under the system's temp folder.</summary>
    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "mrdp-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
