using System.Text;
using Bouquetier.Core;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Bouquetier.Box;

/// <summary>
/// One opened Picon package: a folder or an archive, its unpacked content and the
/// canonical picon name of every picture the content contains.
/// </summary>
public sealed class PiconPackage
{
    private PiconPackage(string source, string root, IReadOnlyDictionary<string, string> files)
    {
        Source = source; Root = root; Files = files;
    }

    /// <summary>The file the user picked or dragged.</summary>
    public string Source { get; }

    /// <summary>Where the opened content lives: the source itself if it is a folder, else the unpacked copy.</summary>
    public string Root { get; }

    /// <summary>canonical picon name → file containing it (first hit in a stable order).</summary>
    public IReadOnlyDictionary<string, string> Files { get; }

    public string Name => Path.GetFileName(Source.TrimEnd('/', '\\'));
    /// <summary>
    /// False for an opened folder, whose Root is its Source; the comparison ignores case.
    /// </summary>
    public bool IsExtracted => !string.Equals(Path.GetFullPath(Root), Path.GetFullPath(Source), StringComparison.OrdinalIgnoreCase);

    static readonly string[] ArchiveSuffixes = [".zip", ".tar.gz", ".tgz", ".tar.xz", ".txz", ".tar.bz2", ".tbz2", ".tar", ".ipk", ".7z"];

    /// <summary>An archive, judged by its file name suffix.</summary>
    public static bool IsArchive(string path) => ArchiveSuffixes.Any(s => path.EndsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>Opens a folder right away, unpacks an archive into <paramref name="workBase"/>.</summary>
    public static PiconPackage Open(string path, string workBase)
    {
        if (Directory.Exists(path)) return new(path, path, Scan(path));
        // Example: "picons.tar.gz" unpacks into workBase/Picon-Pakete/picons.
        var dest = Path.Combine(workBase, "Picon-Pakete", BaseName(path));
        // Leftovers from an earlier opening under the same name are removed first, so they do not
        // mix into the scan.
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.CreateDirectory(dest);
        Extract(path, dest);
        // Packages may ship further archives inside their own archive; open those too
        foreach (var nested in Directory.EnumerateFiles(dest, "*", SearchOption.AllDirectories) .Where(IsArchive).ToList())
        {
            // The file list is fixed before this loop, so archives unpacked here are not opened
            // again: only one level of nesting. Example: "data.tar.gz" goes into "data-inhalt"
            // beside it.
            var into = Path.Combine(Path.GetDirectoryName(nested)!, BaseName(nested) + "-inhalt");
            Directory.CreateDirectory(into);
            try { Extract(nested, into); }
            catch (BoxException) { } // not unpackable; taken as plain file afterwards
        }
        return new(path, dest, Scan(dest));
    }

    /// <summary>Deletes the unpacked copy of an archive; opened folders are left alone.</summary>
    public void DiscardExtracted()
    {
        // Deletes only an unpacked copy under the work folder; a failed delete leaves the copy in
        // place.
        if (IsExtracted && Root.Contains("Picon-Pakete"))
        {
            try { Directory.Delete(Root, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Every picture in the content, recursively — a package may nest its pictures in subfolders.
    /// Each file whose name yields a canonical picon name counts.</summary>
    public static Dictionary<string, string> Scan(string root)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ordinal order makes the first hit for a name independent of how the file system
        // enumerates; TryAdd keeps that first file.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var canonical = Picon.CanonicalName(Path.GetFileName(file));
            // Files without a canonical name are ignored, including archives kept after failing to
            // unpack.
            if (canonical is not null) map.TryAdd(canonical, file);
        }
        return map;
    }

    private static string BaseName(string path)
    {
        var n = Path.GetFileName(path);
        // Longest suffix first, so a compound suffix such as ".tar.gz" is removed whole.
        foreach (var s in ArchiveSuffixes.OrderByDescending(s => s.Length))
            if (n.EndsWith(s, StringComparison.OrdinalIgnoreCase)) { n = n[..^s.Length]; break; }
        // Wildcard and bracket characters become underscores in the folder name.
        n = new string(n.Select(c => "[]{}*?".Contains(c) ? '_' : c).ToArray());
        // A name that is only a suffix, such as ".zip", becomes "paket".
        return n.Length == 0 ? "paket" : n;
    }

    /// <summary>Unpacks an archive; links are written out once their target exists.</summary>
    private static void Extract(string archive, string dest)
    {
        var links = new List<(string Path, string Target)>();
        try
        {
            // ar is recognised by content, so an .ipk or any other ar file takes this path
            // whatever its suffix.
            if (IsAr(archive)) ExtractAr(archive, dest);
            else if (archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                  || archive.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
            {
                // zip and 7z are opened as whole archives; every other format is streamed, with
                // its compression detected by the reader.
                using var opened = ArchiveFactory.Open(archive);
                using var reader = opened.ExtractAllEntries(); ReadAll(reader, dest, links);
            }
            else
            {
                using var stream = File.OpenRead(archive);
                using var reader = ReaderFactory.Open(stream); ReadAll(reader, dest, links);
            }
        }
        catch (Exception ex) when (ex is not BoxException and not OperationCanceledException)
        {
            // Any failure except cancellation surfaces as BoxException, which Open catches for
            // nested archives.
            throw new BoxException(Loc.F("Das Paket konnte nicht entpackt werden: %@", ex.Message), ex);
        }
        // Links are resolved only after all entries are written, since a link may come before its
        // target in the archive.
        ResolveLinks(links, dest);
    }

    private static void ReadAll(IReader r, string dest, List<(string Path, string Target)> links)
    {
        while (r.MoveToNextEntry())
        {
            IEntry e = r.Entry;
            // Folders are created from the file paths below, so directory entries are skipped.
            if (e.IsDirectory || string.IsNullOrEmpty(e.Key)) continue;
            var target = SafePath(dest, e.Key!);
            // Entries that would land outside dest are dropped.
            if (target is null) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A link is only recorded here; ResolveLinks later writes a copy of its target at this
            // path.
            if (!string.IsNullOrEmpty(e.LinkTarget)) { links.Add((target, e.LinkTarget)); continue; }
            using var input = r.OpenEntryStream();
            using var output = File.Create(target);
            input.CopyTo(output);
        }
    }

    /// <summary>The entry path inside the destination folder, or null if it escapes it.</summary>
    private static string? SafePath(string dest, string key)
    {
        // Leading slashes are stripped, so an absolute entry such as "/usr/x.png" lands at
        // dest/usr/x.png.
        var rel = key.Replace('\\', '/').TrimStart('/');
        if (rel.Length == 0) return null;
        var destPath = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(destPath, rel));
        // The trailing separator keeps a sibling such as "dest2" from passing the prefix test;
        // once GetFullPath has resolved "..", an entry like "../x.png" fails it.
        return target.StartsWith(destPath, StringComparison.Ordinal) ? target : null;
    }

    /// <summary>Links are resolved relative to their own folder or to the archive root;
    /// the real file is copied once it exists, otherwise the picture simply stays missing.</summary>
    private static void ResolveLinks(List<(string Path, string Target)> links, string dest)
    {
        var pending = links.ToList();
        // Up to five passes let a link to another link resolve once that one has been copied; a
        // pass without progress ends the loop early.
        for (var pass = 0; pass < 5 && pending.Count > 0; pass++)
        {
            var next = new List<(string, string)>();
            foreach (var (path, target) in pending)
            {
                // Relative targets are tried beside the link first, then from the archive root;
                // absolute ones only from the root. Both go through SafePath, so nothing outside
                // dest is copied.
                var candidates = new[]
                {
                    target.StartsWith('/') ? null : SafePath(dest, Path.GetRelativePath(dest, Path.Combine(Path.GetDirectoryName(path)!, target))),
                    SafePath(dest, target),
                };
                var src = candidates.FirstOrDefault(c => c is not null && File.Exists(c));
                // The link becomes a plain copy, overwriting anything already at its path.
                if (src is not null) File.Copy(src, path, true);
                else next.Add((path, target));
            }
            if (next.Count == pending.Count) break;
            pending = next;
        }
    }

    private static bool IsAr(string path)
    {
        using var input = File.OpenRead(path);
        var magic = new byte[8];
        // Files shorter than eight bytes are not taken as ar.
        return input.Read(magic, 0, 8) == 8 && Encoding.ASCII.GetString(magic) == "!<arch>\n";
    }

    /// <summary>Picon "packages" are usually .ipk: an ar archive whose members are
    /// written out as plain files.</summary>
    static void ExtractAr(string path, string dest)
    {
        using var input = File.OpenRead(path);
        // Skips the eight-byte global header; each member then has a 60-byte header with the name
        // in its first 16 bytes and the decimal size at offset 48.
        input.Position = 8;
        var head = new byte[60];
        while (input.Position + 60 <= input.Length)
        {
            input.ReadExactly(head);
            var name = Encoding.ASCII.GetString(head, 0, 16).Trim();
            // A malformed size throws here and is wrapped into BoxException by Extract.
            long size = long.Parse(Encoding.ASCII.GetString(head, 48, 10).Trim());
            // Member data is padded to an even length: size 5 occupies 6 bytes before the next
            // header.
            long next = input.Position + size + size % 2;
            long remaining = size;
            // BSD long name "#1/N": the name is the first N bytes of the data, so those bytes are
            // not written out.
            if (name.StartsWith("#1/") && int.TryParse(name[3..], out var longName))
            {
                var buf = new byte[longName]; input.ReadExactly(buf);
                name = Encoding.UTF8.GetString(buf).TrimEnd('\0');
                remaining -= longName;
            }
            // GNU names end in '/'; the tables named "/" and "//" become empty and are skipped.
            name = name.TrimEnd('/');
            if (name.Length > 0)
            {
                // Only the file name is kept, so members are written flat into dest.
                var target = SafePath(dest, Path.GetFileName(name));
                if (target is not null)
                {
                    using var output = File.Create(target);
                    var buf = new byte[81920];
                    while (remaining > 0)
                    {
                        var n = input.Read(buf, 0, (int)Math.Min(buf.Length, remaining));
                        // A truncated file stops the copy early.
                        if (n <= 0) break;
                        output.Write(buf, 0, n); remaining -= n;
                    }
                }
            }
            // Seeking to the computed next header keeps the walk aligned even when a member was
            // skipped or only partly read.
            input.Position = next;
        }
    }
}

/// <summary>What the dialog decides per selected picture: skip a file the box already has.</summary>
public sealed class PiconUploadPlan
{
    public required PiconPackage Package { get; init; }
    public required string Directory { get; set; }
    public required IReadOnlySet<string> Existing { get; init; }
    public required IReadOnlyList<(string Name, string Path)> Matching { get; init; }
    public bool UploadAll { get; set; }
    /// <summary>
    /// Defaults to true, so pictures the box already has are sent again unless this is turned off.
    /// </summary>
    public bool Overwrite { get; set; } = true;

    /// <summary>Every picture of the package, ordered by name.</summary>
    public IReadOnlyList<(string Name, string Path)> All =>
        Package.Files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => (f.Key, f.Value)).ToList();

    /// <summary>What will actually be uploaded with the chosen filters.</summary>
    public IReadOnlyList<(string Name, string Path)> Selection
    {
        get
        {
            var list = UploadAll ? All : Matching;
            // Without Overwrite, names already on the box are dropped, compared without regard to
            // case.
            return Overwrite ? list : list.Where(f => !Existing.Contains(f.Name)).ToList();
        }
    }

    /// <summary>
    /// Counts matching pictures the box lacks, whatever Overwrite and UploadAll are set to.
    /// </summary>
    public int MatchingNew => Matching.Count(f => !Existing.Contains(f.Name));

    public static PiconUploadPlan Make(PiconPackage package, string directory, IEnumerable<string> existing, IEnumerable<string> references)
    {
        var matching = new List<(string, string)>();
        var seen = new HashSet<string>();
        foreach (var reference in references)
        {
            // The first of the reference's file names that the package holds wins.
            var hit = Picon.FileNames(reference).FirstOrDefault(package.Files.ContainsKey);
            // Several references resolving to the same picture add it once, in the order of the
            // first such reference.
            if (hit is not null && seen.Add(hit)) matching.Add((hit, package.Files[hit]));
        }
        return new() { Package = package, Directory = directory, Existing = existing.ToHashSet(StringComparer.OrdinalIgnoreCase), Matching = matching };
    }
}
