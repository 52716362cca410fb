using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Options de décodage des images utilisateur : ImageSharp ne lit QUE ces formats (aucun
/// décodeur natif non managé, donc aucun contrat d'en-tête mémoire à respecter), les
/// métadonnées sont ignorées (EXIF inclus) et la configuration est propre au processus —
/// sans <c>Configuration.Default</c> partagé ni auto-enregistrement de formats
/// d'extensions externes, qui pourraient charger des décodeurs natifs selon la version.
/// </summary>
public static class SafeImageDecoding
{
    /// <summary>
    /// Shared by every caller: one instance for the whole process, built from these four modules
    /// only.
    /// </summary>
    public static readonly DecoderOptions Options = new()
    {
        Configuration = new Configuration(
            new JpegConfigurationModule(),
            new PngConfigurationModule(),
            new BmpConfigurationModule(),
            new GifConfigurationModule()),
        SkipMetadata = true,
    };
}
