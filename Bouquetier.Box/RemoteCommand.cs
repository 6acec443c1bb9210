using System.Diagnostics;
using System.Net.Sockets;
using Bouquetier.Core;

namespace Bouquetier.Box;

/// <summary>
/// Das Kommando-Fenster: führt einzelne Befehle auf der Box aus, je nach Profil über SSH oder Telnet.
/// </summary>
public static class RemoteCommand
{
    /// <summary>
    /// Vorgefertigte Befehle für das Kommando-Fenster.
    /// </summary>
    public static readonly IReadOnlyList<(string Title, string Command)> Presets =
    [
        ("Laufzeit und Last",        "uptime"),
        ("Freier Speicherplatz",     "df -h"),
        ("Arbeitsspeicher",          "free"),
        ("Image-Version",            "cat /etc/image-version 2>/dev/null || cat /etc/issue"),
        ("Enigma2 neu starten (init)", "init 4 && sleep 2 && init 3"),
        ("Bouquet-Dateien auflisten","ls -l /etc/enigma2/"),
        ("Passwort ändern",          "passwd"),
    ];

    /// <summary>
    /// Führt den Befehl über SSH oder Telnet aus, je nach Profil, und protokolliert Aufruf,
    /// Dauer und Fehler.
    /// </summary>
    public static async Task<string> Run(BoxConnection connection, string command, CancellationToken ct = default)
    {
        var profile = connection.Profile;
        string channel;
        string endpoint;
        if (!profile.CommandViaSsh)
        {
            endpoint = $"{connection.Host}:{profile.TelnetPort}";
            channel = "Telnet";
        }
        else
        {
            endpoint = $"{profile.User.Trim()}@{connection.Host}:{profile.SshPort}";
            channel = "SSH";
        }
        var log = BoxLog.Shared;

        // The full command text goes into the shared log.
        log.Info(channel, $"{endpoint} Befehl: {command}");
        var watch = Stopwatch.StartNew();
        try
        {
            var output = profile.CommandViaSsh
                ? await new SshRunner(connection).Run(command, ct)
                : await new TelnetRunner(connection).Run(command, ct);
            log.Ok(channel, $"fertig in {BoxLog.Seconds(watch)}, {output.Length} Zeichen Ausgabe");
            return output;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation bypasses this catch and is not logged. Other exceptions are rethrown
            // unchanged after logging.
            log.Error(channel, $"fehlgeschlagen nach {BoxLog.Seconds(watch)}: {exception.Message}");
            throw;
        }
    }
}

/// <summary>
/// Minimaler Telnet-Client (RFC 854) über einen TCP-Socket: meldet sich an, beantwortet
/// Optionsverhandlungen der Box und liest, bis ein Prompt oder die Marke kommt.
/// </summary>
public sealed class TelnetRunner : IDisposable
{
    /// <summary>
    /// This must equal what MarkerCommand prints once the shell drops the empty quotes. Clean also
    /// searches for the split form literally.
    /// </summary>
    private const string Marker = "__BQ_DONE__";

    // Prompts, an denen das Ende der Anmeldung erkannt wird.
    private static readonly string[] Prompts = ["# ", "$ ", "> "];

    private readonly BoxConnection connection;
    // Getrennt vom Marker in der Kommandozeile, sonst fände das Lesen den Marker schon im
    // Echo der Eingabe und wäre beendet, bevor das Kommando läuft.
    private const string MarkerCommand = "echo __BQ_\"\"DONE__";
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private readonly List<byte> _buffer = [];

    public TelnetRunner(BoxConnection connection) => this.connection = connection;

    /// <summary>Wie lange auf die Antwort eines Befehls gewartet wird.</summary>
    public TimeSpan CommandTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Wie lange auf Verbindung und jeden Schritt der Anmeldung gewartet wird.</summary>
    public TimeSpan StepTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Meldet sich an, führt den Befehl aus, wartet auf die Marke und gibt die bereinigte
    /// Ausgabe zurück.
    /// </summary>
    public async Task<string> Run(string command, CancellationToken ct = default)
    {
        // Run disposes the runner at the end, so an instance serves one Run only. Login and Pump
        // are for callers that keep the connection open.
        using var _ = this;
        await Login(ct);
        // With ';' the marker prints whether the command succeeds or fails. For example, "uptime"
        // is sent as uptime; echo __BQ_""DONE__ followed by CR LF.
        await Send($"{command}; {MarkerCommand}\r\n", ct);
        // The marker has no ':', so without anywhere it would have to end the text. The shell's
        // newline and prompt follow it, so it never would.
        var (output, _) = await Read([Marker], CommandTimeout, ct, anywhere: true);
        return Clean(output);
    }

    /// <summary>
    /// Meldet sich an und lässt die Verbindung offen. Zurück kommt, was bis zum ersten
    /// Prompt kam.
    /// </summary>
    public async Task<string> Login(CancellationToken ct = default)
    {
        // _tcp is set before connecting, so Dispose also closes a connection attempt that failed.
        var tcp = _tcp = new TcpClient();
        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(StepTimeout);
            await tcp.ConnectAsync(connection.Host, connection.Profile.TelnetPort, connectCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This is only reached on timeout. When the caller cancels, OperationCanceledException
            // propagates unchanged.
            throw new BoxException(Loc.T("Telnet: Zeitüberschreitung – keine Antwort von der Box."));
        }
        catch (SocketException exception)
        {
            throw new BoxException(exception.SocketErrorCode == SocketError.HostNotFound
                ? Loc.F("Telnet: Adresse %@ nicht gefunden.", connection.Host)
                : Loc.F("Telnet: Keine Verbindung zu Port %@. Ist Telnet auf der Box aktiviert?", connection.Profile.TelnetPort), exception);
        }
        _stream = tcp.GetStream();

        // "ogin:" covers both "login:" and "Login:". If a shell prompt comes first, both login
        // steps are skipped.
        var (buffer, matched) = await Read(Enumerable.Concat(["login: ", "ogin:", "assword:"], Prompts).ToArray(),
                                           StepTimeout, ct);
        if (matched.Contains("ogin"))
        {
            await Send(connection.Profile.User.Trim() + "\r\n", ct);
            (buffer, matched) = await Read(Enumerable.Concat(["assword:", "incorrect", "failed"], Prompts).ToArray(),
                                           StepTimeout, ct, atEnd: true);
        }
        // This step is also reached directly when the box asks only for a password.
        if (matched.Contains("assword"))
        {
            await Send(connection.Password + "\r\n", ct);
            (buffer, matched) = await Read(Enumerable.Concat(["incorrect", "failed", "ogin:"], Prompts).ToArray(),
                                           StepTimeout + TimeSpan.FromSeconds(5), ct, atEnd: true);
        }
        // Being asked for the login again after the password counts as a rejection.
        if (matched is "incorrect" or "failed" or "ogin:")
            throw new BoxException(Loc.T("Telnet: Anmeldung fehlgeschlagen. Benutzer und Passwort prüfen."));
        return buffer;
    }

    /// <summary>
    /// Reicht die Daten der Box an den Aufrufer weiter, bis die Verbindung endet oder
    /// abgebrochen wird.
    /// </summary>
    public async Task Pump(Action<byte[]> onOutput, CancellationToken ct)
    {
        // Bytes read after the login match belong to the output and are passed on first, so
        // nothing is lost between Login and Pump.
        if (_buffer.Count > 0)          // bereits gelesener Rest
        {
            onOutput([.. _buffer]);
            _buffer.Clear();
        }

        var chunk = new byte[64 * 1024];
        while (!ct.IsCancellationRequested)
        {
            int read;
            try { read = await _stream!.ReadAsync(chunk, ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                if (ct.IsCancellationRequested)
                    break;
                throw new BoxException(Loc.T("Telnet: Die Box hat die Verbindung getrennt."), exception);
            }
            // A read of 0 means the box closed the connection, which ends normally here rather
            // than as an error.
            if (read == 0)
                return;
            var text = await HandleIac(chunk[..read].ToArray(), ct);
            if (text.Length > 0)
                onOutput(text);
        }
    }

    /// <summary>Schreibt Text unverändert an die Box.</summary>
    public void Write(string text)
        => _stream?.Write(System.Text.Encoding.UTF8.GetBytes(text));

    public void Dispose() { _tcp?.Dispose(); _tcp = null; }

    private async Task Send(string text, CancellationToken ct)
        => await Send(System.Text.Encoding.UTF8.GetBytes(text), ct);

    private async Task Send(byte[] data, CancellationToken ct)
        => await _stream!.WriteAsync(data, ct);

    // --- Protokoll ---------------------------------------------------------

    /// <summary>
    /// Liest, bis ein Muster auftaucht. Rückgabe: alles bis inklusive dem Muster, und welches es war.
    /// Mit <paramref name="anywhere"/> wird jedes Muster überall im Text gesucht; sonst müssen
    /// Prompts ohne „:" am Ende stehen. Mit <paramref name="atEnd"/> müssen auch die übrigen Muster
    /// am Ende stehen (bis auf Zeilenumbrüche), so dass ein „Last login:" vor dem Prompt nicht zählt.
    /// </summary>
    private async Task<(string Buffer, string Matched)> Read(string[] patterns, TimeSpan timeout,
                                                             CancellationToken ct, bool anywhere = false, bool atEnd = false)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        var chunk = new byte[64 * 1024];
        while (true)
        {
            var text = System.Text.Encoding.UTF8.GetString([.. _buffer]);
            foreach (var pattern in patterns)
            {
                // Patterns with ':' and the failure words may match anywhere, with atEnd only at the
                // end but for trailing line breaks. Shell prompts must end the text, so
                // "root@box:~# " matches but a "# " inside output does not end the login.
                var literal = anywhere || pattern.Contains(':') || pattern is "incorrect" or "failed";
                var tail = literal ? text.TrimEnd() : text;
                var index = literal && !atEnd ? text.IndexOf(pattern, StringComparison.Ordinal)
                                    : (tail.EndsWith(pattern, StringComparison.Ordinal) ? tail.Length - pattern.Length : -1);
                if (index >= 0)
                {
                    var end = index + pattern.Length;
                    // What follows the match stays in _buffer for the next Read.
                    _buffer.Clear();
                    _buffer.AddRange(System.Text.Encoding.UTF8.GetBytes(text[end..]));
                    return (text[..end], pattern);
                }
            }

            int read;
            try { read = await _stream!.ReadAsync(chunk, cts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new BoxException(Loc.T("Telnet: Zeitüberschreitung – keine Antwort von der Box."));
            }
            catch (IOException exception)
            {
                throw new BoxException(Loc.T("Telnet: Die Box hat die Verbindung getrennt."), exception);
            }
            if (read == 0)
                throw new BoxException(Loc.T("Telnet: Die Box hat die Verbindung getrennt."));
            _buffer.AddRange(await HandleIac(chunk[..read].ToArray(), ct));
        }
    }

    /// <summary>
    /// Entfernt die IAC-Sequenzen aus den Daten und beantwortet Optionsanfragen: DO stets mit WONT,
    /// WILL für Echo und Suppress-Go-Ahead mit DO, sonst mit DONT.
    /// </summary>
    private async Task<byte[]> HandleIac(byte[] b, CancellationToken ct)
    {
        var output = new List<byte>(b.Length);
        var reply = new List<byte>();
        var i = 0;
        while (i < b.Length)
        {
            // An IAC as the last byte of a chunk is passed on as data.
            if (b[i] != 255 || i + 1 >= b.Length)   // kein IAC oder IAC am Ende – durchreichen
            {
                output.Add(b[i++]);
                continue;
            }
            switch (b[i + 1])
            {
                case 255:   // escaped 0xFF
                    output.Add(255);
                    i += 2;
                    break;
                // Without the option byte this falls through to default, which skips two bytes.
                case >= 251 and <= 254 when i + 2 < b.Length:   // WILL WONT DO DONT
                    var option = b[i + 2];
                    // DO is always refused, so the client offers no options. WILL is accepted only
                    // for ECHO (1) and SUPPRESS-GO-AHEAD (3). WONT and DONT get no reply.
                    if (b[i + 1] is 253) reply.AddRange(new byte[] { 255, 252, option }); // DO  → WONT
                    if (b[i + 1] is 251) reply.AddRange(new byte[] { 255, option is 1 or 3 ? (byte)253 : (byte)254, option }); // WILL → DO/DONT
                    i += 3;
                    break;
                case 250:           // Subnegotiation SB .. SE
                    i += 2;
                    // The loop runs to IAC SE (255 240). Without it, the rest of the chunk is
                    // dropped.
                    while (i + 1 < b.Length && !(b[i] == 255 && b[i + 1] == 240))
                        i++;
                    i += 2;
                    break;
                default:
                    // Other two-byte commands are dropped.
                    i += 2;
                    break;
            }
        }
        // Replies are collected and sent in one write per chunk.
        if (reply.Count > 0)
            await Send(reply.ToArray(), ct);
        return output.ToArray();
    }

    /// <summary>
    /// Holt aus der rohen Ausgabe den eigentlichen Befehlsausgang: Steuersequenzen und Marke fallen
    /// weg, ebenso alles bis einschliesslich der Zeile, in der die Kommandozeile zurückkommt.
    /// </summary>
    public static string Clean(string raw)
    {
        // ESC-Sequenzen der Shell entfernen.
        var plain = System.Text.RegularExpressions.Regex.Replace(raw, @"\x1B\[[0-9;?]*[A-Za-z]", "")
                          .Replace("\r", "").Replace(Marker, "").Split('\n').ToList();
        // Ab der Zeile, in der die Shell die Kommandozeile mit der geteilten Marke zurückgibt.
        int at = plain.FindIndex(l => l.Contains("__BQ_\"\"DONE__", StringComparison.Ordinal));
        // Removing Marker earlier leaves the split form intact, so the echoed line is still found
        // here, and the banner and prompt above it go as well. Without an echo, nothing is
        // removed.
        if (at >= 0)
            plain.RemoveRange(0, at + 1);
        return string.Join('\n', plain).Trim();
    }
}
