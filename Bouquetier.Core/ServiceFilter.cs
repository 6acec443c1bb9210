/*
 * Narrows a service list by combining every set condition with AND. The name and provider queries
 * become predicates in which % and * stand for any text. Describe puts into translated words how a
 * query will be read, with the same wildcard cases that Matcher uses.
 */
using System.Text.RegularExpressions;

namespace Bouquetier.Core;

/// <summary>
/// Arbeitsfilter für die Senderliste. Reine Fachlogik, unabhängig von der
/// Oberfläche.
/// </summary>
public sealed record ServiceFilter(
    string NameQuery = "",
    string ProviderQuery = "",
    string? Position = null,
    MediaKind? Kind = null,
    bool HideData = false,
    bool HideNameless = false,
    bool OnlyFreeToAir = false,
    bool OnlyUnused = false)
{
    /// <summary>
    /// Evaluated lazily when the result is enumerated. OnlyUnused has no effect when used is null.
    /// </summary>
    public IEnumerable<Service> Apply(IEnumerable<Service> services,
        IReadOnlySet<ServiceKey>? used = null)
    {
        // The matchers are built once per call, not once per service.
        var name = Matcher(NameQuery);
        var provider = Matcher(ProviderQuery);
        return services.Where(s =>
            (Kind is null || s.Kind == Kind)
            && (Position is null || s.Position == Position)
            && (!HideData || !s.IsData)
            && (!HideNameless || !s.IsNameless)
            && (!OnlyFreeToAir || !s.Encrypted)
            && (!OnlyUnused || used is null || !used.Contains(s.Key))
            && name(s.Name)
            && provider(s.Provider));
    }

    /// <summary>Erläutert, wie ein Suchbegriff verstanden wird, damit Platzhalter
    /// in der Oberfläche nicht wortlos einen Filter einschränken. Liefert
    /// null, wenn nichts zu erläutern ist.</summary>
    public static string? Describe(string query, string field)
    {
        var q = query.Trim();
        if (q.Length == 0) return null;
        var wildcard = q.IndexOfAny(['%', '*']) >= 0;
        var core = q.Trim('%', '*');
        var leading = q[0] is '%' or '*';
        var trailing = q[^1] is '%' or '*';
        var inner = core.IndexOfAny(['%', '*']) >= 0;

        // A query made only of wildcards, such as "*", matches every name.
        if (wildcard && core.Length == 0)
            return Loc.F("%@ passt auf Muster „%@“", field, q);
        // "ORF" and "*ORF*" are both read as a substring search for ORF.
        if (!wildcard || (leading && trailing && !inner))
            return Loc.F("%@ enthält „%@“", field, core);
        if (inner)
            return Loc.F("%@ passt auf Muster „%@“", field, q);
        // "ORF*" means begins with, and "*ORF" means ends with.
        if (trailing && !leading) return Loc.F("%@ beginnt mit „%@“", field, core);
        if (leading && !trailing) return Loc.F("%@ endet auf „%@“", field, core);
        return Loc.F("%@ ist genau „%@“", field, core);
    }

    /// <summary>Platzhaltersuche mit % und * als beliebigen Teilzeichenketten.</summary>
    public static Func<string, bool> Matcher(string query)
    {
        var q = query.Trim();
        // An empty or blank query lets everything through.
        if (q.Length == 0) return _ => true;
        if (q.IndexOfAny(['%', '*']) < 0)
            return s => s.Contains(q, StringComparison.CurrentCultureIgnoreCase);

        // Each % or * becomes ".*" and every other character is escaped, with the pattern anchored
        // at both ends, e.g. "ORF*" gives "^ORF.*$".
        var pattern = "^" + string.Concat(q.Select(c =>
            c is '%' or '*' ? ".*" : Regex.Escape(c.ToString()))) + "$";
        // Ignores case with the invariant culture, unlike the substring branch above, which uses
        // the current culture.
        var regex = new Regex(pattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return s => regex.IsMatch(s);
    }
}
