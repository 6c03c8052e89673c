using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DataSourceExplorer.Services;

/// <summary>
/// The help topics: HelpContent/{language}/{topic}.md beside the program, in the interface's
/// language when there is a translation, else in English.
/// </summary>
public sealed class HelpContentService
{
    public const string WelcomeTopicId = "welcome";
    public const string FirstUseTopicId = "first-use";
    public const string ConnectTopicId = "connect";
    public const string SmartBrowseTopicId = "smart-browse";
    public const string QueryTopicId = "query";
    public const string MainframeTopicId = "mainframe";
    public const string CommandsTopicId = "commands";
    public const string ShortcutsTopicId = "shortcuts";
    public const string TroubleshootingTopicId = "troubleshooting";
    public const string InstallationTopicId = "installation";
    public const string LognRnDsNichtGefundenTopicId = "data-source-not-found";
    public const string CompliancePrivacyTopicId = "compliance-privacy";
    public const string WhatsNewTopicId = "whats-new";

    public string HelpRootFolder { get; } = Path.Combine(AppContext.BaseDirectory, "HelpContent");

    /// <summary>The topic's file in the culture's folder, then the two-letter folder, then English.</summary>
    private string? GetTopicFilePath(string topicId, CultureInfo culture)
    {
        foreach (var language in new[] { culture.Name, culture.TwoLetterISOLanguageName, "en" })
        {
            if (string.IsNullOrWhiteSpace(language)) continue;
            var path = Path.Combine(HelpRootFolder, language, topicId + ".md");
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>The topic's Markdown, or empty when no language holds it.</summary>
    public string LoadTopicMarkdown(string topicId, CultureInfo culture)
    {
        var path = GetTopicFilePath(topicId, culture);
        return path is null ? string.Empty : File.ReadAllText(path);
    }

    /// <summary>The first level-one heading, or empty.</summary>
    public static string ExtractTitle(string? markdown) =>
        (markdown ?? string.Empty).Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("# ", StringComparison.Ordinal))?[2..].Trim() ?? string.Empty;

    /// <summary>The Markdown as text to read aloud: no code blocks, markup, link targets or table rules.</summary>
    public static string ToNarrationText(string? markdown)
    {
        var text = Regex.Replace(markdown ?? string.Empty, @"```.*?```", " ", RegexOptions.Singleline);
        text = Regex.Replace(text, @"!?\[([^\]]*)\]\([^)]*\)", "$1");
        text = Regex.Replace(text, @"^[ \t]*(#{1,6}|[-*+]|\d+\.|>)[ \t]+", string.Empty, RegexOptions.Multiline);
        text = Regex.Replace(text, @"^\s*\|?[\s:|-]+\|?\s*$", string.Empty, RegexOptions.Multiline);
        text = Regex.Replace(text, @"[`*_|]", " ");
        return Regex.Replace(text, @"[ \t]+", " ").Replace(" \n", "\n").Trim();
    }
}

/// <summary>One help topic that answers a support question.</summary>
public sealed class HelpSearchHit
{
    public string TopicId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    /// <summary>The paragraph that matched best.</summary>
    public string Excerpt { get; init; } = string.Empty;
    public int Score { get; init; }
    internal string Markdown { get; init; } = string.Empty;
}

/// <summary>Searches the shipped help topics for the support chat.</summary>
public sealed class SupportHelpSearchService
{
    private readonly HelpContentService _content = new();

    /// <summary>
    /// Scores every topic by the question's words (a title match counts three times a body match);
    /// the topic the chat was opened from wins ties.
    /// </summary>
    public IReadOnlyList<HelpSearchHit> Search(string query, CultureInfo culture, string? contextTopicId, int maxResults)
    {
        var terms = Regex.Split(query ?? string.Empty, @"\W+")
            .Where(term => term.Length > 2)
            .Select(term => term.ToLowerInvariant())
            .Distinct()
            .ToList();
        if (terms.Count == 0) return Array.Empty<HelpSearchHit>();

        var topicIds = new[] { "en", culture.TwoLetterISOLanguageName, culture.Name }
            .Select(language => Path.Combine(_content.HelpRootFolder, language))
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*.md"))
            .Select(Path.GetFileNameWithoutExtension)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        var hits = new List<HelpSearchHit>();
        foreach (var topicId in topicIds)
        {
            var markdown = _content.LoadTopicMarkdown(topicId!, culture);
            var title = HelpContentService.ExtractTitle(markdown);
            var paragraphs = HelpContentService.ToNarrationText(markdown).Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var best = paragraphs.Select(p => (Text: p, Score: terms.Count(t => p.Contains(t, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(p => p.Score).FirstOrDefault();
            var score = terms.Sum(t => (title.Contains(t, StringComparison.OrdinalIgnoreCase) ? 3 : 0) + (markdown.Contains(t, StringComparison.OrdinalIgnoreCase) ? 1 : 0));
            if (score == 0) continue;
            hits.Add(new HelpSearchHit
            {
                TopicId = topicId!,
                Title = string.IsNullOrWhiteSpace(title) ? topicId! : title,
                Excerpt = best.Score > 0 ? (best.Text.Length > 240 ? best.Text[..240] + "…" : best.Text) : string.Empty,
                Score = score,
                Markdown = markdown
            });
        }

        return hits
            .OrderByDescending(hit => hit.Score)
            .ThenByDescending(hit => string.Equals(hit.TopicId, contextTopicId, StringComparison.OrdinalIgnoreCase))
            .ThenBy(hit => hit.TopicId, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, maxResults))
            .ToList();
    }

    /// <summary>The hits' topics as the context an AI answer may draw on, each cut to 2000 characters.</summary>
    public string BuildAiContext(IReadOnlyList<HelpSearchHit> hits) =>
        string.Join("\n\n", hits.Select(hit => "## " + hit.Title + "\n" + (hit.Markdown.Length > 2000 ? hit.Markdown[..2000] : hit.Markdown)));
}

/// <summary>The help topic F1 opens when nothing focused names one.</summary>
public static class HelpRouter
{
    public static class TopicIds
    {
        public const string Index = HelpContentService.WelcomeTopicId;
    }
}
