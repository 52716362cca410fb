using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Watermark "essai": a dense diagonal text pattern (tiled) plus a bold centered diagonal
/// badge, drawn onto the image. Deliberately visible.
/// </summary>
internal static class WatermarkOverlay
{
    private const string Label = "Quabetro · Essai";
    // ~-24 degrees: classic diagonal stamp.
    private const float AngleDeg = -24f;

    public static void Apply(Image<Rgba32> image)
    {
        int w = image.Width, h = image.Height;
        if (w <= 0 || h <= 0) return;

        if (!SystemFonts.TryGet("Arial", out var family))
        {
            ApplyBandFallback(image); // no suitable font in the container → safe minimal mark
            return;
        }

        // Text size tracks the shorter side, with a 16 px floor so small images stay readable.
        float small = Math.Max(16f, Math.Min(w, h) * 0.042f);
        // The badge is always at least 4 px larger than the tiled text.
        float badge = Math.Max(small + 4f, Math.Min(w, h) * 0.085f);
        var font = family.CreateFont(small, FontStyle.Bold);
        var badgeFont = family.CreateFont(badge, FontStyle.Bold);

        // Step is a fraction of each side: a 1000x800 image gives stamps every 360 px across and
        // 160 px down.
        float stepX = w * 0.36f;
        float stepY = h * 0.20f;
        float angle = AngleDeg * (float)(Math.PI / 180.0);

        image.Mutate(ctx =>
        {
            // Tiled rows of diagonal text, covering well beyond the visible frame.
            for (int y = -2; y < (int)Math.Ceiling(h * 2 / stepY) + 2; y++)
            {
                // Loops start at -2 and run to twice the size so rotated rows still cover the
                // corners after the -24 degree tilt.
                for (int x = -2; x < (int)Math.Ceiling(w * 2 / stepX) + 2; x++)
                {
                    float cx = x * stepX;
                    float cy = y * stepY;
                    DrawRotatedText(ctx, font, Label, cx, cy, angle);
                }
            }

            // Dominant center badge: a larger diagonal stamp across the middle of the photo.
            DrawRotatedText(ctx, badgeFont, Label, w / 2f, h / 2f, angle);
        });
    }

    private static void DrawRotatedText(IImageProcessingContext ctx, Font font, string text, float x, float y, float angleRad)
    {
        var styled = new RichTextOptions(font)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Origin = new SixLabors.ImageSharp.PointF(x, y),
        };

        // Semi-transparent white fill over a darker outline keeps the label visible on both light
        // and dark photos.
        var brush = Brushes.Solid(Color.FromRgba(255, 255, 255, 145));
        var pen = Pens.Solid(Color.FromRgba(0, 0, 0, 110), 1.5f);

        // Rotate around the stamp's own center so each copy stays legible and on its spot.
        var transform = System.Numerics.Matrix3x2.CreateRotation(angleRad, new System.Numerics.Vector2(x, y));
        ctx.SetDrawingTransform(transform);
        ctx.DrawText(styled, text, pen);
        // The fill is drawn after the outline so it sits on top of the stroke.
        ctx.DrawText(styled, text, brush);
        // The transform is reset so later drawing on the same context is not rotated.
        ctx.SetDrawingTransform(System.Numerics.Matrix3x2.Identity);
    }

    // Safety net if the container ever ships without the expected font: faint dark bands.
    private static void ApplyBandFallback(Image<Rgba32> image)
    {
        var band = Color.FromRgba(0, 0, 0, 48);
        image.Mutate(ctx =>
        {
            // Step is Height / 5, at least 1 px so the loop advances below 5 px.
            for (int y = -image.Height; y < image.Height * 2; y += Math.Max(1, image.Height / 5))
            {
                ctx.Fill(band, new SixLabors.ImageSharp.RectangleF(-image.Width, y, image.Width * 3, image.Height / 14));
            }
        });
    }
}
