/*
 * Exposes a folder or a single file as a browsable data source: Parse splits a "folder:" or
 * "file:" connection string into a root folder and an optional file, and every public method works
 * from that pair. ListTablesAsync walks the tree through the capped depth-first
 * SafeEnumerateFileSystem and reports each item as a table whose Schema is its slash-separated
 * parent path, which ListColumnsAsync and GetSampleQuery turn back into a path. QueryAsync reads a
 * small LIST/PREVIEW/SEARCH command language, the same one GetSampleQuery writes, and passes the
 * work to the table builders. File previews pick CSV, JSON/NDJSON, text or hex by extension, and
 * ListColumnsAsync follows the same extension split so its columns describe what a preview
 * returns. Failures are caught and come back as empty lists or a one-column Error table rather
 * than as exceptions.
 */
using System.Data;
using System.IO;
using System.Text;
using System.Text.Json;

namespace DataSourceExplorer.Services;

/// <summary>
/// File System connector.
///
/// Connection encoding:
/// - folder: D:\some\folder        → browse a folder and (optionally) preview/search files
/// - file: D:\some\folder\file.ext → “database” is the folder; the single file becomes the “table”
///
/// Supported commands:
/// - LIST "." 
/// - LIST "subfolder"
/// - PREVIEW "."                  → preview the connection target (folder or file)
/// - PREVIEW "subfolder/file.csv" → preview a specific file (relative to the connection root)
/// - SEARCH "term"                → find items under the root whose name contains the term (best-effort)
/// </summary>
public sealed class FileSystemConnector : IDataSourceConnector
{
    public string Name => "File System (recursive object browser)";

    /// <summary>
    /// Accepts only FileSystem sources whose string carries one of the two prefixes, checked
    /// case-insensitively; a bare path is refused here even though Parse would accept it.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString)
    {
        if (type != DataSourceType.FileSystem) return false;
        if (string.IsNullOrWhiteSpace(connectionString)) return false;
        return connectionString.StartsWith("folder:", StringComparison.OrdinalIgnoreCase)
            || connectionString.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits a connection string into (root, file). For example, "file: D:\data\x.csv" gives root
    /// "D:\data" and file "D:\data\x.csv", and "folder:D:\data" gives ("D:\data", null). A string
    /// with neither prefix is taken whole as a folder, and a file path with no parent directory
    /// gives an empty root.
    /// </summary>
    private static (string root, string? file) Parse(string connectionString)
    {
        if (connectionString.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            var full = connectionString.Substring("file:".Length).Trim();
            return (Path.GetDirectoryName(full) ?? "", full);
        }

        var folder = connectionString.StartsWith("folder:", StringComparison.OrdinalIgnoreCase)
            ? connectionString.Substring("folder:".Length).Trim()
            : connectionString.Trim();

        return (folder, null);
    }

    /// <summary>
    /// In file mode only the file's existence counts; in folder mode the root must exist. Any
    /// exception from parsing or from the path checks, including one from a null string, reports
    /// false.
    /// </summary>
    public Task<bool> TestConnectionAsync(string connectionString)
    {
        try
        {
            var (root, file) = Parse(connectionString);
            if (!string.IsNullOrWhiteSpace(file))
                return Task.FromResult(File.Exists(file));

            return Task.FromResult(Directory.Exists(root));
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// “Tables” = recursive listing of items in the folder (files + folders).
    /// We intentionally cap enumeration so DataSource Explorer stays snappy on big folders.
    /// </summary>
    public Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        var (root, file) = Parse(connectionString);
        var list = new List<TableInfo>();

        try
        {
            // A file connection lists exactly one FILE table with an empty Schema, or nothing when
            // the file no longer exists.
            if (!string.IsNullOrWhiteSpace(file))
            {
                if (!File.Exists(file))
                    return Task.FromResult<IReadOnlyList<TableInfo>>(list);

                var name = Path.GetFileName(file);
                list.Add(new TableInfo { Name = name, Schema = "", Kind = "FILE" });
                return Task.FromResult<IReadOnlyList<TableInfo>>(list);
            }

            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return Task.FromResult<IReadOnlyList<TableInfo>>(list);

            // Items arrive lazily from the depth-first walk, capped at 3000. The sort below
            // therefore orders only the items reached before the cap, not the whole tree.
            foreach (var itemFull in SafeEnumerateFileSystem(root, maxItems: 3000))
            {
                // For example, root D:\r and item D:\r\a\b.txt give rel "a\b.txt", so Schema
                // becomes "a" and Name becomes "b.txt"; top-level items get an empty Schema.
                // Schema always uses '/', which ListColumnsAsync and GetSampleQuery convert back
                // to the platform separator.
                var rel = Path.GetRelativePath(root, itemFull);
                if (string.IsNullOrWhiteSpace(rel) || rel == "." || rel == "..") continue;

                // Kind is decided by asking the disk again, because the enumerator yields plain
                // path strings for folders and files alike.
                var isDir = Directory.Exists(itemFull);
                var dir = Path.GetDirectoryName(rel) ?? "";
                var name = Path.GetFileName(rel);
                if (string.IsNullOrWhiteSpace(name)) continue;

                list.Add(new TableInfo
                {
                    Name = name,
                    Schema = dir.Replace(Path.DirectorySeparatorChar, '/'),
                    Kind = isDir ? "FOLDER" : "FILE"
                });
            }
        }
        catch
        {
            // ignore; the Explorer will just display an empty tree
        }

        // Sort folders first, then by path
        list = list
            .OrderByDescending(t => t.Kind == "FOLDER")
            .ThenBy(t => t.Schema ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Name ?? "", StringComparer.OrdinalIgnoreCase)
            .Take(3000)
            .ToList();

        return Task.FromResult<IReadOnlyList<TableInfo>>(list);
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion, yielding every subfolder and
    /// file of a folder before going deeper. Subfolders are pushed in listing order and popped
    /// last-first, so the walk descends into the last subfolder listed first. maxItems counts
    /// folders and files together, and a folder that can't be read contributes nothing instead of
    /// stopping the walk. Because this is an iterator, nothing is read until the caller enumerates,
    /// and a caller that stops early also stops the walk.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateFileSystem(string root, int maxItems)
    {
        // deterministic DFS with caps
        var stack = new Stack<string>();
        stack.Push(root);

        int count = 0;
        while (stack.Count > 0 && count < maxItems)
        {
            var dir = stack.Pop();

            string[] subdirs;
            string[] files;
            try
            {
                subdirs = Directory.GetDirectories(dir);
            }
            catch
            {
                subdirs = Array.Empty<string>();
            }

            try
            {
                files = Directory.GetFiles(dir);
            }
            catch
            {
                files = Array.Empty<string>();
            }

            // Each subfolder is yielded and also pushed for its own later visit. The cap is
            // checked before every yield, so the output never exceeds maxItems.
            foreach (var sd in subdirs)
            {
                if (count >= maxItems) yield break;
                yield return sd;
                count++;
                stack.Push(sd);
            }

            foreach (var f in files)
            {
                if (count >= maxItems) yield break;
                yield return f;
                count++;
            }
        }
    }

    /// <summary>
    /// “Columns” for files/folders are presentation-oriented: metadata or record fields.
    /// For CSV we return the header row columns; for JSON we sample the first objects.
    /// </summary>
    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        var list = new List<ColumnInfo>();

        try
        {
            var (root, file) = Parse(connectionString);

            // If the connection itself is a file, use it.
            string fullPath;
            // A file connection always describes that file, whatever table was passed in.
            if (!string.IsNullOrWhiteSpace(file))
            {
                fullPath = file;
            }
            else
            {
                // For folder connections, the “table” is the folder/file itself.
                var rel = (table.Schema ?? "").Replace('/', Path.DirectorySeparatorChar);
                // For example, Schema "a/b" and Name "c.csv" under root D:\r become
                // D:\r\a\b\c.csv; an empty Schema adds nothing to the path.
                fullPath = Path.Combine(root, rel, table.Name);
            }

            // These five columns match, in name and order, the table that BuildFolderListingTable
            // returns for a LIST.
            if (table.Kind == "FOLDER" && Directory.Exists(fullPath))
            {
                list.Add(new ColumnInfo { Name = "Name", Ordinal = 0, DataType = "string", IsNullable = false });
                list.Add(new ColumnInfo { Name = "Kind", Ordinal = 1, DataType = "string", IsNullable = false });
                list.Add(new ColumnInfo { Name = "RelativePath", Ordinal = 2, DataType = "string", IsNullable = false });
                list.Add(new ColumnInfo { Name = "SizeBytes", Ordinal = 3, DataType = "long", IsNullable = true });
                list.Add(new ColumnInfo { Name = "ModifiedUtc", Ordinal = 4, DataType = "datetime", IsNullable = true });
                return Task.FromResult<IReadOnlyList<ColumnInfo>>(list);
            }

            // Lower-casing makes the extension tests case-insensitive, so "DATA.CSV" is treated as
            // CSV.
            var ext = Path.GetExtension(fullPath).ToLowerInvariant();
            if (ext == ".csv" && File.Exists(fullPath))
            {
                // A file that is empty or can't be read yields an empty header, which SplitCsvLine
                // turns into zero columns and the next line turns into a single Column1.
                var headerLine = ReadFirstLineSafe(fullPath);
                var cols = SplitCsvLine(headerLine);
                if (cols.Count == 0) cols.Add("Column1");

                for (var i = 0; i < cols.Count; i++)
                {
                    // Blank header cells get a 1-based positional name. For example, the header
                    // "id,,name" gives id, Column2 and name, which is how BuildCsvPreview names
                    // them too.
                    list.Add(new ColumnInfo
                    {
                        Name = string.IsNullOrWhiteSpace(cols[i]) ? $"Column{i + 1}" : cols[i],
                        Ordinal = i,
                        DataType = "string",
                        IsNullable = true
                    });
                }

                return Task.FromResult<IReadOnlyList<ColumnInfo>>(list);
            }

            // Keys come from SampleJsonKeys as a case-insensitive set, so keys that differ only in
            // case share one column. A file with no object keys, or one that fails to parse before
            // any key is found, falls back to a single Value column.
            if ((ext == ".json" || ext == ".ndjson") && File.Exists(fullPath))
            {
                // Sample top keys from the first JSON objects (for array/NDJSON) or the root object.
                var keys = SampleJsonKeys(fullPath, maxDocs: 25);
                var ord = 0;
                foreach (var k in keys)
                {
                    list.Add(new ColumnInfo { Name = k, Ordinal = ord++, DataType = "string", IsNullable = true });
                }

                if (list.Count == 0)
                    list.Add(new ColumnInfo { Name = "Value", Ordinal = 0, DataType = "string", IsNullable = true });

                return Task.FromResult<IReadOnlyList<ColumnInfo>>(list);
            }

            // Text-like files: “TEXT rows” preview.
            if (IsTextLike(ext) && File.Exists(fullPath))
            {
                // These are the two columns BuildTextPreview produces.
                list.Add(new ColumnInfo { Name = "LineNo", Ordinal = 0, DataType = "int", IsNullable = false });
                list.Add(new ColumnInfo { Name = "Text", Ordinal = 1, DataType = "string", IsNullable = true });
                return Task.FromResult<IReadOnlyList<ColumnInfo>>(list);
            }

            // Non-text: hex preview
            list.Add(new ColumnInfo { Name = "Offset", Ordinal = 0, DataType = "int", IsNullable = false });
            // Reached for any extension not matched above, including paths that don't exist as
            // files; the columns mirror the Offset, Hex and Ascii columns of BuildHexPreview.
            list.Add(new ColumnInfo { Name = "Hex", Ordinal = 1, DataType = "string", IsNullable = true });
            list.Add(new ColumnInfo { Name = "Ascii", Ordinal = 2, DataType = "string", IsNullable = true });
        }
        catch
        {
            // ignore and return whatever we have
        }

        // A failure part-way returns the columns added so far, which may be none.
        return Task.FromResult<IReadOnlyList<ColumnInfo>>(list);
    }

    /// <summary>
    /// Interprets the command text instead of SQL. The verb is matched by prefix in a fixed order
    /// (SEARCH, LIST, PREVIEW), so any text beginning with one of them is taken as that command.
    /// Text matching none is treated as a path and previewed if such a file exists. Every
    /// exception, including the NotSupportedException below, comes back as a one-row table with an
    /// Error column.
    /// </summary>
    public Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        var dt = new DataTable("Preview");

        // In file mode root is the file's folder, so LIST and SEARCH work on that folder.
        var (root, file) = Parse(connectionString);

        try
        {
            var cmd = (sql ?? "").Trim();

            // Default to LIST if the user pressed Run without a command.
            if (string.IsNullOrWhiteSpace(cmd))
                cmd = "LIST";

            // Only this upper-cased copy is used for matching. The argument is later cut from the
            // original text, so its case is kept.
            var verb = cmd.TrimStart().ToUpperInvariant();

            if (verb.StartsWith("SEARCH"))
            {
                var term = ExtractQuotedOrRemainder(cmd, "SEARCH").Trim();
                return Task.FromResult(BuildSearchTable(root, term));
            }

            if (verb.StartsWith("LIST"))
            {
                var target = ExtractQuotedOrRemainder(cmd, "LIST").Trim();
                // An empty target resolves to the root, so a bare LIST lists the root folder, one
                // level only.
                var resolved = ResolveFolder(root, target);
                return Task.FromResult(BuildFolderListingTable(root, resolved, target));
            }

            if (verb.StartsWith("PREVIEW"))
            {
                var target = ExtractQuotedOrRemainder(cmd, "PREVIEW").Trim();

                // PREVIEW with no target → preview the connection target itself.
                if (string.IsNullOrWhiteSpace(target) && !string.IsNullOrWhiteSpace(file))
                    return Task.FromResult(BuildFilePreviewTable(file));

                // In folder mode an empty target resolves to the root, which is a folder and so
                // gets listed rather than previewed.
                var resolved = ResolvePath(root, target);

                if (Directory.Exists(resolved))
                    return Task.FromResult(BuildFolderListingTable(root, resolved, target));

                return Task.FromResult(BuildFilePreviewTable(resolved));
            }

            // If the command is just a path → preview it.
            if (File.Exists(ResolvePath(root, cmd)))
                return Task.FromResult(BuildFilePreviewTable(ResolvePath(root, cmd)));

            // For example, the text notes.txt in folder mode previews root\notes.txt when that
            // file exists; otherwise this message is returned as the Error row.
            throw new NotSupportedException(
                "FileSystemConnector supports commands: LIST, PREVIEW, SEARCH. Example: PREVIEW \"subfolder\\file.csv\"."
            );
        }
        catch (Exception ex)
        {
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
            return Task.FromResult(dt);
        }
    }

    /// <summary>
    /// Builds the command that QueryAsync expects for a tree item: LIST for folders and PREVIEW for
    /// files, with the path quoted so spaces survive ExtractQuotedOrRemainder. On Windows, Schema
    /// "a/b" and Name "c.csv" give PREVIEW "a\b\c.csv", and an empty Schema gives just the quoted
    /// name. A null table yields a bare LIST.
    /// </summary>
    public string? GetSampleQuery(TableInfo table)
    {
        if (table is null) return "LIST";
        var rel = string.IsNullOrWhiteSpace(table.Schema) ? table.Name : Path.Combine(table.Schema!.Replace('/', Path.DirectorySeparatorChar), table.Name);

        // Folder → LIST; File → PREVIEW
        if (table.Kind == "FOLDER") return $"LIST \"{rel}\"";
        return $"PREVIEW \"{rel}\"";
    }

    // ---------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------

    private static string ResolvePath(string root, string rel)
    {
        // Maps a command argument to a full path. An empty argument means the root. Surrounding
        // quotes are stripped and '/' becomes the platform separator, so "a/b.csv" under root D:\r
        // gives D:\r\a\b.csv. A rooted argument is returned as it is, without the root.
        if (string.IsNullOrWhiteSpace(rel))
            return root;

        rel = rel.Trim().Trim('"');
        rel = rel.Replace('/', Path.DirectorySeparatorChar);

        // If it's already absolute, just use it.
        if (Path.IsPathRooted(rel)) return rel;

        return Path.Combine(root, rel);
    }

    private static string ResolveFolder(string root, string rel)
    {
        var p = ResolvePath(root, rel);
        // If p is empty (shouldn't happen), fall back to root.
        if (string.IsNullOrWhiteSpace(p)) return root;
        return p;
    }

    /// <summary>
    /// Returns the argument after the keyword. A fully quoted rest loses its outer quotes.
    /// Otherwise the text inside the first pair of quotes is taken and anything after it is
    /// ignored, so LIST "a b" extra gives a b, while an unquoted rest is returned unchanged. The
    /// keyword is cut by length only, so cmd must begin with it, which the prefix checks in
    /// QueryAsync ensure.
    /// </summary>
    private static string ExtractQuotedOrRemainder(string cmd, string keyword)
    {
        // supports: LIST "x", PREVIEW "x", SEARCH "term"
        var rest = cmd.Substring(keyword.Length).Trim();
        if (rest.StartsWith("\"") && rest.EndsWith("\"") && rest.Length >= 2)
            return rest.Substring(1, rest.Length - 2);

        // otherwise: take the leading quoted part, if any
        var m = System.Text.RegularExpressions.Regex.Match(rest, "^\"(?<q>.*?)\"");
        if (m.Success) return m.Groups["q"].Value;

        return rest;
    }

    /// <summary>
    /// Lists one folder, one level deep: up to 250 subfolders, then up to 750 files. RelativePath
    /// is measured from the connection root rather than from the listed folder, so the paths can be
    /// fed back into LIST or PREVIEW. rel appears only in the not-found row, and folders carry no
    /// size.
    /// </summary>
    private static DataTable BuildFolderListingTable(string root, string folder, string rel)
    {
        var dt = new DataTable("FolderListing");
        dt.Columns.Add("Name", typeof(string));
        dt.Columns.Add("Kind", typeof(string));
        dt.Columns.Add("RelativePath", typeof(string));
        dt.Columns.Add("SizeBytes", typeof(long));
        dt.Columns.Add("ModifiedUtc", typeof(DateTime));

        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            dt.Rows.Add("(not found)", "FOLDER", rel, DBNull.Value, DBNull.Value);
            return dt;
        }

        IEnumerable<string> dirs = Array.Empty<string>();
        IEnumerable<string> files = Array.Empty<string>();
        // A folder that can't be opened leaves the matching sequence empty, so the table simply
        // has fewer rows.
        try { dirs = Directory.EnumerateDirectories(folder); } catch { }
        try { files = Directory.EnumerateFiles(folder); } catch { }

        foreach (var d in dirs.Take(250))
        {
            var name = Path.GetFileName(d);
            var relPath = Path.GetRelativePath(root, d).Replace(Path.DirectorySeparatorChar, '/');
            var mod = Directory.GetLastWriteTimeUtc(d);
            dt.Rows.Add(name, "FOLDER", relPath, DBNull.Value, mod);
        }

        foreach (var f in files.Take(750))
        {
            var fi = new FileInfo(f);
            var name = fi.Name;
            var relPath = Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/');
            dt.Rows.Add(name, "FILE", relPath, fi.Length, fi.LastWriteTimeUtc);
        }

        return dt;
    }

    /// <summary>
    /// Searches by file or folder name, case-insensitively and by substring, not by content. The
    /// walk stops after 8000 items or 300 matches, whichever comes first, so in a large tree some
    /// matches may not be found. An empty term, a missing root or no hits are reported as
    /// placeholder rows instead of errors.
    /// </summary>
    private static DataTable BuildSearchTable(string root, string term)
    {
        var dt = new DataTable("Search");
        dt.Columns.Add("Name", typeof(string));
        dt.Columns.Add("Kind", typeof(string));
        dt.Columns.Add("RelativePath", typeof(string));
        dt.Columns.Add("SizeBytes", typeof(long));
        dt.Columns.Add("ModifiedUtc", typeof(DateTime));

        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            dt.Rows.Add("(root not found)", "FOLDER", root, DBNull.Value, DBNull.Value);
            return dt;
        }

        term = (term ?? "").Trim();
        if (string.IsNullOrWhiteSpace(term))
        {
            dt.Rows.Add("(provide a search term)", "", "", DBNull.Value, DBNull.Value);
            return dt;
        }

        int matched = 0;
        foreach (var itemFull in SafeEnumerateFileSystem(root, maxItems: 8000))
        {
            if (matched >= 300) break;

            // An item that vanishes or can't be read is skipped and doesn't count as a match.
            try
            {
                var name = Path.GetFileName(itemFull);
                if (name.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                var isDir = Directory.Exists(itemFull);
                var rel = Path.GetRelativePath(root, itemFull).Replace(Path.DirectorySeparatorChar, '/');

                if (isDir)
                    dt.Rows.Add(name, "FOLDER", rel, DBNull.Value, Directory.GetLastWriteTimeUtc(itemFull));
                else
                {
                    var fi = new FileInfo(itemFull);
                    dt.Rows.Add(fi.Name, "FILE", rel, fi.Length, fi.LastWriteTimeUtc);
                }

                matched++;
            }
            catch { }
        }

        if (matched == 0)
            dt.Rows.Add("(no matches)", "", "", DBNull.Value, DBNull.Value);

        return dt;
    }

    /// <summary>
    /// Callers pass an extension that is already lower-cased and includes the dot; any extension
    /// not listed here falls through to the hex view.
    /// </summary>
    private static bool IsTextLike(string ext)
    {
        return ext is ".txt" or ".log" or ".xml" or ".yml" or ".ini" or ".env" or ".sql" or ".yaml" or ".md";
    }

    /// <summary>
    /// Opens the file as UTF-8 but lets a byte order mark choose the encoding. A read failure gives
    /// an empty string, not an exception.
    /// </summary>
    private static string ReadFirstLineSafe(string path)
    {
        try
        {
            using var sr = new StreamReader(path, Encoding.UTF8, true);
            return sr.ReadLine() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Splits one CSV line and trims each cell. For example, a;"b;c";d has more semicolons than
    /// commas, so it splits into a, b;c and d. An empty line gives no cells, and a trailing
    /// delimiter gives a final empty cell. Callers pass one line at a time, so a newline inside
    /// quotes is never joined to the next line.
    /// </summary>
    private static List<string> SplitCsvLine(string line, string? delimiterLine = null)
    {
        var cols = new List<string>();
        if (string.IsNullOrEmpty(line)) return cols;

        // ultra-simple CSV split that respects quotes. Good enough for preview purposes.
        char delim = ',';
        // if it looks like semicolon-delimited, prefer ';'
        var commaCount = (delimiterLine ?? line).Count(c => c == ',');
        // Counts include characters inside quotes, and a tie goes to ','. Data rows are counted on
        // their header (delimiterLine), so they split as it does and decimal commas stay in cells.
        var semiCount = (delimiterLine ?? line).Count(c => c == ';');
        if (semiCount > commaCount) delim = ';';

        var sb = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // escaped quote
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                    continue;
                }

                // A lone quote opens or closes a quoted section, and the quote itself is not kept.
                inQuotes = !inQuotes;
                continue;
            }

            if (ch == delim && !inQuotes)
            {
                cols.Add(sb.ToString().Trim());
                sb.Clear();
                continue;
            }

            sb.Append(ch);
        }

        // The last cell has no delimiter after it, so it is added here; this is why a non-empty
        // line always yields at least one cell.
        cols.Add(sb.ToString().Trim());
        return cols;
    }

    /// <summary>
    /// Chooses a preview by the same extension rules as ListColumnsAsync, so the listed columns
    /// match the returned table. A missing file gives an Error table rather than an exception.
    /// </summary>
    private static DataTable BuildFilePreviewTable(string fullPath)
    {
        var dt = new DataTable("FilePreview");
        if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
        {
            dt.Columns.Add("Error");
            dt.Rows.Add("File not found.");
            return dt;
        }

        var ext = Path.GetExtension(fullPath).ToLowerInvariant();

        if (ext == ".csv")
        {
            return BuildCsvPreview(fullPath);
        }

        if (ext == ".json" || ext == ".ndjson")
        {
            return BuildJsonPreview(fullPath);
        }

        if (IsTextLike(ext))
        {
            return BuildTextPreview(fullPath);
        }

        return BuildHexPreview(fullPath);
    }

    /// <summary>
    /// Reads the header and at most 250 data rows, all as strings. Each data line is split with the
    /// header as the delimiter line, so no row can switch delimiter. A header with duplicate names
    /// makes Columns.Add throw, and the catch then replaces the whole preview with one Error row.
    /// </summary>
    private static DataTable BuildCsvPreview(string path)
    {
        var dt = new DataTable("CSV");
        try
        {
            using var sr = new StreamReader(path, Encoding.UTF8, true);
            var headerLine = sr.ReadLine() ?? "";
            var cols = SplitCsvLine(headerLine);
            if (cols.Count == 0) cols.Add("Column1");

            foreach (var c in cols)
                dt.Columns.Add(string.IsNullOrWhiteSpace(c) ? $"Column{dt.Columns.Count + 1}" : c);

            int rows = 0;
            while (!sr.EndOfStream && rows < 250)
            {
                var line = sr.ReadLine();
                if (line is null) break;

                var cells = SplitCsvLine(line, headerLine);
                // pad/truncate to header length
                while (cells.Count < dt.Columns.Count) cells.Add("");
                if (cells.Count > dt.Columns.Count) cells = cells.Take(dt.Columns.Count).ToList();

                // By this point the cells match the column count exactly, as Rows.Add accepts no
                // more values than there are columns.
                dt.Rows.Add(cells.Cast<object>().ToArray());
                rows++;
            }
        }
        catch (Exception ex)
        {
            dt = new DataTable("CSV");
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
        }
        return dt;
    }

    /// <summary>
    /// Collects top-level property names for column discovery. For NDJSON, up to maxDocs non-blank
    /// lines are read. For other files the whole text is parsed, and for an array its first maxDocs
    /// elements are scanned, with non-object elements still using up the count. A root object
    /// contributes its own keys, and any other root contributes none. Because keys is returned
    /// after the catch, a parse error part-way returns the keys found before it.
    /// </summary>
    private static HashSet<string> SampleJsonKeys(string path, int maxDocs)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (path.EndsWith(".ndjson", StringComparison.OrdinalIgnoreCase))
            {
                using var sr = new StreamReader(path, Encoding.UTF8, true);
                int n = 0;
                while (!sr.EndOfStream && n < maxDocs)
                {
                    var line = sr.ReadLine();
                    // Blank lines are skipped without counting toward maxDocs.
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    using var doc = JsonDocument.Parse(line);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var prop in doc.RootElement.EnumerateObject())
                            keys.Add(prop.Name);
                    }

                    n++;
                }
                return keys;
            }

            {
                var json = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(json);

                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    int n = 0;
                    foreach (var elem in doc.RootElement.EnumerateArray())
                    {
                        if (n++ >= maxDocs) break;
                        if (elem.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in elem.EnumerateObject())
                                keys.Add(prop.Name);
                        }
                    }
                    return keys;
                }

                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        keys.Add(prop.Name);
                }
            }
        }
        catch
        {
            // ignore
        }

        return keys;
    }

    /// <summary>
    /// Turns JSON into rows of strings. NDJSON gets its columns from the first 30 non-blank lines
    /// and at most 200 rows. An array gets its columns from its first 25 elements and at most 200
    /// rows. A root object becomes one row, and any other root becomes a single Value cell. A parse
    /// error anywhere replaces the whole table with an Error row.
    /// </summary>
    private static DataTable BuildJsonPreview(string path)
    {
        var dt = new DataTable("JSON");
        try
        {
            // NDJSON: each line is its own JSON object
            if (path.EndsWith(".ndjson", StringComparison.OrdinalIgnoreCase))
            {
                var cols = SampleJsonKeys(path, 30).ToList();
                if (cols.Count == 0) cols.Add("Value");

                foreach (var c in cols)
                    dt.Columns.Add(c);

                using var sr = new StreamReader(path, Encoding.UTF8, true);
                int rows = 0;
                while (!sr.EndOfStream && rows < 200)
                {
                    var line = sr.ReadLine();
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    using var doc = JsonDocument.Parse(line);

                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        var row = new object[dt.Columns.Count];
                        // Properties missing from a line stay as empty strings rather than DBNull.
                        for (int i = 0; i < dt.Columns.Count; i++) row[i] = "";

                        // fill known columns
                        var map = doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
                        // The map is case-insensitive to match the column set. An object with two
                        // keys that differ only in case makes ToDictionary throw, which ends in
                        // the Error table.
                        for (int i = 0; i < dt.Columns.Count; i++)
                        {
                            var colName = dt.Columns[i].ColumnName;
                            if (map.TryGetValue(colName, out var el))
                                row[i] = JsonElementToCompactString(el);
                        }
                        dt.Rows.Add(row);
                    }
                    else
                    {
                        // A non-object line fills only the first column.
                        dt.Rows.Add(JsonElementToCompactString(doc.RootElement));
                    }

                    rows++;
                }

                return dt;
            }

            // Standard JSON
            {
                var json = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(json);

                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    var knownCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    int sample = 0;
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        if (sample++ >= 25) break;
                        if (el.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var p in el.EnumerateObject())
                                knownCols.Add(p.Name);
                        }
                    }

                    // Columns are the keys of the first 25 elements in first-seen order, as
                    // ListColumnsAsync lists them. Keys that first appear later get no column.
                    var cols = knownCols.ToList();
                    if (cols.Count == 0) cols.Add("Value");

                    foreach (var c in cols) dt.Columns.Add(c);

                    int rows = 0;
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        // The 200-row cap counts every element, including non-object ones.
                        if (rows++ >= 200) break;
                        if (el.ValueKind == JsonValueKind.Object)
                        {
                            var row = new object[dt.Columns.Count];
                            for (int i = 0; i < dt.Columns.Count; i++) row[i] = "";

                            var map = el.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < dt.Columns.Count; i++)
                            {
                                var colName = dt.Columns[i].ColumnName;
                                if (map.TryGetValue(colName, out var val))
                                    row[i] = JsonElementToCompactString(val);
                            }
                            dt.Rows.Add(row);
                        }
                        else
                        {
                            dt.Rows.Add(JsonElementToCompactString(el));
                        }
                    }

                    return dt;
                }

                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // One column per property in document order, and a single row.
                    var kvs = doc.RootElement.EnumerateObject().ToList();
                    foreach (var kv in kvs)
                        dt.Columns.Add(kv.Name);

                    var row = new object[dt.Columns.Count];
                    for (int i = 0; i < kvs.Count; i++)
                        row[i] = JsonElementToCompactString(kvs[i].Value);

                    dt.Rows.Add(row);
                }
                else
                {
                    dt.Columns.Add("Value");
                    dt.Rows.Add(JsonElementToCompactString(doc.RootElement));
                }
            }
        }
        catch (Exception ex)
        {
            dt = new DataTable("JSON");
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
        }

        return dt;
    }

    /// <summary>
    /// Strings lose their quotes, while numbers, objects and arrays keep their raw text from the
    /// file, so 1.50 stays 1.50 and nested values keep their original spacing.
    /// </summary>
    private static string JsonElementToCompactString(JsonElement el)
    {
        try
        {
            return el.ValueKind switch
            {
                JsonValueKind.String => el.GetString() ?? "",
                JsonValueKind.Number => el.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "null",
                JsonValueKind.Object => el.GetRawText(),
                JsonValueKind.Array => el.GetRawText(),
                _ => el.GetRawText()
            };
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Shows up to 300 lines, numbered from 1. The encoding follows the byte order mark, or UTF-8
    /// when there is none.
    /// </summary>
    private static DataTable BuildTextPreview(string path)
    {
        var dt = new DataTable("Text");
        dt.Columns.Add("LineNo", typeof(int));
        dt.Columns.Add("Text", typeof(string));

        try
        {
            using var sr = new StreamReader(path, Encoding.UTF8, true);
            int line = 1;
            while (!sr.EndOfStream && line <= 300)
            {
                var txt = sr.ReadLine() ?? "";
                dt.Rows.Add(line, txt);
                line++;
            }
        }
        catch (Exception ex)
        {
            dt = new DataTable("Text");
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
        }

        return dt;
    }

    /// <summary>
    /// Dumps the first 4096 bytes as rows of 16; Offset is the byte position of each row's first
    /// byte.
    /// </summary>
    private static DataTable BuildHexPreview(string path)
    {
        var dt = new DataTable("Hex");
        dt.Columns.Add("Offset", typeof(int));
        dt.Columns.Add("Hex", typeof(string));
        dt.Columns.Add("Ascii", typeof(string));

        try
        {
            using var fs = File.OpenRead(path);
            var buf = new byte[16];
            int offset = 0;

            for (int rows = 0; rows < 256; rows++) // 256 lines * 16 = 4096 bytes preview
            {
                // A read can return fewer than 16 bytes. Only the bytes read are formatted, and
                // offset advances by that count, so later offsets stay exact.
                var read = fs.Read(buf, 0, buf.Length);
                if (read <= 0) break;

                // BitConverter gives dash-separated pairs, so bytes 0x1F 0xA0 become "1F-A0",
                // shown as "1F A0". In the Ascii column, bytes outside printable ASCII 32 to 126
                // show as '.'.
                var hex = BitConverter.ToString(buf, 0, read).Replace("-", " ");
                var ascii = new string(buf.Take(read).Select(b => b >= 32 && b <= 126 ? (char)b : '.').ToArray());
                dt.Rows.Add(offset, hex, ascii);
                offset += read;
            }
        }
        catch (Exception ex)
        {
            dt = new DataTable("Hex");
            dt.Columns.Add("Error");
            dt.Rows.Add(ex.Message);
        }

        return dt;
    }
}
