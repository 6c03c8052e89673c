/*
 * Main window code-behind: it restores saved grid layouts, keeps view-model state and controls in
 * step, and routes tree, tab, splitter and F1 input to the view model or to help. Loaded
 * subscribes to the view model, applies the stored output-columns panel width, auto-loads the last
 * workspace and may queue Get Started; Closed removes those subscriptions. Catalog column
 * selection flows both ways between SelectedTableColumns and ColumnsGrid, and output-column
 * visibility and order flow both ways between OutputDataColumns and OutputDataGrid. Suppress flags
 * and a sequence counter stop each sync from feeding its own changes back.
 */
using System.Collections.Specialized;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataSourceExplorer.Services;
using DataSourceExplorer.Views;

namespace DataSourceExplorer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True while ApplyCatalogSelectionToColumnsGrid rebuilds ColumnsGrid.SelectedItems, so
        /// each intermediate selection event is not written back to the view model.
        /// </summary>
        private bool _suppressColumnsSelectionChanged;
        /// <summary>
        /// Raised on every SelectedTableColumns change so that only the newest queued catalog apply
        /// runs.
        /// </summary>
        private int _applyCatalogSelectionSeq;
        /// <summary>
        /// Set once the SelectedTableColumns handler is attached, so a repeated hook call does not
        /// subscribe twice.
        /// </summary>
        private bool _catalogSyncHooked;
        private bool _outputColumnsHooked;
        /// <summary>
        /// True while a grid reorder writes Order values into the configs, so each Order change
        /// does not reapply the layout from half-updated values.
        /// </summary>
        private bool _suppressOutputColumnsApply;
        /// <summary>
        /// True while ApplyOutputDataColumns sets DisplayIndex values, so
        /// OutputDataGrid_ColumnReordered ignores any reorder raised then and does not read them
        /// back.
        /// </summary>
        private bool _suppressOutputColumnsReorderEvent;
        /// <summary>
        /// The exact instance subscribed to, so unhooking detaches from it even after DataContext
        /// points elsewhere.
        /// </summary>
        private MainViewModel _hookedMainViewModel;
        /// <summary>
        /// Lets Get Started be queued at most once for this window, even if Loaded runs again.
        /// </summary>
        private bool _startupGetStartedShown;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += (_, __) =>
            {
                // Saved splitter layouts are restored before any view-model sync starts.
                AppUpdates.LayoutSettingsStore.ApplyMainColumns(MainLayoutGrid);
                AppUpdates.LayoutSettingsStore.ApplyDetailsRows(ObjectsDetailsGrid);
                HookCatalogSchemaSelectionSync();
                HookOutputDataColumnsSync();
                HookMainViewModelPropertyChanged();
                // The width is applied now and again after the workspace load below, so a width
                // set by that load takes effect right away instead of waiting for the queued
                // property-change apply.
                ApplyOutputColumnsPanelWidthFromViewModel();
                // Auto-load last workspace and show Get Started if enabled
                if (DataContext is MainViewModel vm)
                {
                    vm.TryAutoLoadLastWorkspace();
                    vm.SynchronizeLanguageSelectionToApplicationPreference();
                    if (!_startupGetStartedShown && AppUpdates.LayoutSettingsStore.ReadShowGetStarted())
                    {
                        _startupGetStartedShown = true;
                        // ApplicationIdle defers the command until the window has finished loading
                        // and rendering, and CanExecute is checked only when it finally runs.
                        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
                        {
                            if (vm.OpenGetStartedCommand.CanExecute(null))
                                vm.OpenGetStartedCommand.Execute(null);
                        }));
                    }
                }
                ApplyOutputColumnsPanelWidthFromViewModel();
            };
            // Each unhook method returns early if it was never hooked, so closing after a partial
            // start is harmless.
            Closed += (_, __) =>
            {
                UnhookCatalogSchemaSelectionSync();
                UnhookOutputDataColumnsSync();
                UnhookMainViewModelPropertyChanged();
            };

            Closing += MainWindow_Closing;
            DataContextChanged += MainWindow_DataContextChanged;
        }

        /// <summary>
        /// A left click opens the button's context menu; PlacementTarget positions the menu against
        /// the button, and Handled stops further processing of the click.
        /// </summary>
        private void WorkspaceMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.ContextMenu == null)
                return;

            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settingsWindow = new SettingsWindow
                {
                    Owner = this
                };
                settingsWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.OpenSettings_Click", ex);
                MessageBox.Show(this, ex.Message, LocalizationManager.Instance["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// If the view model refuses, the close is cancelled. An exception is only logged and
        /// leaves Cancel untouched, so the window still closes.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if (DataContext is MainViewModel vm)
                {
                    if (!vm.ConfirmCanCloseWindow())
                        e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.MainWindow_Closing", ex);
            }
        }

        /// <summary>
        /// Expanded bubbles up through ancestor items, so only the item that itself expanded is
        /// handled.
        /// </summary>
        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(sender, e.OriginalSource))
                return;

            if (DataContext is MainViewModel vm && sender is TreeViewItem tvi && tvi.DataContext is DataSourceNodeViewModel node)
            {
                // Loading is deferred to ContextIdle so the expansion is processed first. The
                // async lambda runs as async void, so any exception must be caught inside it.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(async () =>
                {
                    try
                    {
                        await vm.ExpandNodeAsync(node);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("MainWindow.TreeViewItem_Expanded", ex, "Load failed");
                    }
                }));
            }
        }

        private void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The event tunnels through every ancestor item first. Only the item that was itself
            // clicked should be selected, not the discovery root above it.
            if (sender is not TreeViewItem tvi || ItemsControl.ContainerFromElement(tvi, (DependencyObject)e.OriginalSource) != null)
                return;

            // SelectedNode is set here directly rather than left to SelectedItemChanged, so the
            // view model sees the right-clicked node at once.
            tvi.IsSelected = true;
            tvi.Focus();

            if (DataContext is MainViewModel vm && tvi.DataContext is DataSourceNodeViewModel node)
            {
                vm.SelectedNode = node;
            }
        }

        /// <summary>
        /// A null or non-node value, such as a cleared selection, leaves the previous SelectedNode
        /// in place.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is MainViewModel vm && e.NewValue is DataSourceNodeViewModel node)
                vm.SelectedNode = node;
        }

        /// <summary>
        /// Layout is persisted only when a drag ends, not on every pixel of movement.
        /// </summary>
        private void ObjectsDetailsSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            AppUpdates.LayoutSettingsStore.SaveDetailsRows(ObjectsDetailsGrid);
        }

        private void MainColumnsSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            AppUpdates.LayoutSettingsStore.SaveMainColumns(MainLayoutGrid);
        }

        /// <summary>
        /// The measured width goes to the view model, whose PropertyChanged queues
        /// ApplyOutputColumnsPanelWidthFromViewModel to clamp and reapply it. A zero ActualWidth is
        /// ignored so the stored width is not overwritten.
        /// </summary>
        private void OutputColumnsPanelSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            try
            {
                if (DataContext is MainViewModel vm && OutputColumnsPanelColumn != null)
                {
                    var w = OutputColumnsPanelColumn.ActualWidth;
                    if (w > 0)
                        vm.OutputColumnsPanelWidth = w;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.OutputColumnsPanelSplitter_DragCompleted", ex);
            }
        }

        /// <summary>
        /// Unhooking must come first, because HookMainViewModelPropertyChanged returns early while
        /// any instance is still recorded as hooked.
        /// </summary>
        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UnhookMainViewModelPropertyChanged();
            HookMainViewModelPropertyChanged();
            ApplyOutputColumnsPanelWidthFromViewModel();
        }

        private void HookMainViewModelPropertyChanged()
        {
            if (_hookedMainViewModel != null)
                return;
            if (DataContext is not MainViewModel vm)
                return;
            _hookedMainViewModel = vm;
            vm.PropertyChanged += MainViewModel_PropertyChanged;
        }

        private void UnhookMainViewModelPropertyChanged()
        {
            if (_hookedMainViewModel == null)
                return;
            _hookedMainViewModel.PropertyChanged -= MainViewModel_PropertyChanged;
            _hookedMainViewModel = null;
        }

        /// <summary>
        /// Only OutputColumnsPanelWidth matters here. The apply is queued at Background priority so
        /// it runs after the work that raised the change.
        /// </summary>
        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!string.Equals(e.PropertyName, nameof(MainViewModel.OutputColumnsPanelWidth), StringComparison.Ordinal))
                return;
            _ = Dispatcher.BeginInvoke(new Action(ApplyOutputColumnsPanelWidthFromViewModel), DispatcherPriority.Background);
        }

        /// <summary>
        /// The stored width is clamped to the column's limits. Example: with MinWidth 150 and
        /// MaxWidth 600, a width of 800 becomes 600 and 100 becomes 150. The default MaxWidth is
        /// infinity, which passes the check, and Math.Min then keeps w. A width of zero or less
        /// leaves the column unchanged.
        /// </summary>
        private void ApplyOutputColumnsPanelWidthFromViewModel()
        {
            try
            {
                if (OutputColumnsPanelColumn == null)
                    return;
                if (DataContext is not MainViewModel vm)
                    return;
                double w = vm.OutputColumnsPanelWidth;
                if (w <= 0)
                    return;
                w = Math.Max(OutputColumnsPanelColumn.MinWidth, w);
                if (!double.IsNaN(OutputColumnsPanelColumn.MaxWidth) && OutputColumnsPanelColumn.MaxWidth > 0)
                    w = Math.Min(OutputColumnsPanelColumn.MaxWidth, w);
                OutputColumnsPanelColumn.Width = new GridLength(w, GridUnitType.Pixel);
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.ApplyOutputColumnsPanelWidthFromViewModel", ex);
            }
        }

        /// <summary>
        /// SelectionChanged also bubbles from selectors inside the tabs, hence the OriginalSource
        /// check. Output data is loaded only when its tab becomes selected.
        /// </summary>
        private async void DetailsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, e.OriginalSource))
                return;

            try
            {
                if (OutputDataTabItem?.IsSelected == true && DataContext is MainViewModel vm)
                    await vm.EnsureOutputDataLoadedAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.DetailsTabControl_SelectionChanged", ex);
            }
        }

        /// <summary>
        /// Besides subscribing, an initial apply is queued at Background priority so the grid gets
        /// its items before the selection is restored.
        /// </summary>
        private void HookCatalogSchemaSelectionSync()
        {
            try
            {
                if (_catalogSyncHooked)
                    return;
                if (DataContext is not MainViewModel vm)
                    return;
                vm.SelectedTableColumns.CollectionChanged += SelectedTableColumns_CollectionChanged;
                _catalogSyncHooked = true;

                _ = Dispatcher.BeginInvoke(new Action(ApplyCatalogSelectionToColumnsGrid), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.HookCatalogSchemaSelectionSync", ex);
            }
        }

        private void UnhookCatalogSchemaSelectionSync()
        {
            try
            {
                if (!_catalogSyncHooked)
                    return;
                if (DataContext is MainViewModel vm)
                    vm.SelectedTableColumns.CollectionChanged -= SelectedTableColumns_CollectionChanged;
                _catalogSyncHooked = false;
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.UnhookCatalogSchemaSelectionSync", ex);
            }
        }

        /// <summary>
        /// Changes are coalesced. Example: three quick changes raise the counter to 5, 6 and 7; the
        /// callbacks queued with 5 and 6 see 7 and return, so only the last one applies.
        /// </summary>
        private void SelectedTableColumns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var seq = ++_applyCatalogSelectionSeq;
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                if (seq != _applyCatalogSelectionSeq)
                    return;
                ApplyCatalogSelectionToColumnsGrid();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Column names from the view model are matched case-insensitively against the current
        /// table's ColumnInfo items. A null or empty saved selection returns early and leaves the
        /// grid's current selection untouched.
        /// </summary>
        private void ApplyCatalogSelectionToColumnsGrid()
        {
            if (DataContext is not MainViewModel vm)
                return;
            if (ColumnsGrid == null)
                return;

            var cols = vm.GetCatalogSelectionForCurrentObject();
            if (cols == null || cols.Count == 0)
                return;

            var names = new HashSet<string>(cols, StringComparer.OrdinalIgnoreCase);

            // The finally block clears the flag even if selecting throws, so later user selections
            // still reach the view model.
            _suppressColumnsSelectionChanged = true;
            try
            {
                ColumnsGrid.SelectedItems.Clear();
                foreach (var it in vm.SelectedTableColumns)
                {
                    if (string.IsNullOrWhiteSpace(it?.Name))
                        continue;
                    if (!names.Contains(it.Name))
                        continue;
                    ColumnsGrid.SelectedItems.Add(it);
                }
            }
            finally
            {
                _suppressColumnsSelectionChanged = false;
            }
        }

        private void ColumnsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressColumnsSelectionChanged)
                return;

            try
            {
                if (DataContext is not MainViewModel vm)
                    return;
                if (sender is not DataGrid grid)
                    return;

                // The grid's whole current selection is sent each time, not the delta in the event
                // args.
                var selected = grid.SelectedItems.OfType<ColumnInfo>().ToList();
                vm.SetCatalogSelectionForCurrentObject(selected);
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.ColumnsGrid_SelectionChanged", ex);
            }
        }

        /// <summary>
        /// The collection and each existing item are both subscribed, so added or removed columns
        /// and edits to a single column's settings all reapply the layout.
        /// </summary>
        private void HookOutputDataColumnsSync()
        {
            try
            {
                if (_outputColumnsHooked)
                    return;
                if (DataContext is not MainViewModel vm)
                    return;
                vm.OutputDataColumns.CollectionChanged += OutputDataColumns_CollectionChanged;
                foreach (var col in vm.OutputDataColumns)
                    col.PropertyChanged += OutputDataColumn_PropertyChanged;
                _outputColumnsHooked = true;
                ApplyOutputDataColumns(vm);
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.HookOutputDataColumnsSync", ex);
            }
        }

        private void UnhookOutputDataColumnsSync()
        {
            try
            {
                if (!_outputColumnsHooked)
                    return;
                if (DataContext is not MainViewModel vm)
                    return;
                vm.OutputDataColumns.CollectionChanged -= OutputDataColumns_CollectionChanged;
                foreach (var col in vm.OutputDataColumns)
                    col.PropertyChanged -= OutputDataColumn_PropertyChanged;
                _outputColumnsHooked = false;
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.UnhookOutputDataColumnsSync", ex);
            }
        }

        /// <summary>
        /// Handlers move from removed configs to added ones, and then the whole layout is
        /// reapplied.
        /// </summary>
        private void OutputDataColumns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (DataContext is not MainViewModel vm)
                    return;
                if (e.OldItems != null)
                {
                    foreach (var col in e.OldItems.OfType<MainViewModel.OutputDataColumnConfig>())
                        col.PropertyChanged -= OutputDataColumn_PropertyChanged;
                }
                if (e.NewItems != null)
                {
                    foreach (var col in e.NewItems.OfType<MainViewModel.OutputDataColumnConfig>())
                        col.PropertyChanged += OutputDataColumn_PropertyChanged;
                }
                ApplyOutputDataColumns(vm);
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.OutputDataColumns_CollectionChanged", ex);
            }
        }

        /// <summary>
        /// Any property change on a config reapplies the full layout, except during a grid-driven
        /// reorder.
        /// </summary>
        private void OutputDataColumn_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_suppressOutputColumnsApply)
                return;
            try
            {
                if (DataContext is not MainViewModel vm)
                    return;
                ApplyOutputDataColumns(vm);
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.OutputDataColumn_PropertyChanged", ex);
            }
        }

        /// <summary>
        /// Maps a config key to its XAML column. An unknown key yields null and is skipped by
        /// callers.
        /// </summary>
        private DataGridColumn GetOutputDataGridColumn(string key)
        {
            return key switch
            {
                "ColumnName" => OutCol_ColumnName,
                "Type" => OutCol_Type,
                "SourceName" => OutCol_SourceName,
                "Table" => OutCol_Table,
                "Row" => OutCol_Row,
                "Value" => OutCol_Value,
                _ => null
            };
        }

        /// <summary>
        /// Visibility is set first, then DisplayIndex in Order sequence. idx counts only mapped
        /// columns, so indexes stay contiguous: Orders Value=0, Type=2, Row=5 give DisplayIndex 0,
        /// 1 and 2. OrderBy is stable, so configs with equal Order keep their collection order.
        /// </summary>
        private void ApplyOutputDataColumns(MainViewModel vm)
        {
            if (OutputDataGrid == null)
                return;
            _suppressOutputColumnsReorderEvent = true;
            try
            {
                var ordered = vm.OutputDataColumns.OrderBy(c => c.Order).ToList();
                foreach (var cfg in ordered)
                {
                    var col = GetOutputDataGridColumn(cfg.Key);
                    if (col != null)
                        col.Visibility = cfg.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                }
                int idx = 0;
                foreach (var cfg in ordered)
                {
                    var col = GetOutputDataGridColumn(cfg.Key);
                    if (col != null)
                        col.DisplayIndex = idx++;
                }
            }
            finally
            {
                _suppressOutputColumnsReorderEvent = false;
            }
        }

        /// <summary>
        /// After a user drag, each column's DisplayIndex is copied into its config's Order, then
        /// the view model normalizes the orders.
        /// </summary>
        private void OutputDataGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            if (_suppressOutputColumnsReorderEvent)
                return;
            try
            {
                if (DataContext is not MainViewModel vm)
                    return;
                _suppressOutputColumnsApply = true;
                try
                {
                    foreach (var cfg in vm.OutputDataColumns)
                    {
                        var col = GetOutputDataGridColumn(cfg.Key);
                        if (col != null)
                            cfg.Order = col.DisplayIndex;
                    }
                    vm.NormalizeOutputColumnOrder();
                }
                finally
                {
                    _suppressOutputColumnsApply = false;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("MainWindow.OutputDataGrid_ColumnReordered", ex);
            }
        }

        /// <summary>
        /// F1 opens help for the focused area, or the index topic if none is found. If showing help
        /// throws, the error is swallowed and the key falls through to normal handling.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                try
                {
                    DataSourceExplorer.Services.HelpCenter.Show(GetContextHelpTopic() ?? HelpRouter.TopicIds.Index);
                    e.Handled = true;
                    return;
                }
                catch { }
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Walks up from the focused element, taking the nearest element with a help topic key. It
        /// tries the visual parent first, then the FrameworkElement logical Parent, then
        /// LogicalTreeHelper.
        /// </summary>
        private string GetContextHelpTopic()
        {
            DependencyObject d = Keyboard.FocusedElement as DependencyObject;
            while (d != null)
            {
                string topic = HelpProvider.GetTopicKey(d);
                if (!string.IsNullOrWhiteSpace(topic))
                    return topic;

                DependencyObject parent = null;
                // VisualTreeHelper.GetParent throws for objects that are not Visual or Visual3D,
                // such as content elements; those fall back to the logical tree.
                try { parent = VisualTreeHelper.GetParent(d); } catch (InvalidOperationException) { }

                if (parent != null)
                {
                    d = parent;
                    continue;
                }

                if (d is FrameworkElement fe && fe.Parent != null)
                {
                    d = fe.Parent;
                    continue;
                }

                d = LogicalTreeHelper.GetParent(d);
            }

            // When nothing on the focus path has a topic, the selected tree node's topic is used.
            // Null makes the caller show the index.
            if (DataContext is MainViewModel vm)
            {
                if (!string.IsNullOrWhiteSpace(vm.SelectedNode?.HelpTopicId))
                    return vm.SelectedNode.HelpTopicId;
            }

            return null;
        }
    }
}
