/*
 * Exposes a directory on disk as a queryable source. ResolvePath turns the connection string into
 * a root folder, and ListLocalTables and GetColumnDefinitions describe that folder. RunQuery
 * answers a small fixed set of SQL-like statements. Directory and file names go through
 * GetRelativeChild, which refuses paths outside the root, and then ListDirectory or ReadFile fill
 * the five-column schema from ShowDirectoryColumns. Help text, unsupported input and missing paths
 * come back as message tables, and only an escaping path throws.
 */
using System.Data;
using System.Text.RegularExpressions;
using App.StringTables;
using DataSourceExplorer;

namespace ConnectionStrings;

internal static class LocalSourceHelpers
{
    /// <summary>
    /// Uses the value of the first of three settings keys that is present, or the whole connection
    /// string when none is. Whitespace is stripped before the surrounding double quotes, so '
    /// "/mnt/share" ' becomes /mnt/share.
    /// </summary>
    public static string ResolvePath(string connectionString)
    {
        var settings = ConfigReader.ParseSettings(connectionString);
        var path = ConfigReader.GetFirstValue(settings, [StringTable.Text175(), StringTable.Text176(), StringTable.Text011()]) ?? connectionString;
        return path.Trim().Trim('"');
    }

    /// <summary>
    /// Takes at most 200 subdirectories and 200 files in the order the file system returns them. It
    /// then sorts directories ahead of files, and each group by name ignoring case. Directory
    /// access errors propagate to the caller.
    /// </summary>
    public static IReadOnlyList<TableInfo> ListLocalTables(string root)
    {
        var tables = new List<TableInfo>();
        foreach (var directory in Directory.GetDirectories(root).Take(200))
        {
            tables.Add(new TableInfo { Name = Path.GetFileName(directory), Schema = root, Kind = "directory" });
        }

        foreach (var file in Directory.GetFiles(root).Take(200))
        {
            tables.Add(new TableInfo { Name = Path.GetFileName(file), Schema = root, Kind = "file" });
        }

        return tables.OrderBy(x => string.Equals(x.Kind, "directory", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Describes the same five columns, in the same order, that ShowDirectoryColumns creates for
    /// directory and file results.
    /// </summary>
    public static IReadOnlyList<ColumnInfo> GetColumnDefinitions() =>
    [
        new ColumnInfo { Name = "name", Ordinal = 0, DataType = "text", IsNullable = false },
        new ColumnInfo { Name = "kind", Ordinal = 1, DataType = "text", IsNullable = false },
        new ColumnInfo { Name = "relative_path", Ordinal = 2, DataType = "text", IsNullable = false },
        new ColumnInfo { Name = "size", Ordinal = 3, DataType = StringTable.Text183(), IsNullable = true },
        new ColumnInfo { Name = "modified_utc", Ordinal = 4, DataType = "timestamp", IsNullable = true }
    ];

    /// <summary>
    /// A null table gives the root listing. A table of kind file gives a file query, and any other
    /// kind gives a directory query, with single quotes in the name doubled.
    /// </summary>
    public static string BuildSampleQuery(TableInfo? table)
    {
        if (table is null)
        {
            return "SELECT * FROM root";
        }

        var safeName = (table.Name ?? string.Empty).Replace("'", "''");
        return string.Equals(table.Kind, "file", StringComparison.OrdinalIgnoreCase)
            ? $"SELECT * FROM file '{safeName}'"
            : $"SELECT * FROM directory '{safeName}'";
    }

    /// <summary>
    /// Recognizes an empty query or SHOW TABLES (help text), SELECT * FROM root, and directory or
    /// file queries with a quoted name; the optional LIMIT caps a directory listing's rows.
    /// </summary>
    public static DataTable RunQuery(string root, string sql, string connectorName)
    {
        // Every trailing semicolon is removed, so 'SELECT * FROM root;;' still matches the exact
        // comparison below. That comparison needs single spaces, so extra whitespace falls through
        // to the unsupported message.
        var trimmed = (sql ?? string.Empty).Trim().TrimEnd(';');
        if (trimmed.Length == 0 || trimmed.Equals("show tables", StringComparison.OrdinalIgnoreCase))
        {
            return DataTableBuilder.FromLines([connectorName + StringTable.Text189(), "SELECT * FROM root", StringTable.Text190(), StringTable.Text191()]);
        }

        if (trimmed.Equals("SELECT * FROM root", StringComparison.OrdinalIgnoreCase))
        {
            return ListDirectory(root, root);
        }

        // The name may sit in single or double quotes, which need not match, and the name cannot
        // itself contain a quote character.
        var dirMatch = Regex.Match(trimmed, @"^select\s+\*\s+from\s+directory\s+[""'](?<name>[^""']+)[""'](?:\s+limit\s+(?<limit>\d+))?$", RegexOptions.IgnoreCase);
        if (dirMatch.Success)
        {
            var directoryPath = GetRelativeChild(root, dirMatch.Groups["name"].Value);
            // A missing LIMIT, or digits too large for an int, leaves the limit at int.MaxValue,
            // which means no cap.
            return ListDirectory(root, directoryPath, int.TryParse(dirMatch.Groups["limit"].Value, out var limit) ? limit : int.MaxValue);
        }

        // The file pattern accepts a LIMIT clause, but ReadFile never receives it because a file
        // yields a single metadata row.
        var fileMatch = Regex.Match(trimmed, @"^select\s+\*\s+from\s+file\s+[""'](?<name>[^""']+)[""'](?:\s+limit\s+(?<limit>\d+))?$", RegexOptions.IgnoreCase);
        if (fileMatch.Success)
        {
            var filePath = GetRelativeChild(root, fileMatch.Groups["name"].Value);
            return ReadFile(root, filePath);
        }

        return DataTableBuilder.FromLines([connectorName + StringTable.Text194(), StringTable.Text195(), StringTable.Text196(), StringTable.Text197()]);
    }

    /// <summary>
    /// Maps both slash kinds to the platform separator and drops leading separators, so
    /// Path.Combine keeps the root. GetFullPath then resolves '..' segments. With root /data,
    /// 'sub/x' gives /data/sub/x, while '../etc' resolves to /etc and throws. The appended
    /// separator keeps /data2 from passing as inside /data. A blank name returns the root.
    /// </summary>
    private static string GetRelativeChild(string root, string childName)
    {
        var child = (childName ?? string.Empty).Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(child))
        {
            return root;
        }

        var normalized = child.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        var combined = Path.GetFullPath(Path.Combine(root, normalized));
        var rootWithSeparator = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) && !string.Equals(combined.TrimEnd(Path.DirectorySeparatorChar), rootWithSeparator.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Path must stay within the configured root directory.");
        }

        return combined;
    }

    /// <summary>
    /// Directory rows store DBNull in the long size column.
    /// </summary>
    private static DataTable ShowDirectoryColumns(string tableName)
        => new(tableName)
        {
            Columns =
            {
                { "name", typeof(string) },
                { "kind", typeof(string) },
                { "relative_path", typeof(string) },
                { "size", typeof(long) },
                { "modified_utc", typeof(DateTime) }
            }
        };

    /// <summary>
    /// Returns a message table when the path does not exist. Rows list subdirectories, then files,
    /// each sorted by name, with relative_path measured from the full root. Rows past the limit are
    /// then removed from the end: five rows with limit 2 keep the first two, and limit 0 empties
    /// the table.
    /// </summary>
    private static DataTable ListDirectory(string root, string path, int limit = int.MaxValue)
    {
        if (!Directory.Exists(path))
        {
            return DataTableBuilder.FromLines([$"Directory not found: {path}"]);
        }

        var result = ShowDirectoryColumns(StringTable.Text200());
        var rootFull = Path.GetFullPath(root);
        foreach (var directory in Directory.GetDirectories(path).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var info = new DirectoryInfo(directory);
            result.Rows.Add(info.Name, "directory", Path.GetRelativePath(rootFull, info.FullName), DBNull.Value, info.LastWriteTimeUtc);
        }

        foreach (var file in Directory.GetFiles(path).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var info = new FileInfo(file);
            result.Rows.Add(info.Name, "file", Path.GetRelativePath(rootFull, info.FullName), info.Length, info.LastWriteTimeUtc);
        }

        while (result.Rows.Count > limit) result.Rows.RemoveAt(limit);
        return result;
    }

    private static DataTable ReadFile(string root, string path)
    {
        if (!File.Exists(path))
        {
            return DataTableBuilder.FromLines([$"File not found: {path}"]);
        }

        // Reports the file's metadata as a single row in the directory schema; the file contents
        // are not read.
        var result = ShowDirectoryColumns("file_metadata");
        var info = new FileInfo(path);
        result.Rows.Add(info.Name, "file", Path.GetRelativePath(Path.GetFullPath(root), info.FullName), info.Length, info.LastWriteTimeUtc);
        return result;
    }
}
