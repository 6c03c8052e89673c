/*
 * Implements the connector contract for the SQL Server family. CanHandle claims the four SQL
 * Server source types unless the string looks like ODBC. Every other method opens its own
 * SqlConnection from the connection string, runs one command, and disposes the connection, command
 * and reader when it leaves. ListTablesAsync and ListColumnsAsync read the INFORMATION_SCHEMA
 * views of the connected database. QueryAsync runs caller SQL, and GetSampleQuery builds a 100-row
 * select for a table.
 */
using System.Data;
using DataSourceExplorer.Contracts;
using Microsoft.Data.SqlClient;

namespace DataSourceExplorer.Services;

/// <summary>
/// Reads SQL Server, Azure SQL Database, Azure SQL Managed Instance and Synapse SQL through
/// Microsoft.Data.SqlClient, using the INFORMATION_SCHEMA views.
/// </summary>
public sealed class SqlServerConnector : IDataSourceConnector
{
    public string Name => "sqlserver";

    public bool CanHandle(DataSourceType type, string connectionString)
    {
        // ODBC strings (Driver=/DSN=) are left to the ODBC fallback.
        if (string.IsNullOrWhiteSpace(connectionString) ||
            connectionString.Contains("Driver=", StringComparison.OrdinalIgnoreCase) ||
            connectionString.Contains("DSN=", StringComparison.OrdinalIgnoreCase))
        {
            // Blank strings are refused here too, so a blank connection string is never claimed,
            // whatever the type.
            return false;
        }

        // Every other DataSourceType returns false.
        return type is DataSourceType.SqlServer or DataSourceType.AzureSqlDatabase
            or DataSourceType.AzureSqlManagedInstance or DataSourceType.AzureSynapse;
    }

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        try
        {
            // Only the open is tested and no command runs; disposing the connection hands it back
            // to the SqlClient pool or closes it.
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();
            return true;
        }
        catch
        {
            // A failed open, including a malformed connection string, is reported as false.
            return false;
        }
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        // TABLE_TYPE is folded to two values: 'VIEW' stays, and any other type, such as 'BASE
        // TABLE', becomes 'TABLE', which is the Kind callers see. Rows come sorted by schema, then
        // name.
        await using var cmd = new SqlCommand(
            """
            select TABLE_SCHEMA, TABLE_NAME, case TABLE_TYPE when 'VIEW' then 'VIEW' else 'TABLE' end
            from INFORMATION_SCHEMA.TABLES
            order by TABLE_SCHEMA, TABLE_NAME
            """,
            connection);
        await using var reader = await cmd.ExecuteReaderAsync();
        var items = new List<TableInfo>();
        while (await reader.ReadAsync())
        {
            // Columns are read by position, so the order of the select list above must not change.
            items.Add(new TableInfo { Schema = reader.GetString(0), Name = reader.GetString(1), Kind = reader.GetString(2) });
        }

        return items;
    }

    /// <summary>
    /// Returns the columns in ordinal order. A table or schema that does not match any row gives an
    /// empty list, not an error.
    /// </summary>
    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        // One row per column: the PK flag from the table's PRIMARY KEY constraint, the FK target from
        // the referential constraint that covers the column (the first one if there are several).
        await using var cmd = new SqlCommand(
            """
            select c.COLUMN_NAME, c.ORDINAL_POSITION, c.DATA_TYPE, c.IS_NULLABLE,
                   case when exists (
                       select 1 from INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                       join INFORMATION_SCHEMA.KEY_COLUMN_USAGE k
                         on k.CONSTRAINT_SCHEMA = tc.CONSTRAINT_SCHEMA and k.CONSTRAINT_NAME = tc.CONSTRAINT_NAME
                       where tc.CONSTRAINT_TYPE = 'PRIMARY KEY' and tc.TABLE_SCHEMA = c.TABLE_SCHEMA
                         and tc.TABLE_NAME = c.TABLE_NAME and k.COLUMN_NAME = c.COLUMN_NAME) then 1 else 0 end,
                   fk.REF_TABLE, fk.REF_COLUMN
            from INFORMATION_SCHEMA.COLUMNS c
            outer apply (
                select top 1 ref.TABLE_NAME as REF_TABLE, ref.COLUMN_NAME as REF_COLUMN
                from INFORMATION_SCHEMA.KEY_COLUMN_USAGE k
                join INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc
                  on rc.CONSTRAINT_SCHEMA = k.CONSTRAINT_SCHEMA and rc.CONSTRAINT_NAME = k.CONSTRAINT_NAME
                join INFORMATION_SCHEMA.KEY_COLUMN_USAGE ref
                  on ref.CONSTRAINT_SCHEMA = rc.UNIQUE_CONSTRAINT_SCHEMA and ref.CONSTRAINT_NAME = rc.UNIQUE_CONSTRAINT_NAME
                 and ref.ORDINAL_POSITION = k.ORDINAL_POSITION
                where k.TABLE_SCHEMA = c.TABLE_SCHEMA and k.TABLE_NAME = c.TABLE_NAME and k.COLUMN_NAME = c.COLUMN_NAME
            ) fk
            where c.TABLE_SCHEMA = @schema and c.TABLE_NAME = @name
            order by c.ORDINAL_POSITION
            """,
            connection);

        // A blank schema means the default one.
        cmd.Parameters.AddWithValue("@schema", string.IsNullOrWhiteSpace(table.Schema) ? "dbo" : table.Schema);
        // Both values are sent as parameters, so names containing quotes or brackets need no
        // escaping here, unlike in GetSampleQuery.
        cmd.Parameters.AddWithValue("@name", table.Name);

        await using var reader = await cmd.ExecuteReaderAsync();
        var columns = new List<ColumnInfo>();
        while (await reader.ReadAsync())
        {
            // IS_NULLABLE holds 'YES' or 'NO', and the EXISTS column holds 1 or 0. A column counts
            // as a foreign key exactly when the OUTER APPLY found a referenced table, so
            // IsForeignKey and ReferencesTable always agree. For example, a CustomerId column
            // under a key to Customers.Id reads IsForeignKey true, ReferencesTable "Customers" and
            // ReferencesColumn "Id".
            columns.Add(new ColumnInfo
            {
                Name = reader.GetString(0),
                Ordinal = reader.GetInt32(1),
                DataType = reader.GetString(2),
                IsNullable = reader.GetString(3).Equals("YES", StringComparison.OrdinalIgnoreCase),
                IsPrimaryKey = reader.GetInt32(4) == 1,
                IsForeignKey = !reader.IsDBNull(5),
                ReferencesTable = reader.IsDBNull(5) ? null : reader.GetString(5),
                ReferencesColumn = reader.IsDBNull(6) ? null : reader.GetString(6)
            });
        }

        return columns;
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        // The caller's SQL runs as written, with a 120-second command timeout in place of
        // SqlClient's 30-second default.
        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 120 };
        await using var reader = await cmd.ExecuteReaderAsync();
        var dt = new DataTable();
        // Load builds the table's columns from the reader's schema and then copies the rows.
        dt.Load(reader);
        return dt;
    }

    public string GetSampleQuery(TableInfo table)
    {
        if (table is null)
        {
            // Without a table, the sample lists the database's tables instead.
            return "select top 100 * from INFORMATION_SCHEMA.TABLES;";
        }

        // Brackets quote the names; a closing bracket inside a name is doubled.
        static string Q(string name) => "[" + name.Replace("]", "]]") + "]";
        // Schema "sales" and Name "a]b" give select top 100 * from [sales].[a]]b]; a blank schema
        // gives only [a]]b], which SQL Server resolves against the user's default schema.
        return string.IsNullOrWhiteSpace(table.Schema)
            ? $"select top 100 * from {Q(table.Name)};"
            : $"select top 100 * from {Q(table.Schema)}.{Q(table.Name)};";
    }
}
