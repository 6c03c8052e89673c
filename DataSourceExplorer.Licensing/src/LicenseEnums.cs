namespace DataSourceExplorer.Licensing;

/// <summary>
/// The payload JSON has no enum converter, so these are signed as numbers: never reorder or
/// renumber a member.
/// </summary>
public enum LicenseEdition
{
    Standard = 0,
    Ai = 1
}

/// <summary>
/// Zero is not a runtime: Verify treats a default required runtime as "any", so Windows must not be
/// the default value.
/// </summary>
public enum LicenseRuntime
{
    Unspecified = 0,
    Windows = 1,
    Container = 2,
    Both = 3
}

public enum LicenseKind
{
    Temporary = 0,
    Permanent = 1
}

public enum LicenseRuntimeState
{
    Normal,
    WarningWindow,
    Expired
}

public static class ProductConstants
{
    /// <summary>
    /// Verify compares the payload's product with this value ordinally.
    /// </summary>
    public const string ProductName = "DataSourceExplorer";
}
