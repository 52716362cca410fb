/*
 * COM declarations for Windows Portable Devices: a manager that enumerates devices, a device that
 * opens one and sends commands, and the key/value bag and variant collection those commands carry.
 * It also declares the PROPERTYKEY and trimmed PROPVARIANT structs they use. Every method is
 * PreserveSig, so it returns its HRESULT as an int, negative on failure, and failures arrive as
 * that int rather than as exceptions. WpdClsid.Create activates the concrete classes; outside
 * Windows it instantiates a class with the same GUID from an assembly named by an environment
 * variable.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quabetro.Hardware.Services.Nikon;

// Interfaces COM de Windows Portable Devices (WPD).

[ComImport, Guid("625E2DF8-6392-4CF0-9AD1-3CFA5F17775C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevice
{
    /// <summary>
    /// Takes the PnP ID string from the manager and an IPortableDeviceValues describing the client;
    /// the device must be open before SendCommand or Content.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Open([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, IPortableDeviceValues pClientInfo);

    /// <summary>
    /// Parameters and results are both key/value bags. A call can return S_OK while the command
    /// itself failed, so its outcome is also read from ppResults.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SendCommand(uint dwFlags, IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults);

    /// <summary>
    /// Content and Capabilities return raw interface pointers, so no runtime wrapper is made and
    /// the caller releases them, e.g. with Marshal.Release.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Content(out nint ppContent);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Capabilities(out nint ppCapabilities);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Cancel();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Close();

    /// <summary>
    /// The callback, parameters and cookie are raw pointers. The cookie is a CoTaskMem string: read
    /// it into a string for Unadvise, then free it with Marshal.FreeCoTaskMem.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Advise(uint dwFlags, nint pCallback, nint pParameters, out nint ppszCookie);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Unadvise([MarshalAs(UnmanagedType.LPWStr)] string pszCookie);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetPnPDeviceID(out nint ppszPnPDeviceID);
}

[ComImport, Guid("A1567595-4C2F-4574-A6FA-ECEF917B9A40")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceManager
{
    /// <summary>
    /// Two-call pattern: a first call with nint.Zero sets pcPnPDeviceIDs to the device count, then
    /// a buffer of that many string pointers is filled. Each string is CoTaskMem memory that the
    /// caller frees.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDevices(nint pPnPDeviceIDs, ref uint pcPnPDeviceIDs);

    /// <summary>
    /// Without this call, GetDevices can return the list cached at creation and miss devices
    /// connected since.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int RefreshDeviceList();

    /// <summary>
    /// The three text getters use the same two-call pattern, counted in characters including the
    /// terminating null.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, nint pDeviceFriendlyName, ref uint pcchDeviceFriendlyName);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, nint pDeviceDescription, ref uint pcchDeviceDescription);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, nint pDeviceManufacturer, ref uint pcchDeviceManufacturer);

    /// <summary>
    /// pcbData counts bytes, and pdwType receives the type of the stored value.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDeviceProperty([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, [MarshalAs(UnmanagedType.LPWStr)] string pszDevicePropertyName, nint pData, ref uint pcbData, ref uint pdwType);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetPrivateDevices(nint pPnPDeviceIDs, ref uint pcPnPDeviceIDs);
}

/// <summary>Clé d'une valeur WPD : un GUID de catégorie et un numéro.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PROPERTYKEY
{
    /// <summary>
    /// Sequential layout of a 16-byte GUID then a 4-byte number, 20 bytes in all, as the native
    /// struct passed by ref expects.
    /// </summary>
    public Guid fmtid;
    public uint pid;

    public PROPERTYKEY(Guid fmtid, uint pid)
    {
        this.fmtid = fmtid;
        this.pid = pid;
    }
}

/// <summary>PROPVARIANT réduit aux entiers non signés que ce code échange.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct PROPVARIANT
{
    public const ushort VT_UI4 = 19;

    [FieldOffset(0)] public ushort vt;
    /// <summary>
    /// The value union begins at offset 8, after vt and three reserved 16-bit words (2 + 3 × 2 =
    /// 8). Size = 24 reserves room for a full native variant, so a larger value written by native
    /// code stays inside the struct, though only ulVal is readable here.
    /// </summary>
    [FieldOffset(8)] public uint ulVal;

    public static PROPVARIANT FromUInt(uint value) => new() { vt = VT_UI4, ulVal = value };
}

/// <summary>Ordre de la vtable de PortableDeviceTypes.h, jusqu'aux membres utilisés.</summary>
[ComImport, Guid("6848F6F2-3155-4F86-B6F5-263EEEAB3143")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceValues
{
    /// <summary>
    /// With InterfaceIsIUnknown, each method binds to its vtable slot by position. Removing or
    /// reordering even an unused member therefore sends every later call to the wrong native
    /// method.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetCount(out uint pcelt);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAt(uint index, ref PROPERTYKEY pKey, ref PROPVARIANT pValue);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetValue(ref PROPERTYKEY key, ref PROPVARIANT pValue);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetValue(ref PROPERTYKEY key, out PROPVARIANT pValue);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetStringValue(ref PROPERTYKEY key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetStringValue(ref PROPERTYKEY key, [MarshalAs(UnmanagedType.LPWStr)] out string value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUnsignedIntegerValue(ref PROPERTYKEY key, uint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUnsignedIntegerValue(ref PROPERTYKEY key, out uint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetSignedIntegerValue(ref PROPERTYKEY key, int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetSignedIntegerValue(ref PROPERTYKEY key, out int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUnsignedLargeIntegerValue(ref PROPERTYKEY key, ulong value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUnsignedLargeIntegerValue(ref PROPERTYKEY key, out ulong value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetSignedLargeIntegerValue(ref PROPERTYKEY key, long value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetSignedLargeIntegerValue(ref PROPERTYKEY key, out long value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetFloatValue(ref PROPERTYKEY key, float value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetFloatValue(ref PROPERTYKEY key, out float value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetErrorValue(ref PROPERTYKEY key, int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetErrorValue(ref PROPERTYKEY key, out int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetKeyValue(ref PROPERTYKEY key, ref PROPERTYKEY value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetKeyValue(ref PROPERTYKEY key, out PROPERTYKEY value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetBoolValue(ref PROPERTYKEY key, int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBoolValue(ref PROPERTYKEY key, out int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetIUnknownValue(ref PROPERTYKEY key, [MarshalAs(UnmanagedType.IUnknown)] object value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetIUnknownValue(ref PROPERTYKEY key, [MarshalAs(UnmanagedType.IUnknown)] out object value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetGuidValue(ref PROPERTYKEY key, ref Guid value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetGuidValue(ref PROPERTYKEY key, out Guid value);
    /// <summary>
    /// SizeParamIndex = 2 counts parameters from 0 (key 0, value 1, cbValue 2), so the marshaller
    /// takes the array length from cbValue.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetBufferValue(ref PROPERTYKEY key, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] value, uint cbValue);
    /// <summary>
    /// The buffer comes back as a raw CoTaskMem pointer with its byte count; the caller copies it
    /// out and frees it.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBufferValue(ref PROPERTYKEY key, out nint value, out uint cbValue);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetIPortableDeviceValuesValue(ref PROPERTYKEY key, IPortableDeviceValues value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetIPortableDeviceValuesValue(ref PROPERTYKEY key, out IPortableDeviceValues value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetIPortableDevicePropVariantCollectionValue(ref PROPERTYKEY key, IPortableDevicePropVariantCollection value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetIPortableDevicePropVariantCollectionValue(ref PROPERTYKEY key, out IPortableDevicePropVariantCollection value);
}

[ComImport, Guid("89B2E422-4F1B-4316-BCEF-A44AFEA83EB3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevicePropVariantCollection
{
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetCount(ref uint pcElems);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAt(uint dwIndex, ref PROPVARIANT pValue);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Add(ref PROPVARIANT pValue);
}

/// <summary>Classes COM de WPD.</summary>
internal static class WpdClsid
{
    /// <summary>
    /// CLSIDs handed to Create&lt;T&gt;, each naming a concrete class behind the interfaces above.
    /// </summary>
    public static readonly Guid PortableDeviceManager = new("0AF10CEC-2ECD-4B92-9581-34F6AE0637F3");
    public static readonly Guid PortableDeviceFTM = new("F7C0039A-4762-488A-B4B3-760EF9A1BA9B");
    public static readonly Guid PortableDeviceValues = new("0C15D503-D017-47CE-9016-7B3F978721CC");
    public static readonly Guid PortableDevicePropVariantCollection = new("08A99E2F-6D6D-4B80-AF5A-BAF2BCBE4CB9");

    /// <summary>Instance de la classe COM <paramref name="clsid"/> ; hors de Windows, la classe de même GUID de
    /// l’assemblage de remplacement que nomme HARDWARE_WPD_STANDIN.</summary>
    public static T Create<T>(Guid clsid)
    {
        // On Windows, the cast to T queries the COM object for that interface and throws
        // InvalidCastException if the object does not implement it.
        if (OperatingSystem.IsWindows()) return (T)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, throwOnError: true)!)!;
        // Outside Windows, an unset or empty variable leaves type null, so the call ends in
        // PlatformNotSupportedException.
        var standIn = Environment.GetEnvironmentVariable("HARDWARE_WPD_STANDIN");
        // Loads the assembly from the path in the variable and takes the first class whose GUID
        // equals the CLSID; if none matches, the call also ends in PlatformNotSupportedException.
        var type = string.IsNullOrEmpty(standIn)
            ? null
            : System.Reflection.Assembly.LoadFrom(standIn).GetTypes().FirstOrDefault(t => t.IsClass && t.GUID == clsid);
        return type is null
            ? throw new PlatformNotSupportedException("Windows Portable Devices indisponible sur ce système.")
            : (T)Activator.CreateInstance(type)!;
    }
}
