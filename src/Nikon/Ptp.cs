using System.Buffers.Binary;

namespace Quabetro.Hardware.Services.Nikon;

/// <summary>
/// PTP operation codes, response codes and data-format codes that Quabetro uses to drive a
/// Nikon DSLR over USB.
///
/// Only the operations that Quabetro actually uses are modelled — this is not a general PTP
/// library.
/// </summary>
internal static class Ptp
{
    // ---- Standard PTP operations (ISO 15740) --------------------------------

    /// <summary>GetDeviceInfo — asks the camera to identify itself (used as an initiator handshake).</summary>
    public const ushort OC_GetDeviceInfo = 0x1001;

    /// <summary>GetStorageIDs — lists the storage media; used as a cheap liveness ping.</summary>
    public const ushort OC_GetStorageIDs = 0x1004;

    /// <summary>GetObjectInfo — describes a photo in the camera (size, format, filename).</summary>
    public const ushort OC_GetObjectInfo = 0x1008;

    /// <summary>GetObject — downloads the bytes of a photo.</summary>
    public const ushort OC_GetObject = 0x1009;

    /// <summary>
    /// InitiateCapture — the spec way to take a picture.
    /// </summary>
    public const ushort OC_InitiateCapture = 0x100E;

    /// <summary>GetDevicePropValue — read a camera setting.</summary>
    public const ushort OC_GetDevicePropValue = 0x1015;

    /// <summary>SetDevicePropValue — write a camera setting on cameras that do not refuse remote writes.</summary>
    public const ushort OC_SetDevicePropValue = 0x1016;

    // ---- Nikon vendor operations --------------------------------------------

    /// <summary>NikonCapture — Nikon's own capture operation.</summary>
    public const ushort OC_NikonCapture = 0x90C0;

    /// <summary>NikonAfDrive — run autofocus on its own.</summary>
    public const ushort OC_NikonAfDrive = 0x90C1;

    /// <summary>NikonDeleteImagesInSdram — clear the capture buffer the camera writes to while not saving to card.</summary>
    public const ushort OC_NikonDeleteImagesInSdram = 0x90C3;

    /// <summary>NikonCheckEvent — empties the camera's event queue; the response data carries the pending Nikon events.</summary>
    public const ushort OC_NikonCheckEvent = 0x90C7;

    /// <summary>NikonDeviceReady — <c>Device_Busy</c> until the camera can accept commands again.</summary>
    public const ushort OC_NikonDeviceReady = 0x90C8;

    /// <summary>NikonAfCaptureSdram — autofocus + expose into the capture buffer.</summary>
    public const ushort OC_NikonAfCaptureSdram = 0x90CB;

    /// <summary>NikonStartLiveView — opens the Live View frame stream.</summary>
    public const ushort OC_NikonStartLiveView = 0x9201;

    /// <summary>NikonEndLiveView — closes the Live View frame stream.</summary>
    public const ushort OC_NikonEndLiveView = 0x9202;

    /// <summary>NikonGetLiveViewImage — reads one Live View frame (JPEG + info header); error when not in Live View.</summary>
    public const ushort OC_NikonGetLiveViewImage = 0x9203;

    /// <summary>NikonInitiateCaptureRecInMedia — capture and record on the camera's current recording media.</summary>
    public const ushort OC_NikonInitiateCaptureRecInMedia = 0x9207;

    // Parameters for NikonCapture and NikonAfCaptureSdram

    /// <summary>No autofocus — expose at the focus distance last set by AF.</summary>
    public const uint CaptureNoAf = 0xFFFFFFFF;

    /// <summary><c>0xFFFFFFFE</c> — run autofocus first, then expose.</summary>
    public const uint CaptureWithAf = 0xFFFFFFFE;

    /// <summary>Store the exposed image in the camera's capture buffer (SDRAM).</summary>
    public const uint CaptureToSdram = 0x00000001;

    /// <summary>Store the exposed image on the memory card instead.</summary>
    public const uint CaptureToCard = 0x00000000;

    // Parameters for NikonInitiateCaptureRecInMedia

    /// <summary>Record captured images on the memory card.</summary>
    public const byte RecordingMediaCard = 0x00;

    /// <summary>Record captured images in the camera's SDRAM.</summary>
    public const byte RecordingMediaSdram = 0x01;

    // ---- Standard response codes --------------------------------------------

    /// <summary>The command worked.</summary>
    public const ushort RC_OK = 0x2001;

    /// <summary>Generic failure reported by the camera.</summary>
    public const ushort RC_GeneralError = 0x2002;

    /// <summary><c>SessionNotOpen</c> — OpenSession was not issued, or the USB transport dropped.</summary>
    public const ushort RC_SessionNotOpen = 0x2003;

    /// <summary><c>OperationNotSupported</c> — the camera does not implement the requested operation.</summary>
    public const ushort RC_OperationNotSupported = 0x2005;

    /// <summary><c>InvalidObjectHandle</c> — the object handle is unknown (e.g. already transferred or deleted).</summary>
    public const ushort RC_InvalidObjectHandle = 0x2009;

    /// <summary><c>DevicePropNotSupported</c> — the property is not supported by this camera.</summary>
    public const ushort RC_DevicePropNotSupported = 0x200A;

    /// <summary>The camera's memory card is full.</summary>
    public const ushort RC_StoreFull = 0x200C;

    /// <summary>The camera refuses access.</summary>
    public const ushort RC_AccessDenied = 0x200F;

    /// <summary>No storage is available in the camera.</summary>
    public const ushort RC_StoreNotAvailable = 0x2013;

    /// <summary><c>Device_Busy</c> — the camera is still processing the previous command; retry shortly.</summary>
    public const ushort RC_DeviceBusy = 0x2019;

    /// <summary><c>InvalidDevicePropValue</c> — the camera refused the value.</summary>
    public const ushort RC_InvalidDevicePropValue = 0x201C;

    // ---- Nikon response codes -----------------------------------------------

    /// <summary>Autofocus or another hardware component failed.</summary>
    public const ushort RC_NikonHardwareError = 0xA001;

    /// <summary>Autofocus could not achieve focus.</summary>
    public const ushort RC_NikonOutOfFocus = 0xA002;

    /// <summary>The camera refused to switch modes.</summary>
    public const ushort RC_NikonChangeCameraModeFailed = 0xA003;

    /// <summary>The camera is in a state that forbids the operation (lens, battery, capture mode).</summary>
    public const ushort RC_NikonInvalidStatus = 0xA004;

    /// <summary>The shutter speed is set to Bulb/Time; a fixed shutter speed is required.</summary>
    public const ushort RC_NikonShutterSpeedBulb = 0xA008;

    /// <summary>Mirror-up mode is active.</summary>
    public const ushort RC_NikonMirrorUpSequence = 0xA009;

    /// <summary>Get Live View Image was called while the camera was not in Live View.</summary>
    public const ushort RC_NikonNotLiveView = 0xA00B;

    /// <summary>A Bulb exposure is still in progress; retry later.</summary>
    public const ushort RC_NikonBulbReleaseBusy = 0xA200;

    /// <summary>A silent release is still in progress; retry later.</summary>
    public const ushort RC_NikonSilentReleaseBusy = 0xA204;

    // ---- Standard and Nikon events -------------------------------------------

    /// <summary>
    /// <c>ObjectAdded</c> — param = the handle of a freshly stored image.
    /// </summary>
    public const ushort EC_ObjectAdded = 0x4002;

    /// <summary>
    /// Nikon <c>ObjectAddedInSdram</c> — a capture landed in the capture buffer; param 0 stands for
    /// <see cref="SdramHandle"/>.
    /// </summary>
    public const ushort EC_NikonObjectAddedInSdram = 0xC101;

    // ---- Device properties and data formats ----------------------------------

    /// <summary><c>ExposureTime</c> (0x500D) — standard read of the shutter speed.</summary>
    public const ushort DPC_ExposureTime = 0x500D;

    /// <summary><c>ExposureProgramMode</c> (0x500E).</summary>
    public const ushort DPC_ExposureProgramMode = 0x500E;

    /// <summary><c>FocusMode</c> (0x500A) — standard AF/MF selector.</summary>
    public const ushort DPC_FocusMode = 0x500A;

    /// <summary><c>0xD100 ExposureTime</c> — Nikon's proprietary shutter-speed property.</summary>
    public const ushort DPC_NikonExposureTime = 0xD100;

    /// <summary><c>RecordingMedia</c> (0xD10B) — 0 = memory card, 1 = SDRAM.</summary>
    public const ushort DPC_NikonRecordingMedia = 0xD10B;

    /// <summary><c>LiveViewStatus</c> (0xD1A2) — whether the Live View frame stream is active.</summary>
    public const ushort DPC_NikonLiveViewStatus = 0xD1A2;

    /// <summary><c>LiveViewProhibitCondition</c> (0xD1A4) — non-zero means Live View cannot run right now.</summary>
    public const ushort DPC_NikonLiveViewProhibitCondition = 0xD1A4;

    /// <summary><c>EXIF JPEG</c> object format — the only format Quabetro fetches from a Nikon.</summary>
    public const ushort OFC_ExifJpeg = 0x3801;

    /// <summary>The capture-buffer object handle for the built-in <c>NikonCapture</c> and <c>NikonAfCaptureSdram</c>.</summary>
    public const uint SdramHandle = 0xFFFF0001;

    /// <summary>
    /// Whether a code means "the camera is busy — retry, it did not fail".
    /// </summary>
    public static bool IsBusy(ushort code) => code is RC_DeviceBusy or RC_NikonBulbReleaseBusy or RC_NikonSilentReleaseBusy;

    /// <summary>Human-readable French text for a response code, for the UI and the logs.</summary>
    public static string Describe(ushort code) => $"{code switch
    {
        RC_OK => "OK",
        RC_GeneralError => "erreur du boîtier",
        RC_SessionNotOpen => "session USB fermée",
        RC_OperationNotSupported => "commande non prise en charge par ce boîtier",
        RC_InvalidObjectHandle => "photo introuvable dans le boîtier",
        RC_DevicePropNotSupported => "réglage non pris en charge par ce boîtier",
        RC_StoreFull => "mémoire pleine",
        RC_AccessDenied => "accès refusé par le boîtier",
        RC_StoreNotAvailable => "carte mémoire indisponible",
        RC_DeviceBusy => "boîtier occupé",
        RC_InvalidDevicePropValue => "valeur de réglage refusée",
        RC_NikonHardwareError => "erreur matérielle du boîtier",
        RC_NikonOutOfFocus => "mise au point impossible",
        RC_NikonChangeCameraModeFailed => "le boîtier refuse de changer de mode",
        RC_NikonInvalidStatus => "état du boîtier incompatible — vérifiez l’objectif, la batterie et le mode de prise de vue",
        RC_NikonShutterSpeedBulb => "vitesse réglée sur Bulb / Pose — choisissez une vitesse fixe",
        RC_NikonMirrorUpSequence => "mode miroir relevé actif — désactivez-le",
        RC_NikonNotLiveView => "visée (Live View) inactive",
        RC_NikonBulbReleaseBusy => "pose longue en cours",
        RC_NikonSilentReleaseBusy => "déclenchement silencieux en cours",
        _ => "réponse inattendue du boîtier",
    }} (PTP 0x{code:X4})";

    /// <summary>
    /// Walks a <c>DeviceInfo</c> dataset and keeps the fields Quabetro cares about. This is
    /// device-identifying data, so nothing is logged on the failure path either.
    /// </summary>
    public static DeviceInfo? ParseDeviceInfo(ReadOnlySpan<byte> data)
    {
        try
        {
            var reader = new Reader(data);
            // The fields before and between the ones that are kept must still be read in dataset
            // order, because each string and array has a variable length and shifts every later
            // offset.
            reader.U16();                                 // StandardVersion
            reader.U32();                                 // VendorExtensionID
            reader.U16();                                 // VendorExtensionVersion
            reader.String();                              // VendorExtensionDesc
            reader.U16();                                 // FunctionalMode
            // Duplicate operation codes in the dataset collapse into one set entry.
            var operations = reader.U16Array().ToHashSet();
            reader.U16Array();                            // EventsSupported
            reader.U16Array();                            // DevicePropertiesSupported
            reader.U16Array();                            // CaptureFormats
            reader.U16Array();                            // ImageFormats
            string manufacturer = reader.String();
            string model = reader.String();
            return new DeviceInfo(operations, manufacturer, model);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Returns null without logging, because the dataset identifies the device.
            return null;
        }
    }

    /// <summary>
    /// The vendor operations a camera model leaves off its supported list but should be treated
    /// as having. Empty when the camera needs no repair. Pure and testable.
    /// </summary>
    public static IReadOnlyList<ushort> HiddenOperationsFor(string? model)
    {
        // Only model strings that NikonDxModelNumber recognises as D3000 to D3999 can receive
        // repairs; every other model gets an empty list.
        int? number = NikonDxModelNumber(model);
        if (number is null)
        {
            return [];
        }

        int dx = number.Value;

        // D3000..D3199 — no repair.
        if (dx is >= 3000 and < 3200)
        {
            return [];
        }

        // D3200..D3299.
        if (dx is >= 3200 and < 3300)
        {
            // Hex literals are used here instead of the OC_ constants, so a constant that changes
            // value does not update this list.
            return [0x90C7, 0x90C0, 0x90C1, 0x90C8, 0x90CB, 0x90C3, 0x9201, 0x9202, 0x9203, 0x9207];
        }

        // D3300..D3999.
        if (dx is >= 3300 and < 4000)
        {
            return [0x90C7, 0x90C0, 0x90C1, 0x90C8, 0x90CB, 0x90C3, 0x9201, 0x9202, 0x9203, 0x9207];
        }

        return [];
    }

    /// <summary>
    /// Merges the camera's reported operations with its model's <see cref="HiddenOperationsFor"/>
    /// entry. Returns <paramref name="reported"/> unchanged (same instance) when there is nothing
    /// to add. Pure and testable.
    /// </summary>
    public static IReadOnlySet<ushort> AugmentOperations(string? model, IReadOnlySet<ushort> reported)
    {
        IReadOnlyList<ushort> hidden = HiddenOperationsFor(model);
        if (hidden.Count == 0)
        {
            return reported;
        }

        // The merged set is created only when an operation is actually missing, so a camera that
        // already reports everything gets back the same instance.
        HashSet<ushort>? merged = null;
        foreach (ushort operation in hidden)
        {
            if (!reported.Contains(operation))
            {
                // The copy is made at most once, seeded with everything that was reported.
                merged ??= new HashSet<ushort>(reported);
                merged.Add(operation);
            }
        }

        return (IReadOnlySet<ushort>?)merged ?? reported;
    }

    /// <summary>
    /// The four-digit body number of a Nikon D3xxx model string: "D3500" → 3500,
    /// "d3300" → 3300. Null when the string carries no four-digit number from 3000 to 3999 after
    /// a 'D'. Pure and testable.
    /// </summary>
    public static int? NikonDxModelNumber(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        string text = model.Trim();
        // The scan tries every 'D' or 'd' in the string, so text before the model number, such as
        // a maker name, does not prevent a match.
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is not ('D' or 'd'))
            {
                continue;
            }

            int digits = i + 1;
            if (digits >= text.Length || !char.IsDigit(text[digits]))
            {
                continue;
            }

            int end = digits;
            while (end < text.Length && char.IsDigit(text[end]))
            {
                end++;
            }

            // The run of digits must be exactly four long, so "D35000" is rejected instead of
            // being read as 3500, and "D750" is rejected too.
            if (end - digits == 4 && int.TryParse(text.AsSpan(digits, 4), out int number) && number is >= 3000 and < 4000)
            {
                return number;
            }
        }

        return null;
    }

    /// <summary>True when the camera's operation matrix omits vendor operations it implements.</summary>
    public static bool HidesVendorOperations(string? model) => HiddenOperationsFor(model).Count > 0;

    /// <summary>
    /// Reads the format, compressed size and filename out of a <c>GetObjectInfo</c> dataset.
    /// Null when the dataset is truncated.
    /// </summary>
    public static ObjectInfo? ParseObjectInfo(ReadOnlySpan<byte> data)
    {
        try
        {
            var reader = new Reader(data);
            reader.U32();                                 // StorageID
            ushort format = reader.U16();
            reader.U16();                                 // ProtectionStatus
            uint compressedSize = reader.U32();
            // Forty fixed bytes lie between CompressedSize and Filename; skipping them by count
            // means this offset must change if any field in between is read.
            reader.Skip(40);                              // thumbnail, image and association fields
            string fileName = reader.String();
            return new ObjectInfo(format, compressedSize, fileName);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses NikonCheckEvent's response data: a <c>uint16</c> event count followed by that many
    /// 6-byte entries (<c>uint16</c> code, <c>uint32</c> parameter).
    ///
    /// A count that runs past the buffer is tolerated rather than treated as corrupt: the entries
    /// that are there are kept.
    /// </summary>
    public static IReadOnlyList<NikonEvent> ParseNikonEvents(ReadOnlySpan<byte> data)
    {
        // A buffer too short to hold the count gives an empty list rather than an error.
        if (data.Length < 2)
        {
            return [];
        }

        // The count is trusted only as an upper bound: each entry is checked against the buffer
        // below, so a count of 3 over a 14-byte buffer yields 2 events.
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(data);
        var events = new List<NikonEvent>(count);
        for (int i = 0; i < count; i++)
        {
            // An entry is 6 bytes after the 2-byte count, so entry i starts at byte 2 + 6i; for i
            // = 2 that is byte 14.
            int offset = 2 + (6 * i);
            if (offset + 6 > data.Length)
            {
                break;
            }

            events.Add(new NikonEvent(
                BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]),
                BinaryPrimitives.ReadUInt32LittleEndian(data[(offset + 2)..])));
        }

        return events;
    }

    /// <summary>
    /// The image handle announced by a "new image stored" event, or null when the event says
    /// nothing about one.
    ///
    /// <see cref="EC_ObjectAdded"/> carries the object handle as its parameter;
    /// <see cref="EC_NikonObjectAddedInSdram"/> with param 0 means the handle is
    /// <see cref="SdramHandle"/>.
    /// </summary>
    public static uint? AddedObjectHandle(NikonEvent e) => e.Code switch
    {
        EC_ObjectAdded => e.Param,
        EC_NikonObjectAddedInSdram => e.Param == 0 ? SdramHandle : e.Param,
        _ => null,
    };

    /// <summary>
    /// Extracts the JPEG frame from a Nikon Live View response. The camera prefixes the frame
    /// with an info header, so the JPEG is carved out by its markers rather than by a length.
    /// Null when no JPEG start marker is there.
    /// </summary>
    public static byte[]? ExtractLiveViewJpeg(ReadOnlySpan<byte> data)
    {
        int start = -1;
        // The SOI marker is matched together with the following 0xFF so that a lone FF D8 pair
        // inside the info header is less likely to be taken for the frame start.
        for (int i = 0; i + 2 < data.Length; i++)
        {
            if (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF)
            {
                start = i;
                break;
            }
        }

        if (start < 0)
        {
            return null;
        }

        int end = data.Length;
        // Scanning backwards finds the last EOI, so an EOI-like byte pair inside the image data or
        // a trailing pad does not cut the frame short; if none is found after the start,
        // everything to the end of the buffer is kept.
        for (int i = data.Length - 2; i > start; i--)
        {
            if (data[i] == 0xFF && data[i + 1] == 0xD9)
            {
                // The end index points past the 0xD9 byte so the EOI marker stays in the returned
                // frame.
                end = i + 2;
                break;
            }
        }

        return data[start..end].ToArray();
    }

    /// <summary>
    /// Best-effort pixel size of a JPEG, read from its SOF marker. Null when the segments are
    /// inconsistent or no SOF marker is found.
    /// </summary>
    public static (int Width, int Height)? JpegSize(ReadOnlySpan<byte> jpeg)
    {
        int offset = 2; // skip SOI
        // The loop needs nine bytes past the offset so that the SOF height and width reads, which
        // end at offset + 8, never run off the buffer.
        while (offset + 9 < jpeg.Length)
        {
            // Bytes that are not 0xFF are stepped over one at a time, which lets the scan resync
            // after entropy-coded data.
            if (jpeg[offset] != 0xFF)
            {
                offset++;
                continue;
            }

            byte marker = jpeg[offset + 1];

            // Fill byte before a marker.
            if (marker == 0xFF)
            {
                offset++;
                continue;
            }

            // Start of frame markers — SOF0..SOF15, excluding the DHT/DAC/JPG codes that share the range.
            if (marker is >= 0xC0 and <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                // In an SOF segment, bytes 2–3 after the marker are the length and byte 4 is the
                // precision, so height is at offset + 5 and width at offset + 7, both big-endian.
                int height = BinaryPrimitives.ReadUInt16BigEndian(jpeg[(offset + 5)..]);
                int width = BinaryPrimitives.ReadUInt16BigEndian(jpeg[(offset + 7)..]);
                return (width, height);
            }

            int segmentLength = BinaryPrimitives.ReadUInt16BigEndian(jpeg[(offset + 2)..]);
            // A segment length below 2 cannot cover its own length field and would stall or rewind
            // the scan, so the data is treated as inconsistent.
            if (segmentLength < 2)
            {
                return null;
            }

            // The length counts itself but not the two marker bytes; a segment of length 16 at
            // offset 2 moves the scan to offset 20.
            offset += 2 + segmentLength;
        }

        return null;
    }

    /// <summary>
    /// One byte, as the payload of a PTP operation.
    /// </summary>
    public static byte[] U8(byte value) => [value];

    /// <summary>What a camera says it supports, from a <c>DeviceInfo</c> dataset (<see cref="ParseDeviceInfo"/>).</summary>
    public sealed record DeviceInfo(IReadOnlySet<ushort> Operations, string Manufacturer, string Model);

    /// <summary>An object's format / compressed size / filename, from a <c>GetObjectInfo</c> dataset.</summary>
    public readonly record struct ObjectInfo(ushort Format, uint CompressedSize, string FileName)
    {
        /// <summary>True for the EXIF-JPEG object format — the only one Quabetro downloads.</summary>
        public bool IsJpeg => Format == OFC_ExifJpeg;
    }

    /// <summary>One Nikon event out of NikonCheckEvent's response (<see cref="ParseNikonEvents"/>).</summary>
    public readonly record struct NikonEvent(ushort Code, uint Param);

    /// <summary>
    /// A forward-only cursor over a dataset, with all multi-byte values read as little-endian as
    /// PTP requires.
    /// </summary>
    private ref struct Reader(ReadOnlySpan<byte> data)
    {
        private readonly ReadOnlySpan<byte> _data = data;
        private int _at;

        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

        public void Skip(int count) => Take(count);

        public ushort[] U16Array()
        {
            uint count = U32();
            // The count is checked against the bytes left before allocating, so a corrupt or
            // hostile count cannot request a huge array; for example 10 bytes left allows at most
            // 5 entries. The uint comparison also covers counts above int.MaxValue.
            if (count > (uint)((_data.Length - _at) / 2))
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            var values = new ushort[(int)count];
            for (int i = 0; i < (long)count; i++)
            {
                values[i] = U16();
            }

            return values;
        }

        public string String()
        {
            // A PTP string starts with a one-byte character count that includes the terminating
            // null, followed by UTF-16LE code units; a count of 0 means an empty string with no
            // data after it.
            int length = Take(1)[0];
            if (length == 0)
            {
                return string.Empty;
            }

            // The length is at most 255, so this takes at most 510 bytes.
            string value = System.Text.Encoding.Unicode.GetString(Take(length * 2));
            // The trailing null counted in the length is removed here, along with any padding
            // spaces around the text.
            return value.TrimEnd('\0').Trim();
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            // Every read funnels through here, so any truncated dataset surfaces as
            // ArgumentOutOfRangeException, the one exception the parse methods catch to return
            // null.
            if (count < 0 || _at + count > _data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            ReadOnlySpan<byte> span = _data.Slice(_at, count);
            _at += count;
            return span;
        }
    }
}
