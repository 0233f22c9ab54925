/*
 * The connection kinds a profile can name.
 */
namespace Mrdp.Models;

public enum ConnectionProtocol
{
    Rdp,
    Ssh,
    Sftp,
    Ftp,
    MySql,
    Postgres,
    SqlServer
}
