/*
 * Turns raw Windows printer data into reported facts. Spooler and job status bits become error
 * names or a blocking flag, a packed driver version becomes dotted text, and driver sizes in
 * hundredths of an inch become millimetres. Port, driver and queue names become a transport kind,
 * and USB registry keys become instance ids and parent kinds. Picks pairs each wanted medium with
 * a driver paper option through PaperMatcher and decides whether the layout is cut. Every member
 * is static and no state is shared, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quabetro.Hardware.Services;

public sealed record PrinterQueueInfo(int Jobs, int Blocked, int? OldestMinutes);

public sealed record PaperSizeInfo(string Name, double WidthMm, double HeightMm);

/// <summary>
/// One paper choice — a medium carries its print layout.
/// DriverCut is non-null when the printer's native two-up cut option was actually driven.
/// </summary>
public sealed record PaperPick(
    string Paper,
    string Layout,
    PaperSizeInfo? Picked,
    bool IsDriverDefault,
    bool Cut,
    string? DriverCut = null);

public sealed record PrinterPaperInfo(
    PaperSizeInfo? DriverDefault,
    IReadOnlyList<PaperSizeInfo> Sizes,
    IReadOnlyList<PaperPick> Picks);

public sealed record PrintQueueClearResult(bool Ok, int Deleted, int Failed, string? Error = null);

public static class PrinterFacts
{
    public const int MaxSizes = 40;

    /// <summary>Host without the Windows provider.</summary>
    public static PrinterDiagnosis Unavailable(string printer) => new(
        true, printer, true, false, null, null, null, null, null, null, null,
        "Diagnostic disponible avec le service matériel Windows uniquement.");

    /// <summary>Host without the spooler provider: honour the same simulation switch as readiness.</summary>
    public static PrinterLiveState SimulatedLiveState(string printer)
    {
        // Reads a comma list from the environment, trimming each entry and dropping empty ones, so
        // "offline, paper_out" gives two errors. The offline flag needs an exact "offline" entry.
        var errors = (Environment.GetEnvironmentVariable("HARDWARE_PRINTER_STATE") ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        return new PrinterLiveState(true, printer, true, errors.Contains("offline"), errors, null, null);
    }

    public static IReadOnlyList<string> ErrorsFromStatus(uint status)
    {
        // Each bit is tested on its own, so one status can yield several names, listed in the
        // order of the checks below.
        var errors = new List<string>();
        if ((status & 0x00000001) != 0) errors.Add("paused");
        if ((status & 0x00000008) != 0) errors.Add("paper_jam");
        if ((status & 0x00000010) != 0) errors.Add("paper_out");
        if ((status & 0x00000040) != 0) errors.Add("paper_problem");
        if ((status & 0x00400000) != 0) errors.Add("door_open");
        if ((status & 0x00000800) != 0) errors.Add("output_full");
        if ((status & 0x00100000) != 0) errors.Add("user_intervention");
        if ((status & 0x00001000) != 0) errors.Add("not_available");
        if ((status & 0x00000080) != 0) errors.Add("offline");
        // The generic 0x2 bit only counts when no specific bit matched: 0x0A gives just
        // "paper_jam", while 0x02 alone gives "error".
        if ((status & 0x00000002) != 0 && errors.Count == 0) errors.Add("error");
        return errors;
    }

    /// <summary>Error / offline / paper-out / blocked / intervention jobs hold the queue.</summary>
    public static bool IsBlockingJob(uint jobStatus) =>
        (jobStatus & (uint)(0x00000002 | 0x00000020 | 0x00000040 | 0x00000200 | 0x00000400)) != 0;

    /// <summary>Packed driver version (four 16-bit parts) → dotted string, or null for 0.</summary>
    public static string? FormatDriverVersion(ulong version) =>
        version == 0 ? null :
        $"{(version >> 48) & 0xFFFF}.{(version >> 32) & 0xFFFF}.{(version >> 16) & 0xFFFF}.{version & 0xFFFF}";

    /// <summary>Driver sizes are in 1/100 inch — reported sizes are mm.</summary>
    public static double ToMm(int hundredthsOfInch) => Math.Round(hundredthsOfInch * 0.254, 1);

    /// <summary>
    /// Both sides are converted through ToMm, so a width of 400 hundredths becomes 101.6 mm.
    /// </summary>
    public static PaperSizeInfo Describe(PaperOption option) => new(option.Name, ToMm(option.Width), ToMm(option.Height));

    /// <summary>Media with no place on this printer stay unresolved.</summary>
    public static IReadOnlyList<PaperPick> Picks(IReadOnlyList<PaperOption> options, PaperOption? driverDefault,
        IEnumerable<PrintMedia> media, DriverCutFeature? driverCut = null, bool dnpCut = false)
    {
        // Holds at most one pick per normalised paper and layout pair, in the order the media
        // arrive.
        var picks = new List<PaperPick>();
        foreach (var wanted in media)
        {
            // A medium with a blank paper name is skipped and leaves no pick at all.
            if (string.IsNullOrWhiteSpace(wanted.Paper)) continue;
            // Anything other than "two_up", including a null or unknown layout, is treated as
            // "single".
            var layout = string.Equals(wanted.Layout?.Trim(), "two_up", StringComparison.OrdinalIgnoreCase)
                ? "two_up" : "single";
            // Trimming and lower-casing the key makes " A6 " and "a6" the same paper, which the
            // duplicate check below relies on.
            var key = wanted.Paper.Trim().ToLowerInvariant();
            // The first medium for a pair wins, and later duplicates are ignored.
            if (picks.Any(p => p.Paper == key && p.Layout == layout)) continue;
            var picked = PaperMatcher.Pick(options, new PrintMedia(key, layout), driverDefault);
            // The matched option already cuts when its own name is a cut variant.
            var cutVariant = picked != null && PaperMatcher.IsCutVariant(picked.Name);
            // A native cut is reported only for a matched two_up layout whose option is not
            // already a cut variant, and only when the driver offers a cut feature or the DNP flag
            // is set.
            var nativeCut = picked != null && !cutVariant && layout == "two_up" && (driverCut != null || dnpCut);
            // An unmatched medium still gets a pick, with no size, not the driver default and no
            // cut. When both cut sources exist, the DNP text is used.
            picks.Add(new PaperPick(
                key, layout,
                picked == null ? null : Describe(picked),
                picked != null && picked == driverDefault,
                cutVariant || nativeCut,
                nativeCut
                    ? (dnpCut ? "2inch cut : Enable (réglage DNP)" : driverCut!.Label + " : " + driverCut.StripLabel)
                    : null));
        }
        return picks;
    }

    // --- transport classification -------------------

    public static string TransportOf(string name, string portName, bool networkFlag, string? driverName = null)
    {
        // A null port or driver name is read as empty.
        var port = (portName ?? string.Empty).Trim();
        var driver = (driverName ?? string.Empty).Trim();
        // The virtual checks run first, so a PDF driver on an IP port is still "virtual".
        if (IsVirtualPort(port) || IsVirtualLabel(driver)) return "virtual";
        // A queue is network when the flag is set, the port is an IP_, WSD or Wi-Fi port, or the
        // queue name is a UNC path such as "\\server\queue".
        if (networkFlag || port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ||
            port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase) || name.StartsWith(@"\\", StringComparison.Ordinal) ||
            port.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) || port.Contains("WIFI", StringComparison.OrdinalIgnoreCase))
            return "network";
        // USB is tested only after network, so port "USB001" gives "usb" unless the network flag
        // is set.
        if (port.Contains("USB", StringComparison.OrdinalIgnoreCase)) return "usb";
        // No port and no driver name: only the queue name can still reveal a virtual printer.
        if (port.Length == 0 && driver.Length == 0 && IsVirtualLabel(name)) return "virtual";
        // Everything else, for example port "LPT1:", is local.
        return "local";
    }

    /// <summary>
    /// A port that is a file path counts as virtual: "C:\out.prn" has a letter, then ':' at index
    /// 1, and is longer than two characters. "LPT1:" does not match, because its second character
    /// is 'P'.
    /// </summary>
    private static bool IsVirtualPort(string port) =>
        port.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase) ||
        port.Equals("FILE:", StringComparison.OrdinalIgnoreCase) ||
        port.Equals("SHRFAX:", StringComparison.OrdinalIgnoreCase) ||
        port.Equals("nul:", StringComparison.OrdinalIgnoreCase) ||
        port.Equals("nul", StringComparison.OrdinalIgnoreCase) ||
        (port.Length > 2 && port[1] == ':' && char.IsLetter(port[0])) ||
        port.Contains("PDF", StringComparison.OrdinalIgnoreCase);

    // \b word-boundary: "fax" as a standalone type, never a substring of a real printer model name
    private static bool IsVirtualLabel(string label) =>
        label.Contains("PDF", StringComparison.OrdinalIgnoreCase) ||
        label.Contains("XPS", StringComparison.OrdinalIgnoreCase) ||
        label.Contains("OneNote", StringComparison.OrdinalIgnoreCase) ||
        Regex.IsMatch(label, @"\bfax\b", RegexOptions.IgnoreCase);

    /// <summary>"USB001" → 1; anything else → null.</summary>
    public static int? UsbPortNumber(string? portName)
    {
        if (string.IsNullOrWhiteSpace(portName)) return null;
        var port = portName.Trim();
        if (!port.StartsWith("USB", StringComparison.OrdinalIgnoreCase)) return null;
        // Parses the text after "USB". Leading zeros are accepted, so "USB001" gives 1, while
        // "USB000" and "USBX" give null.
        return int.TryParse(port[3..], out var n) && n > 0 ? n : null;
    }

    /// <summary>
    /// An interface registry key ("##?#USB#Vid_…#7&amp;rev…#{GUID}") → its device instance id
    /// ("USB\Vid_…\7&amp;rev…").
    /// </summary>
    public static string? UsbInstanceFromInterfaceKey(string keyName)
    {
        // Example: "##?#USB#VID_X#7&y#{g}" loses the prefix, is cut at the last "#{", and becomes
        // "USB\VID_X\7&y". A key that does not then start with "USB#" gives null.
        var s = keyName.Trim();
        if (s.StartsWith("##?#", StringComparison.Ordinal)) s = s[4..];
        var brace = s.LastIndexOf("#{", StringComparison.Ordinal);
        // Requiring brace > 0 keeps a "#{" at the very start from emptying the string.
        if (brace > 0) s = s[..brace];
        if (!s.StartsWith("USB#", StringComparison.OrdinalIgnoreCase)) return null;
        return s.Replace('#', '\\');
    }

    /// <summary>Root hub → direct, hub service → hub, other USB parent → composite, else unknown.</summary>
    public static string? ClassifyUsbParent(string? instanceId, string? service)
    {
        if (string.IsNullOrWhiteSpace(instanceId)) return null;
        // The root hub test runs before the service test, so a root hub parent is always "direct".
        if (instanceId.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase)) return "direct";
        // A parent with a usbhub service is "hub" even if its id lacks the USB prefix.
        if (service != null && service.StartsWith("usbhub", StringComparison.OrdinalIgnoreCase)) return "hub";
        if (instanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)) return "composite";
        return null;
    }

    /// <summary>Driver names may arrive as "@connect.inf,%sel_compact910w%;Canon SELPHY CP1000" — keep the label.</summary>
    public static string? CleanDeviceName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Trailing NUL characters are removed after whitespace, so fixed-length buffer text ends
        // cleanly.
        var s = raw.Trim().TrimEnd('\0');
        if (s.StartsWith('@'))
        {
            // Takes the text after the last ';' as the label. An '@' string with no ';' ends empty
            // and returns null, while a name without '@' is kept whole.
            var sep = s.LastIndexOf(';');
            s = sep >= 0 ? s[(sep + 1)..] : string.Empty;
        }
        s = s.Trim();
        return s.Length == 0 ? null : s;
    }
}
