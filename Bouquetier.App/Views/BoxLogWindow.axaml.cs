using System.Diagnostics;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Bouquetier.Box;

namespace Bouquetier.App.Views;
public partial class BoxLogWindow : Window
{
    /// <summary>
    /// The one open log window, or null; ShowSingle sets it and the window's Closed handler clears
    /// it.
    /// </summary>
    private static BoxLogWindow? _open;

    private bool _refreshPending;
    private string _text = "";

    public BoxLogWindow()
    {
        InitializeComponent();
        WindowMemory.Attach(this, "log");
        BoxLog.Shared.Changed += OnLogChanged;
        // Unhooks from the shared log on close, so the log no longer holds this window or
        // refreshes it.
        Closed += (_, _) => BoxLog.Shared.Changed -= OnLogChanged;
        Opened += (_, _) => Refresh();
    }

    public static ICommand OpenCommand { get; } = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
    {
        // Does nothing outside the classic desktop lifetime or before a main window exists.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
            && d.MainWindow is { } w) ShowSingle(w);
    });

    /// <summary>Das Protokoll ist Hintergrund-Technik rund um einst/Bouquetier und wächst; ein weiteres
    /// Klicken holt das eine offene Fenster nach vorn statt einen zweiten Blick ins selbe Protokoll zu öffnen.</summary>
    public static void ShowSingle(Window owner)
    {
        if (_open is { } already) { already.Activate(); return; }

        _open = new BoxLogWindow();
        // Clearing it on close lets the next ShowSingle build a fresh window.
        _open.Closed += (_, _) => _open = null;
        _open.Show(owner);
    }

    public static bool IsOpen => _open is not null;

    public static void CloseIfOpen() => _open?.Close();

    /// <summary>Neue Zeilen sammeln und höchstens alle paar Millisekunden zusammen zeichnen – sonst baut
    /// ein laut protokollierender Vorgang (Download, Prüfschritt) das ganze Fenster ständig neu auf.</summary>
    private void OnLogChanged()
    {
        // At most one refresh is queued, however many lines arrive before it runs.
        if (_refreshPending) return;
        _refreshPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Reset before Refresh, so a change raised during Refresh queues another pass instead
            // of being lost.
            _refreshPending = false;
            Refresh();
        }, DispatcherPriority.Background);
    }

    private string Shown => OnlyErrorsBox.IsChecked == true ? BoxLog.OnlyErrors(_text) : _text;

    private void Refresh()
    {
        _text = BoxLog.Shared.Tail(400_000);//so bleibt das Fenster flüssig, auch wenn die Datei einst größer wird
        var shown = Shown;
        // Whitespace-only text counts as empty and shows the placeholder instead.
        LogText.Text = shown.Trim().Length > 0 ? shown
            : OnlyErrorsBox.IsChecked == true ? Core.Loc.T("Keine Fehler – alles hat geklappt.") : Core.Loc.T("Noch keine Einträge.");
        // Posted so it runs after the new text is laid out and the scroll extent includes it.
        Dispatcher.UIThread.Post(() => Scroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    private void OnFilterChanged(object? sender, RoutedEventArgs e) => Refresh();

    private async void OnCopy(object? sender, RoutedEventArgs e)
    {
        if (Clipboard is not { } clipboard) return;
        // Copies the filtered text, never the placeholder message.
        await clipboard.SetTextAsync(Shown);
    }

    private void OnClear(object? sender, RoutedEventArgs e) => BoxLog.Shared.Clear();

    private void OnReveal(object? sender, RoutedEventArgs e)
    {
        var path = BoxLog.Shared.FilePath;
        try
        {
            // Windows and macOS select the file; Linux only opens its folder.
            ProcessStartInfo psi = OperatingSystem.IsWindows()
                ? new("explorer.exe", $"/select,\"{path}\"")
                : OperatingSystem.IsMacOS()
                    ? new("open", ["-R", path])//im Finder markieren
                    : new("xdg-open", [System.IO.Path.GetDirectoryName(path)!]);//Linux kennt kein "markieren"
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch (Exception ex) { Dialogs.Message(this, Core.Loc.T("Box-Protokoll"), ex.Message); }
    }
}
