/*
 * Exercises the print rules on their own, with no printer or service running. Colour correction is
 * applied to a small one-colour image and a pixel is read back, and paper sizes are picked from a
 * fixed list by media and layout. Printer names are resolved against fixed candidates, and a byte
 * blob with values at set offsets feeds the private driver-settings reader. A capabilities XML
 * document feeds the driver cut-feature lookup. Each test builds its own input, so they share no
 * state and can run in any order.
 */
using Quabetro.Hardware.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Quabetro.Hardware.Tests;

public class PrintRulesTests
{
    /// <summary>
    /// Fills a 4x4 image with the one colour, clamps the settings before correcting the image in
    /// place, and returns pixel (1,1) as the corrected value of that colour.
    /// </summary>
    static Rgb24 Corrected(PrintColor color, Rgb24 pixel)
    {
        using var image = new Image<Rgb24>(4, 4, pixel);
        PrintColorCorrection.Apply(image, color.Clamped());
        return image[1, 1];
    }

    [Fact]
    public void Colour_correction_moves_each_setting_its_own_way()
    {
        var grey = new Rgb24(100, 100, 100);
        // Grey 100 sits mid-range, so each check below only needs the direction of change:
        // identity must leave it exactly equal, and brightness +30 or -30 must move green past 110
        // or below 90.
        Assert.Equal(grey, Corrected(PrintColor.Identity, grey));
        Assert.True(Corrected(new PrintColor(Brightness: 30), grey).G > 110);
        Assert.True(Corrected(new PrintColor(Brightness: -30), grey).G < 90);
        // Contrast pushes values away from the middle: a dark 60 must fall below 55 and a light
        // 200 must rise above 205.
        Assert.True(Corrected(new PrintColor(Contrast: 30), new Rgb24(60, 60, 60)).G < 55);
        Assert.True(Corrected(new PrintColor(Contrast: 30), new Rgb24(200, 200, 200)).G > 205);
        // Saturation -50 must pull a strong red toward grey: the input's red-green gap of 140 has
        // to shrink below 100.
        var pale = Corrected(new PrintColor(Saturation: -50), new Rgb24(200, 60, 60));
        Assert.True(pale.R - pale.G < 100);
        // Full warmth must raise red above 110 and cut blue below 90, starting from the same grey
        // 100.
        var warm = Corrected(new PrintColor(Warmth: 99), grey);
        Assert.True(warm.R > 110 && warm.B < 90);
    }

    [Fact]
    public void Paper_is_matched_to_the_layout()
    {
        // Two entries share the 400x600 dimensions, so only their names separate the single pick
        // from the two-up pick, and the 400x1200 "x2" size is not chosen for two-up.
        var sizes = new List<PaperOption>
        {
            new("A4", 827, 1169), new("PR (4x6) x2", 400, 1200), new("PR (4x6)", 400, 600),
            new("4x6 (2inch cut)", 400, 600), new("2x6", 200, 600),
        };
        Assert.Equal("PR (4x6)", PaperMatcher.Pick(sizes, new PrintMedia("dnp_15x10", "single"))!.Name);
        Assert.Equal("4x6 (2inch cut)", PaperMatcher.Pick(sizes, new PrintMedia("dnp_15x10", "two_up"))!.Name);
        Assert.Equal("2x6", PaperMatcher.Pick(sizes, new PrintMedia("strip_5x15", "single"))!.Name);
        // A media with no matching size gives null rather than a nearest fit.
        Assert.Null(PaperMatcher.Pick(sizes, new PrintMedia("a5", "single")));
        // With only "4 x 6 x 2" and "PR (4x6)" on offer, two_up falls back to the plain 4x6 name,
        // so the spaced name is not taken as the two-up size.
        var spaced = new List<PaperOption> { new("4 x 6 x 2", 400, 600), new("PR (4x6)", 400, 600) };
        Assert.Equal("PR (4x6)", PaperMatcher.Pick(spaced, new PrintMedia("dnp_15x10", "two_up"))!.Name);
        // A wide 1800x1200 image on a tall 400x600 page needs landscape; a tall 1200x1800 image on
        // the same page does not.
        Assert.True(PaperMatcher.NeedsLandscape(1800, 1200, 400, 600));
        Assert.False(PaperMatcher.NeedsLandscape(1200, 1800, 400, 600));
    }

    [Fact]
    public void Printer_names_resolve_exactly_compactly_or_by_model_else_automatically()
    {
        var installed = new List<PrinterCandidate>
        {
            new("PDF", true, false, "virtual"), new("DNP DS-RX1", false, true, "usb"),
            new("DNP DS-RX1 (copie 1)", false, false, "usb"), new("Bureau M404", false, false, "network"),
        };
        // Case is ignored for an exact name; "bureau-m404" still finds "Bureau M404"; a string
        // sharing only the model token "m404" finds it too.
        Assert.Equal("DNP DS-RX1", PrinterNameMatcher.ResolveWithFallback("dnp ds-rx1", installed));
        Assert.Equal("Bureau M404", PrinterNameMatcher.ResolveWithFallback("bureau-m404", installed));
        Assert.Equal("Bureau M404", PrinterNameMatcher.ResolveWithFallback("HP m404dn m404", installed));
        // "rx1" resolves to the "(copie 1)" twin rather than the base name, and PreferOnlineTwin
        // picks that same twin when given the base name.
        Assert.Equal("DNP DS-RX1 (copie 1)", PrinterNameMatcher.ResolveWithFallback("rx1", installed));
        Assert.Equal("DNP DS-RX1 (copie 1)", PrinterNameMatcher.PreferOnlineTwin("DNP DS-RX1", installed));
    }

    [Fact]
    public void Dnp_private_devmode_cut_flag_is_found_read_and_set()
    {
        // The blob is 420 bytes, the sum of the two 16-bit values written at offsets 68 and 70; it
        // also holds the 32-bit value 150 at offset 224 and a fixed marker at offset 228.
        var blob = new byte[220 + 200];
        BitConverter.GetBytes((ushort)220).CopyTo(blob, 68);
        BitConverter.GetBytes((ushort)200).CopyTo(blob, 70);
        BitConverter.GetBytes(150u).CopyTo(blob, 224);
        BitConverter.GetBytes(0x4D534654u).CopyTo(blob, 228);
        Assert.Equal(false, DnpPrivateDevmode.ReadCut(blob));
        // SetCut reports success and stores the flag as a 32-bit 1 at offset 344, which is 120
        // bytes past offset 224.
        Assert.True(DnpPrivateDevmode.SetCut(blob, true));
        Assert.Equal(true, DnpPrivateDevmode.ReadCut(blob));
        Assert.Equal(1, BitConverter.ToInt32(blob, 224 + 120));
        // A 100-byte blank array without that layout gives null, not false.
        Assert.Null(DnpPrivateDevmode.ReadCut(new byte[100]));
        Assert.True(DnpPrivateDevmode.IsDnpDriver("DNP DS-RX1"));
        Assert.False(DnpPrivateDevmode.IsDnpDriver("Quabetro Photo Test Printer"));
    }

    [Fact]
    public void Driver_cut_feature_is_found_and_its_ticket_reads_back()
    {
        const string capabilities = """
            <psf:PrintCapabilities xmlns:psf="http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework"
                xmlns:psk="http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords" xmlns:ns0000="http://example.com/dnp">
              <psf:Feature name="psk:PageMediaSize"><psf:Option name="psk:NorthAmerica4x6" /></psf:Feature>
              <psf:Feature name="ns0000:CutType">
                <psf:Option name="ns0000:NoCut" />
                <psf:Option name="ns0000:Cut2inch" />
              </psf:Feature>
            </psf:PrintCapabilities>
            """;
        // Find returns the cut feature with its namespace prefixes stripped: Cut2inch becomes the
        // strip option and NoCut the plain one.
        var feature = DriverCut.Find(capabilities)!;
        Assert.Equal(("CutType", "Cut2inch", "NoCut"), (feature.Feature, feature.StripOption, feature.PlainOption));
        // Without two-up, the wanted option is the plain one.
        Assert.Equal("NoCut", DriverCut.WantedOption(feature, twoUp: false));
        // A delta ticket built to select Cut2inch must read back as Cut2inch through
        // SelectedOption.
        Assert.Equal("Cut2inch", DriverCut.SelectedOption(DriverCut.DeltaTicket(feature, "Cut2inch"), feature));
    }
}
