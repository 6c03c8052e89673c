/*
 * Builds and maintains the explorer's discovery tree and the per-table catalog field selections.
 * CreateDiscoveryNode turns a discovery request, its messages and the discovered nodes into one
 * scope node with a diagnostics branch and a results branch. For server requests, the discovered
 * nodes are cloned through regex rewriting of names, values and connection strings. UpsertRootNode
 * places that scope among RootNodes by target label, and ExpandNodeForSelection and SelectNode
 * then open and select part of it. Other helpers keep target history, remove a confirmed scope,
 * decide which nodes still need lazy loading, build workbook chart and error nodes, and keep
 * catalogSelections in step with CatalogStore and CatalogSchemaEntries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AppUpdates;
using DataSourceExplorer.Services;
using ResourceStrings = global::Localization.ResourceStrings;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Produces a scope node whose children are a diagnostics branch and a results branch, in that
    /// order. Every node below the scope is stamped with the same scope key, kind, target and
    /// label, so any of them can be traced back to this run. The caller's discovered nodes are only
    /// read, never modified.
    /// </summary>
    private DataSourceNode CreateDiscoveryNode(
        DiscoveryRequest request,
        IReadOnlyList<DiscoveryMessage> messages,
        IReadOnlyList<DataSourceNode> discoveredNodes)
    {
        // The target is resolved once, and the key, label and stamped properties all derive from
        // normalizedRequest rather than the raw input, so they cannot disagree.
        string resolvedTarget = ResolveTargetName(request.Kind, request.Target, null);
        DiscoveryRequest normalizedRequest = new()
        {
            Kind = request.Kind,
            Target = resolvedTarget
        };
        string scopeKey = NormalizeRequestTarget(normalizedRequest);
        string scopeLabel = ResolveTarget(normalizedRequest);
        string kindDisplay = GetKindDisplayName(request.Kind);
        DataSourceNode scopeNode = new()
        {
            DisplayName = scopeLabel,
            Type = DataSourceType.File,
            Kind = ResourceStrings.DiscoveryNodeKind(),
            Subtitle = kindDisplay,
            Description = string.Join(Environment.NewLine, messages.Select(message => message.Message))
        };
        scopeNode.Properties[ResourceStrings.NodeRoleKey()] = ResourceStrings.DiscoveryScopeRole();
        scopeNode.Properties[ResourceStrings.DiscoveryScopeKey()] = scopeKey;
        scopeNode.Properties[ResourceStrings.DiscoveryKindKey()] = normalizedRequest.Kind.ToString();
        // The target is stored trimmed, and a null target becomes ResourceStrings.EmptyValue(),
        // matching what ApplyDiscoveryProperties writes on every descendant.
        scopeNode.Properties[ResourceStrings.DiscoveryTargetKey()] = normalizedRequest.Target?.Trim() ?? ResourceStrings.EmptyValue();
        scopeNode.Properties[ResourceStrings.DiscoveryLabelKey()] = scopeLabel;
        DataSourceNode diagnosticsNode = new()
        {
            DisplayName = Localize(ResourceStrings.DiagnosticsTitle()),
            Type = DataSourceType.File,
            Kind = ResourceStrings.DiscoveryNodeKind(),
            Subtitle = messages.Count.ToString(CultureInfo.InvariantCulture),
            Description = scopeNode.Description
        };
        diagnosticsNode.Properties[ResourceStrings.NodeRoleKey()] = ResourceStrings.DiagnosticsRole();
        diagnosticsNode.Properties[ResourceStrings.DiscoverySectionKey()] = ResourceStrings.DiagnosticsSection();
        // Each message becomes one child in the given order, with its Level used as the subtitle
        // and also kept as a property for later lookup.
        foreach (DiscoveryMessage message in messages)
        {
            DataSourceNode messageNode = new()
            {
                DisplayName = message.Message,
                Type = DataSourceType.File,
                Kind = ResourceStrings.DiscoveryNodeKind(),
                Subtitle = message.Level,
                Description = message.Message
            };
            messageNode.Properties[ResourceStrings.LevelKey()] = message.Level;
            messageNode.Properties[ResourceStrings.DiscoverySectionKey()] = ResourceStrings.DiagnosticEntrySection();
            diagnosticsNode.Children.Add(messageNode);
        }

        // Nodes are cloned with masking before anything else touches them, so the caller's
        // discovered nodes are never changed. Clones that are themselves placeholders are dropped
        // here, so sources whose children are not loaded yet are kept.
        List<DataSourceNode> maskedNodes = discoveredNodes
            .Select(discoveredNode => CloneNodeMasked(discoveredNode, request))
            .Where(maskedNode => !IsPlaceholderNode(maskedNode))
            .ToList();
        foreach (DataSourceNode maskedNode in maskedNodes)
        {
            RemovePlaceholders(maskedNode);
        }

        // The subtitle set here is provisional; it is recomputed after merging and after the
        // possible no-results entry.
        DataSourceNode resultsNode = new()
        {
            DisplayName = Localize(ResourceStrings.ResultsTitle()),
            Type = DataSourceType.File,
            Kind = ResourceStrings.DiscoveryNodeKind(),
            Subtitle = SumNodeCounts(maskedNodes).ToString(CultureInfo.InvariantCulture),
            Description = scopeLabel
        };
        resultsNode.Properties[ResourceStrings.NodeRoleKey()] = ResourceStrings.ResultsRole();
        resultsNode.Properties[ResourceStrings.DiscoverySectionKey()] = ResourceStrings.ResultsSection();
        foreach (DataSourceNode maskedNode in maskedNodes)
        {
            // Each clone is stamped before it is attached; the stamping recurses, so every
            // descendant carries the scope properties too.
            ApplyDiscoveryProperties(maskedNode, normalizedRequest, scopeKey, scopeLabel);
            resultsNode.Children.Add(maskedNode);
        }

        // Merging runs before the empty check and the final count, so both of those see the merged
        // children.
        MergeDuplicateNodes(resultsNode);
        // An empty results branch gets one placeholder child with the localized no-results text,
        // so the user sees an explanation instead of a leaf with nothing under it.
        if (resultsNode.Children.Count == 0)
        {
            resultsNode.Children.Add(new DataSourceNode
            {
                DisplayName = Localize(ResourceStrings.NoResultsText()),
                Type = DataSourceType.Server,
                Kind = ResourceStrings.PlaceholderKind(),
                Subtitle = string.Empty,
                Description = Localize(ResourceStrings.NoResultsText())
            });
        }

        // The count is taken again over the final children, so merged duplicates are not counted
        // twice.
        resultsNode.Subtitle = SumNodeCounts(resultsNode.Children).ToString(CultureInfo.InvariantCulture);
        // Both branch nodes are stamped only once their children are in place, so every message
        // entry and the no-results placeholder get the scope properties as well.
        ApplyDiscoveryProperties(diagnosticsNode, normalizedRequest, scopeKey, scopeLabel);
        ApplyDiscoveryProperties(resultsNode, normalizedRequest, scopeKey, scopeLabel);
        // ExpandNodeForSelection finds the results branch by its content (a child whose children
        // are data sources), not by this position.
        scopeNode.Children.Add(diagnosticsNode);
        scopeNode.Children.Add(resultsNode);
        ApplyTargetDetails(scopeNode);
        return scopeNode;
    }

    /// <summary>
    /// Replaces the first root whose target label matches the key, ignoring case, or appends the
    /// node when none matches. Either way the new view model becomes SelectedNode. A replaced root
    /// is dropped wholesale, so its expansion state is not carried over to the new view model. The
    /// key falls back to DisplayName when the node has no target label.
    /// </summary>
    private DataSourceNodeViewModel UpsertRootNode(DataSourceNode node)
    {
        // This runs before the key is read, so the key reflects whatever ApplyTargetDetails sets
        // on the node.
        ApplyTargetDetails(node);
        string key = GetTargetLabel(node) ?? node.DisplayName;
        DataSourceNodeViewModel viewModel = new(node, null);
        for (int index = 0; index < RootNodes.Count; index++)
        {
            if (string.Equals(GetTargetLabel(RootNodes[index].Model), key, StringComparison.OrdinalIgnoreCase))
            {
                RootNodes[index] = viewModel;
                SelectedNode = viewModel;
                return viewModel;
            }
        }

        RootNodes.Add(viewModel);
        SelectedNode = viewModel;
        return viewModel;
    }

    /// <summary>
    /// Opens a freshly added scope. When exactly one data source exists anywhere in the subtree,
    /// including the node itself, it is revealed and selected. Otherwise the node stays selected
    /// and each direct data-source child of the results branch is expanded. For example, a
    /// discovery that finds one database selects that database, while one that finds three leaves
    /// the scope selected with all three opened. A null node is ignored.
    /// </summary>
    private void ExpandNodeForSelection(DataSourceNodeViewModel node)
    {
        if (node == null)
        {
            return;
        }

        node.IsExpanded = true;
        // The results branch is recognised as the first child that has any data-source grandchild;
        // a scope with no data sources leaves this null.
        DataSourceNodeViewModel? resultsNode = node.Children.FirstOrDefault(child => child.Children.Any(grandChild => grandChild.IsDataSource));
        if (resultsNode != null)
        {
            resultsNode.IsExpanded = true;
        }

        // GetDescendants yields the node itself first, so a scope that is itself a data source
        // counts toward the single-match case.
        List<DataSourceNodeViewModel> dataSources = GetDescendants(node).Where(descendant => descendant.IsDataSource).ToList();
        if (dataSources.Count == 1)
        {
            DataSourceNodeViewModel dataSource = dataSources[0];
            ExpandAncestors(dataSource);
            SelectNode(dataSource);
            return;
        }

        if (resultsNode != null)
        {
            foreach (DataSourceNodeViewModel child in resultsNode.Children.Where(child => child.IsDataSource))
            {
                child.IsExpanded = true;
            }
        }

        SelectNode(node);
    }

    /// <summary>
    /// A lazy depth-first pre-order walk: the node first, then each child's subtree in order. It
    /// covers only view-model children that already exist, not unloaded ones.
    /// </summary>
    private static IEnumerable<DataSourceNodeViewModel> GetDescendants(DataSourceNodeViewModel node)
    {
        yield return node;
        foreach (DataSourceNodeViewModel child in node.Children)
        {
            foreach (DataSourceNodeViewModel descendant in GetDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Expands the node itself and then every ancestor up to the root, so the node becomes visible
    /// in the tree.
    /// </summary>
    private static void ExpandAncestors(DataSourceNodeViewModel node)
    {
        DataSourceNodeViewModel? current = node;
        while (current != null)
        {
            current.IsExpanded = true;
            current = current.Parent;
        }
    }

    /// <summary>
    /// Clears IsSelected on every node under every root first, so at most one node in all trees
    /// stays marked. It then reveals the target and makes it SelectedNode.
    /// </summary>
    private void SelectNode(DataSourceNodeViewModel node)
    {
        foreach (DataSourceNodeViewModel root in RootNodes)
        {
            foreach (DataSourceNodeViewModel descendant in GetDescendants(root))
            {
                descendant.IsSelected = false;
            }
        }

        ExpandAncestors(node);
        node.IsSelected = true;
        SelectedNode = node;
    }

    /// <summary>
    /// Keeps history most-recent-first, with no case-insensitive duplicates, capped at
    /// MaxTargetHistory. Blank or null input is ignored. For example, history [B, a] plus "A "
    /// becomes [A, B].
    /// </summary>
    private void RecordTargetHistory(string target)
    {
        string trimmed = target?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return;
        }

        // Walking backwards lets RemoveAt run mid-loop without skipping the entry that shifts into
        // the removed slot.
        for (int index = TargetHistory.Count - 1; index >= 0; index--)
        {
            if (string.Equals(TargetHistory[index], trimmed, StringComparison.OrdinalIgnoreCase))
            {
                TargetHistory.RemoveAt(index);
            }
        }

        TargetHistory.Insert(0, trimmed);
        // Drops the oldest entries from the end until the count is within the cap.
        while (TargetHistory.Count > MaxTargetHistory)
        {
            TargetHistory.RemoveAt(TargetHistory.Count - 1);
        }
    }

    /// <summary>
    /// Climbs to the top-level ancestor and returns it only if it carries the discovery scope key;
    /// a parentless node without the key gives null. Intermediate nodes are not checked for the
    /// key.
    /// </summary>
    private DataSourceNodeViewModel? FindDataSourceRoot(DataSourceNodeViewModel? node)
    {
        DataSourceNodeViewModel? current = node;
        while (current != null)
        {
            if (current.Parent == null && current.Model.Properties.ContainsKey(ResourceStrings.DiscoveryScopeKey()))
            {
                return current;
            }

            current = current.Parent;
        }

        return null;
    }

    /// <summary>
    /// Returns true when selected is node itself or lies anywhere beneath it, found by walking up
    /// from selected.
    /// </summary>
    private static bool IsSelfOrAncestorOf(DataSourceNodeViewModel node, DataSourceNodeViewModel? selected)
    {
        DataSourceNodeViewModel? current = selected;
        while (current != null)
        {
            if (ReferenceEquals(current, node))
            {
                return true;
            }

            current = current.Parent;
        }

        return false;
    }

    /// <summary>
    /// Removes the scope that contains the current selection after a Yes/No confirmation. Nothing
    /// happens when there is no enclosing scope, the user declines, or the scope is no longer in
    /// RootNodes. After a removal, the workspace is saved and scope-dependent bindings and the
    /// remove command are told to re-query.
    /// </summary>
    private void ConfirmRemoveSelectedScope()
    {
        DataSourceNodeViewModel? scope = FindDataSourceRoot(SelectedNode);
        if (scope == null)
        {
            return;
        }

        MessageBoxResult result = MessageBox.Show(
            LocalizeFormat(ResourceStrings.ConfirmRemoveScopeMessage(), new object[] { scope.DisplayName }),
            Localize(ResourceStrings.ConfirmRemoveScopeTitle()),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The name is captured before removal, for the status message.
        string scopeName = scope.DisplayName;
        if (!RootNodes.Remove(scope))
        {
            return;
        }

        // This is checked after the modal dialog, so the selection is cleared only if it still
        // lies inside the removed scope.
        if (IsSelfOrAncestorOf(scope, SelectedNode))
        {
            SelectedNode = null;
        }

        StatusText = LocalizeFormat(ResourceStrings.ScopeRemovedStatus(), new object[] { scopeName });
        // Saving and notifying come after the tree change, so the saved workspace and the
        // command's enabled state both reflect the removal.
        SaveWorkspace();
        Raise(ResourceStrings.DiscoveryScopesPropertyName());
        ((RelayCommand)RemoveSelectedDiscoveryScopeCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Overwrites the four discovery properties on the node and on every descendant, recursively;
    /// existing values under those keys are replaced.
    /// </summary>
    private static void ApplyDiscoveryProperties(DataSourceNode node, DiscoveryRequest request, string scopeKey, string scopeLabel)
    {
        node.Properties[ResourceStrings.DiscoveryScopeKey()] = scopeKey;
        node.Properties[ResourceStrings.DiscoveryKindKey()] = request.Kind.ToString();
        node.Properties[ResourceStrings.DiscoveryTargetKey()] = request.Target?.Trim() ?? ResourceStrings.EmptyValue();
        node.Properties[ResourceStrings.DiscoveryLabelKey()] = scopeLabel;
        foreach (DataSourceNode child in node.Children)
        {
            ApplyDiscoveryProperties(child, request, scopeKey, scopeLabel);
        }
    }

    /// <summary>
    /// Gives the display label for a scope. For the File kind it is always the local machine name,
    /// whatever the target. For other kinds it is the resolved target, or the kind's display name
    /// when that is blank.
    /// </summary>
    private string ResolveTarget(DiscoveryRequest request)
    {
        string target = ResolveTargetName(request.Kind, request.Target, null);
        return request.Kind switch
        {
            TargetKind.File => Environment.MachineName,
            TargetKind.Server => string.IsNullOrWhiteSpace(target) ? GetKindDisplayName(request.Kind) : target,
            _ => string.IsNullOrWhiteSpace(target) ? GetKindDisplayName(request.Kind) : target
        };
    }

    private string NormalizeRequestTarget(DiscoveryRequest request)
    {
        return BuildTargetLabel(request.Kind, request.Target, null);
    }

    /// <summary>
    /// Looks up the display text among TargetKinds and falls back to the enum name when no option
    /// matches.
    /// </summary>
    private string GetKindDisplayName(TargetKind kind)
    {
        return TargetKinds.FirstOrDefault(option => option.Value == kind)?.Display
            ?? kind.ToString();
    }

    /// <summary>
    /// Reduces a server target to a bare host name. Null or blank input gives EmptyValue(). A value
    /// that starts with BracketOpen and contains BracketClose returns the trimmed text between its
    /// first character and the last BracketClose. A value with exactly one colon and an integer
    /// after it loses that suffix: "db01:1433" gives "db01", while "db01:abc" and "a:b:1" are
    /// returned unchanged.
    /// </summary>
    private static string NormalizeServerName(string? target)
    {
        string trimmed = target?.Trim() ?? ResourceStrings.EmptyValue();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return ResourceStrings.EmptyValue();
        }

        if (trimmed.StartsWith(ResourceStrings.BracketOpen(), StringComparison.Ordinal)
            && trimmed.Contains(ResourceStrings.BracketClose(), StringComparison.Ordinal))
        {
            int closeIndex = trimmed.LastIndexOf(ResourceStrings.BracketClose(), StringComparison.Ordinal);
            // A close marker at index 1 would leave nothing inside, so that case falls through to
            // the colon check.
            if (closeIndex > 1)
            {
                return trimmed[1..closeIndex].Trim();
            }
        }

        if (trimmed.Count(character => character == ':') == 1)
        {
            int colonIndex = trimmed.LastIndexOf(':');
            if (colonIndex > 0 && int.TryParse(trimmed[(colonIndex + 1)..], out _))
            {
                return trimmed[..colonIndex].Trim();
            }
        }

        return trimmed;
    }

    /// <summary>
    /// Counts only nodes whose Kind is CountedNodeKind anywhere in the subtree; other nodes add
    /// nothing themselves but still pass on their descendants' counts. For example, a group holding
    /// two counted nodes that each hold one counted child gives 4.
    /// </summary>
    private static int CountNodes(DataSourceNode node)
    {
        if (node.Kind != ResourceStrings.CountedNodeKind())
        {
            return node.Children.Sum(CountNodes);
        }

        return 1 + node.Children.Sum(CountNodes);
    }

    private static int SumNodeCounts(IEnumerable<DataSourceNode> nodes)
    {
        return nodes.Sum(CountNodes);
    }

    /// <summary>
    /// Deep-copies a node and its subtree. For server requests, DisplayName goes through
    /// RedactSecrets, while Subtitle, every property value and ConnectionString have host
    /// references replaced by the normalized server name. For other kinds, values are copied apart
    /// from DisplayName being trimmed and a null Description becoming empty.
    /// </summary>
    private static DataSourceNode CloneNodeMasked(DataSourceNode node, DiscoveryRequest request)
    {
        string serverName = request.Kind == TargetKind.Server
            ? NormalizeServerName(request.Target)
            : string.Empty;
        DataSourceNode clone = new()
        {
            DisplayName = RedactSecrets(node.DisplayName, request.Kind),
            Type = node.Type,
            Kind = node.Kind,
            Subtitle = RedactValue(node.Subtitle, request.Kind, serverName),
            Description = node.Description ?? string.Empty,
            ConnectionString = RedactConnectionString(node.ConnectionString, request.Kind, serverName)
        };
        foreach (var (key, value) in node.Properties)
        {
            clone.Properties[key] = RedactValue(value, request.Kind, serverName);
        }

        foreach (DataSourceNode child in node.Children)
        {
            clone.Children.Add(CloneNodeMasked(child, request));
        }

        return clone;
    }

    /// <summary>
    /// Non-server kinds and blank text are returned trimmed and otherwise unchanged. Server text
    /// goes through eight resource-supplied regex replacements in a fixed order: the first four
    /// delete their matches, three of them ignoring case, and the last four substitute their paired
    /// replacements. Spaces, hyphens and slashes left at either end are then trimmed. Each pattern
    /// sees the previous one's output, so their order matters.
    /// </summary>
    private static string RedactSecrets(string? text, TargetKind kind)
    {
        string result = text?.Trim() ?? string.Empty;
        if (kind != TargetKind.Server || string.IsNullOrWhiteSpace(result))
        {
            return result;
        }

        result = Regex.Replace(result, ResourceStrings.RedactionPattern1(), string.Empty, RegexOptions.IgnoreCase);
        result = Regex.Replace(result, ResourceStrings.RedactionPattern2(), string.Empty, RegexOptions.IgnoreCase);
        result = Regex.Replace(result, ResourceStrings.RedactionPattern3(), string.Empty, RegexOptions.IgnoreCase);
        result = Regex.Replace(result, ResourceStrings.RedactionPattern4(), string.Empty);
        result = Regex.Replace(result, ResourceStrings.RedactionPattern5(), ResourceStrings.RedactionReplacement5());
        result = Regex.Replace(result, ResourceStrings.RedactionPattern6(), ResourceStrings.RedactionReplacement6());
        result = Regex.Replace(result, ResourceStrings.RedactionPattern7(), ResourceStrings.RedactionReplacement7());
        result = Regex.Replace(result, ResourceStrings.RedactionPattern8(), ResourceStrings.RedactionReplacement8());
        return result.Trim(' ', '-', '/');
    }

    /// <summary>
    /// Turns null into empty text. Text is left unchanged unless the kind is Server and both the
    /// server name and the text are non-blank. RedactConnectionString below differs only in keeping
    /// null as null.
    /// </summary>
    private static string RedactValue(string? value, TargetKind kind, string serverName)
    {
        string text = value ?? string.Empty;
        if (kind != TargetKind.Server || string.IsNullOrWhiteSpace(serverName) || string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        return ReplaceSecretValue(text, serverName);
    }

    private static string? RedactConnectionString(string? value, TargetKind kind, string serverName)
    {
        if (kind != TargetKind.Server || string.IsNullOrWhiteSpace(serverName) || string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return ReplaceSecretValue(value, serverName);
    }

    /// <summary>
    /// Replaces host references with serverName in four passes: HostPattern1, then HostPattern2,
    /// then the literal HostLiteral ignoring case, then HostPattern3. Each pass works on the
    /// previous pass's result.
    /// </summary>
    private static string ReplaceSecretValue(string text, string serverName)
    {
        return Regex.Replace(
            Regex.Replace(
                    Regex.Replace(text, ResourceStrings.HostPattern1(), serverName, RegexOptions.IgnoreCase),
                    ResourceStrings.HostPattern2(),
                    serverName,
                    RegexOptions.IgnoreCase)
                .Replace(ResourceStrings.HostLiteral(), serverName, StringComparison.OrdinalIgnoreCase),
            ResourceStrings.HostPattern3(),
            serverName,
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// On the UI thread, the returned task completes only after the dispatcher runs an empty
    /// operation queued at Render priority, so pending work at Render or higher priority, such as
    /// layout and repaint, gets a turn between long steps. Off the UI thread, or with no
    /// application, it completes at once.
    /// </summary>
    private static Task YieldToDispatcherAsync()
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        return dispatcher == null || !dispatcher.CheckAccess()
            ? Task.CompletedTask
            : dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render).Task;
    }

    /// <summary>
    /// A data source needs loading until it carries ChildrenLoadedKey. A table needs loading unless
    /// it carries NoExpansionKey, and then only while it has no children or only placeholder and
    /// query children. Every other node reports false.
    /// </summary>
    private static bool NeedsLoading(DataSourceNodeViewModel node)
    {
        if (node.IsDataSource)
        {
            return !node.Model.Properties.ContainsKey(ResourceStrings.ChildrenLoadedKey());
        }

        if (node.IsTable)
        {
            if (node.Model.Properties.ContainsKey(ResourceStrings.NoExpansionKey()))
            {
                return false;
            }

            return node.Children.Count == 0
                || node.Children.All(child => child.Model.Kind == ResourceStrings.PlaceholderKind() || child.Model.Kind == ResourceStrings.QueryKind);
        }

        return false;
    }

    /// <summary>
    /// Registers the node in expandedNodes under syncRoot. It returns false when a load for the
    /// node is already registered, so a second expansion does not start a duplicate load. Each true
    /// result must be paired with EndLoading, or the node can never load again.
    /// </summary>
    private bool TryBeginLoading(DataSourceNodeViewModel node)
    {
        lock (syncRoot)
        {
            return expandedNodes.Add(node);
        }
    }

    private void EndLoading(DataSourceNodeViewModel node)
    {
        lock (syncRoot)
        {
            expandedNodes.Remove(node);
        }
    }

    /// <summary>
    /// Removing ChildrenLoadedKey makes NeedsLoading report a data source as unloaded again.
    /// Chart-group children are then dropped, and SetChildren is called only when at least one was
    /// actually removed.
    /// </summary>
    private static void RemoveStalePlaceholders(DataSourceNodeViewModel node)
    {
        node.Model.Properties.Remove(ResourceStrings.ChildrenLoadedKey());
        if (node.Model.Children.Count == 0)
        {
            return;
        }

        List<DataSourceNode> remaining = node.Model.Children.Where(child => child.Kind != ResourceStrings.ChartsGroupKind()).ToList();
        if (remaining.Count == node.Model.Children.Count)
        {
            return;
        }

        node.SetChildren(remaining);
    }

    /// <summary>
    /// Reads the workbook's charts and sorts them by sheet name, then display name, both ignoring
    /// case. They are returned under one group node whose subtitle is the chart count. With no
    /// charts, the group gets a single placeholder child. Each chart node carries the path, sheet,
    /// chart identifiers and ChartTableKind under TableKindKey, which SelectTableFromNode reads as
    /// the table kind.
    /// </summary>
    private static DataSourceNode CreateWorkbookNode(DataSourceType type, string path)
    {
        List<ChartInfo> charts = ChartReader.ReadCharts(path)
            .OrderBy(chart => chart.SheetName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(chart => chart.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        DataSourceNode group = new()
        {
            DisplayName = ResourceStrings.ChartsGroupTitle(),
            Type = type,
            Kind = ResourceStrings.ChartsGroupKind(),
            Subtitle = charts.Count.ToString(CultureInfo.InvariantCulture),
            Description = ResourceStrings.ChartsDescriptionPrefix() + Path.GetFileName(path)
        };
        group.Properties[ResourceStrings.NodeRoleKey()] = ResourceStrings.WorkbookRole();
        group.Properties[ResourceStrings.WorkbookPathKey()] = path;
        if (charts.Count == 0)
        {
            group.Children.Add(new DataSourceNode
            {
                DisplayName = ResourceStrings.NoChartsTitle(),
                Type = DataSourceType.File,
                Kind = ResourceStrings.PlaceholderKind(),
                Subtitle = string.Empty,
                Description = ResourceStrings.NoChartsDescription()
            });
            return group;
        }

        foreach (ChartInfo chart in charts)
        {
            DataSourceNode chartNode = new()
            {
                DisplayName = chart.DisplayName,
                Type = type,
                Kind = ResourceStrings.ChartNodeKind(),
                Subtitle = chart.ChartType,
                Description = chart.Description
            };
            chartNode.Properties[ResourceStrings.NodeRoleKey()] = ResourceStrings.WorkbookRole();
            chartNode.Properties[ResourceStrings.WorkbookPathKey()] = path;
            chartNode.Properties[ResourceStrings.SheetNameKey()] = chart.SheetName;
            chartNode.Properties[ResourceStrings.ChartNameKey()] = chart.Name;
            chartNode.Properties[ResourceStrings.ChartTitleKey()] = chart.Title ?? string.Empty;
            chartNode.Properties[ResourceStrings.ChartTypeKey()] = chart.ChartType;
            chartNode.Properties[ResourceStrings.ChartAnchorKey()] = chart.Anchor ?? string.Empty;
            chartNode.Properties[ResourceStrings.ChartPartPathKey()] = chart.ChartPartPath;
            chartNode.Properties[ResourceStrings.TableKindKey()] = ResourceStrings.ChartTableKind();
            group.Children.Add(chartNode);
        }

        return group;
    }

    /// <summary>
    /// Builds an error node whose only child is a placeholder repeating the message, so expanding
    /// the node shows the error text.
    /// </summary>
    private static DataSourceNode CreateErrorNode(DataSourceType type, string displayName, string message)
    {
        return new DataSourceNode
        {
            DisplayName = displayName,
            Type = type,
            Kind = ResourceStrings.ErrorNodeKind(),
            Subtitle = string.Empty,
            Description = message,
            Children =
            {
                new DataSourceNode
                {
                    DisplayName = message,
                    Type = DataSourceType.Server,
                    Kind = ResourceStrings.PlaceholderKind(),
                    Subtitle = string.Empty,
                    Description = string.Empty
                }
            }
        };
    }

    /// <summary>
    /// Returns the nearest node that is a data source, starting with the node itself, or null when
    /// neither it nor any ancestor is one.
    /// </summary>
    private static DataSourceNodeViewModel? GetContainingDataSource(DataSourceNodeViewModel? node)
    {
        while (node != null && !node.IsDataSource)
        {
            node = node.Parent;
        }

        return node;
    }

    /// <summary>
    /// Works out a table name, schema and kind from the node's properties. The fallbacks are
    /// DisplayName, EmptyValue() and Subtitle, and then DefaultTableKind(). It then selects the
    /// matching entry in Tables, compared by name and schema ignoring case, or a new TableInfo when
    /// none matches. A blank name leaves SelectedTable untouched. Exceptions are logged and not
    /// rethrown.
    /// </summary>
    private void SelectTableFromNode(DataSourceNodeViewModel node)
    {
        try
        {
            string tableName = node.Model.Properties.TryGetValue(ResourceStrings.TableNameKey(), out string? name)
                ? name
                : node.DisplayName;
            string schemaName = node.Model.Properties.TryGetValue(ResourceStrings.SchemaNameKey(), out string? schema)
                ? schema
                : ResourceStrings.EmptyValue();
            string tableKind = node.Model.Properties.TryGetValue(ResourceStrings.TableKindKey(), out string? kind)
                ? kind
                : node.Subtitle ?? ResourceStrings.DefaultTableKind();
            if (string.IsNullOrWhiteSpace(tableName))
            {
                return;
            }

            TableInfo table = Tables.FirstOrDefault(candidate =>
                    string.Equals(candidate.Name, tableName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidate.Schema, schemaName, StringComparison.OrdinalIgnoreCase))
                ?? new TableInfo
                {
                    Name = tableName,
                    Schema = schemaName ?? ResourceStrings.EmptyValue(),
                    Kind = tableKind ?? ResourceStrings.DefaultTableKind()
                };
            SelectedTable = table;
        }
        catch (Exception ex)
        {
            AppLog.Error(ResourceStrings.LogSource(), ex, ResourceStrings.SelectTableFailedMessage(), Array.Empty<object>());
        }
    }

    /// <summary>
    /// Replaces catalogSelections with the stored items. Null items and items whose DataSourceType
    /// is not a valid enum name are skipped. Blank field names are dropped, and an item left with
    /// no fields is not kept. Clear runs only after Load returns, so a failing Load leaves the
    /// previous selections in place. The dependent views and commands are refreshed afterwards.
    /// </summary>
    private void LoadCatalogSelections()
    {
        try
        {
            IReadOnlyList<CatalogSelectionItem> items = CatalogStore.Load();
            catalogSelections.Clear();
            foreach (CatalogSelectionItem item in items)
            {
                if (item == null)
                {
                    continue;
                }

                if (!Enum.TryParse(item.DataSourceType ?? string.Empty, out DataSourceType dataSourceType))
                {
                    continue;
                }

                // The key is built the same way, with StripOwnerPrefix, as in the set and get
                // methods, so loaded entries match lookups made from the current selection.
                TableKey key = new(
                    dataSourceType,
                    item.DataSourceName ?? ResourceStrings.EmptyValue(),
                    item.TableKind ?? ResourceStrings.DefaultTableKind(),
                    item.Schema ?? ResourceStrings.EmptyValue(),
                    StripOwnerPrefix(item.TableKind, item.Schema, item.Name));
                // Field names compare ignoring case, so "Id" and "ID" collapse into one entry.
                HashSet<string> fields = new(StringComparer.OrdinalIgnoreCase);
                if (item.Fields != null)
                {
                    foreach (string field in item.Fields)
                    {
                        if (!string.IsNullOrWhiteSpace(field))
                        {
                            fields.Add(field);
                        }
                    }
                }

                if (fields.Count > 0)
                {
                    catalogSelections[key] = fields;
                }
            }

            RefreshCatalogSchemaEntries();
            BuildDataCatalogEntries();
            RaiseDataCatalogCommandsChanged();
            RaiseOutputCommandsChanged();
        }
        catch (Exception ex)
        {
            AppLog.Error(ResourceStrings.LogSource(), ex, ResourceStrings.LoadCatalogFailedMessage(), Array.Empty<object>());
        }
    }

    /// <summary>
    /// Writes every current selection as one item. RootNodeName and ConnectionKey are not set here.
    /// Failures are logged, and the in-memory selections stay as they are.
    /// </summary>
    private void SaveCatalogSelections()
    {
        try
        {
            CatalogStore.Save(catalogSelections
                .Select(selection => new CatalogSelectionItem
                {
                    DataSourceType = selection.Key.DataSourceType.ToString(),
                    DataSourceName = selection.Key.DataSourceName,
                    TableKind = selection.Key.TableKind,
                    Schema = selection.Key.Schema,
                    Name = selection.Key.Name,
                    Fields = selection.Value.ToList()
                })
                .ToList());
        }
        catch (Exception ex)
        {
            AppLog.Error(ResourceStrings.LogSource(), ex, ResourceStrings.SaveCatalogFailedMessage(), Array.Empty<object>());
        }
    }

    /// <summary>
    /// Stores the chosen column names for the selected table under a key built from the effective
    /// data source's type and display name. Nothing happens without both a data source and a table.
    /// Duplicate and blank names are dropped. The dependent views are then rebuilt, the selections
    /// are saved, and the commands are re-queried.
    /// </summary>
    public void SetCatalogSelectionForCurrentObject(IEnumerable<ColumnInfo> selectedColumns)
    {
        try
        {
            DataSourceNodeViewModel? dataSource = SelectedEffectiveDataSource;
            TableInfo? table = SelectedTable;
            if (dataSource == null || table == null)
            {
                return;
            }

            TableKey key = new(
                dataSource.Type,
                dataSource.DisplayName,
                table.Kind ?? ResourceStrings.DefaultTableKind(),
                table.Schema ?? ResourceStrings.EmptyValue(),
                StripOwnerPrefix(table.Kind, table.Schema, table.Name));
            HashSet<string> fields = new(StringComparer.OrdinalIgnoreCase);
            if (selectedColumns != null)
            {
                foreach (ColumnInfo column in selectedColumns)
                {
                    if (!string.IsNullOrWhiteSpace(column?.Name))
                    {
                        fields.Add(column.Name);
                    }
                }
            }

            // An empty selection with no columns listed is the columns grid being emptied for another table, not the
            // user's choice, so the stored fields stay.
            if (fields.Count == 0 && SelectedTableColumns.Count == 0)
            {
                return;
            }

            // An empty selection while columns are listed is treated as the user clearing every
            // field, so the whole entry is removed rather than stored empty.
            if (fields.Count == 0)
            {
                catalogSelections.Remove(key);
            }
            else
            {
                catalogSelections[key] = fields;
            }

            RefreshCatalogSchemaEntries();
            BuildDataCatalogEntries();
            SaveCatalogSelections();
            RaiseDataCatalogCommandsChanged();
            RaiseOutputCommandsChanged();
        }
        catch (Exception ex)
        {
            AppLog.Error(ResourceStrings.LogSource(), ex, ResourceStrings.SetCatalogFailedMessage(), Array.Empty<object>());
        }
    }

    /// <summary>
    /// Returns the stored set itself, not a copy, so it reflects later changes to that entry. An
    /// empty array is returned when there is no data source, no table, no entry, or an exception.
    /// </summary>
    public IReadOnlyCollection<string> GetCatalogSelectionForCurrentObject()
    {
        try
        {
            DataSourceNodeViewModel? dataSource = SelectedEffectiveDataSource;
            TableInfo? table = SelectedTable;
            if (dataSource == null || table == null)
            {
                return Array.Empty<string>();
            }

            TableKey key = new(
                dataSource.Type,
                dataSource.DisplayName,
                table.Kind ?? ResourceStrings.DefaultTableKind(),
                table.Schema ?? ResourceStrings.EmptyValue(),
                StripOwnerPrefix(table.Kind, table.Schema, table.Name));
            if (catalogSelections.TryGetValue(key, out HashSet<string>? fields))
            {
                return fields;
            }

            return Array.Empty<string>();
        }
        catch (Exception ex)
        {
            AppLog.Error(ResourceStrings.LogSource(), ex, ResourceStrings.GetCatalogFailedMessage(), Array.Empty<object>());
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Rebuilds CatalogSchemaEntries with one row per selected field. Within each table the rows
    /// are ordered by field name, while tables follow the dictionary's enumeration order. Bound
    /// views are notified only after the list is complete.
    /// </summary>
    private void RefreshCatalogSchemaEntries()
    {
        try
        {
            CatalogSchemaEntries.Clear();
            foreach (KeyValuePair<TableKey, HashSet<string>> selection in catalogSelections)
            {
                TableKey key = selection.Key;
                HashSet<string> fields = selection.Value;
                string dataSourceType = key.DataSourceType.ToString();
                string dataSourceName = key.DataSourceName;
                string tableKind = key.TableKind ?? ResourceStrings.EmptyValue();
                string name = key.Name ?? ResourceStrings.EmptyValue();
                string schema = key.Schema ?? ResourceStrings.EmptyValue();
                string tableOrDocument = CombinePathParts(tableKind, schema, name);
                foreach (string field in fields.OrderBy(field => field))
                {
                    CatalogSchemaEntries.Add(new CatalogSchemaEntry
                    {
                        DataSourceType = dataSourceType,
                        DataSourceName = dataSourceName,
                        TableOrDocument = tableOrDocument,
                        SelectedFieldOrDocument = field
                    });
                }
            }

            Raise(ResourceStrings.CatalogSchemaEntriesPropertyName());
        }
        catch (Exception ex)
        {
            AppLog.Error(ResourceStrings.LogSource(), ex, ResourceStrings.RefreshCatalogFailedMessage(), Array.Empty<object>());
        }
    }
}
