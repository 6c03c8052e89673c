/*
 * Sends a support question, together with the caller's help excerpts, to
 * AiProviderClient.CompleteAsync as plain text, with an optional answer language, and returns the
 * trimmed reply.
 */
namespace DataSourceExplorer.AI;

/// <summary>Answers a support question from the help excerpts the caller found for it.</summary>
public sealed class AiHelpAgent
{
    private readonly AiProviderClient _client;

    public AiHelpAgent(AiProviderClient? client = null)
    {
        _client = client ?? new AiProviderClient();
    }

    public async Task<string> AskAsync(AiProviderConnection connection, string question, string helpContext, string? responseLanguage, CancellationToken cancellationToken = default)
    {
        var system = "You answer questions about this data source explorer app using only the help excerpts you are given. "
            + "If they do not cover the question, say so. Keep the answer short and practical."
            + (string.IsNullOrWhiteSpace(responseLanguage) ? string.Empty : " Answer in " + responseLanguage + ".");
        // The user message holds the excerpts, a blank line, then the question, so the system rule
        // to rely only on the excerpts points at the text above the question.
        var user = "Help excerpts:" + Environment.NewLine + helpContext + Environment.NewLine + Environment.NewLine + "Question: " + question;
        // Plain text is requested here, not JSON, and the answer is capped at 800 tokens.
        var answer = await _client.CompleteAsync(connection, system, user, requestJson: false, maxOutputTokens: 800, cancellationToken).ConfigureAwait(false);
        return answer.Trim();
    }
}
