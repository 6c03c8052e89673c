/*
 * Hosts its own LabSetupAssistantViewModel and copies the password box into it by hand on every
 * change.
 */
using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>The lab host checklist over LabSetupAssistantViewModel; the password box is passed on by hand.</summary>
public partial class LabSetupAssistantWindow : Window
{
    private readonly LabSetupAssistantViewModel viewModel = new();

    public LabSetupAssistantWindow()
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void RemotePasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => viewModel.RemotePassword = RemotePasswordBox.Password;

    /// <summary>
    /// Clearing the box raises PasswordChanged, which also empties RemotePassword in the view
    /// model.
    /// </summary>
    private void ClearCredentials_Click(object sender, RoutedEventArgs e) => RemotePasswordBox.Clear();

    /// <summary>
    /// Each click opens a new, modeless guide window owned by this one.
    /// </summary>
    private void OpenLabGuide_Click(object sender, RoutedEventArgs e) => new LabGuideWindow { Owner = this }.Show();
}
