namespace DataSourceExplorer;

/// <summary>
/// Node property keys and status tokens of the explorer tree. A status token is also a
/// localization key: its value is its key in Localization/Strings.resx.
/// </summary>
public static class AppTextKeys
{
    /// <summary>Node property that marks a user-added (custom) source; its value is bool.TrueString.</summary>
    public const string IsCustom = nameof(IsCustom);
    public const string Connected = nameof(Connected);
    public const string NotConnected = nameof(NotConnected);
}
