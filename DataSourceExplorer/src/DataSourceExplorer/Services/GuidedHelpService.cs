/*
 * Runs a step-by-step on-screen tour of the main window's elements that carry a given help topic
 * key. Start ends any running tour. It walks the main window's visual tree breadth-first and keeps
 * the visible, non-empty elements whose key matches without regard to case. If it finds none it
 * shows an information box; otherwise it opens an overlay. The overlay owns a small topmost panel
 * with Previous, Next and Close buttons, outlines the current element with an adorner and places
 * the panel just below it. The single static overlay reference is cleared through a callback when
 * the overlay hides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DataSourceExplorer.Resources;

namespace DataSourceExplorer.Services;

public static class GuidedHelpService
{
    /// <summary>
    /// At most one tour is held here; the overlay's closed callback sets it back to null when the
    /// user closes the panel.
    /// </summary>
    private static GuidedHelpOverlay? _overlay;

    public static void Start(string topicId, string topicTitle)
    {
        // Ending the earlier tour first means a new topic never leaves a second panel or a stale
        // highlight on screen.
        End();

        Window? owner = Application.Current?.MainWindow;
        if (owner == null)
        {
            return;
        }

        // Collapsed, hidden or zero-sized elements are dropped because there is nothing to
        // outline. Distinct keeps an element from appearing twice in the tour.
        List<FrameworkElement> targets = FindTargets(owner, topicId)
            .Where(element => element.IsVisible && element.ActualWidth > 0 && element.ActualHeight > 0)
            .Distinct()
            .ToList();

        if (targets.Count == 0)
        {
            MessageBox.Show(
                owner,
                LocalizationManager.Instance[StringKeys.GuidedHelpNoTargets],
                LocalizationManager.Instance[StringKeys.GuidedHelpTitle],
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The callback clears the static field when the tour ends from the panel itself, so a
        // later End finds nothing to hide.
        _overlay = new GuidedHelpOverlay(owner, topicTitle, targets, () => _overlay = null);
        _overlay.Show();
    }

    public static void End()
    {
        // Hide also runs the closed callback, which nulls the field; the explicit null covers the
        // case where no overlay existed.
        _overlay?.Hide();
        _overlay = null;
    }

    /// <summary>
    /// Lazily yields matches in breadth-first, level-by-level order, and that order becomes the
    /// tour order. The root is tested too. Only visual children are followed, so elements outside
    /// the visual tree are never found.
    /// </summary>
    private static IEnumerable<FrameworkElement> FindTargets(DependencyObject root, string topicId)
    {
        Queue<DependencyObject> queue = new();
        queue.Enqueue(root);

        while (queue.Count > 0)
        {
            DependencyObject current = queue.Dequeue();
            if (current is FrameworkElement element &&
                string.Equals(HelpProvider.GetTopicKey(element), topicId, StringComparison.OrdinalIgnoreCase))
            {
                yield return element;
            }

            int childCount;
            // If counting children throws, the node is treated as a leaf, so one bad node does not
            // end the search.
            try
            {
                childCount = VisualTreeHelper.GetChildrenCount(current);
            }
            catch
            {
                childCount = 0;
            }

            for (var i = 0; i < childCount; i++)
            {
                queue.Enqueue(VisualTreeHelper.GetChild(current, i));
            }
        }
    }

    private sealed class GuidedHelpOverlay
    {
        private readonly Window _ownerWindow;
        private readonly string _topicTitle;
        private readonly IReadOnlyList<FrameworkElement> _targets;
        private readonly Action _closed;
        private readonly Window _panel;
        private readonly TextBlock _progressTextBlock;
        private readonly TextBlock _descriptionTextBlock;
        private AdornerLayer? _adornerLayer;
        private HighlightAdorner? _adorner;
        /// <summary>
        /// Position in _targets of the element being shown; it starts at 0 and Move keeps it within
        /// 0 to Count - 1.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Set once teardown begins. Closing the panel raises Closed, which calls Hide again, so
        /// this keeps the cleanup and the callback from running twice.
        /// </summary>
        private bool _isClosing;

        public GuidedHelpOverlay(Window ownerWindow, string topicTitle, IReadOnlyList<FrameworkElement> targets, Action closed)
        {
            _ownerWindow = ownerWindow;
            _topicTitle = topicTitle;
            _targets = targets;
            _closed = closed;

            _progressTextBlock = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 4)
            };
            _descriptionTextBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 390,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var previousButton = new Button
            {
                Content = LocalizationManager.Instance[StringKeys.GuidedHelpPrevious],
                MinWidth = 92,
                Margin = new Thickness(0, 0, 8, 0)
            };
            previousButton.Click += PreviousButton_Click;
            var nextButton = new Button
            {
                Content = LocalizationManager.Instance[StringKeys.GuidedHelpNext],
                MinWidth = 92,
                Margin = new Thickness(0, 0, 8, 0)
            };
            nextButton.Click += NextButton_Click;
            var closeButton = new Button
            {
                Content = LocalizationManager.Instance[StringKeys.GuidedHelpClose],
                MinWidth = 92
            };
            closeButton.Click += CloseButton_Click;

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(previousButton);
            buttons.Children.Add(nextButton);
            buttons.Children.Add(closeButton);

            var content = new StackPanel { Margin = new Thickness(18) };
            content.Children.Add(new TextBlock
            {
                Text = string.Format(LocalizationManager.Instance[StringKeys.GuidedHelpTourIntro], topicTitle),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(_progressTextBlock);
            content.Children.Add(_descriptionTextBlock);
            content.Children.Add(buttons);

            // Startup location is manual because PositionPanel sets Left and Top on every step.
            // Height follows the wrapped description text while the width stays at 450.
            _panel = new Window
            {
                Owner = ownerWindow,
                Title = LocalizationManager.Instance[StringKeys.GuidedHelpTitle],
                Content = content,
                Width = 450,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Topmost = true
            };
            // Closing the panel from its title bar also ends the tour, through Hide(true).
            _panel.Closed += Panel_Closed;
        }

        public void Show()
        {
            // The panel is shown before the first step, so PositionPanel can move an already open
            // window.
            _panel.Show();
            ShowCurrentTarget();
        }

        public void Hide(bool panelAlreadyClosed = false)
        {
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;
            RemoveAdorner();
            // When the call comes from the Closed event, the panel is already closing, so Close is
            // skipped.
            if (!panelAlreadyClosed && _panel.IsVisible)
            {
                _panel.Close();
            }

            _closed();
        }

        private void Move(int direction)
        {
            if (_targets.Count == 0)
            {
                return;
            }

            // Steps stop at both ends instead of wrapping. With 3 targets at index 2, Next gives
            // Math.Clamp(3, 0, 2) = 2, and the same element is shown again.
            _currentIndex = Math.Clamp(_currentIndex + direction, 0, _targets.Count - 1);
            ShowCurrentTarget();
        }

        private void ShowCurrentTarget()
        {
            FrameworkElement target = _targets[_currentIndex];

            // Scrolling into view and focusing are best-effort; a failure is ignored so the
            // highlight and the text still update.
            try
            {
                target.BringIntoView();
            }
            catch
            {
            }

            try
            {
                target.Focus();
            }
            catch
            {
            }

            // The previous outline is removed before a new one is added, so only one element is
            // outlined at a time.
            RemoveAdorner();
            _adornerLayer = AdornerLayer.GetAdornerLayer(target);
            // If the target has no adorner layer above it, the step goes on without a highlight.
            if (_adornerLayer != null)
            {
                _adorner = new HighlightAdorner(target);
                _adornerLayer.Add(_adorner);
            }

            string elementDescription = GetElementDescription(target);
            // Progress is one-based: the first of three targets is reported as 1 of 3.
            _progressTextBlock.Text = string.Format(LocalizationManager.Instance[StringKeys.GuidedHelpProgress], _currentIndex + 1, _targets.Count);
            _descriptionTextBlock.Text = string.Format(LocalizationManager.Instance[StringKeys.GuidedHelpCurrentElement], elementDescription);

            PositionPanel(target);
        }

        private void RemoveAdorner()
        {
            if (_adornerLayer != null && _adorner != null)
            {
                try
                {
                    _adornerLayer.Remove(_adorner);
                }
                catch
                {
                    // The target may already have been removed from the visual tree.
                }
            }

            _adorner = null;
            _adornerLayer = null;
        }

        private void PositionPanel(FrameworkElement target)
        {
            try
            {
                // The point under the target's bottom-left corner comes back in device pixels. It
                // is converted to device-independent units to match window coordinates and
                // WorkArea.
                Point screenPoint = target.PointToScreen(new Point(0, target.ActualHeight));
                PresentationSource? source = PresentationSource.FromVisual(target);
                if (source?.CompositionTarget != null)
                {
                    screenPoint = source.CompositionTarget.TransformFromDevice.Transform(screenPoint);
                }

                Rect workArea = SystemParameters.WorkArea;
                // Left stays 12 units inside the work area. Math.Max stops the upper bound from
                // falling below the lower one on a narrow screen. Example: for a work area from 0
                // to 1920 and a target at X = 1800, the bound is 1920 - 450 - 12 = 1458, so left
                // is 1458.
                double left = Math.Clamp(screenPoint.X, workArea.Left + 12, Math.Max(workArea.Left + 12, workArea.Right - _panel.Width - 12));
                // The lowest allowed top keeps a fixed 260 units free for the panel instead of
                // using its measured height.
                double maximumTop = Math.Max(workArea.Top + 12, workArea.Bottom - 260);
                double top = Math.Clamp(screenPoint.Y + 10, workArea.Top + 12, maximumTop);
                _panel.Left = left;
                _panel.Top = top;
            }
            catch
            {
                // When the screen conversion throws, the panel is centred over the owner window
                // instead, at least 20 units from its left edge and 80 units below its top.
                _panel.Left = _ownerWindow.Left + Math.Max(20, (_ownerWindow.ActualWidth - _panel.Width) / 2);
                _panel.Top = _ownerWindow.Top + 80;
            }
        }

        /// <summary>
        /// Fallback order: the automation name first. For buttons, next comes string content,
        /// TextBlock content or the first non-blank TextBlock inside the button. Then a string
        /// tooltip, and finally the generic localized help-topic label.
        /// </summary>
        private static string GetElementDescription(FrameworkElement target)
        {
            string? automationName = AutomationProperties.GetName(target);
            if (!string.IsNullOrWhiteSpace(automationName))
            {
                return automationName;
            }

            if (target is Button button)
            {
                if (button.Content is string text && !string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }

                if (button.Content is TextBlock textBlock && !string.IsNullOrWhiteSpace(textBlock.Text))
                {
                    return textBlock.Text;
                }

                string? buttonText = FindVisibleText(button);
                if (!string.IsNullOrWhiteSpace(buttonText))
                {
                    return buttonText;
                }
            }

            if (target.ToolTip is string toolTip && !string.IsNullOrWhiteSpace(toolTip))
            {
                return toolTip;
            }

            return LocalizationManager.Instance[StringKeys.HelpTopic];
        }

        /// <summary>
        /// Depth-first, parent-before-children search that returns the first TextBlock with
        /// non-blank text, or null when none exists.
        /// </summary>
        private static string? FindVisibleText(DependencyObject root)
        {
            int childCount;
            try
            {
                childCount = VisualTreeHelper.GetChildrenCount(root);
            }
            catch
            {
                childCount = 0;
            }

            for (var i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBlock textBlock && !string.IsNullOrWhiteSpace(textBlock.Text))
                {
                    return textBlock.Text;
                }

                string? nested = FindVisibleText(child);
                if (!string.IsNullOrWhiteSpace(nested))
                {
                    return nested;
                }
            }

            return null;
        }

        private void PreviousButton_Click(object? sender, RoutedEventArgs e) => Move(-1);
        private void NextButton_Click(object? sender, RoutedEventArgs e) => Move(1);
        private void CloseButton_Click(object? sender, RoutedEventArgs e) => Hide(false);
        private void Panel_Closed(object? sender, EventArgs e) => Hide(true);
    }

    private sealed class HighlightAdorner : Adorner
    {
        public HighlightAdorner(UIElement adornedElement) : base(adornedElement)
        {
            // Hit testing is off so that clicks pass through the outline to the highlighted
            // element.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var rectangle = new Rect(AdornedElement.RenderSize);
            // The outline is grown by 5 units on each side: a 100 by 30 button gets a 110 by 40
            // rounded rectangle starting at (-5, -5).
            rectangle.Inflate(5, 5);
            var pen = new Pen(SystemColors.HighlightBrush, 4.0);
            pen.Freeze();
            drawingContext.DrawRoundedRectangle(null, pen, rectangle, 8, 8);
        }
    }
}
