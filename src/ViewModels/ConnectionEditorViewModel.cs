using CommunityToolkit.Mvvm.ComponentModel;
using Mrdp.Models;
using Mrdp.Services;

namespace Mrdp.ViewModels;

/// <summary>
/// Edits a copy of a profile's fields; the profile itself changes only in <see cref="TryApply"/>,
/// so a cancelled dialog leaves it as it was.
/// </summary>
public partial class ConnectionEditorViewModel : ObservableObject
{
    private static readonly Dictionary<string, ConnectionProtocol> Schemes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["rdp"] = ConnectionProtocol.Rdp,
        ["ssh"] = ConnectionProtocol.Ssh,
        ["sftp"] = ConnectionProtocol.Sftp,
        ["ftp"] = ConnectionProtocol.Ftp,
        ["mysql"] = ConnectionProtocol.MySql,
        ["mariadb"] = ConnectionProtocol.MySql,
        ["postgres"] = ConnectionProtocol.Postgres,
        ["postgresql"] = ConnectionProtocol.Postgres,
        ["sqlserver"] = ConnectionProtocol.SqlServer,
        ["mssql"] = ConnectionProtocol.SqlServer,
    };

    private readonly ConnectionProfile _profile;
    private readonly bool _isNew;

    [ObservableProperty]
    private ConnectionProtocol _protocol;

    [ObservableProperty]
    private string _host;

    [ObservableProperty]
    private int _port;

    [ObservableProperty]
    private string _username;

    [ObservableProperty]
    private string _database;

    [ObservableProperty]
    private string? _privateKeyPath;

    public ConnectionEditorViewModel(ConnectionProfile profile, IReadOnlyList<ConnectionGroup> groups, bool isNew)
    {
        _profile = profile;
        _isNew = isNew;
        _protocol = profile.Protocol;
        _host = profile.Host;
        _port = profile.Port;
        _username = profile.Username;
        _database = profile.Database;
        _privateKeyPath = profile.PrivateKeyPath;
    }

    /// <summary>
    /// Takes protocol, user name, host, port and database from a URL such as
    /// ssh://user@host:2222; false for a scheme it doesn't know, so the text is pasted as is.
    /// </summary>
    public bool ApplyHostUrl(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            || !Schemes.TryGetValue(uri.Scheme, out var protocol)
            || uri.Host.Length == 0)
            return false;

        Protocol = protocol;
        Host = uri.Host;
        Port = uri.IsDefaultPort ? ConnectionProfile.DefaultPort(protocol) : uri.Port;
        if (uri.UserInfo.Length > 0)
            Username = Uri.UnescapeDataString(uri.UserInfo.Split(':')[0]);
        var path = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        if (path.Length > 0) Database = path;
        return true;
    }

    /// <summary>
    /// False while the host is empty. A non-empty password is saved encrypted; an empty one keeps
    /// what is saved.
    /// </summary>
    public bool TryApply(string password)
    {
        if (string.IsNullOrWhiteSpace(Host)) return false;

        _profile.Protocol = Protocol;
        _profile.Host = Host.Trim();
        _profile.Port = Port;
        _profile.Username = Username.Trim();
        _profile.Database = Database.Trim();
        _profile.PrivateKeyPath = string.IsNullOrWhiteSpace(PrivateKeyPath) ? null : PrivateKeyPath;
        if (_isNew && string.IsNullOrWhiteSpace(_profile.Name)) _profile.Name = _profile.Host;
        if (password.Length > 0) _profile.EncryptedPassword = PasswordProtector.Protect(password);
        return true;
    }
}
