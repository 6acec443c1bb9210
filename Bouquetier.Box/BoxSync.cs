using System.Globalization;
using Bouquetier.Core;

namespace Bouquetier.Box;

/// <summary>
/// Holt Bouquets von der Box, schreibt sie zurück und kümmert sich um die
/// Reloads.
/// </summary>
public sealed class BoxSync(BoxConnection connection)
{
    /// <summary>Maximale Anzahl gehaltener Sicherungen.</summary>
    public const int MaxBackups = 30;

    /// <summary>
    /// Backup folders are named in this format, and ListBackups only counts folders whose names
    /// parse with it. If the format changes, older backups are no longer listed or pruned. A backup
    /// taken at 14:05:09 ends in "_14-05-09", so folder names sort in time order.
    /// </summary>
    const string BackupFormat = "yyyy-MM-dd_HH-mm-ss";

    /// <summary>Dateien, die überhaupt zu einer Senderliste gehören.</summary>
    public static bool IsListFile(string name) =>
        name is "lamedb" or "lamedb5" or "bouquets.tv" or "bouquets.radio" ||
               (name.StartsWith("userbouquet.", StringComparison.Ordinal) &&
                (name.EndsWith(".tv", StringComparison.Ordinal) ||
                 name.EndsWith(".radio", StringComparison.Ordinal)));

    /// <summary>Arbeitskopie dieser Box (ersetzt das alte WorkCopies/&lt;Name&gt;).</summary>
    public string WorkDir => AppPaths.BoxCopy(connection.Profile);

    /// <summary>Sicherungen dieser Box (ersetzt das alte backups/&lt;Name&gt;).</summary>
    public string BackupDir => AppPaths.Backups(connection.Profile);

    /// <summary>Meldet den Fortschritt in lesbaren Sätzen.</summary>
    public IProgress<string>? Progress { get; init; }

    /// <summary>Holt alle Senderlisten-Dateien von der Box in die Arbeitskopie.</summary>
    public async Task<ChannelList> Download(CancellationToken ct = default)
    {
        await using var ftp = new BoxFtp(connection);

        Progress?.Report(Loc.T("Verbinde mit der Box…"));
        var filesOnBox = await ftp.ListFiles(ct: ct);

        var wanted = filesOnBox.Where(IsListFile).ToList();
        // The check runs before anything is written locally, so a wrong box directory leaves the
        // existing working copy untouched.
        if (!wanted.Contains("lamedb") && !wanted.Contains("lamedb5"))
        {
            throw new BoxException(
                Loc.F("Weder lamedb noch lamedb5 im Verzeichnis %@ auf der Box gefunden.", connection.Profile.NormalizedDirectory));
        }

        // In ein frisches Verzeichnis laden und erst am Ende ersetzen: ist
        // der Download misslungen, bleibt die alte Kopie heil.
        var tmpDir = WorkDir + ".neu";
        // A ".neu" folder left by an aborted earlier run is removed, so its stale files cannot mix
        // into this download.
        if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, recursive: true);
        Directory.CreateDirectory(tmpDir);

        for (var i = 0; i < wanted.Count; i++)
        {
            Progress?.Report(Loc.F("Lade %@ (%@/%@)…", wanted[i], i + 1, wanted.Count));
            var local = Path.Combine(tmpDir, wanted[i]);
            var data = await ftp.Download(wanted[i], ct: ct);
            await File.WriteAllBytesAsync(local, data, ct);
        }

        // satellites.xml liegt je nach Image in /etc/enigma2 oder /etc/tuxbox
        foreach (var candidate in new[] { "/etc/enigma2/", "/etc/tuxbox/" })
        {
            // Listing a directory that does not exist throws BoxException. Catching it moves on to
            // the next candidate, so a missing satellites.xml never fails the download.
            try
            {
                if (!(await ftp.ListFiles(candidate, ct: ct)).Contains("satellites.xml"))
                    continue;

                Progress?.Report(Loc.T("Lade satellites.xml…"));
                var local = Path.Combine(tmpDir, "satellites.xml");
                var data = await ftp.Download("satellites.xml", candidate, ct: ct);
                await File.WriteAllBytesAsync(local, data, ct);
                // The first directory that has the file wins, so /etc/enigma2 takes precedence
                // over /etc/tuxbox.
                break;
            }
            catch (BoxException)
            {
                // Verzeichnis nicht vorhanden – egal
            }
        }

        // Directory.Move throws if the target exists, so the old copy has to be deleted first.
        if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, recursive: true);
        Directory.Move(tmpDir, WorkDir);

        return ChannelList.Load(WorkDir);
    }

    /// <summary>
    /// Legt eine Sicherung der ECHTEN Box-Kopie an: Verzeichnis
    /// `Datum_Uhrzeit` mit lamedb, bouquets und userbouquets.
    /// </summary>
    public async Task<string?> Backup(BoxFtp ftp, CancellationToken ct = default)
    {
        var names = (await ftp.ListFiles(ct: ct)).Where(IsListFile).ToList();
        // With no list files on the box, no folder is created and the result is null. Upload then
        // continues without a backup.
        if (names.Count == 0) return null;

        var dest = Path.Combine(BackupDir, DateTime.Now.ToString(BackupFormat, CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dest);

        // Misslingt die Sicherung mittendrin, bleibt kein angebrochenes
        // Verzeichnis zurück, das als „neueste Sicherung" auffällt
        try
        {
            for (var i = 0; i < names.Count; i++)
            {
                Progress?.Report(Loc.F("Sichere %@ (%@/%@)…", names[i], i + 1, names.Count));
                var data = await ftp.Download(names[i], ct: ct);
                await File.WriteAllBytesAsync(Path.Combine(dest, names[i]), data, ct);
            }
        }
        catch
        {
            Directory.Delete(dest, recursive: true);
            throw;
        }
        // Pruning runs only after a complete backup, so a failed attempt never costs an older
        // backup.
        PruneBackups();
        return dest;
    }

    /// <summary>Vorhandene Sicherungen, neueste zuerst.</summary>
    public List<(string Path, DateTime Date)> ListBackups()
    {
        if (!Directory.Exists(BackupDir)) return [];
        // Folders whose names do not parse as a backup date are skipped here, so they are never
        // pruned either.
        return Directory.GetDirectories(BackupDir)
            .Select(d => (Dir: d, Ok: DateTime.TryParseExact(
                Path.GetFileName(d), BackupFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date), Date: date))
            .Where(x => x.Ok)
            .OrderByDescending(x => x.Date)
            .Select(x => (x.Dir, x.Date))
            .ToList();
    }

    /// <summary>Hält die Sicherungen unter <see cref="MaxBackups"/>.</summary>
    void PruneBackups()
    {
        // The list is newest first, so only the MaxBackups newest survive. With 31 folders, the
        // oldest one is deleted.
        foreach (var old in ListBackups().Skip(MaxBackups))
            Directory.Delete(old.Path, recursive: true);
    }

    /// <summary>Prüft Zugangsdaten einmal von Anfang bis Ende und nennt, was geht.</summary>
    public static async Task<List<TestLine>> TestConnection(BoxConnection connection, CancellationToken ct = default)
    {
        var lines = new List<TestLine>();
        var profile = connection.Profile;

        if (string.IsNullOrWhiteSpace(profile.Host))
        {
            lines.Add(new TestLine(false, Loc.T("Keine Adresse eingetragen.")));
            return lines;
        }

        try
        {
            // The short timeout makes an unreachable box fail the test quickly.
            await using var ftp = new BoxFtp(connection) { Timeout = TimeSpan.FromSeconds(10) };
            var files = await ftp.ListFiles(ct: ct);
            lines.Add(new TestLine(true,
                Loc.F("FTP: Anmeldung an %@:%@ als %@ erfolgreich.", profile.Host, profile.FtpPort, profile.User.Trim())));

            // When both files exist, lamedb5 is reported.
            var list = new[] { "lamedb5", "lamedb" }.FirstOrDefault(files.Contains);
            var bouquets = files.Count(f => f.StartsWith("userbouquet."));
            lines.Add(list is null
                ? new TestLine(false, Loc.F("Im Verzeichnis %@ liegt keine lamedb – Box-Verzeichnis prüfen.", profile.NormalizedDirectory))
                : new TestLine(true, Loc.F("Verzeichnis %@: %@ und %@ Bouquet-Dateien gefunden.", profile.NormalizedDirectory, list, bouquets)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            lines.Add(new TestLine(false, ex.Message));
        }

        // The web interface is checked even when FTP failed, because the two results are
        // independent.
        try
        {
            var info = await new WebIf(connection).DeviceInfo(ct);
            lines.Add(new TestLine(true, $"OpenWebif ({profile.HttpPort}): {info}."));
        }
        catch (BoxException ex)
        {
            lines.Add(new TestLine(false,
                ex.Message.TrimEnd('.') + Loc.T(". Ohne OpenWebif klappen Laden und Senden, aber nicht das Neuladen und Umschalten.")));
        }

        return lines;
    }

    /// <summary>
    /// Name des GEÄNDERTEN Bouquets, auf dem gerade der Sender läuft –
    /// nur dann lohnt das Umschalten. Geändert im Sinne von: weicht von der
    /// BOX-Kopie ab, nicht vom Öffnen im Editor.
    /// </summary>
    public async Task<string?> ActiveChangedBouquet(ChannelList list, WebIf? webIf = null, CancellationToken ct = default)
    {
        // A bouquet counts as changed when its serialized form differs from the file in the
        // working copy. Bouquets with no file there yet are skipped.
        var onBox = new List<(Bouquet b, string content)>();
        foreach (var b in list.TvBouquets.Concat(list.RadioBouquets))
        {
            var path = Path.Combine(WorkDir, b.FileName);
            if (!File.Exists(path)) continue;
            var content = await File.ReadAllTextAsync(path, ct);
            if (content != b.Serialize()) onBox.Add((b, content));
        }
        // WARUM kein Umschalten – drei getrennte Fälle (keiner geändert /
        // Box nicht befragbar / läuft auf keinem geänderten Bouquet), nicht
        // ein Pauschalsatz.
        var log = BoxLog.Shared;
        if (onBox.Count is 0)
        {
            log.Info("Aktiv", "Keine geänderten Bouquets auf der Box – keine Rückfrage");
            return null;
        }
        var changedNames = string.Join(", ", onBox.Select(x => x.b.Name));
        string? current;
        try { current = await (webIf ?? new WebIf(connection)).CurrentServiceReference(ct); }
        catch (BoxException ex)
        {
            // Box antwortet auf FTP, aber nicht auf HTTP: ohne Meldung bliebe
            // unsichtbar, warum nicht umgeschaltet wird
            log.Error("Aktiv", "Laufender Sender nicht abfragbar (" + ex.Message + ") – geändert: " + changedNames);
            return null;
        }
        // A null reference is treated as empty, which means no running service.
        var reference = ServiceRef.Normalized(current ?? "");
        if (reference.Length == 0)
        {
            log.Info("Aktiv", "Box meldet keinen laufenden Sender – geändert: " + changedNames);
            return null;
        }
        // The stored file content is searched as well as the entries. This catches a service the
        // edit removed but the box copy still lists. TV bouquets are checked before radio, and the
        // first match wins.
        var active = onBox.FirstOrDefault(x =>
            x.b.Entries.Any(e => ServiceRef.Same(e.Reference, current)) ||
            x.content.ToUpperInvariant().Contains(reference))
            .b?.Name;
        log.Info("Aktiv", $"Laufender Sender {current} – geändert: {changedNames} → {(active is null ? "nicht betroffen" : "aktiv: " + active)}");
        return active;
    }

    /// <summary>
    /// Schreibt <paramref name="edits"/> in die Box-Kopie, sichert die Liste
    /// auf der Box und schickt sie hoch. Danach lädt die Box die Senderliste
    /// per ReloadServices neu – oder startet Enigma2 neu, wenn
    /// <paramref name="restart"/> bzw. das Profil es verlangt.
    /// </summary>
    public async Task<UploadResult> Upload(ChannelList list, IReadOnlyDictionary<ServiceKey, ServiceEdit>? edits = null, WebIf? webIf = null, CancellationToken ct = default, bool? restart = null)
    {
        await using var ftp = new BoxFtp(connection);

        Progress?.Report(Loc.T("Sichere die Liste auf der Box…"));
        string? backup;
        // A failed backup aborts before the working copy is written or anything is sent.
        // Cancellation passes through without being wrapped.
        try
        { backup = await Backup(ftp, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { throw new BoxException(Loc.F("Sicherung fehlgeschlagen, es wurde nichts gesendet: %@", ex.Message), ex); }


        // This runs after the backup, so the backup holds the box state from before the upload.
        // The working copy is overwritten before any file is sent.
        var written = list.Save(WorkDir, edits);
        for (var i = 0; i < written.Count; i++)
        {
            Progress?.Report(Loc.F("Sende %@ (%@/%@)…", written[i], i + 1, written.Count));
            var data = await File.ReadAllBytesAsync(Path.Combine(WorkDir, written[i]), ct);
            await ftp.Upload(data, written[i], ct: ct);
        }

        // Vom Gerät löschen, was als Ganzes verschwunden ist – und das
        // „geladen"-Merkmal nur entfernen, wenn die Datei wirklich weg ist.
        var deleteErrors = new List<string>();
        // Copied first because the loop removes entries. Only files actually deleted leave
        // DeletedFiles, so failed ones are tried again on the next upload.
        foreach (var file in list.DeletedFiles.ToList())
        {
            Progress?.Report(Loc.F("Lösche %@ auf der Box…", file));
            try
            {
                await ftp.Delete(file, ct: ct);
                list.DeletedFiles.Remove(file);
            }
            catch (BoxException ex)
            {
                deleteErrors.Add(ex.Message);
            }
        }

        Progress?.Report(Loc.T("Lade die Senderliste auf der Box neu…"));
        // The prefix test covers both lamedb and lamedb5.
        var hadLamedb = written.Any(n => n.StartsWith("lamedb"));

        // Neustart statt Neuladen, z. B. nach Fernbedienungs-
        // aufnahmen – als Profilschalter vorgeschaltet
        if (restart ?? connection.Profile.RestartAfterUpload)
        {
            Progress?.Report(Loc.T("Starte Enigma2 neu…"));
            try
            {
                await (webIf ?? new WebIf(connection)).SetPowerState(WebIf.PowerState.RestartGui, ct);
                return new UploadResult(written, backup, Reloaded: true, ReloadError: null, DeleteErrors: deleteErrors, Restarted: true);
            }
            catch (BoxException ex)
            {
                // The files are already on the box at this point. The failure is returned in the
                // result rather than thrown.
                return new UploadResult(written, backup, Reloaded: false, ReloadError: ex.Message, DeleteErrors: deleteErrors);
            }
        }

        try
        {
            await (webIf ?? new WebIf(connection)).ReloadServices(hadLamedb ? 0 : 2, ct);
            return new UploadResult(written, backup, Reloaded: true, ReloadError: null, DeleteErrors: deleteErrors);
        }
        catch (BoxException ex)
        {
            return new UploadResult(written, backup, Reloaded: false, ReloadError: ex.Message, DeleteErrors: deleteErrors);
        }
    }

    public sealed record TestLine(bool Ok, string Text);

    /// <param name="DeleteErrors">Löschfehler auf der Box – die lokale
    /// Datei ist dann weg, auf der Box liegt sie noch.</param>
    /// <param name="Restarted">Neustart statt Neuladen.</param>
    public sealed record UploadResult(
        List<string> Written, string? BackupPath, bool Reloaded, string? ReloadError,
        List<string>? DeleteErrors = null, bool Restarted = false);
}
