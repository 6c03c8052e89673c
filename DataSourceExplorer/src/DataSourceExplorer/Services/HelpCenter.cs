/*
 * Keeps at most one help center window and one support chat window, each held in a static field
 * that its Closed handler clears. A call while a window is open only navigates or updates its
 * context, then brings it forward. A later call after closing builds a fresh window and view
 * model.
 */
using System.Windows;
using DataSourceExplorer.Views;

namespace DataSourceExplorer.Services;

/// <summary>Opens the help center, or brings the open one forward, at a topic.</summary>
public static class HelpCenter
{
    private static HelpCenterWindow? _window;

    public static void Show(string? topicId)
    {
        if (_window is null)
        {
            var viewModel = new HelpCenterViewModel();
            _window = new HelpCenterWindow { DataContext = viewModel, Owner = OwnerWindow() };
            // Disposing here ties the view model's lifetime to the window, and clearing the field
            // lets the next Show start over.
            _window.Closed += (_, _) => { viewModel.Dispose(); _window = null; };
            viewModel.Initialize();
            _window.Show();
        }
        ((HelpCenterViewModel)_window.DataContext).NavigateTo(topicId ?? string.Empty);
        _window.Activate();
    }

    /// <summary>
    /// Owned by the main window only while it exists and is visible; otherwise the window has no
    /// owner.
    /// </summary>
    internal static Window? OwnerWindow() => Application.Current?.MainWindow is { IsVisible: true } main ? main : null;
}

/// <summary>Opens the support chat, or brings the open one forward with the new context topic.</summary>
public static class SupportChatCenter
{
    private static SupportChatWindow? _window;

    public static void Show(string? contextTopicId)
    {
        if (_window is null)
        {
            _window = new SupportChatWindow { DataContext = new SupportChatViewModel(contextTopicId), Owner = HelpCenter.OwnerWindow() };
            _window.Closed += (_, _) => _window = null;
            _window.Show();
        }
        else
        {
            ((SupportChatViewModel)_window.DataContext).UpdateContext(contextTopicId ?? string.Empty);
        }
        _window.Activate();
    }
}
