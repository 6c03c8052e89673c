using AppUpdates;

namespace DataSourceExplorer.Views;

/// <summary>One release in the Settings window's update list, with its labels already localized.</summary>
internal sealed class DseReleaseCenterItem
{
    public required ReleaseEntry Release { get; init; }
    public string Version { get; init; } = string.Empty;
    public string PublishedLabel { get; init; } = string.Empty;
    public string ReleaseNotes { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;
    public string ActionLabel { get; init; } = string.Empty;
    public bool IsCurrent { get; init; }
    public bool IsLatest { get; init; }
    public bool IsPreferred { get; init; }
}
