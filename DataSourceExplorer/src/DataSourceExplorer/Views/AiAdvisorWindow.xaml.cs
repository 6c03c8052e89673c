/*
 * Code-behind for an advisor window that copies three report texts from its view model into text
 * blocks and passes an API key typed into a password box on to the view model. When the
 * DataContext changes, the window moves its PropertyChanged subscription to the new view model and
 * repaints. Later changes to any report property, or an all-properties notification, repaint again
 * on the UI thread. Closing the window unsubscribes and drops the reference.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataSourceExplorer.Views
{
    public partial class AiAdvisorWindow : Window
    {
        private AiAdvisorViewModel? _viewModel;

        public AiAdvisorWindow()
        {
            InitializeComponent();
            DataContextChanged += AiAdvisorWindow_DataContextChanged;
            Closed += AiAdvisorWindow_Closed;
        }

        /// <summary>
        /// The old view model is detached before the new one is taken, so a replaced view model
        /// stops driving this window. A context that is not an AiAdvisorViewModel becomes null and
        /// blanks every surface.
        /// </summary>
        private void AiAdvisorWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null)
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;

            _viewModel = e.NewValue as AiAdvisorViewModel;

            if (_viewModel != null)
                _viewModel.PropertyChanged += ViewModel_PropertyChanged;

            RefreshReportSurfaces();
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Discards any unsaved key typed while the previous provider was selected.
            if (e.PropertyName == nameof(AiAdvisorViewModel.SelectedProvider))
            {
                AiApiKeyPasswordBox.Clear();
            }

            // A null or empty property name means all properties changed, so it also triggers a
            // repaint.
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == nameof(AiAdvisorViewModel.MigrationPlanDisplayText)
                || e.PropertyName == nameof(AiAdvisorViewModel.AiNarrativeDisplayText)
                || e.PropertyName == nameof(AiAdvisorViewModel.FullReportText))
            {
                // The notification may arrive off the UI thread, and text blocks may only be
                // touched on the dispatcher thread. In that case the repaint is queued
                // asynchronously.
                if (Dispatcher.CheckAccess())
                    RefreshReportSurfaces();
                else
                    Dispatcher.BeginInvoke(new Action(RefreshReportSurfaces));
            }
        }

        private void RefreshReportSurfaces()
        {
            if (_viewModel == null)
            {
                MigrationPlanDisplayBlock.Text = string.Empty;
                AiNarrativeDisplayBlock.Text = string.Empty;
                FullReportDisplayBlock.Text = string.Empty;
                return;
            }

            // Null report texts are shown as empty.
            MigrationPlanDisplayBlock.Text = _viewModel.MigrationPlanDisplayText ?? string.Empty;
            AiNarrativeDisplayBlock.Text = _viewModel.AiNarrativeDisplayText ?? string.Empty;
            FullReportDisplayBlock.Text = _viewModel.FullReportText ?? string.Empty;
        }

        /// <summary>
        /// Detaching here means the view model no longer holds this window through the handler.
        /// </summary>
        private void AiAdvisorWindow_Closed(object? sender, EventArgs e)
        {
            if (_viewModel != null)
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;

            _viewModel = null;
        }

        private void AiApiKeyPasswordBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            SavePendingApiKey();
        }

        private void SaveApiKey_Click(object sender, RoutedEventArgs e)
        {
            SavePendingApiKey();
        }

        private void ClearApiKey_Click(object sender, RoutedEventArgs e)
        {
            AiApiKeyPasswordBox.Clear();
            _viewModel?.ClearApiKey();
        }

        /// <summary>
        /// Both focus loss and the Save button lead here. Blank input is ignored, so leaving an
        /// empty box never sends a key. After a save the box is cleared, so a Save click right
        /// after focus loss finds it empty and does nothing.
        /// </summary>
        private void SavePendingApiKey()
        {
            if (_viewModel == null || string.IsNullOrWhiteSpace(AiApiKeyPasswordBox.Password))
                return;

            _viewModel.SaveApiKey(AiApiKeyPasswordBox.Password);
            AiApiKeyPasswordBox.Clear();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
