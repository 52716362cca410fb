using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Applique au tirage le réglage de couleurs de l'opérateur (déjà borné par
/// <see cref="PrintColor.Clamped"/>) : chaque réglage à 0 laisse l'image telle quelle.
/// </summary>
public static class PrintColorCorrection
{
    public static void Apply(Image<Rgb24> image, PrintColor color)
    {
        if (color.IsIdentity) return;
        image.Mutate(ctx =>
        {
            if (color.Brightness != 0) ctx.Brightness((float)(1 + color.Brightness / 100));
            if (color.Contrast != 0) ctx.Contrast((float)(1 + color.Contrast / 100));
            if (color.Saturation != 0) ctx.Saturate((float)(1 + color.Saturation / 100));
            if (color.Warmth != 0)
            {
                // Plus chaud : le rouge monte et le bleu baisse d'autant.
                var shift = (float)(color.Warmth / 200);
                var matrix = ColorMatrix.Identity;
                matrix.M11 = 1 + shift;
                matrix.M33 = 1 - shift;
                ctx.Filter(matrix);
            }
        });
    }
}
