/*
 * Lists the catalog's plugins sorted by file name, ignoring case, and wraps each one with
 * SetEnabled as its toggle callback. A toggle writes the new state to PluginSettingsStore and
 * raises RestartRequired, but the entries' loaded state is not refreshed here. The folder command
 * opens the plugin folder in the shell, creating the folder first when it is absent.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace DataSourceExplorer;

public sealed class PluginManagerViewModel : ViewModelBase
{
    private readonly PluginCatalog _catalog;
    private readonly ObservableCollection<PluginEntryViewModel> _plugins;
    private readonly ICommand _openPluginsFolderCommand;
    private bool _restartRequired;

    public PluginManagerViewModel(PluginCatalog catalog)
    {
        _catalog = catalog;
        _plugins = new ObservableCollection<PluginEntryViewModel>(catalog.Plugins.OrderBy(item => item.FileName, System.StringComparer.OrdinalIgnoreCase).Select(BuildItem));
        _openPluginsFolderCommand = new RelayCommand(OpenPluginsFolder);
    }

    public ObservableCollection<PluginEntryViewModel> Plugins => _plugins;

    public string PluginFolder => _catalog.PluginFolder;

    public string SettingsPath => _catalog.SettingsPath;

    public bool RestartRequired
    {
        get => _restartRequired;
        // Only SetEnabled assigns this, always with true, so after the first toggle it stays set
        // for the life of this instance.
        private set => Set(ref _restartRequired, value);
    }

    public ICommand OpenPluginsFolderCommand => _openPluginsFolderCommand;

    private void SetEnabled(string fileName, bool enabled)
    {
        PluginSettingsStore.SetEnabled(fileName, enabled);
        RestartRequired = true;
        Raise(nameof(RestartRequired));
    }

    private void OpenPluginsFolder()
    {
        try
        {
            // The folder is created first so the shell is given an existing path to open.
            if (!Directory.Exists(PluginFolder))
            {
                Directory.CreateDirectory(PluginFolder);
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = PluginFolder,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private PluginEntryViewModel BuildItem(PluginEntry entry)
    {
        return new PluginEntryViewModel(entry, SetEnabled);
    }
}
