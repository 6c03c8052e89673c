/*
 * Lists the charts in an .xlsx workbook by reading its zip package directly with
 * System.IO.Compression and LINQ to XML. ReadCharts walks the sheet list in workbook.xml and
 * resolves each sheet through the workbook's relationships part. It sends worksheets and
 * chartsheets to separate collectors, and both follow the sheet → drawing → chart relationship
 * chain; chartsheets also take charts related directly to the sheet. Each chart part found is
 * parsed for its title and plot type and turned into a ChartInfo. Every part lookup uses the same
 * path normalization and case-insensitive matching, and any exception raised while reading makes
 * ReadCharts return an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace AppUpdates;

internal static class ChartReader
{
    /// <summary>
    /// Fixed namespace URIs that qualify every element and attribute lookup; a lookup with the
    /// wrong namespace finds nothing rather than throwing, so a mismatch shows up as missing
    /// charts.
    /// </summary>
    private static readonly XNamespace WorkbookSpreadsheetNamespaceForFallback = XNamespace.Get("http://schemas.openxmlformats.org/spreadsheetml/2006/main");
    private static readonly XNamespace WorkbookSpreadsheetDrawingNamespaceForFallback = XNamespace.Get("http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing");
    private static readonly XNamespace WorkbookDrawingNamespaceForFallback = XNamespace.Get("http://schemas.openxmlformats.org/drawingml/2006/main");
    private static readonly XNamespace WorkbookChartNamespaceForFallback = XNamespace.Get("http://schemas.openxmlformats.org/drawingml/2006/chart");
    /// <summary>
    /// Namespace of the r:id attributes that sheets, drawings and chart frames use to point into
    /// their owner's relationships part.
    /// </summary>
    private static readonly XNamespace WorkbookChartRelationshipNamespaceForFallback = XNamespace.Get("http://schemas.openxmlformats.org/officeDocument/2006/relationships");
    /// <summary>
    /// Namespace of the Relationship elements inside .rels parts, distinct from the r:id namespace
    /// above.
    /// </summary>
    private static readonly XNamespace PackageRelationshipNamespaceForFallback = XNamespace.Get("http://schemas.openxmlformats.org/package/2006/relationships");

    /// <summary>
    /// Results come in workbook sheet order, and within a sheet in drawing order; a blank or
    /// nonexistent path gives an empty list without opening anything.
    /// </summary>
    public static IReadOnlyList<ChartInfo> ReadCharts(string xlsxPath)
    {
        if (string.IsNullOrWhiteSpace(xlsxPath) || !File.Exists(xlsxPath)) return Array.Empty<ChartInfo>();
        try
        {
            // The collectors below are lazy iterators, so they run only while AddRange consumes
            // them; that happens inside this using scope and inside the try, so the archive is
            // still open and their exceptions are caught here.
            using var archive = ZipFile.OpenRead(xlsxPath);
            var workbookDocument = LoadXmlFallback(archive, "xl/workbook.xml");
            if (workbookDocument is null) return Array.Empty<ChartInfo>();

            // Read from xl/_rels/workbook.xml.rels; the keys are the r:id values carried by the
            // sheet elements.
            var relationshipMap = GetOpenXmlRelationshipMapFallback(archive, "xl/workbook.xml");
            var results = new List<ChartInfo>();
            var sheetElements = workbookDocument.Root?.Element(WorkbookSpreadsheetNamespaceForFallback + "sheets")?.Elements(WorkbookSpreadsheetNamespaceForFallback + "sheet") ?? Enumerable.Empty<XElement>();
            foreach (var sheetElement in sheetElements)
            {
                var sheetName = (string?)sheetElement.Attribute("name") ?? "Sheet";
                var relationshipId = (string?)sheetElement.Attribute(WorkbookChartRelationshipNamespaceForFallback + "id");
                // Sheets with no r:id, or whose id has no matching relationship, are skipped
                // rather than failing the whole read.
                if (string.IsNullOrWhiteSpace(relationshipId) || !relationshipMap.TryGetValue(relationshipId, out var relationship)) continue;
                // Targets are relative to the workbook part, e.g. "worksheets/sheet1.xml" resolves
                // to "xl/worksheets/sheet1.xml".
                var sheetPath = ResolveOpenXmlTargetFallback("xl/workbook.xml", relationship.Target);
                if (string.IsNullOrWhiteSpace(sheetPath)) continue;
                // The relationship Type is matched by its suffix only; a sheet whose type ends in
                // neither "/worksheet" nor "/chartsheet" falls through both branches and adds
                // nothing.
                if (relationship.Type.EndsWith("/worksheet", StringComparison.OrdinalIgnoreCase))
                {
                    results.AddRange(GetWorkbookChartPayloadsFallback(archive, sheetPath, sheetName));
                }
                else if (relationship.Type.EndsWith("/chartsheet", StringComparison.OrdinalIgnoreCase))
                {
                    results.AddRange(GetChartsFromSheetFallback(archive, sheetPath, sheetName));
                }
            }
            return results;
        }
        catch
        {
            return Array.Empty<ChartInfo>();
        }
    }

    /// <summary>
    /// Worksheet collector: follows each distinct drawing r:id to its drawing part and yields that
    /// drawing's charts with an anchor taken from the drawing itself (null override). Unlike the
    /// chartsheet path, it does not de-duplicate chart parts.
    /// </summary>
    private static IEnumerable<ChartInfo> GetWorkbookChartPayloadsFallback(ZipArchive archive, string sheetPath, string sheetName)
    {
        var sheetDocument = LoadXmlFallback(archive, sheetPath);
        if (sheetDocument?.Root is null) yield break;
        var sheetRelationships = GetOpenXmlRelationshipMapFallback(archive, sheetPath);
        // Only drawing elements that are direct children of the worksheet root are considered; ids
        // are de-duplicated case-insensitively, so one drawing referenced twice is read once.
        var drawingIds = sheetDocument.Root.Elements(WorkbookSpreadsheetNamespaceForFallback + "drawing")
            .Select(drawingElement => (string?)drawingElement.Attribute(WorkbookChartRelationshipNamespaceForFallback + "id"))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var relationshipId in drawingIds)
        {
            // The null-forgiving operator holds because the Where above removed null and blank
            // ids.
            if (!sheetRelationships.TryGetValue(relationshipId!, out var sheetRelationship)) continue;
            var drawingPath = ResolveOpenXmlTargetFallback(sheetPath, sheetRelationship.Target);
            if (string.IsNullOrWhiteSpace(drawingPath)) continue;
            foreach (var chart in GetChartsFromDrawingFallback(archive, drawingPath, sheetName, null))
            {
                yield return chart;
            }
        }
    }

    /// <summary>
    /// Chartsheet collector, in two passes: charts reached through the sheet's drawings, then chart
    /// relationships attached to the sheet itself. seenChartParts is shared by both passes so a
    /// chart found both ways is yielded once. Every chart gets the anchor "chartsheet". The second
    /// pass still runs when the sheet part itself cannot be loaded.
    /// </summary>
    private static IEnumerable<ChartInfo> GetChartsFromSheetFallback(ZipArchive archive, string sheetPath, string sheetName)
    {
        var sheetDocument = LoadXmlFallback(archive, sheetPath);
        var sheetRelationships = GetOpenXmlRelationshipMapFallback(archive, sheetPath);
        var seenChartParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (sheetDocument?.Root is not null)
        {
            var drawingIds = sheetDocument.Root.Elements(WorkbookSpreadsheetNamespaceForFallback + "drawing")
                .Select(drawingElement => (string?)drawingElement.Attribute(WorkbookChartRelationshipNamespaceForFallback + "id"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var relationshipId in drawingIds)
            {
                if (!sheetRelationships.TryGetValue(relationshipId!, out var sheetRelationship)) continue;
                var drawingPath = ResolveOpenXmlTargetFallback(sheetPath, sheetRelationship.Target);
                if (string.IsNullOrWhiteSpace(drawingPath)) continue;
                foreach (var chart in GetChartsFromDrawingFallback(archive, drawingPath, sheetName, "chartsheet"))
                {
                    // ChartPartPath holds the same resolved path form the second pass produces,
                    // which is what lets the two passes recognize the same chart.
                    if (!seenChartParts.Add(chart.ChartPartPath)) continue;
                    yield return chart;
                }
            }
        }

        // Second pass: any relationship of the sheet whose Type ends in "/chart", regardless of
        // whether a drawing refers to it.
        var relatedCharts = sheetRelationships.Values
            .Where(entry => entry.Type.EndsWith("/chart", StringComparison.OrdinalIgnoreCase));
        foreach (var relatedChart in relatedCharts)
        {
            var chartPath = ResolveOpenXmlTargetFallback(sheetPath, relatedChart.Target);
            if (string.IsNullOrWhiteSpace(chartPath) || !seenChartParts.Add(chartPath)) continue;
            // With no drawing frame to name it, the chart part's file name is used, e.g.
            // "xl/charts/chart3.xml" gives "chart3".
            yield return LoadWorkbookChartPayloadFallback(archive, chartPath, sheetName, Path.GetFileNameWithoutExtension(chartPath), "chartsheet");
        }
    }

    /// <summary>
    /// Scans every graphicFrame in the drawing and keeps only those whose a:graphicData holds a
    /// c:chart element; frames holding other graphics are skipped. A frame with a blank r:id, an
    /// unknown id or an empty resolved target is skipped as well.
    /// </summary>
    private static IEnumerable<ChartInfo> GetChartsFromDrawingFallback(ZipArchive archive, string drawingPath, string sheetName, string? anchorOverride = null)
    {
        var drawingDocument = LoadXmlFallback(archive, drawingPath);
        if (drawingDocument?.Root is null) yield break;
        var drawingRelationships = GetOpenXmlRelationshipMapFallback(archive, drawingPath);
        foreach (var graphicFrame in drawingDocument.Root.Descendants(WorkbookSpreadsheetDrawingNamespaceForFallback + "graphicFrame"))
        {
            var chartElement = graphicFrame.Descendants(WorkbookDrawingNamespaceForFallback + "graphicData")
                .Elements(WorkbookChartNamespaceForFallback + "chart")
                .FirstOrDefault();
            if (chartElement is null) continue;
            var relationshipId = (string?)chartElement.Attribute(WorkbookChartRelationshipNamespaceForFallback + "id");
            if (string.IsNullOrWhiteSpace(relationshipId) || !drawingRelationships.TryGetValue(relationshipId, out var drawingRelationship)) continue;
            var chartPath = ResolveOpenXmlTargetFallback(drawingPath, drawingRelationship.Target);
            if (string.IsNullOrWhiteSpace(chartPath)) continue;
            // The frame's display name comes from its first cNvPr name attribute, falling back to
            // the chart part's file name.
            var graphName = (string?)graphicFrame.Descendants(WorkbookSpreadsheetDrawingNamespaceForFallback + "cNvPr").FirstOrDefault()?.Attribute("name") ?? Path.GetFileNameWithoutExtension(chartPath);
            // The frame's parent is the anchor element (for example xdr:twoCellAnchor or
            // xdr:absoluteAnchor) that holds the position; chartsheets pass an override and skip
            // this.
            var anchor = anchorOverride ?? BuildAnchorReferenceFallback(graphicFrame.Parent);
            yield return LoadWorkbookChartPayloadFallback(archive, chartPath, sheetName, graphName, anchor);
        }
    }

    /// <summary>
    /// When the chart part is missing, chartDocument is null, so the title becomes null and the
    /// type "Chart". DisplayName prefers the title, then the trimmed graph name, then the file
    /// name. Name never uses the title.
    /// </summary>
    private static ChartInfo LoadWorkbookChartPayloadFallback(ZipArchive archive, string chartPath, string sheetName, string? graphName, string? anchor)
    {
        var chartDocument = LoadXmlFallback(archive, chartPath);
        var title = ExtractChartTitleFallback(chartDocument);
        var chartType = ExtractChartTypeFallback(chartDocument);
        var displayName = !string.IsNullOrWhiteSpace(title) ? title! : (string.IsNullOrWhiteSpace(graphName) ? Path.GetFileNameWithoutExtension(chartPath) : graphName.Trim());
        return new ChartInfo { Name = string.IsNullOrWhiteSpace(graphName) ? Path.GetFileNameWithoutExtension(chartPath) : graphName.Trim(), DisplayName = displayName, SheetName = sheetName, Title = string.IsNullOrWhiteSpace(title) ? null : title, ChartType = string.IsNullOrWhiteSpace(chartType) ? "Chart" : chartType!, Anchor = string.IsNullOrWhiteSpace(anchor) ? null : anchor, ChartPartPath = chartPath };
    }

    /// <summary>
    /// Joins the trimmed text of every a:t run and c:v cached value under c:chart/c:title with
    /// single spaces, e.g. runs "Q1" and " Revenue " give "Q1 Revenue". It returns null when there
    /// is no title element or all of its text is blank.
    /// </summary>
    private static string? ExtractChartTitleFallback(XDocument? chartDocument)
    {
        var chart = chartDocument?.Root?.Element(WorkbookChartNamespaceForFallback + "chart")?.Element(WorkbookChartNamespaceForFallback + "title");
        if (chart is null) return null;
        var textFragments = chart.Descendants()
            .Where(element => element.Name == WorkbookDrawingNamespaceForFallback + "t" || element.Name == WorkbookChartNamespaceForFallback + "v")
            .Select(element => (element.Value ?? string.Empty).Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
        return textFragments.Count == 0 ? null : string.Join(" ", textFragments);
    }

    /// <summary>
    /// Takes the first child of c:plotArea in the chart namespace whose local name ends in "Chart",
    /// drops that suffix and upper-cases the first letter: c:barChart gives "Bar" and c:pie3DChart
    /// gives "Pie3D". With no plot area or no such child the result is "Chart".
    /// </summary>
    private static string ExtractChartTypeFallback(XDocument? chartDocument)
    {
        var plotArea = chartDocument?.Root?.Element(WorkbookChartNamespaceForFallback + "chart")?.Element(WorkbookChartNamespaceForFallback + "plotArea");
        var chartElement = plotArea?.Elements().FirstOrDefault(element => element.Name.Namespace == WorkbookChartNamespaceForFallback && element.Name.LocalName.EndsWith("Chart", StringComparison.OrdinalIgnoreCase));
        if (chartElement is null) return "Chart";
        var localName = chartElement.Name.LocalName;
        if (localName.EndsWith("Chart", StringComparison.OrdinalIgnoreCase)) localName = localName[..^5];
        // An element named exactly "Chart" leaves an empty name after trimming, which falls back
        // to "Chart" here.
        return string.IsNullOrWhiteSpace(localName) ? "Chart" : char.ToUpperInvariant(localName[0]) + localName[1..];
    }

    /// <summary>
    /// The argument is the frame's anchor element. An absoluteAnchor gives "absolute"; other
    /// anchors convert the zero-based xdr:from col/row to a one-based A1 reference, e.g. col 2, row
    /// 4 gives "C5". A missing from element or unparsable col/row gives null.
    /// </summary>
    private static string? BuildAnchorReferenceFallback(XElement? graphicFrame)
    {
        if (graphicFrame is null) return null;
        if (graphicFrame.Name == WorkbookSpreadsheetDrawingNamespaceForFallback + "absoluteAnchor") return "absolute";
        var from = graphicFrame.Element(WorkbookSpreadsheetDrawingNamespaceForFallback + "from");
        if (from is null) return null;
        var column = TryReadNonNegativeIntFallback(from.Element(WorkbookSpreadsheetDrawingNamespaceForFallback + "col"));
        var row = TryReadNonNegativeIntFallback(from.Element(WorkbookSpreadsheetDrawingNamespaceForFallback + "row"));
        if (column is null || row is null) return null;
        return BuildA1ReferenceFallback(column.Value + 1, row.Value + 1);
    }

    /// <summary>
    /// Parses the element text as an Int32 and returns null for a missing element or non-numeric
    /// text; the value is not range-checked here, and BuildA1ReferenceFallback clamps column and
    /// row to at least 1.
    /// </summary>
    private static int? TryReadNonNegativeIntFallback(XElement? element) => int.TryParse(element?.Value, out var value) ? value : null;

    /// <summary>
    /// Builds bijective base-26 column letters by decrementing before each modulo. For 28: 27 % 26
    /// = 1 gives 'B', 27 / 26 = 1; then 0 % 26 = 0 gives 'A', so the result is "AB". For 26 the
    /// result is "Z".
    /// </summary>
    private static string BuildA1ReferenceFallback(int columnNumber, int rowNumber)
    {
        var safeColumn = Math.Max(1, columnNumber);
        var columnName = string.Empty;
        while (safeColumn > 0)
        {
            safeColumn--;
            columnName = (char)('A' + (safeColumn % 26)) + columnName;
            safeColumn /= 26;
        }
        return $"{columnName}{Math.Max(1, rowNumber)}";
    }

    /// <summary>
    /// Maps relationship Id to entry, case-insensitively; a missing .rels part gives an empty map.
    /// Entries without an Id or Target are dropped. Two Ids that differ only in case make
    /// ToDictionary throw, which surfaces through ReadCharts' catch.
    /// </summary>
    private static Dictionary<string, Relationship> GetOpenXmlRelationshipMapFallback(ZipArchive archive, string ownerPartPath)
    {
        var relsDocument = LoadXmlFallback(archive, BuildRelationshipPathFallback(ownerPartPath));
        if (relsDocument?.Root is null) return new Dictionary<string, Relationship>(StringComparer.OrdinalIgnoreCase);
        return relsDocument.Root
            .Elements(PackageRelationshipNamespaceForFallback + "Relationship")
            .Select(element => new Relationship((string?)element.Attribute("Id") ?? string.Empty, (string?)element.Attribute("Type") ?? string.Empty, (string?)element.Attribute("Target") ?? string.Empty))
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Id) && !string.IsNullOrWhiteSpace(entry.Target))
            .ToDictionary(entry => entry.Id, entry => entry, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null only when the part is absent; malformed XML makes XDocument.Load throw, and
    /// that exception propagates to ReadCharts.
    /// </summary>
    private static XDocument? LoadXmlFallback(ZipArchive archive, string partPath)
    {
        var entry = FindEntryFallback(archive, partPath);
        if (entry is null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream, LoadOptions.None);
    }

    /// <summary>
    /// Linear scan over all entries, comparing normalized names case-insensitively so backslash
    /// separators or case differences in entry names still match.
    /// </summary>
    private static ZipArchiveEntry? FindEntryFallback(ZipArchive archive, string partPath)
    {
        var normalized = NormalizeOpenXmlPartPathFallback(partPath);
        return archive.Entries.FirstOrDefault(entry => string.Equals(NormalizeOpenXmlPartPathFallback(entry.FullName), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Puts the .rels part in a _rels folder beside its owner: "xl/worksheets/sheet1.xml" gives
    /// "xl/worksheets/_rels/sheet1.xml.rels", and a top-level "workbook.xml" gives
    /// "_rels/workbook.xml.rels".
    /// </summary>
    private static string BuildRelationshipPathFallback(string ownerPartPath)
    {
        var normalized = NormalizeOpenXmlPartPathFallback(ownerPartPath);
        var lastSlash = normalized.LastIndexOf('/');
        if (lastSlash < 0) return "_rels/" + normalized + ".rels";
        var folderPath = normalized[..lastSlash];
        var fileName = normalized[(lastSlash + 1)..];
        return $"{folderPath}/_rels/{fileName}.rels";
    }

    /// <summary>
    /// A target starting with "/" is taken from the package root. Otherwise it is resolved against
    /// the owner's folder through Uri, which collapses "../": owner "xl/drawings/drawing1.xml" with
    /// target "../charts/chart1.xml" gives "xl/charts/chart1.xml". The host only serves as an
    /// absolute base for the resolution.
    /// </summary>
    private static string ResolveOpenXmlTargetFallback(string ownerPartPath, string? targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath)) return string.Empty;
        var normalizedTarget = NormalizeOpenXmlPartPathFallback(targetPath);
        if (normalizedTarget.StartsWith("/", StringComparison.Ordinal)) return normalizedTarget.TrimStart('/');
        var normalizedOwner = NormalizeOpenXmlPartPathFallback(ownerPartPath);
        var baseFolder = normalizedOwner.Contains('/', StringComparison.Ordinal) ? normalizedOwner[..(normalizedOwner.LastIndexOf('/') + 1)] : string.Empty;
        var combinedUri = new Uri(new Uri("https://openxml.local/" + baseFolder, UriKind.Absolute), normalizedTarget);
        return NormalizeOpenXmlPartPathFallback(combinedUri.AbsolutePath.TrimStart('/'));
    }

    /// <summary>
    /// Only converts backslashes to forward slashes and trims whitespace; case is left as is, so
    /// callers compare with OrdinalIgnoreCase.
    /// </summary>
    private static string NormalizeOpenXmlPartPathFallback(string? path) => (path ?? string.Empty).Replace('\\', '/').Trim();

    private readonly record struct Relationship(string Id, string Type, string Target);
}
