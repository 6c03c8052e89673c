using System.Data;
using Microsoft.Data.Sqlite;
using DataSourceExplorer.Contracts;
using App.Resources;

namespace DataSourceExplorer.Services;

public sealed class SqliteConnector : IDataSourceConnector
{
    public string Name => StringTable.GetText19();

    /// <summary>
    /// Accepts only the SQLite type, and then only when the connection string contains, ignoring
    /// case, at least one of three markers from the string table.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString)
    {
        if (type != DataSourceType.SQLite)
        {
            return false;
        }
        return connectionString.Contains(StringTable.GetText2(), StringComparison.OrdinalIgnoreCase) ||
               connectionString.Contains(StringTable.GetText20(), StringComparison.OrdinalIgnoreCase) ||
               connectionString.Contains(StringTable.GetText21(), StringComparison.OrdinalIgnoreCase);
    }

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        // Any failure, from a malformed connection string to an open error, becomes false rather
        // than an exception.
        try
        {
            await using var conn = new SqliteConnection(connectionString);
            await conn.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        var result = new List<TableInfo>();
        await using var conn = new SqliteConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = new SqliteCommand(StringTable.GetText162(), conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Column 0 is the object name and column 1 its kind, upper-cased; every row gets the
            // same fixed schema text.
            result.Add(new TableInfo
            {
                Schema = StringTable.GetText87(),
                Name = reader.GetString(0),
                Kind = reader.GetString(1).ToUpperInvariant()
            });
        }

        return result;
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        var columns = new List<ColumnInfo>();
        await using var conn = new SqliteConnection(connectionString);
        await conn.OpenAsync();
        await using (var cmd = new SqliteCommand("SELECT * FROM pragma_table_info($table)", conn))
        {
            cmd.Parameters.AddWithValue("$table", table.Name);
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // cid is zero-based, so the first column gets ordinal 1; notnull 1 means not
                    // nullable; pk is the one-based position in the primary key, 0 when absent; a
                    // missing type falls back to the fixed schema text.
                    columns.Add(new ColumnInfo
                    {
                        Ordinal = reader.GetInt32(0) + 1,
                        Name = reader.GetString(1),
                        DataType = reader.IsDBNull(2) ? StringTable.GetText87() : reader.GetString(2),
                        IsNullable = reader.GetInt32(3) != 1,
                        IsPrimaryKey = reader.GetInt32(5) > 0
                    });
                }
            }
        }

        // Keyed by the referencing column, ignoring case as SQLite names do; if one column appears
        // in several foreign keys, the last row read wins.
        var fkMap = new Dictionary<string, (string Table, string? Column)>(StringComparer.OrdinalIgnoreCase);
        await using (var cmd = new SqliteCommand("SELECT * FROM pragma_foreign_key_list($table)", conn))
        {
            cmd.Parameters.AddWithValue("$table", table.Name);
            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    var refTable = reader.GetString(2);
                    var fromColumn = reader.GetString(3);
                    // The referenced column is null when the key names only the parent table,
                    // which implies its primary key.
                    var refColumn = reader.IsDBNull(4) ? null : reader.GetString(4);
                    fkMap[fromColumn] = (refTable, refColumn);
                }
            }
        }

        // Example: a column userId mapped to users(id) gets IsForeignKey true, ReferencesTable
        // users and ReferencesColumn id, while unmapped columns keep their defaults.
        foreach (var column in columns)
        {
            if (fkMap.TryGetValue(column.Name, out var fk))
            {
                column.IsForeignKey = true;
                column.ReferencesTable = fk.Table;
                column.ReferencesColumn = fk.Column;
            }
        }

        return columns;
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        var table = new DataTable();
        await using var conn = new SqliteConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = new SqliteCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        table.Load(reader);
        return table;
    }

    public string GetSampleQuery(TableInfo? table)
    {
        if (table is null)
        {
            return StringTable.GetText22();
        }

        // A non-null table yields its name between two fixed text fragments.
        return StringTable.GetText23() + table.Name + StringTable.GetText24();
    }
}
