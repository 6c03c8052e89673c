/*
 * Wraps one plugin entry for display. The constructor copies the entry's values once, so later
 * changes to the entry are not seen, and only IsEnabled can change afterwards. Toggling IsEnabled
 * reports the new value through the owner's callback and refreshes Status, which is derived from
 * the other properties.
 */
using System;

namespace DataSourceExplorer;

public sealed class PluginEntryViewModel : ViewModelBase
{
    private readonly Action<string, bool> _setEnabled;
    private readonly string _fileName;
    private readonly string _fullPath;
    private bool _isEnabled;
    private readonly bool _isLoaded;
    private readonly int _discoveryProviderCount;
    private readonly int _connectorCount;
    private readonly string _error;

    public PluginEntryViewModel(PluginEntry entry, Action<string, bool> setEnabled)
    {
        _setEnabled = setEnabled;
        _fileName = entry.FileName;
        _fullPath = entry.FullPath;
        _isEnabled = entry.IsEnabled;
        _isLoaded = entry.IsLoaded;
        _discoveryProviderCount = entry.DiscoveryProviderCount;
        _connectorCount = entry.ConnectorCount;
        // A null error becomes empty, so Error never returns null to bindings.
        _error = entry.Error ?? string.Empty;
    }

    public string FileName => _fileName;

    public string FullPath => _fullPath;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Set returns false when the value is unchanged, so the callback and the Status
            // refresh run only on a real change.
            if (Set(ref _isEnabled, value))
            {
                _setEnabled(FileName, value);
                Raise(nameof(Status));
            }
        }
    }

    public bool IsLoaded => _isLoaded;

    public int DiscoveryProviderCount => _discoveryProviderCount;

    public int ConnectorCount => _connectorCount;

    public string Error => _error;

    public string Status
    {
        get
        {
            // The first matching case wins. An enabled, loaded plugin with an error text shows the
            // error status, and a disabled plugin shows disabled even when it has an error.
            if (!IsEnabled)
            {
                return LocalizationManager.Instance[LocalizationKeys.PluginStatusDisabled];
            }
            if (!string.IsNullOrWhiteSpace(Error))
            {
                return LocalizationManager.Instance[LocalizationKeys.PluginStatusError];
            }
            if (!IsLoaded)
            {
                return LocalizationManager.Instance[LocalizationKeys.PluginStatusWaiting];
            }
            return LocalizationManager.Instance[LocalizationKeys.PluginStatusActive];
        }
    }
}
