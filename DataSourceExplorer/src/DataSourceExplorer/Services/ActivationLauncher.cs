namespace DataSourceExplorer.Services;

/// <summary>Command-line arguments that open the activation window at start even with a valid licence.</summary>
public static class ActivationLauncher
{
    public const string RegisterActivationArgument = "--register-activation";
    public const string ActivateArgument = "--activate";
}
