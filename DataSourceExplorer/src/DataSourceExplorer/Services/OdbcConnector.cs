/*
 * Implements a data-source connector over System.Data.Odbc, but serves Excel workbooks directly
 * from the file through ClosedXML instead of through the ODBC driver. Every public operation first
 * checks whether the connection string looks like Excel. If so, it pulls the workbook path from
 * keys such as Dbq or Data Source and reads sheets, columns and a narrow SELECT form from the
 * file. Otherwise it opens a new OdbcConnection for that call and reads schema collections or runs
 * the SQL as given. The class has no fields, so calls share no state and need no order. Excel
 * column names are made from the sheet position and column letter, and the Excel query path
 * accepts only those names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClosedXML.Excel;

namespace DataSourceExplorer.Services
{
    /// <summary>
    /// Chosen for any connection string that names an ODBC driver or DSN; Excel, Access and dBase
    /// strings reach it the same way and are told apart later by substring checks.
    /// </summary>
    public sealed class OdbcConnector : IDataSourceConnector
    {
        public string Name => "Generic ODBC (System.Data.Odbc)";

        /// <summary>
        /// The DataSourceType argument is not consulted; the decision rests only on a
        /// case-insensitive "Driver=" or "DSN=" anywhere in the string.
        /// </summary>
        public bool CanHandle(DataSourceType type, string connectionString)
            => connectionString.Contains("Driver=", StringComparison.OrdinalIgnoreCase)
            || connectionString.Contains("DSN=", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Case-insensitive substring test over the whole string, so a matching fragment in a path
        /// or another value counts too; null is treated as empty and gives false.
        /// </summary>
        public static bool IsMicrosoftAccessConnectionString(string connectionString)
        {
            var cs = connectionString ?? string.Empty;
            return cs.Contains("Microsoft Access Driver", StringComparison.OrdinalIgnoreCase)
                || cs.Contains(".accdb", StringComparison.OrdinalIgnoreCase)
                || cs.Contains(".mdb", StringComparison.OrdinalIgnoreCase)
                || cs.Contains("Microsoft.ACE.OLEDB", StringComparison.OrdinalIgnoreCase)
                || cs.Contains("Microsoft.Jet.OLEDB", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsMicrosoftExcelConnectionString(string connectionString)
        {
            var cs = connectionString ?? string.Empty;
            // Matches anywhere in the string, not only in the file name; since ".xls" is a
            // substring of ".xlsx", ".xlsm" and ".xlsb", any of those already matches through that
            // check. This result decides whether every public operation takes the ClosedXML path.
            return cs.Contains("Excel Driver", StringComparison.OrdinalIgnoreCase)
                || cs.Contains("Excel Files", StringComparison.OrdinalIgnoreCase)
                || cs.Contains(".xlsx", StringComparison.OrdinalIgnoreCase)
                || cs.Contains(".xlsm", StringComparison.OrdinalIgnoreCase)
                || cs.Contains(".xlsb", StringComparison.OrdinalIgnoreCase)
                || cs.Contains(".xls", StringComparison.OrdinalIgnoreCase)
                || cs.Contains("Excel 12.0", StringComparison.OrdinalIgnoreCase)
                || cs.Contains("Excel 8.0", StringComparison.OrdinalIgnoreCase);
        }


        public static bool IsDBaseConnectionString(string connectionString)
        {
            var cs = connectionString ?? string.Empty;
            // The comparison ignores case, so the two spellings test the same text; a dBase match
            // later sets table Kind to "DBASE" and removes TOP from sample queries.
            return cs.Contains("dBase", StringComparison.OrdinalIgnoreCase)
                || cs.Contains("dbase", StringComparison.OrdinalIgnoreCase)
                || cs.Contains(".dbf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps in brackets and doubles any closing bracket, so "My]Table" becomes "[My]]Table]"
        /// and cannot end the quoted name early; null gives "[]".
        /// </summary>
        public static string QuoteMicrosoftAccessIdentifier(string identifier)
        {
            return "[" + (identifier ?? string.Empty).Replace("]", "]]", StringComparison.Ordinal) + "]";
        }
        /// <summary>
        /// Returns the first non-blank, trimmed value among the given keys, tried in the order
        /// passed, with key names compared case-insensitively; null when none is found.
        /// </summary>
        private static string? TryGetConnectionStringValue(string connectionString, params string[] keys)
        {
            try
            {
                // The builder parses braces and quoting properly; if it throws on a malformed
                // string, control drops to the regex scan below.
                var builder = new OdbcConnectionStringBuilder(connectionString);
                foreach (var key in keys)
                {
                    // Builder keys are scanned by hand so the case-insensitive comparison does not
                    // depend on how the builder stores key casing.
                    foreach (var existingKey in builder.Keys.Cast<object>())
                    {
                        var actual = Convert.ToString(existingKey) ?? string.Empty;
                        if (!actual.Equals(key, StringComparison.OrdinalIgnoreCase))
                            continue;
                        var value = Convert.ToString(builder[actual]) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(value))
                            return value.Trim();
                    }
                }
            }
            catch
            {
                // Fall back to regex parsing below.
            }

            // Also reached when the builder parsed the string but found no usable value, so each
            // key gets a second, textual chance.
            foreach (var key in keys)
            {
                // Matches "key = value" at the start or after a semicolon; the value stops at the
                // next semicolon, so a value containing a semicolon is cut there. Example: ";DBQ =
                // C:\data\book.xlsx" yields "C:\data\book.xlsx".
                var match = Regex.Match(connectionString ?? string.Empty, $@"(?:^|;)\s*{Regex.Escape(key)}\s*=\s*(?<v>[^;]+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    var value = match.Groups["v"].Value.Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }

            return null;
        }

        private static string? TryGetFileDatabasePath(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
                return null;
            // Key order sets priority: with both Dbq and Data Source present, Dbq wins.
            return TryGetConnectionStringValue(connectionString, "Dbq", "DBQ", "Data Source", "DataSource", "Database", "File Name", "Filename");
        }


        /// <summary>
        /// Checks only the ending of the trimmed text, so a path whose folder contains ".xls" but
        /// whose file does not end in one of these extensions is rejected.
        /// </summary>
        private static bool LooksLikeExcelWorkbookPath(string? path)
        {
            var value = (path ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value)) return false;
            return value.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                || value.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)
                || value.EndsWith(".xlsb", StringComparison.OrdinalIgnoreCase)
                || value.EndsWith(".xls", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two gates: the string must look like Excel, and the extracted path must end in a
        /// workbook extension. A Dbq pointing at a .csv file gives null even when the driver name
        /// says Excel.
        /// </summary>
        public static string? TryGetExcelWorkbookPath(string connectionString)
        {
            if (!IsMicrosoftExcelConnectionString(connectionString))
                return null;

            var path = TryGetFileDatabasePath(connectionString ?? string.Empty);
            return LooksLikeExcelWorkbookPath(path) ? path : null;
        }

        /// <summary>
        /// One used column of a sheet: the generated Name is what queries and column lists expose,
        /// and ColumnNumber is the 1-based sheet column used to read cells.
        /// </summary>
        private sealed class ExcelColumnSpec
        {
            public required string Name { get; init; }
            public required int ColumnNumber { get; init; }
            public int? Ordinal { get; init; }
            public string DataType { get; init; } = "String";
        }

        /// <summary>
        /// Strips one layer of brackets, backticks or double quotes and collapses the doubled
        /// closer inside, so "[a]]b]" becomes "a]b". The length checks keep a lone "[" or "`" from
        /// being sliced; such text is returned as it stands after trimming.
        /// </summary>
        private static string UnquoteIdentifier(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.StartsWith("[", StringComparison.Ordinal) && text.EndsWith("]", StringComparison.Ordinal) && text.Length >= 2)
                return text[1..^1].Replace("]]", "]", StringComparison.Ordinal);
            if (text.StartsWith("`", StringComparison.Ordinal) && text.EndsWith("`", StringComparison.Ordinal) && text.Length >= 2)
                return text[1..^1].Replace("``", "`", StringComparison.Ordinal);
            if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
                return text[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
            return text;
        }

        /// <summary>
        /// Lists sheets in workbook order as tables of Kind "SHEET", skipping sheets with no used
        /// range so blank sheets do not appear.
        /// </summary>
        private static IReadOnlyList<TableInfo> ListExcelTablesFromWorkbook(string workbookPath)
        {
            var result = new List<TableInfo>();
            using var workbook = new XLWorkbook(workbookPath);
            foreach (var sheet in workbook.Worksheets)
            {
                if (sheet.RangeUsed() is null) continue;
                result.Add(new TableInfo
                {
                    Name = sheet.Name,
                    Kind = "SHEET",
                });
            }
            return result;
        }


        /// <summary>
        /// Builds column specs for the used range of one sheet, reopening the workbook on each
        /// call.
        /// </summary>
        private static IReadOnlyList<ExcelColumnSpec> GetExcelColumnSpecs(string workbookPath, string sheetName)
        {
            using var workbook = new XLWorkbook(workbookPath);
            var worksheet = workbook.Worksheet(sheetName);
            var used = worksheet.RangeUsed();
            if (used is null) return Array.Empty<ExcelColumnSpec>();

            var firstRow = used.RangeAddress.FirstAddress.RowNumber;
            var lastRow = used.RangeAddress.LastAddress.RowNumber;
            var firstCol = used.RangeAddress.FirstAddress.ColumnNumber;
            var lastCol = used.RangeAddress.LastAddress.ColumnNumber;
            // The sheet's position goes into every column name, so names differ between sheets but
            // change if sheets are reordered.
            var sheetPosition = worksheet.Position;

            var specs = new List<ExcelColumnSpec>();
            var ordinal = 0;
            // Columns with no non-empty cell in the used range are skipped, and ordinals count
            // only kept columns: data in A and C but not B gives ordinals 1 and 2.
            for (var c = firstCol; c <= lastCol; c++)
            {
                var hasData = false;
                var dataType = "String";
                for (var r = firstRow; r <= lastRow; r++)
                {
                    var cell = worksheet.Cell(r, c);
                    if (cell.IsEmpty()) continue;

                    hasData = true;
                    // The type is taken from the first non-empty cell in the column, which is the
                    // top of the used range and can be header text, so a header row makes the
                    // column "String".
                    dataType = cell.DataType switch
                    {
                        XLDataType.Number => "Number",
                        XLDataType.DateTime => "DateTime",
                        XLDataType.Boolean => "Boolean",
                        XLDataType.TimeSpan => "TimeSpan",
                        _ => "String",
                    };
                    break;
                }

                if (!hasData) continue;
                ordinal++;
                specs.Add(new ExcelColumnSpec
                {
                    Name = $"{sheetPosition}{XLHelper.GetColumnLetterFromNumber(c)}",
                    ColumnNumber = c,
                    Ordinal = ordinal,
                    DataType = dataType,
                });
            }

            return specs;
        }

        /// <summary>
        /// Runs a limited SELECT against one sheet: only the TOP count, the column list and the
        /// table name are read, and any text after the table name, such as WHERE or ORDER BY, is
        /// accepted but ignored.
        /// </summary>
        private static DataTable QueryExcelWorkbook(string workbookPath, string sql)
        {
            var trimmed = (sql ?? string.Empty).Trim().TrimEnd(';');
            // Singleline lets the column list and trailing text span lines; the table is either a
            // bracketed name or the next run of non-space characters.
            var match = Regex.Match(
                trimmed,
                @"^select\s+(?:top\s+(?<top>\d+)\s+)?(?<cols>\*|.+?)\s+from\s+(?<tbl>\[[^\]]+\]|[^\s]+)(?:\s+.*)?$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!match.Success)
                throw new InvalidOperationException("Unsupported Excel query shape. Use SELECT ... FROM [SheetName].");

            var tableName = UnquoteIdentifier(match.Groups["tbl"].Value);
            // Without TOP the result is capped at 100 rows; TOP 0 is raised to 1, and a number too
            // large for int fails to parse and leaves 100.
            var topN = 100;
            if (match.Groups["top"].Success && int.TryParse(match.Groups["top"].Value, out var parsedTop))
                topN = Math.Max(1, parsedTop);

            var specs = GetExcelColumnSpecs(workbookPath, tableName);
            // A sheet with no data gives a table with no columns and no rows.
            if (specs.Count == 0)
            {
                return new DataTable(tableName);
            }

            IReadOnlyList<ExcelColumnSpec> selected;
            var columnList = match.Groups["cols"].Value.Trim();
            if (columnList == "*")
            {
                selected = specs;
            }
            else
            {
                // Requested names are unquoted and compared case-insensitively with generated
                // names like "1A"; unknown names are dropped, and if none match, every column is
                // returned, so "SELECT Foo FROM [Sheet1]" behaves like "SELECT *".
                var names = columnList.Split(',').Select(UnquoteIdentifier).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                selected = specs.Where(c => names.Contains(c.Name, StringComparer.OrdinalIgnoreCase)).ToList();
                if (selected.Count == 0)
                    selected = specs;
            }

            // The workbook is opened again here because GetExcelColumnSpecs disposed its own
            // instance.
            using var workbook = new XLWorkbook(workbookPath);
            var worksheet = workbook.Worksheet(tableName);
            var used = worksheet.RangeUsed();

            var dt = new DataTable(tableName);
            // Columns are typed object, so one column can hold strings, doubles, dates and
            // booleans together.
            foreach (var col in selected)
                dt.Columns.Add(col.Name, typeof(object));

            if (used is null) return dt;

            var firstRow = used.RangeAddress.FirstAddress.RowNumber;
            var lastRow = used.RangeAddress.LastAddress.RowNumber;
            var added = 0;

            // Starts at the first used row, so header text, if present, comes back as an ordinary
            // data row.
            for (var r = firstRow; r <= lastRow; r++)
            {
                var values = new object[selected.Count];
                var hasData = false;
                for (var i = 0; i < selected.Count; i++)
                {
                    var cell = worksheet.Cell(r, selected[i].ColumnNumber);
                    if (cell.IsEmpty())
                    {
                        values[i] = DBNull.Value;
                        continue;
                    }

                    hasData = true;
                    // The formatted string is the fallback; the typed value replaces it below only
                    // when the cell type matches and conversion succeeds.
                    values[i] = cell.GetFormattedString();
                    if (cell.DataType == XLDataType.Number && double.TryParse(cell.Value.ToString(), out var num))
                    {
                        values[i] = num;
                    }
                    else if (cell.DataType == XLDataType.DateTime && cell.TryGetValue<DateTime>(out var dt2))
                    {
                        values[i] = dt2;
                    }
                    else if (cell.DataType == XLDataType.Boolean && cell.TryGetValue<bool>(out var booleanValue))
                    {
                        values[i] = booleanValue;
                    }
                }

                // Rows where every selected cell is empty are skipped and do not count toward the
                // TOP limit.
                if (!hasData) continue;
                dt.Rows.Add(values);
                added++;

                if (added >= topN)
                    break;
            }

            return dt;
        }

        /// <summary>
        /// For Excel this only checks that the workbook path resolves to an existing file, without
        /// opening it; for other drivers any exception, including a failed open, becomes false.
        /// </summary>
        public async Task<bool> TestConnectionAsync(string connectionString)
        {
            try
            {
                if (IsMicrosoftExcelConnectionString(connectionString))
                {
                    var workbookPath = TryGetExcelWorkbookPath(connectionString);
                    return !string.IsNullOrWhiteSpace(workbookPath) && System.IO.File.Exists(workbookPath);
                }

                await using var conn = new OdbcConnection(connectionString);
                await conn.OpenAsync();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Any failure, including a failed open or a missing TABLE_NAME or TABLE_TYPE column,
        /// yields an empty list instead of an exception.
        /// </summary>
        public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
        {
            try
            {
                if (IsMicrosoftExcelConnectionString(connectionString))
                {
                    var workbookPath = TryGetExcelWorkbookPath(connectionString);
                    if (string.IsNullOrWhiteSpace(workbookPath) || !System.IO.File.Exists(workbookPath))
                        return Array.Empty<TableInfo>();

                    return ListExcelTablesFromWorkbook(workbookPath);
                }

                var results = new List<TableInfo>();
                await using var conn = new OdbcConnection(connectionString);
                await conn.OpenAsync();

                // Best-effort: OdbcConnection.GetSchema may not work for every driver.
                var schema = TryGetSchema(conn, "Tables");
                if (schema is null) return results;

                foreach (DataRow row in schema.Rows)
                {
                    var name = Convert.ToString(row["TABLE_NAME"]) ?? "";
                    // TABLE_SCHEM is optional because drivers without schemas may omit it; an
                    // empty schema then sorts first.
                    var schemaName = schema.Columns.Contains("TABLE_SCHEM") ? (Convert.ToString(row["TABLE_SCHEM"]) ?? "") : "";
                    var tableType = Convert.ToString(row["TABLE_TYPE"]) ?? "TABLE";
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // Skip internal objects
                    if (name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) continue;

                    results.Add(new TableInfo
                    {
                        Name = name,
                        Schema = schemaName,
                        Kind = IsDBaseConnectionString(connectionString) ? "DBASE" : tableType,
                    });
                }

                // Ordered by schema, then name, both case-insensitively.
                return results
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
        /// Unlike ListTablesAsync, a failure to open the ODBC connection is not caught here and
        /// reaches the caller.
        /// </summary>
        public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
        {
            if (IsMicrosoftExcelConnectionString(connectionString))
            {
                var workbookPath = TryGetExcelWorkbookPath(connectionString);
                if (string.IsNullOrWhiteSpace(workbookPath) || !System.IO.File.Exists(workbookPath))
                    return Array.Empty<ColumnInfo>();

                var specs = GetExcelColumnSpecs(workbookPath, table.Name);
                // Excel columns are all reported as nullable, with ordinals from the spec scan.
                return specs.Select(c => new ColumnInfo
                {
                    Name = c.Name,
                    Ordinal = c.Ordinal,
                    DataType = c.DataType,
                    IsNullable = true,
                }).ToList();
            }

            var cols = new List<ColumnInfo>();
            await using var conn = new OdbcConnection(connectionString);
            await conn.OpenAsync();

            DataTable? schema = null;
            try
            {
                // Try to filter by table where supported; fall back to client-side filtering.
                schema = conn.GetSchema("Columns", new[] { null, string.IsNullOrEmpty(table.Schema) ? null : table.Schema, table.Name, null });
            }
            catch
            {
                // The fallback loads columns for every table, so the name check below also does
                // the filtering.
                schema = TryGetSchema(conn, "Columns");
            }

            if (schema is not null)
            {
                foreach (DataRow row in schema.Rows)
                {
                    var t = Convert.ToString(row["TABLE_NAME"]) ?? "";
                    // Only the table name is compared, not the schema, so rows of a same-named
                    // table in another schema would pass too.
                    if (!t.Equals(table.Name, StringComparison.OrdinalIgnoreCase)) continue;

                    var name = Convert.ToString(row["COLUMN_NAME"]) ?? "";
                    var typeName = schema.Columns.Contains("TYPE_NAME") ? (Convert.ToString(row["TYPE_NAME"]) ?? "") : "";
                    var ordinal = schema.Columns.Contains("ORDINAL_POSITION") ? TryInt(row["ORDINAL_POSITION"]) : null;
                    // Only the exact text "YES" (any case) means nullable; any other value means
                    // not nullable, and a missing column means nullable.
                    var isNullable = schema.Columns.Contains("IS_NULLABLE")
                        ? string.Equals(Convert.ToString(row["IS_NULLABLE"]), "YES", StringComparison.OrdinalIgnoreCase)
                        : true;

                    if (string.IsNullOrWhiteSpace(name)) continue;

                    cols.Add(new ColumnInfo
                    {
                        Name = name,
                        DataType = typeName,
                        Ordinal = ordinal,
                        IsNullable = isNullable,
                    });
                }
            }

            // Attempt primary-key detection (ODBC drivers vary)
            var primaryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Key lookups share the open connection; a driver that lacks these collections
                // throws, and the columns are then returned without key flags.
                var pkSchema = conn.GetSchema("PrimaryKeys", new[] { null, table.Schema, table.Name });
                foreach (DataRow row in pkSchema.Rows)
                {
                    var col = Convert.ToString(row["COLUMN_NAME"]);
                    if (!string.IsNullOrWhiteSpace(col)) primaryKeys.Add(col);
                }
            }
            catch
            {
                // ignore
            }

            var foreignKeys = new Dictionary<string, (string Table, string Column)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var fkSchema = conn.GetSchema("ForeignKeys", new[] { null, table.Schema, table.Name });
                foreach (DataRow row in fkSchema.Rows)
                {
                    // Commonly FK_NAME, FKTABLE_NAME, FKCOLUMN_NAME, PKTABLE_NAME, PKCOLUMN_NAME
                    var fkCol = Convert.ToString(row["FKCOLUMN_NAME"]) ?? "";
                    var pkTable = Convert.ToString(row["PKTABLE_NAME"]) ?? "";
                    var pkCol = Convert.ToString(row["PKCOLUMN_NAME"]) ?? "";
                    if (!string.IsNullOrWhiteSpace(fkCol) && !string.IsNullOrWhiteSpace(pkTable))
                    {
                        // A later row for the same foreign-key column replaces the earlier one, so
                        // each column keeps one referenced table and column.
                        foreignKeys[fkCol] = (pkTable, pkCol);
                    }
                }
            }
            catch
            {
                // ignore
            }

            // Apply keys where available
            foreach (var c in cols)
            {
                if (primaryKeys.Contains(c.Name)) c.IsPrimaryKey = true;
                if (foreignKeys.TryGetValue(c.Name, out var fk))
                {
                    c.IsForeignKey = true;
                    c.ReferencesTable = fk.Table;
                    c.ReferencesColumn = fk.Column;
                }
            }

            // Columns without an ordinal sort after all numbered ones, then by name.
            return cols
                .OrderBy(c => c.Ordinal ?? int.MaxValue)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// On the ODBC path the SQL runs as given and every returned row is loaded into memory;
        /// reader, command and connection are disposed in reverse order when the method exits.
        /// </summary>
        public async Task<DataTable> QueryAsync(string connectionString, string sql)
        {
            if (IsMicrosoftExcelConnectionString(connectionString))
            {
                var workbookPath = TryGetExcelWorkbookPath(connectionString);
                // A missing workbook throws here, while the listing methods return empty results
                // for the same case.
                if (string.IsNullOrWhiteSpace(workbookPath) || !System.IO.File.Exists(workbookPath))
                    throw new System.IO.FileNotFoundException("Excel workbook not found for ODBC connection.", workbookPath);

                return QueryExcelWorkbook(workbookPath, sql);
            }

            var dt = new DataTable();
            await using var conn = new OdbcConnection(connectionString);
            await conn.OpenAsync();
            await using var cmd = new OdbcCommand(sql, conn);
            await using var r = await cmd.ExecuteReaderAsync();
            dt.Load(r);
            return dt;
        }

        /// <summary>
        /// Example: schema "dbo" and table "Orders" give "SELECT TOP 100 * FROM [dbo].[Orders];"; a
        /// null table gives "SELECT 1".
        /// </summary>
        public string GetSampleQuery(TableInfo table)
        {
            if (table is null)
                return "SELECT 1";

            var tableRef = string.IsNullOrWhiteSpace(table.Schema)
                ? QuoteMicrosoftAccessIdentifier(table.Name)
                : $"{QuoteMicrosoftAccessIdentifier(table.Schema)}.{QuoteMicrosoftAccessIdentifier(table.Name)}";

            // TOP is left out when the quoted reference contains dBase text or the table Kind is
            // "DBASE".
            if (IsDBaseConnectionString(tableRef) || string.Equals(table.Kind, "DBASE", StringComparison.OrdinalIgnoreCase))
                return $"SELECT * FROM {tableRef};";

            return $"SELECT TOP 100 * FROM {tableRef};";
        }

        /// <summary>
        /// Turns any GetSchema failure into null so callers can treat an unsupported collection as
        /// "no data".
        /// </summary>
        private static DataTable? TryGetSchema(OdbcConnection conn, string collection)
        {
            try { return conn.GetSchema(collection); }
            catch { return null; }
        }

        /// <summary>
        /// Converts through the string form, so 3 or "3" give 3, while "3.0", DBNull and text give
        /// null.
        /// </summary>
        private static int? TryInt(object? o)
        {
            if (o is null) return null;
            if (int.TryParse(Convert.ToString(o), out var v)) return v;
            return null;
        }
    }
}
