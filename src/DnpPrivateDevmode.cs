using System;
using System.Text.RegularExpressions;

namespace Quabetro.Hardware.Services;

/// <summary>Reads/flips Cut/No Cut in the DNP driver's proprietary blob (Windows-only caller).</summary>
public static class DnpPrivateDevmode
{
    /// <summary>
    /// The signature occupies the second 32-bit slot of the proprietary record; the first slot
    /// holds the record's header size.
    /// </summary>
    const uint Signature = 0x4D534654; // "TFSM" little-endian
    const int SignatureIndex = 1;
    const int CutIndex = 30;

    static readonly Regex DnpDriver = new(
        @"\bDNP\b|\bDP-?(DS|QW)\d|\bDS-?RX\d|\bDS-?(40|80|620|820)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Whether the driver name belongs to a DNP printer driver.</summary>
    public static bool IsDnpDriver(string driverName) =>
        !string.IsNullOrWhiteSpace(driverName) && DnpDriver.IsMatch(driverName);

    /// <summary>Byte offset of the Cut flag in the proprietary record (the one carrying the signature),
    /// located by scanning the private region in 4-byte steps. -1 when absent or the blob is
    /// implausible.</summary>
    public static int CutOffset(byte[] devmode)
    {
        if (!DevmodeFacts.IsPlausible(devmode)) return -1;
        // The DEVMODE public size and driver-extra size are the two 16-bit fields at offsets 68
        // and 70; the private region ends at their sum.
        int pubSize = BitConverter.ToUInt16(devmode, 68);
        int extra = BitConverter.ToUInt16(devmode, 70);
        int privateStart = pubSize + extra;
        // Scans 4-byte aligned slots from pubSize + 4, so the earliest record considered starts
        // right at pubSize.
        for (int signatureOffset = pubSize + 4; signatureOffset + 4 <= privateStart; signatureOffset += 4)
        {
            var signature = BitConverter.ToUInt32(devmode, signatureOffset);
            if (signature != Signature) continue;

            int recordOffset = signatureOffset - 4; // the record's header size precedes it
            // The Cut flag is the 31st 32-bit slot of the record: with the record at offset 220,
            // the flag sits at 220 + 120 = 340.
            int cutOffset = recordOffset + CutIndex * 4;
            uint headerSize = BitConverter.ToUInt32(devmode, recordOffset);
            // A wrong record can land a signature right at the expected spot — reject implausible ones
            if (cutOffset + 4 > privateStart || headerSize < 124 || headerSize > extra) return -1;
            return cutOffset;
        }
        return -1;
    }

    /// <returns>The Cut flag (0=Off, 1=On) or null when absent.</returns>
    public static bool? ReadCut(byte[] devmode)
    {
        int offset = CutOffset(devmode);
        if (offset < 0) return null;
        var raw = BitConverter.ToInt32(devmode, offset);
        // Any value other than 0 or 1 is reported as absent, so callers never read an unknown
        // state as Off.
        return raw switch { 0 => false, 1 => true, _ => null };
    }

    /// <summary>
    /// Writes in place; false means no Cut flag was located and the blob is unchanged.
    /// </summary>
    public static bool SetCut(byte[] devmode, bool cut)
    {
        int offset = CutOffset(devmode);
        if (offset < 0) return false;
        BitConverter.GetBytes(cut ? 1 : 0).CopyTo(devmode, offset);
        return true;
    }
}

/// <summary>Facts about a devmode blob that need no Windows API — kept apart from the parsing so it
/// can be unit-tested on any OS.</summary>
public static class DevmodeFacts
{
    const int MinPublicSize = 156;

    /// <summary>A plausible public devmode: set sizes, private region inside the blob.</summary>
    public static bool IsPlausible(byte[] devmode)
    {
        // Blobs over 1 MiB are refused, which also keeps the 16-bit size reads within a short
        // array.
        if (devmode.Length < MinPublicSize || devmode.Length > 1048576) return false;
        ushort pubSize = BitConverter.ToUInt16(devmode, 68);
        ushort extraSize = BitConverter.ToUInt16(devmode, 70);
        // Guarantees both size fields describe bytes inside the array before any offset derived
        // from them is read.
        return pubSize >= MinPublicSize && pubSize + extraSize <= devmode.Length;
    }
}
