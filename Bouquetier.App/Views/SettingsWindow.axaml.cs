using Avalonia.Controls;
using Avalonia.Interactivity;
using Bouquetier.App.ViewModels;

namespace Bouquetier.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the XAML content is loaded before the view model becomes the
    /// DataContext.
    /// </summary>
    public SettingsWindow(SettingsViewModel vm) : this()
    {
        DataContext = vm;
        // Closing with true tells an awaiting ShowDialog caller the settings were saved; cancel
        // closes with false.
        vm.Saved += () => Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
