using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MileVik.Viewer.ViewModels;

namespace MileVik.Viewer.Views;

/// <summary>Playback search, results, the in-app player and downloads for <see cref="PlaybackViewModel"/>.</summary>
public partial class PlaybackView : UserControl
{
    public PlaybackView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Video.Loaded += (_, _) => AttachPlayer();
    }

    private PlaybackViewModel? ViewModel => DataContext as PlaybackViewModel;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is PlaybackViewModel old) old.PropertyChanged -= OnViewModelChanged;
        if (e.NewValue is PlaybackViewModel now) now.PropertyChanged += OnViewModelChanged;
        AttachPlayer();
    }

    /// <summary>The player is made with the first clip played; it draws into the native child window.</summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlaybackViewModel.Player)) AttachPlayer();
    }

    private void AttachPlayer()
    {
        if (ViewModel?.Player is { } player && Video.Handle != IntPtr.Zero) player.Hwnd = Video.Handle;
    }

    private void OnScrubStarted(object sender, DragStartedEventArgs e)
    {
        if (ViewModel is { } vm) vm.IsScrubbing = true;
    }

    private void OnScrubCompleted(object sender, DragCompletedEventArgs e)
    {
        if (ViewModel is not { } vm) return;
        vm.IsScrubbing = false;
        vm.SeekTo(Timeline.Value);
    }

    /// <summary>A click on the track moves the thumb to the point and seeks there; a thumb drag seeks when it ends instead.</summary>
    private void OnTimelineClicked(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is { IsScrubbing: false } vm) vm.SeekTo(Timeline.Value);
    }
}
