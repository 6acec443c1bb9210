/*
 * Reads lamedb text in the /3/, /4/ or /5/ format into a transponder map and a service list, and
 * writes renames and deletions back into the original text. Parse picks a reader by the header
 * line. Both readers fill Transponders before or while reading services, and AddService takes each
 * service's position from that map, so a service whose transponder has not been read yet gets an
 * empty position. Applying works on the raw text on its own: it rebuilds the same ServiceKey from
 * each service line and copies every other line unchanged.
 */
using System.Globalization;

namespace Bouquetier.Core;

/// <summary>
/// Einlesen und Zurückschreiben einer lamedb-Datei. Entspricht <c>_lamedb_decode</c>
/// und <c>_lamedb_encode</c> aus fav2bouquet.sh.
/// </summary>
public sealed class LameDb
{
    /// <summary>
    /// Keyed by TpKey; a later transponder with the same key replaces the earlier one.
    /// </summary>
    public Dictionary<string, Transponder> Transponders { get; } = new();
    /// <summary>
    /// Kept in file order; duplicate keys are not merged.
    /// </summary>
    public List<Service> Services { get; } = new();

    /// <summary>
    /// Formats the numbers in decimal, e.g. ns 0xC00000, tsid 1, onid 0x85 gives "12582912:1:133".
    /// </summary>
    public static string TpKey(uint ns, uint tsid, uint onid) => $"{ns}:{tsid}:{onid}";

    public static LameDb Parse(string text)
    {
        // The /5/ check runs first; any other header, including empty text, throws.
        if (text.StartsWith("eDVB services /5/")) return ParseV5(text);
        if (text.StartsWith("eDVB services /4/") || text.StartsWith("eDVB services /3/")) return ParseV4(text);
        throw new LameDbFormatException();
    }

    /// <summary>lamedb-Felder stehen im Hexadezimalformat; ungültige Felder werden
    /// wie bei sscanf(&quot;%x&quot;) zu 0.</summary>
    internal static uint Hex(string s)
        => uint.TryParse(s.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Used for the service type field; callers pass 1 as the value for unparsable text.
    /// </summary>
    private static uint Dec(string s, uint fallback)
        => uint.TryParse(s, out var v) ? v : fallback;

    /// <summary>Zerlegt in Zeilen und entfernt ein CR am Zeilenende (CR LF).</summary>
    internal static string[] Lines(string text) => [.. text.Split('\n').Select(l => l.TrimEnd('\r'))];

    /// <summary>
    /// A service counts as encrypted when any comma-separated field starts with "C:".
    /// </summary>
    private static bool IsEncrypted(string line) => line.Split(',').Any(f => f.StartsWith("C:"));

    /// <summary>
    /// Returns the text after "p:" of the first such field, e.g. "p:ORF,c:0" gives "ORF", or ""
    /// when there is none.
    /// </summary>
    private static string ProviderOf(string line) =>
        line.Split(',').FirstOrDefault(f => f.StartsWith("p:"))?[2..] ?? "";

    /// <summary>
    /// Doubled separators produce no empty fields, so "a::b" yields two fields.
    /// </summary>
    private static string[] NonEmptySplit(string s, char sep)
        => s.Split(sep, StringSplitOptions.RemoveEmptyEntries);

    private static LameDb ParseV4(string text)
    {
        var db = new LameDb();
        var lines = Lines(text);
        var i = 0;
        while (i < lines.Length && lines[i] != "transponders") i++;
        // Steps past the "transponders" line; if it is missing, i already exceeds the array and
        // neither loop runs.
        i++;
        while (i < lines.Length && lines[i] != "end")
        {
            var f = NonEmptySplit(lines[i], ':');
            // A transponder block is three lines: key line "ns:tsid:onid", parameter line and
            // separator. The trimmed parameter line is stored as the position.
            if (f.Length >= 3 && i + 1 < lines.Length)
            {
                var tp = new Transponder(Hex(f[0]), Hex(f[1]), Hex(f[2]), lines[i + 1].Trim());
                db.Transponders[TpKey(tp.Ns, tp.Tsid, tp.Onid)] = tp;
                i += 3;
            }
            else i++;
        }

        while (i < lines.Length && lines[i] != "services") i++;
        i++;
        // A service block is a key line "sid:ns:tsid:onid:type:…", a name line and a
        // provider/flags line, so two more lines must exist.
        while (i + 2 < lines.Length && lines[i] != "end")
        {
            var f = NonEmptySplit(lines[i], ':');
            if (f.Length >= 6)
                db.AddService(Hex(f[0]), Hex(f[1]), Hex(f[2]), Hex(f[3]), Dec(f[4], 1),
                    lines[i + 1], ProviderOf(lines[i + 2]), IsEncrypted(lines[i + 2]));
            // Advances a whole block even when the key line has fewer than six fields.
            i += 3;
        }
        return db;
    }

    private static LameDb ParseV5(string text)
    {
        var db = new LameDb();
        foreach (var raw in Lines(text))
        {
            if (raw.StartsWith("t:"))
            {
                var comma = raw.IndexOf(',');
                if (comma < 0) continue;
                var f = NonEmptySplit(raw[2..comma], ':');
                if (f.Length < 3) continue;
                // The position is the text after the first comma; a second character ':' becomes a
                // space, e.g. "s:11362000:…" becomes "s 11362000:…".
                var pos = raw[(comma + 1)..];
                if (pos.Length > 1 && pos[1] == ':') pos = pos[0] + " " + pos[2..];
                var tp = new Transponder(Hex(f[0]), Hex(f[1]), Hex(f[2]), pos);
                db.Transponders[TpKey(tp.Ns, tp.Tsid, tp.Onid)] = tp;
            }
            else if (raw.StartsWith("s:") && SplitV5Service(raw) is var (f, nameOpen, nameClose))
            {
                // The name is taken verbatim between the quotes, and the provider and encryption
                // come from the text after the closing quote.
                db.AddService(Hex(f[0]), Hex(f[1]), Hex(f[2]), Hex(f[3]), Dec(f[4], 1),
                    raw[(nameOpen + 1)..nameClose], ProviderOf(raw[(nameClose + 1)..]),
                    IsEncrypted(raw[(nameClose + 1)..]));
            }
        }
        return db;
    }

    /// <summary>Trennt eine /5/-Zeile am ersten „&quot;“ und am folgenden „&quot;“,
    /// damit ein Sendername ein Komma enthalten darf.</summary>
    private static (string[] Fields, int NameOpen, int NameClose)? SplitV5Service(string line)
    {
        var open = line.IndexOf('"');
        if (open < 3) return null;
        var close = line.IndexOf('"', open + 1);
        if (close < 0) return null;
        // Skips "s:" and the character before the opening quote, e.g. "s:1:c00000:3:85:1:0,\"X\""
        // splits only "1:c00000:3:85:1:0".
        var fields = NonEmptySplit(line[2..(open - 1)], ':');
        return fields.Length < 5 ? null : (fields, open, close);
    }

    /// <summary>Der mutmaßliche Sendername ist gebräuchlicher UTF-8-Mojibake, ohne
    /// explizite Quelldaten aber nicht eindeutig — hier wird entschieden.</summary>
    private void AddService(uint sid, uint ns, uint tsid, uint onid, uint type, string name,
        string provider, bool encrypted)
    {
        // A missing transponder leaves tp null, giving an empty position.
        Transponders.TryGetValue(TpKey(ns, tsid, onid), out var tp);
        // ServiceKey takes sid, tsid, onid, ns, which differs from the file order
        // sid:ns:tsid:onid.
        Services.Add(new Service(new ServiceKey(sid, tsid, onid, ns), type, TextRepair.Fix(name),
            TextRepair.Fix(provider), tp?.Position ?? "", encrypted));
    }

    /// <summary>Wendet Umbenennungen/Löschungen auf den Originaltext an. Nur Zeilen,
    /// deren Schlüssel mit den Editierungen übereinstimmen, werden verändert.</summary>
    public static string Applying(IReadOnlyDictionary<ServiceKey, ServiceEdit> edits, string text)
    {
        if (edits.Count == 0) return text;
        // Splits only on '\n', so each line keeps its '\r' and joining with '\n' restores CR LF
        // endings.
        var lines = text.Split('\n');
        var output = new List<string>(lines.Length);

        if (text.StartsWith("eDVB services /5/"))
        {
            foreach (var raw in lines)
            {
                if (raw.StartsWith("s:") && SplitV5Service(raw) is var (f, open, close))
                {
                    // Field 1 holds the namespace; the key is rebuilt in the same order AddService
                    // uses so that it matches.
                    var key = new ServiceKey(Hex(f[0]), Hex(f[2]), Hex(f[3]), Hex(f[1]));
                    // Delete drops the line. Any other kind replaces the text between the quotes;
                    // double quotes become apostrophes so that the name still ends at the closing
                    // quote.
                    if (!edits.TryGetValue(key, out var edit)) output.Add(raw);
                    else if (edit.Kind != ServiceEditKind.Delete)
                        output.Add(raw[..(open + 1)] + edit.NewName.Replace('"', '\'') + raw[close..]);
                    continue;
                }
                output.Add(raw);
            }
            return string.Join('\n', output);
        }

        var i = 0;
        var inServices = false;
        while (i < lines.Length)
        {
            var raw = lines[i];
            if (!inServices)
            {
                // Everything up to and including the "services" line is copied verbatim.
                output.Add(raw);
                if (raw.TrimEnd('\r') == "services") inServices = true;
                i++;
                continue;
            }
            var f = NonEmptySplit(raw, ':');
            if (raw.TrimEnd('\r') != "end" && f.Length >= 6 && i + 2 < lines.Length)
            {
                var key = new ServiceKey(Hex(f[0]), Hex(f[2]), Hex(f[3]), Hex(f[1]));
                // No edit copies all three lines. Rename swaps only the name line and keeps its
                // CR. Any other kind writes nothing, which drops the block.
                if (!edits.TryGetValue(key, out var edit))
                    output.AddRange([raw, lines[i + 1], lines[i + 2]]);
                else if (edit.Kind == ServiceEditKind.Rename)
                    output.AddRange([raw, edit.NewName + (lines[i + 1].EndsWith('\r') ? "\r" : ""), lines[i + 2]]);
                i += 3;
                continue;
            }
            // "end" closes the section, so later lines are copied as they are; lines that are not
            // a full block are copied one at a time.
            if (raw.TrimEnd('\r') == "end") inServices = false;
            output.Add(raw);
            i++;
        }
        return string.Join('\n', output);
    }
}
