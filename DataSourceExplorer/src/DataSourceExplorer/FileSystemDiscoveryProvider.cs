/*
 * Turns one file-system path into a tree of DataSourceNode objects, all built synchronously and
 * returned as an already completed task. A blank or unreachable path yields a single hint node. A
 * file gets a selection node, a node of connection values scanned from its text when any were
 * found, and a workbook node when it is an Excel file. A folder gets the same text scan over
 * recursively enumerated candidate files, plus workbook nodes for linked Excel files. Each found
 * value is typed by substring heuristics.
 */
using System.IO;
using System.Text.RegularExpressions;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer;

public sealed class FileSystemDiscoveryProvider : IDataSourceDiscoveryProvider
{
    /// <summary>
    /// There is no word boundary before the keyword, so ProxyHost=gw01 also matches and captures
    /// gw01.
    /// </summary>
    private static readonly Regex ServerRegex = new(@"(?:server|data source|host)\s*=\s*([^;""'\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A zero AttributesToSkip keeps hidden and system files, which the default options skip;
    /// IgnoreInaccessible lets the recursive walk continue past folders it cannot open instead of
    /// throwing.
    /// </summary>
    private static readonly EnumerationOptions RecurseSkippingInaccessible = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 };

    public string Name => "Datei und Dateisystem-Discovery";

    public bool CanHandle(DiscoveryRequest request)
        => request.Kind == TargetKind.FileSystem;

    /// <summary>
    /// All file reads and directory walks finish before this returns, so the caller is blocked for
    /// the whole scan; every return path yields a list with exactly one node.
    /// </summary>
    public Task<IReadOnlyList<DataSourceNode>> DiscoverAsync(DiscoveryRequest request)
    {
        // A null Target is treated like an empty one and yields the selection prompt.
        var target = request.Target?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(target))
        {
            return Task.FromResult<IReadOnlyList<DataSourceNode>>(
            [
                new DataSourceNode { DisplayName = "Datei oder Ordner auswählen", Type = DataSourceType.FileSystem, Kind = "Datei.Objekt", Subtitle = "Öffnet automatisch Excel- oder ODBC Datenquellen darin", Description = "Eine ausgewählte Excel-Datei wird auf externe Datenquellen geprüft; enthaltene ODBC-Verweise werden nach Möglichkeit erkannt und im nächsten Schritt zur Datenbankerkennung weitergeleitet." }
            ]);
        }

        if (!Directory.Exists(target) && !File.Exists(target))
        {
            return Task.FromResult<IReadOnlyList<DataSourceNode>>(
            [
                new DataSourceNode { DisplayName = target, Type = DataSourceType.FileSystem, Kind = "Datei.Objekt", Subtitle = "Inhalt lässt sich lokal nicht prüfen", Description = "Der angegebene Pfad ist im Moment nicht erreichbar. Kontrolliere den Pfad oder starte die Erkennung mit einer lokal verfügbaren Datei." }
            ]);
        }

        var root = new DataSourceNode
        {
            DisplayName = target,
            Type = DataSourceType.FileSystem,
            Kind = "Datei.Objekt",
            Subtitle = "OCI Discovery und Datenquellen",
            Description = "Dateisystem-Objekt mit enthaltenen Datenquellen und detektierten Verbindungsmustern"
        };

        // Directory existence is tested first, so a folder path takes this branch here and the
        // else branch at the later File.Exists check.
        if (Directory.Exists(target))
        {
            var folderNode = new DataSourceNode
            {
                DisplayName = "Ordnerinhalt",
                Type = DataSourceType.FileSystem,
                Kind = "Datei.Ordner",
                Subtitle = "laufende Dateien",
                Description = target,
                ConnectionString = "folder:" + target
            };
            folderNode.Properties["Pfad"] = target;
            root.Children.Add(folderNode);
        }
        else if (File.Exists(target))
        {
            var fileSelectionNode = new DataSourceNode
            {
                DisplayName = "Inh-" + Path.GetFileName(target),
                Type = DataSourceType.FileSystem,
                Kind = "Datei.Ordner",
                Subtitle = "direkt ausgewählte Datei",
                Description = target,
                ConnectionString = "file:" + target
            };
            fileSelectionNode.Properties["Pfad"] = target;
            root.Children.Add(fileSelectionNode);
        }

        // For a single file, the text scan and the workbook node are each added only when they
        // produce something, so a plain text file without matches leaves just the selection node.
        if (File.Exists(target))
        {
            var baseFile = CreateFileAnalysisNode(target);
            if (baseFile.Children.Count > 0)
            {
                root.Children.Add(baseFile);
            }

            var workbookNode = TryCreateWorkbookNode(target);
            if (workbookNode is not null)
            {
                root.Children.Add(workbookNode);
            }
        }
        else
        {
            var derivedFiles = new DataSourceNode
            {
                DisplayName = "Extern Verknüpftes Material",
                Type = DataSourceType.ExcelWorkbook,
                Kind = "Datei.Objekt",
                Subtitle = "aufgelöste Pfade aus Excel/ODBC",
                Description = "Datenquellen, die in der ausgewählten Datei verlinkt sind"
            };
            // Only Excel files become nodes here, because TryCreateWorkbookNode rejects other
            // extensions; .dsn paths from FindLinkedFiles still count toward the 2000 limit, and
            // Take stops the lazy walk once that limit is reached.
            foreach (var linkedFile in FindLinkedFiles(target).Take(2000))
            {
                var workbook = TryCreateWorkbookNode(linkedFile);
                if (workbook is not null)
                {
                    derivedFiles.Children.Add(workbook);
                }
            }
            if (derivedFiles.Children.Count > 0)
            {
                root.Children.Add(derivedFiles);
            }

            var allFiles = new DataSourceNode
            {
                DisplayName = "Datdateien Übersicht",
                Type = DataSourceType.FileSystem,
                Kind = "Datei.Objekt",
                Subtitle = "Sucht Excel- und ODBC-Konfigurationen",
                Description = "Sucht rekursiv Dateien nach Datenquellen und eingebetteten Treiberverweisen"
            };
            // Take(2500) caps how many paths are pulled from the lazy enumeration, and files whose
            // scan found nothing are dropped, so this group lists only files with at least one
            // detected value.
            foreach (var filePath in FindCandidateFiles(target).Take(2500))
            {
                var fileNode = CreateFileAnalysisNode(filePath);
                if (fileNode.Children.Count > 0)
                {
                    allFiles.Children.Add(fileNode);
                }
            }

            if (allFiles.Children.Count > 0)
            {
                root.Children.Add(allFiles);
            }
        }

        if (root.Children.Count == 0)
        {
            root.Children.Add(new DataSourceNode
            {
                DisplayName = "Keine extrahierbaren Datenquellen",
                Type = DataSourceType.Unknown,
                Kind = "Datei.Objekt",
                Subtitle = "Keine auffälligen Treiber-Mechanismen gefunden",
                Description = "Weder Excel-Verbindungen noch ODBC-Konfigurationen mit unterstützten Mustern"
            });
        }

        return Task.FromResult<IReadOnlyList<DataSourceNode>>([root]);
    }

    /// <summary>
    /// The node is built first so every early exit still returns it, and callers treat a node
    /// without children as nothing found. Files over 1,000,000 bytes, or files whose size or
    /// content cannot be read, come back empty.
    /// </summary>
    private static DataSourceNode CreateFileAnalysisNode(string filePath)
    {
        var node = new DataSourceNode
        {
            DisplayName = Path.GetFileName(filePath),
            Type = DataSourceType.FileSystem,
            Kind = "Datei.Objekt",
            Subtitle = filePath,
            Description = "Analysierte Datei nach möglichen OCI Datenquellen"
        };

        string rawText;
        try
        {
            var info = new FileInfo(filePath);
            if (info.Length > 1_000_000)
            {
                return node;
            }

            // The file is decoded as text whatever its extension, so Excel and registry files
            // under the size limit are scanned the same way.
            rawText = File.ReadAllText(filePath);
        }
        catch
        {
            return node;
        }

        // A JSON .dsn file is parsed as JSON only; one in INI form goes on to the scans below.
        if (filePath.EndsWith(".dsn", StringComparison.OrdinalIgnoreCase) && rawText.TrimStart().StartsWith('{'))
        {
            foreach (var keyValue in ParseDsn(rawText))
            {
                node.Children.Add(CreateConnectionNode(keyValue.key, keyValue.value, filePath));
            }

            return node;
        }

        // The value runs until the next semicolon, quote or line end. For "Server=db01;Uid=x" it captures
        // "db01".
        foreach (Match match in ServerRegex.Matches(rawText))
        {
            var serverValue = match.Groups[1].Value;
            if (string.IsNullOrWhiteSpace(serverValue))
            {
                continue;
            }

            var displayName = "Server connection";
            node.Children.Add(CreateConnectionNode(displayName, serverValue, filePath));
        }

        // A line such as Server=db-cluster-01 is reported twice, once by the regex and once here,
        // because both scans read the same text and the value is longer than ten characters.
        foreach (var entry in ParseOdbcProperties(rawText))
        {
            var key = entry.key;
            var value = entry.value;
            node.Children.Add(CreateConnectionNode(key, value, filePath));
        }

        return node;
    }

    /// <summary>
    /// Accepts only JSON whose root holds a ConnectionString object; each string-valued member
    /// becomes one pair and other value kinds are skipped. Malformed JSON, or a root that is not an
    /// object (TryGetProperty throws then), returns an empty list through the catch.
    /// </summary>
    private static IReadOnlyList<(string key, string value)> ParseDsn(string text)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(text);
            if (!document.RootElement.TryGetProperty("ConnectionString", out var connectionString))
            {
                return Array.Empty<(string, string)>();
            }

            if (connectionString.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return Array.Empty<(string, string)>();
            }

            var result = new List<(string, string)>();
            foreach (var prop in connectionString.EnumerateObject())
            {
                if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    result.Add((prop.Name, prop.Value.GetString() ?? string.Empty));
                }
            }

            return result;
        }
        catch
        {
            return Array.Empty<(string, string)>();
        }
    }

    /// <summary>
    /// Splits on newline only, and Trim then drops the trailing carriage return of Windows line
    /// endings. Lines starting with ; or # are skipped, as is a line with no '=' or with '=' as its
    /// first character.
    /// </summary>
    private static IEnumerable<(string key, string value)> ParseOdbcProperties(string text)
    {
        foreach (var rawLine in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (line.StartsWith(";", StringComparison.OrdinalIgnoreCase) || line.StartsWith("#", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var index = line.IndexOf('=');
            if (index <= 0)
            {
                continue;
            }

            // Splitting at the first '=' keeps any later '=' signs in the value, and double quotes
            // around the value are stripped after trimming.
            var key = line[..index].Trim();
            var value = line[(index + 1)..].Trim().Trim('"');
            // Server="db01.corp.lan" yields (Server, db01.corp.lan), a 13-character value, while
            // UID=sa is dropped as too short, and a key written Data Source with a space does not
            // contain datasource.
            if ((key.Contains("datasource", StringComparison.OrdinalIgnoreCase)
                 || key.Contains("server", StringComparison.OrdinalIgnoreCase)
                 || key.Contains("uid", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(value)
                && value.Length > 10)
            {
                yield return (key, value);
            }
        }
    }

    /// <summary>
    /// Each pattern walks the whole tree again, so results are grouped by extension and not by
    /// folder. An inaccessible subfolder is skipped during enumeration.
    /// </summary>
    private static IEnumerable<string> FindCandidateFiles(string root)
    {
        string[] extensions = ["*.txt", "*.cfg", "*.ini", "*.conf", "*.xml", "*.json", "*.config", "*.dsn", "*.xlsx", "*.xlsm", "*.xls", "*.reg"];
        foreach (var extension in extensions)
        {
            foreach (var file in Directory.EnumerateFiles(root, extension, RecurseSkippingInaccessible))
            {
                    yield return file;
            }
        }
    }

    /// <summary>
    /// One recursive walk runs per pattern, and it runs lazily, so the caller's Take limit can stop
    /// it early.
    /// </summary>
    private static IEnumerable<string> FindLinkedFiles(string root)
    {
        string[] extensions = ["*.dsn", "*.xlsx", "*.xlsm", "*.xls"];
        foreach (var extension in extensions)
        {
            foreach (var file in Directory.EnumerateFiles(root, extension, RecurseSkippingInaccessible))
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// The type is guessed from the value alone, not the key, and its enum name doubles as the
    /// subtitle; the value is stored both as ConnectionString and in the properties.
    /// </summary>
    private static DataSourceNode CreateConnectionNode(string key, string value, string filePath)
    {
        var type = GuessConnectionType(value);
        return new DataSourceNode
        {
            DisplayName = key,
            Type = type,
            Kind = "Datei.Ordner",
            Subtitle = type.ToString(),
            Description = "detektiert in " + filePath,
            ConnectionString = value,
            Properties =
            {
                ["Datei"] = filePath,
                ["Verbindungsstring"] = value
            }
        };
    }

    /// <summary>
    /// Rules run in order on the lower-cased value, and the first that fits wins. Driver={MySQL
    /// ODBC};Server=db gives MySQL, while a bare host such as db01, which the server regex
    /// typically captures, gives Unknown.
    /// </summary>
    private static DataSourceType GuessConnectionType(string serverLikeValue)
    {
        var normalized = serverLikeValue.ToLowerInvariant();
        if (normalized.Contains("excel"))
        {
            if (normalized.Contains(".xls") || normalized.Contains(".xlsx"))
            {
                return DataSourceType.ExcelWorkbook;
            }
        }
        if (normalized.Contains("mysql"))
        {
            if (normalized.Contains("odbc") || normalized.Contains("server")
)
            {
                return DataSourceType.MySQL;
            }
        }
        if (normalized.Contains("postgres"))
        {
            if (normalized.Contains("odbc") || normalized.Contains("server"))
            {
                return DataSourceType.PostgreSQL;
            }
        }
        if (normalized.Contains("sqlserver"))
        {
            if (normalized.Contains("odbc") || normalized.Contains("mssql") || normalized.Contains("server"))
            {
                return DataSourceType.MSSQLServer;
            }
        }
        // Here mssql needs odbc or excel and also server: mssql-server has no odbc and does not
        // contain sqlserver, so it ends as Unknown.
        if (normalized.Contains("mssql"))
        {
            if (normalized.Contains("odbc") || normalized.Contains("excel"))
            {
                if (normalized.Contains("server"))
                {
                    return DataSourceType.MSSQLServerOdbc;
                }
            }
        }
        if (normalized.Contains("oracle"))
        {
            return DataSourceType.Oracle;
        }
        if (normalized.Contains("snowflake"))
        {
            return DataSourceType.Snowflake;
        }
        // All three words must appear, in any order.
        if (normalized.Contains("databricks") && normalized.Contains("sql") && normalized.Contains("warehouse"))
        {
            return DataSourceType.DatabricksSQL;
        }
        // Both substrings are required: a value containing ae. and analysis gives SSAS.
        if (normalized.Contains("ae."))
        {
            if (normalized.Contains("smolap") || normalized.Contains("analysis"))
            {
                return DataSourceType.SSAS;
            }
        }
        if (normalized.Contains("dpcs"))
        {
            return DataSourceType.SapHana;
        }
        return DataSourceType.Unknown;
    }

    /// <summary>
    /// Returns null instead of throwing for a missing file, a non-Excel extension, an empty file or
    /// any failure while reading its metadata.
    /// </summary>
    private static DataSourceNode? TryCreateWorkbookNode(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (extension != ".xls" && extension != ".xlsx" && extension != ".xlsm")
            {
                return null;
            }

            var info = new FileInfo(filePath);
            if (info.Length == 0)
            {
                return null;
            }

            // Size is shown in whole kilobytes, rounded down with a floor of 1: 500 bytes shows 1
            // KB and 5000 bytes shows 4 KB. Every accepted extension, .xls included, gets the same
            // ACE OLEDB Excel 12.0 Xml connection string with HDR=YES.
            var workbookNode = new DataSourceNode
            {
                DisplayName = Path.GetFileName(filePath),
                Type = DataSourceType.ExcelWorkbook,
                Kind = "Datei.Ordner",
                Subtitle = $"{Math.Max(1L, info.Length / 1024)} KB",
                Description = filePath,
                ConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + filePath + ";Extended Properties=\"Excel 12.0 Xml;HDR=YES\""
            };
            workbookNode.Properties["Pfad"] = filePath;
            return workbookNode;
        }
        catch
        {
            return null;
        }
    }
}
