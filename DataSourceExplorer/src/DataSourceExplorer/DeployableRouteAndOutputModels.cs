using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using DataSourceExplorer.Contracts;
using DataSourceExplorer.Engine;


namespace DataSourceExplorer
{
    #region Deployable Generator Output Models
    /// <summary>
    /// A Destination-Object-level route: maps source fields into a single destination object.
    /// </summary>
    public sealed class DeployableDestinationObjectRouteDefinition
    {
        /// <summary>Stable DataSource Id of the selected output-object target.</summary>
        public string SourceTargetId { get; set; } = string.Empty;

        /// <summary>DataSource name of the selected output-object target.</summary>
        public string SourceTargetName { get; set; } = string.Empty;

        /// <summary>DataSource DatabaseSystem of the selected output-object target.</summary>
        public string SourceTargetSystem { get; set; } = string.Empty;

        /// <summary>Physical destination object or staging table name produced by the route.</summary>
        public string DestinationObjectName { get; set; } = string.Empty;

        /// <summary>Logical destination object type.</summary>
        public string DestinationObjectType { get; set; } = string.Empty;

        /// <summary>Field routes assigned to the destination object.</summary>
        public List<DeployableDestinationFieldRouteDefinition> Mappings { get; set; } = new();

        /// <summary>Creates an independent copy.</summary>
        public DeployableDestinationObjectRouteDefinition DeepClone()
        {
            // Each field route is cloned through its own DeepClone and collected into a new list,
            // so adding, removing or editing mappings on the copy never touches the original
            // route. The string properties can be assigned directly because strings are immutable.
            // A null Mappings list would throw here, so the list must stay non-null; it starts out
            // as an empty list.
            return new DeployableDestinationObjectRouteDefinition
            {
                SourceTargetId = SourceTargetId,
                SourceTargetName = SourceTargetName,
                SourceTargetSystem = SourceTargetSystem,
                DestinationObjectName = DestinationObjectName,
                DestinationObjectType = DestinationObjectType,
                Mappings = Mappings.Select(mapping => mapping.DeepClone()).ToList()
            };
        }
    }

    /// <summary>
    /// One destination field inside a Deployable output object.
    /// </summary>
    public sealed class DeployableDestinationFieldRouteDefinition
    {
        /// <summary>Source-system identifier that drives field discovery.</summary>
        public string DataSourceType { get; set; } = string.Empty;

        /// <summary>Configured DataSource name whose metadata was queried.</summary>
        public string DataSourceName { get; set; } = string.Empty;

        /// <summary>Schema (or source-specific namespace) of the source object the field was discovered on.</summary>
        public string SourceSchema { get; set; } = string.Empty;

        /// <summary>Table, View or file kind of the source object.</summary>
        public string SourceTableKind { get; set; } = ListTableType.Tables.ToString();

        /// <summary>Source object name (table, view, file) the field was discovered on.</summary>
        public string SourceObject { get; set; } = string.Empty;

        /// <summary>Source field name.</summary>
        public string SourceField { get; set; } = string.Empty;

        /// <summary>Destination field name emitted on the output object.</summary>
        public string DestinationField { get; set; } = string.Empty;

        /// <summary>Resolved database data-type name.</summary>
        public string DataType { get; set; } = string.Empty;

        /// <summary>Whether the resolved destination type is nullable.</summary>
        public bool IsNullable { get; set; }

        /// <summary>Whether the source field is a primary key.</summary>
        public bool IsPrimaryKey { get; set; }

        /// <summary>Whether the source field is a foreign key.</summary>
        public bool IsForeignKey { get; set; }

        /// <summary>Original source constraint reference.</summary>
        public string References { get; set; } = string.Empty;

        /// <summary>Creates an independent copy of this mapping specification.</summary>
        public DeployableDestinationFieldRouteDefinition DeepClone()
        {
            // MemberwiseClone is a full copy here only because every field is a string or bool;
            // strings are immutable, so sharing them is harmless. Adding a mutable reference-type
            // property (a list, a nested object) would make the copy share it with the original,
            // and that member would then need to be copied explicitly here.
            return (DeployableDestinationFieldRouteDefinition)MemberwiseClone();
        }
    }

    /// <summary>
    /// Preview of one sheet inside a generated output file.
    /// </summary>
    public sealed class DeployableOutputSheetViewModel : ViewModelBase
    {
        /// <summary>Sheet name as it will appear in the generated file.</summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>Underlying data table view.</summary>
        public DataView View { get; init; } = new DataTable().DefaultView;

        /// <summary>Count of rows the preview contains.</summary>
        public int RowCount { get; init; }

        /// <summary>True when the sheet has data and can be displayed.</summary>
        public bool HasData => View?.Table != null && View.Table.Columns.Count > 0;

        /// <summary>Localized caption shown above the data grid.</summary>
        public string RowCountText => string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationManager.Instance["Main.Deployable.RowCountFormat"], RowCount);
    }

    /// <summary>
    /// Preview card for one generated Deployable output file.
    /// </summary>
    public sealed class DeployableOutputFileViewModel : ViewModelBase
    {
        /// <summary>Visible file name.</summary>
        public string DisplayName { get; init; } = string.Empty;

        /// <summary>Logical output type.</summary>
        public string FileType { get; init; } = string.Empty;

        /// <summary>Full path to the generated file.</summary>
        public string FilePath { get; init; } = string.Empty;

        /// <summary>Localized human-readable file size.</summary>
        public string SizeText { get; init; } = string.Empty;

        /// <summary>Small human-readable preview string shown on the file card.</summary>
        public string PreviewText { get; init; } = string.Empty;

        /// <summary>Sheet-level previews.</summary>
        public ObservableCollection<DeployableOutputSheetViewModel> Sheets { get; } = new();
    }
    #endregion
}
