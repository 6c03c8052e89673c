/*
 * Implements the data-source connector contract for PostgreSQL through Npgsql. CanHandle accepts
 * or rejects a request by type and by text in the connection string. Every other database method
 * opens its own connection from the given string, so calls share no connection state. The listing
 * methods run catalog queries held in StringTable, and ListColumnsAsync merges three result sets
 * from one connection into ColumnInfo objects. QueryAsync loads arbitrary SQL results into a
 * DataTable, and GetSampleQuery builds query text from a table's quoted names.
 */
using System.Data;
using Npgsql;
using App.Resources;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Services;

/// <summary>
/// Reads a PostgreSQL database using Npgsql. Queries the data dictionary.
/// </summary>
public sealed class PostgreSqlConnector : IDataSourceConnector
{
    public string Name => StringTable.GetText9();

    public bool CanHandle(DataSourceType type, string connectionString)
    {
        // Other source types and blank strings are rejected before any text checks run.
        if (type != DataSourceType.PostgreSql || string.IsNullOrWhiteSpace(connectionString)) return false;
        // Either of these markers rejects the string even when the marker required below is also
        // present. All three checks ignore case.
        if (connectionString.Contains(StringTable.GetText10(), StringComparison.OrdinalIgnoreCase) ||
            connectionString.Contains(StringTable.GetText11(), StringComparison.OrdinalIgnoreCase)) return false;
        return connectionString.Contains(StringTable.GetText12(), StringComparison.OrdinalIgnoreCase);
    }

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        // Any exception from building or opening the connection becomes false, so the caller
        // learns nothing about the cause.
        try
        {
            await using var conn = new NpgsqlConnection(connectionString);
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
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();
        await using (var cmd = new NpgsqlCommand(StringTable.GetText158(), conn))
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // Columns are read by position as schema, name and kind. GetString throws if any
                // of them is null.
                result.Add(new TableInfo
                {
                    Schema = reader.GetString(0),
                    Name = reader.GetString(1),
                    Kind = reader.GetString(2)
                });
            }
        }
        return result;
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        var cols = new List<ColumnInfo>();
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();

        await using (var cmd = new NpgsqlCommand(StringTable.GetText152(), conn))
        {
            // A null schema is bound as an empty string so the parameter always has a value. The
            // same two parameters are bound again for each of the three queries.
            cmd.Parameters.AddWithValue(StringTable.GetText153(), table.Schema ?? string.Empty);
            cmd.Parameters.AddWithValue(StringTable.GetText154(), table.Name);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                cols.Add(new ColumnInfo
                {
                    Name = reader.GetString(0),
                    DataType = reader.GetString(1),
                    IsNullable = string.Equals(reader.GetString(2), StringTable.GetText148(), StringComparison.OrdinalIgnoreCase),
                    Ordinal = reader.GetInt32(3)
                });
            }
        }

        // Key lookups ignore case, so the matching against column names in the loop below also
        // ignores case.
        var pk = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var cmd = new NpgsqlCommand(StringTable.GetText155(), conn))
        {
            cmd.Parameters.AddWithValue(StringTable.GetText153(), table.Schema ?? string.Empty);
            cmd.Parameters.AddWithValue(StringTable.GetText154(), table.Name);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) pk.Add(reader.GetString(0));
        }

        var fk = new Dictionary<string, (string RefSchema, string RefTable, string RefColumn)>(StringComparer.OrdinalIgnoreCase);
        await using (var cmd = new NpgsqlCommand(StringTable.GetText156(), conn))
        {
            cmd.Parameters.AddWithValue(StringTable.GetText153(), table.Schema ?? string.Empty);
            cmd.Parameters.AddWithValue(StringTable.GetText154(), table.Name);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The indexer overwrites existing entries, so when one column has several
                // reference rows, the last row read wins.
                fk[reader.GetString(0)] = (reader.GetString(1), reader.GetString(2), reader.GetString(3));
            }
        }

        foreach (var c in cols)
        {
            c.IsPrimaryKey = pk.Contains(c.Name);
            if (fk.TryGetValue(c.Name, out var r))
            {
                c.IsForeignKey = true;
                // A reference in the schema named by StringTable keeps only the table name. Any
                // other schema is prefixed, so schema "s" and table "t" give s, then the separator
                // text, then t.
                c.ReferencesTable = string.Equals(r.RefSchema, StringTable.GetText157(), StringComparison.OrdinalIgnoreCase)
                    ? r.RefTable
                    : $"{r.RefSchema}{StringTable.GetText14()}{r.RefTable}";
                c.ReferencesColumn = r.RefColumn;
            }
        }
        return cols;
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        var table = new DataTable();
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();
        // Arbitrary SQL gets a 120-second command timeout.
        await using var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = 120 };
        await using var reader = await cmd.ExecuteReaderAsync();
        // Load reads the whole result, so every row is held in memory before the method returns.
        table.Load(reader);
        return table;
    }

    public string GetSampleQuery(TableInfo table)
    {
        // A null table yields fixed text instead of throwing.
        if (table is null) return StringTable.GetText13();
        // Q wraps a name in the delimiter text and replaces each delimiter inside the name with
        // the second StringTable text, so an embedded delimiter cannot end the quoting early. A
        // null name is treated as empty.
        static string Q(string n) => StringTable.GetText17() + (n ?? string.Empty).Replace(StringTable.GetText17(), StringTable.GetText18(), StringComparison.Ordinal) + StringTable.GetText17();
        // A blank schema gives only the quoted table name, with no separator.
        var fqn = string.IsNullOrWhiteSpace(table.Schema) ? Q(table.Name) : Q(table.Schema) + StringTable.GetText14() + Q(table.Name);
        return StringTable.GetText15() + fqn + StringTable.GetText16();
    }
}
