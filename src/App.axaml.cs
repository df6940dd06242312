/*
 * Avalonia application class that loads its XAML during initialization and, only under the classic
 * desktop lifetime, creates the main window bound to a new main view model before completing
 * framework start-up.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Lumen.UI;
using BelvaDor.ViewModels;
using BelvaDor.Views;

namespace BelvaDor;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
