using Renci.SshNet;
using Renci.SshNet.Common;

namespace Mrdp.Services;

/// <summary>The SSH login shared by the terminal and the SFTP browser.</summary>
public static class SshLogin
{
    private static readonly object KnownHostsLock = new();

    /// <summary>
    /// The host keys of servers logged in to before, one "host type key" line each, next to the
    /// settings.
    /// </summary>
    public static string KnownHostsPath { get; set; } = Path.Combine(ConfigStore.DefaultFolder, "known_hosts");

    /// <summary>
    /// Trusts a server's host key on the first login and saves it; a later login is refused when the
    /// server offers a different key of the same type.
    /// </summary>
    public static void VerifyHostKey(BaseClient client, string host, int port)
    {
        var name = port == 22 ? host : $"[{host}]:{port}";
        client.HostKeyReceived += (_, e) =>
        {
            var key = Convert.ToBase64String(e.HostKey);
            lock (KnownHostsLock)
            {
                var saved = File.Exists(KnownHostsPath)
                    ? File.ReadLines(KnownHostsPath).Select(line => line.Split(' ')).FirstOrDefault(
                        parts => parts.Length == 3 && parts[0] == name && parts[1] == e.HostKeyName)
                    : null;
                if (saved != null)
                {
                    e.CanTrust = saved[2] == key;
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(KnownHostsPath)!);
                File.AppendAllText(KnownHostsPath, $"{name} {e.HostKeyName} {key}\n");
            }
        };
    }

    /// <summary>
    /// Offers the private key, then the password both as password and as keyboard-interactive
    /// authentication; with neither, it throws <see cref="SshAuthenticationException"/>.
    /// </summary>
    public static ConnectionInfo CreateConnectionInfo(string host, int port, string username,
        string? password, string? keyPath)
    {
        var methods = new List<AuthenticationMethod>();
        if (!string.IsNullOrWhiteSpace(keyPath))
        {
            methods.Add(new PrivateKeyAuthenticationMethod(username, new PrivateKeyFile(keyPath)));
        }

        if (password != null)
        {
            methods.Add(new PasswordAuthenticationMethod(username, password));

            // Many servers offer keyboard-interactive instead of plain password auth.
            var kbd = new KeyboardInteractiveAuthenticationMethod(username);
            kbd.AuthenticationPrompt += (_, args) =>
            {
                foreach (var prompt in args.Prompts)
                    prompt.Response = password;
            };
            methods.Add(kbd);
        }

        if (methods.Count == 0)
            throw new SshAuthenticationException(
                "No credentials available — save a password or a private key for this connection.");

        return new ConnectionInfo(host, port, username, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
    }
}
