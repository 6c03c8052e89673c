using System;
using DataSourceExplorer.Plugin.Extended;

namespace DataSourceExplorer.Plugin.Extended;

/// <summary>
/// Registers the placeholder type <see cref="DataSourceType.Other"/>, recognised by its connection-string prefix.
/// Browse and query behaviour is inherited from <see cref="PlaceholderConnector"/>.
/// </summary>
public sealed class OtherConnector : PlaceholderConnector
{
    /// <summary>
    /// This must agree with the type checked in CanHandle.
    /// </summary>
    protected override DataSourceType Handles => DataSourceType.Other;

    public override string Name => "DataSourceExplorer.Plugin.Extended.OtherConnector";

    public override bool CanHandle(DataSourceType type, string connectionString)
        => type == DataSourceType.Other
           && !string.IsNullOrWhiteSpace(connectionString)
           && connectionString.TrimStart().StartsWith("other://", StringComparison.OrdinalIgnoreCase);
}
