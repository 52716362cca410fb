namespace Quabetro.Hardware.Services;

/// <summary>Une image d'impression décodée depuis une data-url, avec son extension de fichier.</summary>
public sealed record DecodedPrintImage(byte[] Bytes, string MimeType, string Extension);

/// <summary>
/// Décode une image d'impression transmise sous forme de data-url (<c>data:image/jpeg;
/// base64,…</c>) et sait l'écrire dans le spool.
/// </summary>
public static class PrintImageSource
{
    /// <summary>Dossier du spool, sous le dossier des données.</summary>
    public const string SpoolFolder = "print-spool";

    /// <summary>Taille décodée maximale acceptée (64 Mo).</summary>
    public const long MaxDecodedBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Files in the spool older than this are removed at the next write.
    /// </summary>
    private static readonly TimeSpan SpoolMaxAge = TimeSpan.FromHours(1);

    // Formats acceptés et leur extension ; tout autre type MIME est refusé.
    private static readonly IReadOnlyDictionary<string, string> ExtensionByMime =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["image/jpeg"] = ".jpg",
            ["image/jpg"] = ".jpg",
            ["image/png"] = ".png",
            ["image/bmp"] = ".bmp",
            ["image/gif"] = ".gif",
        };

    /// <summary>Vrai pour une source transmise sous forme de data-url.</summary>
    public static bool IsDataUrl(string? value) =>
        value is not null && value.TrimStart().StartsWith("data:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Décode une data-url. Renvoie l'image, ou <c>null</c> et un libellé destiné au
    /// manifeste (donc jamais aux logs persistants).
    /// </summary>
    public static (DecodedPrintImage? Image, string? Error) Decode(string dataUrl, long maxBytes = MaxDecodedBytes)
    {
        // Trimmed once, so the comma index and the payload slice below use the same string.
        var trimmed = dataUrl.Trim();
        var comma = trimmed.IndexOf(',');
        if (!IsDataUrl(trimmed) || comma < 0)
            return (null, "Image illisible : donnée incomplète.");

        // Skipping the five characters of "data:" leaves the header before the comma;
        // "data:image/png;base64" gives ["image/png", "base64"], and "base64" counts in any later
        // token.
        var tokens = trimmed[5..comma].Split(';', StringSplitOptions.TrimEntries);
        var mime = tokens[0];
        var base64 = tokens.Skip(1).Any(p => p.Equals("base64", StringComparison.OrdinalIgnoreCase));
        if (!ExtensionByMime.TryGetValue(mime, out var extension))
        {
            // The caller's MIME text goes into the message, so it is cut to 40 characters to keep
            // the label short.
            var shown = mime.Length == 0 ? "inconnu" : Truncate(mime, 40);
            return (null, $"Format d'image non pris en charge pour l'impression : {shown}.");
        }
        if (!base64)
            return (null, "Image illisible : encodage non pris en charge.");

        // Counts only what follows the first comma, so a data-url ending right after the comma is
        // reported as empty rather than as bad base64.
        var payloadLength = trimmed.Length - comma - 1;
        if (payloadLength == 0)
            return (null, "Image illisible : donnée vide.");
        // Décodé ≤ 3 × taille encodée : poser le plafond AVANT de convertir, pour
        // qu'une data-url malveillante ne fasse pas un FromBase64String de plusieurs Go.
        if ((long)payloadLength / 4 * 3 > maxBytes)
            return (null, "Image trop lourde pour l'impression.");

        try
        {
            // Decodes only the part after the comma; a FormatException from bad characters or
            // length becomes a label instead of escaping.
            var bytes = Convert.FromBase64String(trimmed[(comma + 1)..]);
            return (new DecodedPrintImage(bytes, mime.ToLowerInvariant(), extension), null);
        }
        catch (FormatException)
        {
            return (null, "Image illisible : base64 invalide.");
        }
    }

    /// <summary>Écrit l'image dans le spool et renvoie le chemin.</summary>
    public static string WriteToSpool(string dataDir, DecodedPrintImage image, string jobId)
    {
        var folder = Path.Combine(dataDir, SpoolFolder);
        Directory.CreateDirectory(folder);
        // Un fichier non réclamé (projet supprimé juste après le décodage, manifeste
        // purgé) ne doit pas s'accumuler dans le spool.
        PurgeStale(folder, DateTime.UtcNow - SpoolMaxAge);
        // The jobId goes straight into the file name; the same jobId and extension overwrite an
        // earlier file.
        var path = Path.Combine(folder, $"print-{jobId}{image.Extension}");
        File.WriteAllBytes(path, image.Bytes);
        return path;
    }

    /// <summary>Supprime un fichier du spool ; tolérant, pour les nettoyages secondaires.</summary>
    public static bool TryDelete(string path)
    {
        try
        {
            // Any failure, including a missing folder or a locked file, gives false instead of an
            // exception.
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Version lisible pour les journaux persistants : une data-url de plusieurs Mo y
    /// envahirait la rétention des logs.
    /// </summary>
    public static string Describe(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
            return "(vide)";
        if (!IsDataUrl(imagePath))
            return Printable(Truncate(imagePath.Trim(), 160));
        var trimmed = imagePath.Trim();
        var comma = trimmed.IndexOf(',');
        // Assumes base64, so the size is an estimate: 4096 encoded characters show as 3 Ko.
        var kb = comma < 0 ? 0L : (trimmed.Length - comma - 1) * 3L / 4L / 1024L;
        var header = comma < 0 ? Truncate(trimmed, 40) : Truncate(trimmed[..comma], 40);
        return $"{Printable(header)} ({kb} Ko)";
    }

    public static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max] + "…";

    /// <summary>
    /// Control characters are swapped for '?' so a line break in a path or header cannot forge
    /// extra log lines.
    /// </summary>
    private static string Printable(string value) =>
        value.Any(char.IsControl) ? new string(value.Select(c => char.IsControl(c) ? '?' : c).ToArray()) : value;

    private static void PurgeStale(string folder, DateTime olderThanUtc)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "print-*"))
            {
                // Only files named "print-*" are touched, so other files in the folder stay put.
                if (File.GetLastWriteTimeUtc(file) < olderThanUtc) TryDelete(file);
            }
        }
        catch
        {
            // Le dossier peut disparaître entre l'énumération et l'effacement ; sans incidence.
        }
    }
}
