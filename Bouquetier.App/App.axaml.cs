/*
 * Starts the desktop app: once the XAML is loaded, the framework-ready hook builds the main window
 * and passes it the first command-line argument as the folder to open. StartMainWindow sets up the
 * language, list font and key names before it creates the view model and the window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Bouquetier.App.ViewModels;
using Bouquetier.App.Views;
using Bouquetier.Core;

namespace Bouquetier.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = StartMainWindow(desktop.Args?.FirstOrDefault());
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Sprache, Schriftgröße und Kürzeltexte einrichten, dann das Hauptfenster mit der Liste.</summary>
    public static MainWindow StartMainWindow(string? folder)
    {
        Loc.Load(LanguageSetting.Effective());
        ListFont.Init();
        KeyNames.Register();
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        // The view model becomes the DataContext before Start runs, so the window is bound before
        // the folder is loaded.
        vm.Start(folder);
        return window;
    }
}
