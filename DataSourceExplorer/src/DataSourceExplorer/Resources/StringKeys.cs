/*
 * Each constant holds the resource key of one text in the guided help, and the key is the
 * constant's own name.
 */
namespace DataSourceExplorer.Resources;

/// <summary>Keys of the guided help's texts in the app's string resources.</summary>
public static class StringKeys
{
    /// <summary>
    /// Because of nameof, renaming a constant also changes its value, and so the key that is looked
    /// up in the resources.
    /// </summary>
    public const string GuidedHelpTitle = nameof(GuidedHelpTitle);
    public const string GuidedHelpNoTargets = nameof(GuidedHelpNoTargets);
    public const string GuidedHelpTourIntro = nameof(GuidedHelpTourIntro);
    public const string GuidedHelpProgress = nameof(GuidedHelpProgress);
    public const string GuidedHelpCurrentElement = nameof(GuidedHelpCurrentElement);
    public const string GuidedHelpPrevious = nameof(GuidedHelpPrevious);
    public const string GuidedHelpNext = nameof(GuidedHelpNext);
    public const string GuidedHelpClose = nameof(GuidedHelpClose);
    public const string HelpTopic = nameof(HelpTopic);
}
