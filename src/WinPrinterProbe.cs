/*
 * Reads printer state from the Windows spooler through winspool.drv and from the USB device tree
 * through cfgmgr32 and the registry. It also performs two repairs: clearing the work-offline
 * attribute and deleting queued jobs. Public readers open a handle through WithPrinter, which
 * always closes it and turns a failed open into null. Spooler structures come from Fetch as one
 * unmanaged block whose embedded string pointers point into that same block, so strings are copied
 * out before it is freed. USB facts go from the port name to registry interface keys, then to
 * device instance paths, live devnodes and their ancestors.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Quabetro.Hardware.Services;

// Spooler and device-tree probe for a printer.  The facts it reports are the reasons the spooler
// may not be handing jobs over: an offline override, jobs stuck in the queue, a USB link whose
// devnode is missing or reports a problem.

internal static class WinPrinterProbe
{
    /// <summary>
    /// Status is the raw PRINTER_INFO_2 status word, while WorkOffline and Network are decoded from
    /// the Attributes bits below.
    /// </summary>
    internal sealed record SpoolerPrinter(string Port, string DriverName, uint Status, bool WorkOffline, bool Network);

    const uint PrinterAttributeNetwork = 0x00000010;
    const uint PrinterAttributeWorkOffline = 0x00000400;
    /// <summary>
    /// Access mask passed only by TryClearWorkOffline; every other open uses OpenPrinter with no
    /// defaults.
    /// </summary>
    const uint PrinterAllAccess = 0x000F0000 | 0x00000004 | 0x00000008;

    /// <summary>
    /// The last error the EnumJobs size probe is expected to leave. Any other error makes ReadJobs
    /// give up.
    /// </summary>
    const int ErrorInsufficientBuffer = 122;
    const int JobControlDelete = 5;
    /// <summary>
    /// Return code compared by every cfgmgr32 call here. Anything else counts as failure.
    /// </summary>
    const int CrSuccess = 0;
    /// <summary>
    /// Status bit tested in DescribePresentUsb; the problem number is reported only when it is set.
    /// </summary>
    const uint DnHasProblem = 0x00000400;

    // CM_DRP values read through RegistryString.
    const int CmDrpDeviceDesc = 0x00000001;
    const int CmDrpService = 0x00000005;
    const int CmDrpFriendlyName = 0x0000000D;

    /// <summary>
    /// FindUsbInstances walks the subkeys of this key, and each subkey name is handed to
    /// PrinterFacts.UsbInstanceFromInterfaceKey.
    /// </summary>
    const string UsbPrintInterfaces = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}";

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

    /// <summary>
    /// A second import of OpenPrinterW with a by-ref PRINTER_DEFAULTS, so TryClearWorkOffline can
    /// request an access mask while the other callers pass 0.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    static extern bool OpenPrinterWithDefaults(string pPrinterName, out nint phPrinter, ref PRINTER_DEFAULTS pDefault);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetPrinter(nint hPrinter, int level, nint pPrinter, int command);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetPrinterW")]
    static extern bool GetPrinter(nint hPrinter, int level, nint pPrinter, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetPrinterDriver(nint hPrinter, string? pEnvironment, int level, nint pDriverInfo, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool EnumJobs(nint hPrinter, int firstJob, int noJobs, int level, nint pJob, int cbBuf, out int pcbNeeded, out int pcReturned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetJob(nint hPrinter, int jobId, int level, nint pJob, int command);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Locate_DevNode(out uint pdnDevInst, string pDeviceID, int ulFlags);

    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, int ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_Device_ID(uint dnDevInst, System.Text.StringBuilder buffer, int bufferLen, int ulFlags);

    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_DevNode_Status(out uint pulStatus, out uint pulProblemNumber, uint dnDevInst, int ulFlags);

    /// <summary>
    /// RegistryString calls this twice: first with a null buffer to learn the byte length, then to
    /// fill a buffer of that length.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Get_DevNode_Registry_Property(uint dnDevInst, int ulProperty, out int pulRegDataType, byte[]? buffer, ref int pulLength, int ulFlags);

    /// <summary>
    /// PRINTER_INFO_2 for a named printer: port, driver, the status word and the two
    /// attribute bits this class cares about.  A printer that cannot be opened or read reports no
    /// facts — absence, never an invented default.
    /// </summary>
    public static SpoolerPrinter? ReadPrinter(string name) => WithPrinter(name, handle =>
    {
        // Level 2 selects PRINTER_INFO_2. The lambda parameter types are spelled out because
        // BufferCall has an out parameter.
        var info = Fetch((nint buffer, int size, out int needed) => GetPrinter(handle, 2, buffer, size, out needed));
        if (info == 0) return null;
        try
        {
            // Strings are copied out here, inside the try, because pPortName and pDriverName point
            // into the buffer freed below.
            var printer = Marshal.PtrToStructure<PRINTER_INFO_2>(info);
            return new SpoolerPrinter(
                Marshal.PtrToStringUni(printer.pPortName),
                Marshal.PtrToStringUni(printer.pDriverName),
                printer.Status,
                (printer.Attributes & PrinterAttributeWorkOffline) != 0,
                (printer.Attributes & PrinterAttributeNetwork) != 0);
        }
        finally
        {
            Marshal.FreeHGlobal(info);
        }
    });

    /// <summary>
    /// DRIVER_INFO_6 for the printer: version, release date, manufacturer, and the driver name.
    /// </summary>
    public static PrinterDriverInfo? ReadDriver(string name) => WithPrinter(name, handle =>
    {
        var info = Fetch((nint buffer, int size, out int needed) => GetPrinterDriver(handle, null, 6, buffer, size, out needed));
        if (info == 0) return null;
        try
        {
            var driver = Marshal.PtrToStructure<DRIVER_INFO_6>(info);
            var key = Marshal.PtrToStringUni(driver.pName);
            // A missing driver name fails the whole read, giving null rather than a partial
            // record.
            if (string.IsNullOrWhiteSpace(key)) return null;
            // The FILETIME comes in two 32-bit halves; for example, high 1 and low 0 give
            // 4294967296. Zero or negative means no date, and a value FromFileTimeUtc rejects also
            // leaves the date null instead of failing the read.
            var filetime = ((long)driver.ftDriverDateHigh << 32) | driver.ftDriverDateLow;
            string? released = null;
            if (filetime > 0)
            {
                try { released = DateTime.FromFileTimeUtc(filetime).ToString("yyyy-MM-dd"); }
                catch (ArgumentOutOfRangeException) { released = null; }
            }
            return new PrinterDriverInfo(
                key,
                PrinterFacts.FormatDriverVersion(driver.dwlDriverVersion),
                released,
                Marshal.PtrToStringUni(driver.pszMfgName));
        }
        finally
        {
            Marshal.FreeHGlobal(info);
        }
    });

    /// <summary>
    /// EnumJobs over the queue: how many jobs sit in it, how many are blocking, and the age in
    /// minutes of the oldest one.
    /// </summary>
    public static PrinterQueueInfo? ReadQueue(string name) => WithPrinter(name, handle =>
    {
        var jobs = ReadJobs(handle);
        if (jobs is null) return null;
        var blocking = jobs.Count(j => PrinterFacts.IsBlockingJob(j.Status));
        // Jobs without a usable submission time are left out. If none has one, Min over the empty
        // nullable sequence returns null, so the age stays null.
        var oldest = jobs.Select(j => j.SubmittedUtc).Where(at => at is not null).Min();
        var age = oldest is null
            ? (int?)null
            : (int)Math.Max(0, (DateTime.UtcNow - oldest.Value).TotalMinutes);
        return new PrinterQueueInfo(jobs.Count, blocking, age);
    });

    /// <summary>
    /// Clears PRINTER_WORK_OFFLINE with SetPrinter level 2, without the security descriptor.
    /// Returns true if the flag was not set, false if the printer cannot be opened with full
    /// access or read.
    /// </summary>
    public static bool TryClearWorkOffline(string name)
    {
        var defaults = new PRINTER_DEFAULTS { DesiredAccess = PrinterAllAccess };
        // A printer that refuses full access returns false here, before anything is read.
        if (!OpenPrinterWithDefaults(name, out var handle, ref defaults)) return false;
        try
        {
            var info = Fetch((nint buffer, int size, out int needed) => GetPrinter(handle, 2, buffer, size, out needed));
            if (info == 0) return false;
            try
            {
                var printer = Marshal.PtrToStructure<PRINTER_INFO_2>(info);
                // A printer that is already online counts as success, with no write.
                if ((printer.Attributes & PrinterAttributeWorkOffline) == 0) return true;
                printer.Attributes &= ~PrinterAttributeWorkOffline;
                // A null security-descriptor pointer makes SetPrinter level 2 leave the printer's
                // security unchanged.
                printer.pSecurityDescriptor = nint.Zero;
                // Writes the edited struct back over the start of the same buffer, so the other
                // string pointers still reach their data there. The argument is false because the
                // struct holds only raw pointers and numbers.
                Marshal.StructureToPtr(printer, info, false);
                return SetPrinter(handle, 2, info, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Deletes the printer's spool jobs.  Jobs the spooler refuses to delete are counted and
    /// reported for the operator's manual clean-up.
    /// </summary>
    public static PrintQueueClearResult ClearQueue(string name)
    {
        if (!OpenPrinter(name, out var handle, 0))
            return new PrintQueueClearResult(false, 0, 0, $"Imprimante introuvable : « {name} ».");
        try
        {
            var jobs = ReadJobs(handle);
            if (jobs is null) return new PrintQueueClearResult(false, 0, 0, "Lecture de la file Windows impossible.");
            var cleared = 0;
            var refused = 0;
            // Each job is deleted separately and a refusal does not stop the loop, so cleared plus
            // refused equals the number of jobs read.
            foreach (var job in jobs)
            {
                if (SetJob(handle, (int)job.Id, 0, 0, JobControlDelete))
                    cleared++;
                else
                    refused++;
            }
            // For example, 3 refusals give the plural message with the count, Success false, and
            // the advice to clear the queue from settings. With 0 refusals there is no message and
            // Success is true, even for an empty queue.
            var reason = refused switch
            {
                0 => null as string,
                1 => "Une tâche n’a pas pu être supprimée",
                _ => $"{refused} tâches n’ont pas pu être supprimées",
            };
            return new PrintQueueClearResult(refused == 0, cleared, refused,
                reason is null ? null : $"{reason} : envoyée depuis un autre compte Windows ? Videz la file depuis Paramètres › Imprimantes.");
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// The printer's USB bus position and the devnode's problem code, or null when the port is
    /// not USB or no matching device interface is registered.
    /// </summary>
    public static PrinterUsbInfo? ReadUsb(string portName)
    {
        // Port names that are not USB get null from UsbPortNumber and stop here.
        var port = PrinterFacts.UsbPortNumber(portName);
        if (port is null) return null;
        var instances = FindUsbInstances(port.Value);
        if (instances.Count == 0) return null;
        // Instances are tried in registry order. The first that resolves to a devnode is
        // described, and any later ones are ignored.
        foreach (var instance in instances)
        {
            if (CM_Locate_DevNode(out var device, instance, 0) != CrSuccess) continue;
            return DescribePresentUsb(instance, device);
        }
        // Matching interfaces exist but no devnode resolved, so the result is reported as not
        // present, with the first instance path and an unknown position.
        return new PrinterUsbInfo(false, "unknown", null, instances[0], null);
    }

    static PrinterUsbInfo DescribePresentUsb(string instance, uint node)
    {
        int? problem = null;
        // Problem stays null both when the status call fails and when the problem bit is clear.
        if (CM_Get_DevNode_Status(out var status, out var number, node, 0) == CrSuccess && (status & DnHasProblem) != 0) problem = (int)number;

        var position = "unknown";
        string? parentName = null;
        var current = node;
        // Walks at most four ancestors. "direct" or "hub" settles the position, null stops with it
        // unknown, and any other answer moves one level up.
        for (var depth = 0; depth < 4; depth++)
        {
            if (CM_Get_Parent(out var parent, current, 0) != CrSuccess) break;
            var classification = PrinterFacts.ClassifyUsbParent(DeviceId(parent), RegistryString(parent, CmDrpService));
            if (classification == "direct") { position = "direct"; break; }
            if (classification == "hub")
            {
                position = "hub";
                // The friendly name is preferred and the device description is the fallback; both
                // go through CleanDeviceName.
                parentName = PrinterFacts.CleanDeviceName(RegistryString(parent, CmDrpFriendlyName))
                    ?? PrinterFacts.CleanDeviceName(RegistryString(parent, CmDrpDeviceDesc));
                break;
            }
            if (classification is null) break;
            current = parent;
        }
        return new PrinterUsbInfo(true, position, parentName, instance, problem);
    }

    // Every USB printer-class device interface with this printer's Port Number, as device
    // instance paths.
    static List<string> FindUsbInstances(int portNumber)
    {
        var instances = new List<string>();
        using var interfaces = Registry.LocalMachine.OpenSubKey(UsbPrintInterfaces);
        if (interfaces is null) return instances;
        foreach (var interfaceName in interfaces.GetSubKeyNames())
        {
            using var parameters = interfaces.OpenSubKey(interfaceName + @"\#\Device Parameters");
            if (parameters is null) continue;
            // Both checks must pass: Port Number must be stored as an int equal to the port, and
            // Base Name must equal USB, ignoring case.
            if (parameters.GetValue("Port Number") is not int number || number != portNumber) continue;
            if (!string.Equals(parameters.GetValue("Base Name") as string, "USB", StringComparison.OrdinalIgnoreCase)) continue;
            var instance = PrinterFacts.UsbInstanceFromInterfaceKey(interfaceName);
            if (instance is not null) instances.Add(instance);
        }
        return instances;
    }

    static string? DeviceId(uint node)
    {
        // Fixed 512-character buffer. Any non-success code, including one for an ID too long for
        // it, yields null.
        var buffer = new System.Text.StringBuilder(512);
        return CM_Get_Device_ID(node, buffer, buffer.Capacity, 0) == CrSuccess ? buffer.ToString() : null;
    }

    static string? RegistryString(uint node, int property)
    {
        var length = 0;
        // The return code is ignored here; only the length this probe reports is used.
        CM_Get_DevNode_Registry_Property(node, property, out _, null, ref length, 0);
        if (length <= 0) return null;
        var buffer = new byte[length];
        return CM_Get_DevNode_Registry_Property(node, property, out _, buffer, ref length, 0) == CrSuccess
            ? System.Text.Encoding.Unicode.GetString(buffer, 0, length).TrimEnd('\0')
            : null;
    }

    static List<SpooledJob>? ReadJobs(nint handle)
    {
        // Size probe with no buffer, asking for up to 255 jobs from the first; success at this
        // point means the queue is empty.
        if (EnumJobs(handle, 0, 255, 1, 0, 0, out var needed, out _)) return new List<SpooledJob>();
        // Any other error, or a zero size, means the queue cannot be read. ReadQueue then returns
        // null and ClearQueue reports failure.
        if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer || needed <= 0) return null;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumJobs(handle, 0, 255, 1, buffer, needed, out _, out var returned)) return null;
            // JOB_INFO_1 records sit back to back, so record 2 is read at buffer + 2 × stride.
            var stride = Marshal.SizeOf<JOB_INFO_1>();
            var jobs = new List<SpooledJob>(returned);
            for (var index = 0; index < returned; index++)
            {
                var job = Marshal.PtrToStructure<JOB_INFO_1>(buffer + index * stride);
                // Only id, status and submission time are kept, so nothing refers into the buffer
                // after it is freed.
                jobs.Add(new SpooledJob(job.JobId, job.Status, ToUtc(job.Submitted)));
            }
            return jobs;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    static DateTime? ToUtc(SYSTEMTIME time)
    {
        try
        {
            // Year 0 marks an unset time. Fields that form no valid date throw and are caught
            // below as null; valid times are tagged as UTC.
            return time.Year == 0 ? null : new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    record SpooledJob(uint Id, uint Status, DateTime? SubmittedUtc);

    /// <summary>
    /// Returns null without running body when the printer cannot be opened. The handle is closed
    /// whether body returns or throws.
    /// </summary>
    static T? WithPrinter<T>(string name, Func<nint, T?> body) where T : class
    {
        if (!OpenPrinter(name, out var handle, 0)) return null;
        try
        {
            return body(handle);
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// The needed value is the byte count the wrapped spooler call reports.
    /// </summary>
    delegate bool BufferCall(nint buffer, int size, out int needed);

    // Probe-then-fill, the Win32 shape every buffer-returning call wants: the first call reports
    // the size it needs, the second fills the buffer.  A failure of the second call reads as no
    // information at all.
    static nint Fetch(BufferCall call)
    {
        // The probe's result is ignored because only its reported size is used. The caller owns
        // any non-zero buffer returned and frees it with FreeHGlobal.
        call(0, 0, out var needed);
        if (needed <= 0) return nint.Zero;
        var buffer = Marshal.AllocHGlobal(needed);
        if (call(buffer, needed, out _)) return buffer;
        Marshal.FreeHGlobal(buffer);
        return nint.Zero;
    }

    #region P/Invoke structures

    /// <summary>
    /// Field order and types must follow the native layout; a shifted field would make Attributes
    /// and Status read the wrong bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PRINTER_INFO_2
    {
        public nint pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
        public nint pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PRINTER_DEFAULTS
    {
        public nint pDatatype;
        public nint pDevMode;
        public uint DesiredAccess;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DRIVER_INFO_6
    {
        public uint cVersion;
        public nint pName, pEnvironment, pDriverPath, pDataFile, pConfigFile, pHelpFile, pDependentFiles;
        public nint pMonitorName, pDefaultDataType, pszzPreviousNames;
        /// <summary>
        /// Driver date as two uint halves, recombined into one long in ReadDriver.
        /// </summary>
        public uint ftDriverDateLow, ftDriverDateHigh;
        public ulong dwlDriverVersion;
        public nint pszMfgName, pszOEMUrl, pszHardwareID, pszProvider;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SYSTEMTIME
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct JOB_INFO_1
    {
        public uint JobId;
        public nint pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        /// <summary>
        /// Stored inline, so its size is part of the stride ReadJobs uses to step between records.
        /// </summary>
        public SYSTEMTIME Submitted;
    }

    #endregion
}
