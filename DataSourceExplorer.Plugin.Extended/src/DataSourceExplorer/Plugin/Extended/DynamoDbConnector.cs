/*
 * Exposes a DynamoDB table as a browsable data source through the AWS SDK: a connection test,
 * table and column discovery, and a few text commands run by QueryAsync. Every operation that
 * talks to DynamoDB first builds a fresh client from the connection string with CreateClient, so
 * no client or session state is shared between calls. Columns are inferred from the key schema
 * plus a small scan sample. Query text is tried against three string-table regexes in a fixed
 * order (list tables, describe, scan), and the first match wins. Scan results go through
 * CreateCellValue, which turns attribute values into plain CLR values, and then through
 * DataTableBuilder.
 */
using System.Data;
using System.Text.RegularExpressions;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Extended;

/// <summary>Amazon DynamoDB connector using the AWS SDK and a small SQL-like query surface.</summary>
public sealed class DynamoDbConnector : IDataSourceConnector
{
    /// <inheritdoc/>
    public string Name => StringTable.Text107();

    /// <inheritdoc/>
    public bool CanHandle(DataSourceType type, string connectionString)
    {
        // The connection string is only checked for content here; it is not parsed until
        // CreateClient runs.
        return type == DataSourceType.DynamoDb && !string.IsNullOrWhiteSpace(connectionString);
    }

    /// <inheritdoc/>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        // Nothing is caught, so a bad setting or SDK failure reaches the caller; true only means a
        // one-table listing succeeded.
        AmazonDynamoDBClient client = CreateClient(connectionString);
        await client.ListTablesAsync(new ListTablesRequest
        {
            Limit = 1
        });
        return true;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        // Any failure, including in CreateClient, is swallowed and yields an empty list.
        try
        {
            AmazonDynamoDBClient client = CreateClient(connectionString);
            List<TableInfo> names = [];
            string? startTableName = null;
            // Pages of up to 100 names are fetched until DynamoDB reports no further start name or
            // at least 5000 names are held; the check runs after each page, so up to 99 extra
            // names can be kept.
            do
            {
                ListTablesResponse response = await client.ListTablesAsync(new ListTablesRequest
                {
                    ExclusiveStartTableName = startTableName,
                    Limit = 100
                });
                foreach (string tableName in response.TableNames)
                {
                    names.Add(new TableInfo
                    {
                        Name = tableName,
                        Schema = StringTable.Text033(),
                        Kind = StringTable.Text754()
                    });
                }

                startTableName = response.LastEvaluatedTableName;
            }
            while (!string.IsNullOrWhiteSpace(startTableName) && names.Count < 5000);

            // Sorted case-insensitively, so "orders" and "Orders" end up next to each other
            // whatever order the pages came in.
            return names.OrderBy(static table => table.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            AmazonDynamoDBClient client = CreateClient(connectionString);
            DescribeTableResponse descriptionResponse = await client.DescribeTableAsync(new DescribeTableRequest
            {
                TableName = table.Name
            });
            // A missing table description leaves both lists empty, so only sampled attributes
            // become columns.
            List<AttributeDefinition> attributeDefinitions = descriptionResponse.Table?.AttributeDefinitions ?? [];
            List<KeySchemaElement> keySchema = descriptionResponse.Table?.KeySchema ?? [];
            Dictionary<string, ColumnInfo> columns = new(StringComparer.OrdinalIgnoreCase);
            int ordinal = 1;
            // The hash key sorts before the range key; OrderBy is stable, so keys of equal rank
            // keep their schema order.
            foreach (KeySchemaElement key in keySchema.OrderBy(static key => string.Equals(key.KeyType?.Value, KeyType.HASH.Value, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
            {
                // The key's declared attribute type is used, or the Text123 fallback when no
                // definition matches.
                string keyType = attributeDefinitions.FirstOrDefault(attribute => attribute.AttributeName.Equals(key.AttributeName, StringComparison.OrdinalIgnoreCase))?.AttributeType?.Value ?? StringTable.Text123();
                columns[key.AttributeName] = new ColumnInfo
                {
                    Name = key.AttributeName,
                    Ordinal = ordinal++,
                    DataType = keyType,
                    IsNullable = false,
                    IsPrimaryKey = true
                };
            }

            // Non-key columns are guessed from a scan of at most 25 items, so attributes that
            // occur only in other items are not listed.
            ScanResponse sample = await client.ScanAsync(new ScanRequest
            {
                TableName = table.Name,
                Limit = 25
            });
            foreach (Dictionary<string, AttributeValue> item in sample.Items)
            {
                foreach (KeyValuePair<string, AttributeValue> attribute in item)
                {
                    // The first item that shows an attribute decides its type, and keys keep their
                    // declared type.
                    if (columns.ContainsKey(attribute.Key))
                    {
                        continue;
                    }

                    columns[attribute.Key] = new ColumnInfo
                    {
                        Name = attribute.Key,
                        Ordinal = ordinal++,
                        DataType = AttributeType(attribute.Value),
                        IsNullable = true,
                        IsPrimaryKey = false
                    };

                    // Column discovery stops at 200 columns; the inner break leaves the attribute
                    // loop and the check below leaves the item loop.
                    if (columns.Count >= 200)
                    {
                        break;
                    }
                }

                if (columns.Count >= 200)
                {
                    break;
                }
            }

            // Results are renumbered from 1 in display order; e.g. hash "id", range "ts", then a
            // sampled "name" become ordinals 1, 2 and 3.
            return columns.Values
                .OrderBy(static column => column.IsPrimaryKey ? 0 : 1)
                .ThenBy(static column => column.Ordinal)
                .ThenBy(static column => column.Name, StringComparer.OrdinalIgnoreCase)
                .Select((column, index) => new ColumnInfo
                {
                    Name = column.Name,
                    Ordinal = index + 1,
                    DataType = column.DataType,
                    IsNullable = column.IsNullable,
                    IsPrimaryKey = column.IsPrimaryKey
                })
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <inheritdoc/>
    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        // A null query falls back to Text033; surrounding whitespace and then all trailing
        // semicolons are removed.
        string trimmed = (sql ?? StringTable.Text033()).Trim().TrimEnd(';');
        if (trimmed.Length == 0)
        {
            // Blank input returns a help table instead of an error.
            return DataTableBuilder.FromLines(new[] { StringTable.Text755(), StringTable.Text125(), StringTable.Text756() });
        }

        if (Regex.IsMatch(trimmed, StringTable.Text757(), RegexOptions.IgnoreCase))
        {
            // Goes through ListTablesAsync, so a failure shows up as an empty one-column table
            // rather than an error message.
            IReadOnlyList<TableInfo> tables = await ListTablesAsync(connectionString);
            DataTable table = new(StringTable.Text758());
            table.Columns.Add(StringTable.Text097(), typeof(string));
            foreach (TableInfo metadata in tables)
            {
                table.Rows.Add(metadata.Name);
            }

            return table;
        }

        // The regex must supply a group named by Text097 that holds the table name; the scan
        // pattern uses the same group name.
        Match describeMatch = Regex.Match(trimmed, StringTable.Text759(), RegexOptions.IgnoreCase);
        if (describeMatch.Success)
        {
            try
            {
                AmazonDynamoDBClient client = DynamoDbConnector.CreateClient(connectionString);
                DescribeTableResponse response = await client.DescribeTableAsync(new DescribeTableRequest
                {
                    TableName = describeMatch.Groups[StringTable.Text097()].Value
                });
                DataTable table = new(StringTable.Text760());
                table.Columns.Add(StringTable.Text761(), typeof(string));
                table.Columns.Add(StringTable.Text059(), typeof(string));
                table.Rows.Add(StringTable.Text762(), response.Table?.TableName ?? StringTable.Text033());
                table.Rows.Add(StringTable.Text763(), response.Table?.ItemCount.ToString() ?? StringTable.Text033());
                table.Rows.Add(StringTable.Text764(), response.Table?.TableStatus?.Value ?? StringTable.Text033());
                table.Rows.Add(StringTable.Text765(), response.Table?.BillingModeSummary?.BillingMode?.Value ?? StringTable.Text033());
                return table;
            }
            catch (Exception exception)
            {
                // Failures are returned as a two-line table with the exception type name and its
                // message, so the caller never sees the exception.
                return DataTableBuilder.FromLines(new[] { StringTable.Text766() + exception.GetType().Name, exception.Message });
            }
        }

        Match scanMatch = Regex.Match(trimmed, StringTable.Text767(), RegexOptions.IgnoreCase);
        if (!scanMatch.Success)
        {
            // Text that matches none of the three patterns gets a usage table rather than an
            // exception.
            return DataTableBuilder.FromLines(new[] { StringTable.Text649(), StringTable.Text125(), StringTable.Text768(), StringTable.Text769() });
        }

        // The limit group is optional; without it 25 rows are read. Parsed values are clamped,
        // e.g. 0 becomes 1 and 999999 becomes 5000, while a number too large for int fails
        // TryParse and leaves 25.
        string tableName = scanMatch.Groups[StringTable.Text097()].Value;
        int limit = 25;
        if (scanMatch.Groups[StringTable.Text624()].Success && int.TryParse(scanMatch.Groups[StringTable.Text624()].Value, out int parsedLimit))
        {
            limit = Math.Clamp(parsedLimit, 1, 5000);
        }

        try
        {
            AmazonDynamoDBClient client = CreateClient(connectionString);
            List<Dictionary<string, object?>> rows = [];
            Dictionary<string, AttributeValue>? exclusiveStartKey = null;
            do
            {
                // Each page asks for the rows still missing, capped at 100; a limit of 250 asks
                // for 100, 100 and then 50.
                int pageLimit = Math.Min(100, limit - rows.Count);
                ScanRequest request = new()
                {
                    TableName = tableName,
                    Limit = pageLimit,
                    ExclusiveStartKey = exclusiveStartKey
                };
                ScanResponse response = await client.ScanAsync(request);
                // Scan Limit caps items evaluated per page, so a page can hold fewer rows and the
                // loop simply asks again.
                foreach (Dictionary<string, AttributeValue> item in response.Items)
                {
                    Dictionary<string, object?> row = new(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, AttributeValue> attribute in item)
                    {
                        // Keys are case-insensitive per row, so attributes whose names differ only
                        // in case overwrite each other.
                        row[attribute.Key] = CreateCellValue(attribute.Value);
                    }

                    rows.Add(row);
                    if (rows.Count >= limit)
                    {
                        break;
                    }
                }

                // An empty or absent last key ends the scan even if fewer rows than the limit were
                // read.
                exclusiveStartKey = response.LastEvaluatedKey;
            }
            while (exclusiveStartKey is { Count: > 0 } && rows.Count < limit);

            // Rows may have different attribute sets; the rows, the table name and 200 are handed
            // to DataTableBuilder.FromDictionaries.
            return DataTableBuilder.FromDictionaries(tableName, rows, 200);
        }
        catch (Exception exception)
        {
            return DataTableBuilder.FromLines(new[] { StringTable.Text770() + exception.GetType().Name, exception.Message });
        }
    }

    private static AmazonDynamoDBClient CreateClient(string connectionString)
    {
        // Each setting is looked up by a string-table key. Region falls back to Text109, and both
        // credential parts fall back to Text111 when absent.
        Dictionary<string, string> settings = ConfigReader.ParseSettings(connectionString);
        string region = ConfigReader.GetFirstValue(settings, new[] { StringTable.Text108() }) ?? StringTable.Text109();
        string? serviceUrl = ConfigReader.GetFirstValue(settings, new[] { StringTable.Text023() });
        string accessKeyId = ConfigReader.GetFirstValue(settings, new[] { StringTable.Text110() }) ?? StringTable.Text111();
        string secretAccessKey = ConfigReader.GetFirstValue(settings, new[] { StringTable.Text112() }) ?? StringTable.Text111();

        // Static key credentials are always used; no other credential source is consulted.
        BasicAWSCredentials credentials = new(accessKeyId, secretAccessKey);
        AmazonDynamoDBConfig config = new()
        {
            RegionEndpoint = RegionEndpoint.GetBySystemName(region)
        };

        // A service URL overrides the endpoint, and plain HTTP is enabled only when the URL starts
        // with the Text005 prefix.
        if (!string.IsNullOrWhiteSpace(serviceUrl))
        {
            config.ServiceURL = serviceUrl;
            config.UseHttp = serviceUrl.StartsWith(StringTable.Text005(), StringComparison.OrdinalIgnoreCase);
        }

        return new AmazonDynamoDBClient(credentials, config);
    }

    /// <summary>
    /// The order of checks decides the label: NULL first, then string, number, boolean, non-empty
    /// sets, map and list, then binary, and Text123 when nothing matches. An empty map or list
    /// therefore falls through to the binary or fallback label.
    /// </summary>
    private static string AttributeType(AttributeValue value)
    {
        if (value.NULL ?? false)
        {
            return StringTable.Text113();
        }

        if (value.S != null)
        {
            return StringTable.Text114();
        }

        if (value.N != null)
        {
            return StringTable.Text115();
        }

        // The value TryReadBool returns decides this branch.
        if (TryReadBool(value, out _))
        {
            return StringTable.Text116();
        }

        if (value.SS is { Count: > 0 })
        {
            return StringTable.Text117();
        }

        if (value.NS is { Count: > 0 })
        {
            return StringTable.Text118();
        }

        if (value.BS is { Count: > 0 })
        {
            return StringTable.Text119();
        }

        if (value.M is { Count: > 0 })
        {
            return StringTable.Text120();
        }

        if (value.L is { Count: > 0 })
        {
            return StringTable.Text121();
        }

        return value.B != null ? StringTable.Text122() : StringTable.Text123();
    }

    /// <summary>
    /// Mirrors the check order of AttributeType, so the type shown for a column and its cell values
    /// agree.
    /// </summary>
    private static object? CreateCellValue(AttributeValue value)
    {
        if (value.NULL ?? false)
        {
            return null;
        }

        if (value.S != null)
        {
            return value.S;
        }

        if (value.N != null)
        {
            // Numbers stay as their DynamoDB string form, e.g. N "12.50" stays "12.50" and is not
            // parsed.
            return value.N;
        }

        if (TryReadBool(value, out bool boolean))
        {
            return boolean;
        }

        if (value.SS is { Count: > 0 })
        {
            return value.SS;
        }

        if (value.NS is { Count: > 0 })
        {
            return value.NS;
        }

        if (value.BS is { Count: > 0 })
        {
            // Each binary set member becomes a Base64 string, so the cell holds a list of strings.
            return value.BS.Select(static memoryStream => Convert.ToBase64String(memoryStream.ToArray())).ToList();
        }

        if (value.M is { Count: > 0 })
        {
            // Maps are converted recursively with case-insensitive keys; e.g. M {"a": N "1"}
            // becomes a dictionary holding "a" set to "1".
            Dictionary<string, object?> map = new(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, AttributeValue> item in value.M)
            {
                map[item.Key] = CreateCellValue(item.Value);
            }

            return map;
        }

        if (value.L is { Count: > 0 })
        {
            // List elements go through the same conversion, so nested maps and lists keep their
            // shape.
            return value.L.Select(CreateCellValue).ToList();
        }

        if (value.B != null)
        {
            return Convert.ToBase64String(value.B.ToArray());
        }

        // Empty sets, maps and lists reach this line and are shown as the AttributeValue's
        // ToString text.
        return value.ToString();
    }

    /// <summary>
    /// The out value is always taken from BOOL, whichever path produces the return value.
    /// </summary>
    private static bool TryReadBool(AttributeValue value, out bool boolean)
    {
        boolean = value.BOOL ?? false;

        // Reads a property named by Text124 through reflection, and only when it is declared as
        // bool; a throwing getter is ignored and the BOOL fallback below is used.
        System.Reflection.PropertyInfo? propertyInfo = value.GetType().GetProperty(StringTable.Text124());
        if (propertyInfo != null && propertyInfo.PropertyType == typeof(bool))
        {
            try
            {
                return (bool)(propertyInfo.GetValue(value) ?? false);
            }
            catch
            {
            }
        }

        return value.BOOL ?? false;
    }

    /// <inheritdoc/>
    public string? GetSampleQuery(TableInfo? table)
    {
        // With no table the generic sample (Text125, also shown in the help tables) is returned;
        // otherwise the table name goes between a fixed prefix and suffix.
        return table == null
            ? StringTable.Text125()
            : StringTable.Text063() + table.Name + StringTable.Text064();
    }
}
