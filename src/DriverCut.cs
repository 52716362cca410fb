using System;
using System.IO;
using System.Linq;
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

public static class DriverCut
{
    static readonly XNamespace Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    const string PskUri = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";

    // Several wordings exist for the same control.
    static readonly Regex CutFeature = new("cut|coupe", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // "2up" / "2-up" / "2 in." / "2\"" / "2x6" / "strip" / "bandelette" — the 2-inch output
    static readonly Regex TwoInch = new(
        @"2\s*-?\s*(inch|in\b|""|”|pouces?)|\b2\s*[x×]\s*6\b|\b6\s*[x×]\s*2\b|\b2\s*-?\s*up\b|strip|bandelette",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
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

        DriverCutFeature? no2in = null;
        foreach (var feature in root.Elements(Psf + "Feature"))
        {
            var name = ResolveName(feature);
            // Features in the public keyword namespace are skipped; only vendor-defined features
            // can carry the cut control.
            if (name == null || IsPublicKeyword(name.Value.uri)) continue;

            string label = DisplayName(feature) ?? name.Value.name;
            bool keyword = CutFeature.IsMatch(name.Value.name) || CutFeature.IsMatch(label);
            if (!keyword) continue;
            // When the feature's own name or label already names the 2-inch output, a merely
            // affirmative option such as "On" counts as the strip option.
            bool same2in = TwoInch.IsMatch(name.Value.name) || TwoInch.IsMatch(label);

            // A negative wins over an affirmative that happens to contain it ("no-cut 2in" ≠ 2 inches).
            (string wire, string option)? strip = null;
            string? plain = null;
            foreach (var option in feature.Elements(Psf + "Option"))
            {
                var pair = ResolveName(option);
                if (pair == null || pair.Value.uri != name.Value.uri) continue;
                string shown = DisplayName(option) ?? pair.Value.name;
                string text = pair.Value.name + " " + shown;
                // A negative option counts as plain unless its displayed label names the 2-inch
                // output; the internal name is ignored for that exception.
                if (Disabled.IsMatch(text) && !TwoInch.IsMatch(shown))
                    plain ??= pair.Value.name;
                else if (TwoInch.IsMatch(text) || (same2in && Enabled.IsMatch(text)))
                    strip ??= (pair.Value.name, shown);
                else if (!same2in)
                    plain ??= pair.Value.name;
            }
            // A feature with no strip option is unusable, even if it names the cut.
            if (strip is not { } s) continue;

            // PlainOption can be null when no option qualified, and WantedOption then returns null
            // for twoUp false despite the non-nullable type.
            var found = new DriverCutFeature(name.Value.uri, name.Value.name, label, s.wire, s.option, plain);
            // The first 2-inch-named feature wins at once; otherwise the first cut-only feature is
            // kept as fallback.
            if (same2in) return found;
            no2in ??= found;
        }
        return no2in;
    }

    /// <summary>The option that must be requested for the wanted orientation — the cut one when a
    /// strip is expected, the other otherwise.</summary>
    public static string WantedOption(DriverCutFeature feature, bool twoUp) =>
        twoUp ? feature.StripOption : feature.PlainOption;

    /// <summary>The currently requested option name, or null when the ticket defers to the driver.</summary>
    public static string? SelectedOption(string? ticketXml, DriverCutFeature feature)
    {
        var root = Parse(ticketXml);
        var element = root == null ? null : FindFeature(root, feature);
        var option = element?.Element(Psf + "Option");
        if (option == null) return null;
        var name = ResolveName(option);
        // An option from another namespace is treated as no selection, just like a missing
        // feature.
        return name != null && name.Value.uri == feature.NamespaceUri ? name.Value.name : null;
    }

    /// <summary>A minimal ticket requesting the wanted cut option.</summary>
    public static string DeltaTicket(DriverCutFeature feature, string option)
    {
        XNamespace ns = feature.NamespaceUri;
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement(Psf + "PrintTicket",
                new XAttribute(XNamespace.Xmlns + "psf", Psf.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "ns0000", feature.NamespaceUri),
                new XAttribute("version", "1"),
                new XElement(Psf + "Feature",
                    new XAttribute("name", $"ns0000:{feature.Feature}"),
                    new XElement(Psf + "Option", new XAttribute("name", $"ns0000:{option}")))));
        // A plain StringWriter would declare utf-16 in the XML declaration; this subclass makes
        // the declaration say utf-8.
        using var sw = new Utf8StringWriter();
        doc.Save(sw, SaveOptions.DisableFormatting);
        return sw.ToString();
    }

    static XElement? FindFeature(XElement root, DriverCutFeature feature) =>
        root.Elements(Psf + "Feature").FirstOrDefault(f =>
        {
            var n = ResolveName(f);
            return n is var (uri, name) && uri == feature.NamespaceUri && name == feature.Feature;
        });

    static bool IsPublicKeyword(string uri) => uri == PskUri;

    static XElement? Parse(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            // DTDs are refused and no resolver is set, so driver-supplied XML cannot pull in
            // external entities.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new StringReader(xml), settings);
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
        // Names without a prefix, or with nothing after the colon, are rejected rather than
        // resolved to a default namespace.
        if (colon <= 0 || colon == raw.Length - 1) return null;
        XNamespace? ns = element.GetNamespaceOfPrefix(raw[..colon]);
        // An undeclared prefix also yields null, so the element is skipped.
        return ns == null ? null : (ns.NamespaceName, raw[(colon + 1)..]);
    }

    /// <summary>The public DisplayName the driver asks the UI to show.</summary>
    static string? DisplayName(XElement element)
    {
        foreach (var property in element.Elements(Psf + "Property"))
        {
            var name = ResolveName(property);
            if (name is var (uri, n) && uri == PskUri && n == "DisplayName")
            {
                // A blank DisplayName is skipped and the next DisplayName property is tried.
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
