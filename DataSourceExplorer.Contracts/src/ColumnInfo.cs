/*
 * Describes one table column: name, type, position and nullability are fixed at creation, while
 * key flags and the referenced table and column can be set later.
 */
namespace DataSourceExplorer
{
    public sealed class ColumnInfo
    {
        public required string Name { get; init; }
        public string DataType { get; init; } = "";
        public int?   Ordinal  { get; init; }
        public bool   IsNullable { get; init; }

        // Key flags
        public bool   IsPrimaryKey   { get; set; }
        public bool   IsForeignKey   { get; set; }
        // Helps with further navigation.
        public string? ReferencesTable  { get; set; }
        public string? ReferencesColumn { get; set; }
    }


}
