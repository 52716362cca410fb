/*
 * Holds a print scale percentage and X/Y offsets in millimetres, with a neutral value, range
 * clamping and a short text form.
 */
namespace Quabetro.Hardware.Services;

public sealed record PrintAlignment(double ScalePct, double OffsetXmm, double OffsetYmm)
{
    public static readonly PrintAlignment Identity = new(100d, 0d, 0d);

    /// <summary>
    /// NaN or infinity first falls back to the neutral value; then, for example, a scale of 120
    /// becomes 110 and an offset of -15 becomes -10.
    /// </summary>
    public PrintAlignment Clamped() => new(
        Math.Clamp(double.IsFinite(ScalePct) ? ScalePct : 100d, 90d, 110d),
        Math.Clamp(double.IsFinite(OffsetXmm) ? OffsetXmm : 0d, -10d, 10d),
        Math.Clamp(double.IsFinite(OffsetYmm) ? OffsetYmm : 0d, -10d, 10d));

    /// <summary>
    /// Example: (100, 2.5, -1) prints as "100% x+2.5mm y-1mm", and a zero offset prints as 0 with
    /// no sign.
    /// </summary>
    public override string ToString() =>
        $"{ScalePct:0.#}% x{OffsetXmm:+0.#;-0.#;0}mm y{OffsetYmm:+0.#;-0.#;0}mm";
}
