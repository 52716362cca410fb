/*
 * Declares the native interface to EDSDK.dll: status codes, the IDs of properties, commands and
 * events with their values, the StdCall entry points, and the structs and callback delegates those
 * entry points fill or call. Each EDSDK entry point returns a uint status in which EDS_ERR_OK (0)
 * means success. ErrorCode turns a status into a short code for the interface, or null, and
 * FormatError turns it into a French message for the user. The type holds no state, so the order
 * of calls rests entirely with its callers.
 */
using System.Runtime.InteropServices;

namespace Quabetro.Hardware.Services.Canon;

internal static class EdsNative
{
    /// <summary>
    /// The runtime loads this DLL on the first call to any import below, not when the class loads,
    /// so a SetDllDirectory call that points to its folder only helps if it runs before that first
    /// call.
    /// </summary>
    public const string DllName = "EDSDK.dll";

    /// <summary>
    /// Statuses are compared by value against EDSDK results. A code with no arm in ErrorCode or
    /// FormatError, such as EDS_ERR_INTERNAL_ERROR, gets null from the first and hex text from the
    /// second.
    /// </summary>
    public const uint EDS_ERR_OK = 0x00;
    public const uint EDS_ERR_INTERNAL_ERROR = 0x02;
    public const uint EDS_ERR_NOT_SUPPORTED = 0x07;
    public const uint EDS_ERR_PROTECTION_VIOLATION = 0x09;
    public const uint EDS_ERR_MISSING_SUBCOMPONENT = 0x0A;
    public const uint EDS_ERR_INVALID_PARAMETER = 0x60;
    public const uint EDS_ERR_INVALID_HANDLE = 0x61;
    public const uint EDS_ERR_DEVICE_NOT_FOUND = 0x80;
    public const uint EDS_ERR_DEVICE_BUSY = 0x81;
    public const uint EDS_ERR_COMM_PORT_IS_IN_USE = 0xC0;
    public const uint EDS_ERR_COMM_DISCONNECTED = 0xC1;
    public const uint EDS_ERR_SESSION_NOT_OPEN = 0x2003;
    public const uint EDS_ERR_PTP_DEVICE_BUSY = 0x2019;
    public const uint EDS_ERR_SESSION_ALREADY_OPEN = 0x201E;
    /// <summary>
    /// ErrorCode gives each take-picture failure its own short code. It reports
    /// TAKE_PICTURE_CARD_NG as card_full, while FormatError's text for the same code says the card
    /// is unreadable or full.
    /// </summary>
    public const uint EDS_ERR_TAKE_PICTURE_AF_NG = 0x8D01;
    public const uint EDS_ERR_TAKE_PICTURE_NO_CARD_NG = 0x8D06;
    public const uint EDS_ERR_TAKE_PICTURE_CARD_NG = 0x8D07;
    public const uint EDS_ERR_TAKE_PICTURE_CARD_PROTECT_NG = 0x8D08;
    public const uint EDS_ERR_OBJECT_NOTREADY = 0xA102;
    /// <summary>
    /// Of the stream codes, only the IO and WRITE errors have a short code (disk_error); OPEN,
    /// PERMISSION and BAD_OPTIONS get FormatError messages but null from ErrorCode.
    /// </summary>
    public const uint EDS_ERR_STREAM_IO_ERROR = 0xA0;
    public const uint EDS_ERR_STREAM_OPEN_ERROR = 0xA3;
    public const uint EDS_ERR_STREAM_WRITE_ERROR = 0xA8;
    public const uint EDS_ERR_STREAM_PERMISSION_ERROR = 0xA9;
    public const uint EDS_ERR_STREAM_BAD_OPTIONS = 0xAB;

    /// <summary>
    /// These IDs go in the inPropertyID argument of EdsGetPropertyData, EdsSetPropertyData and
    /// EdsGetPropertyDesc. A property's value constants, such as ExposureSimMode_Off,
    /// BatteryLevel_AC, SaveTo_* and ImageQuality_LJF, sit near or below its ID and travel as a
    /// uint.
    /// </summary>
    public const uint PropID_SaveTo = 0x0B;
    public const uint PropID_ImageQuality = 0x100;
    public const uint PropID_AEMode = 0x400;
    public const uint PropID_AFMode = 0x404;
    public const uint PropID_Tv = 0x406;
    public const uint PropID_ISOSpeed = 0x402;
    public const uint PropID_AutoPowerOffSetting = 0x0100045E;
    public const uint PropID_ExposureSimMode = 0x0100050D;
    public const uint ExposureSimMode_Off = 0;
    public const uint PropID_BatteryLevel = 0x08;
    public const uint BatteryLevel_AC = 0xFFFFFFFF;
    public const uint PropID_BatteryQuality = 0x10;
    public const uint PropID_FocusInfo = 0x104;

    public const uint SaveTo_Camera = 1;
    public const uint SaveTo_Host = 2;
    public const uint SaveTo_Both = 3;

    public const uint ImageQuality_LJF = 0x0013FF0F;

    /// <summary>
    /// Command codes go in EdsSendCommand's uint inCommand. The ShutterButton_* and EvfAf_* values
    /// below are its int inParam, which is why they are declared int while the command codes are
    /// uint.
    /// </summary>
    public const uint CameraCommand_TakePicture = 0x00;
    public const uint CameraCommand_PressShutterButton = 0x04;
    /// <summary>
    /// Each _NonAF value is its plain counterpart plus 0x10000: Completely 0x03 becomes 0x10003 and
    /// Halfway 0x01 becomes 0x10001.
    /// </summary>
    public const int ShutterButton_Completely = 0x03;
    public const int ShutterButton_Completely_NonAF = 0x10003;
    public const int ShutterButton_OFF = 0x00;
    public const int ShutterButton_Halfway = 0x01;
    public const int ShutterButton_Halfway_NonAF = 0x10001;
    public const uint CameraCommand_DoEvfAf = 0x102;
    public const int EvfAf_OFF = 0;
    public const int EvfAf_ON = 1;
    public const uint CameraCommand_ExtendShutDownTimer = 0x01;

    /// <summary>
    /// These are passed as inEvent when registering handlers. The *_All IDs subscribe to a whole
    /// family of object or state events, and the handler then receives the specific ID, such as
    /// ObjectEvent_DirItemRequestTransfer or StateEvent_WillSoonShutDown, in its own inEvent.
    /// </summary>
    public const uint ObjectEvent_All = 0x200;
    public const uint ObjectEvent_DirItemRequestTransfer = 0x208;
    public const uint StateEvent_All = 0x300;
    public const uint StateEvent_Shutdown = 0x301;
    public const uint StateEvent_WillSoonShutDown = 0x303;

    /// <summary>
    /// Live-view properties and their values: Evf_OutputDevice takes EvfOutputDevice_*, Evf_AFMode
    /// takes EvfAFMode_* and Evf_Zoom takes EvfZoom_*.
    /// </summary>
    public const uint PropID_Evf_Mode = 0x501;
    public const uint PropID_Evf_OutputDevice = 0x500;
    public const uint EvfOutputDevice_TFT = 1;
    public const uint EvfOutputDevice_PC = 2;
    public const uint PropID_Evf_Zoom = 0x507;
    public const uint PropID_Evf_AFMode = 0x50E;
    public const uint EvfAFMode_Quick = 0;
    public const uint EvfAFMode_Live = 1;
    public const uint EvfAFMode_LiveFace = 2;
    public const uint EvfZoom_Fit = 1;
    public const uint EvfZoom_x5 = 5;
    public const uint EvfZoom_x10 = 10;

    /// <summary>
    /// This is the length of the inline name buffers in EdsDeviceInfo, EdsDirectoryItemInfo and
    /// EdsVolumeInfo. If it differed from the native size, every field after such a buffer would be
    /// read from the wrong offset.
    /// </summary>
    public const int EDS_MAX_NAME = 256;
    public const uint StorageType_None = 0;
    public const uint VolumeAccess_Read = 0;
    public const uint VolumeAccess_Error = 0xFFFFFFFF;

    /// <summary>
    /// This Win32 call sets the folder searched for DLLs. SetLastError = true keeps the error code
    /// for Marshal.GetLastWin32Error when it returns false.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetDllDirectory(string lpPathName);

    [DllImport(DllName, EntryPoint = "EdsInitializeSDK", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsInitializeSDK();

    [DllImport(DllName, EntryPoint = "EdsTerminateSDK", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsTerminateSDK();

    /// <summary>
    /// The list reference is walked with EdsGetChildCount and EdsGetChildAtIndex, the same pair
    /// that walks a camera's volumes; indices run from 0 to count − 1.
    /// </summary>
    [DllImport(DllName, EntryPoint = "EdsGetCameraList", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetCameraList(out nint outCameraListRef);

    [DllImport(DllName, EntryPoint = "EdsGetChildCount", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetChildCount(nint inRef, out int outCount);

    [DllImport(DllName, EntryPoint = "EdsGetChildAtIndex", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetChildAtIndex(nint inRef, int inIndex, out nint outRef);

    [DllImport(DllName, EntryPoint = "EdsGetVolumeInfo", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetVolumeInfo(nint inVolumeRef, out EdsVolumeInfo outVolumeInfo);

    [DllImport(DllName, EntryPoint = "EdsGetDeviceInfo", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetDeviceInfo(nint inCameraRef, out EdsDeviceInfo outDeviceInfo);

    /// <summary>
    /// Property, command and live-view calls on a camera need an open session. Opening twice yields
    /// EDS_ERR_SESSION_ALREADY_OPEN, and calls without a session yield EDS_ERR_SESSION_NOT_OPEN,
    /// which ErrorCode reports as camera_disconnected.
    /// </summary>
    [DllImport(DllName, EntryPoint = "EdsOpenSession", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsOpenSession(nint inCameraRef);

    [DllImport(DllName, EntryPoint = "EdsCloseSession", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsCloseSession(nint inCameraRef);

    [DllImport(DllName, EntryPoint = "EdsRelease", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsRelease(nint inRef);

    /// <summary>
    /// This import is declared for 32-bit values only, so inPropertySize should be 4 (sizeof(uint))
    /// to match the single uint passed by reference.
    /// </summary>
    [DllImport(DllName, EntryPoint = "EdsSetPropertyData", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsSetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, ref uint inPropertyData);

    /// <summary>
    /// Two imports share this entry point. This one reads one uint, while the byte[] overload reads
    /// larger values whose size comes first from EdsGetPropertySize; [Out] there copies the native
    /// bytes back into the array.
    /// </summary>
    [DllImport(DllName, EntryPoint = "EdsGetPropertyData", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, out uint outPropertyData);

    [DllImport(DllName, EntryPoint = "EdsGetPropertyDesc", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetPropertyDesc(nint inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc);

    [DllImport(DllName, EntryPoint = "EdsGetPropertySize", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetPropertySize(nint inRef, uint inPropertyID, int inParam, out uint outDataType, out uint outSize);

    [DllImport(DllName, EntryPoint = "EdsGetPropertyData", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, [Out] byte[] outPropertyData);

    [DllImport(DllName, EntryPoint = "EdsSetCapacity", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsSetCapacity(nint inCameraRef, EdsCapacity inCapacity);

    /// <summary>
    /// Live-view path: create a memory stream, then an image ref over it. EdsDownloadEvfImage fills
    /// the stream with the current frame, or returns EDS_ERR_OBJECT_NOTREADY if there is none yet.
    /// EdsGetPointer and EdsGetLength then give the bytes to copy out before both refs go to
    /// EdsRelease.
    /// </summary>
    [DllImport(DllName, EntryPoint = "EdsCreateMemoryStream", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsCreateMemoryStream(ulong inBufferSize, out nint outStream);

    [DllImport(DllName, EntryPoint = "EdsCreateEvfImageRef", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsCreateEvfImageRef(nint inStreamRef, out nint outEvfImageRef);

    [DllImport(DllName, EntryPoint = "EdsDownloadEvfImage", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsDownloadEvfImage(nint inCameraRef, nint inEvfImageRef);

    /// <summary>
    /// The pointer refers to memory owned by the stream, so it is only usable until that stream is
    /// released.
    /// </summary>
    [DllImport(DllName, EntryPoint = "EdsGetPointer", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetPointer(nint inStreamRef, out nint outPointer);

    [DllImport(DllName, EntryPoint = "EdsGetLength", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetLength(nint inStreamRef, out ulong outLength);

    [DllImport(DllName, EntryPoint = "EdsSendCommand", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsSendCommand(nint inCameraRef, uint inCommand, int inParam);

    /// <summary>
    /// The delegate is called from native code. The caller must hold a managed reference to it
    /// while it stays registered; otherwise the garbage collector can free it and a later callback
    /// runs into freed memory. inContext comes back unchanged as the handler's inContext.
    /// </summary>
    [DllImport(DllName, EntryPoint = "EdsSetObjectEventHandler", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsSetObjectEventHandler(nint inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, nint inContext);

    [DllImport(DllName, EntryPoint = "EdsSetCameraStateEventHandler", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsSetCameraStateEventHandler(nint inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, nint inContext);

    /// <summary>
    /// Registered handlers for pending events run from inside this call, on the calling thread.
    /// </summary>
    [DllImport(DllName, EntryPoint = "EdsGetEvent", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetEvent();

    [DllImport(DllName, EntryPoint = "EdsGetDirectoryItemInfo", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsGetDirectoryItemInfo(nint inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo);

    [DllImport(DllName, EntryPoint = "EdsCreateFileStreamEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsCreateFileStreamEx(string inFileName, EdsFileCreateDisposition inCreateDisposition, EdsAccess inDesiredAccess, out nint outStream);

    /// <summary>
    /// A download started here is ended with EdsDownloadComplete after success or EdsDownloadCancel
    /// otherwise, on the same directory item; inReadSize comes from EdsDirectoryItemInfo.Size.
    /// </summary>
    [DllImport(DllName, EntryPoint = "EdsDownload", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsDownload(nint inDirItemRef, ulong inReadSize, nint outStream);

    [DllImport(DllName, EntryPoint = "EdsDownloadComplete", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsDownloadComplete(nint inDirItemRef);

    [DllImport(DllName, EntryPoint = "EdsDownloadCancel", CallingConvention = CallingConvention.StdCall)]
    public static extern uint EdsDownloadCancel(nint inDirItemRef);

    // Code court stable pour l'interface, ou null si l'erreur n'a pas de code dédié.
    public static string? ErrorCode(uint err) => err switch
    {
        EDS_ERR_TAKE_PICTURE_NO_CARD_NG => "card_missing",
        EDS_ERR_TAKE_PICTURE_CARD_NG => "card_full",
        EDS_ERR_TAKE_PICTURE_CARD_PROTECT_NG => "card_locked",
        EDS_ERR_TAKE_PICTURE_AF_NG => "focus_failed",
        EDS_ERR_DEVICE_BUSY or EDS_ERR_COMM_PORT_IS_IN_USE or EDS_ERR_PTP_DEVICE_BUSY => "camera_busy",
        EDS_ERR_INVALID_HANDLE or EDS_ERR_DEVICE_NOT_FOUND or EDS_ERR_COMM_DISCONNECTED or EDS_ERR_SESSION_NOT_OPEN => "camera_disconnected",
        EDS_ERR_STREAM_IO_ERROR or EDS_ERR_STREAM_WRITE_ERROR => "disk_error",
        _ => null,
    };

    /// <summary>
    /// Unlike ErrorCode, this never returns null: every status without its own arm is shown in hex,
    /// e.g. EDS_ERR_INTERNAL_ERROR (0x02) becomes "EDSDK 0x00000002". Among the named codes,
    /// EDS_ERR_COMM_PORT_IS_IN_USE is the only one whose text is computed on each call.
    /// </summary>
    public static string FormatError(uint err) => err switch
    {
        EDS_ERR_OK => "OK",
        EDS_ERR_MISSING_SUBCOMPONENT => "Module Canon incomplet dans l’installation Quabetro.",
        EDS_ERR_NOT_SUPPORTED => "Fonction non supportée par ce boîtier Canon",
        EDS_ERR_INVALID_PARAMETER => "Paramètre invalide (EDSDK 0x60) — commande refusée par ce boîtier (souvent antérieur à l’EOS 50D / 5D Mark II : PressShutterButton et DoEvfAf absents)",
        EDS_ERR_INVALID_HANDLE => "Session Canon invalide — allumez le boîtier (interrupteur ON) et vérifiez la batterie ; l’USB ne l’allume pas. S’il est déjà allumé, éteignez-le puis rallumez-le",
        EDS_ERR_DEVICE_NOT_FOUND => "Aucun boîtier Canon détecté en USB",
        EDS_ERR_COMM_PORT_IS_IN_USE => FormatPortInUse(),
        EDS_ERR_DEVICE_BUSY or EDS_ERR_PTP_DEVICE_BUSY => "Boîtier Canon occupé — il n’a pas fini la commande précédente",
        EDS_ERR_SESSION_ALREADY_OPEN => "Session Canon déjà ouverte",
        EDS_ERR_SESSION_NOT_OPEN => "Session Canon fermée — boîtier éteint ou débranché",
        EDS_ERR_COMM_DISCONNECTED => "Boîtier Canon débranché",
        EDS_ERR_OBJECT_NOTREADY => "Image de visée pas encore prête",
        EDS_ERR_TAKE_PICTURE_AF_NG => "Mise au point impossible — vérifiez la lumière / AF",
        EDS_ERR_TAKE_PICTURE_NO_CARD_NG => "Pas de carte SD dans le boîtier",
        EDS_ERR_TAKE_PICTURE_CARD_NG => "Carte SD du boîtier illisible ou pleine",
        EDS_ERR_TAKE_PICTURE_CARD_PROTECT_NG => "Carte SD du boîtier verrouillée",
        EDS_ERR_STREAM_BAD_OPTIONS => "Fichier photo : options d’ouverture refusées par le module Canon (EDSDK 0xAB)",
        EDS_ERR_STREAM_OPEN_ERROR or EDS_ERR_STREAM_PERMISSION_ERROR => "Fichier photo impossible à créer — dossier de données protégé ou inaccessible",
        EDS_ERR_STREAM_IO_ERROR or EDS_ERR_STREAM_WRITE_ERROR => "Écriture de la photo impossible — disque plein ou inaccessible",
        _ => $"EDSDK 0x{err:X8}",
    };

    /// <summary>
    /// The text depends on CanonHoldingApps.AnyRunning() at the moment of the call. When it is
    /// true, the message names the applications to close; otherwise it lists examples of software
    /// that can hold the port.
    /// </summary>
    private static string FormatPortInUse()
    {
        if (CanonHoldingApps.AnyRunning())
            return "Boîtier Canon occupé par une autre application : fermez EOS Utility ou l’import de photos de Windows";
        return "Boîtier Canon occupé par une autre application — fermez les logiciels qui pilotent le boîtier (Photos de Windows, dslrBooth…)";
    }

    public enum EdsAccess : uint
    {
        Read = 0,
        Write = 1,
        ReadWrite = 2,
    }

    public struct EdsCapacity
    {
        public int NumberOfFreeClusters;
        public int BytesPerSector;
        public int Reset;
    }

    /// <summary>
    /// Filled by EdsGetDeviceInfo. The two names are inline fixed-size buffers, not pointers, so
    /// the struct is copied whole and needs no freeing.
    /// </summary>
    public struct EdsDeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
        public string szPortName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
        public string szDeviceDescription;
        public uint DeviceSubType;
        public uint reserved;
    }

    /// <summary>
    /// Size is a ulong, matching EdsDownload's inReadSize; isFolder is a 4-byte BOOL that is
    /// non-zero for a folder.
    /// </summary>
    public struct EdsDirectoryItemInfo
    {
        public ulong Size;
        public int isFolder;
        public uint GroupID;
        public uint Option;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
        public string szFileName;
        public uint format;
        public uint dateTime;
    }

    public enum EdsFileCreateDisposition : uint
    {
        CreateNew = 0,
        CreateAlways = 1,
        OpenExisting = 2,
        OpenAlways = 3,
        TruncateExisting = 4,
    }

    public delegate uint EdsObjectEventHandler(uint inEvent, nint inRef, nint inContext);

    public struct EdsPropertyDesc
    {
        public int Form;
        public int Access;
        public int NumElements;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public int[] PropDesc;
    }

    public delegate uint EdsStateEventHandler(uint inEvent, uint inEventData, nint inContext);

    /// <summary>
    /// FreeSpaceInBytes is in bytes, the unit of CameraCard.FullBelowBytes (64 × 1024 × 1024 =
    /// 67,108,864 bytes).
    /// </summary>
    public struct EdsVolumeInfo
    {
        public uint StorageType;
        public uint Access;
        public ulong MaxCapacity;
        public ulong FreeSpaceInBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EDS_MAX_NAME)]
        public string szVolumeLabel;
    }
}
