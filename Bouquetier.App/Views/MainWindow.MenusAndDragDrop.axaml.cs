/*
 * This partial window class opens folder pickers, drives the theme and colour-scheme menus and the
 * about box, and runs drag and drop between the bouquet, entry and service lists. A drag starts
 * with a pointer press, which records where the press happened, on which list, and which
 * multi-selection to keep. The move handler turns that press into a drag once the pointer has
 * travelled far enough, and it keeps the dragged rows in the _drag field for the whole gesture.
 * DragOver decides whether a drop is allowed and shows a drop line or box, and Drop reads _drag
 * and calls the view model. Theme and scheme changes replace _panes with a modified copy, apply
 * it, and then save it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Bouquetier.App.ViewModels;
using Bouquetier.Core;

namespace Bouquetier.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picon-Ordnerwahl.
    /// Merkt sich den übergeordneten Ordner der letzten Wahl, bis Bouquetier beendet wird.
    /// </summary>
    private async Task<string> PickPiconFolderAsync()
    {
        // The localized title is reused without its trailing ellipsis, and the dialog opens in the
        // parent of the last chosen picon folder if there is one.
        var options = new FolderPickerOpenOptions
        {
            Title = Loc.T("Entpackten Picon-Ordner hochladen…").TrimEnd('…'),
            AllowMultiple = false,
            SuggestedStartLocation = await LastPiconFolder(),
        };
        var picked = await StorageProvider.OpenFolderPickerAsync(options);
        // A cancelled dialog gives an empty list, and a folder without a local path gives null, so
        // nothing is remembered in either case.
        var path = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        // The trailing separator is trimmed because GetDirectoryName would otherwise return the
        // folder itself. For example, "/home/x/picons/" becomes "/home/x/picons" and is stored as
        // "/home/x".
        if (path != null)
            RememberPiconFolder(Path.GetDirectoryName(path.TrimEnd('/', '\\')));
        return path;
    }

    /// <summary>
    /// The folder is kept only in the field, so it lasts until the window is gone and is never
    /// written to disk.
    /// </summary>
    private void RememberPiconFolder(string folder) => _lastPiconFolder = folder;

    /// <summary>
    /// While nothing has been picked, null is passed as the start location, which leaves the choice
    /// to the picker.
    /// </summary>
    private async Task<IStorageFolder> LastPiconFolder()
        => _lastPiconFolder == null ? null
            : await StorageProvider.TryGetFolderFromPathAsync(_lastPiconFolder);

    private async Task<string> PickFolderAsync()
    {
        var options = new FolderPickerOpenOptions
        {
            Title = Loc.T("Ordner mit Senderliste öffnen (lamedb, bouquets.tv …)"),
            AllowMultiple = false,
        };
        // If the dialog is cancelled, FirstOrDefault yields null, so the caller receives null.
        var folder = (await StorageProvider.OpenFolderPickerAsync(options)).FirstOrDefault();
        return folder?.TryGetLocalPath();
    }

    private async Task<string> PickSaveFolderAsync()
    {
        var options = new FolderPickerOpenOptions
        {
            Title = Loc.T("Speichern unter…"),
            AllowMultiple = false,
        };
        // Unlike the picon picker, this dialog remembers no start folder.
        var folder = (await StorageProvider.OpenFolderPickerAsync(options)).FirstOrDefault();
        return folder?.TryGetLocalPath();
    }

    private void OnServiceDoubleTapped(object sender, TappedEventArgs e)
    {
        // A double-tap on a service runs the add command with a null parameter, and does so only
        // while a MainViewModel is bound.
        if (DataContext is MainViewModel vm) vm.AddServiceCommand.Execute(null);
    }

    // ---------------------------------------------------------------- menu
    private void OnQuit(object sender, RoutedEventArgs e) => Close();

    // ---------------------------------------------------------------- theme
    private void OnThemeLight(object sender, RoutedEventArgs e) => SetTheme("hell");
    private void OnThemeDark(object sender, RoutedEventArgs e) => SetTheme("dunkel");
    /// <summary>
    /// An empty theme name means the variant follows the system setting.
    /// </summary>
    private void OnThemeAuto(object sender, RoutedEventArgs e) => SetTheme("");

    private void SetTheme(string theme)
    {
        // The new settings are applied before they are saved, so the window already shows the
        // change even if saving fails.
        _panes = CurrentPanes() with { Theme = theme };
        ApplyTheme();
        _panes.Save();
    }

    private void ApplyTheme()
    {
        // Only "hell" and "dunkel" select a fixed variant; every other value falls back to the
        // platform default.
        var theme = _panes.NormalizedTheme;
        if (Application.Current is { } app)
            app.RequestedThemeVariant = theme switch
            {
                "hell" => ThemeVariant.Light,
                "dunkel" => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
        // The three check marks are derived from the same value, so the menu matches the variant
        // that was just requested.
        ThemeLightItem.IsChecked = theme == "hell";
        ThemeDarkItem.IsChecked = theme == "dunkel";
        ThemeAutoItem.IsChecked = theme == "";
    }

    /// <summary>
    /// The menu is rebuilt from scratch each time it is called, and all items share one radio
    /// group.
    /// </summary>
    private void BuildSchemeMenu()
    {
        (string Key, string Label)[] schemeOptions =
        {
            ("grau", Loc.T("Grau")),
            ("teal", Loc.T("Mitternacht · Teal")),
            ("blau", Loc.T("Mitternacht · Blau")),
            ("gruen", Loc.T("Mitternacht · Grün")),
        };
        var current = _panes.NormalizedScheme;
        SchemeMenu.Items.Clear();
        foreach (var (key, label) in schemeOptions)
        {
            var item = new MenuItem
            {
                Header = label,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = key == current,
                GroupName = "scheme",
            };
            // Each handler captures its own key, because the foreach variable is fresh on every
            // iteration.
            item.Click += (_, _) => SetScheme(key);
            SchemeMenu.Items.Add(item);
        }
    }

    private void SetScheme(string key)
    {
        _panes = CurrentPanes() with { Scheme = key };
        ColorSchemes.Apply(key);
        // The menu is rebuilt so that the check mark moves to the newly chosen scheme.
        BuildSchemeMenu();
        _panes.Save();
    }

    // ---------------------------------------------------------------- about
    private async void OnAbout(object sender, RoutedEventArgs e)
        => await Dialogs.About(this, AppVersion);

    /// <summary>
    /// The informational version is taken from the entry assembly, or from this assembly when there
    /// is no entry assembly. Build metadata after '+' is cut off, so "1.2.3+abc" is shown as
    /// "1.2.3", and "?" is shown when the attribute is missing.
    /// </summary>
    public static string AppVersion
        => (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(MainWindow).Assembly)
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "?";

    // ---------------------------------------------------------------- drag & drop
    private void SetupDragDrop()
    {
        // press/move/release on the lists: start a drag out of the bouquet,
        // the entry or the service list as soon as the pointer moves 5 px.
        foreach (var list in new[] { BouquetList, EntryList, ServiceList })
        {
            // The handlers run during tunnelling and also receive events already marked handled,
            // so the ListBox's own selection handling cannot hide the press or the movement from
            // them.
            list.AddHandler(InputElement.PointerPressedEvent, OnListPointerPressed, RoutingStrategies.Tunnel, true);
            list.AddHandler(InputElement.PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
            list.AddHandler(InputElement.PointerReleasedEvent, (_, _) => ResetPress(), RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        }

        // Only the bouquet and entry lists accept drops; the service list can only be a drag
        // source.
        foreach (var list in new[] { BouquetList, EntryList })
        {
            list.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            list.AddHandler(DragDrop.DragLeaveEvent, (_, _) => HideDropMarks(), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            list.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        }
    }

    /// <summary>Internal drag payload – the items plus the list they came from.</summary>
    private sealed record DragPayload(string Source, IReadOnlyList<object> Items);

    /// <summary>
    /// _lastPress is deliberately left intact, because the move handler still needs it as the
    /// trigger event for the drag.
    /// </summary>
    private void ResetPress()
    {
        _pressPoint = null;
        _pressList = null;
        _pressSelection = null;
    }

    private void OnListPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Only left-button presses can start a drag.
        if (sender is not ListBox list || !e.GetCurrentPoint(list).Properties.IsLeftButtonPressed)
            return;
        var container = ContainerAt(list, e.GetPosition(list));
        // A press on empty space clears any earlier press, so no drag can start from it.
        if (container == null) { ResetPress(); return; }     // empty area
        // The start point is stored in window coordinates, so it can be compared with the
        // window-relative positions seen in the move handler.
        _pressPoint = e.GetPosition(this);
        _pressList = list;
        _lastPress = e;
        // A press on an already-selected row must not throw away the rest of
        // the selection: it is kept until the gesture turns out to be no drag
        // (single click → just that row is selected).
        var item = list.ItemFromContainer(container);
        // A press counts as plain only when Ctrl, Shift and Meta are all released.
        var plainPress = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) == 0;
        // The selection is saved only for a plain press on a row that is one of at least two
        // selected rows; in every other case the press selection stands as it is.
        _pressSelection = plainPress && item != null
            && list.SelectedItems is { } sel && sel.Contains(item) && sel.Count > 1
                ? sel.Cast<object>().ToList()
                : null;
    }

    private async void OnListPointerMoved(object sender, PointerEventArgs e)
    {
        // Moves are ignored when no press is pending, when they come from a different list, or
        // while a drag is already running.
        if (_pressPoint is not { } start || _pressList is not { } list || sender != list || _drag != null) return;
        // If the button is no longer down, the release was missed, so the press is dropped instead
        // of starting a drag.
        if (!e.GetCurrentPoint(list).Properties.IsLeftButtonPressed) { ResetPress(); return; }
        var delta = e.GetPosition(this) - start;
        // A drag begins as soon as either axis reaches the threshold.
        if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold) return;
        // real drag: restore the multi-selection the press may have collapsed
        if (_pressSelection is { } saved && list.SelectedItems is { } live)
        {
            live.Clear();
            foreach (var item in saved) live.Add(item);
        }
        var rows = list.SelectedItems?.Cast<object>().ToList() ?? [];
        if (rows.Count == 0) { ResetPress(); return; }
        // The source name is derived from which list is the sender, and DragOver and Drop decide
        // everything by that name.
        var source = ReferenceEquals(list, BouquetList) ? "bouquets"
            : ReferenceEquals(list, EntryList) ? "entries" : "services";
        if (source == "bouquets") rows = rows.Take(1).ToList();     // one bouquet per drag

        // ResetPress is called right after the payload is created, so that a later move cannot
        // start a second drag once this one has finished.
        _drag = new DragPayload(source, rows);
        ResetPress();
        var data = new DataTransfer();
        // The transfer carries only the source name; the rows themselves stay in _drag, so drops
        // are understood only inside this window.
        data.Add(DataTransferItem.Create(DragFormat, source));
        try
        {
            // Services may only be copied, while entries and bouquets may be copied or moved.
            if (_lastPress is { } press)
                await DragDrop.DoDragDropAsync(press, data,
                    source == "services" ? DragDropEffects.Copy : DragDropEffects.Copy | DragDropEffects.Move);
        }
        finally   // on any exit path: never leave a stale drag payload behind
        {
            _drag = null;
            HideDropMarks();
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Without an internal payload the drag is refused but not marked handled.
        if (_drag == null || sender is not ListBox list || DataContext is not MainViewModel vm)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        if (ReferenceEquals(list, EntryList))
        {
            // The entry list refuses dragged bouquets, and it refuses every drag when no bouquet
            // is selected.
            if (_drag.Source == "bouquets" || vm.SelectedBouquet == null) { Deny(e); return; }
            var index = InsertIndex(list, e.GetPosition(list));
            ShowDropLine(list, index);
            // Services are inserted as copies, while entries are reordered within the bouquet.
            e.DragEffects = _drag.Source == "services" ? DragDropEffects.Copy : DragDropEffects.Move;
        }
        else if (_drag.Source == "bouquets")
        {
            // A bouquet dragged over the bouquet list means reordering, so an insertion line is
            // shown.
            var index = InsertIndex(list, e.GetPosition(list));
            ShowDropLine(list, index);
            e.DragEffects = DragDropEffects.Move;
        }
        else
        {
            // Services or entries must land on a bouquet row. Entries dropped on the bouquet that
            // is already shown are refused, but services dropped there are allowed.
            var container = ContainerAt(list, e.GetPosition(list));
            if (container == null
                || list.ItemFromContainer(container) is not BouquetRow target
                || (ReferenceEquals(target, vm.SelectedBouquet) && _drag.Source == "entries"))
            {
                Deny(e);
                return;
            }
            ShowDropBox(list, container);
            e.DragEffects = DragDropEffects.Copy;
        }
        e.Handled = true;
    }
    private void Deny(DragEventArgs e)
    {
        HideDropMarks();
        e.DragEffects = DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // The payload is copied to a local first, because the drag starter clears _drag once
        // DoDragDropAsync returns.
        var drag = _drag;
        HideDropMarks();
        if (drag == null || sender is not ListBox list || DataContext is not MainViewModel vm) return;
        e.Handled = true;

        if (ReferenceEquals(list, EntryList))
        {
            // The index is recomputed from the drop point in the same way as for the line shown
            // during DragOver, so the drop lands where the line was.
            var index = InsertIndex(list, e.GetPosition(list));
            if (drag.Source == "services")
                vm.InsertServices(drag.Items.OfType<Service>().ToList(), index);
            else if (drag.Source == "entries")
                vm.MoveEntriesTo(drag.Items.OfType<EntryRow>().Select(r => r.Entry).ToList(), index);
        }
        else if (drag.Source == "bouquets")
        {
            // one bouquet per drag
            if (drag.Items.FirstOrDefault() is BouquetRow bouquetRow)
                vm.MoveBouquet(bouquetRow.Bouquet, InsertIndex(list, e.GetPosition(list)));
        }
        else
        {
            var container = ContainerAt(list, e.GetPosition(list));
            if (container != null && list.ItemFromContainer(container) is BouquetRow bouquet)
            {
                // Services dropped on the shown bouquet go to its end, as CopyToBouquet puts them
                // at the end of any other; only entries are refused there.
                if (drag.Source == "services" && ReferenceEquals(bouquet, vm.SelectedBouquet))
                {
                    // Passing the current entry count as the index appends the services at the end
                    // of the bouquet.
                    vm.InsertServices(drag.Items.OfType<Service>().ToList(), bouquet.Bouquet.Entries.Count);
                    return;
                }
                // Services contribute their own references, and entries contribute the references
                // of the entries they wrap.
                var refs = drag.Source == "services"
                    ? drag.Items.OfType<Service>().Select(s => s.Reference).ToList()
                    : drag.Items.OfType<EntryRow>().Select(r => r.Entry.Reference).ToList();
                vm.CopyToBouquet(bouquet.Bouquet, refs);
            }
        }
    }

    /// <summary>
    /// Only realized containers are measured, and their bounds are translated into list
    /// coordinates. If translation fails, a rect at the origin is used instead. Zero-size
    /// containers are skipped, so rows that are scrolled out or not yet laid out are never hit.
    /// </summary>
    private static IEnumerable<(Control Container, Rect Bounds)> Realized(ListBox list)
        => list.GetRealizedContainers()
            .Select(c => (c, Bounds: c.TranslatePoint(new Point(0, 0), list) is { } o
                ? new Rect(o, c.Bounds.Size) : new Rect(c.Bounds.Size)))
            .Where(x => x.Bounds.Size != default);

    /// <summary>The row that contains the given point, else null.</summary>
    private static Control ContainerAt(ListBox list, Point p)
        => Realized(list).FirstOrDefault(x => x.Bounds.Top <= p.Y && p.Y < x.Bounds.Bottom).Container;

    /// <summary>Insert index for the drop mark: before/after the row under the pointer (2nd half counts for the lower row).</summary>
    private static int InsertIndex(ListBox list, Point p)
    {
        // For example, if the row at index 3 spans Y 40 to 60, a pointer at 45 returns 3 and a
        // pointer at 55 returns 4. A point below every row returns ItemCount, which means append.
        foreach (var (container, bounds) in Realized(list).OrderBy(x => x.Bounds.Top))
        {
            if (p.Y < bounds.Top + bounds.Height / 2) return list.IndexFromContainer(container);
            if (p.Y < bounds.Bottom) return list.IndexFromContainer(container) + 1;
        }
        return list.ItemCount;
    }

    // ---------------------------------------------------------------- drag & drop marks
    private void ShowDropLine(ListBox list, int index)
    {
        DropBox.IsVisible = false;
        var rows = Realized(list).OrderBy(x => x.Bounds.Top).ToList();
        // Without any rows the line sits at 2 px. Otherwise it sits at the top of the row with the
        // target index, or below the last realized row when that index is not realized.
        double top = rows.Count == 0 ? 2
            : rows.FirstOrDefault(x => list.IndexFromContainer(x.Container) == index).Container is { } at
                ? rows.First(x => ReferenceEquals(x.Container, at)).Bounds.Top
                : rows[^1].Bounds.Bottom;      // at the end → below the last row
        // If the list cannot be mapped into the drop layer, the line keeps its previous state.
        if (list.TranslatePoint(new Point(0, top), DropLayer) is not { } p) return;
        // The line is inset 4 px on each side and centred on the gap, 1 px above it.
        Canvas.SetLeft(DropLine, p.X + 4);
        Canvas.SetTop(DropLine, p.Y - 1);
        DropLine.Width = Math.Max(0, list.Bounds.Width - 8);
        DropLine.IsVisible = true;
    }

    private void ShowDropBox(ListBox list, Control container)
    {
        DropLine.IsVisible = false;
        if (container.TranslatePoint(new Point(0, 0), DropLayer) is not { } p) return;
        // The box is inset 2 px horizontally and covers the full height of the target row.
        Canvas.SetLeft(DropBox, p.X + 2);
        Canvas.SetTop(DropBox, p.Y);
        DropBox.Width = Math.Max(0, container.Bounds.Width - 4);
        DropBox.Height = container.Bounds.Height;
        DropBox.IsVisible = true;
    }

    private void HideDropMarks()
    {
        DropLine.IsVisible = false;
        DropBox.IsVisible = false;
    }

    private void OnEntrySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The view model receives a new list on every change, and a missing selection is passed as
        // an empty list.
        vm.SelectedEntries = EntryList.SelectedItems?.OfType<EntryRow>().ToList() ?? [];
    }

    private void OnServiceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        vm.SelectedServices = ServiceList.SelectedItems?.OfType<Service>().ToList() ?? [];
    }

    /// <summary>
    /// The entry list's selection is replaced with the given rows, and the first of them is
    /// scrolled into view; an empty list simply clears the selection.
    /// </summary>
    private void ApplyEntrySelection(IReadOnlyList<EntryRow> rows)
    {
        var sel = EntryList.SelectedItems;
        if (sel == null) return;
        sel.Clear();
        foreach (var row in rows) sel.Add(row);
        if (rows.Count > 0) EntryList.ScrollIntoView(rows[0]);
    }
}
