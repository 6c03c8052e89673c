/*
 * Plays help videos in a media element for whichever HelpCenterViewModel is the DataContext,
 * following its play and stop events.
 */
using System.Windows;

namespace DataSourceExplorer.Views;

/// <summary>The help center; it hosts the tutorial videos its view model asks to play.</summary>
public partial class HelpCenterWindow : Window
{
    private HelpCenterViewModel? _viewModel;

    public HelpCenterWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // The old view model is unsubscribed before the new one is subscribed. This stops a
            // replaced view model from driving the player and keeps handlers from being attached
            // twice.
            if (_viewModel is not null)
            {
                _viewModel.VideoPlaybackRequested -= OnVideoPlaybackRequested;
                _viewModel.VideoPlaybackStopped -= OnVideoPlaybackStopped;
            }
            _viewModel = e.NewValue as HelpCenterViewModel;
            if (_viewModel is not null)
            {
                _viewModel.VideoPlaybackRequested += OnVideoPlaybackRequested;
                _viewModel.VideoPlaybackStopped += OnVideoPlaybackStopped;
            }
        };
    }

    private void OnVideoPlaybackRequested(object? sender, Services.HelpVideoPlaybackRequestedEventArgs e)
    {
        // VideoPath must be absolute, because a relative path makes this Uri constructor throw.
        VideoPlayer.Source = new Uri(e.VideoPath, UriKind.Absolute);
        VideoPlayer.Play();
    }

    private void OnVideoPlaybackStopped(object? sender, EventArgs e)
    {
        VideoPlayer.Stop();
        VideoPlayer.Source = null;
    }
}
