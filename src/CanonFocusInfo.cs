using System;

namespace Quabetro.Hardware.Services;

/// <summary>
/// La structure <c>EdsFocusInfo</c> du SDK Canon EDSDK.h, décodée à la main depuis les octets
/// bruts que CanonEdsCameraService lit dans la propriété FocusInfo du boîtier.
/// Plutôt qu'attendre la photo, on regarde si le boîtier annonce avoir réglé la mise au point.
///
/// Mise en page : 5 × UInt32 d'en-tête (imageRect : x, y, largeur, hauteur, puis pointNumber) puis
/// <c>FocusPointInfo[count]</c> de 32 octets chacun.
/// </summary>
public static class CanonFocusInfo
{
    /// <summary>
    /// The header is five UInt32 values, so 20 bytes. The declared point count is the fifth field,
    /// at offset 16.
    /// </summary>
    private const int HeaderBytes = 20;
    public const int PointBytes = 32;

    // Offsets des champs utiles dans un FocusPointInfo : seuls les points dont `valid` vaut 1 comptent.
    private const int ValidOffset = 0;
    private const int JustFocusOffset = 8;

    /// <summary>
    /// Valeurs de <c>FocusInfo.bJustFocus</c> quand l'objectif réussit sa mise au point, en photo
    /// unique ou en AF continu, et code d'échec <c>0x12</c>.
    /// </summary>
    public const uint JustFocusOkOneShot = 17;  // 0x11
    public const uint JustFocusOkServo = 20;    // 0x14
    public const uint JustFocusFailed = 18;     // 0x12

    /// <summary>
    /// Lit <c>RawData</c> : 20 octets d'en-tête puis les points de <see cref="PointBytes"/> octets.
    /// Nombre utile = min(count déclaré, points réellement reçus). Renvoie null si l'en-tête manque
    /// ou si aucun point n'est déclaré ou reçu (grille AF pas encore initialisée : on ne statue pas).
    /// </summary>
    public static bool? AnyInFocus(ReadOnlySpan<byte> raw)
    {
        if (!TryReadPoints(raw, out var count)) return null;
        for (int i = 0; i < count; i++)
        {
            // Point i starts at byte 20 + 32 × i. For example, point 2 starts at byte 84.
            // TryReadPoints keeps every slice inside raw.
            var p = raw.Slice(HeaderBytes + i * PointBytes, PointBytes);
            // BitConverter reads in the machine's byte order. Only points whose first UInt32 is
            // exactly 1 are considered.
            uint valid = BitConverter.ToUInt32(p.Slice(ValidOffset, 4));
            if (valid != 1) continue;
            uint just = BitConverter.ToUInt32(p.Slice(JustFocusOffset, 4));
            // One focused valid point is enough, so the loop stops at the first one.
            if (IsFocused(just)) return true;
        }
        return false;
    }

    /// <summary>
    /// Vrai si au moins un point valide annonce l'échec (<c>0x12</c>) sans qu'aucun point valide
    /// ne déclare la mise au point réglée. Faux si la grille n'est pas lisible.
    /// </summary>
    public static bool AnyFocusFailed(ReadOnlySpan<byte> raw)
    {
        if (!TryReadPoints(raw, out var count)) return false;
        bool failed = false;
        for (int i = 0; i < count; i++)
        {
            var p = raw.Slice(HeaderBytes + i * PointBytes, PointBytes);
            uint valid = BitConverter.ToUInt32(p.Slice(ValidOffset, 4));
            if (valid != 1) continue;
            uint just = BitConverter.ToUInt32(p.Slice(JustFocusOffset, 4));
            // A focused point cancels any failure seen before or after it, so the method returns
            // false at once.
            if (IsFocused(just)) return false;
            if (just == JustFocusFailed) failed = true;
        }
        return failed;
    }

    /// <summary>
    /// Valeurs de <c>bJustFocus</c> tenues pour réglées : <c>17</c>/<c>20</c>
    /// (= <c>0x11</c>/<c>0x14</c>), ainsi que toute valeur impaire.
    /// </summary>
    public static bool IsFocused(uint justFocus) =>
        justFocus is JustFocusOkOneShot or JustFocusOkServo || (justFocus & 1) == 1;

    /// <summary>
    /// Le compte déclaré à l'offset 16 de l'en-tête n'est pas fiable : on le borne par le nombre
    /// de points réellement reçus.
    /// </summary>
    private static bool TryReadPoints(ReadOnlySpan<byte> raw, out int count)
    {
        count = 0;
        if (raw.Length < HeaderBytes) return false;
        uint declared = BitConverter.ToUInt32(raw[16..20]);
        // Integer division drops a trailing partial point. For example, 20 + 70 bytes gives 2
        // usable points.
        int available = (raw.Length - HeaderBytes) / PointBytes;
        if (declared == 0 || available == 0) return false;       // grille AF pas encore initialisée
        // The declared count is capped by the points actually received. For example, 9 declared
        // and 2 received gives 2.
        count = (int)Math.Min(declared, (uint)available);
        return true;
    }
}
