/*
 * Turns one chart part inside an .xlsx workbook into a standalone dark-themed HTML page that holds
 * an inline SVG preview. RenderChartFile calls LoadChartData, which opens the workbook twice: once
 * as a zip archive to read the chart XML, and once through ClosedXML to resolve cell references.
 * From these it builds a ChartDefinition of categories and series. RenderSvg then picks a line,
 * pie or bar renderer from the chart type, and the three share the same 960 by 470 canvas,
 * palette, legend and number-formatting helpers. Series values come from the cached points in the
 * chart XML first, and from the referenced worksheet cells only when that cache is empty.
 */
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;

namespace AppUpdates;

internal static class ChartSvgExporter
{
    /// <summary>
    /// Returns the whole HTML page as one string. Every text value from the chart is HTML-encoded
    /// before it goes in, and only the file name of the workbook path is shown. The SVG markup is
    /// inserted as it is, because its renderers encode their own labels. A missing workbook or
    /// chart part surfaces as the exception LoadChartData throws.
    /// </summary>
    public static string RenderChartFile(
        string workbookPath,
        string chartPartPath,
        string? fallbackTitle = null,
        string? fallbackChartType = null,
        string? fallbackSheetName = null)
    {
        var document = LoadChartData(workbookPath, chartPartPath, fallbackTitle, fallbackChartType, fallbackSheetName);
        var svg = RenderSvg(document);
        var titleEscaped = EscapeHtml(document.Title);
        var chartTypeEscaped = EscapeHtml(document.ChartType);
        var sheetNameEscaped = EscapeHtml(document.SheetName);
        var workbookNameEscaped = EscapeHtml(Path.GetFileName(document.WorkbookPath));
        var chartPartPathEscaped = EscapeHtml(document.ChartPartPath);
        var noteEscaped = EscapeHtml(document.Note);

        // The $$ raw literal makes single braces literal, so the CSS blocks need no escaping and
        // only double-brace holes are interpolated. The series count is an integer and goes in
        // unencoded.
        return $$"""
<!doctype html>
<html lang="en">
  <head>
    <meta charset="utf-8" />
    <meta name="viewport" content="width=device-width, initial-scale=1" />
    <title>Chart Review</title>
    <style>
      :root {
        color-scheme: dark;
        --bg: #0c141c;
        --panel: #13202b;
        --panel-alt: #0b141d;
        --border: #27404f;
        --text: #eef4f8;
        --muted: #aac1ce;
        --accent: #45c382;
      }
      body {
        margin: 0;
        background: var(--bg);
        color: var(--text);
        font: 13px/1.45 -apple-system, BlinkMacSystemFont, "Segoe UI", Arial, sans-serif;
      }
      header {
        position: sticky;
        top: 0;
        z-index: 10;
        background: var(--panel);
        border-bottom: 1px solid var(--border);
        padding: 12px 16px;
      }
      header h1 {
        margin: 0;
        font-size: 18px;
        font-weight: 600;
      }
      header p {
        margin: 4px 0 0;
        color: var(--muted);
      }
      main {
        padding: 16px;
        display: grid;
        grid-template-columns: 320px minmax(320px, 1fr);
        gap: 16px;
      }
      @media (max-width: 980px) {
        main {
          grid-template-columns: 1fr;
        }
      }
      .card {
        background: var(--panel);
        border: 1px solid var(--border);
        border-radius: 6px;
        padding: 14px;
      }
      .card svg {
        width: 100%;
        height: auto;
        display: block;
      }
      .meta {
        margin-bottom: 10px;
      }
      .meta span {
        display: inline-block;
        margin-right: 10px;
      }
      .label {
        color: var(--muted);
        font-size: 12px;
      }
      .note {
        color: var(--muted);
        padding: 10px 12px;
        border: 1px solid var(--border);
        border-radius: 6px;
        background: rgba(69, 195, 130, 0.09);
      }
      dl.detail {
        display: grid;
        grid-template-columns: 120px 1fr;
        gap: 8px 10px;
        margin: 0;
      }
      dl.detail dt {
        color: var(--muted);
      }
      dl.detail dd {
        margin: 0;
      }
      a {
        color: var(--accent);
      }
    </style>
  </head>
  <body>
    <header>
      <h1>{{titleEscaped}}</h1>
      <p>{{chartTypeEscaped}} chart</p>
    </header>

    <main>
      <aside class="card">
        <div class="meta">
          <span class="label">Sheet</span>
          <div>{{sheetNameEscaped}}</div>
        </div>
        <div class="meta">
          <span class="label">Workbook</span>
          <div>{{workbookNameEscaped}}</div>
        </div>
        <div class="meta">
          <span class="label">Chart part</span>
          <div>{{chartPartPathEscaped}}</div>
        </div>
        <div class="meta">
          <span class="label">Series</span>
          <div>{{document.Series.Count}}</div>
        </div>
      </aside>

      <section class="card">
        {{svg}}
        <div class="note">{{noteEscaped}}</div>
      </section>
    </main>
  </body>
</html>
""";
    }

    /// <summary>
    /// Throws FileNotFoundException for a blank or missing workbook path, and
    /// InvalidOperationException when no zip entry matches chartPartPath. An unreadable workbook
    /// does not throw: OpenWorkbook then yields null and only cached chart values are used. The
    /// sheet name is never read from the file, only from fallbackSheetName, and it is empty without
    /// one.
    /// </summary>
    public static ChartDefinition LoadChartData(
        string workbookPath,
        string chartPartPath,
        string? fallbackTitle = null,
        string? fallbackChartType = null,
        string? fallbackSheetName = null)
    {
        if (string.IsNullOrWhiteSpace(workbookPath) || !File.Exists(workbookPath))
        {
            throw new FileNotFoundException("Workbook not found.", workbookPath);
        }

        // The archive stays open until the method returns, and LoadZipXml loads the part fully
        // into an XDocument before its stream closes.
        using var zip = ZipFile.OpenRead(workbookPath);
        var chartDocument = LoadZipXml(zip, chartPartPath)
            ?? throw new InvalidOperationException($"Chart part not found: {chartPartPath}.");

        // ClosedXML opens the same file separately while the archive is still open; the result is
        // used only to resolve cell references.
        using var workbook = OpenWorkbook(workbookPath);
        // Collects every chart-type element under plotArea, such as barChart or lineChart. A combo
        // chart yields several, and the series of all of them are merged below. A missing chart or
        // plotArea gives an empty list, which leads to the placeholder result.
        var chartElements = chartDocument.Root?
            .Element(C + "chart")?
            .Element(C + "plotArea")?
            .Elements()
            .Where(e => e.Name.Namespace == C && e.Name.LocalName.EndsWith("Chart", StringComparison.OrdinalIgnoreCase))
            .ToList() ?? new List<XElement>();

        // The first chart element decides the type, so barChart becomes Bar. Without one, the
        // fallback type is normalized the same way, and "Chart" is used last.
        var kind = NormalizeChartType(chartElements.FirstOrDefault()?.Name.LocalName) ?? NormalizeChartType(fallbackChartType) ?? "Chart";
        // The title falls back from the chart's own title to fallbackTitle and then to the part's
        // file name, so xl/charts/chart1.xml gives chart1. ReadChartLabel gets no workbook here,
        // so a title held only as a cell reference is not resolved.
        var titleText = ReadChartLabel(chartDocument.Root?.Element(C + "chart")?.Element(C + "title"), null) ?? fallbackTitle ?? Path.GetFileNameWithoutExtension(chartPartPath);
        var series = new List<ChartSeries>();
        List<string> categories = [];

        foreach (var chartElement in chartElements)
        {
            foreach (var nestedSeries in chartElement.Elements(C + "ser"))
            {
                // Unnamed series are numbered from the count of series kept so far, so a skipped
                // empty series does not use up a number.
                var seriesName = GetSeriesName(nestedSeries, workbook) ?? $"Series {series.Count + 1}";
                // Values come from val or a pt child, then from yVal as used by scatter and bubble
                // charts. A series with no values from any of these is dropped.
                var values = GetSeriesNumbers(nestedSeries.Element(C + "val") ?? nestedSeries.Element(C + "pt"), workbook);
                if (values.Count == 0)
                {
                    values = GetSeriesNumbers(nestedSeries.Element(C + "yVal"), workbook);
                }

                if (values.Count == 0)
                {
                    continue;
                }

                // The longest category list among all series is kept, and on a tie the earlier one
                // stays. For example, lists of 3, 5 and 5 labels keep the first list of 5.
                var currentCategories = GetSeriesCategories(nestedSeries.Element(C + "cat") ?? nestedSeries.Element(C + "xVal"), workbook);
                if (currentCategories.Count > categories.Count)
                {
                    categories = currentCategories;
                }

                series.Add(new ChartSeries
                {
                    Name = seriesName,
                    Values = values
                });
            }
        }

        // maxPoints counts gaps too, since Values keep their null entries in place.
        var maxPoints = series.Count == 0 ? 0 : series.Max(s => s.Values.Count);
        // With no labels at all and a longest series of 5 points, the labels "Point 1" to "Point
        // 5" are made.
        if (categories.Count == 0 && maxPoints > 0)
        {
            categories = Enumerable.Range(1, maxPoints)
                .Select(index => $"Point {index}")
                .ToList();
        }

        // Categories are padded so every value index has a label: with 3 labels and a longest
        // series of 5, "Point 4" and "Point 5" are appended. A label list longer than every series
        // is kept whole.
        if (categories.Count > 0 && categories.Count < maxPoints)
        {
            for (var index = categories.Count + 1; index <= maxPoints; index++)
            {
                categories.Add($"Point {index}");
            }
        }

        // With no series the categories are dropped as well, and RenderSvg shows this note in its
        // placeholder.
        if (series.Count == 0)
        {
            return new ChartDefinition
            {
                Title = titleText,
                ChartType = kind,
                SheetName = fallbackSheetName ?? string.Empty,
                WorkbookPath = workbookPath,
                ChartPartPath = chartPartPath,
                Categories = [],
                Series = [],
                Note = "This chart part does not expose any numeric series yet, so the viewer falls back to a placeholder."
            };
        }

        return new ChartDefinition
        {
            Title = titleText,
            ChartType = kind,
            SheetName = fallbackSheetName ?? string.Empty,
            WorkbookPath = workbookPath,
            ChartPartPath = chartPartPath,
            Categories = categories,
            Series = series,
            Note = "Rendered with a lightweight MCP-first chart preview that can be replaced by a richer renderer later."
        };
    }

    /// <summary>
    /// Chart types are matched by substring on the lowercased name. Line and Line3D draw lines;
    /// Pie, Pie3D, Doughnut and OfPie draw a pie. Every other type, including Area, Scatter and the
    /// generic Chart, falls back to grouped bars.
    /// </summary>
    private static string RenderSvg(ChartDefinition document)
    {
        if (document.Series.Count == 0)
        {
            return RenderPlaceholderSvg(document.Note);
        }

        var normalizedType = (document.ChartType ?? string.Empty).Trim().ToLowerInvariant();

        var svg = normalizedType switch
        {
            var t when t.Contains("line", StringComparison.Ordinal) => RenderLineSvg(document),
            var t when t.Contains("pie", StringComparison.Ordinal) || t.Contains("doughnut", StringComparison.Ordinal) => RenderPieSvg(document),
            _ => RenderBarSvg(document)
        };

        return svg;
    }

    /// <summary>
    /// Used both for charts without series and for pies whose values sum to zero or less. The
    /// message is HTML-encoded before it is placed in the SVG text.
    /// </summary>
    private static string RenderPlaceholderSvg(string? note)
    {
        var safeNote = EscapeHtml(note);
        return $$"""
<svg viewBox="0 0 840 360" role="img" aria-label="Placeholder chart">
  <rect x="0" y="0" width="840" height="360" rx="16" fill="#0b141d" stroke="#27404f" />
  <text x="28" y="44" fill="#e7f0f7" font-family="Segoe UI, Arial, sans-serif" font-size="22" font-weight="600">Chart preview unavailable</text>
  <text x="28" y="84" fill="#aac1ce" font-family="Consolas, Menlo, monospace" font-size="14">{{safeNote}}</text>
</svg>
""";
    }

    /// <summary>
    /// The plot area spans x 74 to 912 and y 28 to 404 inside the 960 by 470 view box; width and
    /// height are those spans. The value range always includes zero, so bars grow from a zero line.
    /// </summary>
    private static string RenderBarSvg(ChartDefinition document)
    {
        var width = 838.0;
        var height = 376.0;
        var values = document.Series.SelectMany(s => s.Values).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // Example: values 10 and -5 give minimum -5, maximum 10 and range 15.
        var minimum = values.Count == 0 ? 0 : Math.Min(0, values.Min());
        var maximum = values.Count == 0 ? 1 : Math.Max(0, values.Max());
        // An all-zero chart gets range 1 so it never divides by zero. With every value 0, min 0 and
        // max 0 give range 1.
        var range = maximum > minimum ? maximum - minimum : 1;
        // zero is the y of the value 0. In that example it is 28 + 10 / 15 * 376 = 278.67, so a
        // bar of 10 reaches y 28 and a bar of -5 runs down to 404.
        var zero = 28 + ((maximum - 0) / range * height);

        // Without categories one group named Category is drawn, so only the first point of each
        // series appears.
        var categories = document.Categories.Count > 0 ? document.Categories.ToList() : new List<string> { "Category" };
        var seriesCount = Math.Max(1, document.Series.Count);
        // Each category owns an equal slot. The bars of all series share 74% of it, each bar
        // between 8 and 44 wide, centred by groupOffset. Example: 4 categories and 2 series give a
        // slot of 209.5, an inner width of min(44, 155.03 / 2) = 44 and an offset of (209.5 - 88)
        // / 2 = 60.75.
        var groupWidth = width / Math.Max(1, categories.Count);
        var barWidth = Math.Max(14, groupWidth * 0.74);
        var innerWidth = Math.Max(8, Math.Min(44, barWidth / seriesCount));
        var groupOffset = (groupWidth - (innerWidth * seriesCount)) / 2;

        var builder = new StringBuilder();
        builder.Append("<svg viewBox=\"0 0 960 470\" role=\"img\" aria-label=\"Chart review\">\n");
        builder.Append("  <rect x=\"0\" y=\"0\" width=\"960\" height=\"470\" rx=\"16\" fill=\"#0b141d\" stroke=\"#27404f\" />\n");

        // Six grid lines split the plot height into five bands. Their labels step down from
        // maximum by range / 5, so a range from 10 to -5 reads 10, 7, 4, 1, -2, -5.
        for (var tick = 0; tick <= 5; tick++)
        {
            var y = 28 + (height / 5.0) * tick;
            var tickValue = maximum - (range / 5.0) * tick;
            builder.Append($"  <line stroke=\"#28434f\" stroke-width=\"1\" x1=\"{Num(74)}\" y1=\"{Num(y)}\" x2=\"{Num(912)}\" y2=\"{Num(y)}\" />\n");
            builder.Append($"  <text x=\"{Num(64)}\" y=\"{Num(y + 4)}\" text-anchor=\"end\" fill=\"#9fb5c5\" font-family=\"Consolas, Menlo, monospace\" font-size=\"12\">{EscapeHtml(tickValue.ToString("0.##", CultureInfo.InvariantCulture))}</text>\n");
        }

        builder.Append($"  <line stroke=\"#4e6e7b\" stroke-width=\"2\" x1=\"{Num(74)}\" y1=\"{Num(28)}\" x2=\"{Num(74)}\" y2=\"{Num(404)}\" />\n");
        builder.Append($"  <line stroke=\"#4e6e7b\" stroke-width=\"2\" x1=\"{Num(74)}\" y1=\"{Num(zero)}\" x2=\"{Num(912)}\" y2=\"{Num(zero)}\" />\n");

        for (var index = 0; index < categories.Count; index++)
        {
            // Labels sit at slot centres and are rotated -30 degrees about their own anchor point;
            // Truncate keeps them to 16 characters.
            var x = 74 + (groupWidth * index) + (groupWidth / 2);
            var label = EscapeHtml(Truncate(categories[index], 16));
            builder.Append($"  <text x=\"{Num(x)}\" y=\"{Num(434)}\" text-anchor=\"middle\" fill=\"#cfe0ec\" font-family=\"Consolas, Menlo, monospace\" font-size=\"12\" transform=\"rotate(-30 {Num(x)} {Num(434)})\">{label}</text>\n");
        }

        for (var seriesIndex = 0; seriesIndex < document.Series.Count; seriesIndex++)
        {
            var color = PaletteColor(seriesIndex);
            var series = document.Series[seriesIndex];
            // Only points that have a category slot are drawn; values past the category count and
            // null gaps are skipped.
            for (var pointIndex = 0; pointIndex < categories.Count; pointIndex++)
            {
                var value = pointIndex < series.Values.Count ? series.Values[pointIndex] : null;
                if (!value.HasValue)
                {
                    continue;
                }

                // A negative value gives a negative scaled height, so its bar starts at the zero
                // line and extends downward by the absolute size. A zero value still gets a 1-unit
                // bar below the zero line through Math.Max.
                var scaledHeight = ((value.Value - 0) / range) * height;
                var x = 74 + (groupWidth * pointIndex) + groupOffset + (seriesIndex * innerWidth);
                var y = value.Value >= 0 ? zero - scaledHeight : zero;
                var barHeight = Math.Abs(scaledHeight);

                builder.Append($"  <rect x=\"{Num(x)}\" y=\"{Num(y)}\" width=\"{Num(innerWidth - 1)}\" height=\"{Num(Math.Max(1, barHeight))}\" rx=\"3\" fill=\"{color}\" />\n");
            }
        }

        // The legend lists series names at the top right, in the same palette order as the bars.
        RenderLegend(builder, document.Series.Select(s => s.Name).ToList(), 732, 34);
        builder.Append("</svg>");
        return builder.ToString();
    }

    /// <summary>
    /// Uses the bar chart's plot frame and value scale, but draws the x axis along the bottom edge
    /// at y 404 instead of at the zero line.
    /// </summary>
    private static string RenderLineSvg(ChartDefinition document)
    {
        var width = 838.0;
        var height = 376.0;
        var values = document.Series.SelectMany(s => s.Values).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        var minimum = values.Count == 0 ? 0 : Math.Min(0, values.Min());
        var maximum = values.Count == 0 ? 1 : Math.Max(0, values.Max());
        var range = maximum > minimum ? maximum - minimum : 1;

        // Series.Max is only reached with at least one series, because RenderSvg sends empty
        // charts to the placeholder.
        var categories = document.Categories.Count > 0
            ? document.Categories.ToList()
            : Enumerable.Range(1, document.Series.Max(s => s.Values.Count)).Select(index => $"Point {index}").ToList();

        // Points spread across the full width, the first at x 74 and the last at 912: 5 categories
        // give a step of 838 / 4 = 209.5. A single category uses the full width as its step, which
        // puts only index 0 at x 74.
        var step = categories.Count <= 1 ? width : width / (categories.Count - 1.0);

        var builder = new StringBuilder();
        builder.Append("<svg viewBox=\"0 0 960 470\" role=\"img\" aria-label=\"Chart review\">\n");
        builder.Append("  <rect x=\"0\" y=\"0\" width=\"960\" height=\"470\" rx=\"16\" fill=\"#0b141d\" stroke=\"#27404f\" />\n");

        for (var tick = 0; tick <= 5; tick++)
        {
            var y = 28 + (height / 5.0) * tick;
            var tickValue = maximum - (range / 5.0) * tick;
            builder.Append($"  <line stroke=\"#28434f\" stroke-width=\"1\" x1=\"{Num(74)}\" y1=\"{Num(y)}\" x2=\"{Num(912)}\" y2=\"{Num(y)}\" />\n");
            builder.Append($"  <text x=\"{Num(64)}\" y=\"{Num(y + 4)}\" text-anchor=\"end\" fill=\"#9fb5c5\" font-family=\"Consolas, Menlo, monospace\" font-size=\"12\">{EscapeHtml(tickValue.ToString("0.##", CultureInfo.InvariantCulture))}</text>\n");
        }

        builder.Append($"  <line stroke=\"#4e6e7b\" stroke-width=\"2\" x1=\"{Num(74)}\" y1=\"{Num(28)}\" x2=\"{Num(74)}\" y2=\"{Num(404)}\" />\n");
        builder.Append($"  <line stroke=\"#4e6e7b\" stroke-width=\"2\" x1=\"{Num(74)}\" y1=\"{Num(404)}\" x2=\"{Num(912)}\" y2=\"{Num(404)}\" />\n");

        for (var index = 0; index < categories.Count; index++)
        {
            var x = 74 + (step * index);
            var label = EscapeHtml(Truncate(categories[index], 16));
            builder.Append($"  <text x=\"{Num(x)}\" y=\"{Num(434)}\" text-anchor=\"middle\" fill=\"#cfe0ec\" font-family=\"Consolas, Menlo, monospace\" font-size=\"12\" transform=\"rotate(-30 {Num(x)} {Num(434)})\">{label}</text>\n");
        }

        for (var seriesIndex = 0; seriesIndex < document.Series.Count; seriesIndex++)
        {
            var color = PaletteColor(seriesIndex);
            var points = new StringBuilder();
            var series = document.Series[seriesIndex];

            // x comes from the point's index, not its position among the drawn points. A null gap
            // therefore leaves no vertex, and the polyline joins its neighbours straight across
            // it.
            for (var pointIndex = 0; pointIndex < series.Values.Count; pointIndex++)
            {
                var value = series.Values[pointIndex];
                if (!value.HasValue)
                {
                    continue;
                }

                var x = 74 + (step * pointIndex);
                // y maps maximum to 28 and minimum to 404. With range 15 and maximum 10, the value
                // 1 lands at 28 + 9 / 15 * 376 = 253.6.
                var y = 28 + (maximum - value.Value) / range * height;
                if (points.Length > 0)
                {
                    points.Append(' ');
                }

                points.Append(Num(x)).Append(',').Append(Num(y));
            }

            // A series made only of gaps draws no line, though it still takes a legend row.
            if (points.Length == 0)
            {
                continue;
            }

            builder.Append($"  <polyline fill=\"none\" stroke-width=\"3\" stroke=\"{color}\" points=\"{points}\" />\n");

            // Markers are drawn after the polyline so they sit on top of it, using the same x and
            // y formulas.
            for (var pointIndex = 0; pointIndex < series.Values.Count; pointIndex++)
            {
                var value = series.Values[pointIndex];
                if (!value.HasValue)
                {
                    continue;
                }

                var x = 74 + (step * pointIndex);
                var y = 28 + (maximum - value.Value) / range * height;
                builder.Append($"  <circle cx=\"{Num(x)}\" cy=\"{Num(y)}\" r=\"3.5\" fill=\"{color}\" />\n");
            }
        }

        RenderLegend(builder, document.Series.Select(s => s.Name).ToList(), 732, 34);
        builder.Append("</svg>");
        return builder.ToString();
    }

    /// <summary>
    /// Only the first series is drawn. Null and negative values count as 0, so such slices get no
    /// area but keep their index, which keeps each slice's palette color matched to its legend row.
    /// </summary>
    private static string RenderPieSvg(ChartDefinition document)
    {
        var labeler = new SliceLabeler();
        var series = document.Series.First();
        // Without categories each value gets a "Slice n" label. Otherwise the legend follows the
        // category list, whose length may differ from the value count.
        var categories = document.Categories.Count == 0
            ? Enumerable.Range(1, series.Values.Count).Select(index => $"Slice {index}").ToList()
            : document.Categories.ToList();

        labeler.CategoryValues = series.Values.Select(v => Math.Max(0.0, v.GetValueOrDefault())).ToList();
        var total = labeler.CategoryValues.Sum();

        if (total <= 0)
        {
            return RenderPlaceholderSvg("Pie chart has no positive slices to display.");
        }

        var builder = new StringBuilder();
        builder.Append("<svg viewBox=\"0 0 960 470\" role=\"img\" aria-label=\"Chart review\">\n");
        builder.Append("  <rect x=\"0\" y=\"0\" width=\"960\" height=\"470\" rx=\"16\" fill=\"#0b141d\" stroke=\"#27404f\" />\n");

        var centerX = 300.0;
        var centerY = 250.0;
        var radius = 150.0;
        // Slices start at -90 degrees, the top of the circle, and run clockwise on screen because
        // SVG y grows downward. Example: values 1 and 3 give sweeps of 90 and 270, the first
        // running from -90 to 0.
        var startAngle = -90.0;

        for (var index = 0; index < labeler.CategoryValues.Count; index++)
        {
            var sweep = (labeler.CategoryValues[index] / total) * 360.0;
            var endAngle = startAngle + sweep;
            builder.Append($"  <path d=\"{Describe(centerX, centerY, radius, startAngle, endAngle)}\" fill=\"{PaletteColor(index)}\" stroke=\"#0c141c\" stroke-width=\"1\" />\n");
            startAngle = endAngle;
        }

        // Select passes each label together with its index, which matches FormatSliceLabel's
        // parameters, so each legend row shows its slice's value.
        RenderLegend(builder, categories.Select(labeler.FormatSliceLabel).ToList(), 560, 70);
        builder.Append("</svg>");
        return builder.ToString();
    }

    /// <summary>
    /// Holds the clamped slice values so the legend can append each slice's value to its label.
    /// </summary>
    private sealed class SliceLabeler
    {
        public List<double> CategoryValues { get; set; } = new();

        /// <summary>
        /// Example: "North" at index 0 with value 12.5 gives "North (12.5)". A label with no
        /// matching value, which happens when the categories outnumber the first series' values, is
        /// returned unchanged.
        /// </summary>
        public string FormatSliceLabel(string label, int index)
        {
            if (index >= CategoryValues.Count)
            {
                return label;
            }

            return label + " (" + CategoryValues[index].ToString("0.##", CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>
    /// Rows are 22 units apart starting at y, so y 34 gives 34, 56, 78. The swatch color follows
    /// the row index, so callers pass labels in the same order as their drawn colors. Labels are
    /// cut to 28 characters.
    /// </summary>
    private static void RenderLegend(StringBuilder builder, IReadOnlyList<string> labels, double x, double y)
    {
        for (var index = 0; index < labels.Count; index++)
        {
            var rowY = y + (index * 22);
            builder.Append($"  <rect x=\"{Num(x)}\" y=\"{Num(rowY)}\" width=\"10\" height=\"10\" rx=\"2\" fill=\"{PaletteColor(index)}\" />\n");
            builder.Append($"  <text x=\"{Num(x + 18)}\" y=\"{Num(rowY + 10)}\" fill=\"#dce7ee\" font-family=\"Consolas, Menlo, monospace\" font-size=\"12\">{EscapeHtml(Truncate(labels[index], 28))}</text>\n");
        }
    }

    private static string? GetSeriesName(XElement container, XLWorkbook? workbook)
    {
        // The name is tried from tx, then strRef. Null is returned when neither gives one.
        return ReadChartLabel(container.Element(C + "tx"), workbook)
            ?? ReadChartLabel(container.Element(C + "strRef"), workbook);
    }

    /// <summary>
    /// Returns an empty list for a missing element. It is also empty when a reference cannot be
    /// resolved because the workbook is null or the cells are missing.
    /// </summary>
    private static List<string> GetSeriesCategories(XElement? element, XLWorkbook? workbook)
    {
        if (element is null)
        {
            return [];
        }

        var literal = GetCachedText(element);
        if (literal.Count > 0)
        {
            return literal;
        }

        // The cached points are preferred; the referenced cell range is read only when the cache is empty.
        var refNode = element.Descendants(C + "f").Select(e => e.Value).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        if (!string.IsNullOrWhiteSpace(refNode))
        {
            return GetWorkbookValues(workbook, refNode);
        }

        return [];
    }

    /// <summary>
    /// Uses the same lookup order as GetSeriesCategories: cached numeric points, then the first
    /// non-blank f formula resolved against the workbook, then an empty list.
    /// </summary>
    private static List<double?> GetSeriesNumbers(XElement? element, XLWorkbook? workbook)
    {
        if (element is null)
        {
            return [];
        }

        var literal = GetCachedNumbers(element);
        if (literal.Count > 0)
        {
            return literal;
        }

        var refNode = element.Descendants(C + "f").Select(e => e.Value).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        if (!string.IsNullOrWhiteSpace(refNode))
        {
            return GetWorkbookNumbers(workbook, refNode);
        }

        return [];
    }

    /// <summary>
    /// Used for both chart titles and series names. workbook may be null, and then the
    /// cell-reference step yields nothing.
    /// </summary>
    private static string? ReadChartLabel(XElement? element, XLWorkbook? workbook = null)
    {
        if (element is null)
        {
            return null;
        }

        // The first v or rich-text t descendant with text wins over cached points and cell references.
        var direct = element.Descendants().FirstOrDefault(e => e.Name == A + "t" || e.Name == C + "v")?.Value;
        if (!string.IsNullOrWhiteSpace(direct))
        {
            return direct.Trim();
        }

        var cache = GetCachedText(element).FirstOrDefault(text => text.Length > 0);
        if (cache is not null)
        {
            return cache;
        }

        var refNode = element.Descendants(C + "f").Select(e => e.Value).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        if (!string.IsNullOrWhiteSpace(refNode))
        {
            // Only the first non-empty cell of the referenced range is used as the label.
            var value = GetWorkbookValues(workbook, refNode).FirstOrDefault(text => text.Length > 0);
            if (value is not null)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Each point is placed at its idx, so a blank or missing point stays an empty label. Points
    /// without a parsable idx are left out.
    /// </summary>
    private static List<string> GetCachedText(XElement element)
    {
        // Example: points with idx 0 and 2 give three labels, the middle one empty.
        return PlaceByIdx(element
            .Descendants(C + "pt")
            .Select(point => new
            {
                Idx = ParseInt(point.Attribute("idx")?.Value) ?? -1,
                Value = point.Element(C + "v")?.Value
            })
            .Where(item => item.Idx >= 0 && !string.IsNullOrWhiteSpace(item.Value))
            .ToLookup(item => item.Idx, item => item.Value!.Trim()), string.Empty);
    }

    /// <summary>
    /// Each point is placed at its idx, so a blank, missing or unparsable point stays a gap (null)
    /// that the renderers skip. Points without a parsable idx are left out.
    /// </summary>
    private static List<double?> GetCachedNumbers(XElement element)
    {
        // When two points share an idx, the first one in document order wins: the lookup keeps
        // order within a key, and PlaceByIdx takes the first.
        return PlaceByIdx(element
            .Descendants(C + "pt")
            .Select(point => new
            {
                Idx = ParseInt(point.Attribute("idx")?.Value) ?? -1,
                Value = ParseDouble(point.Element(C + "v")?.Value)
            })
            .Where(item => item.Idx >= 0 && item.Value.HasValue)
            .ToLookup(item => item.Idx, item => item.Value), null);
    }

    /// <summary>The points from idx 0 up to the last one with a value; an idx with none gets the gap.</summary>
    private static List<T> PlaceByIdx<T>(ILookup<int, T> points, T gap) =>
        Enumerable.Range(0, points.Count == 0 ? 0 : points.Max(group => group.Key) + 1).Select(idx => points[idx].DefaultIfEmpty(gap).First()).ToList();

    /// <summary>
    /// Each cell contributes its formatted text when it has any, and otherwise its plain string,
    /// trimmed. The list keeps one entry per resolved cell, in range order.
    /// </summary>
    private static List<string> GetWorkbookValues(XLWorkbook? workbook, string reference)
    {
        var cells = ResolveCells(workbook, reference);
        if (cells.Count == 0)
        {
            return [];
        }

        return cells
            .Select(cell =>
            {
                var text = cell.GetFormattedString();
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = cell.GetString();
                }

                return (text ?? string.Empty).Trim();
            })
            .ToList();
    }

    /// <summary>
    /// A cell that reads as a double is used directly; otherwise its formatted text goes through
    /// ParseDouble.
    /// </summary>
    private static List<double?> GetWorkbookNumbers(XLWorkbook? workbook, string reference)
    {
        var cells = ResolveCells(workbook, reference);
        if (cells.Count == 0)
        {
            return [];
        }

        var values = new List<double?>();
        foreach (var cell in cells)
        {
            // Cells read from the sheet keep their position. A non-numeric cell becomes a null
            // entry instead of being removed.
            if (cell.TryGetValue<double>(out var numeric))
            {
                values.Add(numeric);
                continue;
            }

            var formatted = cell.GetFormattedString();
            values.Add(ParseDouble(formatted));
        }

        return values;
    }

    /// <summary>
    /// Example: "Sheet1!$A$1,$A$3:$A$4" resolves to A1, A3 and A4 on Sheet1. A missing workbook, an
    /// unparsable reference or an unknown sheet gives an empty list.
    /// </summary>
    private static List<IXLCell> ResolveCells(XLWorkbook? workbook, string reference)
    {
        if (workbook is null || string.IsNullOrWhiteSpace(reference))
        {
            return [];
        }

        if (!TryParseWorkbookReference(reference, out var sheetName, out var cellRange))
        {
            return [];
        }

        IXLWorksheet? sheet;
        try
        {
            sheet = workbook.Worksheet(sheetName);
        }
        catch
        {
            return [];
        }

        List<IXLCell> cells = [];
        // Each comma-separated part is resolved on its own, so one bad part is skipped without
        // losing the others. A part with a colon expands to every cell of its range in the order
        // ClosedXML returns them.
        foreach (var part in cellRange.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                if (part.Contains(':', StringComparison.Ordinal))
                {
                    foreach (var cell in sheet.Range(part).Cells())
                    {
                        cells.Add(cell);
                    }

                    continue;
                }

                cells.Add(sheet.Cell(part));
            }
            catch
            {
                // Unsupported formula or unresolvable reference is treated as empty input.
            }
        }

        return cells;
    }

    /// <summary>
    /// Splits at the last '!', so the cell part after it cannot contain one. A missing '!', an
    /// empty sheet part or nothing after the '!' returns false. Dollar signs are removed, so
    /// $A$2:$A$5 becomes A2:A5.
    /// </summary>
    private static bool TryParseWorkbookReference(string value, out string sheetName, out string cellRange)
    {
        sheetName = string.Empty;
        cellRange = string.Empty;

        var text = (value ?? string.Empty).Trim();
        if (text.StartsWith("=", StringComparison.Ordinal))
        {
            text = text[1..];
        }

        var sheetPrefixIndex = text.LastIndexOf('!');
        if (sheetPrefixIndex <= 0 || sheetPrefixIndex >= text.Length - 1)
        {
            return false;
        }

        sheetName = text[..sheetPrefixIndex].Trim();
        cellRange = text[(sheetPrefixIndex + 1)..].Trim().Replace("$", string.Empty, StringComparison.Ordinal);

        // An external workbook prefix is dropped, so [1]Sheet1 becomes Sheet1 and the name is
        // looked up in this workbook.
        if (sheetName.StartsWith("[", StringComparison.Ordinal) && sheetName.Contains(']', StringComparison.Ordinal))
        {
            var wbClose = sheetName.IndexOf(']') + 1;
            sheetName = sheetName[wbClose..];
        }

        // Quoted names are unwrapped and doubled quotes restored, so 'Q1 ''Sales''' becomes Q1
        // 'Sales'.
        if (sheetName.StartsWith("'", StringComparison.Ordinal) && sheetName.EndsWith("'", StringComparison.Ordinal) && sheetName.Length >= 2)
        {
            sheetName = sheetName[1..^1].Replace("''", "'", StringComparison.Ordinal);
        }

        return !string.IsNullOrWhiteSpace(sheetName) && !string.IsNullOrWhiteSpace(cellRange);
    }

    /// <summary>
    /// Any failure to open the workbook yields null. After that every cell reference resolves to
    /// nothing, and only cached chart values are available.
    /// </summary>
    private static XLWorkbook? OpenWorkbook(string path)
    {
        try
        {
            return new ClosedXML.Excel.XLWorkbook(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matching is case-insensitive and ignores backslashes and a leading slash on both sides, so
    /// /xl/charts/chart1.xml finds the entry xl/charts/chart1.xml. The first match is used, and
    /// null means no such part.
    /// </summary>
    private static XDocument? LoadZipXml(ZipArchive zip, string partPath)
    {
        var normalizedPart = NormalizeZipPartPath(partPath);
        var entry = zip.Entries.FirstOrDefault(e => string.Equals(NormalizeZipPartPath(e.FullName), normalizedPart, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return null;
        }

        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    private static string NormalizeZipPartPath(string? value)
    {
        return (value ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');
    }

    /// <summary>
    /// Removes a trailing Chart and capitalizes the first letter: barChart gives Bar and bar3DChart
    /// gives Bar3D. A bare Chart or blank input gives null, so the caller's next fallback is used.
    /// </summary>
    private static string? NormalizeChartType(string? elementName)
    {
        var normalized = (elementName ?? string.Empty).Trim();
        if (normalized.EndsWith("Chart", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^5];
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        return char.ToUpperInvariant(normalized[0]) + normalized[1..];
    }

    /// <summary>
    /// Null becomes an empty string, so callers can pass optional values directly.
    /// </summary>
    private static string EscapeHtml(string? value)
    {
        return WebUtility.HtmlEncode(value ?? string.Empty);
    }

    /// <summary>
    /// Blank text and text within maxLength come back unchanged. For maxLength of 2 or more, longer
    /// text keeps maxLength - 1 characters plus an ellipsis, so a 23-character label with maxLength
    /// 16 becomes 15 characters and the ellipsis.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length <= maxLength)
        {
            return text;
        }

        return text[..Math.Max(1, maxLength - 1)] + "…";
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a period on any machine locale. At most two
    /// decimals are kept and trailing zeros dropped, so 278.6667 gives 278.67 and 28.0 gives 28.
    /// </summary>
    private static string Num(double value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null or non-integer text gives null, which callers map to idx -1 and drop.
    /// </summary>
    private static int? ParseInt(string? text)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The invariant culture is tried first, and the current culture only when that fails. Neither
    /// pass allows currency symbols or percent signs, so "$5" and "50%" give null.
    /// </summary>
    private static double? ParseDouble(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }

        if (double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// The eight colors repeat by index, so index 8 reuses the first color and index 9 the second.
    /// </summary>
    private static string PaletteColor(int index)
    {
        var palette = new[]
        {
            "#45c382",
            "#f2b84b",
            "#7db5ff",
            "#f47a7a",
            "#b49bff",
            "#4ac6cb",
            "#ffb36b",
            "#d97cff"
        };

        return palette[Math.Abs(index) % palette.Length];
    }

    /// <summary>
    /// A slice path runs from the centre to the end point, arcs back to the start with sweep flag
    /// 0, and closes at the centre. The large-arc flag is set above 180 degrees. Example: -90 to 0
    /// with radius 150 about (300, 250) moves to (450, 250) and arcs back to (300, 100).
    /// </summary>
    private static string Describe(double cx, double cy, double r, double startAngle, double endAngle)
    {
        // A whole circle has identical arc end points, which draw nothing, so it is two half arcs.
        if (endAngle - startAngle >= 360)
            return $"M {Num(cx - r)} {Num(cy)} A {Num(r)} {Num(r)} 0 1 0 {Num(cx + r)} {Num(cy)} A {Num(r)} {Num(r)} 0 1 0 {Num(cx - r)} {Num(cy)} Z";
        var start = PointOnCircle(cx, cy, r, startAngle);
        var end = PointOnCircle(cx, cy, r, endAngle);
        var largeArcFlag = endAngle - startAngle <= 180 ? "0" : "1";
        return $"M {Num(cx)} {Num(cy)} L {Num(end.X)} {Num(end.Y)} A {Num(r)} {Num(r)} 0 {largeArcFlag} 0 {Num(start.X)} {Num(start.Y)} Z";
    }

    /// <summary>
    /// The angle is in degrees from the positive x axis. Because SVG y grows downward, -90 gives
    /// the top point (cx, cy - r).
    /// </summary>
    private static (double X, double Y) PointOnCircle(double cx, double cy, double r, double angle)
    {
        var radians = (Math.PI / 180.0) * angle;
        return (cx + (r * Math.Cos(radians)), cy + (r * Math.Sin(radians)));
    }

    /// <summary>
    /// Chart-schema elements such as plotArea, ser, pt, f and v live in C. A is the DrawingML main
    /// namespace, used here only for the rich-text runs t inside titles and names.
    /// </summary>
    private static readonly XNamespace C = "http://schemas.openxmlformats.org/drawingml/2006/chart";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
}
