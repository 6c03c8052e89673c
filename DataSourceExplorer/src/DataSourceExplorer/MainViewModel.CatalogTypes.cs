namespace DataSourceExplorer;

/// <summary>The main view model's catalog, output and row-detail types.</summary>
public sealed partial class MainViewModel
{
    /// <summary>Identifies one table of one source: the key of catalog selections and column lists.</summary>
    public sealed record TableKey(DataSourceType DataSourceType, string DataSourceName, string TableKind, string Schema, string Name);

    /// <summary>One field chosen into the data catalog, with what the source says of it.</summary>
    public sealed class DataCatalogEntry
    {
        public string DataSourceType { get; set; } = string.Empty;
        public string DataSourceName { get; set; } = string.Empty;
        public string TableOrDocument { get; set; } = string.Empty;
        public string SelectedFieldOrDocument { get; set; } = string.Empty;
        public TableKey Key { get; set; } = new(default, string.Empty, string.Empty, string.Empty, string.Empty);
        public string FieldName { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public bool IsNullable { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsForeignKey { get; set; }
        /// <summary>"Table.Column" the field refers to, or empty.</summary>
        public string References { get; set; } = string.Empty;
    }

    /// <summary>One row of the catalog's schema view.</summary>
    public sealed class CatalogSchemaEntry
    {
        public string DataSourceType { get; set; } = string.Empty;
        public string DataSourceName { get; set; } = string.Empty;
        public string TableOrDocument { get; set; } = string.Empty;
        public string SelectedFieldOrDocument { get; set; } = string.Empty;
    }

    /// <summary>A column of the output data grid: shown or hidden, and its place.</summary>
    public sealed class OutputDataColumnConfig : ViewModelBase
    {
        private bool _isVisible;
        private int _order;

        public string Key { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;

        public bool IsVisible
        {
            get => _isVisible;
            set => Set(ref _isVisible, value);
        }

        public int Order
        {
            get => _order;
            set => Set(ref _order, value);
        }
    }

    /// <summary>One field of the selected preview row.</summary>
    public sealed class RowFieldItem
    {
        public string Field { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
