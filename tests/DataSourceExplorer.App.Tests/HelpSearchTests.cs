using System.Globalization;
using System.Reflection;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.App.Tests;

/// <summary>The help topics shipped beside the app, as the help center and the support chat read them.</summary>
public class HelpSearchTests
{
    [Fact]
    public void Every_help_center_topic_is_shipped_and_a_question_finds_its_topic()
    {
        var content = new HelpContentService();
        var topicIds = typeof(HelpContentService).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.Name.EndsWith("TopicId")).Select(f => (string)f.GetValue(null)!).ToList();
        Assert.Equal(13, topicIds.Count);
        Assert.All(topicIds, id => Assert.NotEmpty(HelpContentService.ExtractTitle(content.LoadTopicMarkdown(id, new CultureInfo("de-DE")))));

        var search = new SupportHelpSearchService();
        var hits = search.Search("How do I test the connection to my server?", new CultureInfo("en-US"), null, 5);

        Assert.Equal(HelpContentService.ConnectTopicId, hits[0].TopicId);
        Assert.Contains("connection", hits[0].Excerpt);
        Assert.InRange(hits.Count, 2, 5);
        Assert.StartsWith("## Connect to a data source", search.BuildAiContext(hits));
        // A topic's intro and the list after it are two paragraphs: the excerpt is the list that names the question.
        var stopped = search.Search("Is the service stopped?", new CultureInfo("en-US"), null, 5)[0];
        Assert.Equal(HelpContentService.LognRnDsNichtGefundenTopicId, stopped.TopicId);
        Assert.Contains("The service is stopped: start it", stopped.Excerpt);
        Assert.Empty(search.Search("?!", CultureInfo.InvariantCulture, null, 5));
    }
}
