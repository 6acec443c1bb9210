using System.Text;

namespace Bouquetier.Core;

/// <summary>
/// Die gesamte Senderliste eines STB-Ordners: die Senderdatenbank plus die Bouquets des
/// TV- und des Radio-Dienstes.
/// </summary>
public sealed class ChannelList
{
    /// <summary>
    /// Files are written without a byte-order mark.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// Dateiname der geladenen Datenbank (lamedb5 bevorzugt, sonst lamedb).
    /// </summary>
    public string LameDbFileName { get; private init; } = "lamedb";

    /// <summary>Roher Inhalt der geladenen Datenbankdatei.</summary>
    public string LameDbText { get; private init; } = "";

    /// <summary>
    /// Inhalt jeder vorhandenen Datenbankdatei (lamedb, lamedb5) nach Dateiname. Beim
    /// Speichern wird jede davon zurückgeschrieben.
    /// </summary>
    public IReadOnlyDictionary<string, string> LameDbTexts { get; private init; } = new Dictionary<string, string>();

    /// <summary>Das geparste lamedb.</summary>
    public LameDb Db { get; private init; } = new();

    /// <summary>Umbenennungen und Löschungen seit dem Laden, nach Dienst. Leer im Ausgangszustand.</summary>
    public Dictionary<ServiceKey, ServiceEdit> Edits { get; } = new();

    /// <summary>Bouquets des TV-Dienstes (bouquets.tv).</summary>
    public List<Bouquet> TvBouquets { get; } = [];

    /// <summary>Bouquets des Radio-Dienstes (bouquets.radio).</summary>
    public List<Bouquet> RadioBouquets { get; } = [];

    /// <summary>
    /// Dateien entfernter Bouquets, die beim nächsten Speichern im Zielordner gelöscht werden.
    /// </summary>
    public HashSet<string> DeletedFiles { get; } = [];

    /// <summary>Dienste der Datenbank mit vorgemerkten Umbenennungen, ohne die als gelöscht vorgemerkten.</summary>
    public IEnumerable<Service> Services
    {
        get
        {
            // Pending deletions are hidden and pending renames are applied here only; Db itself
            // keeps the loaded names.
            return Db.Services.Where(s => !Edits.TryGetValue(s.Key, out var e) || e.Kind != ServiceEditKind.Delete)
                              .Select(s => Edits.TryGetValue(s.Key, out var e) && e.Kind == ServiceEditKind.Rename
                                               ? s with { Name = e.NewName! }
                                               : s);
        }
    }

    /// <summary>
    /// Merkt eine Umbenennung vor. Ein leerer Name oder ein unbekannter Dienst wird abgelehnt;
    /// der ursprüngliche Name hebt eine vorgemerkte Umbenennung wieder auf.
    /// </summary>
    public bool RenameService(ServiceKey key, string name)
    {
        // Trimming runs before the empty check, so a name of only spaces is rejected. Double
        // quotes become single quotes.
        name = name.Trim().Replace('"', '\'');
        if (name.Length == 0) return false;
        if (Db.Services.FirstOrDefault(s => s.Key == key) is not { } s) return false;
        // This compares against the loaded name, not a pending one, so renaming back drops the
        // edit instead of storing a no-op rename. A rename replaces a pending delete, but bouquet
        // entries removed by that delete stay removed.
        if (name == s.Name)
            Edits.Remove(key);
        else
            Edits[key] = ServiceEdit.Rename(name);
        return true;
    }

    /// <summary>
    /// Dienste aus der Datenbank, die in keinem Bouquet stehen und nicht als gelöscht vorgemerkt sind.
    /// </summary>
    public HashSet<ServiceKey> UnusedServiceKeys()
    {
        // Entries without a service key are dropped here and never count as a use.
        HashSet<ServiceKey> used = TvBouquets.Concat(RadioBouquets).SelectMany(b => b.Entries)
                                           .Select(e => e.ServiceKey)
                                           .OfType<ServiceKey>()
                                           .ToHashSet();
        // Services already leaves out keys marked for deletion.
        return Services.Select(s => s.Key).Where(k => !used.Contains(k)).ToHashSet();
    }

    /// <summary>Einträge aller Bouquets, die einen der Dienste führen.</summary>
    public int BouquetUses(IReadOnlyCollection<ServiceKey> keys)
        => TvBouquets.Concat(RadioBouquets).Sum(b => b.Entries.Count(e => e.ServiceKey is { } k && keys.Contains(k)));

    /// <summary>
    /// Vermerkt die Dienste als gelöscht und entfernt sie aus allen Bouquets. Eine vorgemerkte
    /// Umbenennung wird dabei ersetzt. Gibt die Zahl der entfernten Einträge zurück.
    /// </summary>
    public int DeleteServices(IReadOnlyCollection<ServiceKey> keys)
    {
        // Keys that sit in no bouquet are still marked, but they add nothing to the returned
        // count.
        foreach (var k in keys)
            Edits[k] = ServiceEdit.Delete;
        int n = 0;
        foreach (var b in TvBouquets.Concat(RadioBouquets))
            n += b.Entries.RemoveAll(e => e.ServiceKey is { } k && keys.Contains(k));
        return n;
    }

    /// <summary>
    /// Every kind other than Tv maps to the radio list.
    /// </summary>
    public List<Bouquet> Bouquets(MediaKind kind) => kind == MediaKind.Tv ? TvBouquets : RadioBouquets;

    /// <summary>
    /// Lädt einen Senderlisten-Ordner. Fehlen lamedb und lamedb5, gibt es eine
    /// <see cref="FileNotFoundException"/>. Fehlende bouquets.* sind kein Fehler.
    /// </summary>
    public static ChannelList Load(string directory)
    {
        // lamedb5 comes first, so it is the one parsed when both files exist.
        string lamedb = new[] { "lamedb5", "lamedb" }.FirstOrDefault(n => File.Exists(Path.Combine(directory, n)))
            ?? throw new FileNotFoundException(Loc.T("Im Ordner liegt weder lamedb noch lamedb5."));
        string text = File.ReadAllText(Path.Combine(directory, lamedb), Utf8);

        // Jede vorhandene lamedb-Datei wird mitgelesen, damit Speichern alle zurückschreibt.
        var databaseFiles = new[] { "lamedb", "lamedb5" };
        Dictionary<string, string> texts = [];
        // Both files are kept so that Save patches each of them. The parsed file reuses text
        // instead of being read twice.
        foreach (var name in databaseFiles)
            if (File.Exists(Path.Combine(directory, name)))
                texts[name] = name == lamedb ? text : File.ReadAllText(Path.Combine(directory, name), Utf8);

        ChannelList list = new()
        {
            LameDbFileName = lamedb, LameDbText = text, LameDbTexts = texts, Db = LameDb.Parse(text), SourceDirectory = directory,
        };

        foreach (MediaKind kind in new[] { MediaKind.Tv, MediaKind.Radio })
        {
            string index = Path.Combine(directory, "bouquets." + MediaKinds.Extension(kind));
            if (!File.Exists(index)) continue;

            // Bouquets are added in index order, and Save writes the index from this list, so the
            // order survives a round trip.
            foreach (string file in BouquetIndex.FileNames(File.ReadAllText(index, Utf8)))
            {
                string path = Path.Combine(directory, file);
                Bouquet bouquet = File.Exists(path)
                    ? Bouquet.Parse(file, kind, File.ReadAllText(path, Utf8))
                    // Bouquet im Index, Datei fehlt: leer aufnehmen statt still wegzulassen.
                    : new Bouquet(file, file, kind);
                list.Bouquets(kind).Add(bouquet);
            }
        }

        return list;
    }

    /// <summary>
    /// Schreibt alles nach <paramref name="directory"/>. Gibt die geschriebenen Dateinamen
    /// zurück. Jede Datei wird über eine temporäre Datei ersetzt.
    /// </summary>
    public List<string> Save(string directory, IReadOnlyDictionary<ServiceKey, ServiceEdit>? edits = null)
    {
        // A caller can save with another edit set; Edits itself is not changed.
        edits ??= Edits;
        Directory.CreateDirectory(directory);
        List<string> written = new();

        // Writing to a .tmp file first means an interrupted write leaves the previous file intact.
        void Write(string name, string text)
        {
            string path = Path.Combine(directory, name);
            File.WriteAllText(path + ".tmp", text, Utf8);
            File.Move(path + ".tmp", path, overwrite: true);
            written.Add(name);
        }

        foreach (MediaKind kind in new[] { MediaKind.Tv, MediaKind.Radio })
        {
            var bouquets = Bouquets(kind);
            Write("bouquets." + MediaKinds.Extension(kind), BouquetIndex.Serialize(kind, bouquets));
            foreach (Bouquet b in bouquets)
                Write(b.FileName, b.Serialize());
        }

        // Die Datenbank wird geschrieben, wenn Bearbeitungen vorliegen oder das Ziel nicht
        // der Quellordner ist.
        bool otherTarget = SourceDirectory is null || !SamePath(SourceDirectory, directory);
        // An unchanged database is not rewritten into its own source folder.
        if (edits.Count > 0 || otherTarget)
        {
            // Jede geladene Datei geht wieder raus, nicht nur eine.
            IReadOnlyDictionary<string, string> files = LameDbTexts.Count > 0
                ? LameDbTexts
                : new Dictionary<string, string> { [LameDbFileName] = LameDbText };
            // Edits are applied to each file's own content, not to the parsed one.
            foreach (var (name, content) in files)
                Write(name, LameDb.Applying(edits, content));
        }

        // Bei einem anderen Ziel kommt die satellites.xml der Quelle mit.
        if (otherTarget
            && SourceDirectory is not null
            && File.Exists(Path.Combine(SourceDirectory, "satellites.xml")))
            File.Copy(Path.Combine(SourceDirectory, "satellites.xml"),
                      Path.Combine(directory, "satellites.xml"), overwrite: true);

        // Zuletzt die Dateien entfernter Bouquets löschen.
        foreach (string file in DeletedFiles)
        {
            // This runs last. Deleted names are never handed out again (see UsedFileNames), so it
            // cannot remove a file written above.
            string path = Path.Combine(directory, file);
            if (File.Exists(path)) File.Delete(path);
        }

        return written;
    }

    /// <summary>
    /// Jeder Dateiname, auf den es weiter verweist: Bouquets und vorgemerkte Löschungen.
    /// </summary>
    public HashSet<string> UsedFileNames()
        => TvBouquets.Concat(RadioBouquets).Select(b => b.FileName).Concat(DeletedFiles).ToHashSet();

    public Bouquet AddBouquet(string name, MediaKind kind)
    {
        // Names of pending deletions count as used, so a new bouquet never gets a file that the
        // next Save deletes.
        Bouquet b = new(BouquetIndex.NewFileName(name, kind, UsedFileNames()), name, kind);
        Bouquets(kind).Add(b);
        return b;
    }

    public void RemoveBouquet(Bouquet bouquet)
    {
        // Only a bouquet found in its own kind's list is marked. Removing it twice is a no-op.
        if (Bouquets(bouquet.Kind).Remove(bouquet))
            DeletedFiles.Add(bouquet.FileName);
    }

    /// <summary>Eingefrorene Fassung des ganzen verwalteten Inhalts, für Vorher-Nachher-Vergleich und Rückgängig.</summary>
    public Snapshot TakeSnapshot() => new(
        [.. TvBouquets.Concat(RadioBouquets).Select(b => (b.FileName, b.Name, b.Kind,
                                  (IReadOnlyList<(string, string)>)[.. b.Entries.Select(e => (e.Reference, e.Description))]))],
        [.. DeletedFiles],
        new Dictionary<ServiceKey, ServiceEdit>(Edits));

    /// <summary>
    /// Bringt den durch <paramref name="snapshot"/> beschriebenen Zustand zurück. Die Sender-
    /// datenbank selbst bleibt dabei unverändert.
    /// </summary>
    public void Restore(Snapshot snapshot)
    {
        // New Bouquet objects are built, so references that callers held to the old ones are
        // detached from the list.
        TvBouquets.Clear();
        RadioBouquets.Clear();
        foreach (var (fileName, name, kind, entries) in snapshot.Bouquets)
        {
            Bouquet b = new(fileName, name, kind);
            b.Entries.AddRange(entries.Select(e => new BouquetEntry(e.Reference, e.Description)));
            Bouquets(kind).Add(b);
        }

        DeletedFiles.Clear();
        DeletedFiles.UnionWith(snapshot.DeletedFiles);

        // Edits are replaced as a whole. LameDbTexts and Db are not touched.
        Edits.Clear();
        foreach (var (key, edit) in snapshot.Edits)
            Edits[key] = edit;
    }

    /// <summary>Ordner, aus dem die Liste stammt; wird von <see cref="Rebase"/> verlegt.</summary>
    public string? SourceDirectory { get; private set; }

    /// <summary>
    /// Macht <paramref name="directory"/> zum Quellordner der Liste.
    /// </summary>
    public void Rebase(string? directory)
    {
        // This decides whether Save treats a target as another folder. Null makes every save copy
        // the database and satellites.xml.
        SourceDirectory = directory;
    }

    /// <summary>Vergleicht zwei Pfade vollständig aufgelöst und ohne abschließendes Trennzeichen; nur unter Linux mit Groß-/Kleinschreibung.</summary>
    private static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                         Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                         OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Eingefrorene Fassung des Inhalts: Bouquets mit ihren Einträgen, die zu löschenden
    /// Dateien und die offenen Bearbeitungen.
    /// </summary>
    public sealed record Snapshot(IReadOnlyList<(string FileName, string Name, MediaKind Kind, IReadOnlyList<(string Reference, string Description)> Entries)> Bouquets,
                                  IReadOnlyList<string> DeletedFiles,
                                  IReadOnlyDictionary<ServiceKey, ServiceEdit> Edits);
}

public readonly record struct ServiceEdit(ServiceEditKind Kind, string? NewName = null)
{
    public static readonly ServiceEdit Delete = new(ServiceEditKind.Delete);
    public static ServiceEdit Rename(string name) => new(ServiceEditKind.Rename, name);
}

public enum ServiceEditKind { Rename, Delete }
