/*
 * Turns the composer's button clicks into calls on the OutputTargetComposerViewModel held in
 * DataContext, passing along the list or grid selections those calls need. When no such view model
 * is present, every button does nothing. The status refresh reads from OwnerViewModel, which the
 * caller sets when it creates the window.
 */
using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>Composes output targets from the data catalog's fields; Save closes it when the targets validate.</summary>
public partial class OutputTargetComposerWindow : Window
{
    public OutputTargetComposerWindow()
    {
        InitializeComponent();
    }

    /// <summary>The main window's view model, which knows the sources' statuses.</summary>
    public MainViewModel? OwnerViewModel { get; init; }

    private OutputTargetComposerViewModel? Composer => DataContext as OutputTargetComposerViewModel;

    private void AddTarget_Click(object sender, RoutedEventArgs e) => Composer?.AddTargetFromPreset();

    private void RemoveTarget_Click(object sender, RoutedEventArgs e) => Composer?.RemoveSelectedTarget();

    private void AddObject_Click(object sender, RoutedEventArgs e) => Composer?.AddObjectFromPreset();

    private void RemoveObject_Click(object sender, RoutedEventArgs e) => Composer?.RemoveSelectedObject();

    private void AddMappings_Click(object sender, RoutedEventArgs e)
        => Composer?.AddMappings(AvailableFieldsList.SelectedItems.OfType<OutputTargetComposerViewModel.AvailableSourceFieldItem>().ToList());

    private void RemoveMappings_Click(object sender, RoutedEventArgs e)
        => Composer?.RemoveMappings(MappingsGrid.SelectedItems.OfType<OutputTargetFieldMapping>().ToList());

    /// <summary>
    /// The caller must set OwnerViewModel before this button is used.
    /// </summary>
    private void RefreshStatuses_Click(object sender, RoutedEventArgs e) => Composer?.RefreshSourceStatuses(OwnerViewModel!);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Validation is rerun before CanSave is read, so the check reflects the latest edits
        // rather than an earlier result.
        Composer?.RefreshValidation();
        if (Composer?.CanSave == true)
            DialogResult = true;
    }
}
