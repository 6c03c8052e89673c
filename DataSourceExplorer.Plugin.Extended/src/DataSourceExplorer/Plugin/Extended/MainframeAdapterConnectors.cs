/*
 * Connectors for three mainframe source types that route each schema, test and query call to a
 * REST client or an ODBC reader, depending on the connection string. Every public operation first
 * calls ConnectionResolver.DetectAdapterMode, which returns the mode and fills a settings
 * dictionary that the chosen branch then reuses. The REST branch creates a fresh DataSourceClient
 * per call and disposes it when the branch ends. The ODBC branch passes the connection extracted
 * from those settings to static SchemaReader methods. No state is kept between calls, and when the
 * mode is neither, each operation returns a fallback value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using App.StringTables;
using ConnectionStrings;

namespace DataSourceExplorer.Plugin.Extended
{
    /// <summary>
    /// Shared base class for every mainframe adapter connector. Concrete subclasses
    /// supply a <see cref="Handles"/> value and a human-readable <see cref="Name"/>.
    /// The connection's settings pick a transport (REST or ODBC).
    /// </summary>
    public abstract class MainframeAdapterConnectorBase : IDataSourceConnector
    {
        /// <summary>
        /// Supplies the source type that CanHandle matches against and that SourceTypeName renders
        /// by default.
        /// </summary>
        protected abstract DataSourceType Handles { get; }

        public abstract string Name { get; }

        /// <summary>
        /// This name is passed to DataSourceClient.CreateAsync in every REST branch, so an override
        /// changes what the client is told it is connecting to.
        /// </summary>
        protected virtual string SourceTypeName => this.Handles.ToString();

        /// <summary>
        /// Checks only the type and that the string is not blank; it does not check the adapter
        /// mode, so an accepted string can still reach the fallback branches below.
        /// </summary>
        public virtual bool CanHandle(DataSourceType type, string connectionString)
            => type == this.Handles && !string.IsNullOrWhiteSpace(connectionString);

        public async Task<bool> TestConnectionAsync(string connectionString)
        {
            // The settings returned here are reused by whichever branch runs, so the connection
            // string is parsed once per call.
            MainframeAdapterMode mode = ConnectionResolver.DetectAdapterMode(connectionString, out Dictionary<string, string> settings);
            if (mode == MainframeAdapterMode.Rest)
            {
                using DataSourceClient client = await DataSourceClient.CreateAsync(connectionString, settings, this.SourceTypeName).ConfigureAwait(continueOnCapturedContext: false);
                // The using declaration disposes the client when this block exits, after the
                // awaited result has been produced.
                return await client.TestConnectionAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            if (mode == MainframeAdapterMode.Odbc)
            {
                // ExtractOdbcConnection builds the ODBC connection from both the raw string and
                // the parsed settings.
                return await SchemaReader.TestConnectionAsync(ConnectionResolver.ExtractOdbcConnection(connectionString, settings)).ConfigureAwait(continueOnCapturedContext: false);
            }
            // An unrecognized mode reports failure rather than raising an error.
            return false;
        }

        public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
        {
            MainframeAdapterMode mode = ConnectionResolver.DetectAdapterMode(connectionString, out Dictionary<string, string> settings);
            if (mode == MainframeAdapterMode.Rest)
            {
                using DataSourceClient client = await DataSourceClient.CreateAsync(connectionString, settings, this.SourceTypeName).ConfigureAwait(continueOnCapturedContext: false);
                return await client.GetTablesAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            if (mode == MainframeAdapterMode.Odbc)
            {
                return await SchemaReader.GetTablesAsync(ConnectionResolver.ExtractOdbcConnection(connectionString, settings)).ConfigureAwait(continueOnCapturedContext: false);
            }
            // An unrecognized mode yields an empty list, which callers cannot tell apart from a
            // source with no tables.
            return Array.Empty<TableInfo>();
        }

        public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
        {
            MainframeAdapterMode mode = ConnectionResolver.DetectAdapterMode(connectionString, out Dictionary<string, string> settings);
            if (mode == MainframeAdapterMode.Rest)
            {
                using DataSourceClient client = await DataSourceClient.CreateAsync(connectionString, settings, this.SourceTypeName).ConfigureAwait(continueOnCapturedContext: false);
                return await client.GetColumnsAsync(table).ConfigureAwait(continueOnCapturedContext: false);
            }
            if (mode == MainframeAdapterMode.Odbc)
            {
                return await SchemaReader.GetColumnsAsync(ConnectionResolver.ExtractOdbcConnection(connectionString, settings), table).ConfigureAwait(continueOnCapturedContext: false);
            }
            return Array.Empty<ColumnInfo>();
        }

        public async Task<DataTable> QueryAsync(string connectionString, string sql)
        {
            MainframeAdapterMode mode = ConnectionResolver.DetectAdapterMode(connectionString, out Dictionary<string, string> settings);
            if (mode == MainframeAdapterMode.Rest)
            {
                using DataSourceClient client = await DataSourceClient.CreateAsync(connectionString, settings, this.SourceTypeName).ConfigureAwait(continueOnCapturedContext: false);
                return await client.ExecuteQueryAsync(sql).ConfigureAwait(continueOnCapturedContext: false);
            }
            if (mode == MainframeAdapterMode.Odbc)
            {
                return await SchemaReader.QueryTableAsync(ConnectionResolver.ExtractOdbcConnection(connectionString, settings), sql).ConfigureAwait(continueOnCapturedContext: false);
            }
            // An unrecognized mode returns a two-line table built from string-table text, the
            // first line prefixed with this connector's Name.
            return DataTableBuilder.FromLines(new string[] { this.Name + StringTable.lw(), StringTable.lX() });
        }

        public virtual string GetSampleQuery(TableInfo table)
        {
            if (table == null)
            {
                // A null table gives fixed string-table text instead of a query.
                return StringTable.Text047();
            }
            // The query is built from a string-table prefix, SchemaReader's qualified table name
            // and a string-table suffix.
            return StringTable.Text130() + SchemaReader.QualifiedName(table) + StringTable.fV();
        }
    }

    /// <summary>
    /// Each sealed subclass only fixes the handled type and display name and inherits all transport
    /// logic.
    /// </summary>
    public sealed class VsamConnector : MainframeAdapterConnectorBase
    {
        protected override DataSourceType Handles => DataSourceType.VSAM;

        public override string Name => StringTable.lx();
    }

    public sealed class ImsConnector : MainframeAdapterConnectorBase
    {
        protected override DataSourceType Handles => DataSourceType.IMS;

        public override string Name => StringTable.lY();
    }

    public sealed class CicsConnector : MainframeAdapterConnectorBase
    {
        protected override DataSourceType Handles => DataSourceType.CICS;

        public override string Name => StringTable.ly();
    }
}
