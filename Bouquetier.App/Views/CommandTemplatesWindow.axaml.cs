using Avalonia.Controls;
using Bouquetier.App.ViewModels;

namespace Bouquetier.App.Views;

public partial class CommandTemplatesWindow : Window
{
    /// <summary>
    /// Die offene Fenster-Instanz. Wird beim Schließen des Fensters zurückgesetzt, sodass das
    /// nächste Öffnen eine neue Instanz baut.
    /// </summary>
    private static CommandTemplatesWindow? _open;

    public CommandTemplatesWindow()
    {
        InitializeComponent();
        WindowMemory.Attach(this, "commands");
    }

    /// <summary>
    /// Öffnet das Vorlagen-Fenster — höchstens eines: existiert bereits eines (auch von einem
    /// anderen Fenster aus geöffnet), wird es nach vorn geholt und neu geladen statt eine zweite
    /// parallele Instanz zu bauen. Die Vorlagendatei ist eine globale Ressource, jede weitere
    /// Instanz hätte eine eigene, nie abgeglichene Ansicht. Der Besitzer beeinflusst nur die
    /// Position des Fensters.
    /// </summary>
    public static void ShowSingle(Window owner)
    {
        var open = _open;
        if (open is not null)
        {
            (open.DataContext as CommandTemplatesViewModel)?.Reload();
            open.Activate();
            return;
        }
        open = new CommandTemplatesWindow { DataContext = new CommandTemplatesViewModel(null) };
        // Set before Show, so any call to ShowSingle during Show already finds this instance.
        _open = open;
        // Without this reset, _open would keep pointing at a closed window, and ShowSingle would
        // try to reactivate it instead of building a new one.
        open.Closed += (_, _) => _open = null;
        open.Show(owner);
    }

    /// <summary>Gibt es gerade eine offene Instanz (ohne sie ggf. neu anzulegen)?</summary>
    public static bool IsOpen => _open is not null;

    /// <summary>Schließt das Vorlagen-Fenster, falls es gerade offen ist (Aufräumen beim Schließen des Hauptfensters).</summary>
    public static void CloseIfOpen()
    {
        // Does nothing when no window is open; closing raises Closed, which clears _open.
        _open?.Close();
    }

    /// <summary>Lädt die offene Instanz neu (Aufräumen beim Löschen von App-Daten).</summary>
    public static void RefreshIfOpen()
    {
        (_open?.DataContext as CommandTemplatesViewModel)?.Reload();
    }
}
