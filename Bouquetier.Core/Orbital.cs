using System.Globalization;

namespace Bouquetier.Core;

/// <summary>
/// Formats a satellite orbital position — an integer in tenths of a degree, as it sits on
/// the transponder record — the way a receiver shows it: <c>283</c> → <c>28.3E</c>,
/// <c>-16</c> → <c>1.6W</c>.
/// </summary>
public static class Orbital
{
    /// <summary>Format <paramref name="position"/>; a negative input is shifted up by a full
    /// circle first, and anything past 180 degrees is shown as west.</summary>
    public static string Format(int position)
    {
        // 3600 tenths is a full circle, so -16 becomes 3584.
        var degrees = position < 0 ? position + 3600 : position;
        // Up to 1800 inclusive shows as east; 3584 gives (3600 - 3584) / 10 = 1.6W.
        return degrees <= 1800
            ? (degrees / 10.0).ToString("0.0", CultureInfo.InvariantCulture) + "E"
            : ((3600 - degrees) / 10.0).ToString("0.0", CultureInfo.InvariantCulture) + "W";
    }
}
