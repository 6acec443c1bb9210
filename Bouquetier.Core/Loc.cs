using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bouquetier.Core;

/// <summary>
/// Laufzeit-Übersetzung nach translations.json. Deutsch ist Quellsprache; fehlt eine
/// Übersetzung, bleibt der deutsche Text stehen.
/// </summary>
public static partial class Loc
{
    public static readonly IReadOnlyList<string> Supported = ["de", "en", "fr", "es"];

    public static string Language { get; private set; } = "de";
    private static Dictionary<string, string> _table = new();

    /// <summary>
    /// Vereinheitlicht Platzhalter wie „%d“, „%ld“, „%lld“ und „%@“, auch mit
    /// Positionsangabe „n$“, zu „%@“ bzw. „%n$@“, damit Übersetzungsschlüssel
    /// unabhängig von der Schreibweise der Platzhalter passen.
    /// </summary>
    public static string Normalize(string s) =>
        Placeholder().Replace(s, m => "%" + m.Groups[1].Value + "@");

    /// <summary>
    /// Group 1 is the optional "n$" position; group 2 is the placeholder spelling.
    /// </summary>
    [GeneratedRegex(@"%(\d+\$)?(lld|ld|d|@)")]
    private static partial Regex Placeholder();

    /// <summary>Anzahl der Platzhalter in einer Zeichenkette.</summary>
    public static int PlaceholderCount(string s) => Placeholder().Matches(s).Count;

    public static Stream? EmbeddedTranslations() =>
        typeof(Loc).Assembly.GetManifestResourceStream("Bouquetier.translations.json");

    /// <param name="json">Direkte JSON-Daten; sonst wird die eingebettete Datei gelesen.</param>
    public static void Load(string language, Stream? json = null)
    {
        var dict = new Dictionary<string, string>();
        // An unsupported language falls back to German with an empty table.
        language = Supported.Contains(language) ? language : "de";
        // Only the embedded stream is opened here, so only it is disposed here.
        using var embedded = json is null && language != "de" ? EmbeddedTranslations() : null;
        json ??= embedded;
        if (json is not null && language != "de")
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var entry in doc.RootElement.EnumerateObject())
            {
                if (entry.Name.StartsWith('_')) continue;
                if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                if (!entry.Value.TryGetProperty(language, out var value)) continue;
                var v = value.GetString();
                // Key and value are normalized alike, so a lookup finds its entry whether "%d" or
                // "%@" is written. An empty translation leaves the German text.
                if (!string.IsNullOrEmpty(v)) dict[Normalize(entry.Name)] = Normalize(v!);
            }
        }
        // The table is replaced, not merged, so no entries from the previous language remain.
        _table = dict;
        Language = language;
    }

    public static string T(string german) => _table.TryGetValue(Normalize(german), out var s) ? s : german;

    /// <summary>Übersetzt und setzt Platzhalter ein: „%@“, „%d“ usw. der Reihe nach,
    /// „%n$@“ nach Position, damit alle Oberflächen dieselbe Tabelle benutzen
    /// können.</summary>
    public static string F(string german, params object[] args)
    {
        var translated = T(german);
        var next = 0;
        return Placeholder().Replace(translated, m =>
        {
            // "%2$@" takes args[1]. Numbered placeholders do not advance the counter for
            // unnumbered ones.
            var index = m.Groups[1].Success
                ? int.Parse(m.Groups[1].Value.TrimEnd('$'), CultureInfo.InvariantCulture) - 1
                : next++;
            // "%0$@" or a missing argument leaves the placeholder text in place.
            return index >= 0 && index < args.Length ? Show(args[index]) : m.Value;
        });
    }

    private static string Show(object? value) => value switch
    {
        null => "",
        IFormattable f => f.ToString(null, CultureInfo.CurrentCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>Wählt die Oberflächensprache nach der Betriebssystemsprache.</summary>
    public static string SystemLanguage()
    {
        var name = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Unlike Load, which defaults to German, an unsupported system language gives English.
        return Supported.Contains(name) ? name : "en";
    }
}
