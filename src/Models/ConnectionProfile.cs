/*
 * Holds one saved connection's settings with RDP defaults, and gives the standard port for each
 * protocol.
 */
namespace Mrdp.Models;

/// <summary>One saved connection, as kept in the settings file.</summary>
public class ConnectionProfile
{
    public string Name { get; set; } = "";
    public ConnectionProtocol Protocol { get; set; } = ConnectionProtocol.Rdp;
    public string Host { get; set; } = "";
    /// <summary>
    /// The port is set once from the RDP default; changing Protocol later does not update Port.
    /// </summary>
    public int Port { get; set; } = DefaultPort(ConnectionProtocol.Rdp);
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "";

    /// <summary>DPAPI-protected, base64; null when no password is saved.</summary>
    public string? EncryptedPassword { get; set; }

    public string? PrivateKeyPath { get; set; }

    /// <summary>Empty means the server's default database.</summary>
    public string Database { get; set; } = "";

    public int ColorDepth { get; set; } = 32;
    public DisplayMode DisplayMode { get; set; } = DisplayMode.FitToWindow;
    public bool IgnoreCertErrors { get; set; }

    /// <summary>
    /// Every property is a string, a value type or an enum, so this shallow copy shares nothing
    /// mutable with the original.
    /// </summary>
    public ConnectionProfile Clone() => (ConnectionProfile)MemberwiseClone();

    /// <summary>
    /// Rdp, and any protocol not listed, gets 3389.
    /// </summary>
    public static int DefaultPort(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Ssh or ConnectionProtocol.Sftp => 22,
        ConnectionProtocol.Ftp => 21,
        ConnectionProtocol.MySql => 3306,
        ConnectionProtocol.Postgres => 5432,
        ConnectionProtocol.SqlServer => 1433,
        _ => 3389,
    };
}
