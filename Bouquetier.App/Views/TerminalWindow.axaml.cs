/*
 * Code-behind for a terminal window driven by a TerminalViewModel. The constructor routes the view
 * model's confirm and error callbacks to dialogs owned by this window. It watches property changes
 * to keep the save entry's enabled state current, follow new output and refocus the input after
 * connecting. Key presses in the input box are caught before the text box acts on them and sent to
 * the view model. The preset flyout is rebuilt at construction, on each activation and after a
 * save, and closing the window disconnects the controller.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Bouquetier.App.ViewModels;
using Bouquetier.Core;

namespace Bouquetier.App.Views;

/// <summary>Ein Box-Terminal mit Befehlsvorlagen.</summary>
public partial class TerminalWindow : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, so the handlers that read it return
    /// early.
    /// </summary>
    private TerminalViewModel? _vm;
    /// <summary>
    /// Refers to the save entry from the most recent menu build, so input changes can enable or
    /// disable it without rebuilding the menu.
    /// </summary>
    private MenuItem? _saveItem;

    private MenuFlyout PresetMenu => (MenuFlyout)PresetButton.Flyout!;

    public TerminalWindow() => InitializeComponent();

    public TerminalWindow(TerminalViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;
        WindowMemory.Attach(this, "terminal");
        vm.Confirm = (t, x, c) => Dialogs.Confirm(this, t, x, c);
        vm.ShowError = (t, x) => Dialogs.Message(this, t, x);
        vm.PropertyChanged += OnViewModelChanged;
        // Tunnel routing lets this handler see Enter, Tab and the arrow keys before the text box
        // processes them.
        InputBox.AddHandler(KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);
        BuildPresetMenu(vm);
        // Rebuilding on every activation picks up templates that were changed in another window.
        Activated += (_, _) => BuildPresetMenu(vm);
        Opened += (_, _) => InputBox.Focus();
        Closed += (_, _) => vm.Controller.Disconnect();   // Verbindung gehoert dem Fenster
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TerminalViewModel.Input) or nameof(TerminalViewModel.IsPasswordPrompt)
            && _saveItem is { } item)
            item.IsEnabled = _vm?.CanSaveTemplate ?? false;
        if (e.PropertyName == nameof(TerminalViewModel.Output))
        {
            // Nur nachziehen, wenn man am unteren Rand steht.
            var s = OutputScroll;
            // Auto-scroll only happens near the bottom, within 30 pixels. With an extent of 1000
            // and a viewport of 400, an offset of 580 passes because 580 ≥ 570, but 500 does not.
            // Background priority runs after layout, so ScrollToEnd sees the new extent.
            if (s.Offset.Y >= s.Extent.Height - s.Viewport.Height - 30)
                Dispatcher.UIThread.Post(() => OutputScroll.ScrollToEnd(), DispatcherPriority.Background);
        }
        else if (e.PropertyName == nameof(TerminalViewModel.State) && _vm?.IsConnected == true)
        {
            // Nach dem Verbinden den Fokus zur Eingabe holen.
            InputBox.Focus();
        }
    }

    /// <summary>Den Cursor ans Ende der Eingabe setzen.</summary>
    private void CaretToEnd() => InputBox.CaretIndex = InputBox.Text?.Length ?? 0;

    /// <summary>
    /// Handled is set before the first await, because the routed event finishes as soon as the
    /// handler yields.
    /// </summary>
    private async void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is not { } vm)
            return;
        switch (e.Key)
        {
            case Key.Enter when e.KeyModifiers == KeyModifiers.None:
                e.Handled = true;
                if (vm.SubmitCommand.CanExecute(null))
                    await vm.SubmitCommand.ExecuteAsync(null);
                // Focus is restored because submitting can move it away from the input box.
                InputBox.Focus();
                break;
            case Key.Up when e.KeyModifiers == KeyModifiers.None:
                e.Handled = true;
                // The caret goes to the end so that editing continues after the recalled command.
                vm.StepHistory(-1);
                CaretToEnd();
                break;
            case Key.Down when e.KeyModifiers == KeyModifiers.None:
                e.Handled = true;
                vm.StepHistory(1);
                CaretToEnd();
                break;
            case Key.Tab when e.KeyModifiers == KeyModifiers.None:
                e.Handled = true;
                // The caret moves only when Complete returns true.
                if (await vm.Complete())
                    CaretToEnd();
                break;
            // When this case does not set Handled, the text box keeps its normal copy behaviour.
            case Key.C when e.KeyModifiers == KeyModifiers.Control:
                // Strg+C bricht den laufenden Befehl auf der Box ab. Bei Auswahl im
                // Eingabefeld bleibt es beim Kopieren – das erwartet man aus Textfeldern.
                if (string.IsNullOrEmpty(InputBox.SelectedText) && vm.InterruptCommand.CanExecute(null))
                {
                    e.Handled = true;
                    vm.InterruptCommand.Execute(null);
                }
                break;
        }
    }

    /// <summary>Die Vorlagen-Schaltflaeche: eingebaute Befehle, eigene Vorlagen,
    /// dazu Speichern und die Verwaltung.</summary>
    private void BuildPresetMenu(TerminalViewModel vm)
    {
        var items = new List<Control>();
        items.Add(Heading(Loc.T("Eingebaut")));
        items.AddRange(vm.Presets.Select(p => Entry(p.Title, p.Command)));
        // Templates are reloaded on every build. If there are none, the separator and the "own
        // templates" heading are left out.
        var own = vm.Templates.Load();
        if (own.Count > 0)
        {
            items.Add(new Separator());
            items.Add(Heading(Loc.T("Eigene")));
            items.AddRange(own.Select(t => Entry(t.Name, t.Command)));
        }
        items.Add(new Separator());
        var save = new MenuItem { Header = Loc.T("Aktuellen Befehl als Vorlage speichern…"), IsEnabled = vm.CanSaveTemplate };
        _saveItem = save;
        save.Click += async (_, _) =>
        {
            // The check is repeated because the input may have changed since the menu was built.
            if (!vm.CanSaveTemplate)
                return;
            // A null result means the dialog was cancelled, and nothing is saved.
            var name = await Dialogs.AskTemplateName(this, vm.Input.Trim(), vm.Templates);
            if (name != null)
            {
                vm.SaveTemplate(name);
                CommandTemplatesWindow.RefreshIfOpen();
                BuildPresetMenu(vm);
            }
        };
        items.Add(save);
        var manage = new MenuItem { Header = Loc.T("Vorlagen verwalten…") };
        manage.Click += (_, _) => CommandTemplatesWindow.ShowSingle(this);
        items.Add(manage);
        // The old entries are replaced in place, so the same flyout instance stays attached to the
        // button.
        PresetMenu.Items.Clear();
        foreach (var item in items)
            PresetMenu.Items.Add(item);
        return;

        MenuItem Entry(string title, string command)
        {
            var mi = new MenuItem { Header = title };
            ToolTip.SetTip(mi, command);
            mi.Click += (_, _) =>
            {
                vm.UsePreset(command);
                InputBox.Focus();
                CaretToEnd();
            };
            return mi;
        }

        // A disabled item serves as a non-clickable group heading.
        static MenuItem Heading(string text) => new() { Header = text, IsEnabled = false, FontWeight = Avalonia.Media.FontWeight.SemiBold };
    }
}
