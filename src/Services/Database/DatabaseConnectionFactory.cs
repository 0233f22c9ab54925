/*
 * Turns a profile into an unopened ADO.NET connection for MySQL, PostgreSQL or SQL Server by
 * filling in that provider's connection-string builder. The caller owns the returned connection
 * and opens it.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Mrdp.Models;
using MySqlConnector;
using Npgsql;

namespace Mrdp.Services.Database;

/// <summary>Builds each engine's connection from a profile, through its own connection-string builder.</summary>
public static class DatabaseConnectionFactory
{
    /// <summary>
    /// Protocols not listed fall back to their enum name.
    /// </summary>
    public static string DisplayName(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.MySql => "MySQL",
        ConnectionProtocol.Postgres => "PostgreSQL",
        ConnectionProtocol.SqlServer => "SQL Server",
        _ => protocol.ToString(),
    };

    /// <summary>An unopened connection; an empty Database takes the server's default.</summary>
    public static DbConnection Create(ConnectionProfile profile, string? password)
    {
        switch (profile.Protocol)
        {
            case ConnectionProtocol.MySql:
                // A null password becomes an empty string here and for SQL Server, but is passed
                // as given to PostgreSQL.
                var mysql = new MySqlConnectionStringBuilder
                {
                    Server = profile.Host,
                    Port = (uint)profile.Port,
                    UserID = profile.Username,
                    Password = password ?? "",
                    AllowZeroDateTime = true,
                };
                // The database is set only when one is named, so an empty value leaves the
                // server's default in place; the same rule holds for the other two engines.
                if (profile.Database.Length > 0) mysql.Database = profile.Database;
                return new MySqlConnection(mysql.ConnectionString);
            case ConnectionProtocol.Postgres:
                var postgres = new NpgsqlConnectionStringBuilder
                {
                    Host = profile.Host,
                    Port = profile.Port,
                    Username = profile.Username,
                    Password = password,
                };
                if (profile.Database.Length > 0) postgres.Database = profile.Database;
                return new NpgsqlConnection(postgres.ConnectionString);
            case ConnectionProtocol.SqlServer:
                var sqlServer = new SqlConnectionStringBuilder
                {
                    DataSource = $"{profile.Host},{profile.Port}",
                    UserID = profile.Username,
                    Password = password ?? "",
                    TrustServerCertificate = profile.IgnoreCertErrors,
                };
                if (profile.Database.Length > 0) sqlServer.InitialCatalog = profile.Database;
                return new SqlConnection(sqlServer.ConnectionString);
            default:
                // RDP, SSH, SFTP and FTP profiles throw here.
                throw new NotSupportedException($"{profile.Protocol} is not a database protocol.");
        }
    }
}
