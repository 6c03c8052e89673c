/*
 * Add-or-edit dialog for a custom data source: the user enters a display name, connection text and
 * an optional fixed type, and EndpointDetector probes the input for a type, status and evidence.
 * The window caches the last detection together with the trimmed input and configured type it ran
 * against. Save reuses that detection only when both still match; otherwise it detects again. It
 * then publishes the name, chosen type, detection and final connection string through Result and
 * sets DialogResult true. The nested Vm holds the bindable state and derives CanSave and CanDetect
 * from the busy flag, name and connection fields.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AppUpdates;

namespace DataSourceExplorer.Views
{
    /// <summary>
    /// ConfiguredType is null when auto-detect was chosen. ConnectionString is the trimmed text,
    /// possibly replaced by the detector's suggestion.
    /// </summary>
    internal sealed record CustomDataSourceEditorResult(
        string DisplayName,
        DataSourceType? ConfiguredType,
        ConnectionResult Detection,
        string ConnectionString);

    public partial class CustomDataSourceWindow : Window
    {
        private readonly Vm _vm;
        /// <summary>
        /// Together with the next two fields, this forms the cache that Save compares against the
        /// current trimmed input and selected type to decide whether detection must run again.
        /// </summary>
        private ConnectionResult? _lastDetection;
        private string _lastDetectionInput = string.Empty;
        private DataSourceType? _lastConfiguredType;
        /// <summary>
        /// Save resumes after an awaited detection, so this flag stops it from setting a result on
        /// a window already closed.
        /// </summary>
        private bool _isClosed;

        /// <summary>
        /// Stays null unless Save completes.
        /// </summary>
        internal CustomDataSourceEditorResult? Result { get; private set; }

        public CustomDataSourceWindow(DataSourceNodeViewModel? existing = null)
        {
            InitializeComponent();

            _vm = new Vm(existing is null ? LocalizationManager.Instance["CustomSourceAddTitle"] : LocalizationManager.Instance["CustomSourceEditTitle"]);
            if (existing != null)
                _vm.LoadExisting(existing);

            DataContext = _vm;
            Closed += (_, _) => _isClosed = true;
            Loaded += (_, _) =>
            {
                DisplayNameEditor.Focus();
                DisplayNameEditor.SelectAll();
            };
        }

        private async void Detect_Click(object sender, RoutedEventArgs e)
        {
            await DetectCurrentAsync(updateSuggestedConnection: true);
        }

        /// <summary>
        /// Returns null without probing when the input is blank, and also when the detector throws;
        /// in that case the exception message is shown as evidence. IsBusy stays true for the whole
        /// call, which turns off both CanSave and CanDetect.
        /// </summary>
        private async Task<ConnectionResult?> DetectCurrentAsync(bool updateSuggestedConnection)
        {
            if (string.IsNullOrWhiteSpace(_vm.ConnectionInput))
                return null;

            _vm.IsBusy = true;
            _vm.DetectionStatus = LocalizationManager.Instance["CustomSourceDetecting"];
            _vm.DetectionEvidence = string.Empty;
            try
            {
                var configuredType = _vm.SelectedTypeOption?.Type;
                var input = _vm.ConnectionInput.Trim();
                var detection = await EndpointDetector.DetectAsync(input, configuredType);
                _lastDetection = detection;
                _lastDetectionInput = input;
                _lastConfiguredType = configuredType;
                // Unknown is shown as localized text rather than the enum name.
                _vm.DetectedTypeDisplay = detection.DetectedType == DataSourceType.Unknown ? LocalizationManager.Instance["Unknown"] : detection.DetectedType.ToString();
                _vm.DetectionStatus = detection.Status;
                _vm.DetectionEvidence = detection.Evidence;

                // A nonblank suggestion that differs from the input replaces it, and the cached
                // input follows. Example: detecting A suggests B, so ConnectionInput and
                // _lastDetectionInput both become B, and an immediate Save reuses this detection
                // without probing again.
                if (updateSuggestedConnection &&
                    !string.IsNullOrWhiteSpace(detection.SuggestedConnectionString) &&
                    !string.Equals(detection.SuggestedConnectionString, input, StringComparison.Ordinal))
                {
                    _vm.ConnectionInput = detection.SuggestedConnectionString;
                    _lastDetectionInput = _vm.ConnectionInput.Trim();
                }

                return detection;
            }
            catch (Exception ex)
            {
                _vm.DetectedTypeDisplay = LocalizationManager.Instance["Unknown"];
                _vm.DetectionStatus = LocalizationManager.Instance["CustomSourceDetectionFailed"];
                _vm.DetectionEvidence = ex.Message;
                return null;
            }
            finally
            {
                _vm.IsBusy = false;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!_vm.CanSave)
                return;

            var connection = _vm.ConnectionInput.Trim();
            var configuredType = _vm.SelectedTypeOption?.Type;
            var detection = _lastDetection;
            // Example: detection ran under auto-detect (null) and the user then picks a type. The
            // cached null no longer equals the selection, so detection runs again.
            if (detection == null ||
                !string.Equals(_lastDetectionInput, connection, StringComparison.Ordinal) ||
                _lastConfiguredType != configuredType)
            {
                detection = await DetectCurrentAsync(updateSuggestedConnection: true);
                if (detection == null || _isClosed)
                    return;
                // Reread because the detection may have replaced the text with its suggestion.
                connection = _vm.ConnectionInput.Trim();
            }

            Result = new CustomDataSourceEditorResult(
                _vm.DisplayName.Trim(),
                configuredType,
                detection,
                connection);

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// A null Type stands for the auto-detect choice. ToString returns Display, so a list
        /// without a template shows the label.
        /// </summary>
        public sealed class TypeOption
        {
            public DataSourceType? Type { get; init; }
            public required string Display { get; init; }
            public override string ToString() => Display;
        }

        public sealed class Vm : ViewModelBase
        {
            private readonly string _windowTitle;
            private string _displayName = string.Empty;
            private string _connectionInput = string.Empty;
            private TypeOption _selectedTypeOption;
            private string _detectedTypeDisplay = LocalizationManager.Instance["Unknown"];
            private string _detectionStatus = LocalizationManager.Instance["CustomSourceNotDetectedYet"];
            private string _detectionEvidence = string.Empty;
            private bool _isBusy;

            public ObservableCollection<TypeOption> TypeOptions { get; } = new();

            /// <summary>
            /// Distinct drops enum members that share a value. Unknown and Custom are left out, and
            /// the rest are sorted by name, ignoring case. The auto-detect entry stays first and is
            /// the default selection.
            /// </summary>
            public Vm(string windowTitle)
            {
                _windowTitle = windowTitle;
                TypeOptions.Add(new TypeOption { Type = null, Display = LocalizationManager.Instance["CustomSourceAutoDetect"] });
                foreach (var type in Enum.GetValues<DataSourceType>().Distinct()
                    .Where(t => t != DataSourceType.Unknown && t != DataSourceType.Custom)
                    .OrderBy(t => t.ToString(), StringComparer.OrdinalIgnoreCase))
                {
                    TypeOptions.Add(new TypeOption { Type = type, Display = type.ToString() });
                }

                _selectedTypeOption = TypeOptions[0];
            }

            public string WindowTitle => _windowTitle;

            public string DisplayName
            {
                get => _displayName;
                set
                {
                    // Set reports true only on an actual change, so CanSave is raised only then.
                    // Null is stored as an empty string.
                    if (Set(ref _displayName, value ?? string.Empty))
                        Raise(nameof(CanSave));
                }
            }

            public string ConnectionInput
            {
                get => _connectionInput;
                set
                {
                    if (Set(ref _connectionInput, value ?? string.Empty))
                    {
                        Raise(nameof(CanSave));
                        Raise(nameof(CanDetect));
                    }
                }
            }

            public TypeOption SelectedTypeOption
            {
                get => _selectedTypeOption;
                set => Set(ref _selectedTypeOption, value);
            }

            public string DetectedTypeDisplay
            {
                get => _detectedTypeDisplay;
                set => Set(ref _detectedTypeDisplay, value);
            }

            public string DetectionStatus
            {
                get => _detectionStatus;
                set => Set(ref _detectionStatus, value);
            }

            public string DetectionEvidence
            {
                get => _detectionEvidence;
                set => Set(ref _detectionEvidence, value);
            }

            public bool IsBusy
            {
                get => _isBusy;
                set
                {
                    // The busy flag gates both actions, so both derived flags are re-raised.
                    if (Set(ref _isBusy, value))
                    {
                        Raise(nameof(CanSave));
                        Raise(nameof(CanDetect));
                    }
                }
            }

            public bool CanSave => !IsBusy && !string.IsNullOrWhiteSpace(DisplayName) && !string.IsNullOrWhiteSpace(ConnectionInput);
            public bool CanDetect => !IsBusy && !string.IsNullOrWhiteSpace(ConnectionInput);

            /// <summary>
            /// Fills the editor from a saved node. A stored configured type is parsed ignoring
            /// case; if it does not parse or has no option (for example Custom), the selection
            /// falls back to auto-detect.
            /// </summary>
            public void LoadExisting(DataSourceNodeViewModel node)
            {
                DisplayName = node.DisplayName;
                ConnectionInput = node.ConnectionString ?? string.Empty;

                if (node.Model.Properties.TryGetValue("CustomSourceConfiguredType", out var configured) &&
                    Enum.TryParse<DataSourceType>(configured, ignoreCase: true, out var configuredType))
                {
                    SelectedTypeOption = TypeOptions.FirstOrDefault(x => x.Type == configuredType) ?? TypeOptions[0];
                }
                else
                {
                    SelectedTypeOption = TypeOptions[0];
                }

                // The detected type is read from the named key first, then from
                // CustomSourceDetectedType. If neither is set, the node's own type is shown.
                if ((node.Model.Properties.TryGetValue(AppTextKeys.DetectedNamedDetectedType, out var detectedType) ||
                     node.Model.Properties.TryGetValue("CustomSourceDetectedType", out detectedType)) &&
                    !string.IsNullOrWhiteSpace(detectedType))
                {
                    DetectedTypeDisplay = detectedType;
                }
                else
                {
                    DetectedTypeDisplay = node.Type == DataSourceType.Unknown ? LocalizationManager.Instance["Unknown"] : node.Type.ToString();
                }

                // A missing or blank stored status keeps the "not detected yet" default.
                if (node.Model.Properties.TryGetValue("CustomSourceDetectionStatus", out var status) &&
                    !string.IsNullOrWhiteSpace(status))
                {
                    DetectionStatus = status;
                }

                // Evidence is copied even when empty.
                if (node.Model.Properties.TryGetValue("CustomSourceDetectionEvidence", out var evidence))
                    DetectionEvidence = evidence;
            }
        }
    }
}
