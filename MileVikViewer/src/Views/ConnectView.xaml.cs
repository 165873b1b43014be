using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MileVik.Viewer.ViewModels;

namespace MileVik.Viewer.Views;

/// <summary>The sign-in screen for <see cref="ConnectViewModel"/>.</summary>
public partial class ConnectView : UserControl
{
    public ConnectView() => InitializeComponent();

    /// <summary>A PasswordBox can't be bound, so its text is copied into the view model as it is typed.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConnectViewModel vm) vm.Password = PasswordInput.Password;
    }

    /// <summary>The box follows the view model: when the view model drops the password, the box is cleared too.</summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ConnectViewModel old) old.PropertyChanged -= OnViewModelChanged;
        if (e.NewValue is ConnectViewModel vm) vm.PropertyChanged += OnViewModelChanged;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ConnectViewModel.Password) && sender is ConnectViewModel { Password: "" }) PasswordInput.Clear();
    }
}
