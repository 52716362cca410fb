using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quabetro.Hardware.Services.Nikon;

// Interfaces COM de Windows Portable Devices (WPD).

[ComImport, Guid("625E2DF8-6392-4CF0-9AD1-3CFA5F17775C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevice
{
    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing, so every caller must check for a
    /// negative value.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Open([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, IPortableDeviceValues pClientInfo);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SendCommand(uint dwFlags, IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults);

    /// <summary>
    /// Returned as a raw pointer rather than a typed interface; the caller owns that reference and
    /// must release it.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Content(out nint ppContent);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Capabilities(out nint ppCapabilities);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Cancel();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Close();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Advise(uint dwFlags, nint pCallback, nint pParameters, out nint ppszCookie);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Unadvise([MarshalAs(UnmanagedType.LPWStr)] string pszCookie);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetPnPDeviceID(out nint ppszPnPDeviceID);
}

/// <summary>
/// The IID must match the WPD header exactly, or the cast from the COM object fails at runtime.
/// </summary>
[ComImport, Guid("A1567595-4C2F-4574-A6FA-ECEF917B9A40")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDeviceManager
{
    /// <summary>
    /// Two-call pattern: call first with a null buffer to get the count in pcPnPDeviceIDs, then
    /// again with an array of that size.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDevices(nint pPnPDeviceIDs, ref uint pcPnPDeviceIDs);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int RefreshDeviceList();

    /// <summary>
    /// The character count is in and out: pass the buffer size and receive the length needed,
    /// terminator included.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, nint pDeviceFriendlyName, ref uint pcchDeviceFriendlyName);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, nint pDeviceDescription, ref uint pcchDeviceDescription);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, nint pDeviceManufacturer, ref uint pcchDeviceManufacturer);

    /// <summary>
    /// pcbData is measured in bytes, not characters, and pdwType receives the registry type of the
    /// value.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDeviceProperty([MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, [MarshalAs(UnmanagedType.LPWStr)] string pszDevicePropertyName, nint pData, ref uint pcbData, ref uint pdwType);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetPrivateDevices(nint pPnPDeviceIDs, ref uint pcPnPDeviceIDs);
}
