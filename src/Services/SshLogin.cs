using Renci.SshNet;
using Renci.SshNet.Common;

namespace Mrdp.Services;

/// <summary>The SSH login shared by the terminal and the SFTP browser.</summary>
public static class SshLogin
{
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
