/*
 * Describes one generated deployable artifact for display. It checks the files on disk to decide
 * whether the artifact can be run and whether a runtime manager can be opened, and it picks the
 * run button's localized label to match. The checks run on every property read, so they reflect
 * the file system at that moment.
 */
using System;
using System.IO;
using System.Windows;
using ResourceStrings = Localization.ResourceStrings;

namespace DataSourceExplorer;

public sealed class DeployableGenerationArtifactViewModel : ViewModelBase
{
    public string DisplayName { get; init; } = string.Empty;

    public string OutputPath { get; init; } = string.Empty;

    public string LaunchPath { get; init; }

    public string ManagerPath { get; init; }

    public bool CanRunNow => IsLaunchable(LaunchPath);

    public bool CanOpenRuntimeManager => IsLaunchable(ManagerPath);

    public Visibility RuntimeManagerVisibility => CanOpenRuntimeManager ? Visibility.Visible : Visibility.Collapsed;

    public string RunActionLabel => CanOpenRuntimeManager
        ? LocalizationManager.Instance[ResourceStrings.Ue()]
        : LocalizationManager.Instance[ResourceStrings.UE()];

    /// <summary>
    /// A path qualifies only if it is non-blank, exists as a file, and ends with one of three
    /// suffixes compared case-insensitively.
    /// </summary>
    private static bool IsLaunchable(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        return path.EndsWith(ResourceStrings.UF(), StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(ResourceStrings.Uf(), StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(ResourceStrings.UG(), StringComparison.OrdinalIgnoreCase);
    }
}
