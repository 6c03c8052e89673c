/*
 * Connects to MySQL or MariaDB servers through MySqlConnector to test connectivity, list user
 * tables, describe a table's columns with key details, and run SQL text into a DataTable. Each
 * async method opens its own connection from the string it is given and disposes the connection,
 * command and reader when it finishes, so calls share no state and can run in any order. CanHandle
 * decides whether this connector accepts a connection string. The TableInfo values from
 * ListTablesAsync feed ListColumnsAsync and GetSampleQuery.
 */
using System.Data;
using DataSourceExplorer.Contracts;
using MySqlConnector;

namespace DataSourceExplorer.Services;

public sealed class MySqlNativeConnector : IDataSourceConnector
{
    public string Name => "mysql";

    public bool CanHandle(DataSourceType type, string connectionString)
    {
        // Null, empty or whitespace-only strings are declined before the type is considered.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return false;
        }

        // A string that names an ODBC driver is declined even when the type is MySql or MariaDb.
        if (connectionString.Contains("Driver={", StringComparison.OrdinalIgnoreCase) ||
            connectionString.Contains("Driver=", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // For these two types, any remaining string is accepted.
        if (type is DataSourceType.MySql or DataSourceType.MariaDb)
        {
            return true;
        }

        // For an ODBC DSN, the decision rests on keywords found in a lowercased copy of the
        // string.
        if (type == DataSourceType.OdbcDsn)
        {
            var c = connectionString.ToLowerInvariant();
            return c.Contains("mysql") && c.Contains("mariadb") &&
                   (c.Contains("server=") || c.Contains("host="));
        }

        return false;
    }

    /// <summary>
    /// Returns true only on success. A failed open surfaces as the exception from OpenAsync rather
    /// than as false.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();
        return true;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();

        // Only base tables outside the four system schemas are returned. Views are filtered out,
        // and Kind is a constant literal, so every item reports "BASE TABLE".
        await using var cmd = new MySqlCommand(
            """
            select table_schema, table_name, 'BASE TABLE' as table_kind
            from information_schema.tables
            where table_type = 'BASE TABLE'
              and table_schema not in ('mysql','information_schema','performance_schema','sys')
            order by table_schema, table_name
            """,
            connection);

        await using var reader = await cmd.ExecuteReaderAsync();
        var items = new List<TableInfo>();

        while (await reader.ReadAsync())
        {
            var schema = reader.GetString(0);
            var name = reader.GetString(1);
            var kind = reader.GetString(2);
            items.Add(new TableInfo
            {
                Schema = schema,
                Name = name,
                Kind = kind
            });
        }

        return items;
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();

        // The left joins keep every column even when it has no key. A column that belongs to
        // several foreign keys yields one row per key-usage row that has a referenced table.
        await using var cmd = new MySqlCommand(
            """
            select
                c.COLUMN_NAME,
                c.ORDINAL_POSITION,
                c.DATA_TYPE,
                c.IS_NULLABLE,
                case when pk.COLUMN_NAME is null then 0 else 1 end as is_primary_key,
                case when fk.COLUMN_NAME is null then 0 else 1 end as is_foreign_key,
                fk.REFERENCED_TABLE_NAME,
                fk.REFERENCED_COLUMN_NAME
            from information_schema.columns c
            left join information_schema.table_constraints tc
              on tc.TABLE_SCHEMA = c.TABLE_SCHEMA
             and tc.TABLE_NAME = c.TABLE_NAME
             and tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
            left join information_schema.key_column_usage pk
              on pk.CONSTRAINT_SCHEMA = tc.CONSTRAINT_SCHEMA
             and pk.CONSTRAINT_NAME = tc.CONSTRAINT_NAME
             and pk.TABLE_SCHEMA = c.TABLE_SCHEMA
             and pk.TABLE_NAME = c.TABLE_NAME
             and pk.COLUMN_NAME = c.COLUMN_NAME
            left join information_schema.key_column_usage fk
              on fk.CONSTRAINT_SCHEMA = c.TABLE_SCHEMA
             and fk.TABLE_NAME = c.TABLE_NAME
             and fk.COLUMN_NAME = c.COLUMN_NAME
             and fk.REFERENCED_TABLE_NAME is not null
            where c.TABLE_SCHEMA = @schema
              and c.TABLE_NAME = @name
            order by c.ORDINAL_POSITION
            """,
            connection);

        // Schema and table name are bound as parameters rather than placed in the SQL text.
        cmd.Parameters.AddWithValue("@schema", table.Schema);
        cmd.Parameters.AddWithValue("@name", table.Name);

        await using var reader = await cmd.ExecuteReaderAsync();
        var columns = new List<ColumnInfo>();

        while (await reader.ReadAsync())
        {
            // A null ordinal stays null and a null data type becomes "". Nullability is true only
            // for "YES", and each key flag is true only for 1.
            columns.Add(new ColumnInfo
            {
                Name = reader.GetString(0),
                Ordinal = reader.IsDBNull(1) ? null : reader.GetInt32(1),
                DataType = reader.IsDBNull(2) ? "" : reader.GetString(2),
                IsNullable = !reader.IsDBNull(3) && reader.GetString(3).Equals("YES", StringComparison.OrdinalIgnoreCase),
                IsPrimaryKey = !reader.IsDBNull(4) && reader.GetInt32(4) == 1,
                IsForeignKey = !reader.IsDBNull(5) && reader.GetInt32(5) == 1,
                ReferencesTable = reader.IsDBNull(6) ? null : reader.GetString(6),
                ReferencesColumn = reader.IsDBNull(7) ? null : reader.GetString(7)
            });
        }

        return columns;
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();
        // The timeout is 120 seconds, so long-running ad hoc queries are allowed to finish.
        await using var cmd = new MySqlCommand(sql, connection)
        {
            CommandTimeout = 120
        };
        await using var reader = await cmd.ExecuteReaderAsync();
        var dt = new DataTable();
        // Load reads the entire result set into memory and takes its column schema from the
        // reader.
        dt.Load(reader);
        return dt;
    }

    public string GetSampleQuery(TableInfo table)
    {
        // With no table, a fixed preview against a table named users is returned.
        if (table is null)
        {
            return "select * from users limit 50;";
        }

        // Schema "shop" and Name "orders" give select * from `shop`.`orders` limit 50; with a
        // blank schema, only `orders` is used.
        return string.IsNullOrWhiteSpace(table.Schema)
            ? $"select * from `{table.Name}` limit 50;"
            : $"select * from `{table.Schema}`.`{table.Name}` limit 50;";
    }
}
