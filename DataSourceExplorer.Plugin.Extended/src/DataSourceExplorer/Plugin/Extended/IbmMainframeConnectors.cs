/*
 * Connectors for two mainframe data source types share a base class that hands every operation to
 * SchemaReader. The subclasses differ in which DataSourceType they claim, their display name and
 * their fallback sample query, and the iSeries connector also changes how columns and queries are
 * fetched. ConnectionResolver reads a connection string's parsed settings to decide between an
 * ODBC and a REST adapter, then pulls out the matching ODBC string or endpoint. DetectAdapterMode
 * fills the attrs dictionary that the two extract methods expect as input.
 */
using System.Data;
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer.Contracts;
using DataSourceExplorer.Plugin.Extended;

namespace DataSourceExplorer.Plugin.Extended
{
    /// <summary>
    /// Subclasses supply only Handles and Name. Every other member forwards to SchemaReader and is
    /// virtual, so a subclass can override it.
    /// </summary>
    public abstract class MainframeOdbcConnectorBase : IDataSourceConnector
    {
        protected abstract DataSourceType Handles { get; }
        public abstract string Name { get; }

        /// <summary>
        /// A match needs the exact type and a non-blank string, so a whitespace-only connection
        /// string is rejected even when the type matches.
        /// </summary>
        public virtual bool CanHandle(DataSourceType type, string connectionString) =>
            type == Handles && !string.IsNullOrWhiteSpace(connectionString);

        public virtual Task<bool> TestConnectionAsync(string connectionString) =>
            SchemaReader.TestConnectionAsync(connectionString);

        public virtual Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString) =>
            SchemaReader.GetTablesAsync(connectionString);

        public virtual Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table) =>
            SchemaReader.GetColumnsAsync(connectionString, table);

        public virtual Task<DataTable> QueryAsync(string connectionString, string sql) =>
            SchemaReader.QueryTableAsync(connectionString, sql);

        /// <summary>
        /// A null table gives a trivial probe query. Otherwise FETCH FIRST 100 ROWS ONLY caps the
        /// sample at 100 rows.
        /// </summary>
        public virtual string GetSampleQuery(TableInfo table) =>
            table is null ? "SELECT 1" : $"SELECT * FROM {SchemaReader.QualifiedName(table)} FETCH FIRST 100 ROWS ONLY";
    }

    public sealed class IbmIAs400Connector : MainframeOdbcConnectorBase
    {
        protected override DataSourceType Handles => DataSourceType.IBM_i_AS400;
        public override string Name => "IBM iSeries / IAS400 (DB2)";

        /// <summary>
        /// The lookup that may return nothing runs first. A count of zero falls through to the base
        /// lookup, so a table with no columns is queried twice.
        /// </summary>
        public override async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
        {
            var columns = await SchemaReader.GetColumnsOrEmptyAsync(connectionString, table).ConfigureAwait(false);
            if (columns.Count > 0) return columns;
            return await base.ListColumnsAsync(connectionString, table).ConfigureAwait(false);
        }

        /// <summary>
        /// Goes through the limited query path instead of the base class's QueryTableAsync.
        /// </summary>
        public override Task<DataTable> QueryAsync(string connectionString, string sql) =>
            SchemaReader.QueryTableWithLimitAsync(connectionString, sql);

        public override string GetSampleQuery(TableInfo table) =>
            table is null ? "SELECT * FROM QGPL.QSYSINFO FETCH FIRST 100 ROWS ONLY" : $"SELECT * FROM {SchemaReader.QualifiedName(table)} FETCH FIRST 100 ROWS ONLY";
    }

    public sealed class IbmZosDb2Connector : MainframeOdbcConnectorBase
    {
        protected override DataSourceType Handles => DataSourceType.IBM_zOS_DB2;
        public override string Name => "IBM z/OS Db2 via ODBC";

        /// <summary>
        /// With no table, the sample reads CURRENT TIMESTAMP from SYSIBM.SYSDUMMY1 rather than from
        /// a user table.
        /// </summary>
        public override string GetSampleQuery(TableInfo table) =>
            table is null ? "SELECT CURRENT TIMESTAMP FROM SYSIBM.SYSDUMMY1" : $"SELECT * FROM {SchemaReader.QualifiedName(table)} FETCH FIRST 100 ROWS ONLY";
    }
}

namespace ConnectionStrings
{
    internal static class ConnectionResolver
    {
        /// <summary>
        /// A null string is treated as empty, and attrs is always assigned. An explicit mode wins,
        /// and its ODBC test runs before the REST test, so mode=odbc-gateway yields Odbc. The REST
        /// test uses substring matches, so any mode containing "api" or "connect" counts as REST.
        /// </summary>
        public static MainframeAdapterMode DetectAdapterMode(string connectionString, out Dictionary<string, string> attrs)
        {
            var raw = connectionString ?? string.Empty;
            attrs = ConfigReader.ParseSettings(raw);

            var explicitMode = ConfigReader.GetFirstValue(attrs, new[] { "mode", "adaptermode", "protocol" }) ?? string.Empty;
            var odbc = ConfigReader.GetFirstValue(attrs, new[] { "odbc", "odbcconnectionstring" }) ?? string.Empty;
            var endpoint = ConfigReader.GetFirstValue(attrs, new[] { StringTable.Text022(), StringTable.Text011(), StringTable.Text023() }) ?? string.Empty;

            if (explicitMode.Contains("odbc", StringComparison.OrdinalIgnoreCase) || explicitMode.Contains("cli", StringComparison.OrdinalIgnoreCase))
                return MainframeAdapterMode.Odbc;
            if (explicitMode.Contains("rest", StringComparison.OrdinalIgnoreCase) ||
                explicitMode.Contains(StringTable.Text029(), StringComparison.OrdinalIgnoreCase) ||
                explicitMode.Contains("connect", StringComparison.OrdinalIgnoreCase) ||
                explicitMode.Contains("zowe", StringComparison.OrdinalIgnoreCase) ||
                explicitMode.Contains("gateway", StringComparison.OrdinalIgnoreCase) ||
                explicitMode.Contains("api", StringComparison.OrdinalIgnoreCase))
                return MainframeAdapterMode.Rest;

            // Without an explicit mode, a nested odbc value containing DRIVER= or DSN= is checked
            // first, then the raw string itself.
            if (odbc.Contains("DRIVER=", StringComparison.OrdinalIgnoreCase) || odbc.Contains("DSN=", StringComparison.OrdinalIgnoreCase))
                return MainframeAdapterMode.Odbc;

            if (raw.Contains("DRIVER=", StringComparison.OrdinalIgnoreCase) || raw.Contains("DSN=", StringComparison.OrdinalIgnoreCase))
                return MainframeAdapterMode.Odbc;

            if (endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                raw.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                raw.TrimStart().StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return MainframeAdapterMode.Rest;

            return MainframeAdapterMode.Unknown;
        }

        /// <summary>
        /// An explicit odbc attribute is returned as is. Otherwise a raw string with DRIVER= or
        /// DSN= is reused after dropping one leading mode or host-style pair.
        /// </summary>
        public static string ExtractOdbcConnection(string raw, Dictionary<string, string> attrs)
        {
            var odbc = ConfigReader.GetFirstValue(attrs, new[] { "odbc", "odbcconnectionstring" });
            if (!string.IsNullOrWhiteSpace(odbc)) return odbc;
            if (raw.Contains("DRIVER=", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("DSN=", StringComparison.OrdinalIgnoreCase))
            {
                // Because of the ^ anchor, only the first pair is removed. For example,
                // "mode=odbc;DRIVER={X};DSN=Y" becomes "DRIVER={X};DSN=Y", and any stray leading
                // semicolon is then trimmed.
                return System.Text.RegularExpressions.Regex.Replace(raw, "(?i)^(mode|adaptermode|protocol|server|host|endpoint|baseurl|url)=[^;]+;?", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim().TrimStart(';');
            }
            return string.Empty;
        }

        public static string ExtractRestEndpoint(string raw, Dictionary<string, string> attrs)
        {
            var url = ConfigReader.GetFirstValue(attrs, new[] { StringTable.Text022(), StringTable.Text011(), StringTable.Text023() });
            if (!string.IsNullOrWhiteSpace(url)) return url.Trim().TrimEnd('/');
            var trimmed = (raw ?? string.Empty).Trim();
            return trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? trimmed.TrimEnd('/')
                : string.Empty;
        }
    }
}
