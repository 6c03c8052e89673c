/*
 * Reads table and column metadata from an ODBC data source and runs raw queries against it. Each
 * public call opens its own OdbcConnection and disposes it when the call ends, so calls share no
 * state. Schema reads go through GetSchema collections. Each row is read with GetSchemaValue or
 * GetSchemaInt, which try several candidate column names so that different drivers' column naming
 * is tolerated. Most schema failures are caught and turned into empty lists. Query methods strip
 * trailing semicolons and can turn a trailing FETCH FIRST n ROWS ONLY clause into a row cap
 * applied by the data adapter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using App.StringTables;
using DataSourceExplorer;

namespace ConnectionStrings;

internal static class SchemaReader
{
    /// <summary>
    /// Opens the connection on a thread-pool thread and reports whether it reached the Open state.
    /// Any exception, including one from a malformed connection string, yields false instead of
    /// propagating.
    /// </summary>
    public static Task<bool> TestConnectionAsync(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return Task.FromResult(false);
        }

        return Task.Run(() =>
        {
            try
            {
                using var conn = new OdbcConnection(connectionString);
                conn.Open();
                return conn.State == ConnectionState.Open;
            }
            catch
            {
                return false;
            }
        });
    }

    /// <summary>
    /// Builds the table list from the "Tables" schema collection. Rows with a blank name are
    /// dropped, and any failure while opening or reading returns an empty list rather than
    /// throwing.
    /// </summary>
    public static async Task<IReadOnlyList<TableInfo>> GetTablesAsync(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return Array.Empty<TableInfo>();
        }

        try
        {
            await using var connection = new OdbcConnection(connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            var table = SafeGetSchema(connection, "Tables");

            if (table == null)
            {
                return Array.Empty<TableInfo>();
            }

            var tables = new List<TableInfo>();
            foreach (DataRow row in table.Rows)
            {
                var tableName = GetSchemaValue(row, "TABLE_NAME");
                if (string.IsNullOrWhiteSpace(tableName))
                {
                    continue;
                }

                // The first candidate column that exists and holds a non-blank value wins, so
                // TABLE_OWNER is used only when TABLE_SCHEM is absent or blank.
                var schemaName = GetSchemaValue(row, "TABLE_SCHEM", "TABLE_OWNER", "TABLE_QUALIFIER");
                var typeName = GetSchemaValue(row, "TABLE_TYPE");
                if (string.IsNullOrWhiteSpace(typeName))
                {
                    typeName = "TABLE";
                }

                tables.Add(new TableInfo
                {
                    Name = tableName,
                    Schema = schemaName,
                    Kind = typeName
                });
            }

            // Rows with the same schema, name and kind, compared case-insensitively, collapse to
            // the first one seen. For example, ("dbo","Orders","TABLE") followed by
            // ("DBO","orders","table") keeps only the first. A null schema is keyed as empty.
            return tables
                .GroupBy(t => (t.Schema ?? string.Empty) + "|" + t.Name + "|" + t.Kind, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(t => t.Schema, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<TableInfo>();
        }
    }

    /// <summary>
    /// Reads columns for one table, filters them again locally, then marks primary and foreign key
    /// columns from two separate schema lookups. The result is sorted by ordinal.
    /// </summary>
    public static async Task<IReadOnlyList<ColumnInfo>> GetColumnsAsync(string connectionString, TableInfo table)
    {
        if (string.IsNullOrWhiteSpace(connectionString) || table == null)
        {
            return Array.Empty<ColumnInfo>();
        }

        try
        {
            await using var connection = new OdbcConnection(connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // First use the standard ODBC Columns rowset with schema filters.
            DataTable? columns = null;
            try
            {
                // The restriction array is catalog, schema, table, column. Null entries leave that
                // part unfiltered, so an empty schema is passed as null.
                columns = connection.GetSchema(
                    "Columns",
                    new[] { null!, string.IsNullOrEmpty(table.Schema) ? null! : table.Schema, table.Name!, null! });
            }
            catch
            {
                // Fallback: get all columns and filter locally (some drivers ignore filters).
                columns = SafeGetSchema(connection, "Columns");
            }

            // SafeGetSchema returns null when even the unfiltered read fails, which ends here with
            // an empty result.
            if (columns == null)
            {
                return Array.Empty<ColumnInfo>();
            }

            // Local filtering as a safety net
            var list = new List<ColumnInfo>();
            foreach (DataRow row in columns.Rows)
            {
                var tableName = GetSchemaValue(row, "TABLE_NAME");
                // A row is rejected only when its table name is non-blank and different. Rows from
                // drivers that leave TABLE_NAME blank are therefore kept.
                if (!string.IsNullOrWhiteSpace(tableName) && !tableName.Equals(table.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var schemaName = GetSchemaValue(row, "TABLE_SCHEM", "TABLE_OWNER", "TABLE_QUALIFIER");
                // Schema mismatch needs both sides non-blank, so a table with no schema accepts
                // columns from any schema.
                if (!string.IsNullOrWhiteSpace(table.Schema) && !string.IsNullOrWhiteSpace(schemaName) &&
                    !schemaName.Equals(table.Schema, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var columnName = GetSchemaValue(row, "COLUMN_NAME");
                if (string.IsNullOrWhiteSpace(columnName))
                {
                    continue;
                }

                // Falls through the candidates in order and yields an empty string if none exists
                // or all are blank.
                var typeName = GetSchemaValue(row, "TYPE_NAME", StringTable.LR(), "DATA_TYPE");
                // Stays null when neither column exists or parses. For example, DBNull in
                // ORDINAL_POSITION and "4" in ORDINAL gives 4.
                var ordinal = GetSchemaInt(row, "ORDINAL_POSITION", "ORDINAL");
                var isNullable = IsNullable(row);

                list.Add(new ColumnInfo
                {
                    Name = columnName,
                    Ordinal = ordinal,
                    DataType = typeName,
                    IsNullable = isNullable
                });
            }

            // Detect primary keys and foreign keys.
            var pkColumns = GetODBCPrimaryKeys(connection, table);
            // Both key lookups swallow their own failures and return empty collections, so a
            // driver without key metadata still yields the column list.
            var fkMappings = GetODBCForeignKeys(connection, table);

            foreach (var col in list)
            {
                if (pkColumns.Contains(col.Name))
                {
                    col.IsPrimaryKey = true;
                }

                // Matching is case-insensitive because the dictionary is built with
                // OrdinalIgnoreCase.
                if (fkMappings.TryGetValue(col.Name, out var reference))
                {
                    col.IsForeignKey = true;
                    col.ReferencesTable = reference.ReferencesTable;
                    col.ReferencesColumn = reference.ReferencesColumn;
                }
            }

            // Columns without an ordinal sort last via int.MaxValue, and ties fall back to name.
            // For example, ordinals 2, null, 1 come out as 1, 2, null.
            return list
                .OrderBy(c => c.Ordinal ?? int.MaxValue)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<ColumnInfo>();
        }
    }

    /// <summary>
    /// The method is not async, so the argument checks throw directly to the caller instead of
    /// through the returned Task. The query first runs unchanged. The retry path below only applies
    /// when that attempt fails.
    /// </summary>
    public static Task<DataTable> QueryTableAsync(string connectionString, string query)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("ODBC connection string is required.");
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            throw new InvalidOperationException("Raw query is required.");
        }

        var normalizedQuery = NormalizeOptionalSemicolon(query);

        return Task.Run(() =>
        {
            using var connection = new OdbcConnection(connectionString);
            connection.Open();

            try
            {
                return QueryToDataTable(connection, normalizedQuery, null);
            }
            catch (OdbcException ex) when (IsClauseOrderingSyntaxError(ex) &&
                                           TryExtractTopLevelFetchFirst(normalizedQuery, out var strippedQuery, out var limit))
            {
                return QueryToDataTable(connection, strippedQuery, limit);
            }
        });
    }

    /// <summary>
    /// Unlike QueryTableAsync, this strips a trailing FETCH FIRST clause up front without trying it
    /// on the server first. For example, "SELECT * FROM T FETCH FIRST 50 ROWS ONLY;" runs as
    /// "SELECT * FROM T" with a 50-row cap.
    /// </summary>
    public static Task<DataTable> QueryTableWithLimitAsync(string connectionString, string query)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("ODBC connection string is required.");
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            throw new InvalidOperationException("Raw query is required.");
        }

        var normalizedQuery = NormalizeOptionalSemicolon(query);
        int? effectiveLimit = null;
        var effectiveQuery = normalizedQuery;
        if (TryExtractTopLevelFetchFirst(normalizedQuery, out var strippedQuery, out var extractedLimit))
        {
            effectiveQuery = strippedQuery;
            effectiveLimit = extractedLimit;
        }

        return Task.Run(() =>
        {
            using var connection = new OdbcConnection(connectionString);
            connection.Open();
            return QueryToDataTable(connection, effectiveQuery, effectiveLimit);
        });
    }

    /// <summary>
    /// Runs the command with a 120-second timeout. A null, zero or negative limit takes the
    /// unbounded Fill path at the end.
    /// </summary>
    private static DataTable QueryToDataTable(OdbcConnection connection, string query, int? limit)
    {
        using var command = new OdbcCommand(query, connection);
        command.CommandTimeout = 120;

        using var adapter = new OdbcDataAdapter(command);
        if (limit.HasValue && limit.Value > 0)
        {
            var dataSet = new DataSet();
            // Use Fill(startRecord, maxRecords) overload to limit rows fetched
            adapter.Fill(dataSet, 0, limit.Value, "Result");
            
            // When the command produced no result set, no table is added, so an empty "Result"
            // table is returned instead.
            if (dataSet.Tables.Count > 0)
            {
                var dataTable = dataSet.Tables[0];
                dataTable.TableName = "Result";
                return dataTable;
            }
            return new DataTable("Result");
        }

        var table = new DataTable("Result");
        adapter.Fill(table);
        return table;
    }

    /// <summary>
    /// Returns true if any individual ODBC error has SQLSTATE 42000 or 42601 or mentions "syntax".
    /// Otherwise it falls back to the exception's combined message.
    /// </summary>
    private static bool IsClauseOrderingSyntaxError(OdbcException ex)
    {
        if (ex == null)
        {
            return false;
        }

        foreach (OdbcError error in ex.Errors)
        {
            if (string.Equals(error.SQLState, "42000", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(error.SQLState, "42601", StringComparison.OrdinalIgnoreCase) ||
                error.Message.Contains("syntax", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return ex.Message.Contains("syntax", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The pattern only matches at the very end of the string and needs whitespace before FETCH. It
    /// accepts ROW or ROWS and an optional WITH RR suffix. For example, "SELECT a FROM t FETCH
    /// FIRST 10 ROWS ONLY WITH RR" gives "SELECT a FROM t" and 10.
    /// </summary>
    private static bool TryExtractTopLevelFetchFirst(string query, out string strippedQuery, out int limit)
    {
        strippedQuery = query;
        limit = 0;

        var match = Regex.Match(
            query ?? string.Empty,
            @"(?is)\s+FETCH\s+FIRST\s+(?<n>\d+)\s+ROWS?\s+ONLY(?:\s+WITH\s+RR)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // NumberStyles.None accepts digits only. A count too large for int fails TryParse, and a
        // count of 0 is rejected, so both leave the query untouched.
        if (!match.Success
            || !int.TryParse(match.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out limit)
            || limit <= 0)
        {
            return false;
        }

        // Returns false if nothing meaningful remains before the clause, so a bare clause is never
        // turned into an empty query.
        strippedQuery = (query ?? string.Empty).Substring(0, match.Index).TrimEnd();
        return !string.IsNullOrWhiteSpace(strippedQuery);
    }

    /// <summary>
    /// Trims the query and removes every trailing semicolon, even when separated by whitespace. For
    /// example, "SELECT 1 ; ;" becomes "SELECT 1". Null becomes an empty string.
    /// </summary>
    private static string NormalizeOptionalSemicolon(string query)
    {
        var trimmed = (query ?? string.Empty).Trim();
        while (trimmed.EndsWith(";", StringComparison.Ordinal))
        {
            trimmed = trimmed[..^1].TrimEnd();
        }

        return trimmed;
    }

    /// <summary>
    /// Reads columns with a parameterized command instead of GetSchema. Result columns are accessed
    /// by fixed names, so a result lacking one of them throws inside the try and yields an empty
    /// list. Rows keep the order returned by the server and get no key flags.
    /// </summary>
    public static Task<IReadOnlyList<ColumnInfo>> GetColumnsOrEmptyAsync(string connectionString, TableInfo table)
    {
        if (string.IsNullOrWhiteSpace(connectionString) || table == null)
        {
            return Task.FromResult<IReadOnlyList<ColumnInfo>>(Array.Empty<ColumnInfo>());
        }

        return Task.Run<IReadOnlyList<ColumnInfo>>(() =>
        {
            try
            {
                using var connection = new OdbcConnection(connectionString);
                connection.Open();

                using var command = new OdbcCommand(StringTable.Lk(), connection);
                command.CommandTimeout = 120;
                // OdbcCommand binds parameters by position, so these two Add calls must stay in
                // the order the command text expects. A null schema or name is sent as an empty
                // string.
                command.Parameters.Add(StringTable.LL(), OdbcType.VarChar, 128).Value = table.Schema ?? string.Empty;
                command.Parameters.Add(StringTable.Ll(), OdbcType.VarChar, 128).Value = table.Name ?? string.Empty;

                using var adapter = new OdbcDataAdapter(command);
                var result = new DataTable(StringTable.LM());
                adapter.Fill(result);

                var list = new List<ColumnInfo>();
                foreach (DataRow row in result.Rows)
                {
                    var columnName = Convert.ToString(row["COLUMN_NAME"])?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(columnName))
                    {
                        continue;
                    }

                    int? ordinal = null;
                    if (int.TryParse(Convert.ToString(row["ORDINAL_POSITION"]), out var parsedOrdinal))
                    {
                        ordinal = parsedOrdinal;
                    }

                    var nullableText = Convert.ToString(row["IS_NULLABLE"])?.Trim() ?? string.Empty;
                    // Only the three listed values mark a column non-nullable. Blank or any other
                    // text counts as nullable.
                    var isNullable = !nullableText.Equals(StringTable.LN(), StringComparison.OrdinalIgnoreCase) &&
                                     !nullableText.Equals("NO", StringComparison.OrdinalIgnoreCase) &&
                                     nullableText != "0";

                    list.Add(new ColumnInfo
                    {
                        Name = columnName,
                        Ordinal = ordinal,
                        DataType = Convert.ToString(row["DATA_TYPE"])?.Trim() ?? string.Empty,
                        IsNullable = isNullable
                    });
                }

                return list;
            }
            catch
            {
                return Array.Empty<ColumnInfo>();
            }
        });
    }

    /// <summary>
    /// Collects primary key column names using the catalog, schema and table restrictions. The set
    /// is case-insensitive, and a driver failure leaves it empty.
    /// </summary>
    private static HashSet<string> GetODBCPrimaryKeys(OdbcConnection connection, TableInfo table)
    {
        var pks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var pkTable = connection.GetSchema("PrimaryKeys", new[] { null!, table.Schema!, table.Name! });
            foreach (DataRow row in pkTable.Rows)
            {
                var colName = GetSchemaValue(row, "COLUMN_NAME");
                if (!string.IsNullOrWhiteSpace(colName))
                {
                    pks.Add(colName);
                }
            }
        }
        catch { /* Safe to ignore if driver does not support PrimaryKeys */ }
        return pks;
    }

    /// <summary>
    /// Maps each foreign key column to the table and column it references. Rows without a column or
    /// referenced table are skipped. A later row for the same column overwrites an earlier one, and
    /// the referenced column may be empty.
    /// </summary>
    private static Dictionary<string, (string ReferencesTable, string ReferencesColumn)> GetODBCForeignKeys(OdbcConnection connection, TableInfo table)
    {
        var fks = new Dictionary<string, (string ReferencesTable, string ReferencesColumn)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var fkTable = connection.GetSchema("ForeignKeys", new[] { null!, table.Schema!, table.Name! });
            foreach (DataRow row in fkTable.Rows)
            {
                var colName = GetSchemaValue(row, "FKCOLUMN_NAME", "FK_COLUMN_NAME", "COLUMN_NAME");
                var refTable = GetSchemaValue(row, "PKTABLE_NAME", "PK_TABLE_NAME", StringTable.fe());
                var refCol = GetSchemaValue(row, "PKCOLUMN_NAME", "PK_COLUMN_NAME", StringTable.fG());

                if (!string.IsNullOrWhiteSpace(colName) && !string.IsNullOrWhiteSpace(refTable))
                {
                    fks[colName] = (refTable, refCol);
                }
            }
        }
        catch { /* Safe to ignore if driver does not support ForeignKeys */ }
        return fks;
    }

    /// <summary>
    /// Turns any exception from GetSchema into null so callers can fall back or return empty
    /// results.
    /// </summary>
    private static DataTable? SafeGetSchema(OdbcConnection connection, string schemaName)
    {
        try
        {
            return connection.GetSchema(schemaName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles embedded quotes. For example, my"tab becomes
    /// "my""tab", and null becomes "".
    /// </summary>
    public static string QuoteIdentifier(string name)
    {
        return "\"" + (name ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// A blank schema yields just the quoted name, such as "Orders". Otherwise both parts are
    /// quoted and joined, as in "dbo"."Orders".
    /// </summary>
    public static string QualifiedName(TableInfo table)
    {
        if (string.IsNullOrWhiteSpace(table.Schema))
        {
            return QuoteIdentifier(table.Name);
        }

        return QuoteIdentifier(table.Schema) + "." + QuoteIdentifier(table.Name);
    }

    /// <summary>
    /// Candidates missing from the table are skipped. DBNull converts to an empty string, so it
    /// also falls through to the next candidate. The first non-blank value is returned trimmed.
    /// </summary>
    private static string GetSchemaValue(DataRow row, params string[] names)
    {
        foreach (var candidate in names)
        {
            if (!row.Table.Columns.Contains(candidate))
            {
                continue;
            }

            var raw = Convert.ToString(row[candidate]);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return raw.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Candidates that are missing or do not parse as int with the current culture's rules are
    /// skipped. The method returns null if none succeeds.
    /// </summary>
    private static int? GetSchemaInt(DataRow row, params string[] names)
    {
        foreach (var candidate in names)
        {
            if (!row.Table.Columns.Contains(candidate))
            {
                continue;
            }

            if (int.TryParse(Convert.ToString(row[candidate]), out var parsedValue))
            {
                return parsedValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Only NO or 0 mark a column non-nullable. Blank or unrecognized values, such as "UNKNOWN",
    /// fall back to nullable.
    /// </summary>
    private static bool IsNullable(DataRow row)
    {
        var nullableText = GetSchemaValue(row, "IS_NULLABLE", "NULLABLE");
        if (string.IsNullOrWhiteSpace(nullableText))
        {
            return true;
        }

        if (nullableText.Equals("NO", StringComparison.OrdinalIgnoreCase) ||
            nullableText == "0")
        {
            return false;
        }

        if (nullableText.Equals("YES", StringComparison.OrdinalIgnoreCase) ||
            nullableText == "1")
        {
            return true;
        }

        return true;
    }
}
