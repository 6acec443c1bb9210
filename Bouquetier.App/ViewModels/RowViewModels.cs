using Bouquetier.Core;

namespace Bouquetier.App.ViewModels;

/// <summary>A bouquet entry: either a service or a marker.</summary>
public sealed class EntryRow
{
    public BouquetEntry Entry { get; }
    public string Reference => Entry.Reference;
    public bool IsMarker => Entry.IsMarker;

    // Markers display their description between dashes.
    public string Name => IsMarker ? $"— {Entry.Description} —"
                                   : (Entry.Description
                                      ?? service?.Name
                                      ?? Entry.Reference);

    private readonly Service? service;
    public EntryRow(BouquetEntry entry, Service? service) { Entry = entry; this.service = service; }
    /// <summary>
    /// Stays null when no service matched, while Provider and Position fall back to empty strings.
    /// </summary>
    public string? ServiceName => service?.Name;
    public string Provider => service?.Provider ?? "";
    public string Position => service?.Position ?? "";
}

/// <summary>A backup file on disk.</summary>
public sealed record BackupItem(string Path, string Label);

/// <summary>
/// Runs the callback at once on the reporting thread, unlike Progress&lt;T&gt;, which posts to the
/// captured synchronisation context.
/// </summary>
internal sealed class DirectProgress : IProgress<string>
{
    private readonly Action<string> report;
    public DirectProgress(Action<string> report) => this.report = report;
    public void Report(string value) => report(value);
}

/// <summary>A bouquet shown in a list, with its count of non-marker entries.</summary>
public sealed class BouquetRow
{
    public BouquetRow(Bouquet bouquet) => Bouquet = bouquet;
    public Bouquet Bouquet { get; }
    public string Name => Bouquet.Name;
    /// <summary>
    /// Recounted on every read and excluding markers: five entries with two markers gives "3".
    /// </summary>
    public string Count => Bouquet.Entries.Count(e => !e.IsMarker).ToString();
}
