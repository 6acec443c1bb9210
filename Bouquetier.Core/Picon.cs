namespace Bouquetier.Core;

/// <summary>
/// Picon-Dateinamen: die ersten zehn Felder der Dienstreferenz, groß geschrieben und mit
/// Unterstrich statt Doppelpunkt verbunden, mit der Endung .png.
/// </summary>
public static class Picon
{
    /// <summary>
    /// Mögliche Picon-Dateinamen zu einer Referenz. Ist der Diensttyp nicht 1, kommt zusätzlich
    /// der Name mit Diensttyp 1 dazu. Leer, wenn die Referenz kein Dienst ist.
    /// </summary>
    public static List<string> FileNames(string reference)
    {
        // Fields after the tenth are ignored. For example, "1:0:19:2B66:3F3:1:c00000:0:0:0:" gives
        // "1_0_19_2B66_3F3_1_C00000_0_0_0.png".
        string[] fields = reference.Split(':').Take(10).Select(s => s.ToUpperInvariant()).ToArray();
        if (fields.Length != 10 || fields[0] != "1") return [];

        List<string> names = [string.Join('_', fields) + ".png"];
        // The fallback is the same name with service type 1, e.g. "1_0_1_2B66_….png".
        if (fields[2] != "1")
        {
            fields[2] = "1";
            names.Add(string.Join('_', fields) + ".png");
        }
        return names;
    }

    /// <summary>Der kanonische Name, nach dem die Pakete suchen. Nichts, wenn der Dateiname kein Sender ist.</summary>
    public static string? CanonicalName(string fileName)
    {
        if (!fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return null;
        // This strips ".png" in any letter case.
        var f = fileName[..^4].Split('_');
        // There must be exactly ten fields, each non-empty hex, and the first must be "1".
        if (f.Length != 10 || f[0] != "1" || f.Any(x => x.Length == 0 || !x.All(Uri.IsHexDigit)))
            return null;
        return string.Join('_', f.Select(x => x.ToUpperInvariant())) + ".png";
    }

    /// <summary>
    /// Übliche Picon-Verzeichnisse auf der Box.
    /// </summary>
    public static readonly string[] BoxDirectories =
    {
        "/usr/share/enigma2/picon/",
        "/media/hdd/picon/", "/media/usb/picon/", "/media/mmc/picon/", "/media/sdcard/picon/", "/picon/",
        "/data/picon/", "/usr/share/enigma2/XPicons/picon/",
    };
}
