/*
 * Simulates a camera without hardware. A capture writes a fixed 1×1 JPEG to the requested path and
 * a JSON sidecar at the same path plus ".json". The selected device id is the only shared state.
 * The constructor seeds it from HARDWARE_CAMERA_INDEX, SelectDevice replaces it, each sidecar
 * records it, and ListDevices uses it to flag the matching entry among four phantom devices with
 * ids "0" to "3".
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quabetro.Hardware.Models;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Stub déterministe : écrit un JPEG minimal + un sidecar, sans caméra réelle.
/// 4 caméras fantômes (0..3) pour que le sélecteur soit utilisable sans matériel.
/// </summary>
public sealed class StubCameraService : ICameraService
{
    private const int DeviceSlots = 4;
    /// <summary>
    /// Never null after construction. It may hold an id outside "0".."3", in which case no listed
    /// device is flagged as selected.
    /// </summary>
    private string _selectedId;

    /// <summary>Base64 d'un JPEG 1×1 (valide pour ImageSharp côté serveur).</summary>
    private static readonly byte[] MinimalJpeg = Convert.FromBase64String(
        "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCAABAAEDASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAn/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAAAAX/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIQAxAAAAGfAP/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAQUCf//EABQRAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQMBAT8Bf//EABQRAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQIBAT8Bf//EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEABj8Cf//EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAT8hf//Z");

    public async Task<CaptureResult> CaptureAsync(
        string savePath,
        bool mirror = false,
        int rotationDeg = 0,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(savePath);
            // GetDirectoryName yields null or empty for a bare file name, so creation is skipped
            // and the file lands relative to the working directory.
            if (!string.IsNullOrEmpty(dir))
                System.IO.Directory.CreateDirectory(dir);
            await System.IO.File.WriteAllBytesAsync(savePath, MinimalJpeg, cancellationToken);
            // The mirror flag is lowercased so the sidecar holds a JSON true/false literal rather
            // than C#'s "True"/"False".
            await System.IO.File.WriteAllTextAsync(
                savePath + ".json",
                $"{{\"label\":\"stub-capture\",\"mirror\":{mirror.ToString().ToLowerInvariant()},\"device\":\"{_selectedId}\",\"createdAt\":\"{DateTime.UtcNow:o}\"}}",
                cancellationToken);
            // The reported 1920×1080 is fixed and does not match the 1×1 image actually written.
            return new CaptureResult(true, savePath, 1920, 1080);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes a failed result carrying its message
            // instead of propagating.
            return new CaptureResult(false, Error: ex.Message);
        }
    }

    public LiveStatus GetLiveStatus() => new(true, 1920, 1080, null);

    public CameraDeviceList ListDevices(bool refresh = true)
    {
        // The match is an exact string comparison, so a selected id of "2" flags index 2.
        var list = Enumerable.Range(0, DeviceSlots)
            .Select(index => new CameraDevice(
                Id: index.ToString(),
                Label: $"Caméra index {index} (stub)",
                Index: index,
                Selected: index.ToString() == _selectedId))
            .ToList();
        return new CameraDeviceList(true, list, _selectedId);
    }

    public CameraSelectResult SelectDevice(string deviceId)
    {
        // Blank input falls back to "0". Otherwise the id is trimmed, so " 2 " becomes "2".
        _selectedId = string.IsNullOrWhiteSpace(deviceId) ? "0" : deviceId.Trim();
        return new CameraSelectResult(true, _selectedId);
    }

    public StubCameraService()
    {
        var fromEnv = System.Environment.GetEnvironmentVariable("HARDWARE_CAMERA_INDEX")?.Trim();
        // A variable holding only whitespace trims to empty and also falls back to "0".
        _selectedId = string.IsNullOrEmpty(fromEnv) ? "0" : fromEnv;
    }
}
