using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Bouquetier.App.ViewModels;
using Bouquetier.Core;

namespace Bouquetier.App.Views;

public partial class MainWindow : Window
{
    // Separate windows that stay open side by side. Each one is opened at
    // most once and brought to the front when requested again; the field is
    // cleared when it closes.
    private BoxControlWindow? _boxControl;
    private TerminalWindow? _terminal;

    private PaneLayout _panes = PaneLayout.Load();

    // One folder for all picon imports: the last one the user actually used
    // is pre-selected again next time.
    private static string? _lastPiconFolder;

    // Drag and drop between the lists is built here by hand: remember the
    // press point, and once the pointer moves beyond the threshold start a
    // transfer.
    private const double DragThreshold = 5;
    private Point? _pressPoint;
    private ListBox? _pressList;
    private List<object>? _pressSelection;
    private DragPayload? _drag;
    private PointerPressedEventArgs? _lastPress;

    public MainWindow()
    {
        InitializeComponent();
        AddConverterResources();
        BouquetList.ItemTemplate = BouquetTemplate();
        EntryList.ItemTemplate = EntryTemplate();
        ServiceList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Service>((_, _) => BuildServiceItem());
        PositionBox.ItemTemplate = PositionTemplate();
        WindowMemory.Attach(this, "main");
        ApplyPanes();
        ApplyTheme();
        BuildSchemeMenu();
        ColorSchemes.Apply(_panes.NormalizedScheme);
        Closing += (_, _) =>
        {
            // Widths are saved only on close, not while dragging.
            _panes = CurrentPanes();
            _panes.Save();
        };
        BuildLanguageMenu();
        SetupDragDrop();
        // Registered for bubbling, so it only sees keys that have travelled up from the focused
        // control.
        if (OperatingSystem.IsMacOS())
            AddHandler(InputElement.KeyDownEvent, OnMacCommandKey, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    // The bouquet shortcuts use Ctrl, including Ctrl+C and Ctrl+V – the very
    // chords that Cmd is meant to carry on macOS. The key bubbles up to this
    // handler, so for a Command chord it runs its Ctrl counterpart: Cmd
    // stands in for Ctrl. Registered on macOS only.
    private void OnMacCommandKey(object? sender, KeyEventArgs e)
    {
        // Keys that a focused control has already handled, and chords without Cmd, keep their
        // normal path.
        if (e.Handled || (e.KeyModifiers & KeyModifiers.Meta) == 0)
            return;

        // Cmd is swapped for Ctrl and every other modifier is kept, so Cmd+Shift+V looks for a
        // binding on Ctrl+Shift+V.
        var chord = (e.KeyModifiers & ~KeyModifiers.Meta) | KeyModifiers.Control;
        foreach (var binding in KeyBindings)
        {
            var gesture = binding.Gesture;
            if (gesture is not null && gesture.Key == e.Key && gesture.KeyModifiers == chord)
            {
                // A binding whose command cannot run does not stop the search. Only the first
                // runnable match handles the key. With none, the key stays unhandled.
                if (binding.Command?.CanExecute(binding.CommandParameter) == true)
                {
                    binding.Command.Execute(binding.CommandParameter);
                    e.Handled = true;
                    return;
                }
            }
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not MainViewModel vm)
            return;

        // The window behind supplies the dialogs the view model leaves to its
        // host: a folder picker, the settings, and the confirmation prompt.
        vm.PickFolder = PickFolderAsync;
        vm.PickSaveFolder = PickSaveFolderAsync;
        vm.ShowSettings = settings => new SettingsWindow(settings).ShowDialog<bool>(this);
        vm.PickPiconPackage = PickPiconPackageAsync;
        vm.PickPiconFolder = PickPiconFolderAsync;
        vm.ShowPiconUpload = upload =>
            new PiconUploadWindow(upload).ShowDialog<bool>(this);
        vm.ShowBoxControl = OpenBoxControl;
        vm.ShowTerminal = OpenTerminal;
        vm.Confirm = ConfirmAsync;
        // Button index 1 sends anyway and index 2 sends with a restart. Any other result,
        // including a closed dialog, cancels.
        vm.AskActiveBouquet = async name => await Dialogs.Choose(this,
                Loc.T("Bouquet gerade aktiv"),
                Loc.F("„%@“ ist auf der Box gerade aktiv. Enigma2 frischt das aktive Bouquet beim Neuladen nicht auf. Wechsle auf der Box kurz in ein anderes Bouquet und sende dann noch einmal – oder sende mit Neustart von Enigma2 (dauert etwa 30 Sekunden).", name),
                Loc.T("Abbrechen"), Loc.T("Trotzdem senden"), Loc.T("Mit Neustart senden")) switch
            {
                1 => MainViewModel.ActiveBouquetChoice.SendAnyway,
                2 => MainViewModel.ActiveBouquetChoice.SendWithRestart,
                _ => MainViewModel.ActiveBouquetChoice.Cancel,
            };
        vm.Prompt = PromptAsync;
        // Subscribed whenever a MainViewModel becomes the DataContext. It is removed only when the
        // window is replaced for a language switch.
        vm.EntrySelectionRequested += ApplyEntrySelection;
    }

    // The terminal window opens next to the main window and can stay open
    // alongside it; a second request only brings it to the front.
    private void OpenTerminal(TerminalViewModel vm)
    {
        if (_terminal is { } window)
        {
            window.Activate();
            return;
        }

        _terminal = new TerminalWindow(vm);
        // Clearing the field lets the next request build a fresh window.
        _terminal.Closed += (_, _) => _terminal = null;
        _terminal.Show(this);
    }

    // Returns every window (and the dialogs) to their default size.
    private void OnResetWindowSizes(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => WindowMemory.ResetAll();

    // Applies the pane layout: bouquets, entries and services side by side with
    // both boundaries adjustable by dragging – entries and services share the
    // spare window space. With the bouquets on the right, the services pane
    // moves to the far left, with the splitters in between.
    private void ApplyPanes()
    {
        // The bouquet column is a fixed pixel width of at least 120. Entries and services are star
        // weights, so stored widths of 300 and 600 give entries one third of the spare space and
        // services two thirds.
        var bouquet = new ColumnDefinition(new GridLength(Math.Max(120, _panes.BouquetWidth))) { MinWidth = 120 };
        var entries = new ColumnDefinition(new GridLength(_panes.EntriesWidth, GridUnitType.Star)) { MinWidth = 160 };
        var services = new ColumnDefinition(new GridLength(_panes.ServicesWidth, GridUnitType.Star)) { MinWidth = 200 };

        Panes.ColumnDefinitions.Clear();
        // Columns 1 and 3 are Auto-sized and hold the splitters. Entries always stay in column 2,
        // and only the outer panes trade places.
        Panes.ColumnDefinitions.AddRange(_panes.BouquetsRight
            ? [services, new ColumnDefinition(GridLength.Auto), entries, new ColumnDefinition(GridLength.Auto), bouquet]
            : [bouquet, new ColumnDefinition(GridLength.Auto), entries, new ColumnDefinition(GridLength.Auto), services]);
        Grid.SetColumn(BouquetPane, _panes.BouquetsRight ? 4 : 0);
        Grid.SetColumn(ServicePane, _panes.BouquetsRight ? 0 : 4);
        BouquetsLeftItem.IsChecked = !_panes.BouquetsRight;
        BouquetsRightItem.IsChecked = _panes.BouquetsRight;
    }

    // The current widths as plain numbers – star columns yield a ratio instead
    // of pixels, so the stored layout survives any window size.
    private PaneLayout CurrentPanes() =>
        BouquetPane.Bounds.Width > 0 && EntryPane.Bounds.Width > 0 && ServicePane.Bounds.Width > 0
            ? _panes with
            {
                BouquetWidth = BouquetPane.Bounds.Width,
                EntriesWidth = EntryPane.Bounds.Width,
                ServicesWidth = ServicePane.Bounds.Width,
            }
            : _panes;

    private void SetBouquetsRight(bool right)
    {
        // Widths dragged since the last save are captured before the sides swap, so the swap does
        // not undo them.
        _panes = CurrentPanes() with { BouquetsRight = right };
        ApplyPanes();
        _panes.Save();
    }

    private void OnBouquetsLeft(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        SetBouquetsRight(false);

    private void OnBouquetsRight(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        SetBouquetsRight(true);

    private void OnResetPanes(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _panes = _panes.WithDefaultWidths();
        ApplyPanes();
        _panes.Save();
    }

    // Builds the language menu – the in-app override on top of the system
    // language, in languages the app is translated into.
    private void BuildLanguageMenu()
    {
        (string code, string label)[] languages =
        {
            ("", Loc.T("Systemsprache")),
            ("de", "Deutsch"),
            ("en", "English"),
            ("fr", "Français"),
            ("es", "Español"),
        };
        var current = LanguageSetting.Load();
        LanguageMenu.Items.Clear();
        foreach (var (code, label) in languages)
        {
            var item = new MenuItem { Header = label, ToggleType = MenuItemToggleType.Radio, IsChecked = code == current, GroupName = "lang" };
            item.Click += async (_, _) => await SwitchLanguage(code);
            LanguageMenu.Items.Add(item);
        }
    }

    private async Task SwitchLanguage(string code)
    {
        // Choosing the language already stored does nothing.
        if (code == LanguageSetting.Load())
            return;

        // Reopening the windows drops the terminal connection, so an open one
        // is confirmed first; declining puts the menu back as it was.
        if (_terminal?.DataContext is TerminalViewModel t
            && !t.IsDisconnected
            && !await Dialogs.Confirm(this, Loc.T("Sprache wechseln?"),
                Loc.T("Die Terminal-Verbindung wird dabei getrennt."),
                Loc.T("Wechseln")))
        {
            // Rebuilding puts the radio check back on the stored language. The clicked item has
            // already checked itself.
            BuildLanguageMenu();
            return;
        }

        // Read before the new language loads, so RefreshLanguage receives the value from the old
        // language.
        var allPositions = MainViewModel.AllPositions;
        LanguageSetting.Save(code);
        Loc.Load(LanguageSetting.Effective());
        ReopenInNewLanguage(allPositions);
    }

    // Windows hold their translated strings and controls when built, so the
    // whole set reopens at once – a moment's window flickering is the cost.
    // All ephemeral state survives in the view models: only the terminal
    // connection is lost, which the user was warned about.
    private void ReopenInNewLanguage(string oldAllPositions)
    {
        if (DataContext is not MainViewModel vm)
            return;

        // Read these before closing anything. The Closed handlers clear _boxControl and _terminal.
        var hadBoxControl = _boxControl is not null;
        var hadTerminal = _terminal is not null;
        var hadTemplates = CommandTemplatesWindow.IsOpen;
        var hadLog = BoxLogWindow.IsOpen;

        BoxLogWindow.CloseIfOpen();
        _boxControl?.Close();
        _terminal?.Close();
        CommandTemplatesWindow.CloseIfOpen();
        // Detach this window from the shared view model. The new window subscribes again when its
        // DataContext is set below.
        vm.EntrySelectionRequested -= ApplyEntrySelection;

        // The new window reads the pane layout when built, so the widths dragged here are saved
        // first. It opens at this window's position and client size. The maximized state is
        // applied after it is shown.
        CurrentPanes().Save();
        var main = new MainWindow
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = Position,
            Width = ClientSize.Width,
            Height = ClientSize.Height,
        };
        var wasMaximized = WindowState == WindowState.Maximized;
        main.DataContext = vm;
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // The new window becomes the application's main window before the old one closes at
            // the end. Otherwise, closing this window would count as closing the main window.
            lifetime.MainWindow = main;
        }

        main.Show();
        if (wasMaximized)
            main.WindowState = WindowState.Maximized;
        vm.RefreshLanguage(oldAllPositions);

        if (hadBoxControl) vm.OpenBoxControlCommand.Execute(null);
        if (hadTerminal) vm.OpenTerminalCommand.Execute(null);
        if (hadTemplates) CommandTemplatesWindow.ShowSingle(main);
        if (hadLog) BoxLogWindow.ShowSingle(main);
        // This window closes last, after the new main window and the reopened side windows are up.
        Close();
    }

    private void OnCommandTemplates(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        CommandTemplatesWindow.ShowSingle(this);

    private void OnBoxLog(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        BoxLogWindow.ShowSingle(this);

    // Like the terminal: opened at most once, brought to the front when
    // requested again.
    private void OpenBoxControl(BoxControlViewModel vm)
    {
        if (_boxControl is { } window)
        {
            window.Activate();
            return;
        }

        _boxControl = new BoxControlWindow(vm);
        _boxControl.Closed += (_, _) => _boxControl = null;
        _boxControl.Show(this);
    }

    // Asks a yes/no question with a chosen button label (want to delete, this is
    // irreversible).
    private async Task<bool> ConfirmAsync(string title, string text, string confirm)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // Enter confirms and Escape cancels. Closing the window any other way returns false.
        var yes = new Button { Content = confirm, Classes = { "accent" }, IsDefault = true };
        var no = new Button { Content = Loc.T("Abbrechen"), IsCancel = true };
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 15 },
                new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { no, yes },
                },
            },
        };

        return await dialog.ShowDialog<bool>(this);
    }

    // Asks for a line of text, e.g. a new name; null when cancelled.
    private async Task<string?> PromptAsync(string title, string question, string initial)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var box = new TextBox { Text = initial };
        var ok = new Button { Content = Loc.T("OK"), Classes = { "accent" }, IsDefault = true };
        var cancel = new Button { Content = Loc.T("Abbrechen"), IsCancel = true };
        // The text is returned as typed and may be empty. Closing the window without a button
        // returns null.
        ok.Click += (_, _) => dialog.Close(box.Text);
        cancel.Click += (_, _) => dialog.Close(null);

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = question },
                box,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, ok },
                },
            },
        };
        // Focusing and selecting the text once the dialog is open lets typing replace the initial
        // value straight away.
        dialog.Opened += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        return await dialog.ShowDialog<string?>(this);
    }

    // Remembers which list the user touched last.
    private void SetActiveList(string name)
    {
        // Without a MainViewModel, focus changes are ignored.
        if (DataContext is MainViewModel vm)
            vm.ActiveList = name;
    }

    private void OnBouquetsFocused(object? sender, Avalonia.Input.FocusChangedEventArgs e) => SetActiveList("bouquets");
    private void OnEntriesFocused(object? sender, Avalonia.Input.FocusChangedEventArgs e) => SetActiveList("entries");
    private void OnServicesFocused(object? sender, Avalonia.Input.FocusChangedEventArgs e) => SetActiveList("services");

    // A double tap on a bouquet renames it.
    private void OnBouquetDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.RenameBouquetCommand.Execute(null);
    }

    // Fills the backup menu with the backups made before sending – a click
    // restores one.
    private void OnBoxMenuOpened(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // Rebuilt on every opening, so the menu lists the backups as they are now.
        BackupMenu.Items.Clear();
        foreach (var b in vm.Backups)
        {
            BackupMenu.Items.Add(new MenuItem { Header = b.Label, Command = vm.RestoreBackupCommand, CommandParameter = b });
        }

        // A disabled placeholder keeps the empty submenu from looking broken.
        if (vm.Backups.Count == 0)
        {
            BackupMenu.Items.Add(new MenuItem { Header = Loc.T("Noch keine Sicherungen (entstehen vor jedem Senden)"), IsEnabled = false });
        }
    }

    // Picks a picon package and remembers its folder, so the next picker
    // starts in the same place.
    private async Task<string?> PickPiconPackageAsync()
    {
        var file = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Picon-Paket wählen: ZIP, tar.gz, tar.xz, ipk – oder einen bereits entpackten Ordner"),
            AllowMultiple = false,
            SuggestedStartLocation = await LastPiconFolder(),
            FileTypeFilter = [
                new FilePickerFileType(Loc.T("Picon-Pakete"))
                {
                    // Multi-part endings such as .tar.gz are listed alongside their short forms.
                    Patterns = ["*.zip", "*.tar.gz", "*.tgz", "*.tar.xz", "*.txz", "*.tar.bz2", "*.tbz2", "*.tar", "*.ipk", "*.7z"],
                },
                FilePickerFileTypes.All,
            ],
        });
        // A cancelled picker returns no files. A file without a local path also yields null. The
        // folder is remembered only for a local path.
        var path = file.Count > 0 ? file[0].TryGetLocalPath() : null;
        if (path is not null)
            RememberPiconFolder(Path.GetDirectoryName(path));

        return path;
    }
}
