/*
 * Builds a plain-text outline of an AiAnalysisResult, sends it with a system instruction through
 * AiProviderClient.CompleteAsync, and turns the model's reply into an AiNarrativeResult. The JSON
 * keys named in the system text are the ones ParseNarrative reads, so a change on one side needs
 * the same change on the other. TestAsync and ListModelsAsync pass straight through to the same
 * client.
 */
using System.Text;
using System.Text.Json;

namespace DataSourceExplorer.AI;

/// <summary>
/// Asks the chosen provider for a narrative over an analysis the profiler already made. Only the
/// analysis's structure (names, types, scores) is sent, never row data.
/// </summary>
public sealed class AiDataIntelligenceAgent
{
    private readonly AiProviderClient _client;

    /// <summary>
    /// A null client yields a new AiProviderClient. The parameter has no default, so callers must
    /// pass null explicitly to get one.
    /// </summary>
    public AiDataIntelligenceAgent(AiProviderClient? client)
    {
        _client = client ?? new AiProviderClient();
    }

    public Task<(bool Success, string Message)> TestAsync(AiProviderConnection connection, CancellationToken cancellationToken = default)
        => _client.TestAsync(connection, cancellationToken);

    public Task<IReadOnlyList<string>> ListModelsAsync(AiProviderConnection connection, CancellationToken cancellationToken = default)
        => _client.ListModelsAsync(connection, cancellationToken);

    public async Task<AiNarrativeResult> EnhanceAsync(AiAnalysisResult result, AiProviderConnection connection, string? responseLanguage, CancellationToken cancellationToken = default)
    {
        // The language clause is added only for a non-blank responseLanguage, so "German" appends
        // " Write the text in German.".
        var system = "You are a data architect reviewing an inventory of data sources. Answer with one JSON object only, with the keys "
            + "executiveSummary (string), logicalModelReasoning (string), repetitionInsights, destinationReasoning, risks and migrationSteps "
            + "(arrays of short strings). Base every statement on the analysis you are given."
            + (string.IsNullOrWhiteSpace(responseLanguage) ? string.Empty : " Write the text in " + responseLanguage + ".");
        // JSON output is requested and the reply is capped at 2048 tokens. A reply cut off at the
        // cap may leave a slice that is not valid JSON, and ParseNarrative then keeps the whole
        // text as the summary.
        var reply = await _client.CompleteAsync(connection, system, BuildAnalysisPrompt(result), requestJson: true, maxOutputTokens: 2048, cancellationToken).ConfigureAwait(false);
        return ParseNarrative(reply);
    }

    private static string BuildAnalysisPrompt(AiAnalysisResult result)
    {
        var sb = new StringBuilder();
        // With 2 sources, 14 objects and 120 fields, this writes "Sources: 2, objects: 14, fields:
        // 120.".
        sb.AppendLine($"Sources: {result.SourceCount}, objects: {result.ObjectCount}, fields: {result.FieldCount}.");
        foreach (var source in result.Sources)
        {
            sb.AppendLine($"Source {source.SourceName} ({source.SourceType}){(string.IsNullOrWhiteSpace(source.ProfileNote) ? "" : ": " + source.ProfileNote)}");
            foreach (var obj in source.Objects)
                sb.AppendLine($"  {obj.Kind} {obj.QualifiedName}: " + string.Join(", ", obj.Fields.Select(f =>
                    f.Name + " " + f.DataType + (f.IsPrimaryKey ? " PK" : "") + (string.IsNullOrWhiteSpace(f.References) ? "" : " -> " + f.References))));
        }
        sb.AppendLine("Overlaps:");
        // Confirmed overlaps and candidates are sent as one list. Distinct drops entries that
        // compare equal under the type's default equality. :P0 prints scores as whole percentages
        // in the current culture, so 0.853 shows as 85%.
        foreach (var overlap in result.Overlaps.Concat(result.OverlapCandidates).Distinct())
            sb.AppendLine($"  {overlap.SourceA}.{overlap.ObjectA} ~ {overlap.SourceB}.{overlap.ObjectB} ({overlap.Score:P0}): {overlap.Reason}");
        sb.AppendLine($"Recommended model: {result.Architecture.LogicalModel} ({result.Architecture.Confidence:P0}). {result.Architecture.Reasoning}");
        foreach (var destination in result.Architecture.Destinations)
            sb.AppendLine($"  {destination.Rank}. {destination.TargetSystem} - {destination.Role} ({destination.Score:P0}): {destination.Reason}");
        sb.AppendLine("Migration steps:");
        foreach (var step in result.MigrationSteps)
            sb.AppendLine("  - " + step);
        return sb.ToString();
    }

    /// <summary>
    /// Reads the JSON object out of the reply (models often wrap it in prose or a code fence); a
    /// reply without one becomes the executive summary as it stands.
    /// </summary>
    internal static AiNarrativeResult ParseNarrative(string reply)
    {
        // Slicing from the first '{' to the last '}' strips any prose or code fence around the
        // object. For example, Here it is: {"risks":[]} Done. is parsed as {"risks":[]}.
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            try
            {
                using var document = JsonDocument.Parse(reply[start..(end + 1)]);
                var root = document.RootElement;
                return new AiNarrativeResult
                {
                    ExecutiveSummary = Text(root, "executiveSummary"),
                    LogicalModelReasoning = Text(root, "logicalModelReasoning"),
                    RepetitionInsights = List(root, "repetitionInsights"),
                    DestinationReasoning = List(root, "destinationReasoning"),
                    Risks = List(root, "risks"),
                    MigrationSteps = List(root, "migrationSteps")
                };
            }
            catch (JsonException)
            {
            }
        }
        // Reached when the reply has no '{' followed later by a '}', or when the slice is not
        // valid JSON.
        return new AiNarrativeResult { ExecutiveSummary = reply.Trim() };
    }

    /// <summary>
    /// A missing key or a value that is not a string, such as a number or null, gives an empty
    /// string rather than null.
    /// </summary>
    private static string Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : string.Empty;

    private static List<string> List(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return new();
        // Accepts a single string where an array was asked for, so "risks": "late data" becomes a
        // one-item list. Any other value that is not an array gives an empty list.
        if (value.ValueKind == JsonValueKind.String) return string.IsNullOrWhiteSpace(value.GetString()) ? new() : new() { value.GetString()!.Trim() };
        if (value.ValueKind != JsonValueKind.Array) return new();
        // Items that are not strings keep their raw JSON text, so 3 becomes "3" and an object
        // becomes its JSON. Blank items are dropped and the rest are trimmed.
        return value.EnumerateArray()
            .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item!.Trim())
            .ToList();
    }
}
