/*
 * Holds the descriptive fields of one chart and builds a multi-line Description from them. Sheet,
 * title, type, anchor and part path are listed in that fixed order, and any that is null, empty or
 * whitespace is skipped.
 */
namespace AppUpdates;

internal sealed class ChartInfo
{
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    public required string SheetName { get; init; }
    public string Title { get; init; }
    public string ChartType { get; init; } = "";
    public string Anchor { get; init; }
    public string ChartPartPath { get; init; } = "";

    public string Description
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(SheetName))
            {
                parts.Add("Sheet: " + SheetName);
            }

            if (!string.IsNullOrWhiteSpace(Title))
            {
                parts.Add("Title: " + Title);
            }

            if (!string.IsNullOrWhiteSpace(ChartType))
            {
                parts.Add("Type: " + ChartType);
            }

            if (!string.IsNullOrWhiteSpace(Anchor))
            {
                parts.Add("Anchor: " + Anchor);
            }

            if (!string.IsNullOrWhiteSpace(ChartPartPath))
            {
                parts.Add("Part: " + ChartPartPath);
            }

            // Each present field becomes one labelled line. With only SheetName "Data" and
            // ChartType "bar" set, the result is "Sheet: Data", a newline, then "Type: bar".
            return string.Join(Environment.NewLine, parts);
        }
    }
}
