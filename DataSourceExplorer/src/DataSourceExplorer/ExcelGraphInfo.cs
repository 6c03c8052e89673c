/*
 * Describes one chart found in a workbook sheet, with a multi-line summary built from whichever of
 * its fields are filled in.
 */
using System;
using System.Collections.Generic;

namespace DataSourceExplorer;

internal sealed class ExcelGraphInfo
{
    public required string Name { get; init; }
    public required string DisplayName { get; init; }
    public required string SheetName { get; init; }
    public string ChartType { get; init; } = "Chart";
    public string? Title { get; init; }
    public string? Anchor { get; init; }
    public string? ChartPartPath { get; init; } = "";

    /// <summary>
    /// Each non-blank field adds one "Label: value" line, always in the same order. ChartType
    /// defaults to "Chart", so a Type line appears unless it is set blank. ChartPartPath defaults
    /// to empty and is skipped. With only SheetName "Sales" set, the result is "Sheet: Sales" and
    /// "Type: Chart" on two lines. When every field is blank, the result is an empty string, not
    /// null.
    /// </summary>
    public string? Description
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(SheetName)) parts.Add($"Sheet: {SheetName}");
            if (!string.IsNullOrWhiteSpace(Title)) parts.Add($"Title: {Title}");
            if (!string.IsNullOrWhiteSpace(ChartType)) parts.Add($"Type: {ChartType}");
            if (!string.IsNullOrWhiteSpace(Anchor)) parts.Add($"Anchor: {Anchor}");
            if (!string.IsNullOrWhiteSpace(ChartPartPath)) parts.Add($"Part: {ChartPartPath}");
            return string.Join(Environment.NewLine, parts);
        }
    }
}
