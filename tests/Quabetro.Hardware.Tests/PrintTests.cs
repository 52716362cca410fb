/*
 * Drives the service end to end through its HTTP print endpoints and checks what reaches a local
 * CUPS queue. Each test snapshots the kept job files, posts a request and waits for a new copies
 * file to appear and fill. It then rasterises the matching PostScript with Ghostscript and
 * measures pixels. A snapshot must be taken before each post; otherwise an earlier job could be
 * read as the new one. The held-job test pauses the queue and re-enables it in a finally block, so
 * later tests do not meet a stopped queue.
 */
using System.Diagnostics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Quabetro.Hardware.Tests;

/// <summary>
/// Printing through the real DnpPrintService to the CUPS queue that ./test.sh creates: its backend
/// keeps each job as job-N.ps beside job-N.copies.
/// </summary>
public class PrintTests
{
    const string Queue = "Quabetro-Test";
    /// <summary>
    /// The directory where the queue's backend keeps jobs; diagnosis reports the port as "keep:"
    /// followed by this path.
    /// </summary>
    const string Kept = "/tmp/quabetro-print";

    /// <summary>
    /// Keyed on the .copies files, because each one is what NextJob waits on before it reads its
    /// .ps sibling.
    /// </summary>
    static HashSet<string> Jobs() => Directory.GetFiles(Kept, "job-*.copies").ToHashSet();

    /// <summary>The job the queue kept since <paramref name="before"/>: its PostScript and copies.</summary>
    static async Task<(string Ps, int Copies)> NextJob(HashSet<string> before)
    {
        // Polls up to 150 times at 100 ms, about 15 seconds, before giving up.
        for (var i = 0; i < 150; i++)
        {
            var added = Jobs().Except(before).FirstOrDefault();
            // A copies file that is still empty after trimming is skipped and polled again, so
            // int.Parse never sees an empty string.
            if (added != null && File.ReadAllText(added).Trim() is { Length: > 0 } copies)
                return (Path.ChangeExtension(added, ".ps"), int.Parse(copies));
            await Task.Delay(100);
        }
        throw new TimeoutException("aucun travail reçu par la file");
    }

    static Image<Rgb24> Render(string ps)
    {
        var png = ps + ".png";
        // Renders at 36 dpi into a PNG beside the PostScript; the checks only compare means and
        // edges, so a coarse raster is enough.
        Run("gs", "-q", "-dNOPAUSE", "-dBATCH", "-sDEVICE=png16m", "-r36", "-sOutputFile=" + png, ps);
        return Image.Load<Rgb24>(png);
    }

    static void Run(string program, params string[] args)
    {
        // Arguments go through ArgumentList, so each one reaches the program as a single argument
        // without shell quoting.
        var psi = new ProcessStartInfo(program);
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        process.WaitForExit();
    }

    /// <summary>
    /// Returns the mean channel value over the whole page, and the first column whose pixel on the
    /// middle row has red below 250, which is the left edge of printed content on that row; Left
    /// stays at the page width if that row is all near-white.
    /// </summary>
    static (double Mean, int Left) Measure(Image<Rgb24> page)
    {
        double sum = 0;
        var left = page.Width;
        for (var y = 0; y < page.Height; y++)
            for (var x = 0; x < page.Width; x++)
            {
                var p = page[x, y];
                sum += p.R + p.G + p.B;
                if (p.R < 250 && x < left && y == page.Height / 2) left = x;
            }
        return (sum / (3.0 * page.Width * page.Height), left);
    }

    [Fact]
    public async Task Photo_prints_with_its_copies_and_colour_and_alignment_show()
    {
        using var host = new ServiceHost();
        // A uniform grey 1800x1200 landscape photo, so brightness shows in the page mean and a
        // shift shows in the left edge.
        var photo = host.Jpeg("photo.jpg", 1800, 1200, new Rgb24(100, 100, 100));

        var before = Jobs();
        // The first job checks that the copies count reaches the queue, and its page is the
        // baseline for the two later comparisons.
        var (_, plain) = await host.Post("/api/print", new { imagePath = photo, copies = 2, printer = Queue, paper = "dnp_15x10" });
        Assert.True(plain.GetProperty("ok").GetBoolean(), plain.ToString());
        var (plainPs, copies) = await NextJob(before);
        Assert.Equal(2, copies);

        before = Jobs();
        // Each of the next two jobs changes one setting: brightness 30, then a 10 mm horizontal
        // offset at 100% scale.
        await host.Post("/api/print", new { imagePath = photo, copies = 1, printer = Queue, paper = "dnp_15x10", color = new { brightness = 30 } });
        var (brightPs, _) = await NextJob(before);
        before = Jobs();
        await host.Post("/api/print", new { imagePath = photo, copies = 1, printer = Queue, paper = "dnp_15x10", alignment = new { scalePct = 100, offsetXmm = 10, offsetYmm = 0 } });
        var (shiftedPs, _) = await NextJob(before);

        using var plainPage = Render(plainPs);
        using var brightPage = Render(brightPs);
        using var shiftedPage = Render(shiftedPs);
        var (plainMean, plainLeft) = Measure(plainPage);
        // Brightness must lift the mean by more than 10 levels, and the offset must move the left
        // edge by more than 8 pixels; at 36 dpi, 10 mm is about 14 pixels.
        Assert.True(Measure(brightPage).Mean > plainMean + 10);
        Assert.True(Measure(shiftedPage).Left > plainLeft + 8);
        // The spool directory must be empty once all three jobs are submitted.
        Assert.Empty(Directory.GetFiles(host.PathOf("data/print-spool")));
    }

    [Fact]
    public async Task Data_url_image_prints_and_leaves_no_spool_file()
    {
        using var host = new ServiceHost();
        var bytes = File.ReadAllBytes(host.Jpeg("small.jpg", 600, 400, new Rgb24(200, 30, 30)));
        var before = Jobs();
        // The image is sent inline as a base64 data URL instead of a file path.
        var (_, result) = await host.Post("/api/print", new { imagePath = "data:image/jpeg;base64," + Convert.ToBase64String(bytes), printer = Queue, paper = "dnp_15x10" });
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        var (ps, _) = await NextJob(before);
        using var page = Render(ps);
        var centre = page[page.Width / 2, page.Height / 2];
        // The red fill (200, 30, 30) must survive at the page centre.
        Assert.True(centre.R > 150 && centre.G < 80);
        Assert.Empty(Directory.GetFiles(host.PathOf("data/print-spool")));

        // A TIFF data URL is refused with the unsupported-format error.
        var (_, broken) = await host.Post("/api/print", new { imagePath = "data:image/tiff;base64,AAAA", printer = Queue });
        Assert.StartsWith("Format d'image non pris en charge", broken.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Missing_file_is_refused_and_nothing_is_sent()
    {
        using var host = new ServiceHost();
        var before = Jobs();
        var (_, result) = await host.Post("/api/print", new { imagePath = host.PathOf("absent.jpg"), printer = Queue });
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Fichier introuvable", result.GetProperty("error").GetString());
        // Waits half a second so that a stray job would have time to appear before the job set is
        // compared with the snapshot.
        await Task.Delay(500);
        Assert.Equal(before, Jobs());
    }

    [Fact]
    public async Task Test_page_prints()
    {
        using var host = new ServiceHost();
        var before = Jobs();
        var (_, result) = await host.Post("/api/print/test", new { printer = Queue });
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        var (ps, _) = await NextJob(before);
        using var page = Render(ps);
        // The test page must be dark on the red channel at its centre.
        Assert.True(page[page.Width / 2, page.Height / 2].R < 128);
    }

    [Fact]
    public async Task Printer_list_names_the_queue()
    {
        using var host = new ServiceHost();
        var (_, list) = await host.Get("/api/printers");
        Assert.Contains(list.GetProperty("printers").EnumerateArray(), p => p.GetProperty("name").GetString() == Queue);
        var (_, about) = await host.Get("/about");
        Assert.Equal("DnpPrintService", about.GetProperty("print").GetString());
    }

    [Fact]
    public async Task Diagnosis_reads_the_queue_and_its_paper()
    {
        using var host = new ServiceHost();
        var (_, found) = await host.Post("/api/printers/diagnose", new { printer = Queue, media = new[] { new { paper = "dnp_15x10", layout = "two_up" } } });
        Assert.True(found.GetProperty("installed").GetBoolean());
        // The queue's device is the keeping backend pointed at Kept.
        Assert.Equal("keep:" + Kept, found.GetProperty("port").GetString());
        Assert.Equal("Quabetro Photo Test Printer", found.GetProperty("driver").GetProperty("name").GetString());
        Assert.Equal(0, found.GetProperty("queue").GetProperty("blocked").GetInt32());
        var paper = found.GetProperty("paper");
        Assert.Contains(paper.GetProperty("sizes").EnumerateArray(), s => s.GetProperty("name").GetString() == "5x7");
        // For dnp_15x10 in the two_up layout, diagnosis picks the same cut size that PaperMatcher
        // picks in the rules tests.
        Assert.Equal("4x6 (2inch cut)", paper.GetProperty("picks")[0].GetProperty("picked").GetProperty("name").GetString());

        var (_, missing) = await host.Post("/api/printers/diagnose", new { printer = "Absente" });
        Assert.False(missing.GetProperty("installed").GetBoolean());
    }

    [Fact]
    public async Task Live_state_shows_a_held_job_until_the_queue_is_cleared()
    {
        using var host = new ServiceHost();
        var photo = host.Jpeg("held.jpg", 600, 400, new Rgb24(0, 0, 0));
        // Disabling the queue holds the posted job, so the live state can count it and report
        // "paused".
        Run("cupsdisable", Queue);
        try
        {
            await host.Post("/api/print", new { imagePath = photo, printer = Queue, paper = "dnp_15x10" });
            var (_, held) = await host.Get("/api/printers/state?printer=" + Queue);
            Assert.True(held.GetProperty("queue").GetProperty("jobs").GetInt32() >= 1);
            Assert.Contains("paused", held.GetProperty("errors").EnumerateArray().Select(e => e.GetString()));

            // Clearing must delete at least the held job, after which health reports an empty
            // queue.
            var (_, cleared) = await host.Post("/api/printers/clear?printer=" + Queue);
            Assert.True(cleared.GetProperty("deleted").GetInt32() >= 1);
            var (_, health) = await host.Get("/api/health");
            Assert.Equal(0, health.GetProperty("printer").GetProperty("queue").GetProperty("jobs").GetInt32());
        }
        finally
        {
            Run("cupsenable", Queue);
        }
    }
}
