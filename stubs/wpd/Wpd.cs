// Stand-in for Windows Portable Devices off Windows, written from the service's calls: managed classes under the CLSIDs
// of WpdClsid that implement the project's COM interfaces (Nikon/PortableDeviceInterop.cs). WpdClsid.Create finds them
// in this assembly when HARDWARE_WPD_STANDIN names it. The manager lists the simulated bodies of Bodies.cs; a device
// carries the MTP-extension commands (PTP operations with or without a data phase) to its body.
// Settings: WPD_STUB_UNPLUGGED=1 makes every body unplugged (each open and command fails as Windows does then).
using System.Runtime.InteropServices;
using Quabetro.Hardware.Services.Nikon;

namespace Quabetro.Hardware.WpdStandIn;

static class HResult
{
    public const int Ok = 0;
    public const int NotImplemented = unchecked((int)0x80004001);
    public const int NotFound = unchecked((int)0x80070490);
    public const int InvalidArgument = unchecked((int)0x80070057);
    public const int DeviceNotConnected = unchecked((int)0x8007048F);

    public static bool Unplugged => Environment.GetEnvironmentVariable("WPD_STUB_UNPLUGGED") == "1";
}

[Guid("0AF10CEC-2ECD-4B92-9581-34F6AE0637F3")]
sealed class PortableDeviceManager : IPortableDeviceManager
{
    public int GetDevices(nint ids, ref uint count)
    {
        IReadOnlyList<Body> bodies = HResult.Unplugged ? [] : Bodies.All;
        if (ids != 0)
            for (var i = 0; i < Math.Min(count, (uint)bodies.Count); i++)
                Marshal.WriteIntPtr(ids, i * nint.Size, Marshal.StringToCoTaskMemUni(bodies[i].PnpId));
        count = (uint)bodies.Count;
        return HResult.Ok;
    }

    /// <summary>
    /// RefreshDeviceList changes nothing in this stub, whereas Windows rebuilds the manager's
    /// cached device list; the stub instead reads Bodies afresh on every GetDevices.
    /// </summary>
    public int RefreshDeviceList() => HResult.Ok;

    public int GetDeviceFriendlyName(string id, nint text, ref uint length) => Text(id, b => b.FriendlyName, text, ref length);

    public int GetDeviceDescription(string id, nint text, ref uint length) => Text(id, b => b.Model, text, ref length);

    public int GetDeviceManufacturer(string id, nint text, ref uint length) => Text(id, b => b.Manufacturer, text, ref length);

    /// <summary>
    /// GetDeviceProperty always fails with E_NOTIMPL in this stub, unlike Windows, which returns
    /// the named property of the device.
    /// </summary>
    public int GetDeviceProperty(string id, string name, nint data, ref uint size, ref uint type) => HResult.NotImplemented;

    /// <summary>
    /// No private devices are listed here: the call fails with E_NOTIMPL, where Windows fills the
    /// buffer with their IDs.
    /// </summary>
    public int GetPrivateDevices(nint ids, ref uint count) => HResult.NotImplemented;

    /// <summary>Two calls: the length with a null buffer, then the text with its terminator.</summary>
    static int Text(string id, Func<Body, string> field, nint buffer, ref uint length)
    {
        if (Bodies.Find(id) is not { } body) return HResult.NotFound;
        var text = field(body) + "\0";
        if (buffer != 0) Marshal.Copy(text.ToCharArray(), 0, buffer, Math.Min(text.Length, (int)length));
        length = (uint)text.Length;
        return HResult.Ok;
    }
}

/// <summary>An opened body: MTP-extension commands become its PTP operations.</summary>
[Guid("F7C0039A-4762-488A-B4B3-760EF9A1BA9B")]
sealed class PortableDeviceFTM : IPortableDevice
{
    static readonly Guid MtpExt = new("4D545058-1A2E-4106-A357-771E0819FC56");
    static readonly Guid Common = new("F0422A9C-5DC8-4440-B5BD-5DF28835658A");

    sealed class Transfer(ushort op, uint[] p, byte[] data)
    {
        public readonly ushort Op = op;
        public readonly uint[] Params = p;
        public readonly MemoryStream Data = Readable(data);
        public ushort? Code;

        static MemoryStream Readable(byte[] data)
        {
            var stream = new MemoryStream();
            stream.Write(data);
            stream.Position = 0;
            return stream;
        }
    }

    Body? _body;
    readonly Dictionary<string, Transfer> _transfers = new();

    public int Open(string id, IPortableDeviceValues client)
    {
        if (HResult.Unplugged) return HResult.DeviceNotConnected;
        _body = Bodies.Find(id);
        return _body is null ? HResult.NotFound : HResult.Ok;
    }

    public int SendCommand(uint flags, IPortableDeviceValues command, out IPortableDeviceValues results)
    {
        results = new PortableDeviceValues();
        if (_body is null) return HResult.InvalidArgument;
        if (HResult.Unplugged) return HResult.DeviceNotConnected;
        var category = Key(Common, 1001);
        var id = Key(Common, 1002);
        command.GetGuidValue(ref category, out var guid);
        command.GetUnsignedIntegerValue(ref id, out var commandId);
        // Only MTP-extension commands are carried; a command of any other category, such as the
        // common commands Windows also handles, gets E_NOTIMPL here.
        if (guid != MtpExt) return HResult.NotImplemented;
        var values = (PortableDeviceValues)command;
        var answer = (PortableDeviceValues)results;
        lock (_body)
        {
            switch (commandId)
            {
                case 12:
                    answer.Set(Key(MtpExt, 1003), (uint)_body.Run(Operation(values), Params(values), []).Code);
                    break;
                case 13:
                {
                    var (code, data) = _body.Run(Operation(values), Params(values), []);
                    Begin(new Transfer(0, [], data) { Code = code }, answer);
                    answer.Set(Key(MtpExt, 1007), (ulong)data.Length);
                    break;
                }
                case 14:
                    Begin(new Transfer(Operation(values), Params(values), []), answer);
                    break;
                case 15:
                {
                    var transfer = _transfers[values.Text(Key(MtpExt, 1006))];
                    var chunk = new byte[values.Number(Key(MtpExt, 1008))];
                    var read = transfer.Data.Read(chunk);
                    answer.Set(Key(MtpExt, 1009), (uint)read);
                    answer.Set(Key(MtpExt, 1012), chunk[..read]);
                    break;
                }
                case 16:
                {
                    var transfer = _transfers[values.Text(Key(MtpExt, 1006))];
                    var data = (byte[])values.Get(Key(MtpExt, 1012))!;
                    transfer.Data.Write(data);
                    answer.Set(Key(MtpExt, 1011), (uint)data.Length);
                    break;
                }
                case 17:
                {
                    var context = values.Text(Key(MtpExt, 1006));
                    var transfer = _transfers[context];
                    _transfers.Remove(context);
                    var code = transfer.Code ?? _body.Run(transfer.Op, transfer.Params, transfer.Data.ToArray()).Code;
                    answer.Set(Key(MtpExt, 1003), (uint)code);
                    break;
                }
                default:
                    return HResult.NotImplemented;
            }
        }
        answer.Set(Key(Common, 1003), HResult.Ok);
        return HResult.Ok;
    }

    void Begin(Transfer transfer, PortableDeviceValues answer)
    {
        var context = Guid.NewGuid().ToString("N");
        _transfers[context] = transfer;
        answer.Set(Key(MtpExt, 1006), context);
    }

    static ushort Operation(PortableDeviceValues values) => (ushort)values.Number(Key(MtpExt, 1001));

    static uint[] Params(PortableDeviceValues values) =>
        values.Get(Key(MtpExt, 1002)) is PortableDevicePropVariantCollection list ? list.Values.ToArray() : [];

    static PROPERTYKEY Key(Guid category, uint id) => new(category, id);

    /// <summary>
    /// Content, Capabilities, Cancel, Advise, Unadvise and GetPnPDeviceID give E_NOTIMPL and zero
    /// outputs in this stub, while Windows returns the device's content and capability interfaces,
    /// cancels pending operations, registers event callbacks and reports the Plug and Play ID.
    /// </summary>
    public int Content(out nint content) { content = 0; return HResult.NotImplemented; }

    public int Capabilities(out nint capabilities) { capabilities = 0; return HResult.NotImplemented; }

    public int Cancel() => HResult.NotImplemented;

    public int Close()
    {
        if (_body is not null) lock (_body) _body.Close();
        _body = null;
        _transfers.Clear();
        return HResult.Ok;
    }

    public int Advise(uint flags, nint callback, nint parameters, out nint cookie) { cookie = 0; return HResult.NotImplemented; }

    public int Unadvise(string cookie) => HResult.NotImplemented;

    public int GetPnPDeviceID(out nint id) { id = 0; return HResult.NotImplemented; }
}

/// <summary>Keyed values; only the typed accessors the service and the device use answer.</summary>
[Guid("0C15D503-D017-47CE-9016-7B3F978721CC")]
sealed class PortableDeviceValues : IPortableDeviceValues
{
    readonly Dictionary<(Guid, uint), object> _values = new();

    public void Set(PROPERTYKEY key, object value) => _values[(key.fmtid, key.pid)] = value;

    public object? Get(PROPERTYKEY key) => _values.GetValueOrDefault((key.fmtid, key.pid));

    public uint Number(PROPERTYKEY key) => Get(key) is uint value ? value : 0;

    public string Text(PROPERTYKEY key) => Get(key) as string ?? "";

    int Read<T>(PROPERTYKEY key, out T value)
    {
        var found = Get(key);
        value = found is T typed ? typed : default!;
        return found is T ? HResult.Ok : HResult.NotFound;
    }

    public int GetCount(out uint count) { count = (uint)_values.Count; return HResult.Ok; }
    /// <summary>
    /// GetAt, SetValue and GetValue give E_NOTIMPL here, so values can't be enumerated or handled
    /// as PROPVARIANTs as they can in Windows; only the typed accessors that call Set or Read work.
    /// </summary>
    public int GetAt(uint index, ref PROPERTYKEY key, ref PROPVARIANT value) => HResult.NotImplemented;
    public int SetValue(ref PROPERTYKEY key, ref PROPVARIANT value) => HResult.NotImplemented;
    public int GetValue(ref PROPERTYKEY key, out PROPVARIANT value) { value = default; return HResult.NotImplemented; }
    public int SetStringValue(ref PROPERTYKEY key, string value) { Set(key, value); return HResult.Ok; }
    public int GetStringValue(ref PROPERTYKEY key, out string value) => Read(key, out value);
    public int SetUnsignedIntegerValue(ref PROPERTYKEY key, uint value) { Set(key, value); return HResult.Ok; }
    public int GetUnsignedIntegerValue(ref PROPERTYKEY key, out uint value) => Read(key, out value);
    /// <summary>
    /// Signed, float, key, boolean, IUnknown and nested-values accessors are refused with E_NOTIMPL
    /// in this stub, whereas Windows stores and returns each of these types.
    /// </summary>
    public int SetSignedIntegerValue(ref PROPERTYKEY key, int value) => HResult.NotImplemented;
    public int GetSignedIntegerValue(ref PROPERTYKEY key, out int value) { value = 0; return HResult.NotImplemented; }
    public int SetUnsignedLargeIntegerValue(ref PROPERTYKEY key, ulong value) { Set(key, value); return HResult.Ok; }
    public int GetUnsignedLargeIntegerValue(ref PROPERTYKEY key, out ulong value) => Read(key, out value);
    public int SetSignedLargeIntegerValue(ref PROPERTYKEY key, long value) => HResult.NotImplemented;
    public int GetSignedLargeIntegerValue(ref PROPERTYKEY key, out long value) { value = 0; return HResult.NotImplemented; }
    public int SetFloatValue(ref PROPERTYKEY key, float value) => HResult.NotImplemented;
    public int GetFloatValue(ref PROPERTYKEY key, out float value) { value = 0; return HResult.NotImplemented; }
    public int SetErrorValue(ref PROPERTYKEY key, int value) { Set(key, value); return HResult.Ok; }
    public int GetErrorValue(ref PROPERTYKEY key, out int value) => Read(key, out value);
    public int SetKeyValue(ref PROPERTYKEY key, ref PROPERTYKEY value) => HResult.NotImplemented;
    public int GetKeyValue(ref PROPERTYKEY key, out PROPERTYKEY value) { value = default; return HResult.NotImplemented; }
    public int SetBoolValue(ref PROPERTYKEY key, int value) => HResult.NotImplemented;
    public int GetBoolValue(ref PROPERTYKEY key, out int value) { value = 0; return HResult.NotImplemented; }
    public int SetIUnknownValue(ref PROPERTYKEY key, object value) => HResult.NotImplemented;
    public int GetIUnknownValue(ref PROPERTYKEY key, out object value) { value = null!; return HResult.NotImplemented; }
    public int SetGuidValue(ref PROPERTYKEY key, ref Guid value) { Set(key, value); return HResult.Ok; }
    public int GetGuidValue(ref PROPERTYKEY key, out Guid value) => Read(key, out value);
    public int SetBufferValue(ref PROPERTYKEY key, byte[] value, uint size) { Set(key, value[..(int)size]); return HResult.Ok; }

    /// <summary>Like WPD, the caller gets a copy it frees with CoTaskMemFree.</summary>
    public int GetBufferValue(ref PROPERTYKEY key, out nint value, out uint size)
    {
        var hr = Read(key, out byte[] bytes);
        size = (uint)(bytes?.Length ?? 0);
        value = Marshal.AllocCoTaskMem(Math.Max(1, (int)size));
        if (bytes is not null) Marshal.Copy(bytes, 0, value, bytes.Length);
        return hr;
    }

    public int SetIPortableDeviceValuesValue(ref PROPERTYKEY key, IPortableDeviceValues value) => HResult.NotImplemented;
    public int GetIPortableDeviceValuesValue(ref PROPERTYKEY key, out IPortableDeviceValues value) { value = null!; return HResult.NotImplemented; }
    public int SetIPortableDevicePropVariantCollectionValue(ref PROPERTYKEY key, IPortableDevicePropVariantCollection value) { Set(key, value); return HResult.Ok; }
    public int GetIPortableDevicePropVariantCollectionValue(ref PROPERTYKEY key, out IPortableDevicePropVariantCollection value) => Read(key, out value);
}

/// <summary>A list of VT_UI4 values, the operation's parameters.</summary>
[Guid("08A99E2F-6D6D-4B80-AF5A-BAF2BCBE4CB9")]
sealed class PortableDevicePropVariantCollection : IPortableDevicePropVariantCollection
{
    public List<uint> Values { get; } = [];

    public int GetCount(ref uint count) { count = (uint)Values.Count; return HResult.Ok; }

    public int GetAt(uint index, ref PROPVARIANT value)
    {
        if (index >= Values.Count) return HResult.InvalidArgument;
        value = PROPVARIANT.FromUInt(Values[(int)index]);
        return HResult.Ok;
    }

    public int Add(ref PROPVARIANT value)
    {
        if (value.vt != PROPVARIANT.VT_UI4) return HResult.InvalidArgument;
        Values.Add(value.ulVal);
        return HResult.Ok;
    }
}
