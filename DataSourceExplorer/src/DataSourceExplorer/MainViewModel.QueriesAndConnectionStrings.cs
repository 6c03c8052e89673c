/*
 * Composes per-source query text for a table and column list, tests connections to a target
 * system, finds data-source nodes in the tree and reads key/value connection strings.
 * BuildQualifiedName picks a quoting and limit style from the DataSourceType, or from the ODBC
 * connection string, and falls back to GetSampleQueryFor whenever a branch breaks out or throws.
 * TestTargetDestinationConnectionAsync either hands the request to a gateway preparation service
 * and strategy, or resolves a connector from connectorRegistry and calls its TestConnectionAsync.
 * The connection-string helpers chain: IsSupportedConnectionString tries HasKnownPrefix, then
 * ParseConnectionString, then FirstNonEmptyValue over a fixed key order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Each switch case either returns finished query text or breaks out, and every break reaches
    /// the GetSampleQueryFor call at the end. rowLimit of zero or less always selects the form
    /// without a limit clause.
    /// </summary>
    private static string BuildQualifiedName(
        IDataSourceConnector connector,
        string connectionString,
        DataSourceType type,
        TableInfo table,
        IReadOnlyList<string> columns,
        int rowLimit)
    {
        // With no columns, no dialect handling runs and the sample query is returned directly.
        if (columns.Count == 0)
        {
            return GetSampleQueryFor(connector, connectionString, type, table);
        }

        // Exceptions thrown while composing are caught by the empty catch, so the caller then gets
        // the sample query instead of an error.
        try
        {
            List<string> orderedColumns;
            string quotedColumns;
            string quotedTable;

            switch (type)
            {
                // MySQL inserts table.Name and the column names as they stand, without quoting, so
                // a table name that fails IsSafeIdentifier leads to the fallback.
                case DataSourceType.MySql:
                    if (!IsSafeIdentifier(table.Name))
                    {
                        break;
                    }

                    // Columns whose names match entries here, ignoring case, are moved to the
                    // front in this array's order; the emitted spelling is the array entry's, not
                    // the column's.
                    string[] reservedWords = new[]
                    {
                        Localization.ResourceStrings.Ls(),
                        Localization.ResourceStrings.jo(),
                        Localization.ResourceStrings.acC(),
                        Localization.ResourceStrings.yQ(),
                        Localization.ResourceStrings.acc(),
                        Localization.ResourceStrings.acD(),
                        Localization.ResourceStrings.acd(),
                        Localization.ResourceStrings.acE(),
                        Localization.ResourceStrings.ace(),
                        Localization.ResourceStrings.acF(),
                        Localization.ResourceStrings.acf()
                    };

                    // Columns failing IsSafeIdentifier are dropped, and Distinct keeps the first
                    // spelling of names that differ only by case.
                    List<string> cleaned = columns
                        .Where(IsSafeIdentifier)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Priority names come first, then the other cleaned columns in input order,
                    // capped at 20 in total. Example: with columns x, y, z where only z equals the
                    // second entry above, the result is z, x, y.
                    orderedColumns = reservedWords
                        .Where(c => cleaned.Contains(c, StringComparer.OrdinalIgnoreCase))
                        .Concat(cleaned.Where(c => !reservedWords.Contains(c, StringComparer.OrdinalIgnoreCase)))
                        .Take(20)
                        .ToList();

                    // When every column was filtered out, Ls() becomes the only column, so the
                    // column list is never empty.
                    if (orderedColumns.Count == 0)
                    {
                        orderedColumns.Add(Localization.ResourceStrings.Ls());
                    }
                    else if (!orderedColumns.Contains(Localization.ResourceStrings.Ls(), StringComparer.OrdinalIgnoreCase)
                             && cleaned.Contains(Localization.ResourceStrings.Ls(), StringComparer.OrdinalIgnoreCase))
                    {
                        orderedColumns.Insert(0, Localization.ResourceStrings.Ls());
                    }

                    // The second Distinct is applied to the list before gr() joins it.
                    quotedColumns = string.Join(Localization.ResourceStrings.gr(), orderedColumns.Distinct(StringComparer.OrdinalIgnoreCase));

                    // The limited form appends acH() and the number after the table name, so
                    // rowLimit 50 ends in acH() + "50".
                    return rowLimit <= 0
                        ? Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + table.Name
                        : Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + table.Name + Localization.ResourceStrings.acH() + rowLimit;

                // MariaDB uses the same unquoted table name rule as MySQL, but its priority list
                // starts with up to two names that MatchFirstGroupAlt extracts from table.Kind.
                case DataSourceType.MariaDb:
                    if (!IsSafeIdentifier(table.Name))
                    {
                        break;
                    }

                    List<string> preferredColumns = new();
                    // A null Kind is passed as an empty string, and a blank or null result from
                    // either pattern adds nothing to the priority list.
                    string? primaryColumn = MatchFirstGroupAlt(table.Kind ?? string.Empty, Localization.ResourceStrings.ack());
                    string? secondaryColumn = MatchFirstGroupAlt(table.Kind ?? string.Empty, Localization.ResourceStrings.acL());

                    if (!string.IsNullOrWhiteSpace(primaryColumn))
                    {
                        preferredColumns.Add(primaryColumn);
                    }

                    if (!string.IsNullOrWhiteSpace(secondaryColumn))
                    {
                        preferredColumns.Add(secondaryColumn);
                    }

                    // These fixed names follow the Kind-derived ones, so names taken from Kind
                    // keep precedence.
                    preferredColumns.AddRange(new[]
                    {
                        Localization.ResourceStrings.IH(),
                        Localization.ResourceStrings.acl(),
                        Localization.ResourceStrings.Ij(),
                        Localization.ResourceStrings.acM(),
                        Localization.ResourceStrings.acm(),
                        Localization.ResourceStrings.acN(),
                        Localization.ResourceStrings.acn(),
                        Localization.ResourceStrings.acO(),
                        Localization.ResourceStrings.aco()
                    });

                    List<string> allowedColumns = columns
                        .Where(IsSafeIdentifier)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Same ordering as MySQL: allowed priority names first, then the remaining
                    // allowed columns in input order, at most 20.
                    orderedColumns = preferredColumns
                        .Where(c => allowedColumns.Contains(c, StringComparer.OrdinalIgnoreCase))
                        .Concat(allowedColumns.Where(c => !preferredColumns.Contains(c, StringComparer.OrdinalIgnoreCase)))
                        .Take(20)
                        .ToList();

                    // If no column survives, the Kind-derived primary name is used even though it
                    // was not among the allowed columns, otherwise acm().
                    if (orderedColumns.Count == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(primaryColumn))
                        {
                            orderedColumns.Add(primaryColumn);
                        }
                        else
                        {
                            orderedColumns.Add(Localization.ResourceStrings.acm());
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(primaryColumn)
                             && !orderedColumns.Contains(primaryColumn, StringComparer.OrdinalIgnoreCase)
                             && allowedColumns.Contains(primaryColumn, StringComparer.OrdinalIgnoreCase))
                    {
                        orderedColumns.Insert(0, primaryColumn);
                    }

                    // Distinct removes the repeat that appears when a Kind-derived name equals one
                    // of the fixed names, since the Where above yields both.
                    quotedColumns = string.Join(Localization.ResourceStrings.gr(), orderedColumns.Distinct(StringComparer.OrdinalIgnoreCase));

                    return rowLimit <= 0
                        ? Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + table.Name
                        : Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + table.Name + Localization.ResourceStrings.acH() + rowLimit;

                // Firebird has no priority list: it takes the first 20 distinct columns that pass
                // IsSafeIdentifier, in input order.
                case DataSourceType.Firebird:
                    orderedColumns = columns
                        .Where(IsSafeIdentifier)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(20)
                        .ToList();

                    // A table name matching the ach() pattern is used bare; any other name is
                    // wrapped as DF() + name + Df(), with each Df() inside the name replaced by
                    // acI().
                    string quotedIdentifier = Regex.IsMatch(table.Name ?? string.Empty, Localization.ResourceStrings.ach())
                        ? table.Name!
                        : Localization.ResourceStrings.DF() + (table.Name ?? string.Empty).Replace(Localization.ResourceStrings.Df(), Localization.ResourceStrings.acI()) + Localization.ResourceStrings.Df();

                    // With no usable columns the aci() form is used, which has no column list, and
                    // the limit still follows acJ().
                    if (orderedColumns.Count == 0)
                    {
                        return rowLimit <= 0
                            ? Localization.ResourceStrings.aci() + quotedIdentifier
                            : Localization.ResourceStrings.aci() + quotedIdentifier + Localization.ResourceStrings.acJ() + rowLimit;
                    }

                    quotedColumns = string.Join(Localization.ResourceStrings.gr(), orderedColumns);

                    return rowLimit <= 0
                        ? Localization.ResourceStrings.acj() + quotedColumns + Localization.ResourceStrings.acK() + quotedIdentifier
                        : Localization.ResourceStrings.acj() + quotedColumns + Localization.ResourceStrings.acK() + quotedIdentifier + Localization.ResourceStrings.acJ() + rowLimit;

                case DataSourceType.Oracle:
                case DataSourceType.Db2:
                case DataSourceType.SqlServer:
                case DataSourceType.AzureSql:
                    // Columns are bracketed for SQL Server and Azure SQL and double-quoted for Oracle
                    // and Db2, while the table quoting below escapes schema and name separately.
                    quotedColumns = string.Join(Localization.ResourceStrings.gr(), columns.Select(column => type is DataSourceType.Oracle or DataSourceType.Db2 ? "\"" + column.Replace("\"", "\"\"") + "\"" : IdentifierUtility.QuoteSqlServerName(column)));

                    // Without a schema the table becomes DF() + name + Df(); with one it is DF() +
                    // schema + acP() + name + Df(), each part escaped by replacing Df() with
                    // acI().
                    quotedTable = string.IsNullOrWhiteSpace(table.Schema)
                        ? Localization.ResourceStrings.DF() + table.Name.Replace(Localization.ResourceStrings.Df(), Localization.ResourceStrings.acI()) + Localization.ResourceStrings.Df()
                        : Localization.ResourceStrings.DF() + table.Schema.Replace(Localization.ResourceStrings.Df(), Localization.ResourceStrings.acI()) + Localization.ResourceStrings.acP()
                            + table.Name.Replace(Localization.ResourceStrings.Df(), Localization.ResourceStrings.acI()) + Localization.ResourceStrings.Df();

                    // These four types put the row limit near the front, between acp() and Mm(),
                    // and end with JX(). Columns here are neither filtered by IsSafeIdentifier nor
                    // capped at 20.
                    return rowLimit <= 0
                        ? Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.JX()
                        : Localization.ResourceStrings.acp() + rowLimit + Localization.ResourceStrings.Mm() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.JX();

                // Informix quotes columns through QuoteBracket and wraps the table in acQ(),
                // replacing acQ() inside names with acq() and joining schema and name with acR().
                case DataSourceType.Ibm_Informix:
                case DataSourceType.Informix:
                    quotedColumns = string.Join(Localization.ResourceStrings.gr(), columns.Select(IdentifierUtility.QuoteBracket));

                    quotedTable = string.IsNullOrWhiteSpace(table.Schema)
                        ? Localization.ResourceStrings.acQ() + table.Name.Replace(Localization.ResourceStrings.acQ(), Localization.ResourceStrings.acq()) + Localization.ResourceStrings.acQ()
                        : Localization.ResourceStrings.acQ() + table.Schema.Replace(Localization.ResourceStrings.acQ(), Localization.ResourceStrings.acq()) + Localization.ResourceStrings.acR()
                            + table.Name.Replace(Localization.ResourceStrings.acQ(), Localization.ResourceStrings.acq()) + Localization.ResourceStrings.acQ();

                    // The limited form adds acH() and the number after the table and before the
                    // closing JX().
                    return rowLimit <= 0
                        ? Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.JX()
                        : Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.acH() + rowLimit + Localization.ResourceStrings.JX();

                // SQLite ignores table.Schema and wraps only the name in Dg(), replacing Dg()
                // inside it with qj().
                case DataSourceType.SQLite:
                    quotedColumns = string.Join(Localization.ResourceStrings.gr(), columns.Select(IdentifierUtility.QuoteSqlServerName));
                    quotedTable = Localization.ResourceStrings.Dg() + table.Name.Replace(Localization.ResourceStrings.Dg(), Localization.ResourceStrings.qj()) + Localization.ResourceStrings.Dg();

                    return rowLimit <= 0
                        ? Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.JX()
                        : Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.acH() + rowLimit + Localization.ResourceStrings.JX();

                // Only an OdbcConnector gets special handling here; any other connector with an
                // unlisted type breaks out to the fallback.
                default:
                    if (connector is DataSourceExplorer.Services.OdbcConnector)
                    {
                        // Access and Excel connection strings share QuoteMicrosoftAccessIdentifier
                        // for columns, schema and table, and put the limit after acr() at the
                        // front.
                        if (DataSourceExplorer.Services.OdbcConnector.IsMicrosoftAccessConnectionString(connectionString)
                            || DataSourceExplorer.Services.OdbcConnector.IsMicrosoftExcelConnectionString(connectionString))
                        {
                            quotedColumns = string.Join(Localization.ResourceStrings.gr(), columns.Select(DataSourceExplorer.Services.OdbcConnector.QuoteMicrosoftAccessIdentifier));

                            quotedTable = string.IsNullOrWhiteSpace(table.Schema)
                                ? DataSourceExplorer.Services.OdbcConnector.QuoteMicrosoftAccessIdentifier(table.Name)
                                : DataSourceExplorer.Services.OdbcConnector.QuoteMicrosoftAccessIdentifier(table.Schema) + Localization.ResourceStrings.dC() + DataSourceExplorer.Services.OdbcConnector.QuoteMicrosoftAccessIdentifier(table.Name);

                            return rowLimit <= 0
                                ? Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.JX()
                                : Localization.ResourceStrings.acr() + rowLimit + Localization.ResourceStrings.Bj() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.JX();
                        }

                        // For dBase connection strings rowLimit has no effect: the query is always
                        // built without a limit clause.
                        if (DataSourceExplorer.Services.OdbcConnector.IsDBaseConnectionString(connectionString))
                        {
                            quotedColumns = string.Join(Localization.ResourceStrings.gr(), columns.Select(DataSourceExplorer.Services.OdbcConnector.QuoteMicrosoftAccessIdentifier));

                            quotedTable = string.IsNullOrWhiteSpace(table.Schema)
                                ? DataSourceExplorer.Services.OdbcConnector.QuoteMicrosoftAccessIdentifier(table.Name)
                                : DataSourceExplorer.Services.OdbcConnector.QuoteMicrosoftAccessIdentifier(table.Schema) + Localization.ResourceStrings.dC() + DataSourceExplorer.Services.OdbcConnector.QuoteMicrosoftAccessIdentifier(table.Name);

                            return Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.JX();
                        }

                        // Any other ODBC source gets columns and names joined as they stand, with
                        // the limit placed between acS() and acs() at the end.
                        quotedColumns = string.Join(Localization.ResourceStrings.gr(), columns);
                        quotedTable = string.IsNullOrWhiteSpace(table.Schema) ? table.Name : table.Schema + Localization.ResourceStrings.dC() + table.Name;

                        return rowLimit <= 0
                            ? Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.JX()
                            : Localization.ResourceStrings.acG() + quotedColumns + Localization.ResourceStrings.acg() + quotedTable + Localization.ResourceStrings.acS() + rowLimit + Localization.ResourceStrings.acs();
                    }

                    break;
            }
        }
        catch
        {
        }

        // Reached after a break or a swallowed exception.
        return GetSampleQueryFor(connector, connectionString, type, table);
    }

    /// <summary>
    /// Roots are searched in order, each depth-first, and the first match wins; null means no
    /// data-source node has that type and display name.
    /// </summary>
    private DataSourceNodeViewModel? FindDataSourceNode(DataSourceType type, string connectionString)
    {
        foreach (DataSourceNodeViewModel node in RootNodes)
        {
            DataSourceNodeViewModel? match = FindMatchingNode(node, type, connectionString);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// A node matches only when IsDataSource is set, Type is equal and DisplayName equals the
    /// connection string ignoring case. The node is checked before its children, so a matching
    /// parent hides any matching descendants.
    /// </summary>
    private static DataSourceNodeViewModel? FindMatchingNode(
        DataSourceNodeViewModel node,
        DataSourceType type,
        string connectionString)
    {
        if (node.IsDataSource && node.Type == type && string.Equals(node.DisplayName, connectionString, StringComparison.OrdinalIgnoreCase))
        {
            return node;
        }

        foreach (DataSourceNodeViewModel child in node.Children)
        {
            DataSourceNodeViewModel? match = FindMatchingNode(child, type, connectionString);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a success flag and a message; on the gateway path both come from the strategy's
    /// result, and on the direct path the message is the connector's Name whatever the outcome.
    /// </summary>
    public async Task<(bool Success, string Message)> TestTargetDestinationConnectionAsync(
        string? targetSystem,
        string? connectionString,
        string? instanceName,
        string? host,
        string? portText,
        string? databaseOrService,
        string? userName,
        string? password)
    {
        // A null targetSystem is handled as an empty string here and in the registry check below.
        DataSourceType type = ParseTargetSystemType(targetSystem ?? string.Empty);

        bool isGateway = IsRegisteredDataSource(targetSystem ?? string.Empty);
        // A registered target whose type the registry cannot map is handled as SQL Server.
        if (isGateway && type == DataSourceType.Unknown)
        {
            type = DataSourceType.SqlServer;
        }

        if (isGateway)
        {
            // All supplied fields go to the preparation service, which returns the SourceType and
            // connection string that are then used.
            DataSourceExplorer.Services.GatewayConnectionRequest request = new()
            {
                SourceType = type,
                ConnectionString = connectionString,
                InstanceName = instanceName,
                Host = host,
                PortText = portText,
                DatabaseOrService = databaseOrService,
                UserName = userName,
                Password = password
            };

            DataSourceExplorer.Services.PreparedGatewayTarget preparedTarget = await DataSourceExplorer.Services.GatewayTargetPreparationService.prepareForConnectionTestAsync(request).ConfigureAwait(false);
            // The strategy is chosen from the prepared target's SourceType, and the prepared
            // target's connection string is what gets tested.
            DataSourceExplorer.Services.IGatewayConnectorStrategy strategy = DataSourceExplorer.Services.GatewayConnectorFactory.create(preparedTarget.SourceType, connectorRegistry);

            // Only the prepared SourceType and ConnectionString are copied into the request given
            // to the strategy; the other fields of the first request are not passed on here.
            DataSourceExplorer.Services.GatewayConnectionResult result = strategy.setGatewayRequest(new DataSourceExplorer.Services.GatewayConnectionRequest { SourceType = preparedTarget.SourceType, ConnectionString = preparedTarget.ConnectionString }).test();
            return (result.Success, result.Message);
        }

        // The null-forgiving operator assumes a connection string on this path, and the prepared
        // string is used both to resolve the connector and to test it.
        string? sourceConnectionString = await PrepareSourceConnectionStringForOperationAsync(connectionString!, type).ConfigureAwait(false);
        // A type with no registered connector raises InvalidOperationException with a localized
        // message instead of returning a failed tuple.
        IDataSourceConnector conn = connectorRegistry.Resolve(type, sourceConnectionString!) ?? throw new InvalidOperationException(Localize(Localization.ResourceStrings.ConnectorNotAvailable()));

        // A false result is reported through the flag, while exceptions from TestConnectionAsync
        // propagate to the caller.
        bool ok = await conn.TestConnectionAsync(sourceConnectionString!).ConfigureAwait(false);
        return (ok, conn.Name);
    }

    /// <summary>
    /// Maps a target-system name to a DataSourceType through DataSourceRegistry.
    /// </summary>
    private static DataSourceType ParseTargetSystemType(string sourceTypeName)
    {
        return global::AppUpdates.DataSourceRegistry.GetDataSourceType(sourceTypeName);
    }

    /// <summary>
    /// True when DataSourceRegistry knows the name, which decides between the gateway and direct
    /// paths above.
    /// </summary>
    private static bool IsRegisteredDataSource(string sourceTypeName)
    {
        return global::AppUpdates.DataSourceRegistry.Exists(sourceTypeName);
    }

    /// <summary>
    /// True only for a non-blank string beginning with mO() or mo(), ignoring case.
    /// </summary>
    private static bool HasKnownPrefix(string? connectionString)
    {
        return !string.IsNullOrWhiteSpace(connectionString)
            && (connectionString.StartsWith(Localization.ResourceStrings.mO(), StringComparison.OrdinalIgnoreCase)
                || connectionString.StartsWith(Localization.ResourceStrings.mo(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Like HasKnownPrefix, but the La() or LA() marker may appear anywhere in the value, ignoring
    /// case.
    /// </summary>
    private static bool ContainsKnownMarker(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && (value.Contains(Localization.ResourceStrings.La(), StringComparison.OrdinalIgnoreCase)
                || value.Contains(Localization.ResourceStrings.LA(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keys are matched ignoring case, and a null input yields an empty map.
    /// </summary>
    private static Dictionary<string, string> ParseConnectionString(string? value)
    {
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        string normalized = (value ?? string.Empty).Trim();
        // A string with a known prefix is not split: it is stored whole under the mi() key.
        if (HasKnownPrefix(normalized))
        {
            map[Localization.ResourceStrings.mi()] = normalized;
            return map;
        }

        // Segments are split on ';' with empty ones dropped and entries trimmed. Segments without
        // '=' or starting with '=' are skipped, a value keeps any later '=' and loses surrounding
        // quotes, and repeated keys keep the last value. Example: A=1; b = "x=y"; =z gives A to 1
        // and b to x=y.
        string[] parts = normalized.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string part in parts)
        {
            int idx = part.IndexOf('=');
            if (idx > 0)
            {
                map[part[..idx].Trim()] = part[(idx + 1)..].Trim().Trim('"');
            }
        }

        return map;
    }

    /// <summary>
    /// Keys are tried in the given order, and blank values are skipped, so a later key can supply
    /// the value; the result is trimmed, or null when none has content.
    /// </summary>
    private static string? FirstNonEmptyValue(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (values.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// A prefixed string passes at once; otherwise the first non-blank value under mi(), mJ(), mj()
    /// or acT() must itself start with a known prefix, so A=1 alone returns false.
    /// </summary>
    private static bool IsSupportedConnectionString(string? connectionString)
    {
        if (HasKnownPrefix(connectionString))
        {
            return true;
        }

        Dictionary<string, string> map = ParseConnectionString(connectionString);
        string? resolved = FirstNonEmptyValue(map, Localization.ResourceStrings.mi(), Localization.ResourceStrings.mJ(), Localization.ResourceStrings.mj(), Localization.ResourceStrings.acT());
        return HasKnownPrefix(resolved);
    }
}
