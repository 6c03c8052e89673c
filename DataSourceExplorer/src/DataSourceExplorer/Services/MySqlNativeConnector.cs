/*
 * Talks to MySQL or MariaDB through MySqlConnector: it tests a connection, lists user tables,
 * describes a table's columns, runs arbitrary SQL and builds a preview query. Each async method
 * opens its own connection from the given string and disposes the connection, command and reader
 * when it returns, so calls share no connection state. ListTablesAsync produces TableInfo values
 * that ListColumnsAsync and GetSampleQuery take back as input.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using MySqlConnector;

namespace DataSourceExplorer.Services;

public sealed class MySqlNativeConnector : IDataSourceConnector
{
    public string Name => "MySQL/MariaDB (MySqlConnector)";

    /// <summary>
    /// Any MySQL or MariaDB type matches whatever the string holds. Otherwise a null string counts
    /// as empty, and the lowercased string must contain "server=", "port=" and either "user id=" or
    /// "uid=". For example, "Server=h;Port=3306;Uid=u" matches, but the same string without Port
    /// does not.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString) =>
        type is DataSourceType.MySQL or DataSourceType.MariaDB ||
        ((connectionString ?? "").ToLowerInvariant().Contains("server=") &&
         (connectionString ?? "").ToLowerInvariant().Contains("port=") &&
         ((connectionString ?? "").ToLowerInvariant().Contains("user id=") || (connectionString ?? "").ToLowerInvariant().Contains("uid=")));

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        await using var cn = new MySqlConnection(connectionString);
        // A failed open throws out of this method, so it never returns false.
        await cn.OpenAsync();
        return true;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        await using var cn = new MySqlConnection(connectionString);
        await cn.OpenAsync();
        // System schemas are left out, and sorting by schema then name keeps the list order stable
        // between calls.
        const string q = @"
SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE
FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_SCHEMA NOT IN ('information_schema','mysql','performance_schema','sys')
ORDER BY TABLE_SCHEMA, TABLE_NAME;";
        await using var cmd = new MySqlCommand(q, cn);
        await using var rdr = await cmd.ExecuteReaderAsync();
        var list = new List<TableInfo>();
        while (await rdr.ReadAsync())
        {
            var schema = rdr.GetString(0);
            var name = rdr.GetString(1);
            var kind = rdr.GetString(2);
            list.Add(new TableInfo { Schema = schema, Name = name, Kind = kind });
        }
        return list;
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        await using var cn = new MySqlConnection(connectionString);
        await cn.OpenAsync();
        // The left join keeps columns that have no key usage, and gives one row for each matching
        // KEY_COLUMN_USAGE entry.
        const string q = @"
SELECT
  c.COLUMN_NAME,
  c.ORDINAL_POSITION,
  c.COLUMN_TYPE,
  c.IS_NULLABLE,
  CASE WHEN k.CONSTRAINT_NAME = 'PRIMARY' THEN 1 ELSE 0 END AS IsPK,
  CASE WHEN k.REFERENCED_TABLE_NAME IS NOT NULL THEN 1 ELSE 0 END AS IsFK,
  k.REFERENCED_TABLE_NAME,
  k.REFERENCED_COLUMN_NAME
FROM INFORMATION_SCHEMA.COLUMNS c
LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k
  ON k.TABLE_SCHEMA = c.TABLE_SCHEMA
 AND k.TABLE_NAME = c.TABLE_NAME
 AND k.COLUMN_NAME = c.COLUMN_NAME
WHERE c.TABLE_SCHEMA = @schema AND c.TABLE_NAME = @table
ORDER BY c.ORDINAL_POSITION;";
        await using var cmd = new MySqlCommand(q, cn);
        cmd.Parameters.AddWithValue("@schema", table.Schema);
        cmd.Parameters.AddWithValue("@table", table.Name);
        await using var rdr = await cmd.ExecuteReaderAsync();
        var list = new List<ColumnInfo>();
        while (await rdr.ReadAsync())
        {
            // NULL fields fall back to a null ordinal, an empty type, false flags and null
            // references.
            var ci = new ColumnInfo
            {
                Name = rdr.GetString(0),
                Ordinal = rdr.IsDBNull(1) ? null : rdr.GetInt32(1),
                DataType = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                IsNullable = !rdr.IsDBNull(3) && rdr.GetString(3).Equals("YES", StringComparison.OrdinalIgnoreCase),
                IsPrimaryKey = !rdr.IsDBNull(4) && rdr.GetInt32(4) == 1,
                IsForeignKey = !rdr.IsDBNull(5) && rdr.GetInt32(5) == 1,
                ReferencesTable = rdr.IsDBNull(6) ? null : rdr.GetString(6),
                ReferencesColumn = rdr.IsDBNull(7) ? null : rdr.GetString(7)
            };
            list.Add(ci);
        }
        return list;
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        await using var cn = new MySqlConnection(connectionString);
        await cn.OpenAsync();
        // The SQL runs exactly as given, with a 120-second command timeout.
        await using var cmd = new MySqlCommand(sql, cn) { CommandTimeout = 120 };
        await using var rdr = await cmd.ExecuteReaderAsync();
        var dt = new DataTable();
        // Load builds the table's columns from the reader's schema and pulls every row into
        // memory.
        dt.Load(rdr);
        return dt;
    }

    /// <summary>
    /// A null table gives a version query. Otherwise the names are backtick-quoted and capped at
    /// 100 rows; schema "shop" with table "orders" gives SELECT * FROM `shop`.`orders` LIMIT 100;
    /// </summary>
    public string GetSampleQuery(TableInfo table)
        => table is null ? "SELECT VERSION();" :
           !string.IsNullOrWhiteSpace(table.Schema) ? $"SELECT * FROM `{table.Schema}`.`{table.Name}` LIMIT 100;" :
           $"SELECT * FROM `{table.Name}` LIMIT 100;";
}
