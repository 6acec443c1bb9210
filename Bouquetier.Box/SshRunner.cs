using System.Net.Sockets;
using Bouquetier.Core;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Bouquetier.Box;

/// <summary>
/// SSH zur Box: einzelne Befehle oder ein Shell-Kanal für das Terminal. Fehler kommen wie beim
/// <see cref="TelnetRunner"/> als <see cref="BoxException"/> mit lesbarer Meldung.
/// </summary>
public sealed class SshRunner(BoxConnection connection)
{
    /// <summary>Wie lange auf Verbindung und Anmeldung gewartet wird.</summary>
    public TimeSpan StepTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Führt den Befehl aus; Rückgabe ist seine Ausgabe, Fehlerausgabe angehängt.</summary>
    public async Task<string> Run(string command, CancellationToken ct = default)
    {
        using var client = await Connect(ct);
        using var cmd = client.CreateCommand(command);
        await cmd.ExecuteAsync(ct);
        return (cmd.Result + cmd.Error).Trim();
    }

    /// <summary>Öffnet einen Shell-Kanal mit Terminal; der Aufrufer gibt beides wieder frei.</summary>
    public async Task<(SshClient, ShellStream)> OpenShell(CancellationToken ct = default)
    {
        var client = await Connect(ct);
        try { return (client, client.CreateShellStream("xterm", 120, 40, 0, 0, 64 * 1024)); }
        catch { client.Dispose(); throw; }
    }

    private async Task<SshClient> Connect(CancellationToken ct)
    {
        var profile = connection.Profile;
        var client = new SshClient(connection.Host, profile.SshPort, profile.User.Trim(), connection.Password);
        client.ConnectionInfo.Timeout = StepTimeout;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(StepTimeout);
            await client.ConnectAsync(timeout.Token);
            return client;
        }
        catch (Exception exception)
        {
            client.Dispose();
            // Bricht der Aufrufer ab, geht der Abbruch unverändert weiter.
            if (ct.IsCancellationRequested) throw;
            throw exception switch
            {
                SshAuthenticationException => new BoxException(Loc.T("SSH: Anmeldung fehlgeschlagen. Benutzer und Passwort prüfen."), exception),
                SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain } =>
                    new BoxException(Loc.F("SSH: Adresse %@ nicht gefunden.", connection.Host), exception),
                SocketException => new BoxException(Loc.F("SSH: Keine Verbindung zu Port %@. Ist SSH auf der Box aktiviert?", profile.SshPort), exception),
                OperationCanceledException or SshOperationTimeoutException =>
                    new BoxException(Loc.T("SSH: Zeitüberschreitung – keine Antwort von der Box."), exception),
                _ => new BoxException(Loc.F("SSH: %@", exception.Message), exception),
            };
        }
    }
}
