// The simulated camera bodies behind the WPD stand-in, each answering the PTP operations its service sends.
// Settings: WPD_STUB_BUSY=N makes a body answer "busy" N times to each trigger before it fires;
// WPD_STUB_SONY_REMOTE=off makes the Sony body refuse remote control.
using System.Buffers.Binary;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Quabetro.Hardware.WpdStandIn;

static class Bodies
{
    public static readonly IReadOnlyList<Body> All = [new NikonBody(), new SonyBody()];

    public static Body? Find(string pnpId) => All.FirstOrDefault(b => b.PnpId == pnpId);
}

abstract class Body
{
    protected const ushort Ok = 0x2001;
    protected const ushort NotSupported = 0x2005;
    protected const ushort InvalidObjectHandle = 0x2009;
    protected const ushort PropertyNotSupported = 0x200A;
    protected const ushort AccessDenied = 0x200F;
    protected const ushort Busy = 0x2019;

    int _busyAnswered;
    int _frame;

    public abstract string PnpId { get; }
    public abstract string Manufacturer { get; }
    public abstract string Model { get; }
    public string FriendlyName => Manufacturer + " " + Model;

    /// <summary>One PTP operation: its response code and the data of its read phase.</summary>
    public abstract (ushort Code, byte[] Data) Run(ushort op, uint[] p, byte[] data);

    /// <summary>The session ends: live view stops.</summary>
    public abstract void Close();

    /// <summary>Answers busy as often as WPD_STUB_BUSY says before letting a trigger through.</summary>
    protected bool AnswersBusy()
    {
        var busy = int.TryParse(Environment.GetEnvironmentVariable("WPD_STUB_BUSY"), out var n) ? n : 0;
        if (_busyAnswered < busy)
        {
            _busyAnswered++;
            return true;
        }
        _busyAnswered = 0;
        return false;
    }

    /// <summary>A JPEG gradient, red along x and green along y, crossed by a white bar that moves from frame to frame.</summary>
    protected byte[] Jpeg(int width, int height, bool movingBar)
    {
        var bar = movingBar ? _frame++ * 8 % (width - 16) : -100;
        using var image = new Image<Rgb24>(width, height);
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < width; x++)
                    row[x] = x >= bar && x < bar + 16
                        ? new Rgb24(255, 255, 255)
                        : new Rgb24((byte)(x * 255 / (width - 1)), (byte)(y * 255 / (height - 1)), 64);
            }
        });
        var stream = new MemoryStream();
        image.SaveAsJpeg(stream);
        return stream.ToArray();
    }

    /// <summary>A PTP dataset in little-endian order.</summary>
    protected sealed class Dataset
    {
        readonly MemoryStream _bytes = new();

        public Dataset U8(byte value) { _bytes.WriteByte(value); return this; }
        public Dataset U16(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); _bytes.Write(b); return this; }
        public Dataset U32(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); _bytes.Write(b); return this; }
        public Dataset Bytes(byte[] value) { _bytes.Write(value); return this; }

        public Dataset U16Array(params ushort[] values)
        {
            U32((uint)values.Length);
            foreach (var value in values) U16(value);
            return this;
        }

        /// <summary>A count of UTF-16 units with the terminator, then the units.</summary>
        public Dataset String(string value)
        {
            if (value.Length == 0) return U8(0);
            U8((byte)(value.Length + 1));
            return Bytes(Encoding.Unicode.GetBytes(value + "\0"));
        }

        public byte[] ToArray() => _bytes.ToArray();
    }
}

/// <summary>A Nikon Z 6: captures into its SDRAM buffer, announces them by event and serves live view.</summary>
sealed class NikonBody : Body
{
    const uint Sdram = 0xFFFF0001;
    static readonly ushort[] Operations =
        [0x1001, 0x1008, 0x1009, 0x100E, 0x1015, 0x1016, 0x90C0, 0x90C1, 0x90C3, 0x90C7, 0x90C8, 0x90CB, 0x9201, 0x9202, 0x9203];

    byte[]? _sdramPhoto;
    int _shots;
    bool _live;
    byte _recordingMedia;
    readonly List<(ushort Code, uint Param)> _events = [];

    public override string PnpId => @"\\?\usb#vid_04b0&pid_0442#6004211#{6ac27878-a6fa-4155-ba85-f98f491d4f33}";
    public override string Manufacturer => "Nikon";
    public override string Model => "Z 6";

    public override (ushort Code, byte[] Data) Run(ushort op, uint[] p, byte[] data)
    {
        var p0 = p.Length > 0 ? p[0] : 0;
        switch (op)
        {
            case 0x1001: // GetDeviceInfo
                return (Ok, new Dataset().U16(100).U32(0x0A).U16(100).String("").U16(0).U16Array(Operations)
                    .U16Array(0x4002, 0xC101).U16Array(0x500A, 0x500D, 0x500E, 0xD100, 0xD10B, 0xD1A2, 0xD1A4)
                    .U16Array(0x3801).U16Array(0x3801).String("Nikon Corporation").String(Model).String("V1.00")
                    .String("6004211").ToArray());
            case 0x1008 when p0 == Sdram && _sdramPhoto is not null: // GetObjectInfo
                return (Ok, new Dataset().U32(0).U16(0x3801).U16(0).U32((uint)_sdramPhoto.Length).Bytes(new byte[40])
                    .String($"DSC_{_shots:0000}.JPG").String("").String("").String("").ToArray());
            case 0x1009 when p0 == Sdram && _sdramPhoto is not null: // GetObject
                var photo = _sdramPhoto;
                _sdramPhoto = null;
                return (Ok, photo);
            case 0x1008 or 0x1009:
                return (InvalidObjectHandle, []);
            case 0x1015: // GetDevicePropValue
                return p0 switch
                {
                    0x500A => (Ok, new Dataset().U16(0x8010).ToArray()),
                    0x500D => (Ok, new Dataset().U32(80).ToArray()),
                    0x500E => (Ok, new Dataset().U16(1).ToArray()),
                    0xD10B => (Ok, [_recordingMedia]),
                    0xD1A2 => (Ok, [(byte)(_live ? 1 : 0)]),
                    0xD1A4 => (Ok, new Dataset().U32(0).ToArray()),
                    _ => (PropertyNotSupported, []),
                };
            case 0x1016 when p0 == 0xD10B && data.Length == 1: // SetDevicePropValue, RecordingMedia
                _recordingMedia = data[0];
                return (Ok, []);
            case 0x1016:
                return (PropertyNotSupported, []);
            case 0x90C0 or 0x90CB or 0x100E: // NikonCapture, NikonAfCaptureSdram, InitiateCapture
                if (AnswersBusy()) return (Busy, []);
                _shots++;
                _sdramPhoto = Jpeg(1200, 800, movingBar: false);
                _events.Add((0xC101, 0));
                return (Ok, []);
            case 0x90C1 or 0x90C8: // NikonAfDrive, NikonDeviceReady
                return (Ok, []);
            case 0x90C3: // NikonDeleteImagesInSdram
                _sdramPhoto = null;
                return (Ok, []);
            case 0x90C7: // NikonCheckEvent
                var events = new Dataset().U16((ushort)_events.Count);
                foreach (var (code, param) in _events) events.U16(code).U32(param);
                _events.Clear();
                return (Ok, events.ToArray());
            case 0x9201: // NikonStartLiveView
                _live = true;
                return (Ok, []);
            case 0x9202: // NikonEndLiveView
                _live = false;
                return (Ok, []);
            case 0x9203: // NikonGetLiveViewImage: an info header, then the frame
                return _live ? (Ok, [.. new byte[384], .. Jpeg(640, 424, movingBar: true)]) : ((ushort)0xA00B, []);
            default:
                return (NotSupported, []);
        }
    }

    public override void Close() => _live = false;
}

/// <summary>A Sony ILCE-7M3 in "PC remote" mode: SDIO handshake, properties read in one block, buttons pressed by
/// SetControlDeviceB, the shot and the live view served as the objects 0xFFFFC001 and 0xFFFFC002.</summary>
sealed class SonyBody : Body
{
    const uint Shot = 0xFFFFC001;
    const uint LiveView = 0xFFFFC002;

    byte[]? _photo;
    int _shots;
    ushort _focusFound = 1;
    ushort _destination = 1;

    public override string PnpId => @"\\?\usb#vid_054c&pid_0c34#5032333#{6ac27878-a6fa-4155-ba85-f98f491d4f33}";
    public override string Manufacturer => "Sony";
    public override string Model => "ILCE-7M3";

    public override (ushort Code, byte[] Data) Run(ushort op, uint[] p, byte[] data)
    {
        var p0 = p.Length > 0 ? p[0] : 0;
        var value = data.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(data) : (ushort)0;
        switch (op)
        {
            case 0x9201 when p0 is >= 1 and <= 3: // SdioConnect, phases 1 to 3; refused when remote control is off
                return (Environment.GetEnvironmentVariable("WPD_STUB_SONY_REMOTE") == "off" ? AccessDenied : Ok, []);
            case 0x9202: // SdioGetExtDeviceInfo
                return (Ok, new Dataset().U16(0x012C).U16Array(0x500A, 0x500E, 0xD20D, 0xD213, 0xD215, 0xD222)
                    .U16Array(0xD2C1, 0xD2C2).ToArray());
            case 0x9209: // GetAllDevicePropData: code, type, get/set, enabled, default, current, no form
                var props = new Dataset().U32(6).U32(0);
                foreach (var (code, current) in new (ushort, ushort)[]
                    { (0x500A, 2), (0x500E, 1), (0xD213, _focusFound), (0xD215, (ushort)(_photo is null ? 0 : 0x8001)), (0xD222, _destination) })
                    props.U16(code).U16(0x0004).U8(0).U8(1).U16(current).U16(current).U8(0);
                return (Ok, props.U16(0xD20D).U16(0x0006).U8(0).U8(1).U32(0x0001007D).U32(0x0001007D).U8(0).ToArray());
            case 0x9205 when p0 == 0xD222: // SetControlDeviceA, destination
                _destination = value;
                return (Ok, []);
            case 0x9207 when p0 == 0xD2C1: // SetControlDeviceB, half press
                _focusFound = (ushort)(value == 2 ? 2 : 1);
                return (Ok, []);
            case 0x9207 when p0 == 0xD2C2: // SetControlDeviceB, shutter
                if (value != 2) return (Ok, []);
                if (AnswersBusy()) return (Busy, []);
                _shots++;
                _photo = Jpeg(1200, 800, movingBar: false);
                return (Ok, []);
            case 0x1008 when p0 == Shot && _photo is not null: // GetObjectInfo
                return (Ok, new Dataset().U32(0).U16(0x3801).U16(0).U32((uint)_photo.Length).Bytes(new byte[40])
                    .String($"DSC{_shots:00000}.JPG").String("").String("").String("").ToArray());
            case 0x1009 when p0 == Shot && _photo is not null: // GetObject, the shot
                var photo = _photo;
                _photo = null;
                return (Ok, photo);
            case 0x1009 when p0 == LiveView: // GetObject, live view: header size and JPEG size, then the frame
                var frame = Jpeg(640, 424, movingBar: true);
                return (Ok, new Dataset().U32(16).U32((uint)frame.Length).U32(0).U32(0).Bytes(frame).ToArray());
            case 0x1008 or 0x1009:
                return (InvalidObjectHandle, []);
            default:
                return (NotSupported, []);
        }
    }

    public override void Close() => _focusFound = 1;
}
