using System.Collections.Concurrent;

namespace Quabetro.Hardware.Services;

/// <summary>Result of a photo capture.</summary>
/// <param name="Ok">Whether a photo was successfully taken and processed.</param>
/// <param name="Path">Path to the final processed image, when present.</param>
/// <param name="Width">Final image width in pixels.</param>
/// <param name="Height">Final image height in pixels.</param>
/// <param name="Error">Human-readable error message, when a capture failed.</param>
/// <param name="Code">Machine-readable error code, when applicable.</param>
/// <param name="BodyOrientation">Orientation reported by the camera body, when known.</param>
public sealed record CaptureResult(
    bool Ok,
    string? Path = null,
    int? Width = null,
    int? Height = null,
    string? Error = null,
    string? Code = null,
    int? BodyOrientation = null);

/// <summary>Snapshot of the live preview.</summary>
/// <param name="Streaming">Whether the live preview is currently running.</param>
/// <param name="Width">Preview width in pixels.</param>
/// <param name="Height">Preview height in pixels.</param>
/// <param name="PreviewUrl">URL of the preview stream.</param>
public sealed record LiveStatus(bool Streaming, int Width, int Height, string PreviewUrl);
