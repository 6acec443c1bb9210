using System.Text;

namespace Bouquetier.Core;

/// <summary>
/// Reparatur von UTF-8-Text, der als Einzelbyte-Text gelesen wurde und darum je Zeichen
/// als zwei oder mehr Zeichen erscheint (Mojibake).
///
/// Gelingt die Umkehr nicht ohne Fehler, ist die Stelle nicht als UTF-8
/// durchgelaufen und der Text bleibt wie er ist.
/// </summary>
public static class TextRepair
{
    /// <summary>Strenges UTF-8: ungültige Bytefolgen werfen.</summary>
    private static readonly Encoding Utf8Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <remarks>Erst Windows-1252 aus dem .NET-Codepage-Provider, dann ISO-8859-1.</remarks>
    private static readonly Encoding[] Legacy;

    static TextRepair()
    {
        // GetEncoding(1252) fails on .NET unless this provider is registered first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // With exception fallbacks an unmappable character throws instead of turning into '?'. The
        // Undo attempt then fails rather than produce wrong bytes.
        Legacy = [Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
                  Encoding.GetEncoding("iso-8859-1", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)];
    }

    /// <summary>
    /// Macht Mojibake rückgängig, also eine UTF-8-Sequenz, die als Einzelbytezeichen
    /// liegt: C3 A5 C5 BD → «Ã¥Å½». Bis zu drei Durchgänge, solange sich etwas ändert.
    /// Was UTF-8 nicht bildet, bleibt unverändert.
    /// </summary>
    public static string Fix(string s)
    {
        string cur = s;
        for (int i = 0; i < 3; i++)
        {
            // Without one of these lead characters a pass is skipped. A sequence such as one
            // starting with Å alone is not repaired.
            if (cur.IndexOfAny(['Â', 'Ã', 'â']) < 0) break;
            // Up to three passes undo text that was mis-decoded more than once. Passing stops at
            // the first failure or unchanged result.
            if (Undo(cur) is string r && r != cur) cur = r;
            else break;
        }
        return cur;
    }

    /// <summary>
    /// Eine Umkehr: Text in einer der Einzelbyte-Kodierungen zurück in Bytes und als UTF-8
    /// lesen. Nichts, wenn keine Kodierung das erlaubt.
    /// </summary>
    private static string? Undo(string s)
    {
        foreach (var legacy in Legacy)
        {
            // The strict decoder throws on invalid UTF-8, so ordinary Latin-1 text like "é" stays
            // unchanged.
            try { return Utf8Strict.GetString(legacy.GetBytes(s)); }
            catch (Exception ex) when (ex is EncoderFallbackException or DecoderFallbackException or ArgumentException)
            { continue; }
        }
        return null;
    }

    /// <summary>Repariert zeilenweise. Liefert den Inhalt mit der Anzahl der geänderten Zeilen.</summary>
    public static (string Content, int Count) FixFile(string text)
    {
        int count = 0;
        var lines = text.Split('\n').Select(line =>
        {
            var f = Fix(line);
            if (f != line) count++;
            return f;
        });
        // Join runs before count is read, because the Select is lazy. Taking count first would
        // always give 0. Split on '\n' keeps '\r', so line endings survive.
        return (string.Join('\n', lines), count);
    }
}
