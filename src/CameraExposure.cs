namespace Quabetro.Hardware.Services;

// The capture's exposure, pulled off the camera by whichever backend was used.
// Null where the backend does not report the field, or where the value is a
// code this seam does not name.
public sealed record CameraExposure(
    string Brand,
    string Mode,
    double? ShutterSeconds,
    bool Bulb,
    string? Focus = null,
    string? Card = null);

// Pure decoders for the raw values the backends pull off the camera. Kept
// apart from the SDK wires so the arithmetic is testable without a camera.
public static class CameraExposureFacts
{
    // The time value is a code with 8 steps per stop, so a slower shutter is
    // a lower code; 0x0C is the Bulb sentinel and 0x10 is the slowest timed
    // value.
    public static double? CanonShutterSeconds(uint? code)
    {
        // Rejecting codes below 0x10 also rejects the 0x0C Bulb sentinel, so a Bulb shot reports
        // no shutter time. Use CanonBulb for that state.
        if (code is null or < 0x10 or > 0xB0)
            return null;
        // 0x38 is one second. 0x10 gives 2^((56-16)/8) = 32 s, and 0xB0 gives 2^(-15), about
        // 1/32768 s.
        return Math.Pow(2, (0x38 - (double)code.Value) / 8);
    }

    /// <summary>
    /// Either signal is enough: the Bulb time code, or the Bulb exposure mode.
    /// </summary>
    public static bool CanonBulb(uint? tvCode, uint? aeMode) =>
        tvCode == 0x0C || aeMode == 4;

    /// <summary>
    /// Only null and uint.MaxValue give no mode. Any unlisted code is reported as "scene".
    /// </summary>
    public static string? CanonMode(uint? aeMode) => aeMode switch
    {
        0 => "program",
        1 => "shutter",
        2 => "aperture",
        3 => "manual",
        4 => "bulb",
        9 or 19 or 22 => "auto",
        20 => "movie",
        7 or 55 => "other",
        null or uint.MaxValue => null,
        _ => "scene",
    };

    // Shutter speeds are in units of 1/10000 s: 10000 reads as 1 s. The
    // all-ones tail carries sentinels rather than times.
    public static double? PtpShutterSeconds(uint? value) =>
        value is null or 0 or >= 0xFFFFFFF0 ? null : value.Value / 10000.0;

    /// <summary>
    /// Both sentinels sit in the tail that PtpShutterSeconds maps to null, so bulb is read only
    /// here.
    /// </summary>
    public static bool PtpBulb(uint? value) =>
        value == 0xFFFFFFFD || value == 0xFFFFFFFF;

    // Nikon sends the shutter as a rational: numerator in the high 16 bits,
    // denominator in the low 16 bits.
    public static double? NikonShutterSeconds(uint? value)
    {
        if (value is null or 0 or >= 0xFFFFFFF0)
            return null;
        var numerator = value.Value >> 16;
        var denominator = value.Value & 0xFFFF;
        // 1/250 s arrives as 0x000100FA, which gives 1/250 = 0.004 s. A zero in either half gives
        // null instead of a zero or infinite time.
        return numerator == 0 || denominator == 0 ? null : (double)numerator / denominator;
    }

    /// <summary>
    /// Only null gives no mode. Codes outside the listed values and the scene range become "other".
    /// </summary>
    public static string? PtpMode(ushort? mode) => mode switch
    {
        0x0001 => "manual",
        0x0002 => "program",
        0x0003 => "aperture",
        0x0004 => "shutter",
        0x8010 => "auto",
        >= 0x8011 and <= 0x80FF => "scene",
        null => null,
        _ => "other",
    };
}

// The focus states, read from the brand's own wire value.
public static class CameraFocus
{
    public const string Single = "single";
    public const string Tracking = "tracking";
    public const string Manual = "manual";

    /// <summary>
    /// Null and unrecognised focus values count as needing prefocus.
    /// </summary>
    public static bool NeedsPrefocus(string? focus) =>
        focus != Manual && focus != Tracking;

    public static string? Canon(uint? afMode) => afMode switch
    {
        0 or 2 => Single,
        1 => Tracking,
        3 => Manual,
        _ => null,
    };

    public static string? Nikon(ushort? focusMode) => focusMode switch
    {
        1 => Manual,
        2 or 3 or 0x8010 or 0x8012 => Single,
        0x8011 or 0x8013 => Tracking,
        _ => null,
    };
}
