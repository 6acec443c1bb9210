using Avalonia;
using Avalonia.Controls;
using Bouquetier.Box;

namespace Bouquetier.App.Views;

/// <summary>Liest und schreibt die gemerkten Stellen aller Fenster in einer JSON-Datei.</summary>
public sealed class WindowPlacementStore
{
    private readonly string _file;

    /// <summary>Der Name ist der Pfad der JSON-Datei.</summary>
    public WindowPlacementStore(string file)
    {
        _file = file;
    }

    /// <summary>Der Behälter aller Fenster im Datenordner.</summary>
    public static WindowPlacementStore Default => new(Path.Combine(AppPaths.DataRoot, "fenster.json"));

    /// <summary>Die gemerkten Stellen aller Fenster. Leer, wenn noch keines gemerkt wurde.</summary>
    public Dictionary<string, Placement> Load()
    {
        try
        {
            return File.Exists(_file)
                ? (System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Placement>>(File.ReadAllText(_file)) ?? [])
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // An unreadable or broken file counts as empty, and the next Save overwrites it.
            return [];
        }
    }

    /// <summary>Merkt die Stelle eines Fensters. Die anderen Fenster bleiben unberührt.</summary>
    public void Save(string key, Placement placement)
    {
        // Erst den ganzen Behälter lesen, damit die anderen Fenster nicht verloren gehen.
        var placements = Load();
        placements[key] = placement;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, System.Text.Json.JsonSerializer.Serialize(placements, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Vergisst alle gemerkten Stellen.</summary>
    public void Clear()
    {
        if (File.Exists(_file))
        {
            File.Delete(_file);
        }
    }

    /// <summary>Die gemerkte Stelle eines Fensters: Lage, Größe und ob es ganz offen war.</summary>
    public sealed record Placement(int X, int Y, double Width, double Height, bool Maximized);
}

/// <summary>
/// Fängt das Schließen jedes angemeldeten Fensters ab und merkt sich Größe, Stelle und Vollbild.
/// </summary>
public static class WindowMemory
{
    /// <summary>Der Behälter, aus dem gelesen und in den geschrieben wird.</summary>
    public static WindowPlacementStore Store { get; set; } = WindowPlacementStore.Default;
    private static readonly List<Entry> Open = [];

    /// <summary>Setzt die gespeicherte Stelle unter dem Schlüssel ein und fängt das Schließen ab.</summary>
    public static void Attach(Window window, string key)
    {
        // The size taken here comes before any remembered size is applied. ResetAll returns to it.
        var entry = new Entry(window, key, window.Width, window.Height);
        if (Store.Load().TryGetValue(key, out var placement))
        {
            window.Width = Math.Max(placement.Width, window.MinWidth);
            window.Height = Math.Max(placement.Height, window.MinHeight);
            var position = new PixelPoint(placement.X, placement.Y);
            // The stored spot is used only if its top-left lies in some screen's working area.
            // Otherwise the default startup location stays, so the window can't open on a screen
            // that is gone.
            if (window.Screens.All.Any(s => s.WorkingArea.Contains(position)))
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Position = position;
            }
            if (placement.Maximized)
            {
                window.WindowState = WindowState.Maximized;
            }
        }
        Open.Add(entry);
        window.Closing += (_, _) => Remember(window, key);
        window.Closed += (_, _) => Open.Remove(entry);
    }

    /// <summary>Merkt Stelle, Größe und Vollbild – beim Vollbild die zuletzt gemerkten Werte.</summary>
    private static void Remember(Window window, string key)
    {
        try
        {
            // A minimized window's bounds are not worth keeping, so the earlier entry stays as it
            // is.
            if (window.WindowState == WindowState.Minimized)
            {
                return;
            }
            if (window.WindowState == WindowState.Maximized)
            {
                var last = Store.Load().GetValueOrDefault(key);
                // While maximized, the current position and size are those of the maximized frame,
                // so the last remembered normal bounds are kept and only Maximized is set. Current
                // values are used only when nothing is remembered yet.
                Store.Save(key, last is null ? new(window.Position.X, window.Position.Y, window.Width, window.Height, true) : last with { Maximized = true });
                return;
            }
            Store.Save(key, new(window.Position.X, window.Position.Y, window.ClientSize.Width, window.ClientSize.Height, false));
        }
        // Kein Grund, ein offenes Fenster am Schließen zu hindern, weil die Datei nicht zu öffnen ging.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Gibt jedem offenen Fenster seine Standardgröße zurück und legt es mittig auf seinen Bildschirm.</summary>
    public static void ResetAll()
    {
        // Die gemerkten Stellen vergessen, damit auch neu geöffnete Fenster mit der Standardgröße beginnen.
        Store.Clear();
        // Goes through a copy, so a Closed handler removing an entry can't change the list during
        // the loop.
        foreach (var (window, _, width, height) in Open.ToList())
        {
            // The window is made normal first, so the default size applies to the normal bounds.
            window.WindowState = WindowState.Normal;
            window.Width = width;
            window.Height = height;
            var bildschirm = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
            if (bildschirm is not null)
            {
                var area = bildschirm.WorkingArea;
                var skalierung = bildschirm.Scaling;
                // Width and Height are in device-independent units and the working area is in
                // pixels, so the size is scaled first. With an area 1920 wide, width 800 and
                // scaling 1.5, the left edge is (1920 − 1200) / 2 = 360.
                window.Position = new(area.X + (int)((area.Width - width * skalierung) / 2), area.Y + (int)((area.Height - height * skalierung) / 2));
            }
        }
    }

    /// <summary>Ein offenes Fenster mit seinem Schlüssel und seiner Standardgröße.</summary>
    private sealed record Entry(Window Window, string Key, double Width, double Height);
}
