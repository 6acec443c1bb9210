using System.Net;
using System.Text.RegularExpressions;

namespace Bouquetier.Core;

/// <summary>
/// satellites.xml, die Bandliste der Senderdatenbank: je &lt;sat&gt;-Element die Orbitalposition
/// in Zehntelgrad und der Name des Bandes.
/// </summary>
public static partial class Satellites
{
    /// <summary>Ein &lt;sat ...&gt;-Element; Gruppe 1 enthält die Attribute.</summary>
    [GeneratedRegex("<sat\\s([^>]*)>")]
    private static partial Regex SatTag();

    /// <summary>OrbitalPosition zu Bandname.</summary>
    public static Dictionary<string, string> Parse(string xml)
    {
        var bands = new Dictionary<string, string>();
        // Regex scan, not an XML parser. Attributes may use either quote style, with no spaces
        // around '='.
        foreach (Match m in SatTag().Matches(xml))
        {
            string attrs = m.Groups[1].Value;
            if (Attribute("name", attrs) is not { } name) continue;
            if (Attribute("position", attrs) is not { } pos) continue;
            // Non-numeric positions are skipped.
            if (!int.TryParse(pos, out int orbital)) continue;
            // A repeated position overwrites the earlier band name. Entities such as &amp; are
            // decoded.
            bands[Orbital.Format(orbital)] = WebUtility.HtmlDecode(name);
        }
        return bands;
    }

    /// <remarks>Ein Leerzeichen oder der Anfang vor dem Attributnamen, sonst greift auch ein Attribut, dessen Name auf diesen endet.</remarks>
    private static string? Attribute(string name, string attrs)
    {
        var m = Regex.Match(attrs, @"(?:^|\s)" + name + @"=(?:""([^""]*)""|'([^']*)')");
        return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : null;
    }
}
