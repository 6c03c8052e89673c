/*
 * Sends chat-style completion and model-listing requests to several AI provider kinds over one
 * shared HttpClient. Each public call follows the same path: ValidateConnection checks the
 * endpoint, key and model, BuildEndpoint turns the configured endpoint into a base URI, and a
 * switch on the provider kind picks a provider-specific method. Those methods build a JSON
 * payload, add that provider's auth headers, send, and pass non-success responses to
 * EnsureSuccess, which throws with the API key masked in the body. For OpenAI and Gemini, a 404 or
 * 405 reply makes the client retry against a second request shape. The client keeps no state
 * between calls apart from the HttpClient.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Res = Localization.ResourceStrings;

namespace DataSourceExplorer.AI;

/// <summary>
/// Holds one HttpClient for its lifetime and keeps no per-request state, so one instance can serve
/// every provider kind.
/// </summary>
public sealed class AiProviderClient
{
    /// <summary>
    /// Either injected by the caller or created by the constructor with a three-minute timeout;
    /// every request method sends through it.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// An injected client is used exactly as given, so its timeout and handlers apply instead of
    /// the three-minute default.
    /// </summary>
    public AiProviderClient(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
    }

    /// <summary>
    /// Never throws: all failures, including validation errors, HTTP errors and cancellation, come
    /// back as (false, exception message).
    /// </summary>
    public async Task<(bool Ok, string Message)> TestAsync(
        AiProviderConnection connection,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs the same checks CompleteAsync runs, so a bad endpoint or missing key fails
            // before any network call.
            ValidateConnection(connection, requireModel: true);
            // Sends a real completion with a very small output budget of 24 tokens, which
            // CompleteAsync's clamp to 16..8192 leaves unchanged.
            var text = await CompleteAsync(
                connection,
                Res.aIB(),
                Res.aIb(),
                requestJson: false,
                maxOutputTokens: 24,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // A reply with only whitespace counts as failure even though the HTTP call succeeded;
            // the message is the catalog display name followed by a resource string.
            if (string.IsNullOrWhiteSpace(text))
                return (false, AiProviderCatalog.Get(connection.Provider).DisplayName + Res.aIC());
            // Picks one of three success messages: one when IsProviderReachable is false (for
            // example a loopback endpoint), one for OpenAI, and one for every other provider.
            var scope = !IsProviderReachable(connection.Provider, connection.Endpoint)
                ? Res.aIc()
                : connection.Provider == AiProviderKind.OpenAI
                    ? Res.aID()
                    : Res.aId();
            return (true, scope);
        }
        catch (Exception ex)
        {
            // A cancelled token also lands here and becomes a failed result instead of an
            // OperationCanceledException.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns a sorted, de-duplicated list of at most 500 model ids, or an empty array for a
    /// provider kind the switch does not handle.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(
        AiProviderConnection connection,
        CancellationToken cancellationToken = default)
    {
        // The model is not required here because a model list is what the caller is trying to
        // obtain.
        ValidateConnection(connection, requireModel: false);
        var baseUri = BuildEndpoint(connection.Provider, connection.Endpoint);
        // OpenAI and OpenAICompatible share one listing method with bearer false, and Azure uses
        // the same method with bearer true; Ollama and Local share the Ollama listing, which sends
        // no key.
        return connection.Provider switch
        {
            AiProviderKind.OpenAI => await ListOpenAICompatibleModelsAsync(baseUri, connection.ApiKey, bearer: false, cancellationToken).ConfigureAwait(false),
            AiProviderKind.AzureOpenAI => await ListOpenAICompatibleModelsAsync(baseUri, connection.ApiKey, bearer: true, cancellationToken).ConfigureAwait(false),
            AiProviderKind.Anthropic => await ListAnthropicModelsAsync(baseUri, connection.ApiKey, cancellationToken).ConfigureAwait(false),
            AiProviderKind.GoogleGemini => await ListGeminiModelsAsync(baseUri, connection.ApiKey, cancellationToken).ConfigureAwait(false),
            AiProviderKind.OpenAICompatible => await ListOpenAICompatibleModelsAsync(baseUri, connection.ApiKey, bearer: false, cancellationToken).ConfigureAwait(false),
            AiProviderKind.Ollama or AiProviderKind.Local => await ListOllamaModelsAsync(baseUri, cancellationToken).ConfigureAwait(false),
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Returns the model's reply text, trimmed; any HTTP failure or unexpected reply shape becomes
    /// an InvalidOperationException.
    /// </summary>
    public async Task<string> CompleteAsync(
        AiProviderConnection connection,
        string systemPrompt,
        string userPrompt,
        bool requestJson,
        int maxOutputTokens,
        CancellationToken cancellationToken = default)
    {
        ValidateConnection(connection, requireModel: true);
        // Keeps the token budget in 16..8192, so 5 becomes 16, 24 stays 24 and 20000 becomes 8192.
        maxOutputTokens = Math.Clamp(maxOutputTokens, 16, 8192);

        // requestJson only reaches the Gemini and Ollama paths; the other branches do not receive
        // it.
        var baseUri = BuildEndpoint(connection.Provider, connection.Endpoint);
        return connection.Provider switch
        {
            AiProviderKind.OpenAI => await CompleteOpenAIResponsesAsync(
                baseUri,
                connection.Model,
                connection.ApiKey,
                systemPrompt,
                userPrompt,
                maxOutputTokens,
                bearer: false,
                cancellationToken).ConfigureAwait(false),
            AiProviderKind.AzureOpenAI => await CompleteOpenAIResponsesAsync(
                baseUri,
                connection.Model,
                connection.ApiKey,
                systemPrompt,
                userPrompt,
                maxOutputTokens,
                bearer: true,
                cancellationToken).ConfigureAwait(false),
            AiProviderKind.Anthropic => await CompleteAnthropicAsync(
                baseUri,
                connection.Model,
                connection.ApiKey,
                systemPrompt,
                userPrompt,
                maxOutputTokens,
                cancellationToken).ConfigureAwait(false),
            AiProviderKind.GoogleGemini => await CompleteGeminiAsync(
                baseUri,
                connection.Model,
                connection.ApiKey,
                systemPrompt,
                userPrompt,
                requestJson,
                maxOutputTokens,
                cancellationToken).ConfigureAwait(false),
            AiProviderKind.OpenAICompatible => await CompleteOpenAIStyleAsync(
                baseUri,
                connection.Model,
                connection.ApiKey,
                systemPrompt,
                userPrompt,
                maxOutputTokens,
                bearer: false,
                cancellationToken).ConfigureAwait(false),
            AiProviderKind.Ollama or AiProviderKind.Local => await CompleteOllamaAsync(
                baseUri,
                connection.Model,
                systemPrompt,
                userPrompt,
                requestJson,
                cancellationToken).ConfigureAwait(false),
            _ => throw new InvalidOperationException(Res.ahl())
        };
    }

    /// <summary>
    /// Builds the base URI all request paths are resolved against. It falls back to the catalog
    /// default, checks the scheme, and fills in a default path for the hosted providers.
    /// </summary>
    internal static Uri BuildEndpoint(AiProviderKind provider, string? endpoint)
    {
        var option = AiProviderCatalog.Get(provider);
        // A null, empty or whitespace endpoint uses the provider's catalog default; otherwise
        // surrounding whitespace is removed.
        var value = string.IsNullOrWhiteSpace(endpoint) ? option.DefaultEndpoint : endpoint.Trim();
        value = value.TrimEnd('/');

        // Only for OpenAI, a trailing suffix is removed. This runs after the trailing slash trim, so
        // a value ending with that suffix and then a slash is also handled.
        if (provider == AiProviderKind.OpenAI && value.EndsWith(Res.SV(), StringComparison.OrdinalIgnoreCase))
            value = value[..^Res.SV().Length];

        // Relative or malformed values are rejected here with an InvalidOperationException, before
        // any request is built.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            throw new InvalidOperationException(Res.Sv());
        // A query string or fragment is rejected, since request paths are later appended to this
        // URI.
        if (!string.IsNullOrWhiteSpace(uri.Query) || !string.IsNullOrWhiteSpace(uri.Fragment))
            throw new InvalidOperationException(Res.SW());

        // Computed once and used by the scheme checks: plain HTTP is accepted only for
        // loopback-style hosts.
        var local = IsLocalEndpoint(uri);
        // OpenAI gets two distinct errors: one for a scheme that is neither http nor https, and
        // one for http on a non-local host. All other providers share one error for any non-https
        // non-local URI.
        if (provider == AiProviderKind.OpenAI)
        {
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException(Res.Sw());
            if (!local && uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException(Res.SX());
        }
        else if (uri.Scheme != Uri.UriSchemeHttps && !local)
        {
            throw new InvalidOperationException(Res.Sx());
        }

        // UriBuilder lets the path be replaced while scheme, host and port are kept.
        var builder = new UriBuilder(uri);
        var path = builder.Path.TrimEnd('/');
        // Only an empty path or a path equal to the separator resource is replaced with a default.
        // A custom path is kept, so a proxy prefix survives.
        switch (provider)
        {
            case AiProviderKind.OpenAI:
                if (string.IsNullOrWhiteSpace(path) || path == Res.IP())
                    path = Res.SY();
                break;
            // Azure also maps one specific path, compared case-insensitively, to its default path.
            case AiProviderKind.AzureOpenAI:
                if (string.IsNullOrWhiteSpace(path) || path == Res.IP())
                    path = Res.Sy();
                else if (path.Equals(Res.SZ(), StringComparison.OrdinalIgnoreCase))
                    path = Res.Sy();
                break;
            case AiProviderKind.Anthropic:
                if (string.IsNullOrWhiteSpace(path) || path == Res.IP())
                    path = Res.SY();
                break;
            case AiProviderKind.GoogleGemini:
                if (string.IsNullOrWhiteSpace(path) || path == Res.IP())
                    path = Res.SY();
                break;
        }

        // Trimming again and then appending Res.IP() means every base path ends the same way,
        // whether it was defaulted or supplied, before the request methods resolve relative paths
        // against it.
        builder.Path = path.TrimEnd('/') + Res.IP();
        return builder.Uri;
    }

    /// <summary>
    /// Counts a host as local if Uri.IsLoopback says so, if it matches one named host
    /// case-insensitively, or if it parses as a loopback IP address.
    /// </summary>
    internal static bool IsLocalEndpoint(Uri uri)
    {
        // Uri.IsLoopback covers "localhost" and loopback literals. The named-host comparison adds
        // one more host name.
        if (uri.IsLoopback || string.Equals(uri.Host, Res.KI(), StringComparison.OrdinalIgnoreCase))
            return true;
        return IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
    }

    /// <summary>
    /// Returns false instead of throwing when BuildEndpoint rejects the endpoint, so callers can
    /// use it on unvalidated input.
    /// </summary>
    internal static bool IsProviderReachable(AiProviderKind provider, string? endpoint)
    {
        try
        {
            // A local endpoint always yields false, whatever the provider's catalog entry says.
            if (IsLocalEndpoint(BuildEndpoint(provider, endpoint))) return false;
            // OpenAI is treated as reachable regardless of its catalog IsOnline flag; other
            // providers defer to the flag.
            return provider == AiProviderKind.OpenAI || AiProviderCatalog.Get(provider).IsOnline;
        }
        catch { return false; }
    }

    /// <summary>
    /// Throws InvalidOperationException on the first problem found, checking in this order:
    /// endpoint, API key, then model.
    /// </summary>
    private static void ValidateConnection(AiProviderConnection connection, bool requireModel)
    {
        // Called only for its validation exceptions; the URI it returns is discarded, and callers
        // rebuild it afterwards.
        BuildEndpoint(connection.Provider, connection.Endpoint);
        var option = AiProviderCatalog.Get(connection.Provider);
        // A missing key is an error only when the catalog marks the provider as needing one, so
        // Ollama-style providers pass with no key.
        if (option.RequiresApiKey && string.IsNullOrWhiteSpace(connection.ApiKey))
        {
            // Adds an environment-variable hint to the message only when the catalog names a
            // variable; otherwise the hint is empty.
            var hint = string.IsNullOrWhiteSpace(option.EnvironmentVariable)
                ? string.Empty
                : Res.Sz() + option.EnvironmentVariable + Res.dC();
            throw new InvalidOperationException(Res.sA() + option.DisplayName + Res.dC() + hint);
        }
        // TestAsync and CompleteAsync require a model, and ListModelsAsync does not.
        if (requireModel && string.IsNullOrWhiteSpace(connection.Model))
            throw new InvalidOperationException(Res.sa());
    }

    /// <summary>
    /// Reads the model array from the JSON root and takes each entry's name string; entries without
    /// a non-blank name are skipped.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListOllamaModelsAsync(Uri baseUri, CancellationToken cancellationToken)
    {
        // The body is read before the status check so EnsureSuccess can include it in the error.
        using var response = await _http.GetAsync(new Uri(baseUri, Res.aIa()), cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // An empty string is passed as the key, so nothing is masked in the error text for this
        // provider.
        EnsureSuccess(response, body, Res.Sm(), string.Empty);

        // A success response whose body is not JSON makes JsonDocument.Parse throw a
        // JsonException; a missing or non-array property yields an empty list.
        using var document = JsonDocument.Parse(body);
        var ids = new List<string>();
        if (document.RootElement.TryGetProperty(Res.ahz(), out var models) && models.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in models.EnumerateArray())
                if (item.TryGetProperty(Res.IH(), out var name) && !string.IsNullOrWhiteSpace(name.GetString()))
                    ids.Add(name.GetString()!);
        }
        return NormalizeModelList(ids);
    }

    /// <summary>
    /// Shared by OpenAI, Azure and OpenAI-compatible endpoints. It reads the id of each element in
    /// the root data array.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListOpenAICompatibleModelsAsync(
        Uri baseUri,
        string? apiKey,
        bool bearer,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, Res.ahz()));
        // The bearer flag chooses between the standard Authorization header and a raw named
        // header; with no key, no header is sent.
        AddAuthHeader(request, apiKey, bearer);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The provider label in any error depends on the bearer flag.
        EnsureSuccess(response, body, bearer ? Res.ahN() : Res.ahm(), apiKey);

        using var document = JsonDocument.Parse(body);
        var ids = new List<string>();
        if (document.RootElement.TryGetProperty(Res.aIA(), out var data) && data.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in data.EnumerateArray())
                if (item.TryGetProperty(Res.Ih(), out var id) && !string.IsNullOrWhiteSpace(id.GetString()))
                    ids.Add(id.GetString()!);
        }
        return NormalizeModelList(ids);
    }

    /// <summary>
    /// Same parsing as the OpenAI-compatible listing, but authenticated with the Anthropic-specific
    /// headers.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListAnthropicModelsAsync(
        Uri baseUri,
        string? apiKey,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, Res.ahz()));
        // AddAnthropicHeaders also adds a fixed second header on every Anthropic request.
        AddAnthropicHeaders(request, apiKey);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, body, Res.ahk(), apiKey);

        using var document = JsonDocument.Parse(body);
        var ids = new List<string>();
        if (document.RootElement.TryGetProperty(Res.aIA(), out var data) && data.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in data.EnumerateArray())
                if (item.TryGetProperty(Res.Ih(), out var id) && !string.IsNullOrWhiteSpace(id.GetString()))
                    ids.Add(id.GetString()!);
        }
        return NormalizeModelList(ids);
    }

    /// <summary>
    /// Gemini names can carry a prefix; it is removed here so the listed ids match what
    /// CompleteGeminiAsync expects.
    /// </summary>
    private async Task<IReadOnlyList<string>> ListGeminiModelsAsync(
        Uri baseUri,
        string? apiKey,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, Res.ahz()));
        // The key goes in a request header, not the URL, so it does not appear in the request URI.
        request.Headers.TryAddWithoutValidation(Res.ahr(), apiKey);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, body, Res.Ss(), apiKey);

        using var document = JsonDocument.Parse(body);
        var ids = new List<string>();
        if (document.RootElement.TryGetProperty(Res.ahz(), out var models) && models.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in models.EnumerateArray())
                if (item.TryGetProperty(Res.IH(), out var name) && !string.IsNullOrWhiteSpace(name.GetString()))
                {
                    var text = name.GetString()!;
                    // Prefix removal is case-insensitive; a name without the prefix is kept as is.
                    if (text.StartsWith(Res.ahO(), StringComparison.OrdinalIgnoreCase))
                        text = text[Res.ahO().Length..];
                    ids.Add(text);
                }
        }
        return NormalizeModelList(ids);
    }

    /// <summary>
    /// Sends both prompts as a two-message array. When requestJson is set, it adds one extra
    /// property to ask for JSON output.
    /// </summary>
    private async Task<string> CompleteOllamaAsync(
        Uri baseUri,
        string model,
        string systemPrompt,
        string userPrompt,
        bool requestJson,
        CancellationToken cancellationToken)
    {
        // Includes one property set to literal false next to the model and messages.
        var payload = new JsonObject
        {
            [Res.ahI()] = model.Trim(),
            [Res.ahw()] = false,
            [Res.ahj()] = new JsonArray(
                Message(Res.ahJ(), systemPrompt),
                Message(Res.ahK(), userPrompt))
        };
        // The extra property is added only on request, so plain-text calls send exactly the three
        // base properties.
        if (requestJson) payload[Res.ahX()] = Res.Cl();

        using var request = CreateJsonRequest(HttpMethod.Post, new Uri(baseUri, Res.ahx()), payload);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // No key is sent or masked for this provider, so an empty string is passed.
        EnsureSuccess(response, body, Res.Sm(), string.Empty);

        // Expects one message object at the root holding a content property; a null content gives
        // an empty string, and any other shape throws.
        using var document = JsonDocument.Parse(body);
        if (document.RootElement.TryGetProperty(Res.sE(), out var message) &&
            message.TryGetProperty(Res.sc(), out var content))
        {
            return content.GetString()?.Trim() ?? string.Empty;
        }
        throw new InvalidOperationException(Res.ahY());
    }

    /// <summary>
    /// Tries the first OpenAI request shape, with the system prompt as one property and the user
    /// prompt as another. If the server does not know that route, it falls back to
    /// CompleteOpenAIStyleAsync with the same arguments.
    /// </summary>
    private async Task<string> CompleteOpenAIResponsesAsync(
        Uri baseUri,
        string model,
        string? apiKey,
        string systemPrompt,
        string userPrompt,
        int maxOutputTokens,
        bool bearer,
        CancellationToken cancellationToken)
    {
        // The token limit is sent under a different property name than in the chat-style payload.
        var payload = new JsonObject
        {
            [Res.ahI()] = model.Trim(),
            [Res.ahy()] = systemPrompt,
            [Res.aho()] = userPrompt,
            [Res.ahq()] = maxOutputTokens
        };

        using var request = CreateJsonRequest(HttpMethod.Post, new Uri(baseUri, Res.ahZ()), payload);
        AddAuthHeader(request, apiKey, bearer);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // Only 404 and 405 trigger the fallback. Any other failure, such as 401 or 500, goes to
        // EnsureSuccess and throws without a retry.
        if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.MethodNotAllowed)
        {
            return await CompleteOpenAIStyleAsync(baseUri, model, apiKey, systemPrompt, userPrompt,
                maxOutputTokens, bearer, cancellationToken).ConfigureAwait(false);
        }

        // The non-bearer label here differs from the one used by the listing and chat-style
        // methods.
        EnsureSuccess(response, body, bearer ? Res.ahN() : Res.SO(), apiKey);
        return ParseResponseText(body);
    }

    /// <summary>
    /// Chat-style request used directly for OpenAI-compatible servers and as the fallback for the
    /// OpenAI and Azure route; it reads the first choice's message content.
    /// </summary>
    private async Task<string> CompleteOpenAIStyleAsync(
        Uri baseUri,
        string model,
        string? apiKey,
        string systemPrompt,
        string userPrompt,
        int maxOutputTokens,
        bool bearer,
        CancellationToken cancellationToken)
    {
        // The system and user prompts go as two role-tagged messages built by Message.
        var payload = new JsonObject
        {
            [Res.ahI()] = model.Trim(),
            [Res.ahj()] = new JsonArray(
                Message(Res.ahJ(), systemPrompt),
                Message(Res.ahK(), userPrompt)),
            [Res.ahi()] = maxOutputTokens
        };

        using var request = CreateJsonRequest(HttpMethod.Post, new Uri(baseUri, Res.ahM()), payload);
        AddAuthHeader(request, apiKey, bearer);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, body, bearer ? Res.ahN() : Res.ahm(), apiKey);

        using var document = JsonDocument.Parse(body);
        // Only the first element of the choices array is read; any later choices are ignored.
        if (document.RootElement.TryGetProperty(Res.sd(), out var choices) &&
            choices.ValueKind == JsonValueKind.Array &&
            choices.GetArrayLength() > 0)
        {
            var first = choices[0];
            if (first.TryGetProperty(Res.sE(), out var msg) &&
                msg.TryGetProperty(Res.sc(), out var content))
            {
                // A null content property gives an empty string instead of an exception, unlike a
                // missing property.
                return content.GetString()?.Trim() ?? string.Empty;
            }
        }
        throw new InvalidOperationException(Res.ahn());
    }

    /// <summary>
    /// Anthropic takes the system prompt as a top-level property, so the messages array holds only
    /// the user turn.
    /// </summary>
    private async Task<string> CompleteAnthropicAsync(
        Uri baseUri,
        string model,
        string? apiKey,
        string systemPrompt,
        string userPrompt,
        int maxOutputTokens,
        CancellationToken cancellationToken)
    {
        // The max-tokens property name matches the one in the chat-style payload.
        var payload = new JsonObject
        {
            [Res.ahI()] = model.Trim(),
            [Res.ahi()] = maxOutputTokens,
            [Res.ahJ()] = systemPrompt,
            [Res.ahj()] = new JsonArray(
                Message(Res.ahK(), userPrompt))
        };

        // The same resource string serves as the messages property name in the payload and as the
        // request path.
        using var request = CreateJsonRequest(HttpMethod.Post, new Uri(baseUri, Res.ahj()), payload);
        AddAnthropicHeaders(request, apiKey);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, body, Res.ahk(), apiKey);

        // Collects every non-blank text part of the content array in order. For example, parts "A"
        // and "B" become "A", a newline and "B".
        using var document = JsonDocument.Parse(body);
        if (document.RootElement.TryGetProperty(Res.sc(), out var content) &&
            content.ValueKind == JsonValueKind.Array)
        {
            var pieces = new List<string>();
            foreach (var part in content.EnumerateArray())
                if (part.TryGetProperty(Res.Cj(), out var text) && !string.IsNullOrWhiteSpace(text.GetString()))
                    pieces.Add(text.GetString()!);
            // A reply whose parts are all blank or have no text throws instead of returning an
            // empty string.
            if (pieces.Count > 0)
                return string.Join(Environment.NewLine, pieces).Trim();
        }
        throw new InvalidOperationException(Res.ahL());
    }

    /// <summary>
    /// Sends one request shape first and falls back to generateContent-style on 404 or 405. The
    /// model name is normalized once, so both attempts use the same name.
    /// </summary>
    private async Task<string> CompleteGeminiAsync(
        Uri baseUri,
        string model,
        string? apiKey,
        string systemPrompt,
        string userPrompt,
        bool requestJson,
        int maxOutputTokens,
        CancellationToken cancellationToken)
    {
        var modelName = model.Trim();
        // The model list strips the same prefix, so a name copied from that list and a fully
        // qualified name both resolve the same way.
        if (modelName.StartsWith(Res.ahO(), StringComparison.OrdinalIgnoreCase))
            modelName = modelName[Res.ahO().Length..];

        var payload = new JsonObject
        {
            [Res.ahI()] = modelName,
            [Res.aho()] = userPrompt,
            [Res.ahP()] = systemPrompt,
            [Res.ahp()] = false,
            [Res.ahQ()] = new JsonObject { [Res.ahq()] = maxOutputTokens }
        };

        // The using block disposes the first request and response before the fallback request is
        // sent.
        using (var request = CreateJsonRequest(HttpMethod.Post, new Uri(baseUri, Res.ahR()), payload))
        {
            request.Headers.TryAddWithoutValidation(Res.ahr(), apiKey);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A success goes to ParseOutputText, whose exception for an unrecognised body is not
            // caught, so a 200 reply never falls back.
            if (response.IsSuccessStatusCode)
                return ParseOutputText(body);
            // Every status other than 404, 405 or success throws here; 404 and 405 leave the block
            // and reach the fallback.
            if (response.StatusCode != HttpStatusCode.NotFound && response.StatusCode != HttpStatusCode.MethodNotAllowed)
                EnsureSuccess(response, body, Res.Ss(), apiKey);
        }

        // Receives the already-stripped model name, which is then re-prefixed in the resource
        // path.
        return await CompleteGeminiGenerateContentAsync(baseUri, modelName, apiKey, systemPrompt, userPrompt,
            requestJson, maxOutputTokens, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the nested contents/parts payload with a separate system instruction and generation
    /// config, and joins the text parts of the first candidate.
    /// </summary>
    private async Task<string> CompleteGeminiGenerateContentAsync(
        Uri baseUri,
        string model,
        string? apiKey,
        string systemPrompt,
        string userPrompt,
        bool requestJson,
        int maxOutputTokens,
        CancellationToken cancellationToken)
    {
        // The token limit goes inside the generation config object, not at the payload root.
        var generationConfig = new JsonObject
        {
            [Res.ahS()] = maxOutputTokens
        };
        // JSON mode sets a config entry to the same media-type string that CreateJsonRequest uses
        // as the body's content type.
        if (requestJson)
            generationConfig[Res.ahs()] = Res.sF();

        var payload = new JsonObject
        {
            [Res.ahT()] = new JsonObject
            {
                [Res.aht()] = new JsonArray(new JsonObject { [Res.Cj()] = systemPrompt })
            },
            [Res.ahU()] = new JsonArray(
                new JsonObject
                {
                    [Res.rq()] = Res.ahK(),
                    [Res.aht()] = new JsonArray(new JsonObject { [Res.Cj()] = userPrompt })
                }),
            [Res.ahu()] = generationConfig
        };

        // The model name is escaped with Uri.EscapeDataString, so a character such as '/' or '?'
        // in it cannot change the route or add a query.
        var resource = Res.ahO() + Uri.EscapeDataString(model) + Res.ahV();
        using var request = CreateJsonRequest(HttpMethod.Post, new Uri(baseUri, resource), payload);
        request.Headers.TryAddWithoutValidation(Res.ahr(), apiKey);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, body, Res.Ss(), apiKey);

        using var document = JsonDocument.Parse(body);
        // Every step of this chain must match, and only the first candidate is read; any mismatch
        // falls through to the throw.
        if (document.RootElement.TryGetProperty(Res.ahv(), out var candidates) &&
            candidates.ValueKind == JsonValueKind.Array &&
            candidates.GetArrayLength() > 0 &&
            candidates[0].TryGetProperty(Res.sc(), out var candidate) &&
            candidate.TryGetProperty(Res.aht(), out var parts) &&
            parts.ValueKind == JsonValueKind.Array)
        {
            var pieces = new List<string>();
            foreach (var part in parts.EnumerateArray())
                if (part.TryGetProperty(Res.Cj(), out var text) && !string.IsNullOrWhiteSpace(text.GetString()))
                    pieces.Add(text.GetString()!);
            if (pieces.Count > 0)
                return string.Join(Environment.NewLine, pieces).Trim();
        }
        throw new InvalidOperationException(Res.ahW());
    }

    /// <summary>
    /// Parses the body of the first Gemini request. A non-blank top-level text string wins;
    /// otherwise text parts are gathered from the output array.
    /// </summary>
    private static string ParseOutputText(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A direct string is used only if it is a JSON string with non-whitespace content; an
        // empty string falls through to the array scan.
        if (root.TryGetProperty(Res.sB(), out var direct) && direct.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(direct.GetString()))
            return direct.GetString()!.Trim();

        // Joins the text parts of the output items in document order with newlines.
        if (root.TryGetProperty(Res.sb(), out var output) && output.ValueKind == JsonValueKind.Array)
        {
            var pieces = new List<string>();
            foreach (var item in output.EnumerateArray())
            {
                // Items with a type property other than the one expected value, compared
                // case-insensitively, are skipped. Items that have no type property at all are
                // still read.
                if (item.TryGetProperty(Res.rH(), out var type) &&
                    !string.Equals(type.GetString(), Res.sC(), StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!item.TryGetProperty(Res.sc(), out var content) || content.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var part in content.EnumerateArray())
                    if (part.TryGetProperty(Res.Cj(), out var text) && text.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(text.GetString()))
                        pieces.Add(text.GetString()!);
            }
            if (pieces.Count > 0)
                return string.Join(Environment.NewLine, pieces).Trim();
        }
        throw new InvalidOperationException(Res.sD());
    }

    /// <summary>
    /// Parses the OpenAI response in three shapes, tried in order: a direct text string, an output
    /// array of content parts, then a chat-style choices array.
    /// </summary>
    private static string ParseResponseText(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // This first check matches the one in ParseOutputText.
        if (root.TryGetProperty(Res.sB(), out var direct) && direct.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(direct.GetString()))
            return direct.GetString()!.Trim();

        // Unlike ParseOutputText, this output scan reads a different root property and does not
        // filter items by type.
        if (root.TryGetProperty(Res.hv(), out var output) && output.ValueKind == JsonValueKind.Array)
        {
            var pieces = new List<string>();
            foreach (var item in output.EnumerateArray())
            {
                if (!item.TryGetProperty(Res.sc(), out var content) || content.ValueKind != JsonValueKind.Array)
                    continue;
                foreach (var part in content.EnumerateArray())
                    if (part.TryGetProperty(Res.Cj(), out var text) && text.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(text.GetString()))
                        pieces.Add(text.GetString()!);
            }
            if (pieces.Count > 0)
                return string.Join(Environment.NewLine, pieces).Trim();
        }

        // This last shape lets a chat-style body returned on this route still yield text; a null
        // content here gives an empty string.
        if (root.TryGetProperty(Res.sd(), out var choices) &&
            choices.ValueKind == JsonValueKind.Array &&
            choices.GetArrayLength() > 0)
        {
            var first = choices[0];
            if (first.TryGetProperty(Res.sE(), out var msg) &&
                msg.TryGetProperty(Res.sc(), out var content))
            {
                return content.GetString()?.Trim() ?? string.Empty;
            }
        }

        // Reached only when none of the three shapes yields text.
        throw new InvalidOperationException(Res.se());
    }

    /// <summary>
    /// Builds the role/content object used in the Ollama, chat-style and Anthropic message arrays.
    /// </summary>
    private static JsonObject Message(string role, string content) => new()
    {
        [Res.rq()] = role,
        [Res.sc()] = content
    };

    /// <summary>
    /// Serializes the node once and sends it as UTF-8 string content with the shared media-type
    /// resource string.
    /// </summary>
    private static HttpRequestMessage CreateJsonRequest(HttpMethod method, Uri uri, JsonNode payload)
    {
        var json = payload.ToJsonString();
        return new HttpRequestMessage(method, uri)
        {
            Content = new StringContent(json, Encoding.UTF8, Res.sF())
        };
    }

    /// <summary>
    /// A blank key adds no header, so unauthenticated servers can be called through the same path.
    /// </summary>
    private static void AddAuthHeader(HttpRequestMessage request, string? apiKey, bool bearer)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return;
        // With bearer true, the key is sent raw in a named header; TryAddWithoutValidation skips
        // header-value parsing.
        if (bearer)
        {
            request.Headers.TryAddWithoutValidation(Res.sf(), apiKey);
            return;
        }
        // With bearer false, the key goes in the standard Authorization header under the Res.sG()
        // scheme.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(Res.sG(), apiKey);
    }

    /// <summary>
    /// Adds the key header and a fixed second header to each Anthropic request; the value is passed
    /// without a blank check.
    /// </summary>
    private static void AddAnthropicHeaders(HttpRequestMessage request, string? apiKey)
    {
        request.Headers.TryAddWithoutValidation(Res.sg(), apiKey);
        request.Headers.TryAddWithoutValidation(Res.sH(), Res.sh());
    }

    /// <summary>
    /// Drops blank ids, trims the rest, removes case-insensitive duplicates, sorts
    /// case-insensitively and keeps the first 500.
    /// </summary>
    private static IReadOnlyList<string> NormalizeModelList(IEnumerable<string> ids)
    {
        // Example: ["b", " A ", "a", ""] gives "b", "A", "a" after filtering and trimming.
        // Distinct keeps the first of "A"/"a", and sorting then yields ["A", "b"].
        return ids
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .Take(500)
            .ToList();
    }

    /// <summary>
    /// Does nothing on 2xx. Otherwise it throws one message combining the provider label, the
    /// numeric status, the reason phrase and the masked, truncated body.
    /// </summary>
    private static void EnsureSuccess(
        HttpResponseMessage response,
        string body,
        string provider,
        string? apiKey)
    {
        // The body is read by every caller before this check, so the error can quote it.
        if (response.IsSuccessStatusCode)
            return;
        // The body is masked before it enters the exception message, so the key text does not
        // appear in logs or UI that show the message.
        var safeBody = RedactSecret(body, apiKey);
        throw new InvalidOperationException(
            (provider + Res.sI() + (int)response.StatusCode + Res.dB() + response.ReasonPhrase + Res.si() + safeBody).Trim());
    }

    /// <summary>
    /// Masks the key and then truncates. For example, a 1200-character body without the key becomes
    /// its first 800 characters plus a suffix resource string.
    /// </summary>
    private static string RedactSecret(string body, string? apiKey)
    {
        var safe = (body ?? string.Empty).Trim();
        // Replacement is ordinal and case-sensitive, and only runs when the key is non-blank.
        if (!string.IsNullOrWhiteSpace(apiKey))
            safe = safe.Replace(apiKey, Res.sJ(), StringComparison.Ordinal);
        // Truncation comes after masking, so a key cut by the 800-character boundary was already
        // replaced.
        if (safe.Length > 800)
            safe = safe[..800] + Res.sj();
        return safe;
    }
}
