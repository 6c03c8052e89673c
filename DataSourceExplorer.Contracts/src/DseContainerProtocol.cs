/*
 * Defines the messages exchanged with connector containers, the route and header constants they
 * use, and a codec that carries query results as strings. Encode turns a DataTable into named
 * columns tagged with their CLR type full names and rows of invariant-culture text, capped at a
 * row limit. Decode rebuilds a DataTable by mapping each type name back through ResolveType and
 * parsing each cell with ParseValue. FormatValue and ParseValue are paired: each format chosen on
 * the way out is read back by the matching parser on the way in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DataSourceExplorer
{
    /// <summary>
    /// Wire contracts for DSE connector containers.
    /// </summary>
    public sealed class DseContainerHealthResponse
    {
        /// <summary>
        /// Stays "unknown" until a sender assigns a real status.
        /// </summary>
        public string Status { get; set; } = "unknown";
        /// <summary>
        /// Defaults to DseContainerProtocol.Version, so every new health or list response carries
        /// "1" unless overwritten.
        /// </summary>
        public string ProtocolVersion { get; set; } = DseContainerProtocol.Version;
        public int ConnectorCount { get; set; }
        public string ApplicationVersion { get; set; } = string.Empty;
        public string LicenseStatus { get; set; } = string.Empty;
        /// <summary>
        /// Set when the object is constructed, not when it is serialized.
        /// </summary>
        public DateTimeOffset Utc { get; set; } = DateTimeOffset.UtcNow;
    }

    public sealed class DseConnectorDescriptor
    {
        public string Name { get; set; } = string.Empty;
        public string TypeName { get; set; } = string.Empty;
        public string AssemblyName { get; set; } = string.Empty;
    }

    public sealed class DseConnectorListResponse
    {
        public string ProtocolVersion { get; set; } = DseContainerProtocol.Version;
        public List<DseConnectorDescriptor> Connectors { get; set; } = new();
        public List<string> PluginLoadErrors { get; set; } = new();
    }

    /// <summary>
    /// Base request holding the connector type and connection string; the columns, query and
    /// sample-query requests inherit both.
    /// </summary>
    public class DseConnectorRequest
    {
        public DataSourceType Type { get; set; }
        public string ConnectionString { get; set; } = string.Empty;
    }

    public sealed class DseTestConnectionResponse
    {
        public bool Success { get; set; }
        public string ConnectorName { get; set; } = string.Empty;
    }

    public sealed class DseTablesResponse
    {
        public string ConnectorName { get; set; } = string.Empty;
        public List<TableInfo> Tables { get; set; } = new();
    }

    public sealed class DseColumnsRequest : DseConnectorRequest
    {
        /// <summary>
        /// Initialised to a TableInfo with an empty Name, so Table is never null on a fresh
        /// request.
        /// </summary>
        public TableInfo Table { get; set; } = new() { Name = string.Empty };
    }

    public sealed class DseColumnsResponse
    {
        public string ConnectorName { get; set; } = string.Empty;
        public List<ColumnInfo> Columns { get; set; } = new();
    }

    public sealed class DseQueryRequest : DseConnectorRequest
    {
        public string Sql { get; set; } = string.Empty;
    }

    public sealed class DseSampleQueryRequest : DseConnectorRequest
    {
        /// <summary>
        /// Nullable here, unlike the columns request, which always starts with a Table.
        /// </summary>
        public TableInfo? Table { get; set; }
    }

    public sealed class DseSampleQueryResponse
    {
        public string ConnectorName { get; set; } = string.Empty;
        public string Sql { get; set; } = string.Empty;
    }

    public sealed class DseQueryColumn
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Holds a type's full name, string by default; Decode turns it back into a Type through
        /// ResolveType.
        /// </summary>
        public string ClrType { get; set; } = typeof(string).FullName!;
    }

    public sealed class DseQueryResponse
    {
        public string ConnectorName { get; set; } = string.Empty;
        public List<DseQueryColumn> Columns { get; set; } = new();
        /// <summary>
        /// Each inner list is one row whose cells follow the order of Columns; a null cell stands
        /// for a null or DBNull value.
        /// </summary>
        public List<List<string?>> Rows { get; set; } = new();
        /// <summary>
        /// True when SourceRowCount exceeds the number of rows actually placed in Rows.
        /// </summary>
        public bool Truncated { get; set; }
        public int SourceRowCount { get; set; }
    }

    public static class DseQueryWireCodec
    {
        /// <summary>
        /// Copies columns and up to maxRows rows, formatting each cell with FormatValue so that
        /// Decode can parse it back.
        /// </summary>
        public static DseQueryResponse Encode(System.Data.DataTable table, string connectorName, int maxRows)
        {
            ArgumentNullException.ThrowIfNull(table);
            // A zero or negative limit means no cap; with 5 rows and maxRows 0, all 5 are sent and
            // Truncated is false.
            if (maxRows <= 0) maxRows = int.MaxValue;
            // SourceRowCount is the full count taken before capping; with 250 rows and maxRows
            // 100, 100 rows are sent, Truncated is true and SourceRowCount is 250.
            var response = new DseQueryResponse
            {
                ConnectorName = connectorName ?? string.Empty,
                SourceRowCount = table.Rows.Count,
                Truncated = table.Rows.Count > maxRows,
                Columns = table.Columns.Cast<System.Data.DataColumn>()
                    .Select(c => new DseQueryColumn
                    {
                        Name = c.ColumnName,
                        ClrType = c.DataType.FullName ?? typeof(string).FullName!,
                    })
                    .ToList(),
            };
            var take = Math.Min(table.Rows.Count, maxRows);
            for (var i = 0; i < take; i++)
            {
                var src = table.Rows[i];
                // Capacity is set to the column count because every row gets exactly one cell per
                // column.
                var row = new List<string?>(table.Columns.Count);
                foreach (System.Data.DataColumn c in table.Columns)
                    row.Add(FormatValue(src[c], c.DataType));
                response.Rows.Add(row);
            }
            return response;
        }

        /// <summary>
        /// Builds a fresh table whose column types come from the wire type names, then fills it row
        /// by row with parsed values.
        /// </summary>
        public static System.Data.DataTable Decode(DseQueryResponse response)
        {
            ArgumentNullException.ThrowIfNull(response);
            var table = new System.Data.DataTable("DseContainerResult");
            foreach (var c in response.Columns)
            {
                // A blank name becomes Column plus its 1-based position, so a blank third column
                // is named Column3.
                var name = string.IsNullOrWhiteSpace(c.Name) ? "Column" + (table.Columns.Count + 1) : c.Name;
                // A repeated name gets an underscore and its position; two columns named Id become
                // Id and Id_2.
                if (table.Columns.Contains(name))
                    name = name + "_" + (table.Columns.Count + 1).ToString(CultureInfo.InvariantCulture);
                table.Columns.Add(name, ResolveType(c.ClrType));
            }
            foreach (var row in response.Rows)
            {
                var dataRow = table.NewRow();
                for (var i = 0; i < table.Columns.Count; i++)
                {
                    // A row shorter than the column list has its missing cells read as null, and
                    // cells beyond the column count are ignored.
                    var text = i < row.Count ? row[i] : null;
                    // A null from ParseValue is stored as DBNull.Value, which restores the
                    // database null that FormatValue sent as null.
                    dataRow[i] = ParseValue(text, table.Columns[i].DataType) ?? DBNull.Value;
                }
                table.Rows.Add(dataRow);
            }
            return table;
        }

        private static string? FormatValue(object? value, Type declaredType)
        {
            // Null and DBNull both become a null cell, which Decode turns back into DBNull.
            if (value == null || value == DBNull.Value) return null;
            switch (value)
            {
                // Byte arrays travel as base64, which ParseValue reads back with
                // Convert.FromBase64String.
                case byte[] blob:
                    return Convert.ToBase64String(blob);
                // The round-trip "O" format keeps the DateTime Kind, and ParseValue reads it with
                // DateTimeStyles.RoundtripKind.
                case DateTime dt:
                    return dt.ToString("O", CultureInfo.InvariantCulture);
                case DateTimeOffset dto:
                    return dto.ToString("O", CultureInfo.InvariantCulture);
                case DateOnly d:
                    return d.ToString("O", CultureInfo.InvariantCulture);
                case TimeOnly t:
                    return t.ToString("O", CultureInfo.InvariantCulture);
                // The constant "c" format gives culture-free text such as 1.02:03:04, which
                // TimeSpan.TryParse accepts with the invariant culture.
                case TimeSpan ts:
                    return ts.ToString("c", CultureInfo.InvariantCulture);
                // This case must stay after the date and time cases, because those types also
                // implement IFormattable and would otherwise be formatted in their general form;
                // numbers and Guids land here and use the invariant culture, so a decimal always
                // uses "." as separator.
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    // Catches values that are not IFormattable, such as strings and booleans; a
                    // bool becomes "True" or "False", which bool.TryParse accepts.
                    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? value.ToString();
            }
        }

        /// <summary>
        /// Maps only the listed full names to types; any other name, such as a provider-specific
        /// type, falls back to string.
        /// </summary>
        private static Type ResolveType(string fullName)
        {
            switch (fullName)
            {
                case "System.String":   return typeof(string);
                case "System.Boolean":  return typeof(bool);
                case "System.Byte":     return typeof(byte);
                case "System.SByte":    return typeof(sbyte);
                case "System.Int16":    return typeof(short);
                case "System.UInt16":   return typeof(ushort);
                case "System.Int32":    return typeof(int);
                case "System.UInt32":   return typeof(uint);
                case "System.Int64":    return typeof(long);
                case "System.UInt64":   return typeof(ulong);
                case "System.Single":   return typeof(float);
                case "System.Double":   return typeof(double);
                case "System.Decimal":  return typeof(decimal);
                case "System.DateTime": return typeof(DateTime);
                case "System.DateTimeOffset": return typeof(DateTimeOffset);
                case "System.Guid":     return typeof(Guid);
                case "System.TimeSpan": return typeof(TimeSpan);
                case "System.DateOnly": return typeof(DateOnly);
                case "System.TimeOnly": return typeof(TimeOnly);
                case "System.Byte[]":   return typeof(byte[]);
                case "System.Char":     return typeof(char);
                default:                return typeof(string);
            }
        }

        /// <summary>
        /// Tries only the parser that matches the column type; if that parse fails, none of the
        /// later type checks match either, so the raw text is returned.
        /// </summary>
        private static object? ParseValue(string? text, Type type)
        {
            // A null cell stays null so that Decode can store DBNull.
            if (text == null) return null;
            if (type == typeof(string)) return text;
            if (type == typeof(bool) && bool.TryParse(text, out var b)) return b;
            // NumberStyles.Any with the invariant culture also accepts signs, thousands
            // separators, exponents and currency symbols.
            if (type == typeof(byte) && byte.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var ub)) return ub;
            if (type == typeof(sbyte) && sbyte.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var sb)) return sb;
            if (type == typeof(short) && short.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var s16)) return s16;
            if (type == typeof(ushort) && ushort.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var u16)) return u16;
            if (type == typeof(int) && int.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var i32)) return i32;
            if (type == typeof(uint) && uint.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var u32)) return u32;
            if (type == typeof(long) && long.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var i64)) return i64;
            if (type == typeof(ulong) && ulong.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var u64)) return u64;
            if (type == typeof(float) && float.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var f)) return f;
            if (type == typeof(double) && double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return d;
            if (type == typeof(decimal) && decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var m)) return m;
            if (type == typeof(DateTime) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)) return dt;
            if (type == typeof(DateTimeOffset) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dto)) return dto;
            if (type == typeof(DateOnly) && DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dOnly)) return dOnly;
            if (type == typeof(TimeOnly) && TimeOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var tOnly)) return tOnly;
            if (type == typeof(TimeSpan) && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var ts)) return ts;
            if (type == typeof(Guid) && Guid.TryParse(text, out var g)) return g;
            // Only a single-character string becomes a char; any other length reaches the final
            // return as text.
            if (type == typeof(char) && text.Length == 1) return text[0];
            if (type == typeof(byte[]))
            {
                // Text that is not valid base64 produces an empty array instead of an exception.
                try { return Convert.FromBase64String(text); }
                catch { return Array.Empty<byte>(); }
            }
            return text;
        }
    }

    /// <summary>
    /// Constants that client and container must share: the protocol version, the header carrying
    /// the API key, and the route for each operation.
    /// </summary>
    public static class DseContainerProtocol
    {
        public const string Version = "1";
        public const string ApiKeyHeader = "X-DSE-API-Key";
        public const string HealthPath = "/health";
        public const string ConnectorListPath = "/api/v1/connectors";
        public const string TestConnectionPath = "/api/v1/connectors/test";
        public const string TablesPath = "/api/v1/connectors/tables";
        public const string ColumnsPath = "/api/v1/connectors/columns";
        public const string QueryPath = "/api/v1/connectors/query";
        public const string SampleQueryPath = "/api/v1/connectors/sample-query";
    }
}
