using System.Buffers.Binary;

namespace Quabetro.Hardware.Services.Sony;

/// <summary>
/// PTP glue for Sony's remote-control transport: operation and property codes plus
/// parsers for the extended device info and the device property dataset.
/// </summary>
internal static class SonyPtp
{
    public const ushort OC_SdioConnect = 0x9201;
    public const ushort OC_SdioGetExtDeviceInfo = 0x9202;
    public const ushort OC_SetControlDeviceA = 0x9205;
    public const ushort OC_SetControlDeviceB = 0x9207;
    public const ushort OC_GetAllDevicePropData = 0x9209;

    public const uint ProtocolV2 = 0x000000C8;
    public const uint ProtocolV3 = 0x0000012C;
    public const uint CaptureHandle = 0xFFFFC001;
    public const uint LiveViewHandle = 0xFFFFC002;

    // Device property codes.
    public const ushort DPC_FocusMode = 0x500A;
    public const ushort DPC_ExposureProgramMode = 0x500E;
    public const ushort DPC_ShutterSpeed = 0xD20D;
    public const ushort DPC_FocusFound = 0xD213;
    public const ushort DPC_ObjectInMemory = 0xD215;
    public const ushort DPC_StillImageStoreDestination = 0xD222;
    public const ushort DPC_ButtonHalfPress = 0xD2C1;
    public const ushort DPC_ButtonShutter = 0xD2C2;
    public const ushort ButtonUp = 0x0001;
    public const ushort ButtonDown = 0x0002;
    public const ushort DestinationPc = 0x0001;
    public const ushort DestinationPcAndCard = 0x0011;
    public const ushort FocusFoundNone = 0x0001;
    public const ushort FocusFoundOk = 0x0002;
    public const ushort FocusFoundFailed = 0x0003;
    public const ushort ObjectReadyFlag = 0x8000;
    public const ushort OFC_ExifJpeg = 0x3801;
    public const ushort OFC_SonyRaw = 0xB101;

    // PTP data type codes (scalars + values this file reads) and the descriptor Form Flag.
    private const ushort DTC_Int8 = 0x0001;
    private const ushort DTC_UInt8 = 0x0002;
    private const ushort DTC_Int16 = 0x0003;
    private const ushort DTC_UInt16 = 0x0004;
    private const ushort DTC_Int32 = 0x0005;
    private const ushort DTC_UInt32 = 0x0006;
    private const ushort DTC_Int64 = 0x0007;
    private const ushort DTC_UInt64 = 0x0008;
    private const ushort DTC_Int128 = 0x0009;
    private const ushort DTC_UInt128 = 0x000A;
    private const ushort DTC_ArrayMask = 0x4000;
    private const ushort DTC_String = 0xFFFF;
    private const byte FormNone = 0x00;
    private const byte FormRange = 0x01;
    private const byte FormEnum = 0x02;

    /// <summary>OBJECT_IN_MEMORY (0xD215): bit15 set and a non-zero count of objects
    /// awaiting download in the low 15 bits.</summary>
    public static bool PhotoReady(ulong? objectInMemory)
        => objectInMemory is { } v && (v & 0x8000) != 0 && (v & 0x7FFF) != 0;

    public static byte[] U16(ushort value)
    {
        var bytes = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        return bytes;
    }

    public sealed record ExtDeviceInfo(ushort Version, IReadOnlySet<ushort> Properties);

    public static ExtDeviceInfo? ParseExtDeviceInfo(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2) return null;
        var version = BinaryPrimitives.ReadUInt16LittleEndian(data);
        var at = 2;
        var properties = new HashSet<ushort>();
        // ExtDeviceInfoDataset: uint16 version, then two length-prefixed uint16 arrays.
        for (var array = 0; array < 2 && at + 4 <= data.Length; array++)
        {
            // A count larger than the uint16 values left would run past the buffer; the loop
            // stops, and whatever was read so far is kept.
            var count = BinaryPrimitives.ReadUInt32LittleEndian(data[at..]);
            at += 4;
            if (count > (uint)(data.Length - at) / 2) break;
            for (var i = 0; i < (long)count; i++)
            {
                properties.Add(BinaryPrimitives.ReadUInt16LittleEndian(data[at..]));
                at += 2;
            }
        }

        return new ExtDeviceInfo(version, properties);
    }

    /// <summary>
    /// DeviceDataset: uint64 count + DevicePropDesc[]; each desc is uint16 code,
    /// uint16 type and two flag bytes, then the FactoryDefault and Current values,
    /// then a uint8 form — Range: MinVal/MaxVal/StepSize; Enum: count + Value[].
    /// The walk stops at the first descriptor it cannot read.
    /// </summary>
    public static IReadOnlyDictionary<ushort, ulong> ParseAllDevicePropData(
        ReadOnlySpan<byte> data)
    {
        var props = new Dictionary<ushort, ulong>();
        if (data.Length < 8) return props;

        // The count is the device's claim; the loop also stops at the end of the buffer, so an
        // inflated count cannot overrun.
        var total = BinaryPrimitives.ReadUInt64LittleEndian(data);
        var at = 8;
        for (ulong i = 0; i < total && at < data.Length; i++)
        {
            // One unreadable descriptor ends the walk, because its length is unknown and the next
            // boundary cannot be found.
            if (!TryReadDescriptor(data, ref at, out var code, out var value)) break;
            // Array and string properties give no scalar value and are left out of the map.
            if (value is { } v) props[code] = v;
        }

        return props;
    }

    private static bool TryReadDescriptor(ReadOnlySpan<byte> data, ref int at, out ushort code,
        out ulong? value)
    {
        code = 0;
        value = null;
        var start = at;
        if (start + 6 > data.Length) return false;
        code = BinaryPrimitives.ReadUInt16LittleEndian(data[start..]);
        var type = BinaryPrimitives.ReadUInt16LittleEndian(data[(start + 2)..]);
        if (!IsKnownType(type)) return false;
        var cursor = start + 6; // skip code, type and the two flag bytes

        if (!SkipValue(data, ref cursor, type, out _)) return false; // factory default
        if (!SkipValue(data, ref cursor, type, out value)) return false; // current value
        // A descriptor that ends exactly at the buffer end with no form byte still counts as
        // complete.
        if (cursor >= data.Length)
        {
            at = cursor;
            return true;
        }

        var formFlag = data[cursor++];
        switch (formFlag)
        {
            case FormNone:
                break;
            case FormRange:
                for (var k = 0; k < 3; k++)
                    if (!SkipValue(data, ref cursor, type, out _)) return false;
                break;
            case FormEnum:
                if (!SkipEnum(data, ref cursor, type)) return false;
                // Values follow immediately, so `cursor` should now rest on the next
                // descriptor or the end. Otherwise a second enum list may follow: skip it
                // only when the walk then lands on a descriptor or the end.
                if (LooksLikeDescriptor(data, cursor)) break;
                var probe = cursor;
                // The probe cursor is only applied if the second list ends at the end of the data
                // or on something that looks like a descriptor, so a wrong guess costs nothing.
                if (SkipEnum(data, ref probe, type) &&
                    (probe >= data.Length || LooksLikeDescriptor(data, probe)))
                    cursor = probe;
                break;
            default:
                return false;
        }

        at = cursor;
        return true;
    }

    /// <summary>An enum count plus that many values.</summary>
    private static bool SkipEnum(ReadOnlySpan<byte> data, ref int cursor, ushort type)
    {
        if (cursor + 2 > data.Length) return false;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data[cursor..]);
        cursor += 2;
        for (var k = 0; k < count; k++)
            if (!SkipValue(data, ref cursor, type, out _)) return false;
        return true;
    }

    private static bool LooksLikeDescriptor(ReadOnlySpan<byte> data, int at)
    {
        if (at + 6 > data.Length) return false;
        var code = BinaryPrimitives.ReadUInt16LittleEndian(data[at..]);
        var type = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 2)..]);
        // Only codes in 0x5000–0x5FFF and 0xD000–0xDFFF count, and bytes 4 and 5 must be plausible
        // flag values, which keeps enum payload bytes from being taken as a new descriptor.
        var pseudoProperty = code is (>= 0xD000 and <= 0xDFFF) or (>= 0x5000 and <= 0x5FFF);
        return pseudoProperty && IsKnownType(type) &&
               data[at + 4] is FormNone or FormRange or FormEnum &&
               data[at + 5] <= FormEnum;
    }

    private static bool IsKnownType(ushort type)
    {
        if (type == DTC_String) return true;
        // An array flag on any scalar type is accepted; the string code 0xFFFF is checked first
        // because masking would alter it.
        var scalar = (ushort)(type & ~DTC_ArrayMask);
        return scalar is >= DTC_Int8 and <= DTC_UInt128;
    }

    /// <summary>Byte width of a scalar PTP data type code; negative for non-scalars.</summary>
    private static int ScalarSize(ushort type) => type switch
    {
        DTC_Int8 or DTC_UInt8 => 1,
        DTC_Int16 or DTC_UInt16 => 2,
        DTC_Int32 or DTC_UInt32 => 4,
        DTC_Int64 or DTC_UInt64 => 8,
        DTC_Int128 or DTC_UInt128 => 16,
        _ => -1,
    };

    /// <summary>Reads one value of the given type, with signed scalars sign-extended.</summary>
    private static bool SkipValue(ReadOnlySpan<byte> data, ref int cursor, ushort type, out ulong? value)
    {
        value = null;
        if (type == DTC_String)
        {
            if (cursor + 1 > data.Length) return false;
            var chars = data[cursor];
            // A string is a uint8 character count followed by that many UTF-16 units; for example,
            // 3 characters take 1 + 6 bytes.
            cursor += 1 + chars * 2;
            return cursor <= data.Length;
        }

        if ((type & DTC_ArrayMask) != 0)
        {
            var size = ScalarSize((ushort)(type & ~DTC_ArrayMask));
            if (size < 0 || cursor + 4 > data.Length) return false;
            var count = BinaryPrimitives.ReadUInt32LittleEndian(data[cursor..]);
            cursor += 4;
            // The count is checked by division before it is multiplied, so a huge count cannot
            // overflow the cursor.
            if (count > (uint)(data.Length - cursor) / (uint)size) return false;
            cursor += (int)count * size;
            return true;
        }

        var width = ScalarSize(type);
        if (width < 0 || cursor + width > data.Length) return false;
        var chunk = data.Slice(cursor, width);
        // 128-bit values are skipped without a value, since they do not fit in a ulong.
        value = type switch
        {
            DTC_Int8 => (ulong)(sbyte)chunk[0],
            DTC_UInt8 => chunk[0],
            DTC_Int16 => (ulong)BinaryPrimitives.ReadInt16LittleEndian(chunk),
            DTC_UInt16 => BinaryPrimitives.ReadUInt16LittleEndian(chunk),
            DTC_Int32 => (ulong)BinaryPrimitives.ReadInt32LittleEndian(chunk),
            DTC_UInt32 => BinaryPrimitives.ReadUInt32LittleEndian(chunk),
            DTC_Int64 => (ulong)BinaryPrimitives.ReadInt64LittleEndian(chunk),
            DTC_UInt64 => BinaryPrimitives.ReadUInt64LittleEndian(chunk),
            _ => null,
        };
        cursor += width;
        return true;
    }

    /// <summary>
    /// Only the codes listed are mapped; any other focus mode, or null, gives null.
    /// </summary>
    public static string? Focus(ulong? focusMode) => focusMode switch
    {
        1 => "manual",
        2 or 0x8005 or 0x8006 => "single",
        0x8004 => "tracking",
        _ => null,
    };

    /// <summary>Sony ExposureProgramMode (0x500E) code → the same mode names <c>Exposure.Mode</c> speaks.</summary>
    public static string? Mode(ulong? mode) => mode switch
    {
        null => null,
        0x0001 => "manual",
        0x0002 => "program",
        0x0003 => "aperture",
        0x0004 => "shutter",
        0x8000 or 0x8001 => "auto",
        >= 0x8010 and <= 0x804F => "scene",
        >= 0x8050 and <= 0x8090 => "movie",
        _ => "other",
    };

    /// <summary>
    /// Sony's ShutterSpeed (0xD20D) value: high 16 bits = numerator, low 16 bits =
    /// denominator, so 0x0001000A is 1/10 s. 0x00000000 is Bulb.
    /// </summary>
    public static double? ShutterSeconds(ulong? value)
    {
        if (value is not { } v || v == 0) return null;
        // Casting to uint first drops any upper bits, so only the low 32 bits are split. For
        // example, 0x0001000A gives 1/10 = 0.1 s.
        var numerator = (uint)v >> 16;
        var denominator = (uint)v & 0xFFFF;
        // A zero numerator or denominator gives null rather than zero or infinity.
        return numerator == 0 || denominator == 0 ? null : (double)numerator / denominator;
    }

    public static bool Bulb(ulong? value) => value is 0UL;

    /// <summary>
    /// JPEG of a live-view reply: Sony's framing (HeaderSize @0, JpegSize @4, both
    /// little endian), else Nikon's frame rule.
    /// </summary>
    public static byte[]? ExtractLiveViewJpeg(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 8)
        {
            var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(data);
            var jpegSize = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
            // The JPEG must start with FF D8 at headerSize, and the sum is done in ulong so that
            // header plus size cannot wrap.
            if (headerSize >= 8 && jpegSize > 4 &&
                (ulong)headerSize + jpegSize <= (ulong)data.Length &&
                data[(int)headerSize] == 0xFF && data[(int)headerSize + 1] == 0xD8)
                return data.Slice((int)headerSize, (int)jpegSize).ToArray();
        }

        // Sony framing did not match, so the other maker's rule is tried on the same bytes.
        return Nikon.Ptp.ExtractLiveViewJpeg(data);
    }
}
