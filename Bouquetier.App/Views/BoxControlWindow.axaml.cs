/*
 * Binds the view model, routes its confirmation prompts to dialogs owned by this window, polls
 * while the window is open and stops polling on close.
 */
using Avalonia.Controls;
using Bouquetier.App.ViewModels;

namespace Bouquetier.App.Views;

public partial class BoxControlWindow : Window
{
    private readonly CancellationTokenSource _poll = new CancellationTokenSource();

    public BoxControlWindow()
    {
        InitializeComponent();
    }

    public BoxControlWindow(BoxControlViewModel vm) : this()
    {
        DataContext = vm;
        WindowMemory.Attach(this, "box");
        vm.Confirm = (t, x, c) => Dialogs.Confirm(this, t, x, c);
        Opened += (_, _) => vm.Poll(_poll.Token);
        // Cancel comes before Dispose so the poll started on Opened sees its token cancelled.
        Closed += delegate { _poll.Cancel(); _poll.Dispose(); };
    }
}
