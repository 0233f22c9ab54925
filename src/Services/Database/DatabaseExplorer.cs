/*
 * Browses database catalogs and builds SQL text from tree nodes. ListDatabasesAsync and
 * BuildDatabaseNodes produce the root level. LoadChildrenAsync expands a database into tables and
 * views, and a table or view into columns. Every query goes through QueryAsync, which returns each
 * row as strings. QualifiedName and BuildSelectTop turn a node back into quoted SQL. PostgreSQL
 * only lists the connected database's objects, which RequiresReconnectToBrowse reports.
 */
using System.Data.Common;
using Mrdp.Models;

namespace Mrdp.Services.Database;

/// <summary>
/// Reads each engine's catalog for the object tree and writes the statements the tree offers.
/// Catalog values go in as parameters; only identifiers, which can't be parameters, are quoted.
/// </summary>
public static class DatabaseExplorer
{
    public static async Task<List<string>> ListDatabasesAsync(
        DbConnection connection, ConnectionProtocol protocol, CancellationToken ct)
    {
        // Any protocol other than MySQL or PostgreSQL is queried as SQL Server.
        var sql = protocol switch
        {
            ConnectionProtocol.MySql => "SELECT schema_name FROM information_schema.schemata ORDER BY schema_name",
            ConnectionProtocol.Postgres => "SELECT datname FROM pg_database WHERE NOT datistemplate ORDER BY datname",
            _ => "SELECT name FROM sys.databases ORDER BY name",
        };
        var rows = await QueryAsync(connection, sql, ct);
        // A null database name becomes "".
        return rows.Select(r => r[0] ?? "").ToList();
    }

    public static List<DbNode> BuildDatabaseNodes(IEnumerable<string> names) =>
        names.Select(n => new DbNode { Kind = DbNodeKind.Database, Name = n, Database = n }).ToList();

    /// <summary>PostgreSQL's catalog only covers the database the connection was opened on.</summary>
    public static bool RequiresReconnectToBrowse(ConnectionProtocol protocol) => protocol == ConnectionProtocol.Postgres;

    /// <summary>A database's tables and views, or a table's or view's columns.</summary>
    public static Task<List<DbNode>> LoadChildrenAsync(DbConnection connection, ConnectionProtocol protocol,
        DbNode node, string currentDatabase, CancellationToken ct) =>
        node.Kind == DbNodeKind.Database
            ? LoadObjectsAsync(connection, protocol, node, currentDatabase, ct)
            : LoadColumnsAsync(connection, protocol, node, ct);

    private static async Task<List<DbNode>> LoadObjectsAsync(DbConnection connection, ConnectionProtocol protocol,
        DbNode database, string currentDatabase, CancellationToken ct)
    {
        // Each query returns schema (NULL for MySQL), name and type; 'BASE TABLE' sorts before 'VIEW'.
        var sql = protocol switch
        {
            ConnectionProtocol.MySql =>
                "SELECT NULL, table_name, table_type FROM information_schema.tables " +
                "WHERE table_schema = @database ORDER BY table_type, table_name",
            ConnectionProtocol.Postgres =>
                "SELECT table_schema, table_name, table_type FROM information_schema.tables " +
                "WHERE table_schema <> 'information_schema' AND table_schema NOT LIKE 'pg\\_%' " +
                "ORDER BY table_type, table_schema, table_name",
            _ =>
                $"SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM {Quote(protocol, database.Name)}.INFORMATION_SCHEMA.TABLES " +
                "WHERE TABLE_SCHEMA NOT IN ('sys', 'INFORMATION_SCHEMA') ORDER BY TABLE_TYPE, TABLE_SCHEMA, TABLE_NAME",
        };
        // Only the MySQL query takes a parameter; SQL Server puts the database in the FROM clause
        // as a quoted identifier.
        var rows = protocol == ConnectionProtocol.MySql
            ? await QueryAsync(connection, sql, ct, ("@database", database.Name))
            : await QueryAsync(connection, sql, ct);
        // Objects in this schema show their bare name in the tree.
        var defaultSchema = protocol == ConnectionProtocol.Postgres ? "public" : "dbo";
        // PostgreSQL lists the connected database's objects whatever node asked.
        var owner = protocol == ConnectionProtocol.Postgres ? currentDatabase : database.Name;
        // The type column decides the kind: a type containing "VIEW" becomes a View, and "BASE
        // TABLE" becomes a Table. Schema "public" with table "users" shows as "users", while
        // schema "sales" shows as "sales.users".
        return rows.Select(r => new DbNode
        {
            Kind = r[2]!.Contains("VIEW", StringComparison.OrdinalIgnoreCase) ? DbNodeKind.View : DbNodeKind.Table,
            Name = r[0] == null || r[0] == defaultSchema ? r[1]! : $"{r[0]}.{r[1]}",
            Database = owner,
            Schema = r[0],
            ObjectName = r[1]!,
        }).ToList();
    }

    private static async Task<List<DbNode>> LoadColumnsAsync(DbConnection connection, ConnectionProtocol protocol,
        DbNode table, CancellationToken ct)
    {
        var sql = protocol switch
        {
            ConnectionProtocol.MySql =>
                "SELECT column_name, column_type FROM information_schema.columns " +
                "WHERE table_schema = @database AND table_name = @table ORDER BY ordinal_position",
            ConnectionProtocol.Postgres =>
                "SELECT column_name, data_type FROM information_schema.columns " +
                "WHERE table_schema = @schema AND table_name = @table ORDER BY ordinal_position",
            _ =>
                $"SELECT COLUMN_NAME, DATA_TYPE FROM {Quote(protocol, table.Database)}.INFORMATION_SCHEMA.COLUMNS " +
                "WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION",
        };
        // MySQL filters columns by database, the others by schema, with a null schema sent as "".
        var parameters = protocol == ConnectionProtocol.MySql
            ? new[] { ("@database", table.Database), ("@table", table.ObjectName) }
            : new[] { ("@schema", table.Schema ?? ""), ("@table", table.ObjectName) };
        var rows = await QueryAsync(connection, sql, ct, parameters);
        // Each column is named with its type, for example "id (int)", and keeps its table's
        // database, schema and object name.
        return rows.Select(r => new DbNode
        {
            Kind = DbNodeKind.Column,
            Name = $"{r[0]} ({r[1]})",
            Database = table.Database,
            Schema = table.Schema,
            ObjectName = table.ObjectName,
        }).ToList();
    }

    /// <summary>`db`.`t` for MySQL, "schema"."t" for PostgreSQL, [db].[schema].[t] for SQL Server.</summary>
    public static string QualifiedName(ConnectionProtocol protocol, DbNode node)
    {
        // For MySQL the container is the database; for the other engines it is the schema.
        var container = protocol == ConnectionProtocol.MySql ? node.Database : node.Schema ?? "";
        var name = $"{Quote(protocol, container)}.{Quote(protocol, node.ObjectName)}";
        // SQL Server adds the database in front: Shop, dbo and Orders give [Shop].[dbo].[Orders].
        return protocol == ConnectionProtocol.SqlServer ? $"{Quote(protocol, node.Database)}.{name}" : name;
    }

    /// <summary>
    /// The count is an int written straight into the text: 100 gives "SELECT TOP (100) * FROM ..."
    /// on SQL Server and "... LIMIT 100;" elsewhere.
    /// </summary>
    public static string BuildSelectTop(ConnectionProtocol protocol, DbNode node, int count) =>
        protocol == ConnectionProtocol.SqlServer
            ? $"SELECT TOP ({count}) * FROM {QualifiedName(protocol, node)};"
            : $"SELECT * FROM {QualifiedName(protocol, node)} LIMIT {count};";

    /// <summary>Quotes an identifier, doubling the closing quote character inside it.</summary>
    private static string Quote(ConnectionProtocol protocol, string identifier) => protocol switch
    {
        ConnectionProtocol.MySql => "`" + identifier.Replace("`", "``") + "`",
        ConnectionProtocol.Postgres => "\"" + identifier.Replace("\"", "\"\"") + "\"",
        _ => "[" + identifier.Replace("]", "]]") + "]",
    };

    /// <summary>
    /// Reads every row into memory; each value becomes a string through Convert.ToString, and a
    /// database NULL becomes null.
    /// </summary>
    private static async Task<List<string?[]>> QueryAsync(DbConnection connection, string sql,
        CancellationToken ct, params (string Name, string Value)[] parameters)
    {
        // The command and reader are disposed when the method returns, after all rows are read.
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
        var rows = new List<string?[]>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var row = new string?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
                row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
            rows.Add(row);
        }
        return rows;
    }
}
