using System.Text;
using Bouquetier.Core;
using Renci.SshNet;

namespace Bouquetier.Box;

/// <summary>
/// Eine Shell-Sitzung zur Box: über SSH ein Shell-Kanal, sonst Telnet mit Anmeldung.
/// Reine Text-Durchleitung: das Terminalverhalten (Echo, Eingabezeile, Farben) macht die Gegenseite selbst.
/// </summary>
public sealed class TerminalSession : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private TelnetRunner? _telnet;
    private SshClient? _ssh;
    private ShellStream? _shell;
    /// <summary>
    /// 0 while open and 1 once Close or Dispose has run. The Interlocked exchange lets exactly one
    /// of them tear down, and only Close raises Closed.
    /// </summary>
    private int _closed;
    private string _loginText = "";

    /// <summary>Ob die Sitzung über SSH läuft — davon hängt das Zeilenende ab.</summary>
    public bool ViaSsh { get; }

    /// <summary>Gelieferte Terminalbytes — immer vom Hintergrund-Thread; der Oberflächen-Rand marshallt.</summary>
    public event Action<byte[]>? Output;

    /// <summary>Fehler-Text bei erzwungenem Ende, `null` bei sauberem.</summary>
    public event Action<string?>? Closed;

    private TerminalSession(bool viaSsh) => ViaSsh = viaSsh;

    public static async Task<TerminalSession> Open(BoxConnection connection, CancellationToken ct = default)
    {
        var session = new TerminalSession(connection.Profile.CommandViaSsh);
        try
        {
            if (session.ViaSsh)
            {
                // Direkter SSH-Shell-Kanal — kein Umweg über Telnet.
                (session._ssh, session._shell) = await new SshRunner(connection).OpenShell(ct);
            }
            else
            {
                // Telnet mit Anmelde-Dialog; die letzte Zeile der Anmeldung geht beim Start voran.
                session._telnet = new TelnetRunner(connection);
                session._loginText = await session._telnet.Login(ct);
            }
        }
        catch
        {
            // Frees a half-opened SSH client or Telnet runner before the exception reaches the
            // caller.
            session.Dispose();
            throw;
        }
        return session;
    }

    /// <summary>Startet das Mitlesen im Hintergrund — erst aufrufen, wenn die Ereignisse verbunden sind.</summary>
    public void Start()
    {
        if (_shell is { } shell)
        {
            _ = Task.Run(async () =>
            {
                var buffer = new byte[65536];
                try
                {
                    while (!_cts.IsCancellationRequested)
                    {
                        var read = await shell.ReadAsync(buffer, _cts.Token);
                        if (read == 0) break;
                        // The range copies the bytes, so handlers may keep the array while the
                        // buffer is reused.
                        Output?.Invoke(buffer[..read]);
                    }
                    Close(null);
                }
                catch (Exception e)
                {
                    // A failure caused by cancellation counts as a clean end, so a deliberate
                    // shutdown reports no error.
                    Close(_cts.IsCancellationRequested ? null : e.Message);
                }
            }, CancellationToken.None);
        }
        else if (_telnet is { } telnet)
        {
            // Raised on the thread that calls Start, before the reader task begins.
            if (_loginText.Length > 0)
                Output?.Invoke(Encoding.UTF8.GetBytes(LastLine(_loginText)));
            _ = Task.Run(async () =>
            {
                try { await telnet.Pump(d => Output?.Invoke(d), _cts.Token); Close(null); }
                catch (Exception e) { Close(_cts.IsCancellationRequested ? null : e.Message); }
            }, CancellationToken.None);
        }
    }

    private static string LastLine(string text)
    {
        // Trailing newlines are ignored while searching but kept in the result. "motd\nroot@box:~#
        // " gives "root@box:~# ", "a\nb\n" gives "b\n", and text without a newline comes back
        // whole.
        var i = text.TrimEnd('\n').LastIndexOf('\n');
        return i < 0 ? text : text[(i + 1)..];
    }

    /// <summary>Eine Zeile (+ Zeilenende je Kanal).</summary>
    public void SendLine(string line) => Write(line + (ViaSsh ? "\n" : "\r\n"));

    /// <summary>Unterbricht die laufende Ausgabe — Strg-C.</summary>
    public void Interrupt() => Write("\x03");

    /// <summary>
    /// A failed write closes the session with the exception message as the reason.
    /// </summary>
    public void Write(string text)
    {
        try
        {
            if (_shell is { } shell) { shell.Write(text); shell.Flush(); }
            else _telnet?.Write(text);
        }
        catch (Exception e)
        {
            Close(e.Message);
        }
    }

    private void Close(string? error)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        // Cancel comes before Release so the reader sees cancellation and reports no error from
        // the disposed stream.
        _cts.Cancel();
        Release();
        Closed?.Invoke(error);
    }

    private void Release()
    {
        try { _shell?.Dispose(); } catch { }
        try { _ssh?.Dispose(); } catch { }
        _telnet?.Dispose();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _cts.Cancel();
        Release();
    }
}

/// <summary>
/// Das steuerbare Terminal zur Box: getrennt / wird verbunden / verbunden, mit dem
/// <see cref="TerminalBuffer"/> und der Tab-Ergänzung über die Shell der Box.
/// </summary>
public sealed class TerminalController
{
    /// <summary>
    /// The query sends these split as __BQ""S__ and __BQ""E__. Changing a marker means changing
    /// that command string too.
    /// </summary>
    private const string StartMarker = "__BQS__";
    private const string EndMarker = "__BQE__";

    public enum Status { Disconnected, Connecting, Connected }
    public Status State { get; private set; } = Status.Disconnected;
    /// <summary>`user@host (SSH|Telnet)` der aktiven Sitzung — sonst leer.</summary>
    public string ConnectedTo { get; private set; } = "";
    /// <summary>Öffnung per SSH-Shell-Kanal statt Telnet (Box-Profil `CommandViaSsh`).</summary>
    public bool ViaSsh { get; private set; }
    public event Action? Changed;

    private readonly object _lock = new();
    private readonly TerminalBuffer _buffer = new();
    private TerminalSession? _session;
    /// <summary>
    /// Raised on every Connect and Disconnect. Output and close events carry the value they were
    /// attached with and are dropped once it differs.
    /// </summary>
    private int _generation;
    private List<byte>? _capture;
    private Action<List<string>?>? _captureDone;
    /// <summary>
    /// Counts completion requests so that a timeout from an earlier request never ends a later
    /// capture.
    /// </summary>
    private int _captureToken;
    /// <summary>
    /// Set after a completion answer until the prompt returns or the deadline passes. Meanwhile
    /// output is dropped rather than shown.
    /// </summary>
    private DateTime? _swallowPromptUntil;

    /// <summary>Wartezeit auf die Tab-Antwort der Box.</summary>
    public TimeSpan CompletionTimeout { get; init; } = TimeSpan.FromSeconds(3);
    public string Text { get { lock (_lock) return _buffer.Text; } }

    public async Task Connect(BoxConnection connection)
    {
        int gen;
        lock (_lock)
        {
            if (State != Status.Disconnected) return;
            var host = connection.Host.Trim();
            if (host.Length == 0)
            {
                _buffer.AppendNote(Loc.T("Keine Box eingestellt (Einstellungen → Box)."));
                // -1 means no attempt was made. Changed still fires so the note appears.
                gen = -1;
            }
            else
            {
                gen = ++_generation;
                ViaSsh = connection.Profile.CommandViaSsh;
                State = Status.Connecting;
                ConnectedTo = $"{connection.Profile.User.Trim()}@{host} ({(ViaSsh ? "SSH" : "Telnet")})";
                _buffer.AppendNote(Loc.F("――― Verbinde mit %@ …", ConnectedTo));
            }
        }
        if (gen >= 0) BoxLog.Shared.Info("Terminal", "Verbinde mit " + ConnectedTo);
        Changed?.Invoke();
        if (gen < 0) return;

        try
        {
            var session = await TerminalSession.Open(connection);
            lock (_lock)
            {
                // A Disconnect during the open bumped the generation. The late session is thrown
                // away without its events ever being wired.
                if (gen != _generation)
                {
                    session.Dispose();
                    return;
                }
                _session = session;
                State = Status.Connected;
            }
            // Handlers are attached before Start because Start emits the Telnet login line at
            // once.
            session.Output += d => Received(d, gen);
            session.Closed += e => OnClosed(e, gen);
            session.Start();
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            OnClosed(e.Message, gen);
        }
    }

    private void Received(byte[] data, int gen)
    {
        Action? captured = null;
        lock (_lock)
        {
            if (gen != _generation) return;
            if (_capture is not null)
            {
                // While a capture runs, nothing reaches the buffer. Captured returns null until
                // both markers have arrived.
                captured = Captured(data);
                if (captured is null) return;
            }
            else if (_swallowPromptUntil is { } until)
            {
                // Each chunk clears the deadline and re-arms it only while the deadline holds and
                // no prompt has shown. The chunk that carries the prompt is dropped too, so the
                // prompt already in the buffer stays the current line.
                _swallowPromptUntil = null;
                // Nachlauf der Ergänzungsabfrage bis zur nächsten Eingabeaufforderung verschlucken, längstens bis zur Frist.
                if (DateTime.UtcNow >= until) _buffer.Append(data);
                else { if (!TabCompletion.EndsWithPrompt(Plain(data))) _swallowPromptUntil = until; return; }
            }
            else _buffer.Append(data);
        }
        // Runs outside the lock so completion code and UI handlers can call back into the
        // controller.
        captured?.Invoke();
        Changed?.Invoke();
    }

    private static string Plain(byte[] data)
    {
        var b = new TerminalBuffer();
        b.Append(data);
        return b.Text;
    }

    /// <summary>Sammelt die Tab-Antwort; liefert den Abschluss, sobald der End-Marker da ist.</summary>
    private Action? Captured(byte[] data)
    {
        _capture!.AddRange(data);
        // The whole capture is rendered again on every chunk so that a marker split across two
        // chunks is still found.
        var text = Plain([.._capture]);
        var start = text.IndexOf(StartMarker, StringComparison.Ordinal);
        if (start < 0) return null;
        var end = text.IndexOf(EndMarker, start + StartMarker.Length, StringComparison.Ordinal);
        if (end < 0) return null;
        // Both CR and LF split the answer, so "\r\nls\r\nlsof\r\n" between the markers gives
        // ["ls", "lsof"].
        var items = text[(start + StartMarker.Length)..end]
            .Split('\n', '\r').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var done = _captureDone;
        _capture = null;
        _captureDone = null;
        // Folgt die Eingabeaufforderung noch nicht, den Rest kurz verschlucken statt ihn halb im Schirm zu lassen.
        if (!TabCompletion.EndsWithPrompt(text[(end + EndMarker.Length)..]))
            _swallowPromptUntil = DateTime.UtcNow.AddSeconds(1.5);
        return () => done?.Invoke(items);
    }

    /// <summary>Ergänzt die Zeile im Ziel — <c>null</c>, wenn nichts geht (etwa Befehlsausgabe läuft).</summary>
    public Task<TabCompletion.Result?> Complete(string line)
    {
        // Continuations run asynchronously so awaiting code never runs on the reader thread that
        // completes the task.
        var tcs = new TaskCompletionSource<TabCompletion.Result?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var word = TabCompletion.Split(line);
        TerminalSession session;
        int token;
        lock (_lock)
        {
            // Refused when not connected, while another completion is pending, or while a command
            // still runs (the last line is no prompt).
            if (State != Status.Connected || _session is null || _capture is not null
                || !TabCompletion.EndsWithPrompt(_buffer.Text))
                return Task.FromResult<TabCompletion.Result?>(null);
            session = _session;
            token = ++_captureToken;
            _capture = [];
            // For the command word, the shell's answer is extended by the built-ins.
            _captureDone = items => tcs.TrySetResult(items is null ? null
                : TabCompletion.Apply(line, word.IsCommand ? items.Concat(TabCompletion.Builtins) : items));
        }
        // Die Marker sind im Befehl durch leere Anführungszeichen getrennt, damit das Echo der Eingabe nicht als Antwort zählt.
        session.SendLine("echo __BQ\"\"S__; " + TabCompletion.Query(word) + "; echo __BQ\"\"E__");
        // After CompletionTimeout the collected bytes go to the screen so no output is lost, and
        // the result is null. The token check leaves a newer request alone.
        _ = Task.Delay(CompletionTimeout).ContinueWith(_ =>
        {
            Action<List<string>?>? done = null;
            lock (_lock)
            {
                if (_captureToken != token || _capture is null) return;
                _buffer.Append(_capture.ToArray());
                _capture = null;
                done = _captureDone;
                _captureDone = null;
            }
            done?.Invoke(null);
            Changed?.Invoke();
        }, TaskScheduler.Default);
        return tcs.Task;
    }

    public void ShowCompletions(IReadOnlyList<string> list)
    {
        lock (_lock)
        {
            var text = _buffer.Text;
            // The last line, normally the prompt with the typed input, is repeated below the list.
            // Without a newline the whole text counts.
            var prompt = text[(text.LastIndexOf('\n') + 1)..];
            _buffer.Append("\n" + TabCompletion.Columns(list) + "\n" + prompt);
        }
        Changed?.Invoke();
    }

    public void SendLine(string line) => Session()?.SendLine(line);

    /// <summary>Unterbricht die laufende Ausgabe — Strg-C.</summary>
    public void Interrupt() => Session()?.Interrupt();

    private TerminalSession? Session()
    {
        lock (_lock) return State == Status.Connected ? _session : null;
    }

    private void OnClosed(string? error, int gen)
    {
        Action<List<string>?>? pending;
        lock (_lock)
        {
            // Stale generations and a second close report nothing, so each session leaves one end
            // note.
            if (gen != _generation || State == Status.Disconnected) return;
            State = Status.Disconnected;
            _session = null;
            pending = _captureDone;
            _capture = null;
            _captureDone = null;
            _swallowPromptUntil = null;
            _buffer.AppendNote(error == null
                ? Loc.T("――― Verbindung beendet.")
                : Loc.F("――― Verbindung beendet: %@", error));
        }
        if (error == null) BoxLog.Shared.Info("Terminal", "Verbindung beendet");
        else BoxLog.Shared.Error("Terminal", "Verbindung beendet: " + error);
        // A pending completion resolves to null instead of waiting for its timeout.
        pending?.Invoke(null);
        Changed?.Invoke();
    }

    /// <summary>Beendet die Sitzung.</summary>
    public void Disconnect()
    {
        TerminalSession? session;
        int gen;
        lock (_lock)
        {
            if (State == Status.Disconnected) return;
            session = _session;
            gen = _generation;
        }
        // Runs with the still current generation, so the end note and the Disconnected state are
        // written here.
        OnClosed(null, gen);
        lock (_lock) _generation++; // der über `Closed` folgende OnClosed-Abruf wird geschluckt
        // Disposed after the state change. TerminalSession.Dispose raises no Closed.
        session?.Dispose();
    }

    public void Clear()
    {
        lock (_lock) _buffer.Clear();
        Changed?.Invoke();
    }
}

/// <summary>
/// Erkennt, ob die letzte Zeile der Ausgabe mit einer Passwortabfrage endet.
/// </summary>
public static partial class PasswordPrompt
{
    /// <summary>
    /// Only the unfinished last line counts, with spaces and tabs trimmed. "Password: " and "[sudo]
    /// password for root:" match. "Password: ok" and "Password:\n" do not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        // Etwa `Password:` oder `[sudo] password for user:`.
        @"(passwor[dt]|passphrase)[^:]*:$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex Pattern();

    /// <summary>
    /// Stellt fest, ob der Zeilenrest (ohne abgeschlossene Zeilen) mit einer
    /// Passwortabfrage endet.
    /// </summary>
    public static bool Check(string text) =>
        Pattern().IsMatch(text[(text.LastIndexOf('\n') + 1)..].Trim(' ', '\t'));
}
