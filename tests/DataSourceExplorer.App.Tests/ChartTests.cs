/*
 * Builds an Excel workbook that carries four charts, then checks how ChartReader finds them and
 * how ChartSvgExporter reads and draws them. ClosedXML writes the sheet and its cells. The file is
 * then reopened as a zip archive, and a drawing part, four chart parts, their relationship files,
 * a drawing element in the sheet and content-type overrides are written into it. Each test calls
 * MakeWorkbook afresh and gets its own file in a new temporary folder, and the charts are
 * addressed by part name such as xl/charts/chart1.xml.
 */
using System.IO.Compression;
using System.Xml.Linq;
using AppUpdates;
using ClosedXML.Excel;

namespace DataSourceExplorer.App.Tests;

public class ChartTests
{
    private const string ChartNs = "http://schemas.openxmlformats.org/drawingml/2006/chart";

    /// <summary>
    /// A workbook made with ClosedXML (data on "Sales"), to which four chart parts are added the way
    /// Excel stores them: a drawing on the sheet, anchored charts in it. ClosedXML writes no charts.
    /// </summary>
    private static string MakeWorkbook()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("dse-charts").FullName, "sales.xlsx");
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Sales");
            sheet.Cell("A1").Value = "Month";
            sheet.Cell("A2").Value = "Jan";
            sheet.Cell("A3").Value = "Feb";
            // A4 is left empty, so the bar chart's category range A2:A5 holds a blank cell for
            // March.
            sheet.Cell("A5").Value = "Apr";
            workbook.SaveAs(path);
        }

        // A blank point is left out of the cache, as Excel stores it.
        string Numbers(params double?[] values) => "<c:numRef><c:numCache>" + string.Concat(values.Select((v, i) => v is null ? "" : $"<c:pt idx=\"{i}\"><c:v>{v}</c:v></c:pt>")) + "</c:numCache></c:numRef>";
        // Each chart part is a chartSpace holding one plot. Passing an empty title leaves the
        // chart with no title element at all.
        string Chart(string title, string plot) => $"""<c:chartSpace xmlns:c="{ChartNs}" xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main"><c:chart>{title}<c:plotArea>{plot}</c:plotArea></c:chart></c:chartSpace>""";
        var charts = new[]
        {
            // A rich-text title, an unnamed series and categories read from the cells, March blank.
            Chart("<c:title><c:tx><c:rich><a:p><a:r><a:t>Sales Title</a:t></a:r></a:p></c:rich></c:tx></c:title>",
                "<c:barChart><c:ser><c:idx val=\"0\"/><c:cat><c:strRef><c:f>Sales!$A$2:$A$5</c:f></c:strRef></c:cat><c:val>" + Numbers(5, 7, null, 9) + "</c:val></c:ser></c:barChart>"),
            Chart("", "<c:scatterChart><c:ser><c:idx val=\"0\"/><c:tx><c:v>Points</c:v></c:tx><c:xVal>" + Numbers(10, null, 30) + "</c:xVal><c:yVal>" + Numbers(1, 2, 3) + "</c:yVal></c:ser></c:scatterChart>"),
            Chart("", "<c:pieChart><c:ser><c:idx val=\"0\"/><c:tx><c:v>Share</c:v></c:tx><c:val>" + Numbers(4) + "</c:val></c:ser></c:pieChart>"),
            Chart("", "<c:lineChart><c:ser><c:idx val=\"0\"/><c:tx><c:v>Rate</c:v></c:tx><c:val>" + Numbers(0.2, 0.5) + "</c:val></c:ser></c:lineChart>")
        };

        // ZipArchiveMode.Update lets parts be read and replaced in place. The archive is written
        // back when zip is disposed as the method returns, so the file at path is complete only
        // after that.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        void Write(string name, string text)
        {
            // A zip archive can hold two entries with the same name, so an existing part is
            // deleted before its new copy is created. Without that, the sheet and content-types
            // parts would appear twice.
            zip.GetEntry(name)?.Delete();
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
        string Read(string name)
        {
            using var reader = new StreamReader(zip.GetEntry(name)!.Open());
            return reader.ReadToEnd();
        }

        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Chart i is anchored from zero-based column 2 + i, row 4, to column 3 + i, row 16. For i
        // = 0 that is C5 and for i = 3 it is F5, the anchors the first test expects. Each frame is
        // named Chart i + 1 and points at relationship rId(i + 1).
        var anchors = string.Concat(charts.Select((_, i) =>
            $"""<xdr:twoCellAnchor><xdr:from><xdr:col>{2 + i}</xdr:col><xdr:row>4</xdr:row></xdr:from><xdr:to><xdr:col>{3 + i}</xdr:col><xdr:row>16</xdr:row></xdr:to><xdr:graphicFrame><xdr:nvGraphicFramePr><xdr:cNvPr id="{i + 2}" name="Chart {i + 1}"/></xdr:nvGraphicFramePr><a:graphic><a:graphicData><c:chart r:id="rId{i + 1}"/></a:graphicData></a:graphic></xdr:graphicFrame></xdr:twoCellAnchor>"""));
        Write("xl/drawings/drawing1.xml", $"""<xdr:wsDr xmlns:xdr="http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing" xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" xmlns:c="{ChartNs}" xmlns:r="{rel}">{anchors}</xdr:wsDr>""");
        Write("xl/drawings/_rels/drawing1.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">""" +
            string.Concat(charts.Select((_, i) => $"""<Relationship Id="rId{i + 1}" Type="{rel}/chart" Target="../charts/chart{i + 1}.xml"/>""")) + "</Relationships>");
        // Chart i + 1 goes to xl/charts/chart(i + 1).xml, the target that rId(i + 1) names in the
        // drawing relationships.
        for (var i = 0; i < charts.Length; i++) Write($"xl/charts/chart{i + 1}.xml", charts[i]);
        Write("xl/worksheets/_rels/sheet1.xml.rels", $"""<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rIdDrawing" Type="{rel}/drawing" Target="../drawings/drawing1.xml"/></Relationships>""");
        var sheetXml = XDocument.Parse(Read("xl/worksheets/sheet1.xml"));
        // The drawing element takes the sheet's own namespace, and its id attribute is in the
        // relationships namespace so it resolves to rIdDrawing. Without it the drawing and its
        // charts are tied to no sheet.
        sheetXml.Root!.Add(new XElement(sheetXml.Root.Name.Namespace + "drawing", new XAttribute(XNamespace.Get(rel) + "id", "rIdDrawing")));
        Write("xl/worksheets/sheet1.xml", sheetXml.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        var types = XDocument.Parse(Read("[Content_Types].xml"));
        XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
        // The package lists a content type for each part, and the drawing and the four charts are
        // given theirs here.
        types.Root!.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/drawings/drawing1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.drawing+xml")));
        for (var i = 0; i < charts.Length; i++)
            types.Root.Add(new XElement(ct + "Override", new XAttribute("PartName", $"/xl/charts/chart{i + 1}.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.drawingml.chart+xml")));
        Write("[Content_Types].xml", types.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
        return path;
    }

    [Fact]
    public void Charts_are_found_with_title_type_and_anchor()
    {
        var charts = ChartReader.ReadCharts(MakeWorkbook());
        // Where no chart title is set, the frame names Chart 2 to Chart 4 stand as display names.
        // The chart type follows the plot element, so barChart gives Bar, scatterChart gives
        // Scatter, and so on.
        Assert.Equal([("Sales Title", "Bar", "C5"), ("Chart 2", "Scatter", "D5"), ("Chart 3", "Pie", "E5"), ("Chart 4", "Line", "F5")],
            charts.Select(c => (c.DisplayName, c.ChartType, c.Anchor)));
        Assert.All(charts, c => Assert.Equal("Sales", c.SheetName));
    }

    [Fact]
    public void Chart_data_reads_titles_series_and_categories()
    {
        var workbook = MakeWorkbook();
        var bar = ChartSvgExporter.LoadChartData(workbook, "xl/charts/chart1.xml");
        Assert.Equal("Sales Title", bar.Title);
        // The bar series has no tx element, so it is named by its position as Series 1.
        Assert.Equal("Series 1", Assert.Single(bar.Series).Name);
        // Index 2 has no cached point and cell A4 is empty, so March reads as an empty category
        // and a null value rather than being dropped.
        Assert.Equal(["Jan", "Feb", "", "Apr"], bar.Categories);
        Assert.Equal([5.0, 7.0, null, 9.0], bar.Series[0].Values);

        var scatter = ChartSvgExporter.LoadChartData(workbook, "xl/charts/chart2.xml");
        // A scatter chart's x values stand as categories, written as text. The missing second x
        // value becomes an empty string, while all three y values remain.
        Assert.Equal(["10", "", "30"], scatter.Categories);
        Assert.Equal([1.0, 2.0, 3.0], scatter.Series[0].Values);
    }

    [Fact]
    public void Rendered_charts_draw_one_slice_pies_and_small_ranges()
    {
        var workbook = MakeWorkbook();
        var pie = ChartSvgExporter.RenderChartFile(workbook, "xl/charts/chart3.xml");
        var slice = System.Text.RegularExpressions.Regex.Match(pie, "<path d=\"([^\"]+)\"").Groups[1].Value;
        // A single slice spans the whole circle. An SVG arc whose end point equals its start point
        // draws nothing, so the one-slice path must not be the arc from 300,100 back to itself.
        Assert.Contains(" A ", slice);
        Assert.DoesNotContain("M 300 250 L 300 100 A 150 150 0 1 0 300 100 Z", pie);

        // The line chart spans 0 to 0.5: its points use the axis the ticks label, 0 at the bottom (404).
        var line = ChartSvgExporter.RenderChartFile(workbook, "xl/charts/chart4.xml");
        // The 0 tick label sits at y 408, just below the axis line, with font size 12.
        Assert.Contains("font-size=\"12\">0<", line[line.IndexOf("y=\"408\"", StringComparison.Ordinal)..]);
        // Traced: the plot runs from y 404 at 0 up to y 28 at the axis top of 0.5, a span of 376.
        // So 0.2 sits at 404 - 0.2 / 0.5 × 376 = 253.6 and 0.5 sits at 28, with x spread from 74
        // to 912.
        Assert.Contains("points=\"74,253.6 912,28\"", line);
        Assert.Contains("<title>Chart Review</title>", line);
    }
}
