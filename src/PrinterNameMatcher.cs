using System.Text.RegularExpressions;

namespace Quabetro.Hardware.Services;

/// <summary>Une imprimante installée, telle que vue par le système.</summary>
public sealed record PrinterCandidate(string Name, bool IsDefault, bool Offline, string Transport);

/// <summary>
/// Retrouve, parmi les imprimantes installées, celle qui correspond au nom demandé :
/// égalité exacte, puis nom compacté, puis jetons de modèle. Une correspondance ambiguë
/// ne renvoie rien.
/// </summary>
public static class PrinterNameMatcher
{
    private static readonly Regex NonAlnum = new("[^a-z0-9]+", RegexOptions.Compiled);

    private static readonly Regex Words = new("[a-z0-9]+", RegexOptions.Compiled);

    // Suffixe « (copie 1) » ajouté par le système aux doublons d'une même imprimante.
    private static readonly Regex CopySuffix = new(
        @"\s*\((?:copy|copie|copia|copiar|c[oó]pia|kopie|kopia|kopio|kopya|kopi)\s*\d+\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Nom installé correspondant à <paramref name="wanted"/>, ou <c>null</c>.</summary>
    public static string? Resolve(string? wanted, IEnumerable<string> installed)
    {
        if (string.IsNullOrWhiteSpace(wanted))
            return null;

        var names = installed.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        var target = wanted.Trim();

        var exact = names.FirstOrDefault(n => string.Equals(n, target, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;

        var compact = Compact(target);
        // A name made only of symbols compacts to empty; matching it would hit every such name, so
        // that step is skipped.
        if (compact.Length > 0)
        {
            // Compacted names remove spaces and punctuation: "HP LaserJet-500" and "hplaserjet500"
            // match. Two or more matches give null and stop here, without falling back to model
            // tokens.
            var compactMatches = names.Where(n => Compact(n) == compact).ToList();
            if (compactMatches.Count == 1)
                return compactMatches[0];
            if (compactMatches.Count > 1)
                return null;
        }

        // The last step compares model tokens only: words of 3 or more characters with both
        // letters and digits, such as "m404" or "ds620".
        var models = ModelTokens(target);
        if (models.Count == 0)
            return null;

        var modelMatches = names.Where(n => ModelTokens(n).Overlaps(models)).ToList();
        // A single overlap is needed; a shared model token between two printers gives null.
        return modelMatches.Count == 1 ? modelMatches[0] : null;
    }

    /// <summary>Comme <see cref="Resolve"/>, avec un choix automatique à défaut de correspondance.</summary>
    public static string? ResolveWithFallback(string? wanted, IEnumerable<PrinterCandidate> installed)
    {
        var named = installed.Where(p => !string.IsNullOrWhiteSpace(p.Name)).ToList();
        // The automatic choice is used only when Resolve gives null, which includes an ambiguous
        // match.
        return Resolve(wanted, named.Select(p => p.Name)) ?? PickAutomatic(named);
    }

    /// <summary>
    /// Choix automatique : USB d'abord, puis réseau, puis le reste, les imprimantes virtuelles
    /// en dernier ; à transport égal, la connectée par défaut, puis toute connectée, puis
    /// l'ordre d'énumération.
    /// </summary>
    public static string? PickAutomatic(IEnumerable<PrinterCandidate> installed) =>
        installed
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Select((p, index) => (Printer: p, Index: index))
            .OrderBy(x => TransportRank(x.Printer.Transport))
            .ThenBy(x => x.Printer.IsDefault && !x.Printer.Offline ? 0
                : !x.Printer.Offline ? 1
                : x.Printer.IsDefault ? 2
                : 3)
            .ThenBy(x => x.Index)
            .Select(x => x.Printer.Name)
            .FirstOrDefault();

    /// <summary>
    /// Transport strings must match exactly, case included; any other value ranks 2, between
    /// network and virtual.
    /// </summary>
    private static int TransportRank(string? transport) => transport switch
    {
        "usb" => 0,
        "network" => 1,
        "virtual" => 3,
        _ => 2,
    };

    /// <summary>Clé commune à une imprimante et à ses doublons « (copie n) ».</summary>
    public static string TwinKey(string name) =>
        Compact(CopySuffix.Replace(name.Trim(), ""));

    /// <summary>
    /// Si l'imprimante choisie est hors ligne et qu'un unique doublon non virtuel est
    /// connecté, renvoie ce doublon ; sinon le choix reste inchangé.
    /// </summary>
    public static string PreferOnlineTwin(string chosen, IEnumerable<PrinterCandidate> installed)
    {
        var named = installed.Where(p => !string.IsNullOrWhiteSpace(p.Name)).ToList();
        var current = named.FirstOrDefault(p => string.Equals(p.Name, chosen, StringComparison.OrdinalIgnoreCase));
        if (current is null || !current.Offline)
            return chosen;

        var key = TwinKey(chosen);
        // An empty key would match every name that compacts to empty, so no twin is sought.
        if (key.Length == 0)
            return chosen;

        var twins = named
            .Where(p => !string.Equals(p.Name, chosen, StringComparison.OrdinalIgnoreCase)
                        && !p.Offline
                        && p.Transport != "virtual"
                        && TwinKey(p.Name) == key)
            .ToList();
        // Zero or several online twins keep the original choice, to avoid an arbitrary pick.
        return twins.Count == 1 ? twins[0].Name : chosen;
    }

    private static string Compact(string name) =>
        NonAlnum.Replace(name.ToLowerInvariant(), "");

    private static HashSet<string> ModelTokens(string name) =>
        Words.Matches(name.ToLowerInvariant())
            .Select(m => m.Value)
            .Where(w => w.Length >= 3 && w.Any(char.IsDigit) && w.Any(char.IsLetter))
            .ToHashSet();
}
