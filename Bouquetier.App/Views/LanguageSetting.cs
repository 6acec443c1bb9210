using System.Text.Json;
using Bouquetier.Box;
using Bouquetier.Core;

namespace Bouquetier.App.Views;

/// <summary>
/// Entscheidet, welche Sprache wirkt. `Loc` kennt nur die Einstellung von eben – der Endanwender
/// muss wählen können, also steht sie im Einstellungsverzeichnis. Lässt sie sich nicht lesen,
/// ist es wie ohne Wahl: die Sprache des Systems.
/// </summary>
public static class LanguageSetting
{
    public static string File { get; set; } = Path.Combine(AppPaths.DataRoot, "sprache.json");

    private sealed record Data(string Sprache);

    /// Die gespeicherte Sprache, sofern sie eine bekannte ist; sonst leer.
    public static string Load()
    {
        try
        {
            // A missing file, a JSON null, or an unknown language all count as no choice. Only
            // JSON and I/O errors are caught; other exceptions reach the caller.
            if (System.IO.File.Exists(File)
                && JsonSerializer.Deserialize<Data>(System.IO.File.ReadAllText(File)) is { } data
                && Loc.Supported.Contains(data.Sprache))
                return data.Sprache;
        }
        catch (Exception ex) when (ex is JsonException or IOException) { }
        // An empty string means no choice, and Effective then falls back to the system language.
        return "";
    }

    public static void Save(string language)
    {
        // Removing the file makes the next Load return empty, so the system language applies
        // again.
        if (!Loc.Supported.Contains(language))
        {
            // `System` oder ein Tippfehler: es gibt keine Wahl, also auch keine zu behalten.
            if (System.IO.File.Exists(File)) System.IO.File.Delete(File);
            return;
        }
        // The settings directory may not exist before the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, JsonSerializer.Serialize(new Data(language)));
    }

    /// Die Sprache, die beim Start wirkt: die Wahl oder, wenn es keine gibt, die des Systems.
    public static string Effective() => Load() is { Length: > 0 } saved ? saved : Loc.SystemLanguage();
}
