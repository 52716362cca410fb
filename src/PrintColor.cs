namespace Quabetro.Hardware.Services;

/// <summary>
/// What the operator asked for, in the words the panel uses — brightness / contrast / saturation /
/// warmth, with 0 meaning "leave alone".
/// </summary>
public sealed record PrintColor(
    double Brightness = 0,
    double Contrast = 0,
    double Saturation = 0,
    double Warmth = 0)
{
    public static readonly PrintColor Identity = new(0, 0, 0, 0);

    // Brightness, contrast and warmth are bounded to -30..+30; saturation to -50..+50.
    private const double Limit = 30;

    /// <summary>Each field rounded and clamped to its range; a non-finite value becomes 0.</summary>
    public PrintColor Clamped() => new(
        Bound(Brightness, Limit),
        Bound(Contrast, Limit),
        Bound(Saturation, Limit * 5.0 / 3.0),
        Bound(Warmth, Limit));

    /// <summary>
    /// Exact comparison holds for clamped values, which are whole numbers.
    /// </summary>
    public bool IsIdentity => Brightness == 0 && Contrast == 0 && Saturation == 0 && Warmth == 0;

    public override string ToString()
        => IsIdentity
            ? "neutre"
            : $"lum{Brightness:+0;-0;0} contr{Contrast:+0;-0;0} sat{Saturation:+0;-0;0} chaud{Warmth:+0;-0;0}";

    private static double Bound(double value, double limit)
        => double.IsFinite(value) ? Math.Clamp(Math.Round(value), -limit, limit) : 0;
}
