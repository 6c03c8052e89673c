namespace DataSourceExplorer;

/// <summary>Hosts, separators, node property keys and status tokens of the endpoint checks.</summary>
public static class KnownConstants
{
    public const string LocalHost = "localhost";
    public const string LocalHostIP = "127.0.0.1";
    public const string IPv6Loopback = "::1";
    public const string IPv6LP = "[::1]";
    /// <summary>SQL Server's name for the local machine.</summary>
    public const string LocalServerAlias = ".";
    public const string OpenBracket = "[";
    public const string CloseBracket = "]";
    public const string KeySeparator = "|";
    public const string Marker = "*";

    /// <summary>Scope properties of a discovery root (see MainViewModel's scope labelling).</summary>
    public const string TargetKindProperty = "scope.kind";
    public const string TargetHostProperty = "scope.target";

    /// <summary>Endpoint statuses, compared lower-cased: the tokens AppTextKeys.Connected/NotConnected and the rest.</summary>
    public const string EndpointStatusOnline = "connected";
    public const string EndpointStatusOffline = "notconnected";
    public const string EndpointStatusWarning = "warning";
    public const string EndpointStatusError = "error";

    public const string OutputTargetsChangedProperty = "HasOutputTargets";
    public const string ConfigureOutputTargetsFailed = "ConfigureOutputTargets";
    public const string ConfigureOutputTargetsContext = "Opening the output target composer failed.";

    // Localization keys.
    public const string AllDataSourcesLabelKey = "AllDataSources";
    public const string ConfigureOutputTargetsTitleKey = "ConfigureOutputTargetsTitle";
}
