/*
 * Finds a vendor cut feature in a printer driver's PrintTicket capabilities and pushes the wanted
 * cut option onto a print job. DriverCut only handles XML: Find picks the feature with its strip
 * and plain options, SelectedOption reads what a ticket requests, and DeltaTicket builds a
 * one-feature ticket for merging. WinPrintTicket drives the Windows print-ticket provider.
 * ReadCutFeature fetches capabilities and caches the answer per printer. ApplyCut converts the
 * document's DEVMODE to a job ticket, merges the delta, checks that the driver kept the option,
 * converts back and writes the result into the PrintDocument.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Quabetro.Hardware.Services;

/// <summary>
/// The vendor Cut/No Cut PrintTicket feature, found in the driver's print capabilities instead of a
/// driver table.
/// </summary>
public sealed record DriverCutFeature(
    string NamespaceUri, string Feature, string Label, string StripOption, string StripLabel, string PlainOption);

/// <summary>
/// Needs no Windows API: every input is an XML string, and malformed or empty XML yields null
/// rather than an exception.
/// </summary>
public static class DriverCut
{
    /// <summary>
    /// Features, options, properties and values are matched only as elements of this namespace;
    /// PskUri marks the public keyword namespace, used both to skip public features and to find
    /// DisplayName properties.
    /// </summary>
    static readonly XNamespace Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    const string PskUri = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";

    // Several wordings exist for the same control.
    static readonly Regex CutFeature = new("cut|coupe", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // "2up" / "2-up" / "2 in." / "2\"" / "2x6" / "strip" / "bandelette" — the 2-inch output
    static readonly Regex TwoInch = new(
        @"2\s*-?\s*(inch|in\b|""|”|pouces?)|\b2\s*[x×]\s*6\b|\b6\s*[x×]\s*2\b|\b2\s*-?\s*up\b|strip|bandelette",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Consulted only when the feature's own name or label names the 2-inch output, so a bare "On"
    /// or "Yes" option of such a feature counts as the strip option.
    /// </summary>
    static readonly Regex Enabled = new(
        "enable|\\bon\\b|activ|\\boui\\b|\\byes\\b|\\btrue\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // "no cut", "aucun" — negatives must not be mistaken for the 2-inch option
    static readonly Regex Disabled = new(
        @"disable|\boff\b|désactiv|desactiv|\bnon?\b|\bfalse\b|\bnone\b|no\s*-?\s*cut|sans|aucun",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The cut feature exposing a cut option — a feature whose own name names the 2-inch
    /// output is preferred over one that only names the cut.</summary>
    public static DriverCutFeature? Find(string? capabilitiesXml)
    {
        var root = Parse(capabilitiesXml);
        if (root == null) return null;

        DriverCutFeature? cutOnly = null;
        // Only direct children of the root are scanned, in document order, which decides which
        // feature wins among equals.
        foreach (var feature in root.Elements(Psf + "Feature"))
        {
            var name = ResolveName(feature);
            // Features whose name resolves to the public keyword namespace are skipped, so only
            // vendor-specific features are considered.
            if (name == null || IsPublicKeyword(name.Value.uri)) continue;

            string label = DisplayName(feature) ?? name.Value.name;
            bool keyword = CutFeature.IsMatch(name.Value.name) || CutFeature.IsMatch(label);
            if (!keyword) continue;
            bool namesTwoInch = TwoInch.IsMatch(name.Value.name) || TwoInch.IsMatch(label);

            // A negative wins over an affirmative that happens to contain it ("no-cut 2in" ≠ 2 inches).
            (string wire, string option)? strip = null;
            string? plain = null;
            foreach (var option in feature.Elements(Psf + "Option"))
            {
                var pair = ResolveName(option);
                // An option from a different namespace than its feature is ignored.
                if (pair == null || pair.Value.uri != name.Value.uri) continue;
                string shown = DisplayName(option) ?? pair.Value.name;
                string text = pair.Value.name + " " + shown;
                // Examples: option "Off" shown as "Off" becomes plain; "Cut2in" shown as "2 inch"
                // becomes strip; in a feature named "2inch Cut", "On" becomes strip. Each ??=
                // keeps the first option that qualifies.
                if (Disabled.IsMatch(text) && !TwoInch.IsMatch(shown))
                    plain ??= pair.Value.name;
                else if (TwoInch.IsMatch(text) || (namesTwoInch && Enabled.IsMatch(text)))
                    strip ??= (pair.Value.name, shown);
                else if (!namesTwoInch)
                    plain ??= pair.Value.name;
            }
            // A feature without a strip option is dropped; plain may stay null, and then
            // WantedOption returns null for twoUp false.
            if (strip is not { } s) continue;

            var found = new DriverCutFeature(name.Value.uri, name.Value.name, label, s.wire, s.option, plain);
            // A feature naming the 2-inch output returns at once; otherwise the first cut-only
            // feature is held as a fallback.
            if (namesTwoInch) return found;
            cutOnly ??= found;
        }
        return cutOnly;
    }

    /// <summary>The option that must be requested for the wanted orientation — the cut one when a
    /// strip is expected, the other otherwise.</summary>
    public static string WantedOption(DriverCutFeature feature, bool twoUp) =>
        twoUp ? feature.StripOption : feature.PlainOption;

    /// <summary>The currently requested option name, or null when the ticket defers to the driver.</summary>
    public static string? SelectedOption(string? ticketXml, DriverCutFeature feature)
    {
        // Null or unparsable ticket XML leads to null, as does a ticket with no matching feature
        // or option.
        var root = Parse(ticketXml);
        var element = root == null ? null : FindFeature(root, feature);
        var option = element?.Element(Psf + "Option");
        if (option == null) return null;
        var name = ResolveName(option);
        // Only the first Option child is read, and its namespace must equal the feature's, so a
        // same-named option from another namespace counts as no selection.
        return name != null && name.Value.uri == feature.NamespaceUri ? name.Value.name : null;
    }

    /// <summary>A minimal ticket requesting the wanted cut option.</summary>
    public static string DeltaTicket(DriverCutFeature feature, string option)
    {
        XNamespace ns = feature.NamespaceUri;
        // The ns0000 prefix is bound to the feature's namespace and both qualified names use it,
        // so the result carries the vendor feature and option under their resolved namespace.
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement(Psf + "PrintTicket",
                new XAttribute(XNamespace.Xmlns + "psf", Psf.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "ns0000", feature.NamespaceUri),
                new XAttribute("version", "1"),
                new XElement(Psf + "Feature",
                    new XAttribute("name", $"ns0000:{feature.Feature}"),
                    new XElement(Psf + "Option", new XAttribute("name", $"ns0000:{option}")))));
        // A plain StringWriter reports UTF-16, which would go into the XML declaration; this
        // writer makes the declaration say utf-8, matching the UTF-8 bytes StreamOf writes.
        using var sw = new Utf8StringWriter();
        doc.Save(sw, SaveOptions.DisableFormatting);
        return sw.ToString();
    }

    static XElement? FindFeature(XElement root, DriverCutFeature feature) =>
        root.Elements(Psf + "Feature").FirstOrDefault(f =>
        {
            var n = ResolveName(f);
            // The positional pattern matches only a non-null pair, so elements without a
            // resolvable name never match.
            return n is var (uri, name) && uri == feature.NamespaceUri && name == feature.Feature;
        });

    static bool IsPublicKeyword(string uri) => uri == PskUri;

    static XElement? Parse(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            // DTD processing is prohibited and no resolver is set, so a document carrying a DTD
            // fails to load and Parse returns null.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            // Any exception while reading, including malformed XML, ends in the catch and returns
            // null.
            return XDocument.Load(reader).Root;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Resolves a "prefix:local" attribute value against the element's in-scope namespaces.</summary>
    static (string uri, string name)? ResolveName(XElement element)
    {
        string? raw = element.Attribute("name")?.Value;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        int colon = raw.IndexOf(':');
        // Rejects a value with no colon, a leading colon or a trailing colon; for "ns0000:JobCut"
        // the prefix is "ns0000" and the local name "JobCut".
        if (colon <= 0 || colon == raw.Length - 1) return null;
        // An undeclared prefix yields null, so the whole name is treated as unresolvable.
        XNamespace? ns = element.GetNamespaceOfPrefix(raw[..colon]);
        return ns == null ? null : (ns.NamespaceName, raw[(colon + 1)..]);
    }

    /// <summary>The public DisplayName the driver asks the UI to show.</summary>
    static string? DisplayName(XElement element)
    {
        // Returns the first keyword-namespace DisplayName property whose trimmed Value is
        // non-empty; an empty one is skipped and the search continues.
        foreach (var property in element.Elements(Psf + "Property"))
        {
            var name = ResolveName(property);
            if (name is var (uri, n) && uri == PskUri && n == "DisplayName")
            {
                string? value = property.Element(Psf + "Value")?.Value.Trim();
                if (!string.IsNullOrEmpty(value)) return value;
            }
        }
        return null;
    }

    sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}

/// <summary>Result of pushing the layout's cut onto the print driver's native cut-type feature.</summary>
public sealed record DriverCutOutcome(bool Applied, string Message);

/// <summary>
/// Sets the print driver's own cut option on the job through the print-ticket provider
/// (<c>prntvpt.dll</c>). Only Windows has that provider; elsewhere every call degrades to
/// "nothing offered".
/// </summary>
internal static class WinPrintTicket
{
    /// <summary>
    /// fresh only skips the cache read; the new answer is still stored for later callers.
    /// </summary>
    public static DriverCutFeature? ReadCutFeature(string printer, bool fresh = false)
    {
        // Discovery opens the queue and round-trips the driver's capabilities — far too slow to repeat on
        // every capture, so the answer (including "none") is kept for a while.
        if (!fresh && Features.TryGetValue(printer, out var cached) && DateTime.UtcNow - cached.At < FeatureCacheFor)
            return cached.Feature;

        DriverCutFeature? found = null;
        try
        {
            // A null result from WithProvider means the provider could not be opened.
            found = WithProvider(printer, provider =>
            {
                var capabilities = NewStream();
                // A negative HRESULT is failure; a null input ticket requests capabilities without
                // a base ticket.
                return PTGetPrintCapabilities(provider, null, capabilities, out _) >= 0
                    ? DriverCut.Find(ReadAll(capabilities))
                    : null;
            });
        }
        catch
        {
        }

        // Failures and thrown exceptions are cached too as a null feature, so an unresponsive
        // driver is not queried again until the five minutes pass.
        Features[printer] = (found, DateTime.UtcNow);
        return found;
    }

    public static DriverCutOutcome? ApplyCut(System.Drawing.Printing.PrintDocument doc, string printer,
        bool twoUp)
    {
        // Uses the cached discovery, so a cut feature that appears in the driver within five
        // minutes goes unnoticed here.
        var feature = ReadCutFeature(printer);
        if (feature == null) return null;
        var wanted = DriverCut.WantedOption(feature, twoUp);
        // Null when no feature exists or, for the plain case, no plain option was found; callers
        // then leave the job untouched.
        if (wanted == null)
            return null;

        var job = IntPtr.Zero;
        try
        {
            // GetHdevmode returns a new global handle holding a DEVMODE copy; the outer finally
            // frees it whichever way this method exits.
            job = doc.PrinterSettings.GetHdevmode(doc.DefaultPageSettings);
            return WithProvider(printer, (Func<IntPtr, DriverCutOutcome>)(provider =>
            {
                var jobTicket = NewStream();
                // The handle is movable, so it must be locked to get a readable pointer and
                // unlocked before the next step.
                var locked = GlobalLock(job);
                if (locked == IntPtr.Zero) return new DriverCutOutcome(false, "DEVMODE du tirage illisible");
                int hr;
                try
                {
                    // The total is dmSize at offset 68 plus dmDriverExtra at 70; masking with
                    // 0xFFFF reads each signed short as unsigned, so 0x8000 counts as 32768, not
                    // -32768.
                    var devmodeSize = (uint)((Marshal.ReadInt16(locked, 68) & 0xFFFF)
                                      + (Marshal.ReadInt16(locked, 70) & 0xFFFF));
                    hr = PTConvertDevModeToPrintTicket(provider, devmodeSize, locked, JobScope, jobTicket);
                }
                finally
                {
                    GlobalUnlock(job);
                }

                if (hr < 0) return new DriverCutOutcome(false, $"conversion du DEVMODE refusée (0x{hr:X8})");

                var current = DriverCut.SelectedOption(ReadAll(jobTicket), feature);
                // Already selected: no merge or DEVMODE rewrite happens, and the outcome reports
                // success.
                if (current == wanted)
                    return new DriverCutOutcome(true, feature.Label + " déjà sur " + wanted);

                var result = NewStream();
                // ReadAll left the job ticket positioned at its end, so it is rewound before the
                // provider reads it as the merge base.
                hr = PTMergeAndValidatePrintTicket(provider, Rewind(jobTicket),
                    StreamOf(DriverCut.DeltaTicket(feature, wanted)), JobScope, result, out var mergeError);
                if (hr < 0)
                    return new DriverCutOutcome(false, "fusion refusée par le pilote : " + (mergeError ?? $"0x{hr:X8}"));

                var back = ReadAll(result);
                // A merge can succeed while validation substitutes another option, so the result
                // ticket is checked again for the wanted one.
                if (DriverCut.SelectedOption(back, feature) != wanted)
                    return new DriverCutOutcome(false, "le pilote n'a pas gardé " + feature.Label + " = " + wanted);

                // The merged ticket is turned back into a DEVMODE built on the user default
                // DEVMODE.
                hr = PTConvertPrintTicketToDevMode(provider, Rewind(result), UserDefaultDevmode, JobScope,
                    out var dmSize, out var devmode, out var convertError);
                if (hr < 0 || devmode == IntPtr.Zero)
                    return new DriverCutOutcome(false, "retour au DEVMODE refusé : " + (convertError ?? $"0x{hr:X8}"));
                try
                {
                    ApplyDevmode(doc, devmode, dmSize);
                }
                finally
                {
                    // The DEVMODE buffer belongs to the provider; it is copied out first and then
                    // released here even if the copy throws.
                    PTReleaseMemory(devmode);
                }

                // For the strip case the message shows the option's display label; otherwise it
                // shows the option name.
                return new DriverCutOutcome(true, feature.Label + " = " + (twoUp ? feature.StripLabel : wanted));
            })) ?? new DriverCutOutcome(false, "fournisseur de ticket indisponible");
        }
        catch (Exception ex)
        {
            // Any exception, including those thrown by ApplyDevmode, becomes a failed outcome
            // carrying its message.
            return new DriverCutOutcome(false, ex.Message);
        }
        finally
        {
            if (job != IntPtr.Zero) GlobalFree(job);
        }
    }

    // PrintDocument keeps its own copy of what it is handed; writing the merged ticket's DEVMODE back
    // is what makes the cut travel to the queue.
    private static void ApplyDevmode(System.Drawing.Printing.PrintDocument doc, IntPtr devmode, uint size)
    {
        // A fresh movable global block receives the provider's bytes through a managed array; the
        // handle is freed once both settings objects have taken it.
        var handle = GlobalAlloc(GmemMoveable, (UIntPtr)size);
        if (handle == IntPtr.Zero) throw new OutOfMemoryException("DEVMODE");
        try
        {
            var locked = GlobalLock(handle);
            if (locked == IntPtr.Zero) throw new InvalidOperationException("DEVMODE verrouillé");
            try
            {
                var bytes = new byte[size];
                Marshal.Copy(devmode, bytes, 0, bytes.Length);
                Marshal.Copy(bytes, 0, locked, bytes.Length);
            }
            finally
            {
                GlobalUnlock(handle);
            }

            // Both the printer settings and the default page settings receive the DEVMODE so the
            // cut option is carried by both.
            doc.PrinterSettings.SetHdevmode(handle);
            doc.DefaultPageSettings.SetHdevmode(handle);
        }
        finally
        {
            GlobalFree(handle);
        }
    }

    private static T? WithProvider<T>(string printer, Func<IntPtr, T?> use) where T : class
    {
        // Version 1 of the provider interface is requested; a failing HRESULT or zero handle makes
        // the caller see null.
        if (PTOpenProvider(printer, 1, out var provider) < 0 || provider == IntPtr.Zero)
            return null;
        // The provider is closed even when the callback throws.
        try { return use(provider); }
        finally { PTCloseProvider(provider); }
    }

    private static IStream NewStream()
    {
        // A zero handle asks for a new memory block that is freed with the stream; a failing
        // HRESULT becomes an exception.
        Marshal.ThrowExceptionForHR(CreateStreamOnHGlobal(IntPtr.Zero, true, out var stream));
        return stream;
    }

    private static IStream StreamOf(string xml)
    {
        var stream = NewStream();
        var bytes = Encoding.UTF8.GetBytes(xml);
        // Writing leaves the position at the end, so the stream is rewound before being handed to
        // the provider.
        stream.Write(bytes, bytes.Length, IntPtr.Zero);
        return Rewind(stream);
    }

    private static IStream Rewind(IStream stream)
    {
        stream.Seek(0, 0 /*STREAM_SEEK_SET*/, IntPtr.Zero);
        return stream;
    }

    private static string ReadAll(IStream stream)
    {
        Rewind(stream);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        // IStream.Read reports the byte count through a native int pointer, allocated once for the
        // loop and freed in finally.
        var read = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            for (;;)
            {
                stream.Read(chunk, chunk.Length, read);
                var n = Marshal.ReadInt32(read);
                // A zero count marks the end of the stream and ends the loop.
                if (n <= 0) break;
                buffer.Write(chunk, 0, n);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(read);
        }

        buffer.Position = 0;
        // BOM detection lets a ticket the provider wrote with a byte-order mark in another Unicode
        // encoding still decode correctly.
        using var reader = new StreamReader(buffer, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private const int JobScope = 2; // job-wide ticket scope
    /// <summary>
    /// GMEM_MOVEABLE: the block must be locked to obtain a pointer, as ApplyDevmode does.
    /// </summary>
    private const uint GmemMoveable = 2;
    /// <summary>
    /// Base DEVMODE type for PTConvertPrintTicketToDevMode: the user default rather than the
    /// printer default.
    /// </summary>
    private const int UserDefaultDevmode = 0;

    // How long a cut answer (or an unanswered driver) holds across captures.
    private static readonly TimeSpan FeatureCacheFor = TimeSpan.FromMinutes(5);

    // keyed by printer name
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DriverCutFeature?
        Feature, DateTime At)> Features = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unicode marshaling passes the printer name as a UTF-16 string.
    /// </summary>
    [DllImport("prntvpt.dll", CharSet = CharSet.Unicode)]
    private static extern int PTOpenProvider(string printerName, int version, out IntPtr provider);

    [DllImport("prntvpt.dll")]
    private static extern int PTCloseProvider(IntPtr provider);

    [DllImport("prntvpt.dll")]
    private static extern int PTGetPrintCapabilities(IntPtr provider, IStream? printTicket, IStream capabilities,
        [MarshalAs(UnmanagedType.BStr)] out string? error);

    [DllImport("prntvpt.dll")]
    private static extern int PTConvertDevModeToPrintTicket(IntPtr provider, uint devmodeSize, IntPtr devmode,
        int scope, IStream printTicket);

    [DllImport("prntvpt.dll")]
    private static extern int PTMergeAndValidatePrintTicket(IntPtr provider, IStream baseTicket, IStream deltaTicket,
        int scope, IStream resultTicket, [MarshalAs(UnmanagedType.BStr)] out string? error);

    [DllImport("prntvpt.dll")]
    private static extern int PTConvertPrintTicketToDevMode(IntPtr provider, IStream printTicket,
        int baseDevmodeType, int scope, out uint devmodeSize, out IntPtr devmode,
        [MarshalAs(UnmanagedType.BStr)] out string? error);

    [DllImport("prntvpt.dll")]
    private static extern int PTReleaseMemory(IntPtr buffer);

    /// <summary>
    /// The stream is returned as a COM IStream interface; the HRESULT is checked by NewStream.
    /// </summary>
    [DllImport("ole32.dll")]
    private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool deleteOnRelease,
        [MarshalAs(UnmanagedType.Interface)] out IStream stream);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr handle);
}
