/*
 * Writes a DataTable's header and rows as CSV, or the whole table as one sheet of a new Excel
 * workbook.
 */
using System.Data;
using System.Text;
using ClosedXML.Excel;

namespace DataSourceExplorer.Services;

/// <summary>Writes a table to a CSV file (RFC 4180 quoting, UTF-8) or to one sheet of an Excel workbook.</summary>
public static class TabularExport
{
    public static void WriteCsv(DataTable table, string path)
    {
        // Formats with the invariant culture, so 1.5 stays "1.5". A value is quoted only when it
        // holds a comma, quote, CR or LF, with inner quotes doubled: a"b becomes "a""b".
        static string Quote(object? value)
        {
            var text = value is null or DBNull ? string.Empty : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            return text.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        var csv = new StringBuilder();
        csv.AppendLine(string.Join(",", table.Columns.Cast<DataColumn>().Select(column => Quote(column.ColumnName))));
        foreach (DataRow row in table.Rows)
            csv.AppendLine(string.Join(",", row.ItemArray.Select(Quote)));
        // The encoding writes a byte order mark, and the whole text is built in memory before it
        // is written.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
    }

    public static void WriteXlsx(DataTable table, string path, string sheetName)
    {
        using var workbook = new XLWorkbook();
        // Adds the table with its column names as the header row.
        workbook.Worksheets.Add(table, sheetName);
        workbook.SaveAs(path);
    }
}
