namespace Bouquetier.Core;

/// <summary>Eindeutiger Schlüssel eines Senders: SID:TSID:ONID:Namespace.</summary>
/// <remarks>
/// A record struct compares all four fields, so it works as a dictionary and set key.
/// </remarks>
public readonly record struct ServiceKey(uint Sid, uint Tsid, uint Onid, uint Ns);

/// <summary>Fernsehen und Radio als eigene Bouquet-Typen getrennt.</summary>
public enum MediaKind { Tv, Radio }

public static class MediaKinds
{
    /// <summary>
    /// Only types 0x2 and 0xA count as radio; every other value, unknown ones included, counts as
    /// TV.
    /// </summary>
    public static MediaKind Of(uint serviceType) =>
        serviceType is 0x2 or 0xA ? MediaKind.Radio : MediaKind.Tv;

    public static string Extension(this MediaKind kind) => kind == MediaKind.Tv ? "tv" : "radio";
}
