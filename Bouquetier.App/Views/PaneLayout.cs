using System.Text.Json;
using Bouquetier.Box;

namespace Bouquetier.App.Views;

/// <summary>
/// Breiten der drei Spalten in der Programm-Ansicht, die Seite der
/// Bouquetliste sowie Farbschema und Grundton; siehe <see cref="WithDefaultWidths"/>.
/// </summary>
public sealed record PaneLayout(
    bool BouquetsRight = false,
    double BouquetWidth = 240.0,
    double EntriesWidth = 1.0,
    double ServicesWidth = 1.3,
    string Theme = "",
    string Scheme = "grau"
) {
    /// <summary>
    /// Datei in der Datenablage (<see cref="AppPaths.DataRoot"/>).
    /// </summary>
    public static string File { get; set; } = Path.Combine(AppPaths.DataRoot, "ansicht.json");

    /// <summary>
    /// <see cref="Theme"/> so, wie die Oberflächenteile es verlangen: "hell",
    /// "dunkel" oder sonst "".
    /// </summary>
    public string NormalizedTheme {
        get {
            // This is an exact, case-sensitive match, so any other value, including null read from
            // the file, becomes "".
            return Theme is "hell" or "dunkel" ? Theme : "";
        }
    }
    /// <summary>
    /// <see cref="Scheme"/> vereinheitlicht.
    /// </summary>
    public string NormalizedScheme => ColorSchemes.Normalize(Scheme);

    /// <summary>
    /// Nur die Breiten auf die voreingestellten Werte zurückgestellt.
    /// </summary>
    public PaneLayout WithDefaultWidths() =>
        new(BouquetsRight, 240.0, 1.0, 1.3, Theme, Scheme);

    /// <summary>
    /// Die zuletzt gespeicherte Ansicht; ohne gültige Datei die voreingestellte.
    /// </summary>
    public static PaneLayout Load() {
        // Only JSON and file-access errors are swallowed here, and any other exception reaches the
        // caller.
        try {
            if (System.IO.File.Exists(File)) {
                // A file holding just null yields null here.
                PaneLayout? layout = JsonSerializer.Deserialize<PaneLayout>(System.IO.File.ReadAllText(File));
                // A file with any width zero or negative is discarded whole, so the side and the
                // theme also fall back to the defaults.
                if (layout is not null && layout.BouquetWidth > 0
                      && layout.EntriesWidth > 0 && layout.ServicesWidth > 0) {
                    return layout;
                }
            }
        } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) {
            // Leseprobleme: die voreingestellte.
        }
        return new PaneLayout();
    }

    /// <summary>
    /// Die Wahl speichern.
    /// </summary>
    public void Save() {
        try {
            // WriteAllText does not create folders. File must have a directory part, because a
            // bare name makes this throw ArgumentException, which is not caught.
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Nicht speicherbar: ohne Absturz übergehen.
        }
    }
}
