/*
 * Lists remote folders over SFTP or FTP and keeps a current path that Open and Up change only
 * after the new folder has listed without error. Connect must run first: it creates one client,
 * chosen by the profile's protocol, and ListPath uses the SFTP client when there is one and
 * otherwise the FTP one. Every listing puts folders before files, each group sorted by name
 * ignoring case.
 */
using FluentFTP;
using Mrdp.Models;
using Renci.SshNet;

namespace Mrdp.Services;

public record RemoteEntry(string Name, bool IsDirectory, long? Size, DateTime Modified);

/// <summary>
/// Lists a remote file system over SFTP or FTP and walks its folders. Every call blocks on the
/// network, so the UI runs them on a pool thread.
/// </summary>
public sealed class RemoteFileBrowser : IDisposable
{
    private readonly ConnectionProfile _profile;
    private readonly string? _password;
    private SftpClient? _sftp;
    private FtpClient? _ftp;

    public RemoteFileBrowser(ConnectionProfile profile, string? password)
    {
        _profile = profile;
        _password = password;
    }

    public string CurrentPath { get; private set; } = "/";

    /// <summary>
    /// Before Connect both clients are null, so this reads false.
    /// </summary>
    public bool IsConnected => _sftp?.IsConnected ?? _ftp?.IsConnected ?? false;

    /// <summary>Logs in and starts in the remote home folder.</summary>
    public void Connect()
    {
        if (_profile.Protocol == ConnectionProtocol.Sftp)
        {
            _sftp = new SftpClient(SshLogin.CreateConnectionInfo(
                _profile.Host, _profile.Port, _profile.Username, _password, _profile.PrivateKeyPath));
            // The host-key handler is attached before Connect because the key arrives during the
            // login itself.
            SshLogin.VerifyHostKey(_sftp, _profile.Host, _profile.Port);
            _sftp.Connect();
            CurrentPath = _sftp.WorkingDirectory;
        }
        else
        {
            _ftp = new FtpClient(_profile.Host, _profile.Username, _password ?? "", _profile.Port);
            _ftp.Connect();
            CurrentPath = _ftp.GetWorkingDirectory();
        }
    }

    public IReadOnlyList<RemoteEntry> List() => ListPath(CurrentPath);

    public IReadOnlyList<RemoteEntry> Open(string folderName)
    {
        // Example: "/srv/" and "logs" give "/srv/logs", since a trailing slash is trimmed first.
        var path = CurrentPath.TrimEnd('/') + "/" + folderName;
        // The path changes only once the folder has been listed, so a failed open stays put.
        var entries = ListPath(path);
        CurrentPath = path;
        return entries;
    }

    public IReadOnlyList<RemoteEntry> Up()
    {
        var trimmed = CurrentPath.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        // Example: "/srv/logs" gives "/srv"; "/srv" has its slash at 0 and gives "/", and "/"
        // stays "/".
        var parent = slash <= 0 ? "/" : trimmed[..slash];
        var entries = ListPath(parent);
        CurrentPath = parent;
        return entries;
    }

    private IReadOnlyList<RemoteEntry> ListPath(string path)
    {
        // SFTP listings can include "." and "..", which are dropped; a folder's size is null for
        // both protocols.
        IEnumerable<RemoteEntry> entries = _sftp != null
            ? _sftp.ListDirectory(path)
                .Where(f => f.Name is not ("." or ".."))
                .Select(f => new RemoteEntry(f.Name, f.IsDirectory, f.IsDirectory ? null : f.Length, f.LastWriteTime))
            : _ftp!.GetListing(path)
                .Select(f => new RemoteEntry(f.Name, f.Type == FtpObjectType.Directory,
                    f.Type == FtpObjectType.Directory ? null : f.Size, f.Modified));
        return entries
            .OrderBy(e => e.IsDirectory ? 0 : 1)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void Dispose()
    {
        _sftp?.Dispose();
        _ftp?.Dispose();
    }
}
