using System.Text.RegularExpressions;

namespace Bouquetier.Core;

/// <summary>
/// A service along with the tuning data it actually points at: who runs it
/// and where the transponder sits.
/// </summary>
public sealed partial record Service(
    ServiceKey Key,
    uint Type,
    string Name,
    string Provider,
    string Position,
    bool Encrypted = false)
{
    /// <summary>
    /// Whether the service counts as TV or radio, derived from its service type.
    /// </summary>
    public MediaKind Kind => MediaKinds.Of(Type);

    /// <summary>
    /// A data (datacast) service — teletext, EPG carriers and the like —
    /// carries no audio or video.
    /// </summary>
    /// <remarks>
    /// True when <see cref="Kind"/> is TV but the type is not one of the
    /// known video types.
    /// </remarks>
    public bool IsData => Kind == MediaKind.Tv && !VideoTypes.Contains(Type);

    /// <summary>
    /// Anchored at both ends, so a name matches only when it is entirely digits, an optional H, V,
    /// L or R, then " SID " and a hex number; a real name that merely contains such text does not
    /// match.
    /// </summary>
    [GeneratedRegex(@"^\d+[HVLR]? SID 0x[0-9a-fA-F]+$")]
    private static partial Regex ScanName();

    /// <summary>A name without any letter or digit, or a scanner placeholder such as
    /// <c>11778V SID 0x1a</c>.</summary>
    public bool IsNameless
    {
        get
        {
            // Trimmed first so leading or trailing spaces don't defeat the anchored pattern.
            var name = Name.Trim();
            // An empty or whitespace-only name has no letter or digit, so it counts as nameless.
            return !name.Any(char.IsLetterOrDigit) || ScanName().IsMatch(name);
        }
    }

    /// <summary>Video service types — HEVC, H.264 and the like.</summary>
    private static readonly HashSet<uint> VideoTypes =
        [1, 4, 5, 6, 11, 17, 19, 22, 24, 25, 27, 31, 134, 195, 211];

    /// <summary>
    /// The service reference pointing at this service on its transponder.
    /// </summary>
    /// <remarks>
    /// Fields, in order: <c>1:0:type:sid:tsid:onid:ns:0:0:0:</c>, the numbers in hexadecimal.
    /// </remarks>
    public string Reference =>
        $"1:0:{Type:X}:{Key.Sid:X}:{Key.Tsid:X}:{Key.Onid:X}:{Key.Ns:X}:0:0:0:";
}
