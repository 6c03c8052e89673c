/*
 * Exposes a local folder or a single file as a browsable data source: it lists entries as tables,
 * infers their columns and answers keyword commands with DataTable results. The methods that touch
 * disk first split the connection string through ParseLocation into a root folder and an optional
 * file path. Tree walks go through EnumerateFileSystemSafe, which caps how many entries it yields
 * and skips unreadable folders. QueryAsync sends each command to a directory listing, a name
 * search or a per-extension preview (CSV, JSON/JSONL, text lines or a byte dump). Most failures
 * are swallowed and returned as empty lists or a one-column Error table rather than exceptions.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Resources;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Services;

/// <summary>
/// Conector para explorar un sistema de archivos local (logs, CSV, JSON, carpetas de datos, etc.).
/// Usa connection string con prefijo: folder:C:\Logs
/// </summary>
public sealed class FileSystemConnector : IDataSourceConnector
{
    public string Name => "File system";

    /// <summary>
    /// Accepts only the FileSystem type with a "folder:" or "file:" prefix, ignoring case; a bare
    /// path is rejected here even though ParseLocation would treat it as a folder.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString)
    {
        if (type != DataSourceType.FileSystem)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return false;
        }

        return connectionString.StartsWith("folder:", StringComparison.OrdinalIgnoreCase)
            || connectionString.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits the connection string into the folder that relative paths resolve against and, for
    /// "file:" strings, the full file path. For "file:C:\Logs\app.log" this yields ("C:\Logs",
    /// "C:\Logs\app.log"); for "folder:C:\Logs" it yields ("C:\Logs", null).
    /// </summary>
    private static (string RootFolder, string? FilePath) ParseLocation(string connectionString)
    {
        if (connectionString.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            var fullFile = connectionString.Substring("file:".Length).Trim();
            // GetDirectoryName gives null for a drive root and an empty string for a bare file
            // name, so the root can be empty; folder listings treat an empty root as not found.
            var rootFromFile = Path.GetDirectoryName(fullFile) ?? "";
            return (rootFromFile, fullFile);
        }

        if (connectionString.StartsWith("folder:", StringComparison.OrdinalIgnoreCase))
        {
            var folder = connectionString.Substring("folder:".Length).Trim();
            return (folder, null);
        }

        // Si viene sin prefijo, tratamos como carpeta pura por comodidad.
        return (connectionString.Trim(), null);
    }

    /// <summary>
    /// Succeeds when the file (in file mode) or the folder exists; any exception, including one
    /// from a null connection string, becomes false instead of propagating.
    /// </summary>
    public Task<bool> TestConnectionAsync(string connectionString)
    {
        try
        {
            var (root, filePath) = ParseLocation(connectionString);

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                return Task.FromResult(File.Exists(filePath));
            }

            return Task.FromResult(Directory.Exists(root));
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// In file mode returns exactly one entry for that file; in folder mode walks the tree and
    /// returns at most 3000 entries, with Schema holding the parent path relative to the root in
    /// '/' form. ParseLocation runs outside the try, so a null connection string throws to the
    /// caller.
    /// </summary>
    public Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        var (root, filePath) = ParseLocation(connectionString);

        var tables = new List<TableInfo>();

        try
        {
            // Modo archivo: listamos solo ese archivo.
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                // A missing file gives an empty list rather than an error.
                if (!File.Exists(filePath))
                {
                    return Task.FromResult((IReadOnlyList<TableInfo>)tables);
                }

                var name = Path.GetFileName(filePath);
                tables.Add(new TableInfo
                {
                    Name = name,
                    Schema = "",
                    Kind = "file",
                });

                return Task.FromResult((IReadOnlyList<TableInfo>)tables);
            }

            // Modo carpeta: listamos recursivamente hasta un límite razonable.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return Task.FromResult((IReadOnlyList<TableInfo>)tables);
            }

            // Limitar el número de elementos para no reventar la aplicación
            // cuando el usuario selecciona una unidad grande (C:\ o similar).
            const int maxItems = 3000;

            foreach (var path in EnumerateFileSystemSafe(root, maxItems))
            {
                // Paths come from under root, so this is normally a plain child path; the guard
                // skips the degenerate ".", ".." and empty results.
                var relative = Path.GetRelativePath(root, path);

                if (string.IsNullOrWhiteSpace(relative) || relative == "." || relative == "..")
                {
                    continue;
                }

                // The enumerator yields plain strings for folders and files alike, so the disk is
                // checked again to tell them apart.
                var isDirectory = Directory.Exists(path);

                // For "logs\app.log" Schema becomes "logs" and Name "app.log"; a top-level item
                // gets an empty Schema.
                var schema = Path.GetDirectoryName(relative) ?? "";

                var itemName = Path.GetFileName(relative);
                if (string.IsNullOrWhiteSpace(itemName))
                {
                    continue;
                }

                tables.Add(new TableInfo
                {
                    Name = itemName,
                    Schema = schema.Replace(Path.DirectorySeparatorChar, '/'),
                    Kind = isDirectory ? "directory" : "file",
                });
            }
        }
        catch
        {
            // Ignoramos errores de permisos, etc. Devolvemos lo que se pueda.
        }

        // Limitamos el resultado final también: primero carpetas, luego archivos, orden alfabético.
        tables = tables
            .OrderByDescending(t => t.Kind == "directory")
            .ThenBy(t => t.Schema ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Name ?? "", StringComparer.OrdinalIgnoreCase)
            .Take(3000)
            .ToList();

        // Directories come first because OrderByDescending places true before false; within each
        // kind entries sort by Schema, then Name, ignoring case. A permission error mid-walk still
        // returns the entries gathered before it.
        return Task.FromResult((IReadOnlyList<TableInfo>)tables);
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion, yielding all children of a
    /// folder (folders first, then files) before descending. The root itself is never yielded, and
    /// the walk stops once maxItems paths have been yielded. Example: a root holding folders A and
    /// B and file f yields A, B, f, then B's children (B was pushed last), then A's.
    /// </summary>
    private static IEnumerable<string> EnumerateFileSystemSafe(string root, int maxItems)
    {
        var stack = new Stack<string>();
        stack.Push(root);

        var count = 0;
        // The count checks here and inside each loop hold the total to maxItems even when one
        // folder has more children than the remaining budget.
        while (stack.Count > 0 && count < maxItems)
        {
            var current = stack.Pop();

            // Starting from empty arrays lets an unreadable folder contribute nothing while the
            // walk goes on with the rest of the stack.
            string[] directories = Array.Empty<string>();
            string[] files = Array.Empty<string>();

            try
            {
                directories = Directory.GetDirectories(current);
            }
            catch
            {
                // Sin acceso a esta carpeta, seguimos con el resto.
            }

            try
            {
                files = Directory.GetFiles(current);
            }
            catch
            {
                // Igual que arriba.
            }

            foreach (var dir in directories)
            {
                if (count >= maxItems)
                {
                    yield break;
                }

                // A folder is pushed as it is yielded, so it is only descended into if the caller
                // keeps iterating; a caller that breaks early ends the walk there.
                stack.Push(dir);
                count++;
                yield return dir;
            }

            foreach (var file in files)
            {
                if (count >= maxItems)
                {
                    yield break;
                }

                count++;
                yield return file;
            }
        }
    }

    /// <summary>
    /// Infers columns for an entry from its Kind and extension. The directory, text and byte-dump
    /// column sets mirror the tables QueryAsync builds for the same entry; CSV and JSON columns are
    /// read from the file contents. On any exception it returns the columns added so far, possibly
    /// none.
    /// </summary>
    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        var columns = new List<ColumnInfo>();

        try
        {
            var (root, filePath) = ParseLocation(connectionString);

            string fullPath;

            // In file mode the connection's own file is described, whichever table was passed.
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                fullPath = filePath;
            }
            else
            {
                // ListTablesAsync stores Schema with '/' separators, so it is converted back
                // before combining: Schema "logs/old" and Name "a.csv" give root\logs\old\a.csv.
                var schemaSafe = (table.Schema ?? "").Replace('/', Path.DirectorySeparatorChar);
                fullPath = Path.Combine(root, schemaSafe, table.Name);
            }

            // Kind "directory" only counts if the folder still exists; otherwise the path falls
            // through to the extension checks.
            if (table.Kind == "directory" && Directory.Exists(fullPath))
            {
                columns.Add(new ColumnInfo { Name = "Name", Ordinal = 0, DataType = "string", IsNullable = false });
                columns.Add(new ColumnInfo { Name = "Kind", Ordinal = 1, DataType = "string", IsNullable = false });
                columns.Add(new ColumnInfo { Name = "RelativePath", Ordinal = 2, DataType = "string", IsNullable = false });
                columns.Add(new ColumnInfo { Name = "SizeBytes", Ordinal = 3, DataType = "long", IsNullable = true });
                columns.Add(new ColumnInfo { Name = "LastWriteTimeUtc", Ordinal = 4, DataType = "datetime", IsNullable = true });

                return Task.FromResult((IReadOnlyList<ColumnInfo>)columns);
            }

            var ext = Path.GetExtension(fullPath).ToLowerInvariant();

            if (ext == ".csv" && File.Exists(fullPath))
            {
                // Only the first line is read, and ReadHeaderAsCsv picks the delimiter from that
                // same line.
                var headerFields = ReadHeaderAsCsv(GetSingleLine(fullPath));

                if (headerFields.Count == 0)
                {
                    // An empty or unreadable file still gets one column named "Line".
                    headerFields.Add("Line");
                }

                for (var i = 0; i < headerFields.Count; i++)
                {
                    // Blank header cells are named by position, so "id,,name" gives id, Column2,
                    // name; BuildCsvTable names blank cells the same way.
                    var colName = string.IsNullOrWhiteSpace(headerFields[i])
                        ? "Column" + (i + 1)
                        : headerFields[i];

                    columns.Add(new ColumnInfo
                    {
                        Name = colName,
                        Ordinal = i,
                        DataType = "string",
                        IsNullable = true,
                    });
                }

                return Task.FromResult((IReadOnlyList<ColumnInfo>)columns);
            }

            if ((ext == ".json" || ext == ".jsonl") && File.Exists(fullPath))
            {
                // Names come from at most the first 25 documents or array items and are compared
                // ignoring case; Ordinal follows the HashSet's enumeration order.
                var propertyNames = GetJsonTopLevelPropertyNames(fullPath, 25);

                if (propertyNames.Count == 0)
                {
                    // A file with no object properties (a scalar root, unparsable JSON or an empty
                    // file) falls back to one "Content" column.
                    propertyNames.Add("Content");
                }

                foreach (var name in propertyNames)
                {
                    columns.Add(new ColumnInfo
                    {
                        Name = name,
                        Ordinal = columns.Count,
                        DataType = "string",
                        IsNullable = true,
                    });
                }

                return Task.FromResult((IReadOnlyList<ColumnInfo>)columns);
            }

            // Text files are described as a line-number column and a content column, named by the
            // same StringTable entries BuildTextLineTable uses.
            if (IsTextFile(ext) && File.Exists(fullPath))
            {
                columns.Add(new ColumnInfo { Name = StringTable.GetText105(), Ordinal = 0, DataType = "int", IsNullable = false });
                columns.Add(new ColumnInfo { Name = StringTable.GetText107(), Ordinal = 1, DataType = "string", IsNullable = true });

                return Task.FromResult((IReadOnlyList<ColumnInfo>)columns);
            }

            // Genérico: volcado de bytes.
            columns.Add(new ColumnInfo { Name = StringTable.GetText108(), Ordinal = 0, DataType = "int", IsNullable = false });
            // This fallback covers any other extension and also a path that does not exist; with
            // the offset column above, these match the three columns of BuildHexDumpTable.
            columns.Add(new ColumnInfo { Name = StringTable.GetText109(), Ordinal = 1, DataType = "string", IsNullable = true });
            columns.Add(new ColumnInfo { Name = StringTable.GetText110(), Ordinal = 2, DataType = "string", IsNullable = true });
        }
        catch
        {
            // Silenciamos errores de acceso / IO.
        }

        return Task.FromResult((IReadOnlyList<ColumnInfo>)columns);
    }

    /// <summary>
    /// Reads sql as a keyword command, not SQL: each keyword comes from StringTable, and the first
    /// matching branch wins, in the order name search, directory listing, view. Text matching no
    /// keyword is tried as a path to an existing file. Every failure inside the try, including an
    /// unsupported command, comes back as a one-row table with an "Error" column; ParseLocation
    /// runs before the try, so its exceptions still reach the caller.
    /// </summary>
    public Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        var dt = new DataTable("fs");

        var (root, filePath) = ParseLocation(connectionString);

        try
        {
            // Null or blank input is replaced by the keyword the directory-listing branch tests,
            // the same text GetSampleQuery returns when no table is selected.
            var trimmed = (sql ?? "").Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                trimmed = StringTable.GetText112();
            }

            // Keywords are tested against an upper-cased copy, but ParseFsPath cuts the keyword by
            // length from the original text, so the path keeps its case.
            var normalized = trimmed.TrimStart().ToUpperInvariant();

            // Búsqueda por nombre dentro de la carpeta raíz.
            if (normalized.StartsWith(StringTable.GetText113()))
            {
                // The remainder is a name fragment, not a path; BuildFileListTable searches the
                // whole tree under root for it.
                var rest = ParseFsPath(trimmed, StringTable.GetText113()).Trim();
                return Task.FromResult(BuildFileListTable(root, rest));
            }

            // Listado de un directorio.
            if (normalized.StartsWith(StringTable.GetText112()))
            {
                var rest2 = ParseFsPath(trimmed, StringTable.GetText112()).Trim();
                // A relative path resolves against root; a rooted path is used as given.
                var target = ResolveDirectoryPath(root, rest2);
                return Task.FromResult(BuildDirectoryTable(root, target, rest2));
            }

            // Vista de archivo, o listado si la ruta es un directorio.
            if (normalized.StartsWith(StringTable.GetText114()))
            {
                var rest3 = ParseFsPath(trimmed, StringTable.GetText114()).Trim();

                // In file mode a view command with no path previews the connection's file.
                if (string.IsNullOrWhiteSpace(rest3) && !string.IsNullOrWhiteSpace(filePath))
                {
                    return Task.FromResult(BuildFilePreviewTable(filePath));
                }

                // A path that is neither an existing folder nor an existing file still reaches
                // BuildFilePreviewTable, which reports "File not found".
                var resolved = ResolvePath(root, rest3);
                if (Directory.Exists(resolved))
                {
                    return Task.FromResult(BuildDirectoryTable(root, resolved, rest3));
                }

                return Task.FromResult(BuildFilePreviewTable(resolved));
            }

            // Por defecto: ruta directa a un archivo existente.
            if (File.Exists(ResolvePath(root, trimmed)))
            {
                return Task.FromResult(BuildFilePreviewTable(ResolvePath(root, trimmed)));
            }

            // The exception's message ends up in the Error row below rather than escaping.
            throw new NotSupportedException(StringTable.GetText115());
        }
        catch (Exception ex)
        {
            // dt is still empty here because every successful branch returns its own table.
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
            return Task.FromResult(dt);
        }
    }

    /// <summary>
    /// Builds a runnable query for a selected entry: the listing keyword when nothing is selected,
    /// otherwise a StringTable prefix, the entry's path relative to root and a closing double
    /// quote. The path uses the platform separator; ResolvePath accepts either separator when the
    /// query runs.
    /// </summary>
    public string? GetSampleQuery(TableInfo? table)
    {
        if (table is null)
        {
            return StringTable.GetText112();
        }

        var relative = string.IsNullOrWhiteSpace(table.Schema)
            ? table.Name
            : Path.Combine(table.Schema.Replace('/', Path.DirectorySeparatorChar), table.Name);

        if (table.Kind == "directory")
        {
            return StringTable.GetText117() + relative + "\"";
        }

        return StringTable.GetText118() + relative + "\"";
    }

    /// <summary>
    /// Turns user text into a full path: blank input means root, surrounding whitespace and double
    /// quotes are stripped, '/' becomes the platform separator, and a rooted path is returned
    /// unchanged, so it can point outside root. Example: root C:\Data and a quoted logs/a.txt give
    /// C:\Data\logs\a.txt.
    /// </summary>
    private static string ResolvePath(string root, string maybeRelative)
    {
        if (string.IsNullOrWhiteSpace(maybeRelative))
        {
            return root;
        }

        maybeRelative = maybeRelative.Trim().Trim('"');
        maybeRelative = maybeRelative.Replace('/', Path.DirectorySeparatorChar);

        if (Path.IsPathRooted(maybeRelative))
        {
            return maybeRelative;
        }

        return Path.Combine(root, maybeRelative);
    }

    /// <summary>
    /// Resolves as ResolvePath does, falling back to root when the result is blank.
    /// </summary>
    private static string ResolveDirectoryPath(string root, string maybeRelative)
    {
        var resolved = ResolvePath(root, maybeRelative);
        return string.IsNullOrWhiteSpace(resolved) ? root : resolved;
    }

    /// <summary>
    /// The keyword is cut by length, so callers pass only text already known to start with it. Text
    /// wrapped in double quotes loses them; otherwise the StringTable regex is tried and its named
    /// group returned, and failing both the trimmed remainder is used. The Length check keeps a
    /// lone quote, which both starts and ends with a quote, away from Substring and sends it on to
    /// the regex.
    /// </summary>
    private static string ParseFsPath(string sql, string keyword)
    {
        var trimmed = sql.Substring(keyword.Length).Trim();
        if (trimmed.StartsWith("\"") && trimmed.EndsWith("\"") && trimmed.Length >= 2)
        {
            return trimmed.Substring(1, trimmed.Length - 2);
        }

        var m = Regex.Match(trimmed, StringTable.GetText119());
        if (m.Success)
        {
            return m.Groups[StringTable.GetText120()].Value;
        }

        return trimmed;
    }

    /// <summary>
    /// Lists one folder level with at most 250 subfolders followed by at most 750 files.
    /// RelativePath is relative to root, not to the listed folder, and uses '/'; a folder outside
    /// root can give ".." segments or an absolute path. Folders get no size, and a missing folder
    /// gives one placeholder row echoing displayPath.
    /// </summary>
    private static DataTable BuildDirectoryTable(string root, string directoryPath, string displayPath)
    {
        var dt = new DataTable("Directory");
        dt.Columns.Add("Name", typeof(string));
        dt.Columns.Add("Kind", typeof(string));
        dt.Columns.Add("RelativePath", typeof(string));
        dt.Columns.Add("SizeBytes", typeof(long));
        dt.Columns.Add("LastWriteTimeUtc", typeof(DateTime));

        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            dt.Rows.Add("(directory not found)", "directory", displayPath, DBNull.Value, DBNull.Value);
            return dt;
        }

        // Enumeration failures leave these empty defaults, so an unreadable folder lists as empty
        // instead of failing the query.
        IEnumerable<string> dirs = Array.Empty<string>();
        IEnumerable<string> files = Array.Empty<string>();

        try
        {
            dirs = Directory.EnumerateDirectories(directoryPath);
        }
        catch
        {
        }

        try
        {
            files = Directory.EnumerateFiles(directoryPath);
        }
        catch
        {
        }

        // The value order in each Rows.Add call must match the five columns declared above.
        foreach (var d in dirs.Take(250))
        {
            var name = Path.GetFileName(d);
            var rel = Path.GetRelativePath(root, d).Replace(Path.DirectorySeparatorChar, '/');
            var last = Directory.GetLastWriteTimeUtc(d);
            dt.Rows.Add(name, "directory", rel, DBNull.Value, last);
        }

        foreach (var f in files.Take(750))
        {
            var fi = new FileInfo(f);
            var rel = Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/');
            dt.Rows.Add(fi.Name, "file", rel, fi.Length, fi.LastWriteTimeUtc);
        }

        return dt;
    }

    /// <summary>
    /// Searches the tree under root for entries whose own name contains pathSpec, ignoring case, so
    /// "log" matches both a folder "Logs" and a file "app.LOG". It scans at most 8000 entries from
    /// EnumerateFileSystemSafe and stops after 300 matches, so entries deep in large trees may not
    /// appear. Placeholder rows report a missing root, an empty search and no matches.
    /// </summary>
    private static DataTable BuildFileListTable(string root, string pathSpec)
    {
        var dt = new DataTable("Files");
        dt.Columns.Add("Name", typeof(string));
        dt.Columns.Add("Kind", typeof(string));
        dt.Columns.Add("RelativePath", typeof(string));
        dt.Columns.Add("SizeBytes", typeof(long));
        dt.Columns.Add("LastWriteTimeUtc", typeof(DateTime));

        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            dt.Rows.Add(StringTable.GetText124(), "directory", root, DBNull.Value, DBNull.Value);
            return dt;
        }

        pathSpec = (pathSpec ?? "").Trim();
        if (string.IsNullOrWhiteSpace(pathSpec))
        {
            dt.Rows.Add("(no path)", "", "", DBNull.Value, DBNull.Value);
            return dt;
        }

        const int maxResults = 300;
        var count = 0;

        foreach (var p in EnumerateFileSystemSafe(root, 8000))
        {
            if (count >= maxResults)
            {
                break;
            }

            // An error on one entry, such as a file removed during the scan, skips only that
            // entry, and it does not count toward the 300.
            try
            {
                var leaf = Path.GetFileName(p);
                if (leaf.IndexOf(pathSpec, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                var isDir = Directory.Exists(p);

                var rel = Path.GetRelativePath(root, p).Replace(Path.DirectorySeparatorChar, '/');

                if (isDir)
                {
                    var last = Directory.GetLastWriteTimeUtc(p);
                    dt.Rows.Add(leaf, "directory", rel, DBNull.Value, last);
                }
                else
                {
                    var fi = new FileInfo(p);
                    dt.Rows.Add(fi.Name, "file", rel, fi.Length, fi.LastWriteTimeUtc);
                }

                count++;
            }
            catch
            {
            }
        }

        if (count == 0)
        {
            dt.Rows.Add("(no matches)", "", "", DBNull.Value, DBNull.Value);
        }

        return dt;
    }

    /// <summary>
    /// Compares a lower-cased extension, including its dot as Path.GetExtension returns it, against
    /// nine StringTable entries; callers lower-case it first.
    /// </summary>
    private static bool IsTextFile(string e)
    {
        return e == StringTable.GetText127()
            || e == StringTable.GetText128()
            || e == StringTable.GetText129()
            || e == StringTable.GetText130()
            || e == StringTable.GetText131()
            || e == StringTable.GetText132()
            || e == StringTable.GetText133()
            || e == StringTable.GetText134()
            || e == StringTable.GetText135();
    }

    /// <summary>
    /// Returns the first line, or an empty string for an empty or unreadable file; byte-order-mark
    /// detection overrides the UTF-8 default when a mark is present.
    /// </summary>
    private static string GetSingleLine(string filePath)
    {
        try
        {
            using var reader = new StreamReader(filePath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadLine() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Used for data rows too, not only the header. The delimiter is ';' only when semicolons
    /// outnumber commas in delimiterLine (the header, for data rows; else this line), so a tie
    /// picks ','. Data rows split as their header does, so decimal commas stay in their cells.
    /// </summary>
    private static List<string> ReadHeaderAsCsv(string headerLine, string? delimiterLine = null)
    {
        // An empty line yields no fields at all, while any non-empty line yields at least one.
        var fields = new List<string>();
        if (string.IsNullOrEmpty(headerLine))
        {
            return fields;
        }

        var delimiter = ',';
        // Example: "a;b,c;d" has two semicolons and one comma, so ';' is chosen and the fields are
        // a, "b,c" and d.
        var commaCount = (delimiterLine ?? headerLine).Count(c => c == ',');
        var semicolonCount = (delimiterLine ?? headerLine).Count(c => c == ';');

        if (semicolonCount > commaCount)
        {
            delimiter = ';';
        }

        var current = new StringBuilder();
        var inQuotes = false;

        // Quote characters toggle quoted mode and are not copied; inside quotes a doubled quote
        // becomes one literal quote, so "x""y" gives x"y. Quoted mode cannot span lines because
        // each call receives a single line.
        for (var i = 0; i < headerLine.Length; i++)
        {
            var ch = headerLine[i];

            if (ch == '\"')
            {
                if (inQuotes && i + 1 < headerLine.Length && headerLine[i + 1] == '\"')
                {
                    current.Append('\"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
                continue;
            }

            if (ch == delimiter && !inQuotes)
            {
                fields.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        // The last field is always added, so "a,b," yields three fields with an empty last one;
        // every field is trimmed.
        fields.Add(current.ToString().Trim());

        return fields;
    }

    /// <summary>
    /// Picks a preview by lower-cased extension: CSV, JSON or JSONL, the text extensions from
    /// IsTextFile, and a byte dump for anything else.
    /// </summary>
    private static DataTable BuildFilePreviewTable(string filePath)
    {
        var dt = new DataTable("Preview");

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            dt.Columns.Add("Error");
            dt.Rows.Add("File not found");
            return dt;
        }

        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        if (ext == ".csv")
        {
            return BuildCsvTable(filePath);
        }

        if (ext == ".json" || ext == ".jsonl")
        {
            return BuildJsonTable(filePath);
        }

        if (IsTextFile(ext))
        {
            return BuildTextLineTable(filePath);
        }

        return BuildHexDumpTable(filePath);
    }

    /// <summary>
    /// Builds columns from the header and up to 250 data rows, each split with the header's
    /// delimiter. Short rows are padded with empty strings and long rows cut to the header width.
    /// Any exception, including a repeated header name rejected by the DataTable, replaces the
    /// whole result with a one-row Error table.
    /// </summary>
    private static DataTable BuildCsvTable(string filePath)
    {
        var dt = new DataTable("csv");

        try
        {
            using var reader = new StreamReader(filePath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

            var headerLine = reader.ReadLine() ?? "";
            var headerFields = ReadHeaderAsCsv(headerLine);

            if (headerFields.Count == 0)
            {
                headerFields.Add("Line");
            }

            foreach (var name in headerFields)
            {
                dt.Columns.Add(string.IsNullOrWhiteSpace(name) ? "Column" + (dt.Columns.Count + 1) : name);
            }

            var maxRows = 250;
            // EndOfStream and the null check both stop at end of file; i counts data rows only,
            // since the header was read above.
            for (var i = 0; !reader.EndOfStream && i < maxRows; i++)
            {
                var line = reader.ReadLine();
                if (line is null)
                {
                    break;
                }

                var fields = ReadHeaderAsCsv(line, headerLine);

                while (fields.Count < dt.Columns.Count)
                {
                    fields.Add("");
                }

                if (fields.Count > dt.Columns.Count)
                {
                    fields = fields.Take(dt.Columns.Count).ToList();
                }

                dt.Rows.Add(fields.Cast<object>().ToArray());
            }
        }
        catch (Exception ex)
        {
            dt = new DataTable("csv");
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
        }

        return dt;
    }

    /// <summary>
    /// Collects top-level property names, ignoring case, from up to maxDocuments non-blank JSONL
    /// lines or array items, or from a single root object; other roots give nothing. Names found
    /// before a parse error are kept, because the catch falls through to return the set built so
    /// far.
    /// </summary>
    private static HashSet<string> GetJsonTopLevelPropertyNames(string filePath, int maxDocuments)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (filePath.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase))
            {
                using var reader = new StreamReader(filePath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                var count = 0;

                while (!reader.EndOfStream && count < maxDocuments)
                {
                    var line = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    using var doc = JsonDocument.Parse(line);

                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in doc.RootElement.EnumerateObject())
                        {
                            names.Add(prop.Name);
                        }
                    }

                    // Non-object lines count toward the limit too; blank lines do not.
                    count++;
                }
            }
            else
            {
                var text = File.ReadAllText(filePath);
                using var doc = JsonDocument.Parse(text);

                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    var count = 0;
                    foreach (var item in doc.RootElement.EnumerateArray())
                    {
                        // count++ runs after the comparison, so exactly maxDocuments items are
                        // examined.
                        if (count++ >= maxDocuments)
                        {
                            break;
                        }

                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in item.EnumerateObject())
                            {
                                names.Add(prop.Name);
                            }
                        }
                    }
                }
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        names.Add(prop.Name);
                    }
                }
            }
        }
        catch
        {
        }

        return names;
    }

    /// <summary>
    /// Produces a table whose columns are top-level property names and whose cells are
    /// JsonElementToString values, with missing properties as empty strings. Unlike the name scan,
    /// a parse error anywhere discards the partial table and returns the Error table.
    /// </summary>
    private static DataTable BuildJsonTable(string filePath)
    {
        var dt = new DataTable("json");

        try
        {
            if (filePath.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase))
            {
                // JSONL columns come from the first 30 non-blank lines in HashSet order, so
                // properties first seen later are not shown; up to 200 rows are then read.
                var names = GetJsonTopLevelPropertyNames(filePath, 30).ToList();
                if (names.Count == 0)
                {
                    names.Add("Content");
                }

                foreach (var n in names)
                {
                    dt.Columns.Add(n);
                }

                using var reader = new StreamReader(filePath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                var count = 0;

                // Blank lines are skipped without counting toward the 200.
                while (!reader.EndOfStream && count < 200)
                {
                    var line = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    using var doc = JsonDocument.Parse(line);

                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        var values = new object[dt.Columns.Count];
                        for (var i = 0; i < dt.Columns.Count; i++)
                        {
                            values[i] = "";
                        }

                        // The lookup ignores case to match the case-insensitive column names; an
                        // object holding two names that differ only in case makes ToDictionary
                        // throw, turning the result into the Error table.
                        var props = doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);

                        for (var i = 0; i < dt.Columns.Count; i++)
                        {
                            var colName = dt.Columns[i].ColumnName;

                            if (props.TryGetValue(colName, out var v))
                            {
                                values[i] = JsonElementToString(v);
                            }
                        }

                        dt.Rows.Add(values);
                    }
                    else
                    {
                        // A non-object line fills only the first column; the other cells take the
                        // column default.
                        dt.Rows.Add(new object[] { JsonElementToString(doc.RootElement) });
                    }

                    count++;
                }
            }
            else
            {
                var text = File.ReadAllText(filePath);
                using var doc = JsonDocument.Parse(text);

                // Arrays take headers from the first 25 items and rows from the first 200 items.
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    var headers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var max = 0;

                    foreach (var item in doc.RootElement.EnumerateArray())
                    {
                        if (max++ >= 25)
                        {
                            break;
                        }

                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in item.EnumerateObject())
                            {
                                headers.Add(prop.Name);
                            }
                        }
                    }

                    // Sorting gives this branch a fixed column order, which the JSONL branch does
                    // not have.
                    var headerList = headers.OrderBy(x => x).ToList();
                    if (headerList.Count == 0)
                    {
                        headerList.Add("Content");
                    }

                    foreach (var h in headerList)
                    {
                        dt.Columns.Add(h);
                    }

                    int rowCount = 0;
                    foreach (var item in doc.RootElement.EnumerateArray())
                    {
                        if (rowCount++ >= 200)
                        {
                            break;
                        }

                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            var values = new object[dt.Columns.Count];
                            for (var i = 0; i < dt.Columns.Count; i++)
                            {
                                values[i] = "";
                            }

                            var props = item.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);

                            for (var i = 0; i < dt.Columns.Count; i++)
                            {
                                var colName = dt.Columns[i].ColumnName;
                                if (props.TryGetValue(colName, out var v))
                                {
                                    values[i] = JsonElementToString(v);
                                }
                            }

                            dt.Rows.Add(values);
                        }
                        else
                        {
                            dt.Rows.Add(new object[] { JsonElementToString(item) });
                        }
                    }
                }
                else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // A root object becomes one row with one column per property; a repeated
                    // property name is rejected by Columns.Add and caught below.
                    var props = doc.RootElement.EnumerateObject().ToList();
                    foreach (var p in props)
                    {
                        dt.Columns.Add(p.Name);
                    }

                    var values = new object[dt.Columns.Count];
                    for (var i = 0; i < props.Count; i++)
                    {
                        values[i] = JsonElementToString(props[i].Value);
                    }

                    dt.Rows.Add(values);
                }
                else
                {
                    // A scalar root, such as a bare number or string, becomes a single Content
                    // cell.
                    dt.Columns.Add("Content");
                    dt.Rows.Add(new object[] { JsonElementToString(doc.RootElement) });
                }
            }
        }
        catch (Exception ex)
        {
            dt = new DataTable("json");
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
        }

        return dt;
    }

    /// <summary>
    /// Strings lose their quotes, numbers keep their raw text (1.50 stays "1.50"), booleans and
    /// null become lowercase words, and objects and arrays keep their raw JSON; any failure gives
    /// an empty string.
    /// </summary>
    private static string JsonElementToString(JsonElement element)
    {
        try
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? "",
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "null",
                JsonValueKind.Object => element.GetRawText(),
                JsonValueKind.Array => element.GetRawText(),
                _ => element.GetRawText(),
            };
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Lists up to 300 lines, numbered from 1, in the two columns ListColumnsAsync reports for text
    /// files.
    /// </summary>
    private static DataTable BuildTextLineTable(string filePath)
    {
        var dt = new DataTable(StringTable.GetText107());
        dt.Columns.Add(StringTable.GetText105(), typeof(int));
        dt.Columns.Add(StringTable.GetText107(), typeof(string));

        try
        {
            using var reader = new StreamReader(filePath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var lineNo = 1;
            var maxLines = 300;

            // lineNo starts at 1, so the lineNo <= maxLines check allows exactly 300 rows.
            while (!reader.EndOfStream && lineNo <= maxLines)
            {
                var line = reader.ReadLine() ?? "";
                dt.Rows.Add(lineNo, line);
                lineNo++;
            }
        }
        catch (Exception ex)
        {
            dt = new DataTable(StringTable.GetText107());
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
        }

        return dt;
    }

    /// <summary>
    /// Shows the start of a file in rows of offset, space-separated hex bytes and a printable view
    /// in which bytes outside 32..126 show as '.'. The loop makes at most 256 reads of up to 16
    /// bytes, so up to 4096 bytes are shown.
    /// </summary>
    private static DataTable BuildHexDumpTable(string filePath)
    {
        var dt = new DataTable(StringTable.GetText109());
        dt.Columns.Add(StringTable.GetText108(), typeof(int));
        dt.Columns.Add(StringTable.GetText109(), typeof(string));
        dt.Columns.Add(StringTable.GetText110(), typeof(string));

        try
        {
            using var fs = File.OpenRead(filePath);
            var buffer = new byte[16];
            var offset = 0;
            var maxBytes = 256;

            for (var i = 0; i < maxBytes; i++)
            {
                var read = fs.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    break;
                }

                // Example: bytes 0x48 0x69 0x0A give "48 69 0A" and "Hi."; a full row advances the
                // offset by 16, so rows start at 0, 16, 32.
                var hex = BitConverter.ToString(buffer, 0, read).Replace("-", " ");
                // Only the first read bytes are used, since after a short read the buffer still
                // holds older bytes past that point.
                var ascii = new string(buffer.Take(read).Select(b => b < 32 || b > 126 ? '.' : (char)b).ToArray());

                dt.Rows.Add(offset, hex, ascii);
                offset += read;
            }
        }
        catch (Exception ex)
        {
            dt = new DataTable(StringTable.GetText109());
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
        }

        return dt;
    }
}
