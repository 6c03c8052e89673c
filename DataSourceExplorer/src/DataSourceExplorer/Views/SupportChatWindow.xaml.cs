/*
 * Keeps the support-chat transcript scrolled to the newest message and sends on Enter. On load it
 * subscribes to the Messages collection of a SupportChatViewModel found in DataContext. On close
 * it unsubscribes and disposes that view model. Shift+Enter is left to the text box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataSourceExplorer.Views;

/// <summary>
/// Code-behind for the support-chat window.
/// </summary>
public partial class SupportChatWindow : Window
{
    public SupportChatWindow()
    {
        InitializeComponent();

        Loaded += (_, __) =>
        {
            AttachCollectionHandler();
        };

        Closed += (_, __) =>
        {
            if (DataContext is SupportChatViewModel vm)
            {
                vm.Messages.CollectionChanged -= Messages_CollectionChanged;
                vm.Dispose();
            }
        };
    }

    private void AttachCollectionHandler()
    {
        // Only a view model already present when Loaded fires is subscribed.
        if (DataContext is not SupportChatViewModel vm) return;
        vm.Messages.CollectionChanged += Messages_CollectionChanged;
        ScrollToLastMessage();
    }

    private void Messages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Defer scroll until after the layout pass finishes.
        Dispatcher.BeginInvoke(new Action(ScrollToLastMessage));
    }

    private void ScrollToLastMessage()
    {
        ChatScroll.ScrollToEnd();
    }

    private void QuestionTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        if (DataContext is not SupportChatViewModel vm) return;
        // Enter is marked handled only when the command runs; otherwise the key reaches the text
        // box as usual.
        if (!vm.SendCommand.CanExecute(null)) return;

        vm.SendCommand.Execute(null);
        e.Handled = true;
    }
}
