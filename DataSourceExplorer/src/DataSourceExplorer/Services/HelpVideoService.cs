/*
 * Finds a tutorial video for a help topic in a Videos folder below the help root, with one
 * subfolder per language. GetTutorial maps the culture to one or two folder names, the full
 * culture name first and then the two-letter language. It returns the first folder that holds
 * "<topic>.mp4", along with the matching .txt transcript and .vtt captions when those files exist.
 * A blank topic, or no matching video, gives null.
 */
using System;
using System.Globalization;
using System.IO;

namespace DataSourceExplorer.Services;

/// <summary>
/// Locates locally supplied help and training videos.
/// </summary>
public sealed class HelpVideoService
{
    private readonly string _videoRootFolder;

    public HelpVideoService(string helpRootFolder)
    {
        // A blank root is rejected at once, so every later path is built from a real folder name.
        if (string.IsNullOrWhiteSpace(helpRootFolder))
        {
            throw new ArgumentException("The help root folder is required.", nameof(helpRootFolder));
        }

        _videoRootFolder = Path.Combine(helpRootFolder, "Videos");
    }

    /// <summary>The local folder expected to contain help videos.</summary>
    public string VideoRootFolder => _videoRootFolder;

    /// <summary>
    /// Returns a tutorial for the current topic and language, trying the full culture name
    /// before the two-letter language name.
    /// </summary>
    public HelpVideoTutorial? GetTutorial(string topicId, CultureInfo culture)
    {
        if (string.IsNullOrWhiteSpace(topicId))
        {
            return null;
        }

        // Examples: "pt-BR" tries "pt-BR" and then "pt"; "fr-CA" tries only "fr", because both of
        // its names map to that folder.
        foreach (string language in GetLanguageCandidates(culture))
        {
            string languageFolder = Path.Combine(_videoRootFolder, language);
            string videoPath = Path.Combine(languageFolder, $"{topicId}.mp4");
            if (File.Exists(videoPath))
            {
                string transcriptPath = Path.Combine(languageFolder, $"{topicId}.txt");
                string captionsPath = Path.Combine(languageFolder, $"{topicId}.vtt");
                // The transcript text stays empty when the file is missing or cannot be read.
                string transcript = string.Empty;
                try
                {
                    if (File.Exists(transcriptPath))
                    {
                        transcript = File.ReadAllText(transcriptPath).Trim();
                    }
                }
                catch
                {
                    // A missing or locked optional transcript should not prevent video playback.
                }

                // TranscriptPath is filled whenever the file exists, even if reading it failed. So
                // a tutorial can carry a transcript path with empty Transcript text.
                return new HelpVideoTutorial(
                    topicId,
                    language,
                    videoPath,
                    File.Exists(transcriptPath) ? transcriptPath : null,
                    File.Exists(captionsPath) ? captionsPath : null,
                    transcript);
            }
        }

        return null;
    }

    private static string[] GetLanguageCandidates(CultureInfo culture)
    {
        string resolved = ResolveLanguageFolder(culture.Name);
        string twoLetter = ResolveLanguageFolder(culture.TwoLetterISOLanguageName);
        // Identical folder names are collapsed so the same folder is not probed twice.
        return string.Equals(resolved, twoLetter, StringComparison.OrdinalIgnoreCase)
            ? [resolved]
            : [resolved, twoLetter];
    }

    /// <summary>
    /// Known languages collapse to one folder by prefix: "de-AT" and "de" both become "de", while
    /// "pt-BR" keeps its region. A blank name becomes "en", and any other name, such as "ja-JP", is
    /// used unchanged.
    /// </summary>
    private static string ResolveLanguageFolder(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return "en";
        }

        if (language.StartsWith("pt-BR", StringComparison.OrdinalIgnoreCase))
        {
            return "pt-BR";
        }

        if (language.StartsWith("es", StringComparison.OrdinalIgnoreCase))
        {
            return "es";
        }

        if (language.StartsWith("fr", StringComparison.OrdinalIgnoreCase))
        {
            return "fr";
        }

        if (language.StartsWith("it", StringComparison.OrdinalIgnoreCase))
        {
            return "it";
        }

        if (language.StartsWith("de", StringComparison.OrdinalIgnoreCase))
        {
            return "de";
        }

        if (language.StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            return "en";
        }

        return language;
    }
}

/// <summary>Describes one locally discovered tutorial video.</summary>
public sealed record HelpVideoTutorial(
    string TopicId,
    string LanguageFolder,
    string VideoPath,
    string? TranscriptPath,
    string? CaptionsPath,
    string Transcript);

/// <summary>Carries the path of a tutorial video to play.</summary>
public sealed class HelpVideoPlaybackRequestedEventArgs(string videoPath) : EventArgs
{
    public string VideoPath { get; } = videoPath;
}
