/*
 * Runs a support chat in which each question is searched in the help content. The answer comes
 * from an AI provider when the settings, entitlement, connection rule and at least one search hit
 * allow it; otherwise it is a local list of the matched topics. The last hits are kept so
 * OpenHelpCommand can open the best topic. RefreshChrome recomputes the mode and context labels
 * from freshly loaded settings, and the subscription to the shared LocalizationManager lasts until
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using DataSourceExplorer.Services;
using DataSourceExplorer.AI;

namespace DataSourceExplorer;

public sealed class SupportChatMessage
{
    public required string Speaker { get; init; }

    public required string Text { get; init; }

    public bool IsUser { get; init; }
}

public sealed class SupportChatViewModel : ViewModelBase, IDisposable
{
    private readonly SupportHelpSearchService _helpSearch = new();
    private readonly AiHelpAgent _aiAgent = new();
    private string _contextTopicId;
    /// <summary>
    /// Holds the hits from the last search; OpenTopic uses the first one, and Clear empties the
    /// list.
    /// </summary>
    private IReadOnlyList<HelpSearchHit> _lastHits = Array.Empty<HelpSearchHit>();
    private string _inputText = string.Empty;
    private string _modeText = string.Empty;
    private string _contextText = string.Empty;
    private bool _isBusy;

    public SupportChatViewModel(string contextTopicId = null)
    {
        _contextTopicId = contextTopicId;
        Messages = new ObservableCollection<SupportChatMessage>();
        SendCommand = new AsyncRelayCommand(SendAsync, CanSend);
        ClearCommand = new RelayCommand(Clear, null, LocalizationKeys.SupportChatClear);
        OpenHelpCommand = new RelayCommand(OpenTopic, null, "OK");
        // The handler is detached only in Dispose, so until then the shared localization instance
        // keeps this view model reachable.
        LocalizationManager.Instance.PropertyChanged += OnLocalizationChanged;
        RefreshChrome(true);
    }

    public ObservableCollection<SupportChatMessage> Messages { get; }

    public ICommand SendCommand { get; }

    public ICommand ClearCommand { get; }

    public ICommand OpenHelpCommand { get; }

    public string InputText
    {
        get => _inputText;
        set
        {
            // Null becomes empty, and each real change re-evaluates whether Send is enabled.
            if (Set(ref _inputText, value ?? string.Empty))
            {
                InvalidateCommands();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                InvalidateCommands();
            }
        }
    }

    public string ModeText
    {
        get => _modeText;
        private set => Set(ref _modeText, value);
    }

    public string ContextText
    {
        get => _contextText;
        private set => Set(ref _contextText, value);
    }

    public void UpdateContext(string topicId)
    {
        // Blank ids become null, so ContextText shows the no-context text and, when there are no
        // hits, OpenTopic falls back to the index topic.
        _contextTopicId = string.IsNullOrWhiteSpace(topicId) ? null : topicId.Trim();
        RefreshChrome();
    }

    private bool CanSend()
    {
        return !IsBusy && !string.IsNullOrWhiteSpace(InputText);
    }

    private async Task SendAsync()
    {
        string input = InputText.Trim();
        if (input.Length == 0)
        {
            return;
        }

        // Clearing the input and setting IsBusy both disable Send before the await, so a second
        // send cannot start while a reply is pending.
        InputText = string.Empty;
        Messages.Add(new SupportChatMessage
        {
            Speaker = LocalizationManager.Instance[LocalizationKeys.SupportChatYou],
            Text = input,
            IsUser = true
        });

        IsBusy = true;
        try
        {
            CultureInfo culture = LocalizationManager.Instance.Culture;
            // At most five hits are requested, with the current culture and context topic passed
            // to the search.
            _lastHits = _helpSearch.Search(input, culture, _contextTopicId, 5);

            AiSettings settings = AiSettingsStore.Load();
            bool proLicensed = ActivationService.Instance.HasAiEntitlement;
            AiProviderProfile profile = settings.GetProfile(settings.Provider);
            AiProviderOption option = AiProviderCatalog.Get(settings.Provider);
            // The AI path needs this flag to be true, which happens when IsProviderReachable
            // returns false for the provider and endpoint, or when AllowOnlineAi is set.
            bool connectionReady = !AiProviderClient.IsProviderReachable(settings.Provider, profile.Endpoint) || settings.AllowOnlineAi;

            // With no hits the AI is not asked, since its context is built only from the hits.
            if (settings.UseAi && connectionReady && proLicensed && _lastHits.Count > 0)
            {
                try
                {
                    string context = _helpSearch.BuildAiContext(_lastHits);
                    var connection = new AiProviderConnection
                    {
                        Provider = settings.Provider,
                        Endpoint = profile.Endpoint,
                        Model = profile.Model,
                        ApiKey = AiSecretStore.GetApiKey(settings.Provider)
                    };
                    // ConfigureAwait(true) resumes on the captured context, so the messages and
                    // labels below are updated there, as bound collections need.
                    string answer = await _aiAgent.AskAsync(connection, input, context, GetHelpLanguage(culture)).ConfigureAwait(true);
                    if (!string.IsNullOrWhiteSpace(answer))
                    {
                        ModeText = string.Format(LocalizationManager.Instance[LocalizationKeys.SupportChatModeAi], option.DisplayName);
                        var aiText = new StringBuilder(answer.Trim());
                        aiText.AppendLine().AppendLine();
                        aiText.AppendLine(LocalizationManager.Instance[LocalizationKeys.SupportChatSources]);
                        // Up to three hit titles are listed under the answer as sources.
                        foreach (HelpSearchHit hit in _lastHits.Take(3))
                        {
                            aiText.Append(" • ").AppendLine(hit.Title);
                        }

                        Messages.Add(new SupportChatMessage
                        {
                            Speaker = LocalizationManager.Instance[LocalizationKeys.SupportChatAssistant],
                            Text = aiText.ToString().Trim(),
                            IsUser = false
                        });
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A failed AI call is logged with its message only, and the reply falls
                    // through to the local answer, as an empty answer also does.
                    AppLog.Warn("SupportChat", "AI yanıtı alınamadı", ex.Message);
                }
            }

            // The mode label switches to local even when AI was configured, so it shows how this
            // particular reply was produced.
            ModeText = LocalizationManager.Instance[LocalizationKeys.SupportChatModeLocal];
            Messages.Add(new SupportChatMessage
            {
                Speaker = LocalizationManager.Instance[LocalizationKeys.SupportChatAssistant],
                Text = BuildLocalAnswer(_lastHits),
                IsUser = false
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    private string BuildLocalAnswer(IReadOnlyList<HelpSearchHit> hits)
    {
        if (hits.Count == 0)
        {
            return LocalizationManager.Instance[LocalizationKeys.SupportChatNoResult];
        }

        var sb = new StringBuilder();
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.SupportChatSources]);
        sb.AppendLine();
        // Takes up to four hits. Each becomes a bullet title, with its excerpt indented below when
        // present, then a blank line; for example, two hits give two such blocks followed by the
        // open hint.
        foreach (HelpSearchHit hit in hits.Take(4))
        {
            sb.Append(" • ").AppendLine(hit.Title);
            if (!string.IsNullOrWhiteSpace(hit.Excerpt))
            {
                sb.Append("   ").AppendLine(hit.Excerpt);
            }

            sb.AppendLine();
        }

        sb.Append(LocalizationManager.Instance[LocalizationKeys.SupportChatOpenHint]);
        return sb.ToString().Trim();
    }

    private void Clear()
    {
        Messages.Clear();
        // Emptying the hits makes OpenTopic fall back to the context topic until the next
        // question.
        _lastHits = Array.Empty<HelpSearchHit>();
        RefreshChrome(true);
    }

    private void OpenTopic()
    {
        // The fallback order is the first hit's topic, then the context topic, then "index".
        string topicId = _lastHits.FirstOrDefault()?.TopicId ?? _contextTopicId ?? "index";
        HelpCenter.Show(topicId);
    }

    private void RefreshChrome(bool emitWelcome = false)
    {
        // Settings are loaded on every call, so changes made elsewhere appear on the next refresh.
        AiSettings settings = AiSettingsStore.Load();
        AiProviderOption option = AiProviderCatalog.Get(settings.Provider);
        AiProviderProfile profile = settings.GetProfile(settings.Provider);
        bool connectionReady = !AiProviderClient.IsProviderReachable(settings.Provider, profile.Endpoint) || settings.AllowOnlineAi;

        // This is the same rule as in SendAsync except that no search hits are required. The label
        // can therefore show AI mode while a question with no hits still gets a local reply.
        ModeText = settings.UseAi && connectionReady && ActivationService.Instance.HasAiEntitlement
            ? string.Format(LocalizationManager.Instance[LocalizationKeys.SupportChatModeAi], option.DisplayName)
            : LocalizationManager.Instance[LocalizationKeys.SupportChatModeLocal];

        ContextText = string.IsNullOrWhiteSpace(_contextTopicId)
            ? LocalizationManager.Instance[LocalizationKeys.SupportChatContextNone]
            : string.Format(LocalizationManager.Instance[LocalizationKeys.SupportChatContext], _contextTopicId);

        if (emitWelcome)
        {
            Messages.Add(new SupportChatMessage
            {
                Speaker = LocalizationManager.Instance[LocalizationKeys.SupportChatAssistant],
                Text = LocalizationManager.Instance[LocalizationKeys.SupportChatWelcome],
                IsUser = false
            });
        }
    }

    private static string GetHelpLanguage(CultureInfo culture)
    {
        // Only these five exact culture names map to their own language; any other, such as de-AT,
        // gets en.
        return culture.Name switch
        {
            "tr-TR" => "tr",
            "en-US" => "en",
            "de-DE" => "de",
            "fr-FR" => "fr",
            "es-ES" => "es",
            _ => "en"
        };
    }

    private void OnLocalizationChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == Loc.CurrentCulture || e.PropertyName == Loc.Item)
        {
            // The welcome is not added again, so earlier messages keep the text they were created
            // with.
            RefreshChrome();
        }
    }

    private void InvalidateCommands()
    {
        // Only SendCommand has a can-execute predicate; the other commands were built with null.
        if (SendCommand is AsyncRelayCommand asyncSend)
        {
            asyncSend.RaiseCanExecuteChanged();
        }
    }

    public void Dispose()
    {
        LocalizationManager.Instance.PropertyChanged -= OnLocalizationChanged;
    }
}
