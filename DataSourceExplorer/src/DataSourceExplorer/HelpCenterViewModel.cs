/*
 * Backs a help window made of a fixed set of topic cards, which it fills with per-culture Markdown
 * and titles from a content service and filters by a search box. The selected card drives the
 * right-hand Markdown, read-aloud narration, an embedded video tutorial with a spoken transcript,
 * and guided highlighting. Content loads only in Initialize; NavigateTo calls made before that are
 * held in _pendingTopicId and applied there. A culture or translation change reloads every card in
 * place and refreshes all status text. The _narrationGeneration counter lets CloseVideo or a newer
 * watch request cancel a WatchVideoAsync that is still awaiting speech.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using DataSourceExplorer.Services;

namespace DataSourceExplorer;

/// <summary>
/// 一个帮助主题卡片。
/// </summary>
public sealed class HelpTopicItem : ViewModelBase
{
    /// <summary>
    /// Fixed at construction and used as the key for loading content and looking up videos, and by
    /// NavigateTo (compared ignoring case).
    /// </summary>
    private readonly string _id;
    private string _title = string.Empty;
    /// <summary>
    /// Raw Markdown, used for display, search matching and narration; it stays empty until
    /// LoadTopics runs.
    /// </summary>
    private string _markdown = string.Empty;

    public HelpTopicItem(string id)
    {
        _id = id;
    }

    public string Id => _id;

    public string Title
    {
        get => _title;
        set => Set(ref _title, value);
    }

    public string Markdown
    {
        get => _markdown;
        set => Set(ref _markdown, value);
    }
}

/// <summary>
/// 帮助中心 ViewModel。
///
/// <para>
/// 帮助正文从本地 HelpContent 目录加载。
/// 搜索直接基于已加载的 Markdown 内容。
/// </para>
/// </summary>
public sealed class HelpCenterViewModel : ViewModelBase
{
    /// <summary>
    /// Its HelpRootFolder is also the root that the video service is built with in the constructor.
    /// </summary>
    private readonly HelpContentService _contentService = new();
    private readonly HelpVideoService _videoService;
    private readonly WindowsSpeechNarrator _narrator = new();
    /// <summary>
    /// Built once from RecommendedTopics and never added to or removed from; LoadTopics only
    /// rewrites the items' text.
    /// </summary>
    private readonly ObservableCollection<HelpTopicItem> _topics;
    private readonly ICollectionView _topicsView;
    /// <summary>
    /// Never null, because the setter turns null into an empty string.
    /// </summary>
    private string _searchText = string.Empty;
    /// <summary>
    /// Cached because ICollectionView exposes no count; RaiseTopicSummaryChanged recomputes it
    /// after each refresh.
    /// </summary>
    private int _filteredCount;
    private HelpTopicItem? _selectedTopic;
    private string _markdownText = string.Empty;
    private readonly ICommand _openHelpFolderCommand;
    private readonly ICommand _openSupportChatCommand;
    private readonly ICommand _openMainframeHelpCommand;
    private readonly ICommand _listenCommand;
    private readonly ICommand _pauseResumeCommand;
    private readonly ICommand _stopNarrationCommand;
    private readonly ICommand _guideMeCommand;
    private readonly ICommand _watchVideoCommand;
    private readonly ICommand _closeVideoCommand;
    /// <summary>
    /// Reassigned by LoadSelectedVideo, WatchVideoAsync and CloseVideo from a fresh lookup for the
    /// selected topic and current culture.
    /// </summary>
    private HelpVideoTutorial? _currentVideo;
    private bool _hasVideo;
    private bool _isVideoVisible;
    private string _videoStatusText = string.Empty;
    /// <summary>
    /// Each WatchVideoAsync and each CloseVideo increments this counter. A watch saves its value
    /// before awaiting speech and gives up if the value has changed. Example: a watch takes 5, the
    /// user closes the video (6), speech returns, 5 != 6, so no playback is requested.
    /// </summary>
    private long _narrationGeneration;

    /// <summary>
    /// The order here is the card order. The first entry is the default selection in Initialize and
    /// the fallback in NavigateTo for an unknown id.
    /// </summary>
    private static readonly string[] RecommendedTopics = new[]
    {
        HelpContentService.WelcomeTopicId,
        HelpContentService.FirstUseTopicId,
        HelpContentService.ConnectTopicId,
        HelpContentService.SmartBrowseTopicId,
        HelpContentService.QueryTopicId,
        HelpContentService.MainframeTopicId,
        HelpContentService.CommandsTopicId,
        HelpContentService.ShortcutsTopicId,
        HelpContentService.TroubleshootingTopicId,
        HelpContentService.InstallationTopicId,
        HelpContentService.LognRnDsNichtGefundenTopicId,
        HelpContentService.CompliancePrivacyTopicId,
        HelpContentService.WhatsNewTopicId
    };

    public HelpCenterViewModel()
    {
        // Videos are looked up under the same root folder as the Markdown content.
        _videoService = new HelpVideoService(_contentService.HelpRootFolder);
        _topics = new ObservableCollection<HelpTopicItem>(RecommendedTopics.Select(id => new HelpTopicItem(id)));
        // This is the collection's default view, so any binding straight to Topics also sees the
        // filter set on the next line.
        _topicsView = CollectionViewSource.GetDefaultView(Topics);
        // FilterTopic reads SearchText each time it runs, so the view must be refreshed whenever
        // the search text changes.
        TopicsView.Filter = FilterTopic;

        _openHelpFolderCommand = new RelayCommand(OpenHelpFolder);
        _openSupportChatCommand = new RelayCommand(OpenSupportChat);
        _openMainframeHelpCommand = new RelayCommand(OpenMainframeHelp);
        // Narrator events may arrive off the UI thread; OnNarrationStateChanged marshals them
        // before touching bound properties.
        _narrator.StateChanged += OnNarrationStateChanged;
        // These CanExecute predicates read narrator and video state that is not observed, so
        // RaiseNarrationCommands has to be called after every change to that state.
        _listenCommand = new AsyncRelayCommand(() => ListenAsync(), () => SelectedTopic != null && _narrator.IsAvailable);
        _pauseResumeCommand = new RelayCommand(PauseOrResumeNarration, () => _narrator.IsSpeaking && !_narrator.IsSynthesizing);
        _stopNarrationCommand = new RelayCommand(StopNarration, () => _narrator.IsSpeaking);
        _guideMeCommand = new RelayCommand(GuideMe, () => SelectedTopic != null);
        _watchVideoCommand = new AsyncRelayCommand(() => WatchVideoAsync(), () => SelectedTopic != null && HasVideo);
        _closeVideoCommand = new RelayCommand(CloseVideo, () => IsVideoVisible);
        // The cards are still empty here; only Initialize loads their content.
        VoiceStatusText = RefreshVoiceStatus();
        VideoStatusText = LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusIdle];
    }

    /// <summary>
    /// 完全内容化后的主题卡片集合。
    /// </summary>
    public ObservableCollection<HelpTopicItem> Topics => _topics;

    /// <summary>
    /// 主题卡片的筛选视图。
    /// </summary>
    public ICollectionView TopicsView => _topicsView;

    /// <summary>
    /// 请求 Host 在帮助窗口内播放组件化本地教学视频。
    /// </summary>
    public event EventHandler<HelpVideoPlaybackRequestedEventArgs>? VideoPlaybackRequested;

    /// <summary>
    /// 请求 Host 结束并释放正在播放的帮助视频。
    /// </summary>
    public event EventHandler? VideoPlaybackStopped;


    /// <summary>
    /// 搜索框绑定。
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Refresh and recount only when Set reports a change; null is stored as an empty
            // string.
            if (Set(ref _searchText, value ?? string.Empty))
            {
                // Runs FilterTopic again for every card, and only then can the visible count be
                // taken.
                TopicsView.Refresh();
                RaiseTopicSummaryChanged();
            }
        }
    }

    /// <summary>
    /// 当前筛选结果数量。
    /// </summary>
    public int FilteredCount
    {
        get => _filteredCount;
        private set => Set(ref _filteredCount, value);
    }

    /// <summary>
    /// 卡片区域顶部的结果统计文字。
    /// </summary>
    public string TopicsCountText => string.Format(LocalizationManager.Instance[LocalizationKeys.HelpTopicsCount], FilteredCount);

    /// <summary>
    /// 是否有结果。
    /// </summary>
    public bool HasResults => FilteredCount > 0;

    /// <summary>
    /// 是否显示无结果提示。
    /// </summary>
    public bool HasNoResults => !HasResults;

    /// <summary>
    /// 当前选中的帮助卡片。
    /// </summary>
    public HelpTopicItem? SelectedTopic
    {
        get => _selectedTopic;
        set
        {
            // Narration stops and any open video closes before the new Markdown is shown. Setting
            // the selection to null leaves MarkdownText holding the previous topic's text.
            if (Set(ref _selectedTopic, value))
            {
                StopVideoNarration();
                CloseVideo();
                if (_selectedTopic != null)
                {
                    MarkdownText = _selectedTopic.Markdown;
                }
                // Also raises VideoTitleText and the watch command's CanExecute, which CloseVideo
                // does not do.
                LoadSelectedVideo();
                RaiseNarrationCommands();
            }
        }
    }

    /// <summary>
    /// 右侧 Markdown 文本。
    /// </summary>
    public string MarkdownText
    {
        get => _markdownText;
        private set => Set(ref _markdownText, value);
    }

    /// <summary>
    /// 打开本地 HelpContent 文件夹。
    /// </summary>
    public ICommand OpenHelpFolderCommand => _openHelpFolderCommand;

    /// <summary>
    /// 打开支持聊天，并带上当前帮助条目。
    /// </summary>
    public ICommand OpenSupportChatCommand => _openSupportChatCommand;

    /// <summary>
    /// 打开大型机帮助主题。
    /// </summary>
    public ICommand OpenMainframeHelpCommand => _openMainframeHelpCommand;

    /// <summary>
    /// 使用当前应用语言朗读当前帮助条目。
    /// </summary>
    public ICommand ListenCommand => _listenCommand;

    /// <summary>
    /// 暂停或继续当前朗读。
    /// </summary>
    public ICommand PauseResumeCommand => _pauseResumeCommand;

    /// <summary>
    /// 停止当前朗读。
    /// </summary>
    public ICommand StopNarrationCommand => _stopNarrationCommand;

    /// <summary>
    /// 为当前帮助条目启动 Guide Me 高亮。
    /// </summary>
    public ICommand GuideMeCommand => _guideMeCommand;

    /// <summary>
    /// 打开当前帮助条目的本地教学视频。
    /// </summary>
    public ICommand WatchVideoCommand => _watchVideoCommand;

    /// <summary>
    /// 关闭窗口内的视频播放器。
    /// </summary>
    public ICommand CloseVideoCommand => _closeVideoCommand;

    /// <summary>
    /// 当前条目是否有教学视频。
    /// </summary>
    public bool HasVideo
    {
        get => _hasVideo;
        private set => Set(ref _hasVideo, value);
    }

    /// <summary>
    /// 窗口内视频播放器是否打开。
    /// </summary>
    public bool IsVideoVisible
    {
        get => _isVideoVisible;
        private set
        {
            // The close command is enabled only while the player is visible.
            if (Set(ref _isVideoVisible, value))
            {
                (_closeVideoCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// 视频播放状态文本。
    /// </summary>
    public string VideoStatusText
    {
        get => _videoStatusText;
        private set => Set(ref _videoStatusText, value);
    }

    /// <summary>
    /// 视频播放器标题。
    /// </summary>
    public string VideoTitleText => SelectedTopic is null
        ? LocalizationManager.Instance[LocalizationKeys.HelpVideoTitle]
        : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance[LocalizationKeys.HelpVideoTitleFormat], SelectedTopic.Title);

    /// <summary>
    /// 当前朗读声音绑定状态。
    /// </summary>
    public string VoiceStatusText
    {
        get => _voiceStatusText;
        private set => Set(ref _voiceStatusText, value);
    }

    /// <summary>
    /// 暂停 / 继续按钮的文案。
    /// </summary>
    public string PauseResumeLabel
        => _narrator.IsPaused
            ? LocalizationManager.Instance[LocalizationKeys.HelpResume]
            : LocalizationManager.Instance[LocalizationKeys.HelpPause];

    /// <summary>
    /// 当前执行文件旁边的 HelpContent 文件夹路径。
    /// </summary>
    public string HelpFolderPath => _contentService.HelpRootFolder;

    /// <summary>
    /// 加载帮助内容。必须在主线程调用。
    /// </summary>
    public void Initialize()
    {
        // Repeated calls do nothing.
        if (_initialized) return;
        _initialized = true;

        // Content is loaded before anything is selected, so the selected card's Markdown is
        // already filled in when it is copied to MarkdownText.
        LoadTopics(LocalizationManager.Instance.Culture);
        LocalizationManager.Instance.PropertyChanged += OnLocalizationChanged;
        // A topic requested before initialization takes precedence over both the default selection
        // and an existing one.
        if (_pendingTopicId is { Length: > 0 } requestedTopicId)
        {
            _pendingTopicId = null;
            NavigateTo(requestedTopicId);
        }
        else if (SelectedTopic == null)
        {
            // The first card is the welcome topic, because RecommendedTopics lists it first.
            SelectedTopic = Topics.FirstOrDefault();
        }
        else
        {
            // The topic was selected before Initialize, while its Markdown was still empty, so the
            // now-loaded text is copied again.
            MarkdownText = SelectedTopic.Markdown;
        }
        RaiseTopicSummaryChanged();
        // Runs again because the video lookup depends on the selection and culture settled above.
        LoadSelectedVideo();
    }


    /// <summary>
    /// 选择要打开的主题。初始化之前的请求会在初始化时处理。
    /// </summary>
    public void NavigateTo(string topicId)
    {
        // Before initialization there is nothing to select, so only the normalized id is stored.
        if (!_initialized)
        {
            // A blank id means the welcome topic; any other id is trimmed.
            _pendingTopicId = string.IsNullOrWhiteSpace(topicId)
                ? HelpContentService.WelcomeTopicId
                : topicId.Trim();
            return;
        }
        var id = string.IsNullOrWhiteSpace(topicId) ? HelpContentService.WelcomeTopicId : topicId.Trim();

        // The id is matched ignoring case; an unknown id selects the first card instead of doing
        // nothing.
        var topic = Topics.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
                    ?? Topics.FirstOrDefault();
        if (topic != null)
        {
            SelectedTopic = topic;
            // Set explicitly because the SelectedTopic setter only updates MarkdownText when the
            // selection actually changes.
            MarkdownText = topic.Markdown;
        }
    }

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        // "Item[]" is the name WPF uses for indexer bindings, so a change to the translation table
        // triggers a reload just as a culture switch does.
        if (e.PropertyName == nameof(LocalizationManager.Culture) ||
            e.PropertyName == "Item[]")
        {
            // Any ongoing speech is in the old language, so it is stopped before the content is
            // reloaded.
            _narrator.Stop();
            CloseVideo();
            LoadTopics(LocalizationManager.Instance.Culture);
            Raise(nameof(TopicsCountText));
            VoiceStatusText = RefreshVoiceStatus();
            Raise(nameof(PauseResumeLabel));
            Raise(nameof(VideoTitleText));
            if (SelectedTopic != null)
            {
                MarkdownText = SelectedTopic.Markdown;
            }
            LoadSelectedVideo();
        }
    }

    /// <summary>
    /// Items are updated in place so the current selection and the view survive. A card whose
    /// Markdown yields no title shows its id instead.
    /// </summary>
    private void LoadTopics(CultureInfo culture)
    {
        foreach (var topic in Topics)
        {
            var markdown = _contentService.LoadTopicMarkdown(topic.Id, culture);
            topic.Markdown = markdown;
            topic.Title = HelpContentService.ExtractTitle(markdown);
            if (string.IsNullOrWhiteSpace(topic.Title))
            {
                topic.Title = topic.Id;
            }
        }
        // Search matches against content that has just changed, so the filter runs again.
        TopicsView.Refresh();
        RaiseTopicSummaryChanged();
    }

    /// <summary>
    /// Keeps a card if the trimmed query appears, ignoring case, in its title or Markdown; a blank
    /// query keeps every card. Example: "  Query " is searched as "Query".
    /// </summary>
    private bool FilterTopic(object obj)
    {
        if (obj is not HelpTopicItem topic) return false;

        var query = SearchText;
        if (string.IsNullOrWhiteSpace(query)) return true;

        var text = query.Trim();
        if (text.Length == 0) return true;

        return (topic.Title?.IndexOf(text, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
               (topic.Markdown?.IndexOf(text, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
    }

    private void RaiseTopicSummaryChanged()
    {
        var count = 0;
        // Enumerating the view yields only the cards that pass the filter.
        foreach (var _ in TopicsView)
        {
            count++;
        }
        FilteredCount = count;

        Raise(nameof(TopicsCountText));
        Raise(nameof(HasResults));
        Raise(nameof(HasNoResults));
    }

    /// <summary>
    /// Returns "unavailable" when there is no narrator, "ready" when a voice for the current
    /// culture exists, and otherwise "missing" with the culture's native name.
    /// </summary>
    private string RefreshVoiceStatus()
    {
        if (!_narrator.IsAvailable)
        {
            return LocalizationManager.Instance[LocalizationKeys.HelpVoiceUnavailable];
        }

        var culture = LocalizationManager.Instance.Culture;
        return _narrator.HasVoiceForCulture(culture)
            ? LocalizationManager.Instance[LocalizationKeys.HelpVoiceReady]
            : string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance[LocalizationKeys.HelpVoiceMissing], culture.NativeName);
    }

    /// <summary>
    /// Speaks the selected topic after HelpContentService turns its Markdown into plain text.
    /// Nothing happens if there is no selection, no narrator, or no text left after conversion.
    /// </summary>
    private async Task ListenAsync()
    {
        if (SelectedTopic == null || !_narrator.IsAvailable)
        {
            return;
        }

        var narrationText = HelpContentService.ToNarrationText(SelectedTopic.Markdown);
        if (string.IsNullOrWhiteSpace(narrationText))
        {
            return;
        }

        await _narrator.SpeakAsync(narrationText, LocalizationManager.Instance.Culture);
        // Narrator state may have changed while SpeakAsync ran, so the label and commands are
        // refreshed once its task completes.
        Raise(nameof(PauseResumeLabel));
        RaiseNarrationCommands();
    }

    private void LoadSelectedVideo()
    {
        // Without a selection there is no video, and the status shows "missing".
        _currentVideo = SelectedTopic is null
            ? null
            : _videoService.GetTutorial(SelectedTopic.Id, LocalizationManager.Instance.Culture);
        HasVideo = _currentVideo != null;
        VideoStatusText = HasVideo
            ? LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusReady]
            : LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusMissing];
        Raise(nameof(VideoTitleText));
        ((AsyncRelayCommand)WatchVideoCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Looks the video up again when the button is clicked instead of relying on the cached
    /// _currentVideo.
    /// </summary>
    private async Task WatchVideoAsync()
    {
        if (SelectedTopic is null)
        {
            return;
        }

        _currentVideo = _videoService.GetTutorial(SelectedTopic.Id, LocalizationManager.Instance.Culture);
        if (_currentVideo is null)
        {
            HasVideo = false;
            VideoStatusText = LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusMissing];
            RaiseNarrationCommands();
            return;
        }

        HasVideo = true;
        IsVideoVisible = true;
        // Stored before the await so a close or a newer watch made during speech can be detected
        // afterwards.
        var generation = ++_narrationGeneration;
        VideoStatusText = LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusPlaying];
        Raise(nameof(VideoTitleText));

        SpeechNarrationResult? narration = null;
        // The transcript is spoken only when a narrator exists and the transcript is not blank;
        // otherwise narration stays null.
        if (_narrator.IsAvailable && !string.IsNullOrWhiteSpace(_currentVideo.Transcript))
        {
            narration = await _narrator.SpeakAsync(_currentVideo.Transcript, LocalizationManager.Instance.Culture);
        }

        // The video was closed or replaced during the await; CloseVideo has already reset the
        // status, so nothing more is done.
        if (generation != _narrationGeneration || !IsVideoVisible)
        {
            return;
        }

        // A missing or failed narration still plays the video, with a no-narration status.
        if (narration?.Success == true)
        {
            VideoStatusText = string.Format(
                CultureInfo.CurrentCulture,
                LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusVoice],
                narration.VoiceName ?? LocalizationManager.Instance.Culture.DisplayName);
        }
        else
        {
            VideoStatusText = LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusSubtitleFallback];
        }

        // The host is asked to play only after SpeakAsync's task has completed and the checks
        // above have passed.
        VideoPlaybackRequested?.Invoke(this, new HelpVideoPlaybackRequestedEventArgs(_currentVideo.VideoPath));
        RaiseNarrationCommands();
    }

    /// <summary>
    /// Incrementing the generation first invalidates any WatchVideoAsync still waiting on speech.
    /// VideoPlaybackStopped is raised only when the player was visible. HasVideo and the status
    /// text are then recomputed for the current selection.
    /// </summary>
    private void CloseVideo()
    {
        _narrationGeneration++;
        if (IsVideoVisible)
        {
            VideoPlaybackStopped?.Invoke(this, EventArgs.Empty);
        }

        IsVideoVisible = false;
        _narrator.Stop();
        if (SelectedTopic != null)
        {
            _currentVideo = _videoService.GetTutorial(SelectedTopic.Id, LocalizationManager.Instance.Culture);
            HasVideo = _currentVideo != null;
            VideoStatusText = HasVideo
                ? LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusReady]
                : LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusMissing];
        }
        else
        {
            _currentVideo = null;
            HasVideo = false;
            VideoStatusText = LocalizationManager.Instance[LocalizationKeys.HelpVideoStatusIdle];
        }

        RaiseNarrationCommands();
    }

    /// <summary>
    /// Pauses or resumes the help narration.
    /// </summary>
    public void PauseOrResumeVideoNarration()
    {
        // Applies the same guard as PauseResumeCommand's CanExecute for callers that do not go
        // through the command.
        if (_narrator.IsSpeaking && !_narrator.IsSynthesizing)
        {
            PauseOrResumeNarration();
        }
    }

    /// <summary>
    /// Stops narration without closing the embedded tutorial.
    /// </summary>
    public void StopVideoNarration() => StopNarration();

    private void OnNarrationStateChanged(object? sender, NarrationStateChangedEventArgs e)
    {
        // Application.Current can be null, and then the state is applied on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Queued asynchronously, so the UI reflects the new state only after the dispatcher
            // runs it.
            dispatcher.BeginInvoke(new Action(() => ApplyNarrationState(e)));
            return;
        }

        ApplyNarrationState(e);
    }

    private void ApplyNarrationState(NarrationStateChangedEventArgs e)
    {
        var culture = LocalizationManager.Instance.Culture;
        // Maps each narration state to a status text; any state not listed falls back to the
        // readiness message from RefreshVoiceStatus.
        VoiceStatusText = e.State switch
        {
            NarrationState.Synthesizing => string.Format(
                CultureInfo.CurrentCulture,
                LocalizationManager.Instance[LocalizationKeys.HelpPreparing],
                _narrator.ActiveVoiceName ?? culture.DisplayName),
            NarrationState.Playing => string.Format(
                CultureInfo.CurrentCulture,
                LocalizationManager.Instance[LocalizationKeys.HelpReading],
                _narrator.ActiveVoiceName ?? culture.DisplayName),
            NarrationState.Paused => LocalizationManager.Instance[LocalizationKeys.HelpPausedStatus],
            NarrationState.NoMatchingVoice => string.Format(
                CultureInfo.CurrentCulture,
                LocalizationManager.Instance[LocalizationKeys.HelpVoiceMissing],
                culture.NativeName),
            NarrationState.Unavailable or NarrationState.Failed =>
                LocalizationManager.Instance[LocalizationKeys.HelpVoiceUnavailable],
            _ => RefreshVoiceStatus()
        };

        Raise(nameof(PauseResumeLabel));
        RaiseNarrationCommands();
    }

    /// <summary>
    /// Does nothing when nothing is being spoken; otherwise it toggles between pause and resume.
    /// </summary>
    private void PauseOrResumeNarration()
    {
        if (!_narrator.IsSpeaking)
        {
            return;
        }

        if (_narrator.IsPaused)
        {
            _narrator.Resume();
        }
        else
        {
            _narrator.Pause();
        }

        Raise(nameof(PauseResumeLabel));
        RaiseNarrationCommands();
    }

    private void StopNarration()
    {
        // The status goes back to the readiness message because a stop does not necessarily
        // produce a state event that would reset it.
        _narrator.Stop();
        VoiceStatusText = RefreshVoiceStatus();
        Raise(nameof(PauseResumeLabel));
        RaiseNarrationCommands();
    }

    private void GuideMe()
    {
        if (SelectedTopic is null)
        {
            return;
        }

        // Passes both id and title so the guided help can identify and label the topic.
        GuidedHelpService.Start(SelectedTopic.Id, SelectedTopic.Title);
    }

    /// <summary>
    /// Re-evaluates CanExecute for all six commands, since their predicates depend on narrator,
    /// selection and video state that no binding observes.
    /// </summary>
    private void RaiseNarrationCommands()
    {
        ((AsyncRelayCommand)ListenCommand).RaiseCanExecuteChanged();
        ((RelayCommand)PauseResumeCommand).RaiseCanExecuteChanged();
        ((RelayCommand)StopNarrationCommand).RaiseCanExecuteChanged();
        ((RelayCommand)GuideMeCommand).RaiseCanExecuteChanged();
        ((AsyncRelayCommand)WatchVideoCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CloseVideoCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Creates the help folder if it is missing so Explorer has a folder to open; any failure is
    /// ignored.
    /// </summary>
    private void OpenHelpFolder()
    {
        try
        {
            var folder = _contentService.HelpRootFolder;
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + folder + "\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // Opening a local shell folder has no HelpCenter fallback.
        }
    }

    private void OpenSupportChat()
    {
        // Passes null when no topic is selected.
        SupportChatCenter.Show(SelectedTopic?.Id);
    }

    private void OpenMainframeHelp()
    {
        // Goes through NavigateTo, so a click before Initialize becomes the pending topic.
        NavigateTo(HelpContentService.MainframeTopicId);
    }

    /// <summary>
    /// Unhooks from the shared LocalizationManager and the narrator first. It then asks the host to
    /// stop any video, drops all host handlers, ends guided help, and disposes the narrator last.
    /// </summary>
    public void Dispose()
    {
        LocalizationManager.Instance.PropertyChanged -= OnLocalizationChanged;
        _narrator.StateChanged -= OnNarrationStateChanged;
        VideoPlaybackStopped?.Invoke(this, EventArgs.Empty);
        VideoPlaybackRequested = null;
        VideoPlaybackStopped = null;
        GuidedHelpService.End();
        _narrator.Dispose();
    }

    /// <summary>
    /// Backing field for VoiceStatusText; it is first set in the constructor.
    /// </summary>
    private string _voiceStatusText = string.Empty;
    /// <summary>
    /// Guards Initialize and tells NavigateTo whether to select a topic now or store the request.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// A topic id requested before Initialize; it is cleared once applied.
    /// </summary>
    private string? _pendingTopicId;

}
