/*
 * Checks the service's non-print endpoints through ServiceHost: health and about, the log tail,
 * the stub and webcam camera paths, orientation and purge, storage, program launch and sheet
 * composition. Where an effect may land after the response, the tests poll for it (a log line, a
 * rotated file, a marker file) in a bounded loop of 100 ms waits. Each test creates its own host
 * and temp directory, so no state carries between tests.
 */
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;

namespace Quabetro.Hardware.Tests;

public class ServiceTests
{
    [Fact]
    public async Task Health_and_about_name_the_camera_backend()
    {
        using var host = new ServiceHost();
        var (status, health) = await host.Get("/api/health");
        Assert.Equal(200, status);
        var camera = health.GetProperty("camera");
        // With no environment settings, health reports the default camera backend as available and
        // an error for the WPD side, and about must name the same backend.
        Assert.Equal("canon-edsdk", camera.GetProperty("backend").GetString());
        Assert.True(camera.GetProperty("canon").GetProperty("available").GetBoolean());
        Assert.Contains("(WPD) indisponible", camera.GetProperty("nikon").GetProperty("error").GetString());
        var (_, about) = await host.Get("/about");
        Assert.Equal("canon-edsdk", about.GetProperty("camera").GetString());
    }

    [Fact]
    public async Task Log_tail_shows_the_requests()
    {
        using var host = new ServiceHost();
        await host.Get("/api/storage/volumes");
        string[] lines = [];
        // Retries up to 50 times at 100 ms, stopping as soon as the tail contains the storage
        // request made just before.
        for (var i = 0; i < 50 && !lines.Any(l => l.Contains("/api/storage/volumes")); i++)
        {
            await Task.Delay(100);
            var (_, body) = await host.Get("/api/logs?lines=50");
            lines = body.GetProperty("lines").EnumerateArray().Select(l => l.GetString()!).ToArray();
        }
        Assert.Contains(lines, l => l.Contains("/api/storage/volumes"));
    }

    [Fact]
    public async Task Stub_camera_lists_selects_and_captures()
    {
        // With the stub on there are four devices, and selecting id "2" marks the entry at index
        // 2.
        using var host = new ServiceHost(("HARDWARE_STUB", "1"));
        var (_, selected) = await host.Post("/api/camera/select", new { deviceId = "2" });
        Assert.True(selected.GetProperty("ok").GetBoolean());
        var (_, list) = await host.Get("/api/camera/devices");
        var devices = list.GetProperty("devices").EnumerateArray().ToList();
        Assert.Equal(4, devices.Count);
        Assert.True(devices[2].GetProperty("selected").GetBoolean());

        var path = host.PathOf("shots/one.jpg");
        var (status, shot) = await host.Post("/api/camera/capture", new { savePath = path, mirror = true });
        Assert.Equal(200, status);
        Assert.True(shot.GetProperty("ok").GetBoolean());
        Assert.NotNull(Image.Identify(path));
        // Capture writes a sidecar JSON beside the image that records the mirror flag.
        Assert.Contains("\"mirror\":true", File.ReadAllText(path + ".json"));
    }

    [Fact]
    public async Task Webcam_capture_with_no_device_answers_not_found()
    {
        // Pointing the camera at opencv device 0 with no webcam makes capture answer 503 with
        // camera_not_found and write no file.
        using var host = new ServiceHost(("HARDWARE_CAMERA_DEVICE", "opencv:0"));
        var (status, shot) = await host.Post("/api/camera/capture", new { savePath = host.PathOf("x.jpg"), mirror = false });
        Assert.Equal(503, status);
        Assert.Equal("camera_not_found", shot.GetProperty("code").GetString());
        Assert.False(File.Exists(host.PathOf("x.jpg")));
    }

    [Fact]
    public async Task Orient_turns_the_pixels_and_resets_exif_then_purge_deletes()
    {
        using var host = new ServiceHost();
        var path = host.PathOf("turn.jpg");
        // A 300x200 JPEG tagged with EXIF orientation 6.
        using (var image = new Image<Rgb24>(300, 200))
        {
            image.Metadata.ExifProfile = new ExifProfile();
            image.Metadata.ExifProfile.SetValue(ExifTag.Orientation, (ushort)6);
            image.SaveAsJpeg(path);
        }
        await host.Post("/api/captures/orient", new { path, rotationDeg = 90 });
        ImageInfo info = Image.Identify(path);
        // Waits up to 10 seconds for the width to read 200, skipping IOException because the file
        // may be mid-rewrite when it is read.
        for (var i = 0; i < 100 && info.Width != 200; i++)
        {
            await Task.Delay(100);
            try { info = Image.Identify(path); } catch (IOException) { }
        }
        // The pixels themselves turn by 90 degrees, giving 200x300, and the orientation tag must
        // be gone or reset to 1 so the image is not rotated a second time on display.
        Assert.Equal((200, 300), (info.Width, info.Height));
        IExifValue<ushort>? orientation = null;
        info.Metadata.ExifProfile?.TryGetValue(ExifTag.Orientation, out orientation);
        Assert.True(orientation is null || orientation.Value == 1);

        var (_, purged) = await host.Post("/api/captures/purge", new { paths = new[] { path } });
        Assert.Equal(1, purged.GetProperty("deleted").GetInt32());
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Storage_checks_exports_and_browses()
    {
        using var host = new ServiceHost();
        var (_, writable) = await host.Post("/api/storage/check", new { root = host.Dir });
        Assert.True(writable.GetProperty("ok").GetBoolean());
        var (_, missing) = await host.Post("/api/storage/check", new { root = host.PathOf("none") });
        // A missing root is answered with the "Dossier introuvable." error.
        Assert.Equal("Dossier introuvable.", missing.GetProperty("error").GetString());

        // Export writes the decoded base64 bytes to root/eventFolder/subfolder/fileName; here the
        // bytes are the UTF-8 text "bonjour".
        var (_, export) = await host.Post("/api/storage/export", new
        {
            root = host.Dir, eventFolder = "mariage", subfolder = "finals", fileName = "a.txt",
            dataBase64 = Convert.ToBase64String("bonjour"u8.ToArray()),
        });
        Assert.True(export.GetProperty("ok").GetBoolean());
        Assert.Equal("bonjour", File.ReadAllText(host.PathOf("mariage/finals/a.txt")));
        // A subfolder of "../.." is refused as an unknown subfolder instead of resolving upward.
        var (_, refused) = await host.Post("/api/storage/export", new
        {
            root = host.Dir, eventFolder = "mariage", subfolder = "../..", fileName = "a.txt", dataBase64 = "AA==",
        });
        Assert.Equal("Sous-dossier inconnu.", refused.GetProperty("error").GetString());

        var (_, listing) = await host.Get("/api/storage/browse?path=" + Uri.EscapeDataString(host.Dir));
        Assert.Contains(listing.GetProperty("entries").EnumerateArray(), e => e.GetProperty("name").GetString() == "mariage");
        var (_, volumes) = await host.Get("/api/storage/volumes");
        Assert.Equal(JsonValueKind.Array, volumes.ValueKind);
    }

    [Fact]
    public async Task Exec_starts_the_program_with_its_arguments()
    {
        using var host = new ServiceHost();
        var marker = host.PathOf("ran.txt");
        // sh -c takes the following arguments as $0 and $1, so the script writes "bonjour" into
        // the marker path; this shows that each argument arrives separately and in order.
        var (_, started) = await host.Post("/api/exec", new { path = "/bin/sh", args = new[] { "-c", "echo \"$0\" > \"$1\"", "bonjour", marker } });
        Assert.True(started.GetProperty("ok").GetBoolean());
        for (var i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
        Assert.Equal("bonjour", File.ReadAllText(marker).Trim());
        // A program path that does not exist gives ok false.
        var (_, failed) = await host.Post("/api/exec", new { path = host.PathOf("absent"), args = Array.Empty<string>() });
        Assert.False(failed.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Compose_places_photos_and_marks_the_sheet()
    {
        using var host = new ServiceHost();
        var red = host.Jpeg("red.jpg", 600, 400, new Rgb24(220, 0, 0));
        var blue = host.Jpeg("blue.jpg", 400, 600, new Rgb24(0, 0, 220));
        var plain = host.PathOf("plain.jpg");
        // A landscape red photo and a portrait blue one make an 1800x1200 sheet; on the middle
        // row, x 400 must be red and x 1400 blue, one photo per half.
        var (_, sheet) = await host.Post("/api/compose", new { outPath = plain, rawPaths = new[] { red, blue } });
        Assert.True(sheet.GetProperty("ok").GetBoolean());
        using (var image = Image.Load<Rgb24>(plain))
        {
            Assert.Equal((1800, 1200), (image.Width, image.Height));
            Assert.True(image[400, 600].R > 180 && image[400, 600].B < 60);
            Assert.True(image[1400, 600].B > 180 && image[1400, 600].R < 60);
        }
        // The sidecar records how many raw photos were given.
        Assert.Contains("\"rawCount\":2", File.ReadAllText(plain + ".json"));

        var marked = host.PathOf("marked.jpg");
        // The same photos with watermark on must differ from the plain sheet at more than 1000
        // sampled points.
        await host.Post("/api/compose", new { outPath = marked, rawPaths = new[] { red, blue }, watermark = true });
        using (var a = Image.Load<Rgb24>(plain))
        using (var b = Image.Load<Rgb24>(marked))
            Assert.True(Differs(a, b) > 1000);

        var grid = host.PathOf("grid.jpg");
        // With only a missing photo the sheet is still written: pixel (45,45) is a light grey,
        // with red between 180 and 240, and (400,300) is near white.
        await host.Post("/api/compose", new { outPath = grid, rawPaths = new[] { host.PathOf("absent.jpg") } });
        using (var image = Image.Load<Rgb24>(grid))
        {
            Assert.True(image[45, 45].R < 240 && image[45, 45].R > 180);
            Assert.True(image[400, 300].R > 245);
        }
    }

    /// <summary>
    /// Samples every fourth pixel in both directions over the size of a and counts points whose red
    /// and green differences sum to more than 60; blue is not compared. An 1800x1200 sheet gives
    /// 450 x 300 = 135000 samples.
    /// </summary>
    static int Differs(Image<Rgb24> a, Image<Rgb24> b)
    {
        var count = 0;
        for (var y = 0; y < a.Height; y += 4)
            for (var x = 0; x < a.Width; x += 4)
                if (Math.Abs(a[x, y].R - b[x, y].R) + Math.Abs(a[x, y].G - b[x, y].G) > 60) count++;
        return count;
    }
}
