/*
 * Builds the activation dialog from the last licence check and the machine code from
 * ActivationService. Activate trims the entered key, warns about an empty one, and passes the rest
 * to ActivationService.RegisterToken. A failed registration keeps the window open and shows its
 * error both in the status line and in a message box.
 */
using System.Windows;
using DataSourceExplorer.Licensing;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.Views;

/// <summary>
/// Shows why the app needs a licence and this machine's code, and registers the key the user
/// enters. DialogResult is true only when the key was registered.
/// </summary>
public partial class ActivationWindow : Window
{
    public ActivationWindow(LicenseVerificationResult currentStatus)
    {
        InitializeComponent();
        // A null status, or one whose error message is blank, shows the missing-licence text
        // rather than an error.
        StatusTextBlock.Text = currentStatus?.IsValid == true ? LocalizationManager.Instance["ActivationStatusRegistered"]
            : string.IsNullOrWhiteSpace(currentStatus?.ErrorMessage)
            ? LocalizationManager.Instance["ActivationStatusMissing"]
            : currentStatus.ErrorMessage;
        MachineCodeTextBox.Text = ActivationService.Instance.CurrentMachineCode;
    }

    private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(MachineCodeTextBox.Text);
        StatusTextBlock.Text = LocalizationManager.Instance["ActivationCopied"];
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var token = LicenseKeyTextBox.Text.Trim();
        if (token.Length == 0)
        {
            MessageBox.Show(this, LocalizationManager.Instance["ActivationValidationRequired"],
                LocalizationManager.Instance["ActivationValidationErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = ActivationService.Instance.RegisterToken(token);
        if (!result.IsValid)
        {
            StatusTextBlock.Text = result.ErrorMessage;
            MessageBox.Show(this, result.ErrorMessage, LocalizationManager.Instance["ActivationValidationErrorTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Setting DialogResult closes the dialog. Cancel sets it to false, so true is reached only
        // after a successful registration.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
