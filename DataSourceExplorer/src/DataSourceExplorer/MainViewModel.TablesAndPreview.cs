/*
 * Drives two UI flows: generating, and optionally deploying, a deployable set through a modal
 * settings dialog and a progress window; and loading a source's table list, then one table's
 * columns and a sample-row preview. Generation takes its selections from saved output targets or
 * from the current catalog, resolves connection strings against saved connections, builds a
 * GenerateDeployablesRequest and awaits the generator while the main window is disabled. The
 * preview treats selectedRowIndex as an operation counter, so results from an older preview are
 * dropped once a newer one starts. Both flows report through StatusText; the preview also sets
 * PreviewView, PreviewMessage and SelectedTableColumns.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text.Json;
using System.IO;
using System.Globalization;
using System.Security;
using System.Windows;
using System.Windows.Threading;
using DataSourceExplorer.Services;
using DataSourceExplorer.Views;
using Localization;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    private async Task OpenGenerateDeployablesDialogAsync()
    {
        // With neither catalog entries nor output targets there is nothing to generate from, so
        // the dialog is never opened.
        if (!HasDataCatalogEntries && !HasOutputTargets)
        {
            return;
        }

        var generateVm = new GenerateDeployablesViewModel
        {
            MaxRowsPerObject = OutputMaxRowsPerObject,
            HasSchemaCatalogSelections = HasDataCatalogEntries
        };
        generateVm.SetOutputTargets(OutputTargets);

        // The saved-output-target mode is forced on only when no saved configuration was applied,
        // there are no catalog entries and output targets exist; otherwise the dialog would open
        // with nothing selectable.
        if (!GenerateDeployablesJobConfigurationStore.TryApplySavedConfiguration(generateVm) && !HasDataCatalogEntries && generateVm.HasOutputTargets)
        {
            generateVm.UseSavedOutputTarget = true;
        }

        // The suggestion is one-shot: the three fields are cleared after use, so the next opening
        // does not reapply it. With an empty lastSearchText and lastDurationSeconds set, the
        // destination becomes the last-run prefix, the formatted duration and the run suffix; with
        // text present, the formatted duration is appended after a separator instead.
        if (!string.IsNullOrWhiteSpace(selectedTargetName))
        {
            var suggestedDestination = lastSearchText;
            if (lastDurationSeconds.HasValue)
            {
                var yearsFolderLabel = lastDurationSeconds.Value.ToString(ResourceStrings.YearsFormat(), CultureInfo.CurrentCulture);
                suggestedDestination = string.IsNullOrWhiteSpace(suggestedDestination)
                    ? string.Concat(ResourceStrings.LastRunPrefix(), yearsFolderLabel, ResourceStrings.RunSuffix())
                    : string.Concat(suggestedDestination, ResourceStrings.LastRunSeparator(), yearsFolderLabel, ResourceStrings.RunFolderSuffix());
            }

            generateVm.ApplyAiDestinationSuggestion(selectedTargetName!, suggestedDestination);
            selectedTargetName = null;
            lastSearchText = null;
            lastDurationSeconds = null;
        }

        // Runs after any suggestion has been applied to the dialog state.
        generateVm.EnsureDefaultOutputFolder();

        var window = new GenerateDeployablesWindow
        {
            Owner = Application.Current.MainWindow,
            DataContext = generateVm
        };

        // ShowDialog returns a nullable bool, so both false and null count as a cancel.
        if (window.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The configuration is saved before any validation, so the user's settings persist
            // even when a later check aborts the run.
            GenerateDeployablesJobConfigurationStore.Save(generateVm);
            var selectedOutputTargets = generateVm.GetSelectedOutputTargetsSnapshot();
            // Saved targets are used only when the option is on and at least one target is
            // selected; otherwise the current catalog selection is used.
            var useSavedOutputTargets = generateVm.UseSavedOutputTarget && selectedOutputTargets.Count > 0;
            var selectedEntries = useSavedOutputTargets
                ? selectedOutputTargets.SelectMany(BuildCatalogSelection).ToList()
                : GetCatalogSelection();
            if (selectedEntries.Count == 0)
            {
                MessageBox.Show(
                    LocalizationManager.Instance[ResourceStrings.NoSelectedDataEndpoints()],
                    LocalizationManager.Instance[ResourceStrings.NothingToGenerate()],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The RID lists come straight from the dialog's checkboxes, and either list may stay
            // empty.
            var generateWindows = new List<string>();
            if (generateVm.RidWinX64)
                generateWindows.Add(ResourceStrings.WinX64());
            if (generateVm.RidWinArm64)
                generateWindows.Add(ResourceStrings.WinArm64());

            var generateLinux = new List<string>();
            if (generateVm.RidLinuxX64)
                generateLinux.Add(ResourceStrings.LinuxX64());
            if (generateVm.RidLinuxArm64)
                generateLinux.Add(ResourceStrings.LinuxArm64());

            var savedConnectionStrings = BuildConnectionMap();
            // Any names returned here abort the run with an informational box, and the same text
            // goes to the status bar.
            var unresolvedConnectionStrings = BuildSelectionKeys(selectedEntries, savedConnectionStrings);
            if (unresolvedConnectionStrings.Count > 0)
            {
                var missingSavedConnectionWarning = string.Concat(
                    ResourceStrings.MissingSavedConnectionPrefix(),
                    string.Join(ResourceStrings.ListSeparator(), unresolvedConnectionStrings));
                StatusText = missingSavedConnectionWarning;
                MessageBox.Show(
                    missingSavedConnectionWarning,
                    ResourceStrings.ErrorCaption(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Each resolved source is stored under three case-insensitive keys: the plain name,
            // the type text plus separator plus name, and the numeric enum value plus separator
            // plus name. For a name "Sales", a lookup by any of those three forms finds the same
            // string. A later entry with the same name overwrites an earlier one.
            var effectiveConnectionStringsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var connectionStringsMissingFromSavedConnections = new List<string>();
            foreach (var entry in selectedEntries)
            {
                // Entries with a blank name are skipped entirely and are never reported as
                // missing.
                var dataSourceName = entry.DataSourceName?.Trim() ?? string.Empty;
                if (dataSourceName.Length == 0)
                    continue;

                var effectiveConnectionString = ResolveConnectionString(entry, savedConnectionStrings);
                if (string.IsNullOrWhiteSpace(effectiveConnectionString))
                {
                    // The case-insensitive check keeps each source listed once in the prompt, even
                    // when several entries share it.
                    if (!connectionStringsMissingFromSavedConnections.Contains(dataSourceName, StringComparer.OrdinalIgnoreCase))
                        connectionStringsMissingFromSavedConnections.Add(dataSourceName);
                    continue;
                }

                effectiveConnectionStringsByName[dataSourceName] = effectiveConnectionString;
                effectiveConnectionStringsByName[string.Concat(entry.DataSourceType, ResourceStrings.TypeKeySeparator(), dataSourceName)] = effectiveConnectionString;
                effectiveConnectionStringsByName[$"{(int)ParseDataSourceType(entry.DataSourceType)}{ResourceStrings.TypeKeySeparator()}{dataSourceName}"] = effectiveConnectionString;
            }

            if (connectionStringsMissingFromSavedConnections.Count > 0)
            {
                var answer = MessageBox.Show(
                    string.Format(
                        LocalizationManager.Instance[ResourceStrings.MissingConnectionStringsPrompt()],
                        string.Join(ResourceStrings.BulletSeparator(), connectionStringsMissingFromSavedConnections)),
                    LocalizationManager.Instance[ResourceStrings.MissingConnectionStringsTitle()],
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                // Choosing OK continues the run without those connection strings; Cancel stops
                // before anything is generated.
                if (answer != MessageBoxResult.OK)
                    return;
            }

            var includeConnectionStrings = generateVm.IncludeConnectionStrings;
            var destinationFingerprint = string.Empty;
            // The destination fingerprint stays empty when routing is off. A routing target
            // unknown to the registry throws, and the outer catch logs it and shows the error
            // reporter.
            if (generateVm.DestinationRoutingEnabled)
            {
                if (!global::AppUpdates.DataSourceRegistry.Exists(generateVm.DestinationTargetSystem))
                {
                    throw new InvalidOperationException(LocalizationManager.Instance[ResourceStrings.TargetDestinationValidationError()]);
                }

                destinationFingerprint = BuildConnectionFingerprint(
                    generateVm.DestinationTargetSystem,
                    generateVm.DestinationConnectionString,
                    generateVm.DestinationHost,
                    generateVm.DestinationPort,
                    generateVm.DestinationDatabase,
                    generateVm.DestinationUsername,
                    generateVm.DestinationPassword);
            }

            var destinationRoute = generateVm.GetDestinationRouteSnapshot(destinationFingerprint, generateVm.IncludeConnectionStrings);
            var request = new GenerateDeployablesRequest
            {
                OutputFolder = generateVm.OutputFolder,
                TargetWindows = generateVm.TargetWindows,
                TargetLinux = generateVm.TargetLinux,
                TargetAws = generateVm.TargetAws,
                TargetAzure = generateVm.TargetAzure,
                WindowsRids = generateWindows,
                LinuxRids = generateLinux,
                GenerateCsv = generateVm.GenerateCsv,
                GenerateExcel = generateVm.GenerateExcel,
                IncludeConnectionStrings = includeConnectionStrings,
                MaxRowsPerObject = generateVm.MaxRowsPerObject,
                EnableLineageArtifacts = generateVm.EnableLineageArtifacts,
                EnableRunLease = generateVm.EnableRunLease,
                EnableResumeFromCheckpoint = generateVm.EnableResumeFromCheckpoint,
                TransientRetryCount = generateVm.TransientRetryCount,
                TransientRetryDelayMs = generateVm.TransientRetryDelayMs,
                ConnectionStringsByName = effectiveConnectionStringsByName,
                DestinationRoute = destinationRoute
            };

            // The dispatcher is captured here, before any await, so progress callbacks raised on
            // worker threads can marshal back to the UI thread.
            var dispatcher = Application.Current?.Dispatcher;
            var cancellationSource = new CancellationTokenSource();
            var progressState = new PublishProgressViewModel();
            // The progress window's cancel action cancels the one token shared by generation and
            // deployment.
            progressState.CancelRequested += () => cancellationSource.Cancel();

            var progressWindow = new PublishProgressWindow
            {
                Owner = Application.Current?.MainWindow,
                DataContext = progressState
            };

            // Calls made off the UI thread are queued with InvokeAsync and not awaited, so an
            // update can be applied after this function has returned.
            void ReportProgress(string message)
            {
                if (dispatcher is not null && !dispatcher.CheckAccess())
                {
                    _ = dispatcher.InvokeAsync(() => ApplyProgressState(progressState, message));
                    return;
                }

                ApplyProgressState(progressState, message);
            }

            void ReportGeneratorProgress(DeployableGenerationProgress progress)
            {
                void Apply()
                {
                    progressState.Update(
                        progress.Percent,
                        progress.Message,
                        progress.CompletedSteps,
                        progress.TotalSteps == 0 ? progressState.TotalSteps : progress.TotalSteps);
                }

                if (dispatcher is not null && !dispatcher.CheckAccess())
                {
                    _ = dispatcher.InvokeAsync(Apply);
                    return;
                }

                Apply();
            }

            // Progress<T> captures the current SynchronizationContext when it is constructed, so
            // its callbacks are normally posted to the UI thread; the dispatcher check above
            // covers the remaining cases.
            var progressHandler = new Progress<DeployableGenerationProgress>(ReportGeneratorProgress);

            StatusText = LocalizationManager.Instance[ResourceStrings.GeneratingDeployableSet()];

            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow is not null)
            {
                // The progress window is not modal, so the main window is disabled by hand and
                // re-enabled in the finally block.
                mainWindow.IsEnabled = false;
            }

            progressWindow.Show();

            DeployableGenerationResult result;
            try
            {
                result = await deployableGenerator.GenerateAsync(request, selectedEntries, ReportProgress, progressHandler, cancellationSource.Token);

                // A failure while writing the target files is logged only and does not fail the
                // generation. A single selected target is also written to its own file.
                if (useSavedOutputTargets && selectedOutputTargets.Count > 0)
                {
                    try
                    {
                        File.WriteAllText(
                            Path.Combine(result.RootPath, ResourceStrings.OutputTargetsFileName()),
                            JsonSerializer.Serialize(selectedOutputTargets, new JsonSerializerOptions { WriteIndented = true }));

                        if (selectedOutputTargets.Count == 1)
                        {
                            File.WriteAllText(
                                Path.Combine(result.RootPath, ResourceStrings.OutputTargetFileName()),
                                JsonSerializer.Serialize(selectedOutputTargets[0], new JsonSerializerOptions { WriteIndented = true }));
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error(ResourceStrings.Exception(), ex, ResourceStrings.OutputTargetsWriteFailed());
                    }
                }

                // A deployment that reports failure is turned into an exception, so it takes the
                // general error path and no summary is shown.
                if (generateVm.DeployAfterGeneration)
                {
                    ReportProgress(LocalizationManager.Instance[ResourceStrings.DeployingDeployableSet()]);

                    var deployResult = await DeployableDeploymentService.DeployAsync(
                        result,
                        generateVm.GetDeploymentOptions(),
                        ReportProgress,
                        cancellationSource.Token);

                    if (!deployResult.Success)
                    {
                        throw new InvalidOperationException(LocalizationManager.Instance[ResourceStrings.DeploymentCompletedWithFailures()]);
                    }

                    ReportProgress(LocalizationManager.Instance[ResourceStrings.DeploymentCompleted()]);
                }
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the main window is never
                // left disabled.
                try
                {
                    progressWindow.Close();
                }
                catch
                {
                    // Ignore close failures when the app is shutting down.
                }

                if (mainWindow is not null)
                {
                    mainWindow.IsEnabled = true;
                }
            }

            // Reached only when generation, and deployment if requested, finished without an
            // exception.
            StatusText = LocalizationManager.Instance[ResourceStrings.DeployableGenerationCompleted()];

            var summaryWindow = new DeployableGenerationSummaryWindow
            {
                Owner = Application.Current?.MainWindow,
                DataContext = new DeployableGenerationSummaryViewModel(result)
            };
            summaryWindow.ShowDialog();
        }
        catch (OperationCanceledException)
        {
            // Cancellation surfaces as OperationCanceledException and only updates the status
            // text, without the error dialog that other failures get.
            StatusText = LocalizationManager.Instance[ResourceStrings.DeployableGenerationCancelled()];
        }
        catch (Exception ex)
        {
            AppLog.Error(ResourceStrings.Exception(), ex, ResourceStrings.DeployableGenerationFailed());
            StatusText = LocalizationManager.Instance[ResourceStrings.Error()];
            await SupportErrorReporter.Instance.ShowErrorAndOfferAsync(
                ex,
                ResourceStrings.OperationCouldNotBeCompleted(),
                Application.Current?.MainWindow,
                false,
                default);
        }
    }

    private async Task LoadTablesAsync()
    {
        // Nothing is loaded without a selected source that has a connection string, or when the
        // workbook status check reports that it handled the source.
        var source = SelectedEffectiveDataSource;
        if (source is null || string.IsNullOrWhiteSpace(source.ConnectionString))
            return;

        if (ShowWorkbookStatus(source.ConnectionString, ResourceStrings.ErrorCaption()))
        {
            return;
        }

        var connector = connectorRegistry.Resolve(source.Type, source.ConnectionString);
        if (connector is null)
        {
            StatusText = LocalizationManager.Instance[ResourceStrings.ConnectorNotAvailable()];
            return;
        }

        StatusText = LocalizationManager.Instance[ResourceStrings.LoadingTables()];
        // The list is cleared before the fetch so a previous source's tables are not shown while
        // loading.
        Tables.ResetWith(Array.Empty<TableInfo>());
        // The connector call runs on the thread pool. No exception is caught here, so a failure
        // propagates to the caller and the list stays empty.
        var items = await Task.Run(() => connector.ListTablesAsync(source.ConnectionString));
        Tables.ResetWith(items);
        StatusText = string.Format(LocalizationManager.Instance[ResourceStrings.ItemsLoaded()], Tables.Count);
        // Child items are loaded only after the table list has been replaced.
        await LoadChildrenAsync(source, true);
    }

    private async Task LoadTableDataAsync(TableInfo table)
    {
        var source = SelectedEffectiveDataSource;
        if (source is null || string.IsNullOrWhiteSpace(source.ConnectionString))
        {
            PreviewMessage = ResourceStrings.SelectTableForPreview();
            return;
        }

        // The source's values are copied into locals so a selection change during the awaits
        // cannot mix two sources within one operation.
        var connectionString = source.ConnectionString;
        var sourceType = source.Type;
        var sourceDisplayName = source.DisplayName;
        var tableFullName = GetTableDisplayName(table);

        if (ShowWorkbookStatus(connectionString, ResourceStrings.ErrorCaption()))
        {
            return;
        }

        var connector = connectorRegistry.Resolve(sourceType, connectionString);
        if (connector is null)
        {
            PreviewMessage = $"{ResourceStrings.NoConnectorForType()}{sourceType}{ResourceStrings.SentenceEnd()}";
            return;
        }

        // Each preview takes a new id, and every check after an await drops stale work. If table A
        // gets id 5 and the user then picks B (id 6), A's results arrive with 5 ≠ 6 and return
        // without touching the UI.
        var previewOperationId = ++selectedRowIndex;

        PreviewView = null;
        PreviewMessage = string.Concat(ResourceStrings.Loading(), tableFullName, ResourceStrings.LoadingSuffix());
        StatusText = LocalizationManager.Instance[ResourceStrings.LoadingIndicator()];

        IReadOnlyList<ColumnInfo> columns = Array.Empty<ColumnInfo>();
        try
        {
            columns = await Task.Run(async () => await connector.ListColumnsAsync(connectionString, table));
            if (previewOperationId != selectedRowIndex)
                return;

            try
            {
                // The cache key falls back to a default kind and an empty schema, and strips any
                // owner prefix from the name. A null column list is cached as an empty list, and
                // cache failures are logged without stopping the preview.
                var cacheKey = new TableKey(sourceType, sourceDisplayName, table.Kind ?? ResourceStrings.DefaultTableKind(), table.Schema ?? string.Empty, StripOwnerPrefix(table.Kind, table.Schema, table.Name));
                columnInfoByTable[cacheKey] = columns?.ToList() ?? new List<ColumnInfo>();
                labelByKey[cacheKey] = connectionString;
            }
            catch (Exception ex)
            {
                AppLog.Error(ResourceStrings.Exception(), ex, ResourceStrings.ColumnCacheUpdateFailed());
            }

            SelectedTableColumns.Clear();
            foreach (var column in columns ?? Array.Empty<ColumnInfo>())
            {
                SelectedTableColumns.Add(column);
            }
        }
        catch (Exception ex)
        {
            // A column failure does not stop the preview; the sample query is then built from an
            // empty column list.
            AppLog.Error(ResourceStrings.Exception(), ex, string.Concat(ResourceStrings.ColumnLoadFailedPrefix(), tableFullName, ResourceStrings.ColumnLoadFailedSuffix()));
            columns = Array.Empty<ColumnInfo>();
            SelectedTableColumns.Clear();
        }

        // This check is repeated because the catch path above does not test for a newer preview.
        if (previewOperationId != selectedRowIndex)
            return;

        try
        {
            // Html and CsvLink sources get their query from GetSampleQueryFor, which takes no
            // column list; all other types use the column-aware builder.
            var queryText = sourceType == DataSourceType.Html || sourceType == DataSourceType.CsvLink
                ? GetSampleQueryFor(connector, connectionString, sourceType, table)
                : BuildSampleQuery(connector, connectionString, sourceType, table, columns);
            var data = await Task.Run(async () => await connector.QueryAsync(connectionString, queryText));

            if (previewOperationId != selectedRowIndex)
                return;

            PreviewView = data.DefaultView;
            // An empty result shows a no-data message, while any rows clear the message so the
            // grid is visible.
            PreviewMessage = data.Rows.Count == 0 ? string.Concat(ResourceStrings.ThereAreNoDataFor(), tableFullName, ResourceStrings.NoDataSuffix()) : string.Empty;
            StatusText = string.Format(LocalizationManager.Instance[ResourceStrings.ItemsLoaded()], data.Rows.Count);
        }
        catch (Exception ex)
        {
            // A failure from a stale preview is ignored and not logged, so it cannot overwrite a
            // newer preview's view or message.
            if (previewOperationId != selectedRowIndex)
                return;

            PreviewView = null;
            PreviewMessage = string.Concat(ResourceStrings.CannotLoadTable(), tableFullName, ResourceStrings.Colon(), ex.Message);
            StatusText = string.Concat(LocalizationManager.Instance[ResourceStrings.Error()], ResourceStrings.Colon(), ex.Message);
            AppLog.Error(ResourceStrings.Exception(), ex, $"{ResourceStrings.FailedToLoadTablePreviewFor()}{sourceDisplayName}{ResourceStrings.DiffSubject()}{tableFullName}{ResourceStrings.SentenceEnd()}");
        }
    }
}
