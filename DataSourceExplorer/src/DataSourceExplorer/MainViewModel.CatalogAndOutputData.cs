/*
 * Turns the per-table field selections in catalogSelections into DataCatalogEntries rows and
 * exports them to CSV or Excel. Each row is enriched with column metadata from columnInfoByTable.
 * It also keeps the output grid's column list, whose Order values stay contiguous so the move
 * commands can find neighbours. Every mutation ends by raising CanExecuteChanged on the affected
 * commands, and nearly every method logs exceptions instead of throwing. The remaining helpers
 * build a change signature of the selections, restore selections from catalog rows, summarise
 * fields, format cell values and pick sample queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DataSourceExplorer.Contracts;
using DataSourceExplorer.Licensing;
using DataSourceExplorer.Services;
using DataSourceExplorer.Views;
using Microsoft.Win32;
using ClosedXML.Excel;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Re-evaluates the catalog commands' enabled state and tells bindings that
    /// HasDataCatalogEntries and StatusText may have changed; a failure here is logged, not thrown,
    /// so a rebuild never aborts on notification errors.
    /// </summary>
    private void RaiseDataCatalogCommandsChanged()
    {
        try
        {
            (ExportDataCatalogCsvCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ExportDataCatalogExcelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (RemoveSelectedDataCatalogEntryCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ClearDataCatalogCommand as RelayCommand)?.RaiseCanExecuteChanged();
            Raise(nameof(HasDataCatalogEntries));
            Raise(nameof(StatusText));
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    /// <summary>
    /// Discards and recreates every catalog row: one row per selected field per table key, fields
    /// sorted with the default string comparer, so the grid order does not depend on HashSet order.
    /// </summary>
    private void BuildDataCatalogEntries()
    {
        try
        {
            DataCatalogEntries.Clear();

            foreach (var group in catalogSelections)
            {
                var key = group.Key;
                var selected = group.Value;
                var dsType = key.DataSourceType.ToString();
                var dsName = key.DataSourceName;
                // UI-friendly fallbacks: never break binding due to a null source/table value.
                var kind = key.TableKind ?? string.Empty;
                var name = key.Name ?? string.Empty;
                var schema = key.Schema ?? string.Empty;
                // The display label joins kind, schema and name; the blank fallbacks above keep
                // CombinePathParts from seeing null parts.
                var table = CombinePathParts(kind, schema, name);

                // Attach metadata (Type/Refs) from the captured table columns (if available).
                columnInfoByTable.TryGetValue(key, out var cols);

                foreach (var field in selected.OrderBy(x => x))
                {
                    ColumnInfo? col = null;
                    if (cols is not null)
                        col = cols.FirstOrDefault(c => string.Equals(c.Name, field, StringComparison.OrdinalIgnoreCase));

                    var refs = string.Empty;
                    if (col is not null)
                    {
                        // References reads "Orders.Id" when both parts are set, "Orders" when the
                        // column is blank, and stays empty when the table is blank even if
                        // IsForeignKey is true.
                        if (col.IsForeignKey || !string.IsNullOrWhiteSpace(col.ReferencesTable))
                        {
                            var rt = col.ReferencesTable ?? string.Empty;
                            var rc = col.ReferencesColumn ?? string.Empty;
                            refs = string.IsNullOrWhiteSpace(rt) ? "" : (string.IsNullOrWhiteSpace(rc) ? rt : rt + "." + rc);
                        }
                    }

                    // Key and FieldName carry the raw selection next to the display strings;
                    // RebuildSelectedFieldsFromCatalog reads them back to recreate
                    // catalogSelections.
                    DataCatalogEntries.Add(new DataCatalogEntry
                    {
                        DataSourceType = dsType,
                        DataSourceName = dsName,
                        TableOrDocument = table,
                        SelectedFieldOrDocument = field,

                        Key = key,
                        FieldName = field,
                        DataType = col?.DataType ?? string.Empty,
                        IsNullable = col?.IsNullable ?? false,
                        IsPrimaryKey = col?.IsPrimaryKey ?? false,
                        IsForeignKey = col?.IsForeignKey ?? false,
                        References = refs
                    });
                }
            }

            // Both command groups are refreshed only after the whole list is rebuilt, so
            // CanExecute sees the final row count.
            RaiseDataCatalogCommandsChanged();
            RaiseOutputCommandsChanged();
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    private void ExportDataCatalogCsv()
    {
        // With no rows the command does nothing, not even open a dialog.
        if (!HasDataCatalogEntries)
            return;

        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.Instance["Common.ExportCsv"],
            Filter = LocalizationManager.Instance["Common.FilterCsv"],
            FileName = "data_catalog.csv",
            AddExtension = true,
            DefaultExt = ".csv",
        };

        // ShowDialog returns a nullable bool; cancel or close gives false or null and exits
        // without writing.
        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // The table is built at click time, so the file reflects the current rows; on failure
            // StatusText keeps its old value and the user sees the exception message.
            TabularExport.WriteCsv(BuildCatalogTable(), dlg.FileName);
            StatusText = LocalizationManager.Instance["Common.Exported"];
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
            MessageBox.Show(ex.Message, LocalizationManager.Instance["Common.ExportErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExportDataCatalogExcel()
    {
        if (!HasDataCatalogEntries)
            return;

        var dlg = new SaveFileDialog
        {
            Title = LocalizationManager.Instance["Common.ExportExcel"],
            Filter = LocalizationManager.Instance["Common.FilterExcel"],
            FileName = "data_catalog.xlsx",
            AddExtension = true,
            DefaultExt = ".xlsx",
        };

        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // Same flow as the CSV export, with the sheet named "DataCatalog".
            TabularExport.WriteXlsx(BuildCatalogTable(), dlg.FileName, "DataCatalog");
            StatusText = LocalizationManager.Instance["Common.Exported"];
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
            MessageBox.Show(ex.Message, LocalizationManager.Instance["Common.ExportErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Recreates the six default output columns, all visible, with Order 0 to 5; the Key strings
    /// are what RefreshOutputColumnDisplayNames switches on, so they must stay in step.
    /// </summary>
    private void InitializeOutputDataColumns()
    {
        try
        {
            OutputDataColumns.Clear();

            OutputDataColumns.Add(new OutputDataColumnConfig { Key = "ColumnName", DisplayName = LocalizationManager.Instance["Output.Output.ColumnName"], IsVisible = true, Order = 0 });
            OutputDataColumns.Add(new OutputDataColumnConfig { Key = "Type", DisplayName = LocalizationManager.Instance["Output.Output.Type"], IsVisible = true, Order = 1 });
            OutputDataColumns.Add(new OutputDataColumnConfig { Key = "SourceName", DisplayName = LocalizationManager.Instance["Output.Output.SourceName"], IsVisible = true, Order = 2 });

            OutputDataColumns.Add(new OutputDataColumnConfig { Key = "Table", DisplayName = LocalizationManager.Instance["Output.Output.Table"], IsVisible = true, Order = 3 });
            OutputDataColumns.Add(new OutputDataColumnConfig { Key = "Row", DisplayName = LocalizationManager.Instance["Output.Output.Row"], IsVisible = true, Order = 4 });
            OutputDataColumns.Add(new OutputDataColumnConfig { Key = "Value", DisplayName = LocalizationManager.Instance["Output.Output.Value"], IsVisible = true, Order = 5 });

            // A column shown, hidden or moved (its check box, Show all / Hide all, the moves) changes what the
            // column commands can do.
            foreach (var column in OutputDataColumns)
                column.PropertyChanged += (_, _) => RaiseOutputCommandsChanged();

            // Selecting the first column gives the move commands a target right away.
            SelectedOutputDataColumn = OutputDataColumns.FirstOrDefault();
            RaiseOutputCommandsChanged();
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    /// <summary>
    /// Re-reads localized display names for the six known keys; any other key keeps its current
    /// name.
    /// </summary>
    private void RefreshOutputColumnDisplayNames()
    {
        try
        {
            foreach (var col in OutputDataColumns)
            {
                col.DisplayName = col.Key switch
                {
                    "ColumnName" => LocalizationManager.Instance["Output.Output.ColumnName"],
                    "Type" => LocalizationManager.Instance["Output.Output.Type"],
                    "SourceName" => LocalizationManager.Instance["Output.Output.SourceName"],
                    "Table" => LocalizationManager.Instance["Output.Output.Table"],
                    "Row" => LocalizationManager.Instance["Output.Output.Row"],
                    "Value" => LocalizationManager.Instance["Output.Output.Value"],
                    _ => col.DisplayName
                };
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    /// <summary>
    /// Both checks assume Order values run 0..Count-1 without gaps, which
    /// NormalizeOutputColumnOrder maintains after every move.
    /// </summary>
    private bool CanMoveOutputColumnUp =>
        SelectedOutputDataColumn is not null && OutputDataColumns.Count > 1 && SelectedOutputDataColumn.Order > 0;

    private bool CanMoveOutputColumnDown =>
        SelectedOutputDataColumn is not null && OutputDataColumns.Count > 1 && SelectedOutputDataColumn.Order < OutputDataColumns.Count - 1;

    /// <summary>
    /// Moves by swapping Order values, not by reordering the collection; a column at Order 3 trades
    /// with the one at Order 2.
    /// </summary>
    private void ShiftSelectedColumnUp()
    {
        try
        {
            var selected = SelectedOutputDataColumn;
            if (selected is null)
                return;

            // If the Orders had a gap, no neighbour is found and the move silently does nothing.
            var prev = OutputDataColumns.FirstOrDefault(x => x.Order == selected.Order - 1);
            if (prev is null)
                return;

            (prev.Order, selected.Order) = (selected.Order, prev.Order);

            // Enforce contiguous ordering to avoid unstable sorts.
            NormalizeOutputColumnOrder();
            // Re-raised because the selected column's new Order changes whether up or down is
            // still possible.
            RaiseOutputCommandsChanged();
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    private void ShiftSelectedColumnDown()
    {
        try
        {
            var selected = SelectedOutputDataColumn;
            if (selected is null)
                return;

            // Same swap as ShiftSelectedColumnUp, with the neighbour one position higher.
            var next = OutputDataColumns.FirstOrDefault(x => x.Order == selected.Order + 1);
            if (next is null)
                return;

            (next.Order, selected.Order) = (selected.Order, next.Order);

            // Enforce contiguous ordering to avoid unstable sorts.
            NormalizeOutputColumnOrder();
            // Re-raised because the selected column's new Order changes whether up or down is
            // still possible.
            RaiseOutputCommandsChanged();
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    /// <summary>
    /// Each IsVisible change fires PropertyChanged, and the handler from
    /// InitializeOutputDataColumns then refreshes the commands once per column.
    /// </summary>
    private void ShowAllOutputColumns()
    {
        try
        {
            foreach (var col in OutputDataColumns)
                col.IsVisible = true;
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    /// <summary>
    /// Like ShowAllOutputColumns, each change refreshes the commands through the per-column
    /// handler.
    /// </summary>
    private void HideAllOutputColumns()
    {
        try
        {
            foreach (var col in OutputDataColumns)
                col.IsVisible = false;
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    /// <summary>
    /// Renumbers Order to 0..n-1 in current Order, breaking ties by Key; Orders 0, 2, 2, 5 become
    /// 0, 1, 2, 3, with the two former 2s ordered by Key.
    /// </summary>
    public void NormalizeOutputColumnOrder()
    {
        try
        {
            var ordered = OutputDataColumns
                .OrderBy(x => x.Order)
                .ThenBy(x => x.Key)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
                ordered[i].Order = i;
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    /// <summary>
    /// Each export command is cast both ways because it may be either command type; only the
    /// matching cast is non-null, so exactly one raise takes effect.
    /// </summary>
    private void RaiseOutputCommandsChanged()
    {
        try
        {
            (MoveOutputColumnUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (MoveOutputColumnDownCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ShowAllOutputColumnsCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (HideAllOutputColumnsCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ExportOutputDataCsvCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ExportOutputDataCsvCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (ExportOutputDataExcelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ExportOutputDataExcelCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    /// <summary>
    /// Public entry point that only forwards force to LoadOutputDataAsync.
    /// </summary>
    public Task EnsureOutputDataLoadedAsync(bool force = false)
        => LoadOutputDataAsync(force);

    /// <summary>
    /// Builds a comparable snapshot of what is selected: "rev:" plus exportVersion, then one part
    /// per table joined by "|", e.g. "rev:3|SqlServer:Main::dbo:Orders[Id,Total". Changing
    /// exportVersion or any selection changes the string.
    /// </summary>
    private string BuildDataSignature()
    {
        var parts = new List<string>
        {
            $"rev:{exportVersion}",
        };

        // Sorting keys and fields makes the result independent of dictionary and set order, so the
        // same selection always yields the same signature.
        foreach (var group in catalogSelections
                     .OrderBy(x => x.Key.DataSourceType)
                     .ThenBy(x => x.Key.DataSourceName)
                     .ThenBy(x => x.Key.Schema)
                     .ThenBy(x => x.Key.Name))
        {
            var k = group.Key;
            var fields = group.Value.OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
            parts.Add($"{k.DataSourceType}:{k.DataSourceName}:{k.TableKind}:{k.Schema}:{k.Name}[{string.Join(',', fields)}");
        }

        return string.Join("|", parts);
    }

    /// <summary>
    /// Runs only when catalogSelections is empty and catalog rows exist, recreating the selections
    /// from each row's Key and FieldName.
    /// </summary>
    private void RebuildSelectedFieldsFromCatalog()
    {
        if (catalogSelections.Count > 0)
            return;

        if (DataCatalogEntries.Count == 0)
            return;

        try
        {
            foreach (var e in DataCatalogEntries)
            {
                if (e is null)
                    continue;

                var key = e.Key;
                var field = e.FieldName;
                // Null rows and blank field names are skipped, so they never create an empty
                // entry.
                if (string.IsNullOrWhiteSpace(field))
                    continue;

                if (!catalogSelections.TryGetValue(key, out var set))
                {
                    // The case-insensitive set collapses "Id" and "ID" into one selection.
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    catalogSelections[key] = set;
                }

                set.Add(field);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
        }
    }

    /// <summary>
    /// Appends one six-value row, so t must have six columns in this order. Five fields a to e
    /// summarise as "a,b,c (+2 " followed by the localized "more" text, since the invariant list
    /// separator is ",".
    /// </summary>
    private static void AddTableSummaryRow(DataTable t, IReadOnlyList<string> fields, string dsType, string dsLabel, string query)
    {
        var fieldSummary = fields.Count switch
        {
            0 => LocalizationManager.Instance["Common.None"],
            1 => fields[0],
            <= 3 => string.Join(CultureInfo.InvariantCulture.TextInfo.ListSeparator, fields),
            _ => string.Join(CultureInfo.InvariantCulture.TextInfo.ListSeparator, fields.Take(3)) + $" (+{fields.Count - 3} {LocalizationManager.Instance["Common.More"]})"
        };

        t.Rows.Add(
            fieldSummary,
            "-",
            dsType,
            dsLabel,
            LocalizationManager.Instance["Common.NotAvailable"],
            query);
    }

    /// <summary>
    /// True only for a non-null table with exactly one column named Value, Message or Error,
    /// ignoring case.
    /// </summary>
    private static bool HasSingleNameColumn(DataTable t)
    {
        if (t is null)
            return false;

        if (t.Columns.Count != 1)
            return false;

        var name = t.Columns[0].ColumnName ?? string.Empty;
        return name.Equals("Value", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Message", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Error", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the names from EnumerateConnectionLines in order and returns the first one present in
    /// byName. Blank and case-insensitive duplicate names are dropped first; whether a lookup
    /// ignores case depends on byName's own comparer.
    /// </summary>
    private static DataColumn? FindMatchingColumn(DataSourceType dsType, string? table, IReadOnlyDictionary<string, DataColumn> byName)
    {
        if (string.IsNullOrWhiteSpace(table) || byName.Count == 0)
            return null;

        var candidates = EnumerateConnectionLines(dsType, table!)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var c in candidates)
        {
            if (byName.TryGetValue(c, out var col))
                return col;
        }

        return null;
    }

    /// <summary>
    /// Gives culture-independent text: null and DBNull become empty and dates use the round-trip
    /// "o" format. Bytes become Base64, so {1,2,3} gives "AQID", and 1.5 prints as "1.5" under any
    /// UI culture.
    /// </summary>
    private static string FormatCellValue(object? value)
    {
        if (value is null || value == DBNull.Value)
            return string.Empty;

        if (value is DateTime dt)
            return dt.ToString("o", CultureInfo.InvariantCulture);

        if (value is DateTimeOffset dto)
            return dto.ToString("o", CultureInfo.InvariantCulture);

        if (value is byte[] bytes)
            return Convert.ToBase64String(bytes);

        // Keep deterministic formatting for most common types.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? value.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The remote connector also receives the source type and connection string; any other
    /// connector builds the query from the table alone.
    /// </summary>
    private static string GetSampleQueryFor(IDataSourceConnector connector, string connectionString, DataSourceType dsType, TableInfo? table)
    {
        if (connector is DataSourceExplorer.Services.RemoteDseConnector rdse)
            return rdse.GetSampleQuery(dsType, connectionString, table);

        // Local connectors: fall back to their normal behavior.
        return connector.GetSampleQuery(table);
    }

    /// <summary>
    /// A null table gets the connector's default query.
    /// </summary>
    private static string BuildSampleQuery(
        IDataSourceConnector connector,
        string connectionString,
        DataSourceType dsType,
        TableInfo? table,
        IReadOnlyList<ColumnInfo>? columns)
    {
        if (table is null)
            return GetSampleQueryFor(connector, connectionString, dsType, null);

        // SQL Server views get a plain SELECT *, with "]" doubled inside the brackets, so a]b
        // becomes [a]]b].
        if (dsType == DataSourceType.SqlServer)
        {
            var kind0 = table.Kind ?? string.Empty;
            if (kind0.IndexOf("View", StringComparison.OrdinalIgnoreCase) >= 0)
                return "SELECT * FROM [" + (table.Name ?? string.Empty).Replace("]", "]]") + "];";
        }

        // MySQL views are handled the same way, quoting with backticks and doubling any backtick
        // in the name.
        if (dsType == DataSourceType.MySql)
        {
            var kind0 = table.Kind ?? string.Empty;
            if (kind0.IndexOf("View", StringComparison.OrdinalIgnoreCase) >= 0)
                return "SELECT * FROM `" + (table.Name ?? string.Empty).Replace("`", "``") + "`;";
        }

        // Other tables go to BuildQualifiedName with the non-blank column names, in their given
        // order, and 100.
        var names = (columns ?? Array.Empty<ColumnInfo>())
            .Select(c => c.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();

        return BuildQualifiedName(connector, connectionString, dsType, table, names, 100);
    }
}
