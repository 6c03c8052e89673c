/*
 * Connects the explorer to Oracle databases through the managed Oracle client and implements the
 * connector contract. It checks whether a connection string looks like Oracle, tests the
 * connection, lists tables and views, describes columns with key information, runs ad-hoc SQL and
 * proposes a sample query. Each database-facing method first passes the caller's string through
 * NormalizeConnectionString, then opens its own connection, which is disposed when the call ends.
 * Failures surface differently: the connection test rethrows a wrapped exception, the listing
 * methods return empty lists, and the query method returns the error as a one-column table.
 * IsSystemSchema is the shared filter that keeps built-in accounts out of table and schema
 * listings.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using DataSourceExplorer.Contracts;
using Oracle.ManagedDataAccess.Client;

namespace DataSourceExplorer.Plugin.Oracle;

public sealed class OracleConnector : IDataSourceConnector
{
    public string Name => """
        Oracle
        """;

    /// <summary>
    /// Returns true only for the Oracle source type with a non-blank string that contains, anywhere
    /// and ignoring case, one of the listed markers. For example, "Host=db;Port=1521" has none and
    /// is rejected, while "server=db" is accepted.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString)
    {
        if (type != DataSourceType.Oracle || string.IsNullOrWhiteSpace(connectionString))
        {
            return false;
        }

        var value = connectionString.Trim();
        return value.Contains("User Id=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Data Source=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Server=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Provider=OraOLEDB.Oracle", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("Provider=MSDASQL", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("DRIVER={Oracle", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens a connection and runs a trivial query against DUAL, so both the login and statement
    /// execution are exercised. It never returns false: any failure, including one while
    /// normalizing the string, is rethrown as InvalidOperationException with a fixed prefix plus
    /// the original message and the original exception as inner.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        try
        {
            await using var connection = new OracleConnection(NormalizeConnectionString(connectionString));
            await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT 1 FROM DUAL  
                """;
            await command.ExecuteScalarAsync();
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("""
                Oracle প্রমাণ করতে ব্যর্থ: 
                """ + ex.Message, ex);
        }
    }

    /// <summary>
    /// Lists tables, then views, visible to the login account on one connection. The two result
    /// sets are appended into one list.
    /// </summary>
    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            await using var connection = new OracleConnection(NormalizeConnectionString(connectionString));
            await connection.OpenAsync();

            var tables = new List<TableInfo>();

            // Each command and its reader live in their own block, so the first reader is closed
            // before the second command runs on the same connection.
            await using (var command = connection.CreateCommand())
            {
                // USER is selected as the owner column, so every row carries the login account's
                // name as its schema. If that account is one IsSystemSchema lists, every row is
                // skipped and the result is empty.
                command.CommandText = """
                    SELECT USER, table_name FROM user_tables ORDER BY table_name
                    """;
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var owner = reader.GetString(0);
                    var name = reader.GetString(1);

                    if (IsSystemSchema(owner))
                    {
                        continue;
                    }
                    tables.Add(new TableInfo
                    {
                        Schema = owner,
                        Name = name,
                        Kind = """
                        Table
                        """
                    });
                }
            }

            await using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT USER, view_name FROM user_views ORDER BY view_name
                    """;
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var owner = reader.GetString(0);
                    var name = reader.GetString(1);
                    if (IsSystemSchema(owner))
                    {
                        continue;
                    }

                    tables.Add(new TableInfo
                    {
                        Schema = owner,
                        Name = name,
                        Kind = """
                        View
                        """
                    });
                }
            }

            // Tables come first and each group is sorted by name on the server, so the combined
            // list is ordered by kind, then name, not by name alone.
            return tables;
        }
        catch
        {
            // Any failure, including a connection error, yields an empty list rather than an
            // exception, so callers see the same result as for a schema with no tables.
            return [];
        }
    }

    /// <summary>
    /// Builds column descriptions in three queries on one connection: column metadata, primary-key
    /// columns, then foreign-key targets. It then merges the key data into the column list by
    /// case-insensitive column name.
    /// </summary>
    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            var schema = (table.Schema ?? "").Trim();
            var tableName = (table.Name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(schema) || string.IsNullOrWhiteSpace(tableName))
            {
                // A blank schema or table name returns an empty list without opening a connection.
                return [];
            }
            schema = Trim(schema);
            tableName = Trim(tableName);

            await using var connection = new OracleConnection(NormalizeConnectionString(connectionString));
            await connection.OpenAsync();
            var columns = new List<ColumnInfo>();
            await using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT column_id, column_name, data_type, data_length, data_precision, data_scale, nullable FROM all_tab_columns WHERE table_name = :tableName AND owner = :schema ORDER BY column_id
                    """;
                // BindByName makes the client match :schema and :tableName by name. Without it,
                // parameters bind by position, and the order added here (schema first) is the
                // reverse of their order in the SQL.
                cmd.BindByName = true;

                cmd.Parameters.Add(new OracleParameter("""
                    schema
                    """, schema));
                cmd.Parameters.Add(new OracleParameter("""
                    tableName
                    """, tableName));

                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Dictionary numbers arrive as decimals and are narrowed to int, and NULL
                    // becomes null. For example, data_precision is NULL for a plain NUMBER column,
                    // so FormatDataType later prints just NUMBER.
                    int? ordinal = reader.IsDBNull(0) ? null : Convert.ToInt32(reader.GetDecimal(0));
                    var name = reader.GetString(1);
                    var dataType = reader.GetString(2);
                    int? precision = reader.IsDBNull(4) ? null : Convert.ToInt32(reader.GetDecimal(4));
                    int? scale = reader.IsDBNull(5) ? null : Convert.ToInt32(reader.GetDecimal(5));
                    int? size = reader.IsDBNull(3) ? null : Convert.ToInt32(reader.GetDecimal(3));
                    // A NULL flag counts as "Y", so only an explicit non-Y value such as "N" marks
                    // the column as not nullable.
                    var isNullable = (reader.IsDBNull(6) ? """
                        Y
                        """ : reader.GetString(6)).Equals("""
                        Y
                        """, StringComparison.OrdinalIgnoreCase);
                    columns.Add(new ColumnInfo
                    {
                        Name = name,
                        Ordinal = ordinal,
                        DataType = FormatDataType(dataType, size, precision, scale),
                        IsNullable = isNullable
                    });
                }
            }

            var nonNullableSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var cmd = connection.CreateCommand())
            {
                // Constraint type 'P' selects primary-key constraints, and their column names fill
                // the set used below for both the not-nullable override and the IsPrimaryKey flag.
                cmd.CommandText = """
                    SELECT cc.column_name 
                    FROM user_constraints tc 
                    JOIN user_cons_columns cc ON tc.constraint_name = cc.constraint_name AND tc.owner = cc.owner 
                    WHERE tc.constraint_type = 'P' AND tc.table_name = :tableName AND tc.owner = :schema
                    """;
                cmd.BindByName = true;

                cmd.Parameters.Add(new OracleParameter("""
                    schema
                    """, schema));
                cmd.Parameters.Add(new OracleParameter("""
                    tableName
                    """, tableName));
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    nonNullableSet.Add(reader.GetString(0));
                }
            }

            var foreignKeys = new Dictionary<string, (string Table, string Column)>(StringComparer.OrdinalIgnoreCase);
            await using (var cmd = connection.CreateCommand())
            {
                // Constraint type 'R' selects foreign keys. Matching pk_cc.position to
                // col.position pairs composite keys column by column, so the first referencing
                // column maps to the first referenced column, and so on.
                cmd.CommandText = """
                    SELECT col.column_name, pk_tab.owner, pk_tab.table_name, pk_cc.column_name 
                    FROM user_cons_columns col 
                    JOIN user_constraints cons ON col.constraint_name = cons.constraint_name AND col.owner = cons.owner 
                    JOIN user_constraints pk_cons ON cons.r_constraint_name = pk_cons.constraint_name AND cons.r_owner = pk_cons.owner 
                    JOIN user_cons_columns pk_cc ON pk_cons.constraint_name = pk_cc.constraint_name AND pk_cons.owner = pk_cc.owner AND pk_cc.position = col.position 
                    JOIN all_tables pk_tab ON pk_cons.table_name = pk_tab.table_name AND pk_cons.owner = pk_tab.owner 
                    WHERE cons.constraint_type = 'R' AND cons.table_name = :tableName AND cons.owner = :schema
                    """;
                cmd.BindByName = true;

                cmd.Parameters.Add(new OracleParameter("""
                    schema
                    """, schema));
                cmd.Parameters.Add(new OracleParameter("""
                    tableName
                    """, tableName));
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var columnName = reader.GetString(0);
                    var relatedSchema = reader.GetString(1);
                    var relatedTable = reader.GetString(2);
                    var relatedColumn = reader.GetString(3);

                    // Stored as "OWNER.TABLE" plus the referenced column. If a column takes part
                    // in more than one foreign key, the row read last wins.
                    foreignKeys[columnName] = ($"""
                    {relatedSchema}.{relatedTable}
                    """, relatedColumn);
                }
            }

            // Primary-key columns are reported as not nullable even when the dictionary flags them
            // nullable. ColumnInfo is rebuilt here rather than changed in place.
            for (var i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                if (nonNullableSet.Contains(column.Name) && column.IsNullable)
                {
                    columns[i] = new ColumnInfo
                    {
                        Name = column.Name,
                        Ordinal = column.Ordinal,
                        DataType = column.DataType,
                        IsNullable = false
                    };
                }
            }

            // This runs after the rebuild above so the key flags land on the final objects.
            foreach (var column in columns)
            {
                if (nonNullableSet.Contains(column.Name))
                {
                    column.IsPrimaryKey = true;
                }

                if (foreignKeys.TryGetValue(column.Name, out var reference))
                {
                    column.IsForeignKey = true;
                    column.ReferencesTable = reference.Table;
                    column.ReferencesColumn = reference.Column;
                }
            }

            return columns;
        }
        catch
        {
            // An exception at any of the three steps discards partial results and returns an empty
            // list.
            return [];
        }
    }

    /// <summary>
    /// Runs one statement and returns its rows as a DataTable, with a special case that lists
    /// non-system schemas. Failures never throw; they come back as message rows.
    /// </summary>
    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        // Trims the text and removes trailing semicolons, so the command text carries no
        // terminator. For example, " SELECT * FROM t;; " becomes "SELECT * FROM t".
        var raw = (sql ?? "").Trim().TrimEnd(';');
        if (raw.Length == 0)
        {
            // An empty statement returns the fixed notice lines. The empty middle argument is
            // dropped by MakeOneColumnTable, which leaves two rows.
            return MakeOneColumnTable("""
                แจ้งเตือน
                """, "", "SQL ว่างเปล่า");
        }

        // Only the whole text SHOW SCHEMAS, in any case and with any whitespace between the words,
        // is intercepted. Everything else goes to Oracle as written.
        var listSchemas = Regex.IsMatch(raw, """
            ^SHOW\s+SCHEMAS$
            """, RegexOptions.IgnoreCase);

        try
        {
            await using var connection = new OracleConnection(NormalizeConnectionString(connectionString));
            await connection.OpenAsync();

            if (listSchemas)
            {
                // Schema names go into a single Message column, one row per account from all_users
                // that IsSystemSchema does not exclude.
                var table = new DataTable("""
                    Result
                    """);
                table.Columns.Add("""
                    Message
                    """, typeof(string));

                await using var cmd = connection.CreateCommand();
                cmd.CommandText = """
                    SELECT username FROM all_users ORDER BY username
                    """;
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var schema = reader.GetString(0);
                    if (!IsSystemSchema(schema))
                    {
                        table.Rows.Add(schema);
                    }
                }

                return table;
            }

            var dataTable = new DataTable("""
                Query
                """);
            await using (var cmd = connection.CreateCommand())
            {
                // Any other text, including DML or DDL, is executed as a reader. DataTable.Load
                // builds the columns from the reader's schema.
                cmd.CommandText = raw;
                await using var reader = await cmd.ExecuteReaderAsync();
                dataTable.Load(reader);
            }

            return dataTable;
        }
        catch (Exception ex)
        {
            // An error comes back as data: one row with the exception type name after the prefix,
            // then one row with its message.
            return MakeOneColumnTable("""
                Error: 
                """ + ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Builds a query for the 200 rows with the highest ROWID, schema-qualified when a schema is
    /// given. With a null table, it returns a fixed query text instead.
    /// </summary>
    public string GetSampleQuery(TableInfo table)
    {
        if (table is null)
        {
            return """
                SELECT * FROM ERP_DMS ORDER BY ID DESC FETCH FIRST 200 ROWS ONLY 
                """;
        }

        // For Schema "APP" and Name "ORDERS", this yields SELECT * FROM "APP"."ORDERS" ORDER BY
        // ROWID DESC FETCH FIRST 200 ROWS ONLY.
        var name = OracleIdentifier(table.Name);
        if (!string.IsNullOrWhiteSpace(table.Schema))
        {
            return $"""
                SELECT * FROM {OracleIdentifier(table.Schema)}.{name} ORDER BY ROWID DESC FETCH FIRST 200 ROWS ONLY
                """;
        }

        return $"""
            SELECT * FROM {name} ORDER BY ROWID DESC FETCH FIRST 200 ROWS ONLY
            """;
    }

    private static string Trim(string value)
    {
        return (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Wraps the trimmed value in double quotes and doubles any inner quote, so my"t becomes
    /// "my""t". Quoted Oracle identifiers are case-sensitive, so names must match the dictionary's
    /// spelling.
    /// </summary>
    private static string OracleIdentifier(string value)
    {
        return """
            "
            """ + Trim(value).Replace("""
            "
            """, """
            ""
            """, StringComparison.Ordinal) + """
            "
            """;
    }

    /// <summary>
    /// Turns key/value forms into the User Id, Password and Data Source form the client accepts.
    /// For example, "Host=db1;Port=1522;Service Name=ORCL;User Id=app;Password=pw" becomes "User
    /// Id=app;Password=pw;Data Source=db1:1522/ORCL;".
    /// </summary>
    private static string NormalizeConnectionString(string connectionString)
    {
        var original = (connectionString ?? """
            
            """).Trim();
        if (original.Contains("""
            Data Source=
            """, StringComparison.OrdinalIgnoreCase))
        {
            // A string that already has Data Source= is returned trimmed but otherwise unchanged,
            // so any other keys it carries are kept.
            return original;
        }

        // Each setting takes the first alias found, in the order written: Data Source, then Host,
        // then localhost.
        var source = ReadOracleKey(original, """
            Data Source
            """) ??
                     ReadOracleKey(original, """
            Host
            """) ??
                     """
            localhost
            """;
        var port = ReadOracleKey(original, """
            Port
            """) ??
                   """
            1521
            """;
        var serviceName = ReadOracleKey(original, """
            Service Name
            """) ??
                          ReadOracleKey(original, """
            ServiceName
            """) ??
                          ReadOracleKey(original, """
            Database
            """);
        var sid = ReadOracleKey(original, """
            SID
            """);
        var userId = ReadOracleKey(original, """
            User Id
            """) ??
                     ReadOracleKey(original, """
            Uid
            """) ??
                     ReadOracleKey(original, """
            User Name
            """);
        var password = ReadOracleKey(original, """
            Password
            """);

        string connectionDataSource;
        // A service name wins over a SID. With neither, the data source is just host:port, such as
        // localhost:1521 when no keys are present.
        if (!string.IsNullOrWhiteSpace(serviceName))
        {
            connectionDataSource = $"""
                {source}:{port}/{serviceName}
                """;
        }
        else if (!string.IsNullOrWhiteSpace(sid))
        {
            // The SID case uses a full connect descriptor, because the host:port/name form used
            // above names a service, not a SID.
            connectionDataSource = $"""
                (DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={source})(PORT={port}))(CONNECT_DATA=(SID={sid})))
                """;
        }
        else
        {
            connectionDataSource = source + """
                :
                """ + port;
        }

        // Keys other than user and password are not carried into the rebuilt string. A blank user
        // or password is omitted, and the result always ends with a semicolon.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(userId))
        {
            parts.Add("""
                User Id=
                """ + userId);
        }

        if (!string.IsNullOrWhiteSpace(password))
        {
            parts.Add("""
                Password=
                """ + password);
        }

        parts.Add("""
            Data Source=
            """ + connectionDataSource);

        return string.Join("""
            ;
            """, parts) + """
            ;
            """;
    }

    /// <summary>
    /// Splits on semicolons and returns the trimmed value of the first entry whose key matches,
    /// ignoring case, or null if none does. Entries with no '=' or a leading '=' are skipped, and a
    /// value may itself contain '=', since only the first '=' separates key and value.
    /// </summary>
    private static string ReadOracleKey(string connectionString, string key)
    {
        foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries |
                                                          StringSplitOptions.TrimEntries))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var currentKey = part[..separator].Trim();
            if (currentKey.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return part[(separator + 1)..].Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Adds length, precision or scale to the Oracle type names that take them. For example,
    /// VARCHAR2 with size 50 becomes VARCHAR2(50), NUMBER with precision 10 and scale 2 becomes
    /// NUMBER(10,2), and DATE is returned unchanged.
    /// </summary>
    private static string FormatDataType(string dataType, int? size, int? precision, int? scale)
    {
        dataType ??= "";
        if (dataType.Equals("CHAR", StringComparison.OrdinalIgnoreCase) && size.HasValue)
        {
            return $"""
                CHAR({size.Value})
                """;
        }

        if (dataType.Equals("VARCHAR2", StringComparison.OrdinalIgnoreCase) && size.HasValue)
        {
            return $"""
                VARCHAR2({size.Value})
                """;
        }

        if (dataType.Equals("NCHAR", StringComparison.OrdinalIgnoreCase) && size.HasValue)
        {
            return $"""
                NCHAR({size.Value})
                """;
        }

        if (dataType.Equals("NVARCHAR2", StringComparison.OrdinalIgnoreCase) && size.HasValue)
        {
            return $"""
                NVARCHAR2({size.Value})
                """;
        }

        if (dataType.Equals("NUMBER", StringComparison.OrdinalIgnoreCase))
        {
            if (precision.HasValue && scale.HasValue)
            {
                return $"""
                    NUMBER({precision.Value},{scale.Value})
                    """;
            }

            if (precision.HasValue)
            {
                return $"""
                    NUMBER({precision.Value})
                    """;
            }

            // NUMBER with no precision is returned bare even if a scale is present, because scale
            // alone is not printed.
            return """
                NUMBER
                """;
        }

        return dataType;
    }

    /// <summary>
    /// Builds a table with one Message column and one row per non-blank line. A null array yields
    /// an empty table.
    /// </summary>
    private static DataTable MakeOneColumnTable(params string[] lines)
    {
        var table = new DataTable("""
            Message
            """);
        table.Columns.Add("""
            Message
            """, typeof(string));
        foreach (var line in (lines ?? []).Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            table.Rows.Add(line);
        }

        return table;
    }

    /// <summary>
    /// Compares the trimmed, upper-cased name against a fixed list of built-in accounts. A blank
    /// name also counts as system, so rows with no owner are dropped by callers.
    /// </summary>
    private static bool IsSystemSchema(string schema)
    {
        if (string.IsNullOrWhiteSpace(schema))
        {
            return true;
        }

        var name = schema.Trim().ToUpperInvariant();
        return name switch
        {
            """
            SYS
            """ or """
            XDB
            """ or """
            DIP
            """ or """
            SYSTEM
            """ or """
            SYSRAC
            """ or """
            DBSNMP
            """ or """
            ORDSYS
            """ or """
            CTXSYS
            """ or """
            OUTLN
            """ or """
            MDSYS
            """ or """
            WMSYS
            """ or """
            ORDDATA
            """ or """
            OLAPSYS
            """ or """
            GSMADMIN_INTERNAL
            """ => true,
            _ => false
        };
    }
}
