using System.Text.Json;

namespace Quabetro.Hardware.Services;

/// <summary>A camera input device.</summary>
/// <param name="Id">Stable, backend-tagged identifier.</param>
/// <param name="Label">Human-readable label.</param>
/// <param name="Index">Device index when the backend exposes one.</param>
/// <param name="Selected">Whether this device is the one currently in use.</param>
public sealed record CameraDevice(string Id, string Label, int? Index, bool Selected);

/// <summary>Label prefixes per camera backend.</summary>
public static class CameraLabels
{
    /// <summary>Label prefix for Canon listed cameras.</summary>
    public const string CanonPrefix = "Canon — ";

    /// <summary>Label prefix for Sony listed cameras.</summary>
    public const string SonyPrefix = "Sony — ";

    /// <summary>Label prefix for Nikon listed cameras.</summary>
    public const string NikonPrefix = "Nikon — ";

    /// <summary>MJPEG path for the Canon live preview.</summary>
    public const string CanonLiveMjpegPath = "/live/canon.mjpg";

    /// <summary>MJPEG path for the Nikon live preview.</summary>
    public const string NikonLiveMjpegPath = "/live/nikon.mjpg";

    /// <summary>MJPEG path for the Sony live preview.</summary>
    public const string SonyLiveMjpegPath = "/live/sony.mjpg";

    /// <summary>Human readable prefix prepended when camera selection fails.</summary>
    public const string SelectionFailedPrefix = "Caméra indisponible — ";

    /// <summary>Removes <see cref="CanonPrefix" /> from a label if present.</summary>
    public static string StripCanonPrefix(string label)
    {
        // Matching is ordinal and case-sensitive, so a label starting with "canon — " or using a
        // plain hyphen keeps its text. The label is trimmed either way, so callers always get a
        // trimmed string.
        if (!label.StartsWith(CanonPrefix, StringComparison.Ordinal))
            return label.Trim();
        // The range slice drops exactly the prefix length, including its trailing space. For
        // "Canon — EOS R5 " it gives "EOS R5" after the trim.
        return label[CanonPrefix.Length..].Trim();
    }

    /// <summary>Removes <see cref="NikonPrefix" /> from a label if present.</summary>
    public static string StripNikonPrefix(string label)
    {
        // Works the same way as the Canon strip. A label without the exact ordinal prefix is only
        // trimmed.
        if (!label.StartsWith(NikonPrefix, StringComparison.Ordinal))
            return label.Trim();
        return label[NikonPrefix.Length..].Trim();
    }

    /// <summary>True when <paramref name="id" /> is a tethered camera id (not OpenCV).</summary>
    public static bool IsTetheredId(string id) =>
        id is not null && (id.StartsWith("canon:", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("nikon:", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("sony:", StringComparison.OrdinalIgnoreCase));

    /// <summary>Backend name for a tagged device id.</summary>
    public static string? BackendOf(string id)
    {
        // Tags are matched ignoring case, so "CANON:1" and "canon:1" map to the same backend.
        // Unlike IsTetheredId, there is no null check here, so a null id throws.
        if (id.StartsWith("canon:", StringComparison.OrdinalIgnoreCase))
            return "canon";
        if (id.StartsWith("nikon:", StringComparison.OrdinalIgnoreCase))
            return "nikon";
        if (id.StartsWith("sony:", StringComparison.OrdinalIgnoreCase))
            return "sony";
        // "opencv:" ids get a backend name here even though IsTetheredId treats them as not
        // tethered. Keep these two methods consistent when adding a brand.
        if (id.StartsWith("opencv:", StringComparison.OrdinalIgnoreCase))
            return "opencv";
        // An id without a known tag, including an empty string, gets null rather than a default
        // backend.
        return null;
    }
}

/// <summary>Result of the Canon camera self-check.</summary>
public sealed record CanonProbeResult(
    bool Ok,
    string? Code = null,
    string? Error = null,
    string? Card = null,
    IReadOnlyList<string>? HoldingApps = null,
    string? ManualHint = null,
    bool DefaultsApplied = false);

/// <summary>The full device list with the currently selected id.</summary>
/// <param name="Ok">Whether the list could be produced.</param>
/// <param name="Devices">Attached cameras.</param>
/// <param name="Selected">Tagged id of the selected camera.</param>
/// <param name="Error">Error message when the list could not be produced.</param>
public sealed record CameraDeviceList(
    bool Ok,
    IReadOnlyList<CameraDevice> Devices,
    string? Selected = null,
    string? Error = null);

/// <summary>Outcome of a camera selection.</summary>
/// <param name="Ok">Whether the selection succeeded.</param>
/// <param name="Selected">Tagged id of the active camera after the call.</param>
/// <param name="Error">Error message when <paramref name="Ok" /> is <c>false</c>.</param>
public sealed record CameraSelectResult(
    bool Ok,
    string? Selected = null,
    string? Error = null);
