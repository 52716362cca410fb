using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Finition commune des JPEG pris par l'appareil relié : rotation et miroir
/// appliqués au pixel, puis orientation EXIF remise à zéro.
/// </summary>
internal static class TetheredShot
{
    /// <summary>Applique rotation et miroir au fichier et retourne l'orientation EXIF
    /// lue avant traitement.</summary>
    public static int? ApplyGeometry(string path, bool mirror, int rotationDeg)
    {
        var orientation = JpegOrientation.ReadFile(path);
        // Normalises any integer, including negatives: -90 gives 270, and 450 gives 90.
        var rotate = ((rotationDeg % 360) + 360) % 360;
        // Only multiples of 90 are applied; any other angle leaves the pixels unchanged, but the
        // orientation is still reset below.
        if (mirror || rotate == 90 || rotate == 180 || rotate == 270)
        {
            // The image is written to a temporary file because the source stays locked until the
            // Image is disposed; Move then replaces it.
            var rotatedPath = path + ".tmp.jpg";
            using (var image = Image.FromFile(path))
            {
                if (rotate == 90) image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                else if (rotate == 180) image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                else if (rotate == 270) image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                // The mirror is applied after the rotation, so the flip acts on the image as it is
                // after turning.
                if (mirror) image.RotateFlip(RotateFlipType.RotateNoneFlipX);
                SaveJpegHighQuality(image, rotatedPath);
            }
            File.Move(rotatedPath, path, overwrite: true);
        }
        // The orientation is reset even when nothing was rotated, so viewers do not apply the EXIF
        // rotation on top of the pixels.
        JpegOrientation.ResetFile(path);
        // The value returned is the one read before the reset.
        return orientation;
    }

    /// <summary>
    /// Pivots en cours ou terminés, par chemin de fichier : l'appelant peut les
    /// attendre avant de relire l'original.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> Oriented = new(StringComparer.OrdinalIgnoreCase);

    // Un seul pivot en arrière-plan à la fois.
    private static readonly SemaphoreSlim OrientGate = new(1, 1);

    public static void OrientInBackground(string path, int rotationDeg, ILogger logger)
    {
        var rotate = ((rotationDeg % 360) + 360) % 360;
        if (rotate != 90 && rotate != 180 && rotate != 270) return;
        // This early return is only a shortcut; the TryAdd below is what actually prevents running
        // the same path twice.
        if (Oriented.ContainsKey(path)) return;
        // The task is created without starting so that it is registered before it runs, and a
        // waiter always finds it.
        var task = new Task<Task>(async () =>
        {
            await OrientGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var sw = Stopwatch.StartNew();
                ApplyGeometry(path, mirror: false, rotate);
                logger.LogInformation("[capture] original tourné de {Rotation}° en {Ms} ms", rotate, sw.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "[capture] original non tourné : {Path}", path);
            }
            finally
            {
                // Released in finally, so a failed pivot does not block the ones that follow.
                OrientGate.Release();
            }
        });
        // If another call registered the path first, this task is dropped without ever being
        // started.
        if (!Oriented.TryAdd(path, task.Unwrap())) return;
        task.Start(TaskScheduler.Default);
    }

    /// <summary>
    /// Retire la tâche d'orientation du registre — mais seulement après la fin
    /// du pivot (ou au plus 8 s d'attente).
    /// </summary>
    public static async Task ForgetAsync(string path)
    {
        // After 8 s the entry is removed even if the pivot is still running.
        await WaitPendingAsync(path, TimeSpan.FromSeconds(8)).ConfigureAwait(false);
        Oriented.TryRemove(path, out _);
    }

    public static async Task WaitPendingAsync(string path, TimeSpan limit)
    {
        if (!Oriented.TryGetValue(path, out var task) || task.IsCompleted) return;
        // A timeout returns silently and does not say whether the pivot finished.
        await Task.WhenAny(task, Task.Delay(limit)).ConfigureAwait(false);
    }

    private static void SaveJpegHighQuality(Image image, string path)
    {
        var codec = ImageCodecInfo.GetImageEncoders()
            .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
        if (codec == null)
        {
            // With no JPEG encoder found, the file is saved at the encoder's default quality.
            image.Save(path, ImageFormat.Jpeg);
            return;
        }
        // Encodeur JPEG en qualité 95.
        using var encoderParameters = new EncoderParameters(1);
        encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 95L);
        image.Save(path, codec, encoderParameters);
    }

}
