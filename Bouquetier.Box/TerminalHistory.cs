using Bouquetier.Core;
using System.Text.Json;

namespace Bouquetier.Box;

/// <summary>
/// Der Befehlsverlauf des Terminals — als JSON in den App-Daten, höchstens <see cref="Limit"/> Einträge.
/// Ein unlesbarer Verlauf gilt als leer.
/// </summary>
public sealed class TerminalHistory(string file)
{
    /// <summary>
    /// Applied only on Save. Load returns whatever the file holds.
    /// </summary>
    public const int Limit = 100;

    public static TerminalHistory Default =>
        new(Path.Combine(AppPaths.DataRoot, "terminalverlauf.json"));

    public List<string> Load()
    {
        try
        {
            // A file containing JSON null also yields an empty list.
            return File.Exists(file)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) ?? []
                : [];
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // Only parse and I/O errors count as empty. Other exceptions, such as missing access
            // rights, propagate.
            return [];
        }
    }

    public void Save(IReadOnlyList<string> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // If the list runs oldest first, the newest entries are kept: 130 entries store the last
        // 100. The file is rewritten whole.
        File.WriteAllText(file, JsonSerializer.Serialize(list.TakeLast(Limit)));
    }
}

/// <summary>
/// Das Systemterminal des Rechners mit dem `ssh`-Befehl zur Box; das Passwort kommt interaktiv.
/// </summary>
public static class SystemTerminal
{
    /// <summary>
    /// Colons and brackets admit IPv6 literals. Spaces, quotes and shell characters are excluded.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SafeHost =
        new(@"^[A-Za-z0-9._:\-\[\]]+$");
    /// <summary>
    /// At least one character is required, so an empty user is rejected.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SafeUser =
        new(@"^[A-Za-z0-9._\-]+$");

    public static IReadOnlyList<string> SshArguments(BoxProfile profile)
    {
        // Zuerst normalisieren — was am Ende an ssh geht, ist das Gleiche wie was geprüft wird.
        var host = profile.Host.Trim();
        var user = profile.User.Trim();
        if (host.Length == 0)
            throw new BoxException(Loc.T("Keine Box eingestellt (Einstellungen → Box)."));
        // Adresse und Benutzer landen unter macOS in einem Shellskript, sonst als Argumente bei ssh —
        // daher nur unverfängliche Zeichen zulassen, auch keine Leerzeichen.
        if (!SafeHost.IsMatch(host) || !SafeUser.IsMatch(user))
            throw new BoxException(Loc.T("Adresse oder Benutzer der Box enthalten ungewöhnliche Zeichen."));
        // Re-enables ssh-rsa host keys and public keys, which current OpenSSH clients turn off by
        // default.
        return
        [
            "-p", profile.SshPort.ToString(),
            "-o", "HostKeyAlgorithms=+ssh-rsa",
            "-o", "PubkeyAcceptedAlgorithms=+ssh-rsa",
            $"{user}@{host}",
        ];
    }

    /// <summary>Öffnet das Systemterminal. Windows: Windows-Terminal oder Konsole; macOS: Terminal.app; sonst x-terminal-emulator.</summary>
    public static void OpenSsh(BoxProfile profile)
    {
        var arguments = SshArguments(profile);
        System.Diagnostics.ProcessStartInfo psi;
        if (OperatingSystem.IsWindows())
        {
            if (FindOnPath("ssh.exe") is null)
                throw new BoxException(Loc.T("ssh.exe nicht gefunden. Unter Windows: Einstellungen → System → Optionale Features → „OpenSSH-Client“ hinzufügen."));
            // Neuen Tab im Windows-Terminal, sonst ein eigenes Konsolenfenster.
            if (FindOnPath("wt.exe") is { } wt)
            {
                psi = new System.Diagnostics.ProcessStartInfo(wt);
                foreach (var a in new[] { "new-tab", "--title", "Box", "ssh" }.Concat(arguments)) psi.ArgumentList.Add(a);
            }
            else
            {
                // start takes only a quoted first argument as the window title, and an argument list
                // leaves "Box" bare, so the line is written out; SshArguments admits no spaces or quotes.
                psi = new System.Diagnostics.ProcessStartInfo("cmd.exe",
                    "/c start \"Box\" ssh " + string.Join(' ', arguments));
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            var script = Path.Combine(AppPaths.DataRoot, "box-ssh.command");
            Directory.CreateDirectory(AppPaths.DataRoot);
            // Arguments are joined unquoted, so this relies on the character checks in
            // SshArguments. The script is overwritten on every call.
            File.WriteAllText(script, "#!/bin/sh\nexec /usr/bin/ssh " + string.Join(' ', arguments) + "\n");
            // Owner-only read, write and execute. Terminal runs the .command file only if it is
            // executable.
            File.SetUnixFileMode(script,
                UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            psi = new System.Diagnostics.ProcessStartInfo("open");
            foreach (var a in new[] { "-a", "Terminal", script }) psi.ArgumentList.Add(a);
        }
        else
        {
            psi = new System.Diagnostics.ProcessStartInfo("x-terminal-emulator");
            foreach (var a in new[] { "-e", "ssh" }.Concat(arguments)) psi.ArgumentList.Add(a);
        }
        psi.UseShellExecute = false;
        try
        {
            System.Diagnostics.Process.Start(psi);
            BoxLog.Shared.Info("Terminal", "System-Terminal geöffnet: ssh " + string.Join(' ', arguments));
        }
        catch (Exception e)
        {
            throw new BoxException(Loc.F("Terminal konnte nicht geöffnet werden: %@", e.Message), e);
        }
    }

    /// <summary>
    /// The first PATH directory holding the exact file name wins. Returns null if none does.
    /// </summary>
    private static string? FindOnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, exe))
            .FirstOrDefault(File.Exists);
}
