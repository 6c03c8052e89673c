/*
 * Tests the AI advisor's offline pieces. The first is the draft output targets built from a fixed
 * three-source analysis by two non-public static methods of AiAdvisorViewModel, which the tests
 * reach through reflection. The second is the narrative the agent parses out of a model's text
 * reply. The third is the AiProviderClient endpoint and model-list handling, driven by a canned
 * HTTP handler that answers every request with the same 200 reply, so no model server is
 * contacted. Key names, suffix and prefix come from Res methods and are used as they stand.
 */
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using DataSourceExplorer.AI;
using Res = Localization.ResourceStrings;

namespace DataSourceExplorer.App.Tests;

/// <summary>The advisor's draft targets and its AI narrative, past the AI licence check the window makes.</summary>
public class AiAdvisorTests
{
    /// <summary>
    /// CRM and Shop hold overlapping customer objects (score 0.9), so a flat draft merges them,
    /// while Sales overlaps with nothing. Only CRM marks a primary key, id, and only CRM has dotted
    /// fields, which normalization splits into a child table.
    /// </summary>
    private static AiAnalysisResult Analysis()
    {
        AiSourceProfile Source(string name, string obj, params (string Name, bool Key)[] fields)
        {
            var source = new AiSourceProfile { SourceName = name, SourceType = DataSourceType.FileSystem };
            source.Objects.Add(new AiObjectProfile { Name = obj, Kind = "Table", Fields = fields.Select(f => new AiFieldProfile { Name = f.Name, DataType = "text", IsPrimaryKey = f.Key }).ToList() });
            return source;
        }
        return new AiAnalysisResult
        {
            Sources =
            [
                Source("CRM", "customers", ("id", true), ("name", false), ("address.city", false), ("address.zip", false)),
                Source("Shop", "customer", ("id", false), ("name", false)),
                Source("Sales", "orders", ("order_id", false), ("customer_id", false))
            ],
            Overlaps = [new AiOverlapFinding { SourceA = "CRM", ObjectA = "customers", SourceB = "Shop", ObjectB = "customer", Score = 0.9 }]
        };
    }

    /// <summary>
    /// Calls a non-public static method of AiAdvisorViewModel by name. If that method is renamed or
    /// made an instance method, GetMethod returns null and the null-forgiving operator lets the
    /// call fail with a NullReferenceException. The args must match the method's parameters in
    /// order and type, or Invoke throws.
    /// </summary>
    private static List<OutputTargetDefinition> Draft(string method, params object[] args)
        => (List<OutputTargetDefinition>)typeof(AiAdvisorViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void Draft_targets_merge_overlapping_objects_and_normalize_nested_fields_into_child_tables()
    {
        var destination = new AiDestinationRecommendation { Rank = 1, TargetSystem = PlatformNames.SqlServer };

        // The merged customers object carries CRM's four fields plus Shop's two, 4 + 2 = 6
        // mappings. orders stays a separate object because no overlap names it.
        var flat = Assert.Single(Draft("BuildDraftTargets", Analysis(), destination));
        Assert.Equal(["customers", "orders"], flat.Objects.Select(o => o.Name));
        Assert.Equal(6, flat.Objects[0].Mappings.Count);
        Assert.Equal(["CRM", "Shop"], flat.Objects[0].Mappings.Select(m => m.DataSourceName).Distinct());

        // With ThreeNF, address.city and address.zip leave customers for a customers_address
        // child. The child gets a customers_id column that points back at the parent key id, many
        // rows to one customer.
        var normalized = Assert.Single(Draft("BuildNormalizedDraftTargets", Analysis(), destination, NormalizationMode.ThreeNF));
        Assert.Equal(NormalizationMode.ThreeNF, normalized.NormalizationMode);
        var child = Assert.Single(normalized.Objects, o => o.Name == "customers_address");
        Assert.Equal(["customers_id", "city", "zip"], child.Mappings.Select(m => m.TargetField));
        var relationship = Assert.Single(normalized.Relationships);
        Assert.Equal(("customers_address", "customers_id", "customers", "id", RelationshipCardinality.ManyToOne),
            (relationship.FromObject, relationship.FromField, relationship.ToObject, relationship.ToField, relationship.Cardinality));
    }

    /// <summary>
    /// The provider's request content type and reply keys are hidden strings (README), so no model
    /// server can answer here; the reply a model gives is read as the agent reads it.
    /// </summary>
    [Fact]
    public void A_provider_reply_is_read_into_the_narrative()
    {
        // The JSON is found inside a fenced block after leading prose. A migrationSteps given as
        // one string arrives as a one-element list, and a missing destinationReasoning arrives as
        // an empty one.
        var narrative = AiDataIntelligenceAgent.ParseNarrative("Here it is:\n```json\n{\"executiveSummary\":\"Merge the customer tables.\",\"risks\":[\"Duplicate ids\"],\"migrationSteps\":\"Load CRM first\"}\n```");

        Assert.Equal("Merge the customer tables.", narrative.ExecutiveSummary);
        Assert.Equal(["Duplicate ids"], narrative.Risks);
        Assert.Equal(["Load CRM first"], narrative.MigrationSteps);
        Assert.Empty(narrative.DestinationReasoning);
        // Text with no JSON at all is kept whole as the executive summary.
        Assert.Equal("No JSON today.", AiDataIntelligenceAgent.ParseNarrative("No JSON today.").ExecutiveSummary);
    }

    /// <summary>
    /// A provider stands here as a handler giving one reply, keyed as the client reads it. A completion
    /// cannot be sent here: the request's content type is a hidden string (README).
    /// </summary>
    [Fact]
    public async Task The_endpoint_suffix_and_the_model_prefix_are_cut_whole()
    {
        // A base URL that already ends in the suffix Res.SV() returns must give the same endpoint
        // as the bare base, so the suffix is not appended a second time.
        Assert.Equal(AiProviderClient.BuildEndpoint(AiProviderKind.OpenAI, "http://localhost/v1"), AiProviderClient.BuildEndpoint(AiProviderKind.OpenAI, "http://localhost/v1" + Res.SV()));

        // The model-list reply has one entry whose name is the Res.ahO() prefix followed by flash.
        // ListModelsAsync must return flash alone, with the prefix cut off.
        var reply = new JsonObject { [Res.ahz()] = new JsonArray(new JsonObject { [Res.IH()] = Res.ahO() + "flash" }) };
        var agent = new AiDataIntelligenceAgent(new AiProviderClient(new HttpClient(new Provider(reply.ToJsonString()))));
        var gemini = new AiProviderConnection { Provider = AiProviderKind.GoogleGemini, Endpoint = "http://localhost", ApiKey = "key" };
        Assert.Equal(["flash"], await agent.ListModelsAsync(gemini));
    }

    /// <summary>
    /// Ignores the request entirely and returns the same reply with status 200 every time it is
    /// called.
    /// </summary>
    private sealed class Provider(string reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply) });
    }
}
