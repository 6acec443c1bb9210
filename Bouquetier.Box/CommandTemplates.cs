using System.Text.Json;

namespace Bouquetier.Box;

/// <summary>
/// Eine benannte Befehlsvorlage „Name → Befehl". Ersetzt die nackte
/// Zeilenliste, in der ein langes OE2.6-Skript unlesbar unter einer Zeile lag.
/// </summary>
public sealed record CommandTemplate
{
    /// <summary>
    /// When stored JSON has no Id, a fresh one is generated on every load.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
}

/// <summary>
/// Lokaler Speicher der benannten Befehlsvorlagen, JSON im App-
/// Datenverzeichnis.
/// </summary>
public sealed class CommandTemplateStore(string file)
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static CommandTemplateStore Default =>
        new(Path.Combine(AppPaths.DataRoot, "befehlsvorlagen.json"));

    public List<CommandTemplate> Load()
    {
        try
        {
            // A missing file, JSON null or malformed JSON all give an empty list. Other read
            // errors propagate.
            if (File.Exists(file) &&
                JsonSerializer.Deserialize<List<CommandTemplate>>(File.ReadAllText(file), Json) is { } list)
                return list;
        }
        catch (JsonException) { }
        return [];
    }

    public void Save(IEnumerable<CommandTemplate> templates)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a temporary file and then moving it over the target keeps the previous file
        // intact if writing fails.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(templates.ToList(), Json));
        File.Move(tmp, file, overwrite: true);
    }

    /// <summary>Legt eine Vorlage an – ohne Namen wird der Befehl selbst der Name.</summary>
    public void Add(string name, string command)
    {
        var c = command.Trim();
        var n = name.Trim() is { Length: > 0 } given ? given : c;
        if (c.Length is 0) return;
        var all = Load();
        // Names are compared exactly after trimming, an empty name as the command it stands for.
        // A match keeps its Id and gets only the new command.
        var i = all.FindIndex(t => t.Name == n);
        if (i >= 0) all[i] = all[i] with { Command = c };
        else all.Add(new CommandTemplate { Name = n, Command = c });
        Save(all);
    }

    /// <summary>
    /// Only the query is trimmed. Stored names are compared as they are.
    /// </summary>
    public bool Contains(string name) => Load().Any(t => t.Name == name.Trim());
}
