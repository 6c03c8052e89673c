namespace AppUpdates
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Chart read from a workbook chart part, with its categories and series.
    /// </summary>
    internal sealed class ChartDefinition
    {
        /// <summary>
        /// Gets the chart title or a caller-provided fallback.
        /// </summary>
        public string Title { get; init; } = Localization.ResourceStrings.IT();

        /// <summary>
        /// Gets the normalized DataSourceExplorer chart type.
        /// </summary>
        public string ChartType { get; init; } = Localization.ResourceStrings.If();

        /// <summary>
        /// Gets the workbook sheet name.
        /// </summary>
        public string SheetName { get; init; } = string.Empty;

        /// <summary>
        /// Gets the workbook path.
        /// </summary>
        public string WorkbookPath { get; init; } = string.Empty;

        /// <summary>
        /// Gets the xlsx chart part relative path.
        /// </summary>
        public string ChartPartPath { get; init; } = string.Empty;

        /// <summary>
        /// Gets category labels.
        /// </summary>
        public IReadOnlyList<string> Categories { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Gets chart series.
        /// </summary>
        public IReadOnlyList<ChartSeries> Series { get; init; } = Array.Empty<ChartSeries>();

        /// <summary>
        /// Gets an optional source note.
        /// </summary>
        public string Note { get; init; } = Localization.ResourceStrings.It();
    }

    /// <summary>
    /// Numeric chart series read from an xlsx chart part.
    /// </summary>
    internal sealed class ChartSeries
    {
        /// <summary>
        /// Gets the series name.
        /// </summary>
        public required string Name { get; init; }

        /// <summary>
        /// Gets series values.
        /// </summary>
        public required IReadOnlyList<double?> Values { get; init; }
    }
}
