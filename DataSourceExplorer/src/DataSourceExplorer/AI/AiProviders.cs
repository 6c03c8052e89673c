namespace DataSourceExplorer.AI;

/// <summary>The AI providers AiProviderClient talks to. Local is a model server on this PC that speaks the Ollama API.</summary>
public enum AiProviderKind
{
    Local,
    Ollama,
    OpenAI,
    AzureOpenAI,
    Anthropic,
    GoogleGemini,
    OpenAICompatible
}

/// <summary>Where and how to reach one provider for one call.</summary>
public sealed class AiProviderConnection
{
    public AiProviderKind Provider { get; init; }
    public string Endpoint { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string? ApiKey { get; init; }
}

public sealed class AiProviderOption
{
    public AiProviderKind Kind { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>Used when the user leaves the endpoint blank.</summary>
    public string DefaultEndpoint { get; init; } = string.Empty;
    public bool RequiresApiKey { get; init; }
    /// <summary>The environment variable a key may come from instead of the key saved on this PC.</summary>
    public string EnvironmentVariable { get; init; } = string.Empty;
    /// <summary>True when a non-local endpoint sends the analysis off this PC.</summary>
    public bool IsOnline { get; init; }

    public override string ToString() => DisplayName;
}

public static class AiProviderCatalog
{
    public static IReadOnlyList<AiProviderOption> Options { get; } =
    [
        new() { Kind = AiProviderKind.Local, DisplayName = "Local model", DefaultEndpoint = "http://localhost:11434", IsOnline = true },
        new() { Kind = AiProviderKind.Ollama, DisplayName = "Ollama", DefaultEndpoint = "http://localhost:11434", EnvironmentVariable = "OLLAMA_API_KEY", IsOnline = true },
        new() { Kind = AiProviderKind.OpenAI, DisplayName = "OpenAI", DefaultEndpoint = "https://api.openai.com", RequiresApiKey = true, EnvironmentVariable = "OPENAI_API_KEY", IsOnline = true },
        new() { Kind = AiProviderKind.AzureOpenAI, DisplayName = "Azure OpenAI", RequiresApiKey = true, EnvironmentVariable = "AZURE_OPENAI_API_KEY", IsOnline = true },
        new() { Kind = AiProviderKind.Anthropic, DisplayName = "Anthropic", DefaultEndpoint = "https://api.anthropic.com", RequiresApiKey = true, EnvironmentVariable = "ANTHROPIC_API_KEY", IsOnline = true },
        new() { Kind = AiProviderKind.GoogleGemini, DisplayName = "Google Gemini", DefaultEndpoint = "https://generativelanguage.googleapis.com", RequiresApiKey = true, EnvironmentVariable = "GEMINI_API_KEY", IsOnline = true },
        new() { Kind = AiProviderKind.OpenAICompatible, DisplayName = "OpenAI-compatible", DefaultEndpoint = "http://localhost:1234", EnvironmentVariable = "OPENAI_COMPATIBLE_API_KEY", IsOnline = true }
    ];

    public static AiProviderOption Get(AiProviderKind kind) => Options.FirstOrDefault(o => o.Kind == kind) ?? Options[0];

    public static string GetApiKeyEnvironmentVariable(AiProviderKind kind) => Get(kind).EnvironmentVariable;
}
