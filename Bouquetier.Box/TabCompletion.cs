namespace Bouquetier.Box;

/// <summary>
/// Tab-Ergänzung über die Shell der Box (busybox ash): das Wort unter dem Cursor, die Abfrage
/// der Kandidaten und was daraus für die Eingabezeile folgt.
/// </summary>
public static class TabCompletion
{
    /// <summary>Das zu ergänzende Wort; <c>IsCommand</c>, wenn es an der Stelle des Befehls steht.</summary>
    public sealed record Word(string Text, bool IsCommand);

    /// <summary>Die neue Zeile und, wenn sie nicht eindeutig wird, die Kandidaten zum Anzeigen.</summary>
    public sealed record Result(string Line, List<string> List);

    /// <summary>Eingebaute Befehle der Shell, die auf keinem PATH liegen.</summary>
    public static readonly IReadOnlyList<string> Builtins =
    [
        "alias", "bg", "break", "cd", "command", "continue", "echo", "eval", "exec", "exit", "export",
        "false", "fg", "hash", "history", "jobs", "kill", "local", "printf", "pwd", "read", "return",
        "set", "shift", "source", "test", "trap", "true", "type", "ulimit", "umask", "unalias", "unset", "wait",
    ];

    public static Word Split(string line)
    {
        var start = line.LastIndexOfAny([' ', '\t']) + 1;
        var before = line[..start].TrimEnd();
        // Am Zeilenanfang und nach ; | & ( beginnt ein neuer Befehl.
        return new Word(line[start..], before.Length == 0 || before[^1] is ';' or '|' or '&' or '(');
    }

    /// <summary>
    /// Der Shell-Befehl, der die Kandidaten zeilenweise ausgibt: ausführbare Dateien auf dem PATH
    /// für das Befehlswort, sonst Dateien und Ordner (Ordner mit „/“ am Ende).
    /// </summary>
    public static string Query(Word word)
    {
        var quoted = "'" + word.Text.Replace("'", "'\\''") + "'";
        return word.IsCommand
            ? $"(IFS=:; for d in $PATH; do for f in \"$d\"/{quoted}*; do [ -x \"$f\" ] && [ ! -d \"$f\" ] && echo \"${{f##*/}}\"; done; done)"
            : $"(for f in {quoted}*; do if [ -d \"$f\" ]; then echo \"$f/\"; elif [ -e \"$f\" ]; then echo \"$f\"; fi; done)";
    }

    /// <summary>
    /// Ein passender Kandidat vervollständigt das Wort, mehrere verlängern es bis zu ihrem
    /// gemeinsamen Anfang; geht das nicht, kommen sie als Liste zurück.
    /// </summary>
    public static Result Apply(string line, IEnumerable<string> items)
    {
        var word = Split(line).Text;
        var head = line[..^word.Length];
        var all = items.Where(i => i.StartsWith(word, StringComparison.Ordinal)).Distinct().Order(StringComparer.Ordinal).ToList();
        if (all.Count == 0) return new(line, []);
        if (all.Count == 1) return new(head + all[0] + (all[0].EndsWith('/') ? "" : " "), []);
        var prefix = all.Aggregate((a, b) => a[..a.Zip(b).TakeWhile(p => p.First == p.Second).Count()]);
        if (prefix.Length > word.Length) return new(head + prefix, []);
        // In der Liste steht nur der letzte Teil eines Pfads.
        return new(line, [.. all.Select(i => i[(i.TrimEnd('/').LastIndexOf('/') + 1)..])]);
    }

    /// <summary>Die Kandidaten spaltenweise wie bei ls, für 80 Zeichen Breite.</summary>
    public static string Columns(IReadOnlyList<string> list)
    {
        if (list.Count == 0) return "";
        var width = list.Max(s => s.Length) + 2;
        var columns = Math.Max(1, 80 / width);
        var rows = (list.Count + columns - 1) / columns;
        return string.Join('\n', Enumerable.Range(0, rows).Select(r => string.Concat(
            Enumerable.Range(0, columns).Select(c => r + c * rows).Where(i => i < list.Count)
                      .Select(i => list[i].PadRight(width))).TrimEnd()));
    }

    /// <summary>Die letzte Zeile ist eine Eingabeaufforderung der Shell (endet auf #, $ oder &gt;).</summary>
    public static bool EndsWithPrompt(string text)
    {
        var last = text[(text.LastIndexOf('\n') + 1)..].TrimEnd(' ');
        return last.Length > 0 && last[^1] is '#' or '$' or '>';
    }
}
