/*
 * Dialog window that closes with true when upload is confirmed and allowed by its view model, or
 * with false on cancel.
 */
using Avalonia.Controls;
using Bouquetier.App.ViewModels;

namespace Bouquetier.App.Views;

public partial class PiconUploadWindow : Window
{
    public PiconUploadWindow()
    {
        InitializeComponent();
    }

    public PiconUploadWindow(PiconUploadViewModel vm) : this()
    {
        DataContext = vm;
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnUpload(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Otherwise the window stays open, so clicks are ignored until CanUpload is true.
        if (DataContext is PiconUploadViewModel vm && vm.CanUpload)
        {
            Close(true);
        }
    }
}
