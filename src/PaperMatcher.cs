/*
 * Picks a paper option for a requested print medium by matching each option's size within a
 * tolerance and filtering by name patterns. Pick trims and lowercases the paper key, sends
 * photo-sheet media to options near 400 by 600 and strip keys to options near 200 by 600, and
 * returns null for any other medium. Prefer returns the driver default when it is among the
 * candidates, otherwise the first candidate in list order. NeedsLandscape compares image and paper
 * orientation on its own.
 */
using System.Text.RegularExpressions;

namespace Quabetro.Hardware.Services;

public sealed record PrintMedia(string Paper, string Layout);

public sealed record PaperOption(string Name, int Width, int Height);

public static class PaperMatcher
{
    private const int Tolerance = 20;

    private static readonly (int Min, int Max) Photo4x6 = (400, 600);
    private static readonly (int Min, int Max) Strip2x6 = (200, 600);

    /// <summary>
    /// A plain "cut" also matches inside "no cut", so IsCutVariant rejects any name that NoCutName
    /// matches as well.
    /// </summary>
    private static readonly Regex CutName = new(@"2\s*(inch|in\b|""|”|-?pouces?)|(?<![x×]\s*)\b6\s*[x×]\s*2\b|\b2\s*[x×]\s*6\b|\b2\s*-?\s*up\b|\bcut\b|découpe", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex NoCutName = new(@"no\s*-?\s*cut|sans\s+découpe", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a 4x6 size followed by "x2"; IsDoubledPhoto excludes names that are also cut
    /// variants.
    /// </summary>
    private static readonly Regex DoubledPhotoName = new(@"(4\s*[x×]\s*6|6\s*[x×]\s*4)\s*[)\]]?\s*[x×]\s*2\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StripSheetName = new(@"\bPR\s*\(?\s*4\s*[x×]\s*6\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsCutVariant(string name)
        => CutName.IsMatch(name) && !NoCutName.IsMatch(name);

    public static bool IsTwoUp(PrintMedia? media)
        => string.Equals(media?.Layout?.Trim(), "two_up", StringComparison.OrdinalIgnoreCase);

    public static bool UsesPhotoSheet(PrintMedia? media)
    {
        if (media is null || string.IsNullOrWhiteSpace(media.Paper))
            return false;

        var paper = media.Paper.Trim().ToLowerInvariant();
        return IsTwoUp(media) || paper is "dnp_15x10" or "dnp_10x15";
    }

    public static bool IsDoubledPhoto(string name)
        => DoubledPhotoName.IsMatch(name) && !IsCutVariant(name);

    public static PaperOption? Pick(
        IReadOnlyList<PaperOption> options,
        PrintMedia? media,
        PaperOption? driverDefault = null)
    {
        if (media is null || string.IsNullOrWhiteSpace(media.Paper))
            return null;

        var paper = media.Paper.Trim().ToLowerInvariant();
        var twoUp = IsTwoUp(media);

        if (UsesPhotoSheet(media))
        {
            // Doubled-photo options are dropped even when their size fits.
            var photos = options.Where(o => Fits(o, Photo4x6) && !IsDoubledPhoto(o.Name)).ToList();
            if (photos.Count == 0)
                return null;

            // If every fitting photo option is a cut variant, the filtered list is empty and null
            // is returned.
            if (!twoUp)
                return Prefer(photos.Where(o => !IsCutVariant(o.Name)), driverDefault);

            // For two-up, options named as cut come first, then names matching StripSheetName,
            // then any fitting photo option.
            var explicitCut = Prefer(photos.Where(o => IsCutVariant(o.Name)), driverDefault);
            if (explicitCut is not null)
                return explicitCut;

            return Prefer(photos.Where(o => StripSheetName.IsMatch(o.Name)), driverDefault)
                ?? Prefer(photos, driverDefault);
        }

        if (paper is "strip_5x15" or "strip_15x5")
            return Prefer(options.Where(o => Fits(o, Strip2x6)), driverDefault);

        return null;
    }

    private static PaperOption? Prefer(IEnumerable<PaperOption> candidates, PaperOption? driverDefault)
    {
        var list = candidates.ToList();
        // Contains uses record value equality, so a default with the same name and size matches
        // even if it is a different instance.
        if (driverDefault is not null && list.Contains(driverDefault))
            return driverDefault;
        return list.FirstOrDefault();
    }

    public static bool NeedsLandscape(int imageWidth, int imageHeight, int paperWidth, int paperHeight)
    {
        // A square image or square paper never asks for rotation.
        if (imageWidth == imageHeight || paperWidth == paperHeight)
            return false;

        var imageLandscape = imageWidth > imageHeight;
        var paperLandscape = paperWidth > paperHeight;
        return imageLandscape != paperLandscape;
    }

    private static bool Fits(PaperOption o, (int Min, int Max) target)
    {
        // Orientation is ignored; 610 by 410 gives min 410 and max 610, each within 20 of (400,
        // 600), so it fits.
        var min = Math.Min(o.Width, o.Height);
        var max = Math.Max(o.Width, o.Height);
        return Math.Abs(min - target.Min) <= Tolerance &&
               Math.Abs(max - target.Max) <= Tolerance;
    }
}
