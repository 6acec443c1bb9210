using System.Text;

namespace Bouquetier.Box;

/// <summary>
/// Der Text des Terminals: UTF-8 der Box (auch über Blockgrenzen hinweg), ohne VT/ANSI-
/// Steuersequenzen; Wagenrücklauf und Rückschritt wirken wie in einer Terminalzeile.
/// </summary>
public sealed class TerminalBuffer
{
    private readonly StringBuilder _done = new();
    private readonly StringBuilder _line = new();
    private readonly StringBuilder _csi = new();
    private Decoder _utf8 = Encoding.UTF8.GetDecoder();
    private int _col;
    /// <summary>0 Text, 1 nach ESC, 2 in CSI, 3 in OSC, 4 ein Zeichen überspringen.</summary>
    private int _esc;

    public string Text => _done.ToString() + _line;

    public void Append(byte[] data)
    {
        var chars = new char[_utf8.GetCharCount(data, 0, data.Length)];
        Append(new string(chars, 0, _utf8.GetChars(data, 0, data.Length, chars, 0)));
    }

    public void Append(string text)
    {
        foreach (var c in text)
        {
            switch (_esc)
            {
                case 1:
                    _esc = c switch { '[' => 2, ']' => 3, '(' or ')' or '#' => 4, _ => 0 };
                    _csi.Clear();
                    continue;
                case 2:
                    if (c is < '@' or > '~') { _csi.Append(c); continue; }
                    _esc = 0;
                    // Löschen bis Zeilenende (ESC [ K), womit Shells ihre Zeile neu zeichnen.
                    if (c == 'K' && _csi.ToString() is "" or "0")
                        _line.Length = Math.Min(_line.Length, _col);
                    continue;
                case 3:
                    if (c == '\a') _esc = 0;
                    else if (c == '\x1b') _esc = 1;
                    continue;
                case 4:
                    _esc = 0;
                    continue;
            }
            switch (c)
            {
                case '\x1b': _esc = 1; break;
                case '\r': _col = 0; break;
                case '\n': NewLine(); break;
                case '\b': _col = Math.Max(0, _col - 1); break;
                case < ' ' and not '\t': break;
                default:
                    if (_col < _line.Length) _line[_col] = c;
                    else _line.Append(c);
                    _col++;
                    break;
            }
        }
    }

    /// <summary>Ein Hinweis auf eigener Zeile.</summary>
    public void AppendNote(string note)
    {
        if (_line.Length > 0) NewLine();
        _done.Append(note).Append('\n');
    }

    public void Clear()
    {
        _done.Clear();
        _line.Clear();
        _col = 0;
        _esc = 0;
        _utf8 = Encoding.UTF8.GetDecoder();
    }

    private void NewLine()
    {
        _done.Append(_line).Append('\n');
        _line.Clear();
        _col = 0;
    }
}
