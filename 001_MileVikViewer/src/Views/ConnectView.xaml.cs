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

    /// <summary>Leaving the sign-in step clears the password there, as the view model does.</summary>
    private void OnPasswordVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!PasswordInput.IsVisible) PasswordInput.Clear();
    }
}
