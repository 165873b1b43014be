using System.Windows;
using MileVik.Viewer.Services;
using MileVik.Viewer.ViewModels;

namespace MileVik.Viewer;

/// <summary>
/// Starts the viewer: the shared services, the log in their data folder, then the shell, whose
/// current screen the main window shows. On exit the shell and the services are torn down.
/// </summary>
public partial class App : Application
{
    private AppServices? _services;
    private ShellViewModel? _shell;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _services = new AppServices();
        Log.Init(_services.DataDirectory);
        _shell = new ShellViewModel(_services);
        MainWindow = new MainWindow { DataContext = _shell };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _shell?.Shutdown();
        _services?.Dispose();
        base.OnExit(e);
    }
}
