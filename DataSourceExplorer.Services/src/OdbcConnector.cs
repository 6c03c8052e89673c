/*
 * Connects to ODBC sources and to Excel workbooks behind one connector contract: testing a
 * connection, listing tables and columns, running queries and building sample queries. Each public
 * operation first checks whether the connection string looks like Excel. If it does, it pulls a
 * workbook path out of the string and reads the file directly with ClosedXML, without opening any
 * ODBC connection. Otherwise it opens a new OdbcConnection per call and reads the provider's
 * schema collections or runs the SQL. A sample query of the form SELECT LIMIT(n) is retried as a
 * plain SELECT capped at n rows when the driver rejects it as a syntax error.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Text.RegularExpressions;
using App.Resources;
using ClosedXML.Excel;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Services;

/// <summary>
/// Generic ODBC connector. Matches any connection string that names an ODBC
/// driver or DSN and uses the .NET ODBC provider's schema API to discover
/// tables and columns. Excel workbooks are read directly from the file.
/// </summary>
public sealed class OdbcConnector : IDataSourceConnector
{
    public string Name => "ODBC (generic)";

    /// <summary>
    /// Only substring tests are made; the type argument is not consulted, so any string containing
    /// Driver= or DSN= is claimed, whatever source type is passed.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString) =>
        connectionString.Contains("Driver=", StringComparison.OrdinalIgnoreCase) ||
        connectionString.Contains("DSN=", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true when the connection string targets a known Access driver alias.
    /// </summary>
    public static bool IsMicrosoftAccessConnectionString(string? connectionString)
    {
        // A null string is treated as empty, so every one of these predicates returns false for
        // null rather than throwing.
        var value = connectionString ?? string.Empty;
        return value.Contains("Microsoft Access", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Microsoft.ACE.OLEDB", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Microsoft.Jet.OLEDB", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Access Driver", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("MDBTOOLS", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMicrosoftExcelConnectionString(string? connectionString)
    {
        var value = connectionString ?? string.Empty;
        // An OLEDB provider name or any of the listed extensions is enough to match, so a string
        // can satisfy both this check and the Access check; callers test Excel first.
        return value.Contains("Microsoft Excel", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Excel Driver", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Microsoft.ACE.OLEDB", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Microsoft.Jet.OLEDB", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(".xlsx", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(".xlsm", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(".xls", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(".xlsb", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDBaseConnectionString(string? connectionString)
    {
        var value = connectionString ?? string.Empty;
        return value.Contains("dBASE", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("dbase", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("dBASE Driver", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps the name in brackets and doubles each closing bracket, so "a]b" becomes "[a]]b]"; null
    /// becomes "[]".
    /// </summary>
    public static string QuoteMicrosoftAccessIdentifier(string identifier) =>
        "[" + (identifier ?? string.Empty).Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// Returns null unless the string passes the Excel check and yields a setting value ending in a
    /// workbook extension; the value is returned as found, without unquoting.
    /// </summary>
    public static string TryGetExcelWorkbookPath(string connectionString)
    {
        if (!IsMicrosoftExcelConnectionString(connectionString))
        {
            return null;
        }

        var raw = TryGetWorkbookPathSetting(connectionString ?? string.Empty);
        if (!LooksLikeWorkbookPath(raw))
        {
            return null;
        }

        return raw;
    }

    /// <summary>
    /// Tries the keys in the order given and returns the first non-blank, trimmed value. The ODBC
    /// builder is tried first, matching key names case-insensitively. If parsing fails or no key
    /// yields a value, a regex scan of the raw text is tried, with each key matched at a word
    /// boundary and followed by '='. Returns null when both passes find nothing.
    /// </summary>
    private static string TryGetConnectionStringValue(string connectionString, params string[] keys)
    {
        try
        {
            var builder = new OdbcConnectionStringBuilder(connectionString);
            foreach (var key in keys)
            {
                foreach (var builderKey in builder.Keys)
                {
                    var rawKey = Convert.ToString(builderKey) ?? string.Empty;
                    if (rawKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        var candidate = Convert.ToString(builder[rawKey]) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(candidate))
                        {
                            return candidate.Trim();
                        }
                    }
                }
            }
        }
        catch
        {
            // Fall back to loose extraction below.
        }

        // This loop also runs when the builder parsed successfully but none of the keys carried a
        // non-blank value.
        foreach (var rawKey in keys)
        {
            var match = Regex.Match(connectionString ?? string.Empty, @"(?i)\b" + Regex.Escape(rawKey) + "\\s*=\\s*(?:\"([^\";]+)\"|'([^';]+)'|([^;]+))", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var candidate = match.Groups[1].Value.Trim();
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The candidate key names come from the string table, in a fixed priority order; a blank
    /// connection string short-circuits to null.
    /// </summary>
    private static string TryGetWorkbookPathSetting(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        return TryGetConnectionStringValue(
            connectionString,
            StringTable.GetText46(),
            StringTable.GetText47(),
            StringTable.GetText48(),
            StringTable.GetText49(),
            StringTable.GetText50(),
            StringTable.GetText51(),
            StringTable.GetText52());
    }

    /// <summary>
    /// Strips one layer of double quotes, brackets or single quotes and un-doubles the matching
    /// escape. For example, "[My]]Sheet]" yields "My]Sheet". Other text is only trimmed. It is used
    /// for sheet names and column names taken from query text.
    /// </summary>
    private static string ResolveWorkbookFileName(string value)
    {
        var path = (value ?? string.Empty).Trim();
        if (path.StartsWith("\"", StringComparison.Ordinal) && path.EndsWith("\"", StringComparison.Ordinal) && path.Length >= 2)
        {
            return path[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
        }

        if (path.StartsWith("[", StringComparison.Ordinal) && path.EndsWith("]", StringComparison.Ordinal) && path.Length >= 2)
        {
            return path[1..^1].Replace("]]", "]", StringComparison.Ordinal);
        }

        if (path.Length >= 2 && path[0] == '\'' && path[^1] == '\'')
        {
            return path[1..^1].Replace("''", "'", StringComparison.Ordinal);
        }

        return path;
    }

    private static bool LooksLikeWorkbookPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = path.Trim();
        return normalized.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(".xlsb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each worksheet with a used range becomes one table named after the sheet; empty sheets are
    /// left out.
    /// </summary>
    private static IReadOnlyList<TableInfo> ListExcelTablesCore(string workbookPath)
    {
        var result = new List<TableInfo>();
        using var workbook = new XLWorkbook(workbookPath);
        foreach (var sheet in workbook.Worksheets)
        {
            if (sheet.RangeUsed() != null)
            {
                result.Add(new TableInfo
                {
                    Name = sheet.Name,
                    Kind = StringTable.GetText55()
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Scans the used range one column at a time. The type label comes from the first non-empty
    /// cell found top-down, and the scan of that column stops there. Columns with no values are
    /// skipped. Ordinal counts only the columns kept, while ColumnNumber keeps the sheet position:
    /// with a used range B..D and C empty, B gets ordinal 1 and number 2, D gets ordinal 2 and
    /// number 4.
    /// </summary>
    private static IReadOnlyList<ExcelColumn> ListExcelColumnsCore(string workbookPath, string sheetName)
    {
        using var workbook = new XLWorkbook(workbookPath);
        var sheet = workbook.Worksheet(sheetName);
        var used = sheet.RangeUsed();
        if (used == null)
        {
            return Array.Empty<ExcelColumn>();
        }

        var firstRow = used.RangeAddress.FirstAddress.RowNumber;
        var lastRow = used.RangeAddress.LastAddress.RowNumber;
        var firstColumn = used.RangeAddress.FirstAddress.ColumnNumber;
        var lastColumn = used.RangeAddress.LastAddress.ColumnNumber;
        // The column name joins the sheet's position with the column letter; for example, sheet
        // position 1 and column 3 give "1C".
        var position = sheet.Position;

        var columns = new List<ExcelColumn>();
        var ordinal = 0;
        for (var column = firstColumn; column <= lastColumn; column++)
        {
            var hasValue = false;
            var dataType = StringTable.GetText56();
            for (var row = firstRow; row <= lastRow; row++)
            {
                var cell = sheet.Cell(row, column);
                if (cell.IsEmpty())
                {
                    continue;
                }

                hasValue = true;
                dataType = cell.DataType switch
                {
                    XLDataType.Number => StringTable.GetText57(),
                    XLDataType.DateTime => StringTable.GetText58(),
                    XLDataType.Boolean => StringTable.GetText59(),
                    XLDataType.TimeSpan => StringTable.GetText60(),
                    _ => StringTable.GetText56()
                };
                break;
            }

            if (hasValue)
            {
                ordinal++;
                columns.Add(new ExcelColumn
                {
                    Name = $"{position}{XLHelper.GetColumnLetterFromNumber(column, false)}",
                    ColumnNumber = column,
                    Ordinal = ordinal,
                    DataType = dataType
                });
            }
        }

        return columns;
    }

    /// <summary>
    /// Parses the SQL with a pattern from the string table, reading the sheet, row-limit and
    /// column-list groups by names from that table. The row limit defaults to 100 and is clamped to
    /// at least 1, so a requested 0 returns one row. Column discovery opens the workbook separately
    /// from the row read below.
    /// </summary>
    private static DataTable QueryExcelWorkbook(string workbookPath, string sql)
    {
        var match = Regex.Match(
            (sql ?? string.Empty).Trim().TrimEnd(';'),
            StringTable.GetText61(),
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!match.Success)
        {
            throw new InvalidOperationException(StringTable.GetText62());
        }

        var sheetName = ResolveWorkbookFileName(match.Groups[StringTable.GetText63()].Value);
        var limit = 100;
        // A limit group that did not match or does not parse as an int leaves the default of 100.
        if (match.Groups[StringTable.GetText64()].Success &&
            int.TryParse(match.Groups[StringTable.GetText64()].Value, out var requested))
        {
            limit = Math.Max(1, requested);
        }

        var columns = ListExcelColumnsCore(workbookPath, sheetName);
        if (columns.Count == 0)
        {
            return new DataTable(sheetName);
        }

        IReadOnlyList<ExcelColumn> selected;
        var columnList = match.Groups[StringTable.GetText65()].Value.Trim();
        // A column list equal to the string-table marker selects every discovered column;
        // otherwise the comma-separated names are unquoted and matched case-insensitively against
        // the generated names.
        if (columnList == StringTable.GetText66())
        {
            selected = columns;
        }
        else
        {
            var names = columnList.Split(',')
                .Select(ResolveWorkbookFileName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
            selected = columns.Where(column => names.Contains(column.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            // When no listed name matches, all columns are returned instead of an empty result.
            if (selected.Count == 0)
            {
                selected = columns;
            }
        }

        using var workbook = new XLWorkbook(workbookPath);
        var sheet = workbook.Worksheet(sheetName);
        var used = sheet.RangeUsed();
        var result = new DataTable(sheetName);
        foreach (var column in selected)
        {
            // Columns are typed as object because each cell may hold a string, double, DateTime or
            // bool.
            result.Columns.Add(column.Name, typeof(object));
        }

        if (used == null)
        {
            return result;
        }

        var firstRow = used.RangeAddress.FirstAddress.RowNumber;
        var lastRow = used.RangeAddress.LastAddress.RowNumber;
        var added = 0;
        // Reading starts at the first used row, so any header row in the sheet comes back as data.
        // Rows whose selected cells are all empty are skipped and do not count toward the limit.
        for (var row = firstRow; row <= lastRow; row++)
        {
            var values = new object[selected.Count];
            var hasValue = false;
            for (var index = 0; index < selected.Count; index++)
            {
                var cell = sheet.Cell(row, selected[index].ColumnNumber);
                if (cell.IsEmpty())
                {
                    values[index] = DBNull.Value;
                    continue;
                }

                hasValue = true;
                // The formatted text is the default value; it is replaced by a typed value only
                // when the cell type matches and conversion succeeds.
                values[index] = cell.GetFormattedString();
                if (cell.DataType == XLDataType.Number && double.TryParse(cell.Value.ToString(), out var number))
                {
                    values[index] = number;
                }
                else if (cell.DataType == XLDataType.DateTime && cell.TryGetValue<DateTime>(out var date))
                {
                    values[index] = date;
                }
                else if (cell.DataType == XLDataType.Boolean && cell.TryGetValue<bool>(out var flag))
                {
                    values[index] = flag;
                }
            }

            if (hasValue)
            {
                result.Rows.Add(values);
                added++;
                if (added >= limit)
                {
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// For Excel this checks only that a workbook path was extracted and that the file exists; no
    /// ODBC connection is opened. Any exception, including a failed open, yields false.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> TestConnectionAsync(string connectionString)
    {
        try
        {
            if (IsMicrosoftExcelConnectionString(connectionString))
            {
                var path = TryGetExcelWorkbookPath(connectionString);
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            }

            await using var conn = new OdbcConnection(connectionString);
            await conn.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any failure, whether during open or schema reading, is swallowed and returns an empty list.
    /// Names starting with MSys are dropped, and for dBASE strings every kind is replaced with DBF.
    /// Results are sorted by schema, then name, case-insensitively.
    /// </summary>
    public async System.Threading.Tasks.Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            if (IsMicrosoftExcelConnectionString(connectionString))
            {
                var workbookPath = TryGetExcelWorkbookPath(connectionString);
                if (string.IsNullOrWhiteSpace(workbookPath) || !File.Exists(workbookPath))
                {
                    return Array.Empty<TableInfo>();
                }

                return ListExcelTablesCore(workbookPath);
            }

            var result = new List<TableInfo>();
            await using var conn = new OdbcConnection(connectionString);
            await conn.OpenAsync();

            // The unrestricted Tables collection is requested; a null result means the provider
            // could not supply it.
            var schema = TryGetColumnsAccess(conn, "Tables");
            if (schema == null)
            {
                return result;
            }

            foreach (DataRow row in schema.Rows)
            {
                var name = Convert.ToString(row["TABLE_NAME"]) ?? "";
                var tableSchema = schema.Columns.Contains("TABLE_SCHEMA")
                    ? Convert.ToString(row["TABLE_SCHEMA"]) ?? ""
                    : "";
                var kind = Convert.ToString(row["TABLE_TYPE"]) ?? "Table";

                if (string.IsNullOrWhiteSpace(name) || name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                result.Add(new TableInfo
                {
                    Name = name,
                    Schema = tableSchema,
                    Kind = IsDBaseConnectionString(connectionString) ? "DBF" : kind
                });
            }

            return result.OrderBy(t => t.Schema, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                         .ToList();
        }
        catch
        {
            return Array.Empty<TableInfo>();
        }
    }

    /// <summary>
    /// For Excel the table name is used as the sheet name, and every column is reported as
    /// nullable. Unlike ListTablesAsync, failures to open the ODBC connection are not caught and
    /// propagate to the caller.
    /// </summary>
    public async System.Threading.Tasks.Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(
        string connectionString, TableInfo table)
    {
        if (IsMicrosoftExcelConnectionString(connectionString))
        {
            var workbookPath = TryGetExcelWorkbookPath(connectionString);
            if (string.IsNullOrWhiteSpace(workbookPath) || !File.Exists(workbookPath))
            {
                return Array.Empty<ColumnInfo>();
            }

            return ListExcelColumnsCore(workbookPath, table.Name).Select(column => new ColumnInfo
            {
                Name = column.Name,
                Ordinal = column.Ordinal,
                DataType = column.DataType,
                IsNullable = true
            }).ToList();
        }

        var list = new List<ColumnInfo>();
        await using var conn = new OdbcConnection(connectionString);
        await conn.OpenAsync();

        DataTable? cols;
        try
        {
            // Restrictions are catalog, schema, table and column; if the restricted call throws,
            // the whole Columns collection is fetched instead. Rows are therefore filtered by
            // TABLE_NAME below in either case.
            cols = conn.GetSchema("Columns", new[] { null, table.Schema, table.Name, null });
        }
        catch
        {
            cols = TryGetColumnsAccess(conn, "Columns");
        }

        if (cols != null)
        {
            foreach (DataRow row in cols.Rows)
            {
                var tableName = Convert.ToString(row["TABLE_NAME"]) ?? "";
                if (!tableName.Equals(table.Name, StringComparison.OrdinalIgnoreCase)) continue;

                var name = Convert.ToString(row["COLUMN_NAME"]) ?? "";
                var dataType = cols.Columns.Contains("TYPE_NAME")
                    ? Convert.ToString(row["TYPE_NAME"]) ?? ""
                    : "";
                var ordinal = cols.Columns.Contains("ORDINAL_POSITION")
                    ? TryParseInt(row["ORDINAL_POSITION"])
                    : null;
                // Nullability counts only an explicit "YES"; when the provider omits the column,
                // true is assumed.
                var isNullable = cols.Columns.Contains("IS_NULLABLE")
                    ? string.Equals(Convert.ToString(row["IS_NULLABLE"]), "YES", StringComparison.OrdinalIgnoreCase)
                    : true;

                if (!string.IsNullOrWhiteSpace(name))
                {
                    list.Add(new ColumnInfo
                    {
                        Name = name,
                        DataType = dataType,
                        Ordinal = ordinal,
                        IsNullable = isNullable
                    });
                }
            }
        }

        // Second pass: primary keys + foreign keys.
        var pkSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keyed by the referencing column; if several foreign-key rows name the same column, the
        // last row read wins.
        var fkMap = new Dictionary<string, (string Table, string Column)>(StringComparer.OrdinalIgnoreCase);
        // Key lookups are optional: a provider that lacks these collections, or lacks the expected
        // column names, leaves the columns unmarked rather than failing.
        try
        {
            var pkTable = conn.GetSchema("PrimaryKeys", new[] { null, table.Schema, table.Name });
            foreach (DataRow r in pkTable.Rows)
            {
                var col = Convert.ToString(r["COLUMN_NAME"]);
                if (!string.IsNullOrWhiteSpace(col)) pkSet.Add(col);
            }
        }
        catch { }

        try
        {
            var fkTable = conn.GetSchema("ForeignKeys", new[] { null, table.Schema, table.Name });
            foreach (DataRow r in fkTable.Rows)
            {
                var fromCol = Convert.ToString(r["FK_COLUMN_NAME"]) ?? "";
                var toTable = Convert.ToString(r["PK_TABLE_NAME"]) ?? "";
                var toCol = Convert.ToString(r["PK_COLUMN_NAME"]) ?? "";
                if (!string.IsNullOrWhiteSpace(fromCol) && !string.IsNullOrWhiteSpace(toTable))
                {
                    fkMap[fromCol] = (toTable, toCol);
                }
            }
        }
        catch { }

        foreach (var c in list)
        {
            if (pkSet.Contains(c.Name)) c.IsPrimaryKey = true;
            if (fkMap.TryGetValue(c.Name, out var fk))
            {
                c.IsForeignKey = true;
                c.ReferencesTable = fk.Table;
                c.ReferencesColumn = fk.Column;
            }
        }

        // Columns without an ordinal sort after all numbered ones by using int.MaxValue, then by
        // name.
        return list.OrderBy(c => c.Ordinal ?? int.MaxValue)
                   .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                   .ToList();
    }

    /// <summary>
    /// For Excel, a missing workbook throws FileNotFoundException. Otherwise the SQL is trimmed of
    /// trailing semicolons and run. A syntax-class OdbcException on a SELECT LIMIT(n) query
    /// triggers one retry. For example, "SELECT LIMIT(100) * FROM [T];" becomes "SELECT LIMIT(100)
    /// * FROM [T]", and that is retried as "SELECT * FROM [T]" with at most 100 rows.
    /// </summary>
    public async System.Threading.Tasks.Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        if (IsMicrosoftExcelConnectionString(connectionString))
        {
            var workbookPath = TryGetExcelWorkbookPath(connectionString);
            if (string.IsNullOrWhiteSpace(workbookPath) || !File.Exists(workbookPath))
            {
                throw new FileNotFoundException("The Excel workbook could not be found.", workbookPath);
            }

            return QueryExcelWorkbook(workbookPath, sql);
        }

        var normalized = NormalizeSql(sql);

        try
        {
            return await QueryAsync(connectionString, normalized, null);
        }
        catch (OdbcException ex) when (IsPlainSelectFallbackCandidate(ex) &&
                                       TryExtractLimitedTopSelect(normalized, out var fallbackSql, out var fallbackMaxRows))
        {
            return await QueryAsync(connectionString, fallbackSql, fallbackMaxRows);
        }
    }

    /// <summary>
    /// With a positive row cap, the data adapter fills starting at record 0 with that many records,
    /// so the limit is applied client-side. Without one, the reader is loaded in full.
    /// </summary>
    private static async System.Threading.Tasks.Task<DataTable> QueryAsync(
        string connectionString, string sql, int? maxRows)
    {
        await using var conn = new OdbcConnection(connectionString);
        await conn.OpenAsync();

        await using var cmd = new OdbcCommand(sql, conn);
        if (maxRows is not null && maxRows.Value > 0)
        {
            using var adapter = new OdbcDataAdapter(cmd);
            var set = new DataSet();
            adapter.Fill(set, 0, maxRows.Value, "Query");
            return set.Tables.Count > 0 ? set.Tables[0] : new DataTable("Query");
        }

        var result = new DataTable();
        await using var reader = await cmd.ExecuteReaderAsync();
        result.Load(reader);
        return result;
    }

    /// <summary>
    /// Repeated trailing semicolons and the spaces between them are removed, so "SELECT 1 ;;"
    /// becomes "SELECT 1".
    /// </summary>
    private static string NormalizeSql(string sql)
    {
        var normalized = (sql ?? string.Empty).Trim();
        while (normalized.EndsWith(";", StringComparison.Ordinal))
        {
            normalized = normalized[..^1].TrimEnd();
        }

        return normalized;
    }

    /// <summary>
    /// Matches the ODBC SQLSTATEs 42000 and 42S22 on any error record, or "Syntax error" text in an
    /// error or in the exception message.
    /// </summary>
    private static bool IsPlainSelectFallbackCandidate(OdbcException ex)
    {
        foreach (OdbcError error in ex.Errors)
        {
            if (string.Equals(error.SQLState, "42000", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(error.SQLState, "42S22", StringComparison.OrdinalIgnoreCase) ||
                error.Message.Contains("Syntax error", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return ex.Message.Contains("Syntax error", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires the whole statement to be SELECT LIMIT(digits) followed by the rest. A row count
    /// that overflows int or equals 0 returns false. On failure plainSql stays the input, and
    /// maxRows is 0 or whatever was parsed.
    /// </summary>
    private static bool TryExtractLimitedTopSelect(string sql, out string plainSql, out int maxRows)
    {
        plainSql = sql;
        maxRows = 0;

        var match = Regex.Match(
            sql ?? string.Empty,
            @"^\s*SELECT\s+LIMIT\((?<rows>\d+)\)\s+(?<rest>.+?)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (!match.Success ||
            !int.TryParse(match.Groups["rows"].Value, out maxRows) ||
            maxRows <= 0)
        {
            return false;
        }

        plainSql = "SELECT " + match.Groups["rest"].Value.Trim();
        return !string.IsNullOrWhiteSpace(plainSql);
    }

    /// <summary>
    /// A null table yields a placeholder query. dBASE tables get a TOP 1000 form; everything else
    /// gets the LIMIT(100) form, which QueryAsync can rewrite if the driver rejects it.
    /// </summary>
    public string GetSampleQuery(TableInfo table)
    {
        if (table is null)
        {
            return "SELECT *\nFROM table_name";
        }

        var qualifiedName = string.IsNullOrWhiteSpace(table.Schema)
            ? QuoteMicrosoftAccessIdentifier(table.Name)
            : QuoteMicrosoftAccessIdentifier(table.Schema) + "." + QuoteMicrosoftAccessIdentifier(table.Name);

        if (IsDBaseConnectionString(qualifiedName) || string.Equals(table.Kind, "DBF", StringComparison.OrdinalIgnoreCase))
        {
            return $"SELECT TOP 1000 * FROM {qualifiedName};";
        }

        return $"SELECT LIMIT(100) * FROM {qualifiedName};";
    }

    /// <summary>
    /// Returns null instead of throwing, so callers can treat an unsupported schema collection as
    /// absent.
    /// </summary>
    private static DataTable? TryGetColumnsAccess(OdbcConnection conn, string schemaName)
    {
        try
        {
            return conn.GetSchema(schemaName);
        }
        catch
        {
            return null;
        }
    }

    private static int? TryParseInt(object? value)
    {
        if (value is null) return null;
        // A DBNull value converts to an empty string, which fails to parse and yields null.
        return int.TryParse(Convert.ToString(value), out var n) ? n : null;
    }

    /// <summary>
    /// Holds one discovered worksheet column. ColumnNumber addresses cells in the sheet, while
    /// Ordinal is the 1-based position among the non-empty columns kept.
    /// </summary>
    private sealed class ExcelColumn
    {
        public required string Name { get; init; }

        public required int ColumnNumber { get; init; }

        public int? Ordinal { get; init; }

        public string DataType { get; init; } = StringTable.GetText56();
    }
}
