using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Mire « page de test » : image 1800×1200 px @300 dpi envoyée
/// telle quelle à l'imprimante — blanche avec un cadre noir de 5 px. Cachet
/// d'attribution : nom de l'imprimante, alignement et couleurs appliqués, date.
///
/// En plus du cadre, la page porte :
/// <list type="bullet">
///   <item>bords haut/bas : un trait tous les millimètres depuis chaque bord (plus long
///         tous les 5 mm), le chiffre tous les 5 mm — le premier chiffre encore
///         visible annonce le rognage de ce bord ;</item>
///   <item>bords gauche/droit : mêmes traits, verticaux ;</item>
///   <item>croix de repère au centre du visuel ;</item>
///   <item>une barre de longueur étalonnée (100 mm) qui sert à vérifier l'échelle avec une
///         règle ;</item>
///   <item>des barres de couleurs et une échelle de gris.</item>
/// </list>
/// </summary>
internal static class TestPageImage
{
    private const int Width = 1800;
    private const int Height = 1200;
    private const float Dpi = 300f;
    /// <summary>Pixels par millimètre à 300 dpi.</summary>
    private const float PxPerMm = 11.811024f;
    /// <summary>Longueur des graduations de chaque bord, depuis ce bord.</summary>
    private const int RulerMm = 15;
    /// <summary>Barre de longueur étalonnée : au contraire d'une graduation, elle renseigne
    /// l'échelle réelle de l'impression, à mesurer avec une règle.</summary>
    private const int ScaleCheckMm = 100;

    /// <summary>Écrit la page dans <paramref name="dataDir"/> et retourne son chemin.
    /// Un réglage de couleurs non neutre est appliqué à l'image avant l'enregistrement.</summary>
    public static async Task<string> WriteAsync(
        string dataDir,
        string? printerName,
        PrintAlignment? alignment = null,
        PrintColor? color = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(dataDir);
        var outPath = Path.Combine(dataDir, $"print-test-{DateTime.UtcNow:yyyyMMdd-HHmmss}.jpg");
        // Clamped here so that the stamped text shows the values actually applied, not the ones
        // requested.
        var targetAlignment = (alignment ?? PrintAlignment.Identity).Clamped();
        var targetColor = (color ?? PrintColor.Identity).Clamped();
        using var canvas = new Image<Rgba32>(Width, Height, Color.White);
        canvas.Mutate(ctx =>
        {
            DrawFrame(ctx);
            DrawEdgeRulers(ctx);
            DrawCentreCross(ctx);
            DrawScaleCheckBar(ctx);
            DrawColorBars(ctx);
            DrawGrayWedge(ctx);
        });
        // Text is drawn after the shapes, so labels sit on top of the rulers and bars.
        DrawText(canvas, printerName, targetAlignment, targetColor);
        if (targetColor.IsIdentity)
        {
            await canvas.SaveAsJpegAsync(outPath, cancellationToken);
            return outPath;
        }
        // Réglage explicite : on teste EXACTEMENT la correction que l'on passe au spooler.
        using var corrected = canvas.CloneAs<Rgb24>();
        PrintColorCorrection.Apply(corrected, targetColor);
        await corrected.SaveAsJpegAsync(outPath, cancellationToken);
        return outPath;
    }

    /// <summary>Cadre noir de 5 px aux bords extrêmes du visuel : on distingue d'un coup
    /// d'œil la zone réellement couverte (et le rognage éventuel par l'imprimante).</summary>
    private static void DrawFrame(IImageProcessingContext ctx)
    {
        ctx.Fill(Ink, new RectangleF(0, 0, Width, 5));
        ctx.Fill(Ink, new RectangleF(0, Height - 5, Width, 5));
        ctx.Fill(Ink, new RectangleF(0, 0, 5, Height));
        ctx.Fill(Ink, new RectangleF(Width - 5, 0, 5, Height));
    }

    /// <summary>Une graduation à chaque millimètre, sur 15 mm depuis chaque bord :
    /// haut, bas, gauche, droite, centrée sur le milieu du bord.</summary>
    private static void DrawEdgeRulers(IImageProcessingContext ctx)
    {
        for (var i = 0; i <= RulerMm; i++)
        {
            // Example: at 15 mm the offset is 15 × 11.811 ≈ 177 px from each edge.
            var offset = i * PxPerMm;
            var (lengthPx, thicknessPx) = TickShape(i);
            // Traits parallèles au bord, centrés sur le milieu du visuel.
            var x0 = Width / 2f - lengthPx / 2f;
            ctx.Fill(Ink, new RectangleF(x0, offset, lengthPx, thicknessPx));
            // thicknessPx is subtracted so the tick grows inward from the bottom edge, mirroring
            // the top one.
            ctx.Fill(Ink, new RectangleF(x0, Height - offset - thicknessPx, lengthPx, thicknessPx));
            var y0 = Height / 2f - lengthPx / 2f;
            ctx.Fill(Ink, new RectangleF(offset, y0, thicknessPx, lengthPx));
            ctx.Fill(Ink, new RectangleF(Width - offset - thicknessPx, y0, thicknessPx, lengthPx));
        }
    }

    /// <summary>(longueur, épaisseur) du trait à cette graduation du bord :
    /// 200×5 px pour le 0, 150×5 px tous les 5 mm, 70×3 px pour le millimètre
    /// ordinaire.</summary>
    private static (float LengthPx, float ThicknessPx) TickShape(int mm) =>
        mm % 5 == 0
            ? (mm == 0 ? 200f : 150f, 5f)
            : (70f, 3f);

    /// <summary>Croix de repère au centre du visuel : s'il apparaît décalé du
    /// centre du papier, la dérive est mesurée directement sur l'impression.</summary>
    private static void DrawCentreCross(IImageProcessingContext ctx)
    {
        var cx = Width / 2f;
        var cy = Height / 2f;
        ctx.Fill(Accent, new RectangleF(cx - 60, cy - 2, 120, 4));
        ctx.Fill(Accent, new RectangleF(cx - 2, cy - 60, 4, 120));
    }

    /// <summary>Ordonnée, en px, de la barre de longueur étalonnée
    /// (<see cref="DrawScaleCheckBar"/>) — ancre des barres de couleurs et de
    /// l'échelle de gris placées dessous.</summary>
    private static float ScaleCheckTop => 722.83466f;

    /// <summary>
    /// Barre de longueur étalonnée : segment horizontal noir de
    /// 100 mm centré sur le visuel, terminé par deux repères verticaux. Sert à
    /// mesurer l'échelle réellement imprimée.
    /// </summary>
    private static void DrawScaleCheckBar(IImageProcessingContext ctx)
    {
        // This is half the length (50 mm ≈ 590.6 px) on each side of the centre, so the whole bar
        // is 100 mm long.
        var lengthPx = ScaleCheckMm / 2f * PxPerMm;
        var cx = Width / 2f;
        var y = ScaleCheckTop;
        ctx.Fill(Ink, new RectangleF(cx - lengthPx, y, lengthPx * 2f, 7));
        // The end marks are placed inside the bar's ends, so the outer edges of the marks span
        // exactly 100 mm.
        ctx.Fill(Ink, new RectangleF(cx - lengthPx, y - 34, 7, 75));
        ctx.Fill(Ink, new RectangleF(cx + lengthPx - 7, y - 34, 7, 75));
    }

    /// <summary>
    /// Barres de couleurs (noir → gris foncé → argent → cyan → magenta → jaune →
    /// rouge → vert → bleu) sous la barre étalonnée : servent à repérer les
    /// décalages de canaux du pilote.
    /// </summary>
    private static void DrawColorBars(IImageProcessingContext ctx)
    {
        var colors = new[]
        {
            Color.Black, Color.DimGray, Color.Silver,
            Color.Cyan, Color.Magenta, Color.Yellow,
            Color.Red, Color.Lime, Color.Blue,
        };
        // Span from 20 mm to 132.3 mm (237.17 to 1562.83 px), that is ≈1325.7 px shared by the 9
        // bars, about 147.3 px each.
        var lengthPx = 1562.8346f - 237.16536f;
        var barWidth = lengthPx / colors.Length;
        // Sous la barre de longueur étalonnée.
        var top = ScaleCheckTop + 130;
        for (int i = 0; i < colors.Length; i++)
        {
            ctx.Fill(colors[i], new RectangleF(237.16536f + i * barWidth, top, barWidth, 70));
        }
    }

    /// <summary>
    /// Échelle de gris en 11 pas de 10 % (noir → blanc, de gauche à droite), sous les
    /// barres de couleurs. Cadre fin autour pour la borner même imprimée blanc pur.
    /// </summary>
    private static void DrawGrayWedge(IImageProcessingContext ctx)
    {
        const int steps = 11; // 0 %, 10 %, …, 100 %
        var lengthPx = 1562.8346f - 237.16536f;
        var stepWidth = lengthPx / steps;
        var topPx = 932.83466f;
        for (int i = 0; i < steps; i++)
        {
            // Example: i = 5 gives round(127.5) = 128, and i = 10 gives pure white (255).
            var gray = (byte)Math.Round(255.0 * i / (steps - 1));
            ctx.Fill(Color.FromRgb(gray, gray, gray), new RectangleF(237.16536f + i * stepWidth, topPx, stepWidth, 50));
        }
        // Drawn after the fills so the 2 px border is not covered by them.
        ctx.Draw(Ink, 2, new RectangleF(237.16536f, topPx, 1562.8346f - 237.16536f, 50));
    }

    /// <summary>Texte d'accompagnement, hors de la lisière des graduations ; rien n'est
    /// écrit si aucune police système n'est trouvée.</summary>
    private static void DrawText(Image<Rgba32> canvas, string? printerName, PrintAlignment align, PrintColor color)
    {
        var maybeFamily = ResolveFontFamily();
        // With no font found, none of the text is drawn, including the tick numbers and the scale
        // note.
        if (maybeFamily is not { } family) return;
        var title = family.CreateFont(64, FontStyle.Bold);
        var body = family.CreateFont(38, FontStyle.Regular);
        var tick = family.CreateFont(34, FontStyle.Bold);
        // 237.17 px is 20 mm, which keeps the text clear of the 15 mm rulers.
        var inner = 237.16536f;
        var lines = new[]
        {
            $"Imprimante : {ShortenPrinter(printerName)}",
            $"Alignement appliqué : {align}",
            $"Couleurs appliquées : {color}",
            $"Date : {DateTime.Now:dd/MM/yyyy HH:mm:ss}",
            "Chaque bord est gradué en mm depuis ce bord.",
            "Premier chiffre encore visible = rognage de ce bord.",
            "À reporter dans Réglages → Imprimante → Alignement.",
        };
        canvas.Mutate(ctx =>
        {
            DrawText("Quabetro — mire d'alignement", new RichTextOptions(title)
            {
                Origin = new PointF(inner, inner + 20),
            });
            for (var i = 0; i < lines.Length; i++)
            {
                DrawText(lines[i], new RichTextOptions(body)
                {
                    Origin = new PointF(inner, inner + 116 + i * 47),
                });
            }
            DrawTickLabels(ctx, tick);
            // Annotation sous la barre de longueur étalonnée, alignée sur son extrémité gauche.
            DrawText($"{ScaleCheckMm} mm — mesurez à la règle avant de lire les bords",
                new RichTextOptions(body)
                {
                    Origin = new PointF(Width / 2f - ScaleCheckMm / 2f * PxPerMm, ScaleCheckTop + 56),
                });
            void DrawText(string value, RichTextOptions options) =>
                ctx.DrawText(options, value, Brushes.Solid(Ink));
        });
    }

    /// <summary>
    /// Nom de l'imprimante pour le cachet, tronqué à 40 caractères.
    /// </summary>
    private static string ShortenPrinter(string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return "(défaut système)";
        var trimmed = printerName.Trim();
        // Longer names keep 39 characters plus "…", for exactly 40 characters in total.
        return trimmed.Length <= 40 ? trimmed : trimmed[..39] + "…";
    }

    /// <summary>
    /// Chiffres de mesure tous les 5 mm, à côté des traits longs de chaque bord :
    /// haut et bas à droite du trait, gauche et droite sous le trait.
    /// </summary>
    private static void DrawTickLabels(IImageProcessingContext ctx, Font font)
    {
        var brush = Brushes.Solid(Ink);
        // Starts at 5 because the 0 mm line is the edge itself and carries no number.
        for (int mm = 5; mm <= RulerMm; mm += 5)
        {
            var offset = mm * PxPerMm;
            var label = mm.ToString();
            // Le chiffre se place juste après l'extrémité du trait.
            var reservedLengthPx = TickShape(mm).LengthPx;
            // Starting from the tick length (150 px at 5 mm), the number begins 14 px past the
            // tick's end.
            var labelX = Width / 2f + reservedLengthPx / 2f + 14;
            ctx.DrawText(new RichTextOptions(font) { Origin = new PointF(labelX, offset - 20) }, label, brush);
            ctx.DrawText(new RichTextOptions(font) { Origin = new PointF(labelX, Height - offset - 20) }, label, brush);
            var labelY = Height / 2f + reservedLengthPx / 2f + 14;
            ctx.DrawText(new RichTextOptions(font) { Origin = new PointF(offset - 12, labelY) }, label, brush);
            ctx.DrawText(new RichTextOptions(font) { Origin = new PointF(Width - offset - 12, labelY) }, label, brush);
        }
    }

    private static FontFamily? ResolveFontFamily()
    {
        var preferred = new[] { "Arial", "Helvetica", "DejaVu Sans", "Liberation Sans", "Segoe UI" };
        foreach (var name in preferred)
        {
            // The first family found in this order wins; the result differs between systems with
            // different fonts.
            if (SystemFonts.TryGet(name, out var fam)) return fam;
        }
        return null;
    }

    private static readonly Color Ink = Color.Black;
    /// <summary>Rose du repère central : distinct des barres de couleurs.</summary>
    private static readonly Color Accent = Color.FromRgb(209, 27, 94);
}
