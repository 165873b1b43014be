using System.ComponentModel;
using System.Windows;
using MileVik.Viewer.ViewModels;

namespace MileVik.Viewer;

/// <summary>The one window: it shows <see cref="ViewModels.ShellViewModel.Current"/>.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>Full screen follows <see cref="ShellViewModel.IsFullScreen"/>: once when the shell is set, then on each change.</summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ShellViewModel old) old.PropertyChanged -= OnShellChanged;
        if (e.NewValue is not ShellViewModel shell) return;
        shell.PropertyChanged += OnShellChanged;
        ApplyFullScreen(shell.IsFullScreen);
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.IsFullScreen) && sender is ShellViewModel shell) ApplyFullScreen(shell.IsFullScreen);
    }

    /// <summary>
    /// Set here rather than by a style, whose setters lose to the WindowState that the window's own buttons set.
    /// The window is made Normal first: a window that loses its chrome while maximised leaves the taskbar over it.
    /// </summary>
    private void ApplyFullScreen(bool on)
    {
        WindowState = WindowState.Normal;
        WindowStyle = on ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        ResizeMode = on ? ResizeMode.NoResize : ResizeMode.CanResize;
        if (on) WindowState = WindowState.Maximized;
    }
}
