/*
 * Exposes the main window's language, theme, status and command state, and keeps the discovered
 * source tree in order. A language change runs from SelectedLanguage through the culture switch,
 * rebuilt option lists and RefreshLocalizedText, which raises change notifications and
 * re-localizes every root node. The fields statusText, isRefreshing and pendingStatus are shared
 * so that the workspace status can be re-formatted in a new language, while a status set through
 * StatusText is left as it is. The static tree helpers strip placeholder nodes, merge duplicate
 * server groups bottom-up and drop duplicate roots by their target label.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Net;
using System.Windows;
using System.Windows.Input;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Zero is the interval the list labels as disabled, so any positive number of seconds means
    /// automatic refresh is on.
    /// </summary>
    public bool IsLocalEndpointAutoRefreshEnabled => SelectedLocalEndpointRefreshSeconds > 0;

    public string LocalEndpointLastCheckedText
    {
        get
        {
            // A null lastCheckedAt means no check has finished yet. Otherwise the time is
            // converted to local time and shown in the short "g" pattern of the UI culture, not
            // the thread culture.
            if (lastCheckedAt is not { } checkedAt)
            {
                return LocalizationManager.Instance["LocalEndpointLastCheckedNever"];
            }

            return string.Format(
                LocalizationManager.Instance["LocalEndpointLastCheckedFormat"],
                checkedAt.ToLocalTime().ToString("g", LocalizationManager.Instance.Culture));
        }
    }

    public string LocalEndpointRefreshScopeStatusText
    {
        get
        {
            var scope = BuildStatusSummary();
            // The text has three cases: no summary gives the unknown text, a scope with nothing to
            // monitor gives its label alone, and otherwise six values fill the summary format.
            if (scope is null)
            {
                return Localize("LocalEndpointRefreshScopeUnknown");
            }

            if (scope.MonitoredCount <= 0)
            {
                return LocalizeFormat("LocalEndpointRefreshScopeNoMonitorable", new object[] { scope.Label });
            }

            // The argument order (label, reachable, local-only, blocked, offline, pending) must
            // match the placeholders {0} to {5} in the localized format string.
            return LocalizeFormat(
                "LocalEndpointRefreshScopeSummary",
                new object[]
                {
                    scope.Label,
                    scope.Reachable,
                    scope.LocalOnly,
                    scope.Blocked,
                    scope.Offline,
                    scope.Pending
                });
        }
    }

    public ObservableCollection<LanguageOption> Languages => languageOptions;

    public LanguageOption? SelectedLanguage
    {
        get => selectedLanguage;
        set
        {
            // A null is ignored so that a list clearing its selection cannot leave the view model
            // without a language.
            if (value is null) return;
            if (Set(ref selectedLanguage, value, nameof(SelectedLanguage)))
            {
                // The culture is switched first, because every step below reads localized text and
                // would otherwise rebuild lists in the old language.
                LocalizationManager.Instance.SetCulture(value.Culture);
                // The flag is raised during programmatic synchronization, so a language read from
                // the stored preference is not written straight back.
                if (!isApplyingOutputTargets)
                {
                    AppUpdates.UiLanguage.SaveUiLanguage(value.Culture);
                }

                Raise(nameof(CurrentFlowDirection));
                PopulateTargetKinds();
                // The current interval in seconds is passed in, so rebuilding the labels keeps the
                // user's interval instead of falling back to 5.
                PopulateRefreshIntervals(SelectedLocalEndpointRefreshSeconds);
                RefreshOutputColumnDisplayNames();
                RefreshLocalizedText();
                PersistUiPreferences();
            }
        }
    }

    public string SelectedLanguageCulture
    {
        // Both sides are normalized with MatchCultureLanguage, so regional variants of one
        // language compare as equal.
        get => AppUpdates.UiLanguage.MatchCultureLanguage(selectedLanguage?.Culture ?? LocalizationManager.Instance.Culture.Name);
        set
        {
            var normalized = AppUpdates.UiLanguage.MatchCultureLanguage(value);
            var match = Languages.FirstOrDefault(item =>
                string.Equals(AppUpdates.UiLanguage.MatchCultureLanguage(item.Culture), normalized, StringComparison.OrdinalIgnoreCase));

            // Nothing happens when no option matches or the match is already selected, which keeps
            // bindings from looping through the setter.
            if (match is not null && !ReferenceEquals(selectedLanguage, match))
            {
                SelectedLanguage = match;
            }
        }
    }

    public void SynchronizeLanguageSelectionToApplicationPreference()
    {
        var normalized = AppUpdates.UiLanguage.MatchCultureLanguage(AppUpdates.UiLanguage.GetUiLanguage());
        var match = Languages.FirstOrDefault(item =>
            string.Equals(AppUpdates.UiLanguage.MatchCultureLanguage(item.Culture), normalized, StringComparison.OrdinalIgnoreCase));

        // With no matching option the first entry is used, so this call needs a non-empty
        // Languages list.
        match ??= Languages[0];

        var previous = isApplyingOutputTargets;
        // The previous flag value is kept and restored in finally, so a nested call leaves the
        // outer state as it was and the setter below skips saving the preference.
        isApplyingOutputTargets = true;
        try
        {
            // Through the setter, Set changes the value and runs the full language-change path.
            // When the match is already selected, Set would return false and do nothing, so the
            // culture, notifications and text are reapplied by hand below.
            if (!ReferenceEquals(selectedLanguage, match))
            {
                SelectedLanguage = match;
                return;
            }

            LocalizationManager.Instance.SetCulture(match.Culture);
            Raise(nameof(SelectedLanguage));
            Raise(nameof(CurrentFlowDirection));
            RefreshLocalizedText();
        }
        finally
        {
            isApplyingOutputTargets = previous;
        }
    }

    /// <summary>
    /// Only a culture starting with "he" flips the layout. For example "he-IL" gives RightToLeft,
    /// while a null selection falls back to "en-GB" and gives LeftToRight.
    /// </summary>
    public FlowDirection CurrentFlowDirection =>
        (SelectedLanguage?.Culture ?? "en-GB").StartsWith("he", StringComparison.OrdinalIgnoreCase)
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

    public bool IsDarkMode
    {
        get => isDarkMode;
        set
        {
            // The theme is applied and persisted only when the value really changes.
            if (Set(ref isDarkMode, value))
            {
                ThemeManager.Apply(value);
                PersistUiPreferences();
            }
        }
    }

    public string? StatusText
    {
        get => statusText;
        set
        {
            // Setting the status directly clears isRefreshing, so a later language change keeps
            // this text instead of replacing it with the workspace status.
            isRefreshing = false;
            Set(ref statusText, value);
        }
    }

    /// <summary>
    /// The field is set without the StatusText setter, so isRefreshing stays true and
    /// RefreshLocalizedText can re-format this message after a language change.
    /// </summary>
    private void SetWorkspaceStatus(string? workspacePath)
    {
        isRefreshing = true;
        // Only the file name is shown. A null path becomes an empty string, so Path.GetFileName
        // returns empty rather than null.
        Set(ref statusText, LocalizeFormat("WorkspaceStatusCurrentFormat", new object[] { Path.GetFileName(workspacePath ?? string.Empty) }), nameof(StatusText));
    }

    /// <summary>
    /// Re-reads every culture-dependent value after a culture switch: it raises notifications for
    /// computed text, rebuilds the plugin summary, renames the first root and re-localizes the
    /// tree, then starts an endpoint status refresh.
    /// </summary>
    private void RefreshLocalizedText()
    {
        Raise(nameof(StatusText));
        Raise(nameof(CurrentWorkspaceCaption));
        Raise(nameof(CurrentWorkspaceDisplayName));
        Raise(nameof(LocalEndpointLastCheckedText));
        Raise(nameof(LocalEndpointRefreshScopeStatusText));
        Raise(nameof(SelectedContextHelpButtonText));
        Raise(nameof(SelectedContextHelpButtonToolTip));
        Raise(nameof(OpenLabSetupAssistantButtonToolTip));
        PluginsStatus = BuildPluginsStatus();

        // The workspace status is rebuilt only while it is the active status message and a
        // workspace path is known.
        if (isRefreshing && !string.IsNullOrWhiteSpace(pendingStatus))
        {
            SetWorkspaceStatus(pendingStatus);
        }

        var root = FindFirstRootNode();
        if (root is not null)
        {
            // The first root is renamed to the localized custom data source caption, and its
            // classification is refreshed under the new culture.
            root.UpdateDisplayName(Localize(AppTextKeys.CustomDataSource));
            UpdateRootClassification(root);
        }

        foreach (var rootNode in RootNodes)
        {
            rootNode.RefreshLocalizedPresentationRecursive();
        }

        // The call is not awaited, so this method returns before the endpoint statuses are
        // refreshed.
        RefreshLocalEndpointStatusesAsync();
    }

    public string? PluginsStatus
    {
        get => pluginsStatus;
        set => Set(ref pluginsStatus, value);
    }

    /// <summary>
    /// pendingStatus holds the current workspace path here, and these members all read that one
    /// field.
    /// </summary>
    public bool HasWorkspacePath => !string.IsNullOrWhiteSpace(pendingStatus);

    public string? CurrentWorkspacePath => pendingStatus;

    /// <summary>
    /// Without a path the localized "unsaved" name is shown, so the null-forgiving operator is
    /// reached only when the path is non-blank.
    /// </summary>
    public string CurrentWorkspaceDisplayName =>
        !string.IsNullOrWhiteSpace(pendingStatus)
            ? Path.GetFileName(pendingStatus)!
            : Localize("WorkspaceUnsaved");

    public bool HasUnsavedWorkspaceChanges => hasUnsavedChanges;

    public string CurrentWorkspaceCaption
    {
        get
        {
            // When there are unsaved changes, the localized suffix is appended to the display
            // name, for example a name followed by a marker.
            return HasUnsavedWorkspaceChanges
                ? CurrentWorkspaceDisplayName + LocalizationManager.Instance["WorkspaceUnsavedSuffix"]
                : CurrentWorkspaceDisplayName;
        }
    }

    public ObservableCollection<RecentWorkspaceItem> RecentWorkspaces => recentWorkspaceItems;

    /// <summary>
    /// Each command property returns a field assigned elsewhere in the class, so bindings always
    /// get the same instance and no command is created here.
    /// </summary>
    public ICommand DiscoverCommand => discoverCommand;

    public ICommand OpenDetailsCommand => openDetailsCommand;

    public ICommand OpenGraphPreviewCommand => openGraphPreviewCommand;

    public ICommand EditConnectionCommand => editConnectionCommand;

    public ICommand AddCustomDataSourceCommand => addCustomDataSourceCommand;

    public ICommand EditCustomDataSourceCommand => editCustomDataSourceCommand;

    public ICommand DetectCustomDataSourceTypeCommand => detectCustomDataSourceTypeCommand;

    public ICommand RemoveCustomDataSourceCommand => removeCustomDataSourceCommand;

    public ICommand OpenPluginsCommand => openPluginsCommand;

    public ICommand OpenLogsCommand => openLogsCommand;

    public ICommand OpenHelpCommand => openHelpCommand;

    public ICommand OpenGetStartedCommand => openGetStartedCommand;

    public ICommand OpenSupportChatCommand => openSupportChatCommand;

    public ICommand OpenSelectedContextHelpCommand => openSelectedContextHelpCommand;

    public ICommand OpenLabSetupAssistantCommand => openLabSetupAssistantCommand;

    public ICommand OpenAiAdvisorCommand => openAiAdvisorCommand;

    public ICommand OpenOutputTargetComposerCommand => openOutputTargetComposerCommand;

    public ICommand NewWorkspaceCommand => newWorkspaceCommand;

    public ICommand OpenWorkspaceCommand => openWorkspaceCommand;

    public ICommand SaveWorkspaceCommand => saveWorkspaceCommand;

    public ICommand SaveWorkspaceAsCommand => saveWorkspaceAsCommand;

    public ICommand ExportWorkspaceXmlCommand => exportWorkspaceXmlCommand;

    public ICommand ImportWorkspaceXmlCommand => importWorkspaceXmlCommand;

    public ICommand ClearRecentWorkspacesCommand => clearRecentWorkspacesCommand;

    public ICommand SaveWorkspaceAndExitCommand => saveWorkspaceAndExitCommand;

    public ICommand RemoveSelectedDiscoveryScopeCommand => removeSelectedDiscoveryScopeCommand;

    public ICommand RefreshLocalEndpointStatusesCommand => refreshLocalEndpointStatusesCommand;

    public ICommand TestConnectionCommand => testConnectionCommand;

    public ICommand LoadTablesCommand => loadTablesCommand;

    public ICommand RunSampleQueryCommand => runSampleQueryCommand;

    public ICommand GenerateDeployablesCommand => generateDeployablesCommand;

    public ICommand ExportDataCatalogCsvCommand => exportDataCatalogCsvCommand;

    public ICommand ExportDataCatalogExcelCommand => exportDataCatalogExcelCommand;

    public ICommand RemoveSelectedDataCatalogEntryCommand => removeSelectedDataCatalogEntryCommand;

    public ICommand ClearDataCatalogCommand => clearDataCatalogCommand;

    public ICommand ExportOutputDataCsvCommand => exportOutputDataCsvCommand;

    public ICommand ExportOutputDataExcelCommand => exportOutputDataExcelCommand;

    public ICommand MoveOutputColumnUpCommand => moveOutputColumnUpCommand;

    public ICommand MoveOutputColumnDownCommand => moveOutputColumnDownCommand;

    public ICommand ShowAllOutputColumnsCommand => showAllOutputColumnsCommand;

    public ICommand HideAllOutputColumnsCommand => hideAllOutputColumnsCommand;

    private void PopulateTargetKinds()
    {
        // The kind is captured before Clear so the earlier choice can be found again in the
        // rebuilt list.
        var selectedKind = SelectedTargetKind?.Kind;
        TargetKinds.Clear();
        TargetKinds.Add(new TargetKindOption { Kind = TargetKind.LocalMachine, Display = LocalizationManager.Instance["TargetKind_LocalMachine"] });
        TargetKinds.Add(new TargetKindOption { Kind = TargetKind.RemoteSqlServer, Display = LocalizationManager.Instance["TargetKind_RemoteSqlServer"] });
        TargetKinds.Add(new TargetKindOption { Kind = TargetKind.SqlServerInstance, Display = LocalizationManager.Instance["TargetKind_SqlServerInstance"] });
        TargetKinds.Add(new TargetKindOption { Kind = TargetKind.Host, Display = LocalizationManager.Instance["TargetKind_Host"] });
        TargetKinds.Add(new TargetKindOption { Kind = TargetKind.Domain, Display = LocalizationManager.Instance["TargetKind_Domain"] });
        TargetKinds.Add(new TargetKindOption { Kind = TargetKind.IPv4Network, Display = LocalizationManager.Instance["TargetKind_IPv4Network"] });
        TargetKinds.Add(new TargetKindOption { Kind = TargetKind.EnvironmentVariables, Display = LocalizationManager.Instance["TargetKind_EnvironmentVariables"] });
        // The option of the kind selected before is selected again in the new list, else the first.
        SelectedTargetKind = TargetKinds.FirstOrDefault(option => option.Kind == selectedKind) ?? TargetKinds.First();
    }

    /// <summary>
    /// The selection falls back in order: the requested seconds, then 5, then the first option. For
    /// example, a requested 7 finds no option, so the 5-second entry is chosen.
    /// </summary>
    private void PopulateRefreshIntervals(int selectedSeconds = 5)
    {
        LocalEndpointRefreshIntervals.Clear();
        LocalEndpointRefreshIntervals.Add(new LocalEndpointRefreshIntervalOption { Seconds = 3, Display = LocalizationManager.Instance["LocalEndpointRefreshInterval3s"] });
        LocalEndpointRefreshIntervals.Add(new LocalEndpointRefreshIntervalOption { Seconds = 5, Display = LocalizationManager.Instance["LocalEndpointRefreshInterval5s"] });
        LocalEndpointRefreshIntervals.Add(new LocalEndpointRefreshIntervalOption { Seconds = 10, Display = LocalizationManager.Instance["LocalEndpointRefreshInterval10s"] });
        LocalEndpointRefreshIntervals.Add(new LocalEndpointRefreshIntervalOption { Seconds = 0, Display = LocalizationManager.Instance["LocalEndpointRefreshIntervalDisabled"] });
        SelectedLocalEndpointRefreshInterval = LocalEndpointRefreshIntervals.FirstOrDefault(option => option.Seconds == selectedSeconds)
                                              ?? LocalEndpointRefreshIntervals.FirstOrDefault(option => option.Seconds == 5)
                                              ?? LocalEndpointRefreshIntervals.First();
        // The field is written directly, so the seconds property is raised by hand to update its
        // bindings.
        refreshSeconds = SelectedLocalEndpointRefreshInterval?.Seconds ?? 5;
        Raise(nameof(SelectedLocalEndpointRefreshSeconds));
    }

    private string BuildPluginsStatus()
    {
        var providers = pluginCatalog.DiscoveryProviders.Count;
        var connectors = pluginCatalog.Connectors.Count;
        var errors = pluginCatalog.LoadErrors.Count;
        var disabled = pluginCatalog.DisabledCount;

        // Parts are joined with " • ". For example, 2 disabled plugins and 1 load error give the
        // base text, then " • " and the disabled text, then " • ", the errors prefix and "1".
        var status = string.Format(LocalizationManager.Instance["PluginStatus"], providers, connectors);
        if (disabled > 0)
        {
            status += " • " + string.Format(LocalizationManager.Instance["PluginStatus_DisabledFormat"], disabled);
        }

        if (errors > 0)
        {
            status += " • " + LocalizationManager.Instance["PluginStatus_ErrorsPrefix"] + errors;
        }

        return status;
    }

    /// <summary>
    /// Builds a discovery message from a host check. Up to three resolved addresses are listed. A
    /// host not pinged is reported as "Host", a successful ping reports the round trip (0 when
    /// missing), and any other result becomes a "Warning".
    /// </summary>
    private static DiscoveryMessage BuildPingSummary(HostCheckResult result)
    {
        var addresses = string.Join(", ", result.ResolvedAddresses.Take(3));
        if (!result.PingAttempted)
        {
            return new DiscoveryMessage("Host", string.Format(Localize("DiscoveryHostResolvedNoPing"), addresses));
        }

        if (result.PingStatus == IPStatus.Success)
        {
            return new DiscoveryMessage("Host", string.Format(Localize("DiscoveryHostPingSuccess"), addresses, result.RoundtripTime.GetValueOrDefault()));
        }

        // The ping detail is preferred. Without it, the status name is shown, or "Unknown" when no
        // status was recorded.
        var detail = !string.IsNullOrWhiteSpace(result.PingDetail)
            ? result.PingDetail
            : string.Format(Localize("PingStatusUnknown"), result.PingStatus?.ToString() ?? "Unknown");
        return new DiscoveryMessage("Warning", string.Format(Localize("DiscoveryHostPingFailed"), addresses, detail));
    }

    /// <summary>
    /// Only unreachable host and unreachable network replies add the replying address, because
    /// those are the cases where a router may answer on the target's behalf.
    /// </summary>
    private static string DescribePingReply(PingReply reply)
    {
        return reply.Status switch
        {
            IPStatus.Success => string.Format(Localize("PingStatusSuccess"), reply.RoundtripTime),
            IPStatus.TimedOut => Localize("PingStatusTimedOut"),
            IPStatus.DestinationHostUnreachable => DescribePingAddress(reply, Localize("PingStatusHostUnreachable")),
            IPStatus.DestinationNetworkUnreachable => DescribePingAddress(reply, Localize("PingStatusNetworkUnreachable")),
            IPStatus.TtlExpired => Localize("PingStatusTtlExpired"),
            _ => string.Format(Localize("PingStatusUnknown"), reply.Status)
        };
    }

    private static string DescribePingAddress(PingReply reply, string prefix)
    {
        var address = reply.Address?.ToString();
        if (string.IsNullOrWhiteSpace(address) || string.Equals(address, IPAddress.None.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return prefix;
        }

        return string.Format(Localize("PingStatusDetail"), address, prefix);
    }

    /// <summary>
    /// The local machine ignores the target and uses the machine name. Other kinds use the target,
    /// or the fallback when the target is blank. For example, a target of "  " and a fallback of "
    /// db1 " give "db1", and two blank values give an empty string.
    /// </summary>
    private static string ResolveTargetName(TargetKind kind, string? target, string? fallback = null)
    {
        return kind switch
        {
            TargetKind.LocalMachine => Environment.MachineName,
            TargetKind.SqlServerInstance => NormalizeServerName(string.IsNullOrWhiteSpace(target) ? fallback : target),
            _ => (string.IsNullOrWhiteSpace(target) ? fallback : target)?.Trim() ?? string.Empty
        };
    }

    private static string BuildTargetLabel(TargetKind kind, string? target, string? fallback = null)
    {
        var normalized = ResolveTargetName(kind, target, fallback);
        // The colon is trimmed when the name is empty. For example, Host with "srv01" gives
        // "Host:srv01", but Host with no name gives "Host".
        return $"{kind}:{normalized}".TrimEnd(':');
    }

    private static bool TryGetTargetKind(DataSourceNode node, out TargetKind kind)
    {
        // Callers use kind only when true is returned. When Enum.TryParse fails, it sets kind to
        // the default enum value. Matching ignores case, so "host" and "Host" both parse.
        kind = TargetKind.IPv4Network;
        return node.Properties.TryGetValue("scope.kind", out var scopeKindText) &&
               Enum.TryParse(scopeKindText, ignoreCase: true, out kind);
    }

    /// <summary>
    /// Normalizes a node that records a discovery scope. Its kind, target, display name, connection
    /// label and host are rewritten from the stored scope, and the same request and labels are
    /// pushed to each direct child.
    /// </summary>
    private static void ApplyTargetDetails(DataSourceNode node)
    {
        // Nodes without a parsable scope.kind are not scope roots and are left unchanged.
        if (!TryGetTargetKind(node, out var kind))
        {
            return;
        }

        var target = node.Properties.TryGetValue("scope.target", out var storedTarget) ? storedTarget : null;
        var normalized = ResolveTargetName(kind, target, node.DisplayName);
        var displayName = kind switch
        {
            TargetKind.LocalMachine => Environment.MachineName,
            TargetKind.SqlServerInstance => string.IsNullOrWhiteSpace(normalized) ? node.DisplayName : normalized,
            _ => string.IsNullOrWhiteSpace(normalized) ? node.DisplayName : normalized
        };
        var description = BuildTargetLabel(kind, normalized, node.DisplayName);
        var request = new DiscoveryRequest
        {
            Kind = kind,
            Target = normalized
        };

        node.DisplayName = displayName;
        node.Properties[Constants.ConnectionKey] = description;
        // The kind is written back in its canonical enum spelling and the target in its normalized
        // form, so later label comparisons see consistent text.
        node.Properties["scope.kind"] = kind.ToString();
        node.Properties["scope.target"] = normalized;
        node.Properties[Constants.HostKey] = displayName;

        foreach (var child in node.Children)
        {
            ApplyDiscoveryProperties(child, request, description, displayName);
        }
    }

    private static bool IsGroupKind(DataSourceNode node)
    {
        // These four kinds are server or instance groups, the only nodes treated as mergeable
        // duplicates or empty placeholders.
        return node.Kind == Constants.NamedInstanceKind ||
               node.Kind == Constants.DatabaseServerKind ||
               node.Kind == Constants.ServerInstanceKind ||
               node.Kind == NodeKind.SqlServiceInstance;
    }

    private static bool IsEmptyPlaceholder(DataSourceNode node)
    {
        if (!IsGroupKind(node))
        {
            return false;
        }

        if (node.Children.Count > 0)
        {
            return false;
        }

        // A group with no children and no connection string has nothing to show, so the merge step
        // drops it.
        return string.IsNullOrWhiteSpace(node.ConnectionString);
    }

    private static bool IsPlaceholderNode(DataSourceNode node)
    {
        if (node.Type == DataSourceType.Notice)
        {
            return true;
        }

        var text = node.DisplayName ?? string.Empty;
        // Besides notice nodes, entries whose display name starts with "Logs at " (in any case)
        // count as placeholders.
        return text.StartsWith("Logs at ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs from the last child back to the first, so RemoveAt does not shift children not yet
    /// visited. A removed child's own subtree is not searched, and the count includes removals at
    /// every depth.
    /// </summary>
    private static int RemovePlaceholders(DataSourceNode node)
    {
        var removed = 0;
        for (var index = node.Children.Count - 1; index >= 0; index--)
        {
            var child = node.Children[index];
            if (IsPlaceholderNode(child))
            {
                node.Children.RemoveAt(index);
                removed++;
                continue;
            }

            removed += RemovePlaceholders(child);
        }

        return removed;
    }

    /// <summary>
    /// Children are merged before their parent, so each child's subtree is already clean when
    /// siblings are compared.
    /// </summary>
    private static void MergeDuplicateNodes(DataSourceNode node)
    {
        RemovePlaceholders(node);

        for (var index = 0; index < node.Children.Count; index++)
        {
            MergeDuplicateNodes(node.Children[index]);
        }

        var unique = new List<DataSourceNode>();
        foreach (var child in node.Children)
        {
            // Empty group placeholders are dropped only here, after their own subtrees have been
            // merged, so a group that emptied during merging is removed too.
            if (IsEmptyPlaceholder(child))
            {
                continue;
            }

            if (IsGroupKind(child))
            {
                // Only group kinds are merged. Other children are always kept in their original
                // order, and the first group of each match keeps its position.
                var duplicate = unique.FirstOrDefault(existing => IsSamePlaceholderCandidate(existing, child));
                if (duplicate is not null)
                {
                    // The first node's values win. A later duplicate only fills a blank subtitle
                    // or description and adds property keys that are missing.
                    if (string.IsNullOrWhiteSpace(duplicate.Subtitle) && !string.IsNullOrWhiteSpace(child.Subtitle))
                    {
                        duplicate.Subtitle = child.Subtitle;
                    }

                    if (string.IsNullOrWhiteSpace(duplicate.Description) && !string.IsNullOrWhiteSpace(child.Description))
                    {
                        duplicate.Description = child.Description;
                    }

                    foreach (var property in child.Properties)
                    {
                        if (!duplicate.Properties.ContainsKey(property.Key))
                        {
                            duplicate.Properties[property.Key] = property.Value;
                        }
                    }

                    foreach (var grandChild in child.Children)
                    {
                        // The duplicate's children are moved under the surviving node, and that
                        // node is merged again, because the moved children may duplicate children
                        // it already had.
                        duplicate.Children.Add(grandChild);
                    }

                    MergeDuplicateNodes(duplicate);
                    continue;
                }
            }

            unique.Add(child);
        }

        // The list is replaced only after the loop, because removing entries from node.Children
        // while enumerating it would fail.
        node.Children.Clear();
        node.Children.AddRange(unique);
    }

    /// <summary>
    /// The scope label is preferred. Without a scope, the stored connection label is used, and with
    /// neither the result is null, so that node is never treated as a duplicate.
    /// </summary>
    private static string? GetTargetLabel(DataSourceNode node)
    {
        if (TryGetTargetKind(node, out var kind))
        {
            var target = node.Properties.TryGetValue("scope.target", out var storedTarget) ? storedTarget : null;
            return BuildTargetLabel(kind, target, node.DisplayName);
        }

        if (node.Properties.TryGetValue(Constants.ConnectionKey, out var connection))
        {
            return connection;
        }

        return null;
    }

    private void RemoveDuplicateRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walks from the end, so the last root with a given label is the one kept and earlier
        // roots with the same label are removed. Label comparison ignores case.
        for (var index = RootNodes.Count - 1; index >= 0; index--)
        {
            var node = RootNodes[index];
            // Each root is normalized before its key is read, so roots entered with different
            // spelling or spacing produce the same label.
            ApplyTargetDetails(node.Model);

            var key = GetTargetLabel(node.Model);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (!seen.Add(key))
            {
                RootNodes.RemoveAt(index);
            }
        }
    }
}
