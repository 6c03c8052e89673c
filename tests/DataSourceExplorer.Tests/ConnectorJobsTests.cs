/*
 * Runs every connector's jobs against live MySQL/MariaDB, PostgreSQL and Redis servers and against
 * local SQLite files and folders, always resolving through one shared DseConnectorHost. RunJobs
 * resolves a connector for a type and connection string, then tests the connection, finds one
 * table, lists its columns and returns the sample query. Execute opens a connection and runs
 * statements in order on it, so a USE or SET search_path applies to the statements after it.
 * Connectors with no server here are checked only on their sample text and on how they fail with
 * unreachable or unbuildable connection strings. Each test makes uniquely named data, and the
 * server tests drop theirs in finally.
 */
using System.Data;
using DataSourceExplorer.Plugin.Extended;
using DataSourceExplorer.Server.Services;
using DataSourceExplorer.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using Npgsql;
using StackExchange.Redis;

namespace DataSourceExplorer.Tests;

/// <summary>
/// The five connector jobs (test, tables, columns, sample query, query) on the servers .ci/run
/// starts, through the container engine's own composition. Each test makes its own data.
/// </summary>
public class ConnectorJobsTests
{
    /// <summary>
    /// One host built from empty configuration serves every test, so resolution goes through the
    /// engine's own connector set.
    /// </summary>
    private static readonly DseConnectorHost Host = new(new ConfigurationBuilder().Build(), NullLogger<DseConnectorHost>.Instance);

    /// <summary>
    /// An empty variable counts as unset, so the fallback is used.
    /// </summary>
    private static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
    /// <summary>
    /// This string names no database. Each test appends its own.
    /// </summary>
    private static readonly string MySql = Setting("DSE_TEST_MYSQL", "Server=127.0.0.1;Port=3306;Uid=dse;Pwd=dse");
    private static readonly string Postgres = Setting("DSE_TEST_POSTGRES", "Host=127.0.0.1;Port=5432;Username=dse;Password=dse;Database=dse");
    private static readonly string RedisEndpoint = Setting("DSE_TEST_REDIS", "127.0.0.1:6379");

    /// <summary>
    /// Adds the first 8 hex digits of a new GUID, for example "dse_jobs_" plus 8 characters, which
    /// keeps names short and valid as unquoted identifiers.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Resolves the connector, tests the connection, lists tables and the table's columns, and gives its sample query.</summary>
    private static async Task<(IDataSourceConnector Connector, IReadOnlyList<TableInfo> Tables, IReadOnlyList<ColumnInfo> Columns, string Sample)> RunJobs(DataSourceType type, string cs, string table, string? schema = null)
    {
        var connector = Host.Resolve(type, cs);
        Assert.NotNull(connector);
        Assert.True(await connector.TestConnectionAsync(cs));
        var tables = await connector.ListTablesAsync(cs);
        // A null schema matches the table in any schema. Single fails on zero or several matches.
        var info = Assert.Single(tables, t => t.Name == table && (schema is null || t.Schema == schema));
        var columns = await connector.ListColumnsAsync(cs, info);
        return (connector, tables, columns, connector.GetSampleQuery(info)!);
    }

    /// <summary>
    /// The caller passes an unopened connection. Every statement runs on this one connection, in
    /// order.
    /// </summary>
    private static async Task Execute(System.Data.Common.DbConnection connection, params string[] statements)
    {
        await connection.OpenAsync();
        foreach (var sql in statements)
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Two customers and three orders, with orders.customer_id referencing customers.id, so every
    /// server gets the same key metadata to report.
    /// </summary>
    private static readonly string[] Shop =
    [
        "CREATE TABLE customers (id INT PRIMARY KEY, name VARCHAR(40) NOT NULL)",
        "CREATE TABLE orders (id INT PRIMARY KEY, customer_id INT, amount INT, FOREIGN KEY (customer_id) REFERENCES customers(id))",
        "INSERT INTO customers VALUES (1, 'Ada'), (2, 'Grace')",
        "INSERT INTO orders VALUES (10, 1, 5), (11, 2, 7), (12, 2, 9)"
    ];

    [Fact]
    public async Task MySql_native_runs_all_jobs_on_MariaDB_with_keys()
    {
        var db = Unique("dse_jobs_");
        // USE makes the spread Shop statements create their tables in the new database.
        await using (var c = new MySqlConnection(MySql)) await Execute(c, [$"CREATE DATABASE {db}", $"USE {db}", .. Shop]);
        var cs = MySql + ";Database=" + db;
        try
        {
            // MariaDB lists tables with the database name as their schema.
            var (connector, tables, columns, sample) = await RunJobs(DataSourceType.MariaDb, cs, "orders", db);
            Assert.IsType<MySqlNativeConnector>(connector);
            Assert.Contains(tables, t => t.Name == "customers" && t.Schema == db);
            Assert.Equal(["id", "customer_id", "amount"], columns.Select(c => c.Name));
            Assert.True(columns[0].IsPrimaryKey);
            // The foreign key is reported on the column itself.
            Assert.Equal(("customers", "id"), (columns[1].ReferencesTable, columns[1].ReferencesColumn));
            // The sample query returns all 3 orders.
            Assert.Equal(3, (await connector.QueryAsync(cs, sample)).Rows.Count);
            // An ODBC DSN that names MariaDB alone is ODBC's: the native driver takes no DSN.
            Assert.IsType<OdbcConnector>(Host.Resolve(DataSourceType.OdbcDsn, "DSN=mariadb;" + cs));
        }
        finally
        {
            await using var c = new MySqlConnection(MySql);
            await Execute(c, $"DROP DATABASE {db}");
        }
    }

    [Fact]
    public async Task Odbc_runs_all_jobs_through_sqlite_postgres_and_mariadb_drivers()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("dse-odbc").FullName, "shop.db");
        await using (var c = new SqliteConnection("Data Source=" + file)) await Execute(c, Shop);
        var schema = Unique("odbc_");
        // search_path puts the Shop tables into the new schema rather than the default one.
        await using (var c = new NpgsqlConnection(Postgres)) await Execute(c, [$"CREATE SCHEMA {schema}", $"SET search_path TO {schema}", .. Shop]);
        var db = Unique("dse_odbc_");
        await using (var c = new MySqlConnection(MySql)) await Execute(c, [$"CREATE DATABASE {db}", $"USE {db}", .. Shop]);
        // The builders split the server settings so they can be rewritten as ODBC key/value pairs.
        var pg = new NpgsqlConnectionStringBuilder(Postgres);
        var my = new MySqlConnectionStringBuilder(MySql);
        try
        {
            // Doubled braces give literal braces around each driver name. Only PostgreSQL passes
            // its schema, because the others list orders once.
            foreach (var (cs, ownSchema) in new[]
            {
                ($"Driver={{SQLite3}};Database={file}", null),
                ($"Driver={{PostgreSQL Unicode}};Server={pg.Host};Port={pg.Port};Database={pg.Database};Uid={pg.Username};Pwd={pg.Password}", schema),
                ($"Driver={{MariaDB Unicode}};Server={my.Server};Port={my.Port};Database={db};Uid={my.UserID};Pwd={my.Password}", null)
            })
            {
                // Type Other is resolved from the Driver= string alone.
                var (connector, tables, columns, sample) = await RunJobs(DataSourceType.Other, cs, "orders", ownSchema);
                Assert.IsType<OdbcConnector>(connector);
                Assert.Contains(tables, t => t.Name == "customers");
                Assert.Equal(["id", "customer_id", "amount"], columns.Select(c => c.Name));
                // Whatever the driver, the sample takes the bracket-quoted TOP form.
                Assert.StartsWith("SELECT TOP 100 * FROM [", sample);
                // The PostgreSQL tables are reached through their schema, since the ODBC session
                // has no search_path set.
                var prefix = ownSchema is null ? "" : ownSchema + ".";
                var rows = await connector.QueryAsync(cs, $"SELECT amount FROM {prefix}orders ORDER BY id");
                // Convert.ToInt32 makes the comparison hold whichever integer type each driver
                // returns.
                Assert.Equal([5, 7, 9], rows.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])));
            }
            // The mainframe adapters' ODBC path finds the columns of a table the driver lists with no schema.
            var adapter = $"mode=odbc;odbc=\"Driver={{MariaDB Unicode}};Server={my.Server};Port={my.Port};Database={db};Uid={my.UserID};Pwd={my.Password}\"";
            Assert.Equal(["id", "customer_id", "amount"], (await RunJobs(DataSourceType.VSAM, adapter, "orders")).Columns.Select(c => c.Name));
        }
        finally
        {
            // CASCADE drops the schema's tables with it.
            await using (var c = new MySqlConnection(MySql)) await Execute(c, $"DROP DATABASE {db}");
            await using (var c = new NpgsqlConnection(Postgres)) await Execute(c, $"DROP SCHEMA {schema} CASCADE");
        }
    }

    [Fact]
    public async Task File_system_lists_previews_and_searches_a_folder()
    {
        var root = Directory.CreateTempSubdirectory("dse-fs").FullName;
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        // Semicolon-delimited, which the connector must detect to find two columns.
        File.WriteAllText(Path.Combine(root, "people.csv"), "id;name\n1;Ada\n2;Grace\n");
        File.WriteAllText(Path.Combine(root, "sub", "events.ndjson"), "{\"kind\":\"start\",\"at\":1}\n{\"kind\":\"stop\",\"at\":2}\n");
        // The objects' keys differ, and the columns come out as key and then count, in order of
        // first appearance.
        File.WriteAllText(Path.Combine(root, "sub", "config.json"), "[{\"key\":\"a\"},{\"key\":\"b\",\"count\":3}]");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "first\nsecond\n");
        // The "folder:" prefix marks a folder source.
        var cs = "folder:" + root;

        var (connector, tables, columns, sample) = await RunJobs(DataSourceType.FileSystem, cs, "people.csv");
        var rows = await connector.QueryAsync(cs, sample);
        // A file in a subfolder takes the subfolder as its schema and FILE as its kind.
        Assert.Contains(tables, t => t.Name == "events.ndjson" && t.Schema == "sub" && t.Kind == "FILE");
        Assert.Equal(["id", "name"], columns.Select(c => c.Name));
        Assert.Equal("Grace", rows.Rows[1]["name"]);

        var events = await connector.QueryAsync(cs, connector.GetSampleQuery(tables.Single(t => t.Name == "events.ndjson"))!);
        Assert.Equal("stop", events.Rows[1]["kind"]);
        var config = await connector.ListColumnsAsync(cs, tables.Single(t => t.Name == "config.json"));
        Assert.Equal(["key", "count"], config.Select(c => c.Name));
        var configRows = await connector.QueryAsync(cs, connector.GetSampleQuery(tables.Single(t => t.Name == "config.json"))!);
        Assert.Equal(["key", "count"], configRows.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        // With ";" as the delimiter, "1,5" stays one text value rather than splitting.
        File.WriteAllText(Path.Combine(root, "prices.csv"), "item;price\nTea;1,5\n");
        Assert.Equal("1,5", (await connector.QueryAsync(cs, "PREVIEW \"prices.csv\"")).Rows[0]["price"]);
        var text = await connector.QueryAsync(cs, "PREVIEW \"notes.txt\"");
        // A plain text file previews as one Text column with a row per line.
        Assert.Equal("second", text.Rows[1]["Text"]);
        var listing = await connector.QueryAsync(cs, "LIST \"sub\"");
        // Ordered before comparing, because the listing order is not asserted.
        Assert.Equal(["config.json", "events.ndjson"], listing.Rows.Cast<DataRow>().Select(r => (string)r["Name"]).Order());
        var found = await connector.QueryAsync(cs, "SEARCH \"event\"");
        // SEARCH matches part of a file name and reports the path with forward slashes.
        Assert.Equal("sub/events.ndjson", Assert.Single(found.Rows.Cast<DataRow>())["RelativePath"]);
    }

    [Fact]
    public async Task Redis_lists_keys_matching_a_pattern_with_their_values()
    {
        var prefix = Unique("dse:");
        // The endpoint is host:port, but the connector wants Host= and Port= pairs.
        var (host, port) = (RedisEndpoint.Split(':')[0], RedisEndpoint.Split(':')[1]);
        var cs = $"Host={host};Port={port}";
        using (var redis = await ConnectionMultiplexer.ConnectAsync(RedisEndpoint))
        {
            var db = redis.GetDatabase();
            // A string, a hash and a list under the prefix, plus one key outside it that the
            // pattern must not match.
            await db.StringSetAsync(prefix + ":name", "Ada");
            await db.HashSetAsync(prefix + ":user", [new HashEntry("age", 36)]);
            await db.ListRightPushAsync(prefix + ":list", ["a", "b"]);
            await db.StringSetAsync(Unique("other:"), "x");
        }

        var (connector, _, columns, sample) = await RunJobs(DataSourceType.Redis, cs, "keys");
        Assert.Equal(["key", "type", "ttlSeconds", "value"], columns.Select(c => c.Name));
        // The sample reads all keys on the server, which here means at least these four.
        Assert.True((await connector.QueryAsync(cs, sample)).Rows.Count >= 4);
        var rows = await connector.QueryAsync(cs, $"KEYS {prefix}:* LIMIT 10");
        var values = rows.Rows.Cast<DataRow>().ToDictionary(r => (string)r["key"], r => (string)r["value"]);
        // Only the three prefixed keys match, so the other key is excluded.
        Assert.Equal(3, values.Count);
        Assert.Equal("Ada", values[prefix + ":name"]);
        // A hash is rendered as a JSON object with string values (36 becomes "36"), and a list as
        // a JSON array.
        Assert.Equal("{\"age\":\"36\"}", values[prefix + ":user"]);
        Assert.Equal("[\"a\",\"b\"]", values[prefix + ":list"]);
        // Another host is that host: nothing listens there, so the test fails rather than reach this Redis.
        await Assert.ThrowsAnyAsync<RedisException>(() => connector.TestConnectionAsync("Host=127.0.0.2;Port=1"));
    }

    [Fact]
    public async Task PostgreSql_and_Sqlite_run_their_plain_jobs()
    {
        // Their CanHandle, table lists and sample queries read hidden strings (README), so the
        // engine's instances are taken directly.
        var postgres = Host.Connectors.OfType<PostgreSqlConnector>().Single();
        // The engine's PostgreSQL connector is used directly, as noted above.
        Assert.True(await postgres.TestConnectionAsync(Postgres));
        Assert.Equal(42, (await postgres.QueryAsync(Postgres, "SELECT 40 + 2 AS answer")).Rows[0]["answer"]);
        // An unreachable port with a 2-second timeout returns false rather than throwing.
        Assert.False(await postgres.TestConnectionAsync("Host=127.0.0.1;Port=1;Username=x;Timeout=2"));

        var sqlite = Host.Connectors.OfType<SqliteConnector>().Single();
        var cs = "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory("dse-sqlite").FullName, "shop.db");
        await using (var c = new SqliteConnection(cs)) await Execute(c, Shop);
        Assert.True(await sqlite.TestConnectionAsync(cs));
        // A TableInfo with only a name is enough for SQLite.
        var columns = await sqlite.ListColumnsAsync(cs, new TableInfo { Name = "orders" });
        // Ordinals start at 1. id is the primary key, and customer_id is the foreign key.
        Assert.Equal([(1, "id", true, false), (2, "customer_id", false, true)], columns.Take(2).Select(c => (c.Ordinal!.Value, c.Name, c.IsPrimaryKey, c.IsForeignKey)));
        Assert.Equal(("customers", "id"), (columns[1].ReferencesTable, columns[1].ReferencesColumn));
        Assert.Equal(2, (await sqlite.QueryAsync(cs, "SELECT * FROM customers")).Rows.Count);
    }

    [Fact]
    public async Task Ibm_mainframe_connectors_run_their_odbc_path()
    {
        var schema = Unique("db2_");
        await using (var c = new NpgsqlConnection(Postgres)) await Execute(c, [$"CREATE SCHEMA {schema}", $"SET search_path TO {schema}", .. Shop]);
        var pg = new NpgsqlConnectionStringBuilder(Postgres);
        // The PostgreSQL ODBC driver stands behind the z/OS DB2 type, with the schema set when the
        // tables are found.
        var zos = $"Driver={{PostgreSQL Unicode}};Server={pg.Host};Port={pg.Port};Database={pg.Database};Uid={pg.Username};Pwd={pg.Password}";
        try
        {
            var (connector, _, columns, sample) = await RunJobs(DataSourceType.IBM_zOS_DB2, zos, "orders", schema);
            Assert.IsType<IbmZosDb2Connector>(connector);
            Assert.Equal(["id", "customer_id", "amount"], columns.Select(c => c.Name));
            // The z/OS sample returns all three orders through that driver.
            Assert.Equal(3, (await connector.QueryAsync(zos, sample)).Rows.Count);
        }
        finally
        {
            await using var c = new NpgsqlConnection(Postgres);
            await Execute(c, $"DROP SCHEMA {schema} CASCADE");
        }

        // The IBM i connector strips FETCH FIRST and limits the fill, so drivers without it still answer.
        var file = Path.Combine(Directory.CreateTempSubdirectory("dse-as400").FullName, "shop.db");
        await using (var c = new SqliteConnection("Data Source=" + file)) await Execute(c, Shop);
        var as400 = $"Driver={{SQLite3}};Database={file}";
        // The IBM i type runs here over the SQLite ODBC driver.
        var (ibmi, _, ibmiColumns, _) = await RunJobs(DataSourceType.IBM_i_AS400, as400, "customers");
        Assert.IsType<IbmIAs400Connector>(ibmi);
        Assert.Equal(["id", "name"], ibmiColumns.Select(c => c.Name));
        // The query keeps FETCH FIRST 1 ROWS ONLY, yet exactly one row returns because the
        // connector strips the clause and limits the fill.
        Assert.Single((await ibmi.QueryAsync(as400, "SELECT * FROM orders ORDER BY id FETCH FIRST 1 ROWS ONLY")).Rows);
    }

    [Fact]
    public async Task Smb_and_nfs_shares_browse_a_mounted_folder()
    {
        var root = Directory.CreateTempSubdirectory("dse-share").FullName;
        Directory.CreateDirectory(Path.Combine(root, "reports"));
        File.WriteAllText(Path.Combine(root, "reports", "q1.csv"), "a,b\n");

        foreach (var type in new[] { DataSourceType.SmbShare, DataSourceType.NfsShare })
        {
            // Both share types take a plain folder path as the connection string and list reports
            // as a table.
            var (connector, _, columns, sample) = await RunJobs(type, root, "reports");
            Assert.Equal("relative_path", columns[2].Name);
            var listing = await connector.QueryAsync(root, sample);
            // The relative path uses the platform's separator, as Path.Combine builds it.
            Assert.Equal(Path.Combine("reports", "q1.csv"), Assert.Single(listing.Rows.Cast<DataRow>())["relative_path"]);
            // LIMIT 0 appended to the sample returns no rows.
            Assert.Empty((await connector.QueryAsync(root, sample + " LIMIT 0")).Rows);
        }
    }

    // No SQL Server, MongoDB, Cosmos DB or Oracle server runs here: their logic that needs none.

    [Fact]
    public async Task SqlServer_quotes_its_sample_and_reports_an_unreachable_server()
    {
        // Port 1 and a 2-second timeout leave the server unreachable. The Azure SQL type resolves
        // to the SQL Server connector.
        var connector = Host.Resolve(DataSourceType.AzureSqlDatabase, "Server=tcp:127.0.0.1,1;Connect Timeout=2;User ID=u;Password=p");
        Assert.IsType<SqlServerConnector>(connector);
        // A "]" inside a name is doubled within the brackets, so a]b becomes [a]]b].
        Assert.Equal("select top 100 * from [sales].[a]]b];", connector.GetSampleQuery(new TableInfo { Schema = "sales", Name = "a]b" }));
        // Encrypt=false is added, and the unreachable server gives false rather than an exception.
        Assert.False(await connector.TestConnectionAsync("Server=tcp:127.0.0.1,1;Connect Timeout=2;User ID=u;Password=p;Encrypt=false"));
    }

    [Fact]
    public async Task MongoDb_parses_its_own_samples_and_explains_other_text()
    {
        var connector = Host.Resolve(DataSourceType.MongoDb, "Host=127.0.0.1;Port=27017;Database=shop")!;
        // A port that is no number fails where the client is built, which shows the query was understood.
        const string unbuildable = "Host=127.0.0.1;Port=none;Database=shop";
        // Reads the first cell of a result table, where the connector puts its message.
        static string First(DataTable t) => (string)t.Rows[0][0];

        var find = connector.GetSampleQuery(new TableInfo { Schema = "shop", Name = "orders" });
        // The sample takes the form db.<database>.<collection>.find({ }).limit(50).
        Assert.Equal("db.shop.orders.find({ }).limit(50)", find);
        // The connector parses its own sample and fails only when building the client, so the
        // error comes back as a row rather than an exception.
        Assert.StartsWith("错误", First(await connector.QueryAsync(unbuildable, find)));
        // Even the sample for a null table is a query the connector parses.
        Assert.StartsWith("错误", First(await connector.QueryAsync(unbuildable, connector.GetSampleQuery(null!))));
        // Text that is not one of its queries returns the explaining text and never reaches the
        // client.
        Assert.Equal("说明", First(await connector.QueryAsync(unbuildable, "db.orders.drop()")));
    }

    [Fact]
    public async Task CosmosDb_parses_its_own_sample_for_hyphenated_names()
    {
        // A key that is no Base64 fails where the client is built, which shows the query was understood.
        const string unbuildable = "AccountUri=https://127.0.0.1:1/;AccountKey=not-base64";
        var connector = Host.Resolve(DataSourceType.CosmosDb, unbuildable);
        var sample = connector.GetSampleQuery(new TableInfo { Schema = "shop-db", Name = "orders-2024" });
        // Hyphenated database and container names appear in the sample unquoted, and the connector
        // parses them.
        Assert.Equal("SELECT value * FROM shop-db.orders-2024", sample);
        // The bad key fails when the client is built, and the error comes back as the first cell.
        Assert.StartsWith("Error", (string)(await connector.QueryAsync(unbuildable, sample)).Rows[0][0]);
    }

    [Fact]
    public async Task Oracle_quotes_its_sample_and_reports_an_unreachable_server()
    {
        // Port 1 with a 3-second timeout leaves the server unreachable.
        var cs = "Data Source=127.0.0.1:1/XE;User Id=scott;Password=tiger;Connection Timeout=3";
        var connector = Host.Resolve(DataSourceType.Oracle, cs)!;
        // The sample quotes both names, orders by ROWID descending and stops at 200 rows.
        Assert.Equal("SELECT * FROM \"HR\".\"ORDERS\" ORDER BY ROWID DESC FETCH FIRST 200 ROWS ONLY",
            connector.GetSampleQuery(new TableInfo { Schema = "HR", Name = "ORDERS" }));
        // Unlike the SQL Server and PostgreSQL connectors, this one throws
        // InvalidOperationException for an unreachable server.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => connector.TestConnectionAsync(cs));
        // SanitizeError must remove the password even when the whole connection string is appended
        // to the message.
        Assert.DoesNotContain("tiger", DseServerSecurity.SanitizeError(error.Message + " " + cs));
    }
}
