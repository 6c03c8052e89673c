/*
 * Keeps the explorer's workspace (source tree, catalog field selections, output targets, target
 * history) in a file and its window preferences in main-window.json. BuildWorkspaceDocument takes
 * a copy of the live state and WriteWorkspaceFile writes it. ReadWorkspaceFile and
 * ApplyWorkspaceDocument reverse that, replacing the live collections. After a successful save or
 * load, SetCurrentWorkspace stores the path in pendingStatus and lastWorkspacePath, clears
 * hasUnsavedChanges, moves the path to the front of the recent list and writes the settings. The
 * hasUnsavedChanges flag is shared by every command that could discard work: ConfirmCanCloseWindow
 * and SaveWorkspaceAndExit read it again after a save attempt to learn whether the save worked.
 */
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Windows;
using AppUpdates;
using DataSourceExplorer.Configuration;
using DataSourceExplorer.Services;
using Microsoft.Win32;

namespace DataSourceExplorer;

/// <summary>
/// Workspaces (the tree of discovery scopes and custom sources, the catalog selections, the output targets and the
/// target history, saved as JSON or XML with DataContract serialization), the recent list, and the main window's
/// settings (main-window.json beside the app's other settings).
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Upper bound on the recent list; RebuildRecentWorkspaces keeps the first ten distinct paths
    /// and drops the rest.
    /// </summary>
    private const int MaxRecentWorkspaces = 10;
    /// <summary>
    /// SaveSettings does nothing until LoadSettings has run. This stops a save made while loading,
    /// for example from a collection change, from writing a half-filled settings file over the one
    /// being read. LoadSettings sets the flag in a finally block, so a failed read still allows
    /// later saves.
    /// </summary>
    private bool settingsLoaded;
    /// <summary>
    /// The workspace opened or saved most recently, kept across sessions in the settings for
    /// TryAutoLoadLastWorkspace.
    /// </summary>
    private string? lastWorkspacePath;

    /// <summary>
    /// An empty Namespace keeps the XML elements free of a namespace. Order fixes the order of the
    /// members in both the XML and the JSON output.
    /// </summary>
    [DataContract(Name = "Workspace", Namespace = "")]
    internal sealed class WorkspaceDocument
    {
        [DataMember(Order = 1)] public List<WorkspaceNode> RootNodes { get; set; } = new();
        [DataMember(Order = 2)] public List<CatalogSelectionItem> CatalogSelections { get; set; } = new();
        [DataMember(Order = 3)] public List<OutputTargetDefinition> OutputTargets { get; set; } = new();
        [DataMember(Order = 4)] public List<string> TargetHistory { get; set; } = new();
    }

    /// <summary>
    /// Serializable copy of one DataSourceNode; Children makes it recursive, so a root node carries
    /// its whole subtree.
    /// </summary>
    [DataContract(Name = "Node", Namespace = "")]
    internal sealed class WorkspaceNode
    {
        [DataMember(Order = 1)] public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// The node type is stored by enum name, so ToNode can map an unrecognised name to Unknown
        /// instead of failing the whole read.
        /// </summary>
        [DataMember(Order = 2)] public string Kind { get; set; } = string.Empty;
        [DataMember(Order = 3)] public string Type { get; set; } = string.Empty;
        [DataMember(Order = 4)] public string? ConnectionString { get; set; }
        [DataMember(Order = 5)] public string Subtitle { get; set; } = string.Empty;
        [DataMember(Order = 6)] public string Description { get; set; } = string.Empty;
        [DataMember(Order = 7)] public Dictionary<string, string> Properties { get; set; } = new();
        [DataMember(Order = 8)] public List<WorkspaceNode> Children { get; set; } = new();

        /// <summary>
        /// Copies the subtree depth first. Properties goes into a new dictionary, so later edits to
        /// the node do not change a document that has already been built.
        /// </summary>
        public static WorkspaceNode From(DataSourceNode node) => new()
        {
            DisplayName = node.DisplayName, Kind = node.Kind, Type = node.Type.ToString(), ConnectionString = node.ConnectionString,
            Subtitle = node.Subtitle, Description = node.Description, Properties = new Dictionary<string, string>(node.Properties),
            Children = node.Children.Select(From).ToList()
        };

        public DataSourceNode ToNode()
        {
            var node = new DataSourceNode
            {
                DisplayName = DisplayName, Kind = Kind, ConnectionString = ConnectionString, Subtitle = Subtitle, Description = Description,
                Type = Enum.TryParse<DataSourceType>(Type, ignoreCase: true, out var type) ? type : DataSourceType.Unknown
            };
            // DataContract deserialization does not run the property initializers, so a file
            // without Properties or Children leaves them null; the ?? new() handles that case.
            foreach (var property in Properties ?? new())
                node.Properties[property.Key] = property.Value;
            node.Children.AddRange((Children ?? new()).Select(child => child.ToNode()));
            return node;
        }
    }

    /// <summary>
    /// Read and written with System.Text.Json, which does run the initializers, so a setting
    /// missing from the file keeps the default shown here.
    /// </summary>
    private sealed class MainWindowSettings
    {
        public string? TargetText { get; set; }
        public string? TargetKind { get; set; }
        public List<string> TargetHistory { get; set; } = new();
        public int RefreshSeconds { get; set; } = defaultRefreshSeconds;
        public double OutputColumnsPanelWidth { get; set; } = 280;
        public bool IsDarkMode { get; set; }
        public List<string> RecentWorkspaces { get; set; } = new();
        public string? LastWorkspacePath { get; set; }
    }

    private static string SettingsFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "main-window.json");

    /// <summary>Reads the settings into the fields without writing them back; unreadable settings leave the defaults.</summary>
    private void LoadSettings()
    {
        try
        {
            // A missing file gives null, and so does a file that holds just the JSON literal null;
            // both leave every field as it was.
            var settings = File.Exists(SettingsFile) ? JsonSerializer.Deserialize<MainWindowSettings>(File.ReadAllText(SettingsFile)) : null;
            if (settings is not null)
            {
                // A null value keeps the current text. A TargetKind that matches no option by
                // name, ignoring case, keeps the current selection.
                TargetText = settings.TargetText ?? TargetText;
                SelectedTargetKind = TargetKinds.FirstOrDefault(option => string.Equals(option.Kind.ToString(), settings.TargetKind, StringComparison.OrdinalIgnoreCase)) ?? SelectedTargetKind;
                // The saved entries are added to TargetHistory, and only the first
                // MaxTargetHistory of them are used.
                foreach (var target in settings.TargetHistory.Take(MaxTargetHistory))
                    TargetHistory.Add(target);
                SelectedLocalEndpointRefreshSeconds = settings.RefreshSeconds;
                OutputColumnsPanelWidth = settings.OutputColumnsPanelWidth;
                IsDarkMode = settings.IsDarkMode;
                lastWorkspacePath = settings.LastWorkspacePath;
                // Goes through the same filtering as every other update, so blank or duplicate
                // paths in the file are dropped here.
                RebuildRecentWorkspaces(settings.RecentWorkspaces);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AppLog.Warn(nameof(MainViewModel), "Settings could not be read: {0}", ex.Message);
        }
        finally
        {
            settingsLoaded = true;
        }
    }

    /// <summary>
    /// Writes a complete snapshot each time, so the last call wins. A failure to write is logged
    /// and does not reach the caller.
    /// </summary>
    private void SaveSettings()
    {
        if (!settingsLoaded)
            return;
        try
        {
            var settings = new MainWindowSettings
            {
                TargetText = TargetText,
                TargetKind = SelectedTargetKind?.Kind.ToString(),
                TargetHistory = TargetHistory.ToList(),
                RefreshSeconds = SelectedLocalEndpointRefreshSeconds,
                OutputColumnsPanelWidth = OutputColumnsPanelWidth,
                IsDarkMode = IsDarkMode,
                RecentWorkspaces = RecentWorkspaces.Select(item => item.FullPath).ToList(),
                LastWorkspacePath = lastWorkspacePath
            };
            Directory.CreateDirectory(UpdateSettingsStore.SettingsFolder);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn(nameof(MainViewModel), "Settings could not be saved: {0}", ex.Message);
        }
    }

    /// <summary>
    /// The UI preferences and the plugin state are written to the settings file immediately, not
    /// queued.
    /// </summary>
    private void PersistUiPreferences() => SaveSettings();

    private void QueuePluginPersistence() => SaveSettings();

    /// <summary>Custom sources and their edits live in the workspace, which is saved when the user saves it.</summary>
    private void QueueCatalogSchemaPersistence() => MarkWorkspaceChanged();

    /// <summary>
    /// Only marks the workspace dirty and refreshes the bindings for the dirty flag and the
    /// caption; nothing is written until the user saves.
    /// </summary>
    private void MarkWorkspaceChanged()
    {
        hasUnsavedChanges = true;
        Raise(nameof(HasUnsavedWorkspaceChanges));
        Raise(nameof(CurrentWorkspaceCaption));
    }

    /// <summary>The output targets are part of the workspace: saved to its file when it has one.</summary>
    private void SaveOutputTargets()
    {
        // pendingStatus holds the current workspace's path. The ! relies on HasWorkspacePath being
        // true only while pendingStatus is set.
        MarkWorkspaceChanged();
        if (HasWorkspacePath)
            SaveWorkspaceTo(pendingStatus!);
    }

    /// <summary>
    /// The target history goes to the settings file at once, and it is also saved with the
    /// workspace.
    /// </summary>
    private void OnTargetHistoryChanged(object? sender, NotifyCollectionChangedEventArgs e) => SaveSettings();

    private void OnCatalogSchemaEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e) => Raise(nameof(HasCatalogSchemaEntries));

    private void OnTablesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Raise(nameof(HasTables));
        Raise(nameof(TablesEmptyStateTitle));
        Raise(nameof(TablesEmptyStateHint));
    }

    /// <summary>
    /// A change to the catalog entries marks the workspace dirty and re-evaluates whether
    /// deployables can be generated.
    /// </summary>
    private void OnDataCatalogEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Raise(nameof(HasDataCatalogEntries));
        (GenerateDeployablesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        MarkWorkspaceChanged();
    }

    private void OnOutputTargetsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Raise(nameof(HasOutputTargets));
        (GenerateDeployablesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        // ApplyWorkspaceDocument sets isApplyingOutputTargets while it refills OutputTargets, so
        // loading targets is not counted as a user edit.
        if (!isApplyingOutputTargets)
            MarkWorkspaceChanged();
    }

    /// <summary>
    /// Every list is copied and the targets are deep-cloned, so serializing the document later does
    /// not see further edits to the live collections.
    /// </summary>
    internal WorkspaceDocument BuildWorkspaceDocument() => new()
    {
        RootNodes = RootNodes.Select(node => WorkspaceNode.From(node.Model)).ToList(),
        CatalogSelections = GetCatalogSelection(),
        OutputTargets = OutputTargets.Select(target => target.DeepClone()).ToList(),
        TargetHistory = TargetHistory.ToList()
    };

    /// <summary>Replaces the tree, the catalog selections, the output targets and the history with the document's.</summary>
    internal void ApplyWorkspaceDocument(WorkspaceDocument document)
    {
        // The selection is cleared before the tree is replaced, so it never refers to a node that
        // has been removed.
        SelectedNode = null;
        RootNodes.ResetWith(document.RootNodes.Select(node => new DataSourceNodeViewModel(node.ToNode(), null)));
        EnsureRootNode();
        catalogSelections.Clear();
        foreach (var item in document.CatalogSelections)
        {
            // An entry is dropped when its type name does not parse (ignoring case) or it has no
            // fields. For example, DataSourceType "" or Fields null is skipped.
            if (!Enum.TryParse(item.DataSourceType ?? string.Empty, true, out DataSourceType type) || item.Fields is not { Count: > 0 })
                continue;
            // Null key parts become "". When two entries have the same key, the later one replaces
            // the earlier. Field names are compared ignoring case.
            catalogSelections[new TableKey(type, item.DataSourceName ?? string.Empty, item.TableKind ?? string.Empty, item.Schema ?? string.Empty, item.Name ?? string.Empty)]
                = new HashSet<string>(item.Fields, StringComparer.OrdinalIgnoreCase);
        }
        // The selections are stored first, then the schema and catalog entries built from them are
        // rebuilt, and only then are the command states refreshed.
        SaveCatalogSelections();
        RefreshCatalogSchemaEntries();
        BuildDataCatalogEntries();
        RaiseDataCatalogCommandsChanged();
        RaiseOutputCommandsChanged();

        // The finally block resets the flag even if normalizing a target throws, so later edits
        // are still recorded as changes.
        isApplyingOutputTargets = true;
        try
        {
            OutputTargets.Clear();
            foreach (var target in document.OutputTargets)
                OutputTargets.Add(OutputTargetNormalizer.NormalizeTarget(target));
        }
        finally
        {
            isApplyingOutputTargets = false;
        }

        TargetHistory.Clear();
        foreach (var target in document.TargetHistory.Take(MaxTargetHistory))
            TargetHistory.Add(target);
        // The output filter and the preview are cleared so they do not show data from the
        // workspace that was replaced.
        outputFilter = string.Empty;
        OutputDataView = null;
        // Endpoint checks are started in the background and not awaited; ApplyWorkspaceDocument
        // returns before they finish.
        _ = CheckEndpointsAsync(CancellationToken.None);
    }

    /// <summary>XML for a .xml path, JSON otherwise.</summary>
    internal static void WriteWorkspaceFile(string path, WorkspaceDocument document)
    {
        using var stream = File.Create(path);
        // The extension check ignores case: "a.XML" is written as XML, while "a.json" or a name
        // with no extension is written as JSON. UseSimpleDictionaryFormat writes Properties as a
        // plain JSON object.
        if (IsXmlPath(path))
            new DataContractSerializer(typeof(WorkspaceDocument)).WriteObject(stream, document);
        else
            new DataContractJsonSerializer(typeof(WorkspaceDocument), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(stream, document);
    }

    internal static WorkspaceDocument ReadWorkspaceFile(string path)
    {
        using var stream = File.OpenRead(path);
        var document = IsXmlPath(path)
            ? new DataContractSerializer(typeof(WorkspaceDocument)).ReadObject(stream)
            : new DataContractJsonSerializer(typeof(WorkspaceDocument), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(stream);
        // ReadObject can give null, for example for a JSON null. That becomes an
        // InvalidDataException with the path as its message, which LoadWorkspaceFrom catches.
        return document as WorkspaceDocument ?? throw new InvalidDataException(path);
    }

    private static bool IsXmlPath(string path) => string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>Writes the workspace and makes the path the current workspace.</summary>
    internal bool SaveWorkspaceTo(string path)
    {
        // On failure the error is logged and shown, and false is returned; the current path and
        // the dirty flag stay as they were.
        try
        {
            WriteWorkspaceFile(path, BuildWorkspaceDocument());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SerializationException)
        {
            AppLog.Error(nameof(MainViewModel), ex, "Workspace save failed: {0}", path);
            StatusText = ex.Message;
            return false;
        }

        SetCurrentWorkspace(path);
        return true;
    }

    internal bool LoadWorkspaceFrom(string path)
    {
        try
        {
            // Parse errors leave the live state alone, because the file is read completely before
            // ApplyWorkspaceDocument replaces anything.
            ApplyWorkspaceDocument(ReadWorkspaceFile(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SerializationException or InvalidDataException)
        {
            AppLog.Error(nameof(MainViewModel), ex, "Workspace load failed: {0}", path);
            StatusText = ex.Message;
            return false;
        }

        // Runs after the apply so that any change marks raised while applying are cleared, leaving
        // the loaded workspace clean.
        SetCurrentWorkspace(path);
        return true;
    }

    private void SetCurrentWorkspace(string path)
    {
        pendingStatus = path;
        lastWorkspacePath = path;
        hasUnsavedChanges = false;
        // Prepend plus Distinct moves the path to the front. For example, the list [b, a] after
        // opening a becomes [a, b, a], which reduces to [a, b].
        RebuildRecentWorkspaces(RecentWorkspaces.Select(item => item.FullPath).Prepend(path).ToList());
        SetWorkspaceStatus(path);
        Raise(nameof(HasWorkspacePath));
        Raise(nameof(CurrentWorkspacePath));
        Raise(nameof(CurrentWorkspaceDisplayName));
        Raise(nameof(HasUnsavedWorkspaceChanges));
        Raise(nameof(CurrentWorkspaceCaption));
        SaveSettings();
    }

    private void RebuildRecentWorkspaces(IEnumerable<string> paths)
    {
        RecentWorkspaces.Clear();
        // Distinct ignores case and comes before Take, so the list holds up to ten distinct
        // non-blank paths.
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxRecentWorkspaces))
        {
            // Each command captures its own path. It can run only while that file exists, and it
            // asks about unsaved changes before loading.
            RecentWorkspaces.Add(new RecentWorkspaceItem
            {
                FullPath = path,
                DisplayName = Path.GetFileName(path),
                OpenCommand = new RelayCommand(() => { if (ConfirmCanCloseWindow()) LoadWorkspaceFrom(path); }, () => File.Exists(path), nameof(LoadWorkspaceFrom))
            });
        }
    }

    private void NewWorkspace()
    {
        if (!ConfirmCanCloseWindow())
            return;
        // Resets every part of the workspace by applying an empty document, then drops the path so
        // the next Save asks for a file name.
        ApplyWorkspaceDocument(new WorkspaceDocument());
        pendingStatus = null;
        hasUnsavedChanges = false;
        StatusText = Localize("WorkspaceUnsaved");
        Raise(nameof(HasWorkspacePath));
        Raise(nameof(CurrentWorkspacePath));
        Raise(nameof(CurrentWorkspaceDisplayName));
        Raise(nameof(HasUnsavedWorkspaceChanges));
        Raise(nameof(CurrentWorkspaceCaption));
    }

    private void OpenWorkspace()
    {
        var dialog = new OpenFileDialog { Filter = WorkspaceFilterJsonXml };
        // The unsaved-changes question comes before the file dialog, and cancelling either one
        // leaves the workspace untouched.
        if (ConfirmCanCloseWindow() && dialog.ShowDialog() == true)
            LoadWorkspaceFrom(dialog.FileName);
    }

    private void SaveWorkspace()
    {
        if (HasWorkspacePath)
            SaveWorkspaceTo(pendingStatus!);
        else
            SaveWorkspaceAs();
    }

    private void SaveWorkspaceAs()
    {
        // The suggested name is the current file's name when there is one, otherwise
        // "workspace.json".
        var dialog = new SaveFileDialog { Filter = WorkspaceFilterJsonXml, DefaultExt = ".json", AddExtension = true, FileName = HasWorkspacePath ? Path.GetFileName(pendingStatus) : "workspace.json" };
        if (dialog.ShowDialog() == true)
            SaveWorkspaceTo(dialog.FileName);
    }

    /// <summary>Writes the workspace as XML without making that file the current workspace.</summary>
    private void ExportWorkspaceXml()
    {
        // ChangeExtension suggests "sales.xml" for a current "sales.json", and "workspace.xml"
        // when there is no path.
        var dialog = new SaveFileDialog { Filter = WorkspaceFilterXml, DefaultExt = ".xml", AddExtension = true, FileName = Path.ChangeExtension(HasWorkspacePath ? Path.GetFileName(pendingStatus)! : "workspace", ".xml") };
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            // SetCurrentWorkspace is not called, so the current path, the dirty flag and the
            // recent list are unchanged.
            WriteWorkspaceFile(dialog.FileName, BuildWorkspaceDocument());
            StatusText = LocalizationManager.Instance["Common.Exported"];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SerializationException)
        {
            AppLog.Error(nameof(MainViewModel), ex);
            StatusText = ex.Message;
        }
    }

    /// <summary>Reads an XML workspace into the current one, which then has unsaved changes.</summary>
    private void ImportWorkspaceXml()
    {
        var dialog = new OpenFileDialog { Filter = WorkspaceFilterXml };
        if (!ConfirmCanCloseWindow() || dialog.ShowDialog() != true)
            return;
        try
        {
            // The previous workspace path is kept, and the workspace is marked dirty. A later Save
            // therefore writes the imported content to the previous file.
            ApplyWorkspaceDocument(ReadWorkspaceFile(dialog.FileName));
            MarkWorkspaceChanged();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SerializationException or InvalidDataException)
        {
            AppLog.Error(nameof(MainViewModel), ex);
            StatusText = ex.Message;
        }
    }

    private void ClearRecentWorkspaces()
    {
        // Only the recent list is cleared; lastWorkspacePath is kept, so the automatic load at
        // startup is unaffected.
        RecentWorkspaces.Clear();
        SaveSettings();
    }

    private void SaveWorkspaceAndExit()
    {
        SaveWorkspace();
        // SaveWorkspace leaves hasUnsavedChanges true when the save fails or the Save As dialog is
        // cancelled, and then the window stays open.
        if (!hasUnsavedChanges)
            Application.Current?.MainWindow?.Close();
    }

    /// <summary>Opens the workspace the app last had, when it still exists.</summary>
    public void TryAutoLoadLastWorkspace()
    {
        // Returns quietly when the file has gone. A file that fails to load only sets StatusText.
        if (!string.IsNullOrWhiteSpace(lastWorkspacePath) && File.Exists(lastWorkspacePath))
            LoadWorkspaceFrom(lastWorkspacePath);
    }

    /// <summary>With unsaved changes, asks to save them: Yes saves (and goes on only if that worked), No goes on, Cancel stays.</summary>
    public bool ConfirmCanCloseWindow()
    {
        if (!hasUnsavedChanges)
            return true;
        var answer = MessageBox.Show(Localize("WorkspaceSaveChangesPrompt"), Localize("WorkspaceSaveChangesTitle"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
        {
            // When there is no path this opens Save As. Cancelling it keeps the flag set, so false
            // is returned and the close is stopped.
            SaveWorkspace();
            return !hasUnsavedChanges;
        }

        // Cancel, or closing the box, returns false.
        return answer == MessageBoxResult.No;
    }
}
