/*
 * Works with one family of sources: CanHandle selects the connector by type and connection string,
 * and the same connection string is then passed to each call. A TableInfo from ListTablesAsync
 * feeds ListColumnsAsync and GetSampleQuery.
 */
using System.Collections.Generic;
using System.Data;   // for DataTable
using System.Threading.Tasks;

namespace DataSourceExplorer
{
    public interface IDataSourceConnector
    {
        string Name { get; }                       // "SQL Server", "Oracle", ...
        bool CanHandle(DataSourceType type,
                       string      connectionString);

        Task<bool> TestConnectionAsync(string connectionString);

        // -------------- Schema / Columns / Query ----------------
        Task<IReadOnlyList<TableInfo>>  ListTablesAsync (string connectionString);
        Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString,
                                                         TableInfo table);
        /// <summary>
        /// Returns the result rows of the given SQL text as a DataTable.
        /// </summary>
        Task<DataTable>                 QueryAsync       (string connectionString,
                                                         string sql);
        string GetSampleQuery(TableInfo table);    // default SQL in the editor
    }
}
