/*
 * Loads the application's XAML, then on a classic desktop lifetime opens the main window, handing
 * it a startup path taken from the command line.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Dordabex.Desktop;

public sealed partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Only exactly two arguments starting with "--open" yield a path, so "--open a.txt"
            // passes "a.txt" and anything else passes null.
            var initialPath = desktop.Args is { Length: 2 } args && args[0] == "--open" ? args[1] : null;
            desktop.MainWindow = new MainWindow(initialPath);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
