/*
 * Two thin wrappers pin the AI provider to Ollama. On every call they build a connection from the
 * given endpoint and model, then forward it with the remaining arguments, unchanged, to a
 * provider-neutral agent. The wrappers hold no state beyond that one agent.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DataSourceExplorer.AI
{
    public sealed class OllamaDataIntelligenceAgent
    {
        private readonly AiDataIntelligenceAgent _agent;

        /// <summary>
        /// The optional HttpClient goes straight into the AiProviderClient that this wrapper's
        /// single agent uses.
        /// </summary>
        public OllamaDataIntelligenceAgent(HttpClient? httpClient = null)
        {
            _agent = new AiDataIntelligenceAgent(new AiProviderClient(httpClient));
        }

        public Task<(bool Success, string Message)> TestAsync(string endpoint, string model, CancellationToken cancellationToken = default)
        {
            // A fresh connection is built on each call, so one instance can target different
            // endpoints or models across calls.
            return _agent.TestAsync(new AiProviderConnection { Provider = AiProviderKind.Ollama, Endpoint = endpoint, Model = model }, cancellationToken);
        }

        public Task<AiNarrativeResult> EnhanceAsync(AiAnalysisResult deterministicResult, string endpoint, string model, string? responseLanguage, CancellationToken cancellationToken = default)
        {
            return _agent.EnhanceAsync(deterministicResult, new AiProviderConnection { Provider = AiProviderKind.Ollama, Endpoint = endpoint, Model = model }, responseLanguage, cancellationToken);
        }
    }

    public sealed class OllamaHelpAgent
    {
        private readonly AiHelpAgent _agent;

        public OllamaHelpAgent(HttpClient? httpClient = null)
        {
            _agent = new AiHelpAgent(new AiProviderClient(httpClient));
        }

        /// <summary>
        /// The question, help context and language are passed through untouched.
        /// </summary>
        public Task<string> AskAsync(string endpoint, string model, string question, string helpContext, string? responseLanguage, CancellationToken cancellationToken = default)
        {
            return _agent.AskAsync(new AiProviderConnection { Provider = AiProviderKind.Ollama, Endpoint = endpoint, Model = model }, question, helpContext, responseLanguage, cancellationToken);
        }
    }
}
