namespace Quabetro.Hardware.Services.Nikon;

/// <summary>Échec du transport WPD (jamais un code de réponse PTP, que l'appelant lit lui-même).</summary>
internal sealed class WpdException : Exception
{
    // HRESULT_FROM_WIN32 des erreurs d'un appareil débranché ou retiré.
    private static readonly int[] GoneCodes =
    [
        unchecked((int)0x8007048F), // ERROR_DEVICE_NOT_CONNECTED
        unchecked((int)0x80070651), // ERROR_DEVICE_REMOVED
        unchecked((int)0x800701B1), // ERROR_NO_SUCH_DEVICE
        unchecked((int)0x8007001F), // ERROR_GEN_FAILURE
        unchecked((int)0x80070015), // ERROR_NOT_READY
    ];

    private static readonly int[] BusyCodes =
    [
        unchecked((int)0x800700AA), // ERROR_BUSY
        unchecked((int)0x80070020), // ERROR_SHARING_VIOLATION
    ];

    public WpdException(string step, int hresult)
        : base(Describe(step, hresult))
    {
        HResult = hresult;
        DeviceGone = GoneCodes.Contains(hresult);
    }

    /// <summary>Le boîtier a disparu (débranché ou éteint) : la session est à refaire.</summary>
    public bool DeviceGone { get; }

    private static string Describe(string step, int hresult) =>
        GoneCodes.Contains(hresult) ? $"{step} : boîtier débranché ou éteint (0x{hresult:X8})."
        : BusyCodes.Contains(hresult) ? $"{step} : boîtier occupé par une autre application (0x{hresult:X8})."
        : $"{step} : échec WPD 0x{hresult:X8}.";
}
