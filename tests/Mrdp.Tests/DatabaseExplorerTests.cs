/*
 * Integration tests that open a connection through DatabaseConnectionFactory with the TestServers
 * profile and password, reset a fixed set of objects with the Setup script, then check what
 * DatabaseExplorer lists and builds against live servers. They cover database listing, the object
 * and column nodes under a database, SELECT TOP statements run on the server, and reading a MySQL
 * zero date. The SQL Server test opens no connection and checks only generated names, statements
 * and connection settings.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Mrdp.Models;
using Mrdp.Services.Database;

namespace Mrdp.Tests;

/// <summary>Against the MariaDB and PostgreSQL servers that tests/run-tests.sh starts.</summary>
public class DatabaseExplorerTests
{
    /// <summary>
    /// Each script drops before it creates, so every run starts with two customers, one view and
    /// one table whose name holds that dialect's own quote character, doubled to escape it.
    /// </summary>
    private static readonly Dictionary<ConnectionProtocol, string> Setup = new()
    {
        [ConnectionProtocol.MySql] =
            "DROP VIEW IF EXISTS customer_names; DROP TABLE IF EXISTS customers, `odd``name`;" +
            "CREATE TABLE customers (id INT PRIMARY KEY, name VARCHAR(40));" +
            "INSERT INTO customers VALUES (1, 'Ada'), (2, 'Linus');" +
            "CREATE VIEW customer_names AS SELECT name FROM customers;" +
            "CREATE TABLE `odd``name` (id INT); INSERT INTO `odd``name` VALUES (7);",
        [ConnectionProtocol.Postgres] =
            "DROP VIEW IF EXISTS customer_names; DROP TABLE IF EXISTS customers; DROP SCHEMA IF EXISTS sales CASCADE;" +
            "CREATE TABLE customers (id INT PRIMARY KEY, name VARCHAR(40));" +
            "INSERT INTO customers VALUES (1, 'Ada'), (2, 'Linus');" +
            "CREATE VIEW customer_names AS SELECT name FROM customers;" +
            "CREATE SCHEMA sales; CREATE TABLE sales.\"odd\"\"name\" (id INT); INSERT INTO sales.\"odd\"\"name\" VALUES (7);",
    };

    /// <summary>
    /// The setup runs as one multi-statement command; the caller disposes the open connection that
    /// is returned.
    /// </summary>
    private static async Task<DbConnection> OpenAsync(ConnectionProtocol protocol)
    {
        var connection = DatabaseConnectionFactory.Create(TestServers.Profile(protocol), TestServers.Password);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = Setup[protocol];
        await command.ExecuteNonQueryAsync();
        return connection;
    }

    [Theory]
    [InlineData(ConnectionProtocol.MySql, "odd`name", "id (int(11))", "name (varchar(40))")]
    [InlineData(ConnectionProtocol.Postgres, "sales.odd\"name", "id (integer)", "name (character varying)")]
    public async Task TheTreeListsDatabasesObjectsAndColumns(ConnectionProtocol protocol, string oddName,
        string idColumn, string nameColumn)
    {
        await using var connection = await OpenAsync(protocol);

        var databases = await DatabaseExplorer.ListDatabasesAsync(connection, protocol, default);
        Assert.Contains("mrdp_test", databases);
        // On PostgreSQL this shows that the template databases are left out.
        Assert.DoesNotContain(databases, d => d.StartsWith("template"));

        var database = DatabaseExplorer.BuildDatabaseNodes(databases).Single(n => n.Name == "mrdp_test");
        var objects = await DatabaseExplorer.LoadChildrenAsync(connection, protocol, database, "mrdp_test", default);
        // Objects arrive tables first, then views; the PostgreSQL table outside the default schema
        // carries its "sales." prefix.
        Assert.Equal(new[] { "customers", oddName, "customer_names" }, objects.Select(o => o.Name));
        Assert.Equal(new[] { DbNodeKind.Table, DbNodeKind.Table, DbNodeKind.View }, objects.Select(o => o.Kind));

        // objects[0] is customers; each column name carries its type in parentheses, as each
        // server reports it.
        var columns = await DatabaseExplorer.LoadChildrenAsync(connection, protocol, objects[0], "mrdp_test", default);
        Assert.Equal(new[] { idColumn, nameColumn }, columns.Select(c => c.Name));
        // Columns are leaves and cannot be expanded.
        Assert.All(columns, c => Assert.False(c.CanExpand));
    }

    [Theory]
    [InlineData(ConnectionProtocol.MySql)]
    [InlineData(ConnectionProtocol.Postgres)]
    public async Task SelectTopRunsOnTheServerEvenWithQuotesInTheName(ConnectionProtocol protocol)
    {
        await using var connection = await OpenAsync(protocol);
        // The node is built from the name alone, without listing databases, which is enough for
        // LoadChildrenAsync.
        var database = DatabaseExplorer.BuildDatabaseNodes(new[] { "mrdp_test" })[0];
        var objects = await DatabaseExplorer.LoadChildrenAsync(connection, protocol, database, "mrdp_test", default);

        // customers holds 2 rows and the quoted table 1; the limit of 100 exceeds both, so a full
        // count shows the statement ran and the quoted name resolved.
        foreach (var (node, expected) in new[] { (objects[0], 2), (objects[1], 1) })
        {
            await using var command = connection.CreateCommand();
            command.CommandText = DatabaseExplorer.BuildSelectTop(protocol, node, 100);
            await using var reader = await command.ExecuteReaderAsync();
            var rows = 0;
            while (await reader.ReadAsync()) rows++;
            Assert.Equal(expected, rows);
        }
    }

    [Fact]
    public async Task MySqlZeroDatesReadWithoutThrowing()
    {
        await using var connection = await OpenAsync(ConnectionProtocol.MySql);
        await using var command = connection.CreateCommand();
        // A .NET DateTime cannot hold year 0, so the test checks the value reads back and prints
        // as the zero date.
        command.CommandText = "SELECT CAST('0000-00-00' AS DATE)";
        await using var reader = await command.ExecuteReaderAsync();
        Assert.True(await reader.ReadAsync());
        var values = new object?[1];
        reader.GetValues(values);
        Assert.Equal("0000-00-00", values[0]!.ToString());
    }

    [Fact]
    public void SqlServerStatementsAndConnectionSettings()
    {
        var node = new DbNode { Kind = DbNodeKind.Table, Database = "shop", Schema = "dbo", ObjectName = "a]b" };
        // The closing bracket inside the name is doubled, so a]b becomes [a]]b].
        Assert.Equal("[shop].[dbo].[a]]b]", DatabaseExplorer.QualifiedName(ConnectionProtocol.SqlServer, node));
        Assert.Equal("SELECT TOP (100) * FROM [shop].[dbo].[a]]b];", DatabaseExplorer.BuildSelectTop(ConnectionProtocol.SqlServer, node, 100));
        Assert.False(DatabaseExplorer.RequiresReconnectToBrowse(ConnectionProtocol.SqlServer));
        // A PostgreSQL connection is bound to one database, while SQL Server can reach others
        // through three-part names.
        Assert.True(DatabaseExplorer.RequiresReconnectToBrowse(ConnectionProtocol.Postgres));

        var profile = new ConnectionProfile
        {
            Protocol = ConnectionProtocol.SqlServer, Host = "sql.local", Port = 1444, Username = "sa", IgnoreCertErrors = true,
        };
        // The connection string is only parsed back, never opened; the port joins the host after a
        // comma, IgnoreCertErrors maps to TrustServerCertificate, and no database leaves the
        // catalog empty.
        var settings = new SqlConnectionStringBuilder(DatabaseConnectionFactory.Create(profile, "pw").ConnectionString);
        Assert.Equal(("sql.local,1444", "sa", "pw", true, ""),
            (settings.DataSource, settings.UserID, settings.Password, settings.TrustServerCertificate, settings.InitialCatalog));
    }
}
