namespace Bouquetier.Core;

/// <summary>A transponder: a <c>1:0:</c> tuning marker and what it points at.</summary>
public sealed record Transponder(uint Ns, uint Tsid, uint Onid, string Data)
{
    /// <summary>For a satellite data block, its payload read as an orbital position; a fixed label
    /// for cable and terrestrial data; <c>null</c> for anything else or an unreadable position.</summary>
    public string? Position => Data switch
    {
        _ when Data.StartsWith("s ") =>
            Data[2..].Split(':') is { Length: > 4 } f
            && int.TryParse(f[4], out var p) ? Orbital.Format(p) : null,
        _ when Data.StartsWith("c ") => "Kabel",
        _ when Data.StartsWith("t ") => "Terrestrisch",
        _ => null,
    };
}
