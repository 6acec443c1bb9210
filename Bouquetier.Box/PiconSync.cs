using Bouquetier.Core;

namespace Bouquetier.Box;

/// <summary>
/// Holt die passenden Senderlogos (Picons) von der Box und legt sie in einen Cache, damit
/// Bouquetier sie anzeigen kann. Picons liegen auf der Box unter <see cref="Picon.BoxDirectories"/>,
/// benannt nach der Service-Referenz.
///
/// Der Cache liegt unter <see cref="AppPaths.Picons"/>, getrennt je Box-Profil.
/// </summary>
public sealed class PiconSync(BoxConnection connection)
{
    /// <summary>Wo die Picons dieser Box liegen. Existiert der Ordner nicht, gibt es keine.</summary>
    public string CacheDir => AppPaths.Picons(connection.Profile);

    /// <summary>Fortschritt für die Oberfläche.</summary>
    public IProgress<string>? Progress { get; init; }

    /// <summary>
    /// Holt alle Picons der übergebenen Referenzen, die die Box kennt, und legt sie im Cache ab.
    /// Bereits vorhandene werden nicht erneut geladen.
    /// </summary>
    public async Task<Result> Download(IEnumerable<string> references, CancellationToken ct = default)
    {
        await using var ftp = new BoxFtp(connection);
        var (dir, files) = await FindDirectory(ftp, forUpload: false, ct);

        // Was die Box wirklich hat, nach Dateiname.
        var onBox = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files.Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
            onBox.TryAdd(f, f);

        Directory.CreateDirectory(CacheDir);

        var wanted = 0;
        var todo = new List<(string remote, string local)>();
        var cached = 0;
        foreach (var reference in references.Distinct())
        {
            var names = Picon.FileNames(reference);
            if (names.Count == 0)
                continue;   // Marker – kein Sender, kein Logo

            wanted++;
            // A reference counts as cached if any of its name forms exists locally, even when the
            // box holds a different form, so it is not fetched again.
            if (names.Any(c => File.Exists(Path.Combine(CacheDir, c))))
            {
                cached++;
                continue;
            }

            // Die erste Form, die die Box auch hat.
            var match = names.FirstOrDefault(onBox.ContainsKey);
            if (match is not null)
                todo.Add((onBox[match], match));
        }

        var downloaded = 0;
        // Several references can map to the same file name, and each file is fetched only once.
        var unique = todo.DistinctBy(t => t.local).ToList();
        foreach (var (remote, local) in unique)
        {
            ct.ThrowIfCancellationRequested();
            if (downloaded % 25 == 0)
                Progress?.Report(Loc.F("Lade Picons … %@/%@", downloaded, unique.Count));

            var data = await ftp.Download(remote, dir, ct);
            var target = Path.Combine(CacheDir, local);
            // Writing to ".tmp" and then moving means a cancelled or failed transfer never leaves
            // a truncated PNG that the check above would count as cached.
            await File.WriteAllBytesAsync(target + ".tmp", data, ct);
            File.Move(target + ".tmp", target, overwrite: true);
            downloaded++;
        }

        return new Result(dir, wanted, cached + todo.Count, downloaded, cached);
    }

    /// <summary>
    /// Ermittelt das Zielverzeichnis auf der Box und stellt daraus den Plan zusammen, was
    /// hochgeladen würde.
    /// </summary>
    public async Task<PiconUploadPlan> PrepareUpload(PiconPackage package,
        IEnumerable<string> references, CancellationToken ct = default)
    {
        await using var ftp = new BoxFtp(connection);
        var (dir, files) = await FindDirectory(ftp, forUpload: true, ct);
        return PiconUploadPlan.Make(package, dir, files, references);
    }

    /// <summary>
    /// Schreibt Picons per FTP in das Verzeichnis des Plans und übernimmt sie danach in den Cache.
    ///
    /// Die Liste kommt fertig aus <see cref="PrepareUpload"/>.
    /// </summary>
    public async Task<int> Upload(PiconUploadPlan plan, CancellationToken ct = default)
    {
        var files = plan.Selection;
        if (files.Count == 0)
            return 0;

        // The cache is only touched after the whole upload has returned without an exception, so a
        // failed upload leaves it as it was.
        await using (var ftp = new BoxFtp(connection))
        {
            await ftp.UploadFiles(files.Select(f => (f.Path, f.Name)).ToList(), plan.Directory.Trim(),
                                  (done, total) => Progress?.Report(Loc.F("Lade Picons hoch %@/%@…", done, total)), ct);
        }

        Directory.CreateDirectory(CacheDir);
        foreach (var (name, source) in files)
        {
            // Gleichnamige Dateien in anderer Schreibweise zuerst entfernen.
            foreach (var stale in Directory.EnumerateFiles(CacheDir)
                                           .Where(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)))
                File.Delete(stale);
            // On a case-sensitive file system, the copy would otherwise sit next to an older
            // variant that differs only in case.
            File.Copy(source, Path.Combine(CacheDir, name), overwrite: true);
        }
        return files.Count;
    }

    /// <summary>
    /// Das Verzeichnis mit den Picons: das aus den Einstellungen, sonst das erste der bekannten Orte,
    /// das PNG-Dateien enthält.
    ///
    /// Für den Upload genügt sonst das erste vorhandene Verzeichnis, notfalls der erste Kandidat;
    /// für den Download gibt es einen klaren Fehler.
    /// </summary>
    private async Task<(string path, List<string> files)> FindDirectory(BoxFtp ftp, bool forUpload, CancellationToken ct)
    {
        var configured = connection.Profile.PiconDirectory.Trim();
        // A configured directory replaces the built-in list completely, with no fallback to the
        // known locations.
        var candidates = configured.Length > 0 ? new[] { configured } : Picon.BoxDirectories;

        (string path, List<string> files)? firstExisting = null;
        foreach (var dir in candidates)
        {
            Progress?.Report(Loc.F("Suche Picons in %@ …", dir));
            try
            {
                var files = await ftp.ListFiles(dir, ct);
                if (files.Any(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
                    return (dir, files);
                // Only the first directory that exists without PNGs is kept, as a fallback target
                // for uploads.
                firstExisting ??= (dir, files);
            }
            catch (BoxException) { }   // Verzeichnis nicht vorhanden – die nächste Kandidatin
        }
        if (forUpload)
            return firstExisting ?? (candidates[0], []);

        // For downloads, a directory that exists but holds no PNGs is also an error.
        throw new BoxException(configured.Length > 0
            ? Loc.F("Im Picon-Verzeichnis %@ wurden keine Picons gefunden.", configured)
            : Loc.T("Auf der Box wurde kein Picon-Verzeichnis gefunden. In den Einstellungen kannst du es von Hand eintragen."));
    }

    /// <summary>Die Picon-Datei im Cache, falls vorhanden.</summary>
    public static string? LocalFile(string cacheDir, string reference)
        => Picon.FileNames(reference).Select(n => Path.Combine(cacheDir, n)).FirstOrDefault(File.Exists);

    public sealed record Result(string Directory, int Wanted, int Available, int Downloaded, int AlreadyCached);
}
