/*
 * Holds an immutable key, display name and description for one relational normalization mode.
 * ToString returns the display name, so lists that show the object display that name.
 */
namespace DataSourceExplorer
{
    public sealed class RelationalNormalizationModeOption
    {
        public RelationalNormalizationModeOption(string key, string displayName, string description)
        {
            Key = key;
            DisplayName = displayName;
            Description = description;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public string Description { get; }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
