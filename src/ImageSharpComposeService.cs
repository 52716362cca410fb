/*
 * Lays out photos found on disk in a grid on a fixed 1800x1200 white canvas, then saves the canvas
 * as a JPEG plus a small JSON sidecar. BuildGrid gives one slot per photo, and each photo is
 * cropped to its slot and drawn. When no photo is found, four empty framed slots are drawn
 * instead. Any exception, cancellation included, is returned as a failed ComposeResult rather than
 * thrown.
 */
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.PixelFormats;

namespace Quabetro.Hardware.Services;

public sealed class ImageSharpComposeService : IComposeService
{
    private const int CanvasWidth = 1800;
    private const int CanvasHeight = 1200;

    public async Task<ComposeResult> ComposeAsync(string outPath, object? template = null, IReadOnlyList<string>? rawPaths = null, bool watermark = false, CancellationToken cancellationToken = default)
    {
        try
        {
            var directory = Path.GetDirectoryName(outPath);
            // A bare file name has no directory part, so creation is skipped and the file is
            // written relative to the current directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            using Image<Rgba32> canvas = new(CanvasWidth, CanvasHeight, Color.White);
            // Blank or missing paths are dropped without error, so the slot count and the
            // sidecar's rawCount cover only files that were found.
            var existingPaths = rawPaths?.Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).ToList() ?? [];
            if (existingPaths.Count > 0)
            {
                var slots = BuildGrid(existingPaths.Count);
                for (var i = 0; i < existingPaths.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var slot = slots[i];
                    using var photo = await Image.LoadAsync<Rgba32>(SafeImageDecoding.Options, existingPaths[i], cancellationToken);
                    // Crop mode scales the photo to cover the slot and trims the overflow, so each
                    // photo fills its slot exactly without stretching.
                    photo.Mutate(ctx => ctx.Resize(new ResizeOptions
                    {
                        Size = new Size(slot.Width, slot.Height),
                        Mode = ResizeMode.Crop
                    }));
                    canvas.Mutate(ctx => ctx.DrawImage(photo, new Point(slot.X, slot.Y), 1f));
                }
            }
            else
            {
                DrawPlaceholderGrid(canvas);
            }

            if (watermark) WatermarkOverlay.Apply(canvas);

            await canvas.SaveAsJpegAsync(outPath, cancellationToken);
            // The sidecar is written after the JPEG, so if this write fails the image already
            // exists on disk while the result still reports failure.
            await File.WriteAllTextAsync(outPath + ".json", $"{{\"label\":\"imagesharp-compose\",\"rawCount\":{existingPaths.Count},\"createdAt\":\"{DateTime.UtcNow:o}\"}}", cancellationToken);
            return new ComposeResult(true, outPath, CanvasWidth, CanvasHeight);
        }
        catch (Exception ex)
        {
            return new ComposeResult(false, Error: ex.Message);
        }
    }

    private static void DrawPlaceholderGrid(Image<Rgba32> canvas)
    {
        var slots = BuildGrid(4);
        foreach (var slot in slots)
        {
            FillRectangle(canvas, slot.X, slot.Y, slot.Width, slot.Height, Color.LightGray);
            // The white fill is inset by 8 on each side, which leaves an 8-pixel gray frame; with
            // four 848x548 slots the white inner area is 832x532.
            FillRectangle(canvas, slot.X + 8, slot.Y + 8, slot.Width - 16, slot.Height - 16, Color.White);
        }
    }

    private static void FillRectangle(Image<Rgba32> image, int x, int y, int width, int height, Color color)
    {
        // Right and bottom edges are capped to the image size and both loops start no lower than
        // zero, so any part of the rectangle outside the image is skipped.
        var right = Math.Min(x + width, image.Width);
        var bottom = Math.Min(y + height, image.Height);
        for (var currentY = Math.Max(0, y); currentY < bottom; currentY++)
            for (var currentX = Math.Max(0, x); currentX < right; currentX++)
                image[currentX, currentY] = color;
    }

    private static List<Slot> BuildGrid(int count)
    {
        // Example: 3 photos give 2 columns and 2 rows, so w = (1800-80-24)/2 = 848 and h =
        // (1200-80-24)/2 = 548, which places the slots at (40,40), (912,40) and (40,612).
        var columns = count <= 1 ? 1 : count <= 4 ? 2 : 3;
        var rows = (int)Math.Ceiling(count / (double)columns);
        const int margin = 40, gap = 24;
        var w = (CanvasWidth - margin * 2 - gap * (columns - 1)) / columns;
        var h = (CanvasHeight - margin * 2 - gap * (rows - 1)) / rows;
        var slots = new List<Slot>(count);
        for (var i = 0; i < count; i++)
        {
            var col = i % columns;
            var row = i / columns;
            slots.Add(new Slot(margin + col * (w + gap), margin + row * (h + gap), w, h));
        }

        return slots;
    }

    private sealed record Slot(int X, int Y, int Width, int Height);
}
