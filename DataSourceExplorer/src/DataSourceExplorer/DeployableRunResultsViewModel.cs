/*
 * Scans one output folder for CSV and Excel workbook files and exposes them to a WPF view as file
 * entries, each with a size label, a plain-text preview and one table per CSV or worksheet.
 * LoadFiles rebuilds the list and selects the first file, and it runs from the constructor and
 * from the refresh command. The SelectedFile setter then picks that file's first sheet, and the
 * preview flags derive from the chain file, sheet, DataView. Read errors are absorbed: the text
 * preview shows the exception message, and the sheet list keeps whatever was read. The file also
 * holds an attached help-topic property and a builder that turns JSON into nested display nodes.
 */
#pragma warning disable CA1416, CA2211
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ClosedXML.Excel;
using DataSourceExplorer.Contracts;
using DataSourceExplorer.Licensing;

namespace DataSourceExplorer;

/// <summary>
/// The schema graph is supplied from outside through SetSchemaGraph, and LoadFiles never touches
/// it, so a refresh keeps the current graph.
/// </summary>
public sealed class DeployableRunResultsViewModel : ViewModelBase
{
    /// <summary>
    /// The collection instance is never replaced, only cleared and refilled, so bindings to Files
    /// stay attached across refreshes.
    /// </summary>
    private readonly ObservableCollection<DeployableOutputFileViewModel> _files = [];
    private DeployableOutputFileViewModel? _selectedFile;
    private DeployableOutputSheetViewModel? _selectedSheet;
    private DeployableSchemaGraphDocument? _schemaGraphDocument;

    public DeployableRunResultsViewModel(string outputFolder, string? titleText = null)
    {
        OutputFolder = outputFolder;
        // A null, empty or whitespace title falls back to the localized default title.
        TitleText = string.IsNullOrWhiteSpace(titleText) ? LocalizationManager.Instance["OutputFiles.Title"] : titleText!;
        // The can-execute predicate tests File.Exists on each evaluation rather than relying on
        // the list built at load time.
        OpenFileCommand = new RelayCommand<DeployableOutputFileViewModel>(
            static f => OpenPath(f?.FilePath),
            static f => f is not null && File.Exists(f.FilePath),
            "OpenFile");
        OpenFolderCommand = new RelayCommand(OpenFolder, CanOpenFolder, "OpenFolder");
        // Refresh has no precondition; its predicate always returns true.
        RefreshCommand = new RelayCommand(Refresh, static () => true, "RefreshOutput");
        // Loading runs synchronously here, so constructing the view model reads every matching
        // file in the folder.
        LoadFiles();
    }

    public string OutputFolder { get; }
    public string TitleText { get; }
    public ObservableCollection<DeployableOutputFileViewModel> Files => _files;
    public bool HasFiles => Files.Count > 0;
    public string NoSheetsMessage => LocalizationManager.Instance["OutputFiles.NoSheets"];
    public string ResultFilesCountText => Files.Count.ToString(CultureInfo.CurrentCulture);
    /// <summary>
    /// Counts distinct localized type labels, ignoring case and blank labels; for example two .csv
    /// files and one .xlsx file give "2".
    /// </summary>
    public string ResultTypesCountText => Files
        .Select(f => f.FileType)
        .Where(static f => !string.IsNullOrWhiteSpace(f))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count()
        .ToString(CultureInfo.CurrentCulture);
    public string PreviewCapabilityText => HasFiles
        ? LocalizationManager.Instance["OutputFiles.PreviewCapability.Ready"]
        : LocalizationManager.Instance["OutputFiles.PreviewCapability.None"];
    public string GraphCapabilityText => HasSchemaGraph
        ? LocalizationManager.Instance["OutputFiles.GraphCapability.Ready"]
        : LocalizationManager.Instance["OutputFiles.GraphCapability.None"];
    /// <summary>
    /// A change of file resets SelectedSheet to that file's first sheet, or null when there is
    /// none, before raising the file-level dependents; some names are raised by both setters.
    /// </summary>
    public DeployableOutputFileViewModel? SelectedFile
    {
        get => _selectedFile;
        set
        {
            // Reference comparison means assigning the same instance again does nothing, so the
            // current sheet is not reset.
            if (!ReferenceEquals(_selectedFile, value))
            {
                _selectedFile = value;
                Raise(nameof(SelectedFile));
                SelectedSheet = _selectedFile?.Sheets.FirstOrDefault();
                Raise(nameof(SelectedSheetView));
                Raise(nameof(SelectedSheetRowCountText));
                Raise(nameof(HasSheets));
                Raise(nameof(HasTablePreview));
                Raise(nameof(SelectedPreviewText));
                Raise(nameof(HasPreviewText));
                Raise(nameof(ShouldShowTextPreview));
                Raise(nameof(ShouldShowEmptyState));
                Raise("Subtitle");
            }
        }
    }
    public DeployableOutputSheetViewModel? SelectedSheet
    {
        get => _selectedSheet;
        set
        {
            if (!ReferenceEquals(_selectedSheet, value))
            {
                _selectedSheet = value;
                Raise(nameof(SelectedSheet));
                Raise(nameof(SelectedSheetView));
                Raise(nameof(SelectedSheetRowCountText));
                Raise(nameof(HasTablePreview));
                Raise(nameof(SelectedPreviewText));
                Raise(nameof(HasPreviewText));
                Raise(nameof(ShouldShowTextPreview));
                Raise(nameof(ShouldShowEmptyState));
            }
        }
    }
    public DataView? SelectedSheetView => SelectedSheet?.View;
    public string SelectedSheetRowCountText => SelectedSheet?.RowCountText ?? string.Empty;
    /// <summary>
    /// With no selected file the lifted comparison yields false.
    /// </summary>
    public bool HasSheets => SelectedFile?.Sheets.Count > 0;
    /// <summary>
    /// A table with no columns, such as the one read from an empty CSV, counts as having no table
    /// preview, so the text preview or the empty state shows instead.
    /// </summary>
    public bool HasTablePreview => SelectedSheetView?.Table != null && SelectedSheetView.Table.Columns.Count > 0;
    public string SelectedPreviewText => SelectedFile?.PreviewText ?? string.Empty;
    public bool HasPreviewText => !string.IsNullOrWhiteSpace(SelectedPreviewText);
    /// <summary>
    /// When there is no table preview, exactly one of ShouldShowTextPreview and
    /// ShouldShowEmptyState is true; when there is a table, both are false.
    /// </summary>
    public bool ShouldShowTextPreview => !HasTablePreview && HasPreviewText;
    public bool ShouldShowEmptyState => !HasTablePreview && !HasPreviewText;
    public DeployableSchemaGraphDocument? SchemaGraphDocument
    {
        get => _schemaGraphDocument;
        // The setter is private; SetSchemaGraph is the only way to change the graph from outside.
        private set
        {
            if (!ReferenceEquals(_schemaGraphDocument, value))
            {
                _schemaGraphDocument = value;
                Raise(nameof(SchemaGraphDocument));
                Raise(nameof(HasSchemaGraph));
                Raise(nameof(SchemaGraphSubtitle));
                Raise(nameof(GraphCapabilityText));
            }
        }
    }
    public bool HasSchemaGraph => SchemaGraphDocument is not null;
    public string SchemaGraphSubtitle => SchemaGraphDocument?.Subtitle ?? string.Empty;
    public void SetSchemaGraph(DeployableSchemaGraphDocument? document) => SchemaGraphDocument = document;
    public System.Windows.Input.ICommand OpenFileCommand { get; }
    public System.Windows.Input.ICommand OpenFolderCommand { get; }
    public System.Windows.Input.ICommand RefreshCommand { get; }

    public void LoadFiles()
    {
        Files.Clear();
        // A missing folder leaves the list empty and clears both selections.
        if (!Directory.Exists(OutputFolder))
        {
            SelectedFile = null;
            SelectedSheet = null;
            return;
        }

        // Only the folder's top level is read. Matching is by extension, ignoring case, and the
        // order is case-insensitive by full path, which within one folder amounts to ordering by
        // file name.
        var paths = Directory.EnumerateFiles(OutputFolder, "*", SearchOption.TopDirectoryOnly)
            .Where(static f => f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".xltm", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".xltx", StringComparison.OrdinalIgnoreCase))
            .OrderBy(static f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var path in paths)
        {
            var info = new FileInfo(path);
            // Each file is read in full at this point, first for the text preview and then for the
            // sheet tables, so a workbook is opened twice per load.
            var vm = new DeployableOutputFileViewModel
            {
                DisplayName = info.Name,
                FileType = LocalizationManager.Instance[GetDisplayName(info.Extension)],
                FilePath = path,
                SizeText = FormatBytes(info.Length),
                PreviewText = BuildPreviewText(path)
            };

            foreach (var sheet in LoadSheets(path))
                vm.Sheets.Add(sheet);

            Files.Add(vm);
        }

        // Selecting the first file cascades to its first sheet through the SelectedFile setter.
        SelectedFile = Files.FirstOrDefault();
        Raise(nameof(HasFiles));
        Raise(nameof(NoSheetsMessage));
        Raise(nameof(PreviewCapabilityText));
        Raise("Subtitle");
        Raise(nameof(GraphCapabilityText));
        Raise(nameof(ResultFilesCountText));
        Raise(nameof(ResultTypesCountText));
    }

    /// <summary>
    /// Maps a known extension to a localization key. Any other extension is returned unchanged and
    /// used as the key itself, although the filter in LoadFiles only lets known extensions through.
    /// </summary>
    private static string GetDisplayName(string extension)
        => extension.ToLowerInvariant() switch
        {
            ".csv" => "OutputFiles.FileType.Csv",
            ".xlsx" => "OutputFiles.FileType.Excel",
            ".xlsm" => "OutputFiles.FileType.ExcelMacro",
            ".xltm" => "OutputFiles.FileType.ExcelTemplateMacro",
            ".xltx" => "OutputFiles.FileType.ExcelTemplate",
            _ => extension
        };

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached. For example,
    /// 1,572,864 bytes becomes 1536 and then 1.5 with the megabyte unit; sizes beyond gigabytes
    /// stay in gigabytes with a value of 1024 or more.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "OutputFiles.Size.Byte", "OutputFiles.Size.KiloByte", "OutputFiles.Size.MegaByte", "OutputFiles.Size.GigaByte" };
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance["OutputFiles.Size.Format"], value, LocalizationManager.Instance[units[index]]);
    }

    /// <summary>
    /// CSV and workbook files get a preview, and any other path gets an empty string. A read
    /// exception becomes the preview text through the localized body format, so the list still
    /// loads.
    /// </summary>
    private static string BuildPreviewText(string path)
    {
        try
        {
            if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                return BuildCsvPreview(path);
            if (IsWorkbook(path))
                return BuildExcelPreview(path);
        }
        catch (Exception ex)
        {
            return string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance["OutputFiles.Preview.Body"], ex.Message);
        }

        return string.Empty;
    }

    private static string BuildCsvPreview(string path)
    {
        // ReadLines is lazy, so only the first 40 physical lines are read; these are raw lines, so
        // a quoted field that spans lines is not rejoined.
        var lines = File.ReadLines(path).Take(40);
        return string.Join(Environment.NewLine, lines);
    }

    private static string BuildExcelPreview(string path)
    {
        // For each worksheet, prints up to 10 rows by 8 columns of formatted cell text, counted
        // from the top-left cell of the used range; the first printed row is the header row.
        using var workbook = new XLWorkbook(path);
        var sb = new StringBuilder();
        sb.AppendLine(LocalizationManager.Instance["OutputFiles.Preview.Workbook"]);
        foreach (var sheet in workbook.Worksheets)
        {
            sb.AppendLine();
            sb.AppendLine($"[{sheet.Name}]");
            // RangeUsed returns null for a worksheet with no used cells, which prints the
            // localized no-sheets message under its name.
            var range = sheet.RangeUsed();
            if (range is null)
            {
                sb.AppendLine(LocalizationManager.Instance["OutputFiles.NoSheets"]);
                continue;
            }

            var rowCount = Math.Min(10, range.RowCount());
            var columnCount = Math.Min(8, range.ColumnCount());
            for (var r = 1; r <= rowCount; r++)
            {
                var values = Enumerable.Range(1, columnCount)
                    .Select(c => range.Cell(r, c).GetFormattedString())
                    .ToArray();
                sb.AppendLine(string.Join(" | ", values));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds one sheet for a CSV and one per worksheet for a workbook (.xlsx, .xlsm, .xltm, .xltx). Other types get no
    /// sheets, and any read failure also leaves the list empty, so the panel falls back to the text preview.
    /// </summary>
    private static ObservableCollection<DeployableOutputSheetViewModel> LoadSheets(string path)
    {
        var sheets = new ObservableCollection<DeployableOutputSheetViewModel>();
        // The catch is silent, and sheets added before an exception stay in the list; for example,
        // if the third worksheet fails to read, the first two remain.
        try
        {
            if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                // A CSV yields one sheet, named after the file without its extension.
                var table = ReadCsvTable(path);
                sheets.Add(new DeployableOutputSheetViewModel
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    View = table.DefaultView,
                    RowCount = table.Rows.Count
                });
            }
            else if (IsWorkbook(path))
            {
                using var workbook = new XLWorkbook(path);
                foreach (var worksheet in workbook.Worksheets)
                {
                    var table = ReadWorksheetTable(worksheet);
                    sheets.Add(new DeployableOutputSheetViewModel
                    {
                        Name = worksheet.Name,
                        View = table.DefaultView,
                        RowCount = table.Rows.Count
                    });
                }
            }
        }
        catch
        {
        }

        return sheets;
    }

    /// <summary>
    /// Extension check is case-insensitive and covers the four workbook types that LoadFiles
    /// accepts besides CSV.
    /// </summary>
    private static bool IsWorkbook(string path) => Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".xlsm" or ".xltm" or ".xltx";

    private static DataTable ReadCsvTable(string path)
    {
        var table = new DataTable();
        // UTF-8 is the default encoding, but byte-order-mark detection is enabled, so a file with
        // another encoding's mark is read in that encoding.
        using var reader = new StreamReader(path, Encoding.UTF8, true);
        // The first record is the header. An empty file gives null here, so the table comes back
        // with no columns and no rows.
        var headers = ReadCsvFields(reader);
        if (headers is null || headers.Length == 0)
            return table;

        for (var i = 0; i < headers.Length; i++)
        {
            // A blank header becomes a localized numbered name using the 1-based position. A
            // repeated title gets "_" plus its position, so headers "Id,Id" become "Id" and
            // "Id_2".
            var title = string.IsNullOrWhiteSpace(headers[i])
                ? string.Format(CultureInfo.InvariantCulture, LocalizationManager.Instance["OutputFiles.ColumnName"], i + 1)
                : headers[i];
            if (table.Columns.Contains(title))
                title = $"{title}_{i + 1}";
            table.Columns.Add(title);
        }

        while (true)
        {
            var fields = ReadCsvFields(reader);
            // Null comes back only when the stream is already at its end, so a trailing newline
            // adds no extra row, while a blank line in the middle gives a row whose first cell is
            // empty.
            if (fields is null) break;

            var row = table.NewRow();
            // Short records are padded with empty strings, and extra fields beyond the header
            // count are dropped.
            for (var i = 0; i < table.Columns.Count; i++)
            {
                row[i] = i < fields.Length ? fields[i] ?? string.Empty : string.Empty;
            }

            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Reads one CSV record character by character. Commas split fields, and CR, LF or CRLF end the
    /// record, except inside quotes, where commas and newlines stay part of the field and a doubled
    /// quote gives a literal quote. For example, a,"x,""y""" yields the two fields a and x,"y".
    /// </summary>
    private static string[]? ReadCsvFields(TextReader reader)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var readAny = false;

        while (true)
        {
            var next = reader.Read();
            if (next < 0)
            {
                // Text at the end of the stream without a final newline still forms a record; null
                // is returned only if nothing at all was read on this call.
                if (!readAny && current.Length == 0 && fields.Count == 0)
                    return null;

                fields.Add(current.ToString());
                return fields.ToArray();
            }

            readAny = true;
            var ch = (char)next;
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (reader.Peek() == '"')
                    {
                        reader.Read();
                        current.Append('"');
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(ch);
                }

                continue;
            }

            // A quote opens quoted mode anywhere in a field, not only at its start, so a"b"c reads
            // as abc.
            if (ch == '"')
            {
                inQuotes = true;
                continue;
            }

            if (ch == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
                continue;
            }

            // CR followed by LF is consumed as a single terminator, so Windows line endings do not
            // produce empty records.
            if (ch == '\r')
            {
                if (reader.Peek() == '\n')
                    reader.Read();

                fields.Add(current.ToString());
                return fields.ToArray();
            }

            if (ch == '\n')
            {
                fields.Add(current.ToString());
                return fields.ToArray();
            }

            current.Append(ch);
        }
    }

    /// <summary>
    /// The first row of the used range supplies the headers and later rows the data, all as
    /// formatted strings; column positions are relative to the used range, not to column A.
    /// </summary>
    private static DataTable ReadWorksheetTable(IXLWorksheet worksheet)
    {
        var table = new DataTable();
        var range = worksheet.RangeUsed();
        if (range is null)
            return table;

        var rowCount = range.RowCount();
        var columnCount = range.ColumnCount();
        if (rowCount <= 0 || columnCount <= 0)
            return table;

        for (var c = 1; c <= columnCount; c++)
        {
            var headerText = range.Cell(1, c).GetFormattedString();
            // Blank headers get a numbered name and repeated ones a "_" plus column suffix, as in
            // the CSV reader.
            var title = string.IsNullOrWhiteSpace(headerText) ? string.Format(CultureInfo.InvariantCulture, LocalizationManager.Instance["OutputFiles.ColumnName"], c) : headerText;
            if (table.Columns.Contains(title))
                title = $"{title}_{c}";
            table.Columns.Add(title);
        }

        for (var r = 2; r <= rowCount; r++)
        {
            var row = table.NewRow();
            // The header loop adds exactly one column per position, so table.Columns.Count equals
            // columnCount here.
            for (var c = 1; c <= table.Columns.Count; c++)
                row[c - 1] = range.Cell(r, c).GetFormattedString();

            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Tries the shell's default handler first. If that throws, it tries excel.exe for .xlsm,
    /// .xltm, .xltx and .csv, but not for .xlsx. When that launch throws or the extension is
    /// another one, it opens Explorer with the file selected. Every failure is swallowed.
    /// </summary>
    private static void OpenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        try
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch
        {
            try
            {
                if (path.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".xltm", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".xltx", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "excel.exe",
                        Arguments = $"\"{path}\"",
                        UseShellExecute = true
                    });
                    return;
                }
            }
            catch
            {
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{path}\"",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Does nothing for a blank or missing folder; otherwise the shell opens the folder with its
    /// default handler.
    /// </summary>
    private static void OpenFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return;

        Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
    }

    private void OpenFolder() => OpenFolder(OutputFolder);

    /// <summary>
    /// Checks the folder on each call, so the command follows the folder appearing or disappearing.
    /// </summary>
    private bool CanOpenFolder() => Directory.Exists(OutputFolder);

    /// <summary>
    /// A refresh drops the previous selection and selects the first file again.
    /// </summary>
    private void Refresh() => LoadFiles();
}

/// <summary>
/// Attached property that stores a help topic key string on any element, with a default of null;
/// GetTopicKey returns null when the stored value is not a string.
/// </summary>
public static class HelpProvider
{
    public static readonly DependencyProperty TopicKeyProperty =
        DependencyProperty.RegisterAttached("TopicKey", typeof(string), typeof(HelpProvider), new PropertyMetadata(null));

    public static void SetTopicKey(DependencyObject element, string? value) => element.SetValue(TopicKeyProperty, value);
    public static string? GetTopicKey(DependencyObject element) => element.GetValue(TopicKeyProperty) as string;
}

public sealed class JsonTreeNode
{
    private readonly ObservableCollection<JsonTreeNode> _children = [];
    public JsonTreeNode(string display) { Display = display; }
    public string Display { get; }
    public ObservableCollection<JsonTreeNode> Children => _children;

    /// <summary>
    /// Parses the whole text at once; any parse failure returns an empty list, and success returns
    /// a list with a single root node. Without a root label, the fixed text "JsonTree.Root" is
    /// used.
    /// </summary>
    public static IReadOnlyList<JsonTreeNode> BuildTreeFromJson(string json, string? rootLabel = null)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = BuildNode(rootLabel ?? "JsonTree.Root", doc.RootElement);
            return [root];
        }
        catch
        {
            return Array.Empty<JsonTreeNode>();
        }
    }

    /// <summary>
    /// Recursively builds a node whose display text is the label joined to fixed marker strings and
    /// the value. Object properties keep document order, and array items are labelled [0], [1] and
    /// so on.
    /// </summary>
    private static JsonTreeNode BuildNode(string label, System.Text.Json.JsonElement element)
    {
        switch (element.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
            {
                var node = new JsonTreeNode(label + "JsonTree.ObjectSuffix");
                foreach (var prop in element.EnumerateObject())
                    node.Children.Add(BuildNode(prop.Name, prop.Value));
                return node;
            }

            case System.Text.Json.JsonValueKind.Array:
            {
                // The array label includes the item count, so an array of three items shows 3
                // between the open and close markers.
                var node = new JsonTreeNode(label + "JsonTree.ArrayOpen" + element.GetArrayLength().ToString(CultureInfo.InvariantCulture) + "JsonTree.ArrayClose");
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    node.Children.Add(BuildNode($"[{index}]", item));
                    index++;
                }

                return node;
            }

            case System.Text.Json.JsonValueKind.String:
                // The string value is truncated by Truncate, then followed by a closing double
                // quote.
                return new JsonTreeNode(label + "JsonTree.ValueSeparator" + Truncate(element.GetString()) + "\"");

            case System.Text.Json.JsonValueKind.Number:
                // Numbers use their raw JSON text, so 1.50 stays 1.50 instead of being
                // reformatted.
                return new JsonTreeNode(label + "JsonTree.ValueSeparator" + element.GetRawText());

            case System.Text.Json.JsonValueKind.True:
            case System.Text.Json.JsonValueKind.False:
                // Booleans are written in lowercase as true or false, matching JSON spelling.
                return new JsonTreeNode(label + "JsonTree.ValueSeparator" + element.GetBoolean().ToString(CultureInfo.InvariantCulture).ToLowerInvariant());

            case System.Text.Json.JsonValueKind.Null:
                return new JsonTreeNode(label + "JsonTree.NullValue");

            default:
                return new JsonTreeNode(label + "JsonTree.ValueSeparator" + element.GetRawText());
        }
    }

    private static string Truncate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // A string longer than 220 characters keeps its first 220 and gets the truncation marker;
        // a null or empty string becomes empty.
        return s.Length > 220 ? s[..220] + "JsonTree.Truncated" : s;
    }
}
