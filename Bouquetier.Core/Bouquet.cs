namespace Bouquetier.Core;

/// <summary>
/// Ein Bouquet (userbouquet.*.tv/.radio): Name und Einträge in ihrer Reihenfolge.
/// </summary>
public sealed class Bouquet(string fileName, string name, MediaKind kind)
{
    public string FileName { get; } = fileName;
    public string Name { get; set; } = name;
    public MediaKind Kind { get; } = kind;
    public List<BouquetEntry> Entries { get; } = [];

    /// <summary>Zeilenende der gelesenen Datei, damit eine unveränderte Datei gleich bleibt.</summary>
    private string _newLine = "\n";

    /// <summary>
    /// Liest eine Bouquet-Datei: <c>#NAME</c>, je Eintrag <c>#SERVICE</c> und optional
    /// <c>#DESCRIPTION</c>. Andere Zeilen werden übergangen.
    /// </summary>
    public static Bouquet Parse(string fileName, MediaKind kind, string text)
    {
        Bouquet bouquet = new(fileName, fileName, kind) { _newLine = text.Contains("\r\n") ? "\r\n" : "\n" };
        foreach (string line in LameDb.Lines(text))
        {
            if (line.StartsWith("#NAME ")) bouquet.Name = line[6..];
            else if (line.StartsWith("#SERVICE ")) bouquet.Entries.Add(new BouquetEntry(line[9..]));
            // Eine Beschreibung gehört zum Eintrag direkt davor.
            else if (line.StartsWith("#DESCRIPTION ") && bouquet.Entries.Count > 0)
                bouquet.Entries[^1].Description = line[13..];
        }
        return bouquet;
    }

    public string Serialize()
    {
        var nl = _newLine;
        var text = new System.Text.StringBuilder("#NAME " + Name + nl);
        foreach (var e in Entries)
        {
            text.Append("#SERVICE ").Append(e.Reference).Append(nl);
            if (e.Description is not null) text.Append("#DESCRIPTION ").Append(e.Description).Append(nl);
        }
        return text.ToString();
    }
}

/// <summary>
/// Ein Eintrag eines Bouquets: ein Sender, ein Marker oder eine andere Referenz. Einträge
/// gelten nur als gleich, wenn es dasselbe Objekt ist.
/// </summary>
public sealed class BouquetEntry(string reference, string? description = null)
{
    public string Reference { get; } = reference;

    /// <summary>Eigener Name des Eintrags, bei Markern ihr Text.</summary>
    public string? Description { get; set; } = description;

    /// <summary>Marker haben das Flag 64 (0x40) im zweiten Feld.</summary>
    public bool IsMarker => Fields is [_, var flags, ..] && (LameDb.Hex(flags) & 0x40) != 0;

    /// <summary>SID, TSID, ONID und Namespace eines Senders (Felder 4 bis 7); null für alles andere.</summary>
    public ServiceKey? ServiceKey => Fields is ["1", "0", _, var sid, var tsid, var onid, var ns, ..] && LameDb.Hex(sid) != 0
        ? new ServiceKey(LameDb.Hex(sid), LameDb.Hex(tsid), LameDb.Hex(onid), LameDb.Hex(ns))
        : null;

    private string[] Fields => Reference.Split(':');

    public static BouquetEntry Marker(string text) => new("1:64:0:0:0:0:0:0:0:0::" + text, text);
}

/// <summary>Die Indexdateien bouquets.tv und bouquets.radio.</summary>
public static class BouquetIndex
{
    /// <summary>Die Dateinamen aus <c>FROM BOUQUET "…"</c>, in ihrer Reihenfolge.</summary>
    public static List<string> FileNames(string indexText)
        => [.. LameDb.Lines(indexText)
                     .Where(l => l.StartsWith("#SERVICE ") && l.Contains("FROM BOUQUET \""))
                     .Select(l => l[(l.IndexOf("FROM BOUQUET \"") + 14)..])
                     .Where(rest => rest.Contains('"'))
                     .Select(rest => rest[..rest.IndexOf('"')])];

    public static string Serialize(MediaKind kind, IEnumerable<Bouquet> bouquets)
    {
        var type = kind == MediaKind.Tv ? 1 : 2;
        return $"#NAME User - Bouquets ({(kind == MediaKind.Tv ? "TV" : "Radio")})\n"
            + string.Concat(bouquets.Select(b =>
                $"#SERVICE 1:7:{type}:0:0:0:0:0:0:0:FROM BOUQUET \"{b.FileName}\" ORDER BY bouquet\n"));
    }

    /// <summary>
    /// <c>userbouquet.&lt;name&gt;.tv</c> aus Kleinbuchstaben und Ziffern des Namens; ist er
    /// vergeben, mit angehängter Zahl.
    /// </summary>
    public static string NewFileName(string name, MediaKind kind, IReadOnlySet<string> used)
    {
        var slug = new string([.. name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_')]).Trim('_');
        if (slug.Length == 0) slug = "bouquet";
        var file = $"userbouquet.{slug}.{kind.Extension()}";
        for (var i = 2; used.Contains(file); i++)
            file = $"userbouquet.{slug}_{i}.{kind.Extension()}";
        return file;
    }
}

/// <summary>Dienstreferenzen vergleichen, unabhängig von Schreibweise und angehängtem Namen.</summary>
public static class ServiceRef
{
    /// <summary>Die ersten zehn Felder in Großbuchstaben mit abschließendem „:“; leer bleibt leer.</summary>
    public static string Normalized(string reference)
    {
        var fields = reference.Trim().ToUpperInvariant().Split(':');
        return fields.Length < 10 ? reference.Trim().ToUpperInvariant() : string.Join(':', fields.Take(10)) + ":";
    }

    public static bool Same(string? a, string? b)
        => a is not null && b is not null && Normalized(a) is { Length: > 0 } n && n == Normalized(b);
}
