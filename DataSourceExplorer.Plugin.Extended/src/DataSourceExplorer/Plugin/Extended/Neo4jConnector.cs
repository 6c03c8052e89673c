/*
 * Exposes a Neo4j graph database to the explorer as tables, columns and query results, using the
 * official Neo4j .NET driver. Each public operation first turns the connection string into a URI
 * and basic-auth credentials through Parse, then opens its own driver and session, runs one query,
 * and disposes the driver when the method exits. ListTablesAsync reads one name per record,
 * ListColumnsAsync samples one node for property keys, and QueryAsync sends its text down one of
 * three paths before converting records into a DataTable. No state is kept between calls.
 */
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer.Contracts;
using Neo4j.Driver;
using System.Data;
using System.Text.RegularExpressions;
namespace DataSourceExplorer.Plugin.Extended;
/// <summary>
/// Stateless connector: every method builds and disposes its own driver, so calls can run
/// independently.
/// </summary>
public sealed class Neo4jConnector : IDataSourceConnector
{
    public string Name => StringTable.Text066();
    /// <summary>
    /// Only the type and a non-blank string are checked here; a malformed string fails later,
    /// inside Parse or when the driver connects.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString)
        => type == DataSourceType.Neo4j && !string.IsNullOrWhiteSpace(connectionString);

    /// <summary>
    /// Accepts two layouts: a URI value starting with either of two scheme prefixes is used
    /// verbatim, otherwise the URI is built from a host, a separator and a port. For example, a
    /// host key plus a port key of 7688 yields the first prefix, the host, the separator and 7688.
    /// </summary>
    private static (string Uri, string User, string Password) Parse(string cs)
    {
        var d = ConfigReader.ParseSettings(cs);
        var uri = ConfigReader.GetFirstValue(d, StringTable.Text011());
        if (!string.IsNullOrWhiteSpace(uri) && (uri.StartsWith(StringTable.Text008(), StringComparison.OrdinalIgnoreCase) || uri.StartsWith(StringTable.Text009(), StringComparison.OrdinalIgnoreCase)))
        {
            // The four user keys are tried in order and the first one present wins; a missing user
            // or password falls back to the same fixed value.
            var u = ConfigReader.GetFirstValue(d, StringTable.Text038(), StringTable.Text039(), StringTable.Text040(), StringTable.Text041()) ?? StringTable.Text067();
            var p = ConfigReader.GetFirstValue(d, StringTable.Text042()) ?? StringTable.Text067();
            return (uri!, u, p);
        }
        var host = ConfigReader.GetFirstValue(d, StringTable.Text024(), StringTable.Text025()) ?? StringTable.Text026();
        // The port is 7687 when no port key is given.
        var port = ConfigReader.GetIntValue(d, 7687, StringTable.Text027());
        var user = ConfigReader.GetFirstValue(d, StringTable.Text038(), StringTable.Text039(), StringTable.Text040(), StringTable.Text041()) ?? StringTable.Text067();
        var pass = ConfigReader.GetFirstValue(d, StringTable.Text042()) ?? StringTable.Text067();
        return ($"{StringTable.Text008()}{host}{StringTable.Text031()}{port}", user, pass);
    }

    /// <summary>
    /// There is no try/catch, so a failed connectivity check surfaces as an exception; true comes
    /// back only after verification succeeds.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        var (uri, user, pass) = Parse(connectionString);
        await using var driver = GraphDatabase.Driver(uri, AuthTokens.Basic(user, pass));
        await driver.VerifyConnectivityAsync();
        return true;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        // Any exception, including a parse or connection failure, yields an empty list instead of
        // propagating.
        try
        {
            var (uri, user, pass) = Parse(connectionString);
            await using var driver = GraphDatabase.Driver(uri, AuthTokens.Basic(user, pass));
            var session = driver.AsyncSession();
            var cursor = await session.RunAsync(StringTable.Gs());
            var list = new List<TableInfo>();
            // Each record's named column becomes a table name, and every entry gets the same fixed
            // schema and kind.
            await cursor.ForEachAsync(r => list.Add(new TableInfo { Name = r[StringTable.Text233()].As<string>(), Schema = StringTable.Text067(), Kind = StringTable.GR() }));
            await session.CloseAsync();
            return list;
        }
        catch { return Array.Empty<TableInfo>(); }
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            var (uri, user, pass) = Parse(connectionString);
            await using var driver = GraphDatabase.Driver(uri, AuthTokens.Basic(user, pass));
            var session = driver.AsyncSession();
            // The table name is concatenated straight into the query text, and the single returned
            // record is read.
            var cursor = await session.RunAsync(StringTable.Gr() + table.Name + StringTable.GS());
            var rec = await cursor.SingleOrDefaultAsync();
            // When no record comes back, the result is an empty column list.
            if (rec is null) { await session.CloseAsync(); return Array.Empty<ColumnInfo>(); }
            var node = rec[StringTable.GA()].As<INode>();
            var cols = new List<ColumnInfo>();
            int i = 1;
            // Columns come from one sampled node only, sorted case-insensitively with ordinals
            // starting at 1; DataType is the .NET type name of the value, or a fallback when the
            // value is null.
            foreach (var kv in node.Properties.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                cols.Add(new ColumnInfo { Name = kv.Key, Ordinal = i++, DataType = kv.Value?.GetType().Name ?? StringTable.Text095(), IsNullable = true });
            await session.CloseAsync();
            return cols;
        }
        catch { return Array.Empty<ColumnInfo>(); }
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        // Null input becomes a fixed string; trailing semicolons are stripped after trimming, so
        // "x; " becomes "x".
        var text = (sql ?? StringTable.Text033()).Trim().TrimEnd(';');
        // Empty text returns a fixed four-line table without contacting the server.
        if (text.Length == 0)
            return DataTableBuilder.FromLines(StringTable.GT(), StringTable.Text068(), StringTable.Gt(), StringTable.GU());

        // Goes through ListTablesAsync, so a failure here produces an empty label table rather
        // than an error row.
        if (Regex.IsMatch(text, StringTable.Gu(), RegexOptions.IgnoreCase))
        {
            var tables = await ListTablesAsync(connectionString);
            var labels = new DataTable(StringTable.GV());
            labels.Columns.Add(StringTable.Text233(), typeof(string));
            foreach (var t in tables) labels.Rows.Add(t.Name);
            return labels;
        }

        // The pattern must supply a named group for the label and, optionally, one for the limit.
        var match = Regex.Match(text, StringTable.Gv(), RegexOptions.IgnoreCase);
        if (match.Success)
        {
            var label = match.Groups[StringTable.Text233()].Value;
            var limit = 25;
            // The limit defaults to 25 and is clamped, so 10000 becomes 5000 and 0 becomes 1;
            // unparsable digits leave it at 25.
            if (match.Groups[StringTable.GA()].Success && int.TryParse(match.Groups[StringTable.GA()].Value, out var n))
                limit = Math.Clamp(n, 1, 5000);
            try
            {
                var (uri, user, pass) = Parse(connectionString);
                await using var driver = GraphDatabase.Driver(uri, AuthTokens.Basic(user, pass));
                var session = driver.AsyncSession();
                var cursor = await session.RunAsync($"{StringTable.Gr()}{label}{StringTable.GW()}{limit}");
                var nodes = new List<INode>();
                while (await cursor.FetchAsync())
                {
                    // Records whose column can't be read as a node are skipped silently.
                    try { nodes.Add(cursor.Current[StringTable.GA()].As<INode>()); }
                    catch { }
                }
                await session.CloseAsync();
                // Columns are the union of property keys across all fetched nodes, with keys
                // differing only by case merged into one.
                var propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var node in nodes)
                    foreach (var key in node.Properties.Keys) propertyNames.Add(key);
                var columns = propertyNames.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
                var result = new DataTable(label);
                result.Columns.Add(StringTable.Text351(), typeof(string));
                foreach (var c in columns) result.Columns.Add(c, typeof(object));
                foreach (var node in nodes)
                {
                    var row = result.NewRow();
                    row[StringTable.Text351()] = node.ElementId ?? string.Empty;
                    foreach (var c in columns)
                    {
                        // A present property is stored as text, and a null value becomes a fixed
                        // string, while an absent property is DBNull, which keeps missing values
                        // apart from null ones.
                        if (node.Properties.TryGetValue(c, out var value))
                            row[c] = value?.ToString() ?? StringTable.Text033();
                        else
                            row[c] = DBNull.Value;
                    }
                    result.Rows.Add(row);
                }
                return result;
            }
            catch (Exception ex)
            {
                // Errors become a two-line table holding the exception type name and its message.
                return DataTableBuilder.FromLines(StringTable.Gw() + ex.GetType().Name, ex.Message);
            }
        }

        // Text that matches neither pattern is sent to the server unchanged.
        try
        {
            var (uri, user, pass) = Parse(connectionString);
            await using var driver = GraphDatabase.Driver(uri, AuthTokens.Basic(user, pass));
            var session = driver.AsyncSession();
            var cursor = await session.RunAsync(text);
            var records = new List<Neo4j.Driver.IRecord>();
            while (await cursor.FetchAsync()) records.Add(cursor.Current);
            var first = records.FirstOrDefault();
            // The first record's keys define the columns, so an empty result gives a table with no
            // columns.
            var keys = first?.Keys?.ToList() ?? new List<string>();
            var dt = new DataTable(StringTable.GX());
            foreach (var k in keys) dt.Columns.Add(k, typeof(object));
            foreach (var rec in records)
            {
                var row = dt.NewRow();
                // Values are stored as strings even though the columns are typed object.
                for (int i = 0; i < keys.Count; i++) row[i] = rec[keys[i]]?.ToString() ?? StringTable.Text033();
                dt.Rows.Add(row);
            }
            await session.CloseAsync();
            return dt;
        }
        catch (Exception ex)
        {
            return DataTableBuilder.FromLines(StringTable.Gw() + ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// A null table returns a fixed fallback; otherwise the name is placed between two query
    /// fragments.
    /// </summary>
    public string? GetSampleQuery(TableInfo table)
        => table is not null ? StringTable.Text063() + table.Name + StringTable.Text064() : StringTable.Text068();
}
