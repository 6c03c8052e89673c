/*
 * Maps target-system names and object-type names to short badge labels and to coloured foreground
 * and background brushes for showing them. The label methods trim the input and compare it
 * case-insensitively against display spellings. The brush methods go through Normalize, which
 * drops every whitespace character, so the two can treat spacing differently. Unknown names get a
 * label built from their first letters and brushes taken from application resources, with built-in
 * colours when no resource is found. Nothing is cached, and every matched brush call creates a new
 * frozen brush.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DataSourceExplorer;

internal static class ComposerBadgePalette
{
    /// <summary>
    /// Only leading and trailing whitespace is removed, so inner spacing must match exactly. "SQL
    /// Server" gives "MS", but "SqlServer" falls through to the fallback and gives "SQ", while the
    /// brush methods still give it the SQL Server colours.
    /// </summary>
    public static string TargetSystemToBadge(string? targetSystem)
    {
        var normalized = (targetSystem ?? string.Empty).Trim();
        if (normalized.Equals("Oracle", StringComparison.OrdinalIgnoreCase)) return "OR";
        if (normalized.Equals("SQL Server", StringComparison.OrdinalIgnoreCase)) return "MS";
        if (normalized.Equals("PostgreSQL", StringComparison.OrdinalIgnoreCase)) return "PG";
        if (normalized.Equals("MongoDB", StringComparison.OrdinalIgnoreCase)) return "MG";
        if (normalized.Equals("DynamoDB", StringComparison.OrdinalIgnoreCase) || normalized.Equals("DynamoDb", StringComparison.OrdinalIgnoreCase)) return "DY";
        if (normalized.Equals("Couchbase", StringComparison.OrdinalIgnoreCase)) return "CB";
        if (normalized.Equals("CosmosDB", StringComparison.OrdinalIgnoreCase) || normalized.Equals("CosmosDb", StringComparison.OrdinalIgnoreCase)) return "CS";
        if (normalized.Equals("CouchDB", StringComparison.OrdinalIgnoreCase)) return "CD";
        if (normalized.Equals("Redis", StringComparison.OrdinalIgnoreCase)) return "RD";
        if (normalized.Equals("Cassandra", StringComparison.OrdinalIgnoreCase)) return "CA";
        if (normalized.Equals("InfluxDB", StringComparison.OrdinalIgnoreCase) || normalized.Equals("InfluxDb", StringComparison.OrdinalIgnoreCase)) return "IN";
        if (normalized.Equals("MySQL", StringComparison.OrdinalIgnoreCase)) return "MY";
        if (normalized.Equals("Excel", StringComparison.OrdinalIgnoreCase) || normalized.Equals("Excel File", StringComparison.OrdinalIgnoreCase)) return "XL";
        if (normalized.Equals("Access Database", StringComparison.OrdinalIgnoreCase)) return "AC";
        if (normalized.Equals("dBase File", StringComparison.OrdinalIgnoreCase)) return "DB";
        // Blank or null input gives "TG". Otherwise the first two characters are uppercased, so
        // "Snowflake" gives "SN", and a one-character name such as "x" gives "X".
        return string.IsNullOrWhiteSpace(normalized) ? "TG" : normalized.Length >= 2 ? normalized[..2].ToUpperInvariant() : normalized.ToUpperInvariant();
    }

    public static string ObjectTypeToBadge(string? objectType)
    {
        var normalized = (objectType ?? string.Empty).Trim();
        if (normalized.Equals("Table", StringComparison.OrdinalIgnoreCase)) return "T";
        if (normalized.Equals("Collection", StringComparison.OrdinalIgnoreCase)) return "C";
        // Collection and Container share the label "C", so only their brushes tell them apart.
        if (normalized.Equals("Container", StringComparison.OrdinalIgnoreCase)) return "C";
        if (normalized.Equals("Database", StringComparison.OrdinalIgnoreCase)) return "DB";
        if (normalized.Equals("Hash", StringComparison.OrdinalIgnoreCase)) return "H";
        if (normalized.Equals("Sheet", StringComparison.OrdinalIgnoreCase)) return "S";
        if (normalized.Equals("View", StringComparison.OrdinalIgnoreCase)) return "V";
        // The one-character range cannot fail here, because blank input has already returned "O";
        // "Index" gives "I".
        return string.IsNullOrWhiteSpace(normalized) ? "O" : normalized[..1].ToUpperInvariant();
    }

    /// <summary>
    /// Because Normalize strips all whitespace, "SQL Server", "sql server" and "SqlServer" all
    /// match "sqlserver", and "Excel File" matches "excelfile". Oracle and MySQL share one
    /// background and differ only in their text colour.
    /// </summary>
    public static Brush TargetSystemBackground(string? targetSystem)
    {
        var normalized = Normalize(targetSystem);
        return normalized switch
        {
            "oracle" => BrushFromRgb(255, 237, 213),
            "sqlserver" => BrushFromRgb(219, 234, 254),
            "postgresql" => BrushFromRgb(224, 242, 254),
            "mongodb" => BrushFromRgb(220, 252, 231),
            "dynamodb" => BrushFromRgb(254, 243, 199),
            "couchbase" => BrushFromRgb(255, 228, 230),
            "cosmosdb" => BrushFromRgb(237, 233, 254),
            "couchdb" => BrushFromRgb(252, 231, 243),
            "redis" => BrushFromRgb(254, 226, 226),
            "cassandra" => BrushFromRgb(243, 232, 255),
            "influxdb" => BrushFromRgb(207, 250, 254),
            "mysql" => BrushFromRgb(255, 237, 213),
            "excelfile" or "excel" => BrushFromRgb(220, 252, 231),
            "accessdatabase" => BrushFromRgb(243, 232, 255),
            "dbasefile" => BrushFromRgb(226, 232, 240),
            _ => ResolveBrush("BadgeBackgroundBrush", new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)))
        };
    }

    /// <summary>
    /// The keys here must stay in step with TargetSystemBackground, or a system ends up with a
    /// coloured background and default text, or the reverse.
    /// </summary>
    public static Brush TargetSystemForeground(string? targetSystem)
    {
        var normalized = Normalize(targetSystem);
        return normalized switch
        {
            "oracle" => BrushFromRgb(180, 83, 9),
            "sqlserver" => BrushFromRgb(29, 78, 216),
            "postgresql" => BrushFromRgb(3, 105, 161),
            "mongodb" => BrushFromRgb(22, 101, 52),
            "dynamodb" => BrushFromRgb(146, 64, 14),
            "couchbase" => BrushFromRgb(190, 24, 93),
            "cosmosdb" => BrushFromRgb(109, 40, 217),
            "couchdb" => BrushFromRgb(190, 24, 93),
            "redis" => BrushFromRgb(185, 28, 28),
            "cassandra" => BrushFromRgb(126, 34, 206),
            "influxdb" => BrushFromRgb(14, 116, 144),
            "mysql" => BrushFromRgb(194, 65, 12),
            "excelfile" or "excel" => BrushFromRgb(22, 101, 52),
            "accessdatabase" => BrushFromRgb(124, 58, 237),
            "dbasefile" => BrushFromRgb(51, 65, 85),
            _ => ResolveBrush("BadgeTextBrush", new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)))
        };
    }

    /// <summary>
    /// These keys are separate from the ObjectTypeToBadge checks, so a new object type needs an
    /// entry there and in both brush methods.
    /// </summary>
    public static Brush ObjectTypeBackground(string? objectType)
    {
        var normalized = Normalize(objectType);
        return normalized switch
        {
            "table" => BrushFromRgb(219, 234, 254),
            "sheet" => BrushFromRgb(220, 252, 231),
            "collection" => BrushFromRgb(243, 232, 255),
            "container" => BrushFromRgb(224, 231, 255),
            "database" => BrushFromRgb(254, 243, 199),
            "hash" => BrushFromRgb(254, 226, 226),
            "view" => BrushFromRgb(204, 251, 241),
            _ => ResolveBrush("BadgeBackgroundBrush", new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)))
        };
    }

    public static Brush ObjectTypeForeground(string? objectType)
    {
        var normalized = Normalize(objectType);
        return normalized switch
        {
            "table" => BrushFromRgb(29, 78, 216),
            "sheet" => BrushFromRgb(22, 101, 52),
            "collection" => BrushFromRgb(126, 34, 206),
            "container" => BrushFromRgb(67, 56, 202),
            "database" => BrushFromRgb(146, 64, 14),
            "hash" => BrushFromRgb(185, 28, 28),
            "view" => BrushFromRgb(15, 118, 110),
            _ => ResolveBrush("BadgeTextBrush", new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)))
        };
    }

    /// <summary>
    /// Removes every whitespace character, not just the ends, then lowercases with the invariant
    /// culture, so matching does not depend on the current locale.
    /// </summary>
    private static string Normalize(string? value)
        => new string((value ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray()).Trim().ToLowerInvariant();

    private static Brush BrushFromRgb(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, which spares WPF from tracking changes and lets the
        // brush be used off the thread that created it.
        brush.Freeze();
        return brush;
    }

    private static Brush ResolveBrush(string key, Brush fallback)
        => System.Windows.Application.Current?.TryFindResource(key) as Brush ?? fallback;
}
