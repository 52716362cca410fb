using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Quabetro.Hardware.Tests;

/// <summary>The camera jobs through HTTP, with the composite camera over the Canon, Nikon and Sony stand-ins.</summary>
public class CameraTests
{
    static ServiceHost Start(params (string Name, string Value)[] env) =>
        new([("HARDWARE_WPD_STANDIN", NikonTests.StandIn), .. env]);

    [Fact]
    public async Task Devices_list_the_three_bodies_and_the_start_takes_the_canon()
    {
        using var host = Start();

        var (_, list) = await host.Get("/api/camera/devices");

        var ids = list.GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("id").GetString()).ToList();
        // Only the first three ids are compared, so further devices listed after them, such as a
        // webcam, don't fail the test.
        Assert.Equal(["canon:0", "nikon:0", "sony:0"], ids.Take(3));
        Assert.Equal("canon:0", list.GetProperty("selected").GetString());
        Assert.Contains("Sony — ILCE-7M3", list.GetRawText());
    }

    [Theory]
    [InlineData("canon:0")]
    [InlineData("nikon:0")]
    [InlineData("sony:0")]
    public async Task Each_body_captures_a_turned_mirrored_jpeg(string deviceId)
    {
        using var host = Start();
        var path = host.PathOf("shot.jpg");

        var (status, shot) = await host.Post("/api/camera/capture", new { savePath = path, mirror = true, rotationDeg = 90, deviceId });

        Assert.Equal(200, status);
        Assert.Equal((800, 1200), (shot.GetProperty("width").GetInt32(), shot.GetProperty("height").GetInt32()));
        // Each body's frame grows red to the right and green downwards: turned a quarter clockwise then
        // mirrored, its black corner lands top left and its red corner bottom left.
        using var image = Image.Load<Rgb24>(path);
        Assert.True(image[5, 5].R < 40 && image[5, 5].G < 40);
        // Indexing is [x, y], so (5, 1194) sits 5 pixels from the left and 6 rows above the bottom
        // of the 1200-high image.
        Assert.True(image[5, 1194].R > 200 && image[5, 1194].G < 40);
    }

    [Theory]
    [InlineData("canon")]
    [InlineData("nikon")]
    [InlineData("sony")]
    public async Task Each_body_streams_live_jpegs_and_prefocuses(string brand)
    {
        using var host = Start();
        await host.Post("/api/camera/select", new { deviceId = brand + ":0" });

        // ResponseHeadersRead lets GetAsync return once the headers arrive; the default would wait
        // to buffer a body that never ends.
        using var response = await host.Client.GetAsync($"/live/{brand}.mjpg", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("multipart/x-mixed-replace", response.Content.Headers.ContentType?.MediaType);
        await using var stream = await response.Content.ReadAsStreamAsync();
        var first = await NextPart(stream);
        var second = await NextPart(stream);

        // Two different frames show the stream is live; on a little-endian machine 0xD8FF is the
        // bytes FF D8 that open every JPEG.
        Assert.NotEqual(first, second);
        Assert.Equal(0xD8FF, BitConverter.ToUInt16(second, 0));
        var (_, prefocus) = await host.Post("/api/camera/prefocus");
        Assert.True(prefocus.GetProperty("ok").GetBoolean());
    }

    [Theory]
    [InlineData("canon", 1 / 64d)]
    [InlineData("nikon", 1 / 125d)]
    [InlineData("sony", 1 / 125d)]
    public async Task Each_body_reports_its_exposure(string brand, double seconds)
    {
        using var host = Start();
        await host.Post("/api/camera/select", new { deviceId = brand + ":0" });

        var (status, exposure) = await host.Get("/api/camera/exposure");

        Assert.Equal(200, status);
        Assert.Equal(brand, exposure.GetProperty("brand").GetString(), ignoreCase: true);
        Assert.Equal("manual", exposure.GetProperty("mode").GetString());
        Assert.Equal(seconds, exposure.GetProperty("shutterSeconds").GetDouble());
    }

    [Fact]
    public async Task Canon_check_answers_with_the_card()
    {
        using var host = Start();

        var (_, probe) = await host.Get("/api/camera/canon/probe");

        Assert.True(probe.GetProperty("ok").GetBoolean());
        Assert.Equal("ok", probe.GetProperty("card").GetString());
    }

    [Fact]
    public async Task An_unknown_id_is_refused_and_the_body_in_use_stays()
    {
        using var host = Start();
        await host.Post("/api/camera/select", new { deviceId = "nikon:0" });

        // There is no Nikon body at index 5, so the select is refused and /about still names the
        // Nikon service chosen before.
        var (_, refused) = await host.Post("/api/camera/select", new { deviceId = "nikon:5" });

        Assert.False(refused.GetProperty("ok").GetBoolean());
        var (_, about) = await host.Get("/about");
        Assert.Equal("nikon-ptp", about.GetProperty("camera").GetString());
    }

    [Fact]
    public async Task A_sony_body_refusing_remote_control_is_reported()
    {
        using var host = Start(("HARDWARE_CAMERA_DEVICE", "sony:0"), ("WPD_STUB_SONY_REMOTE", "off"));

        var (_, shot) = await host.Post("/api/camera/capture", new { savePath = host.PathOf("shot.jpg") });

        // The refusal comes back as the capture's code and stays as the camera fault in
        // /api/health afterwards, where the Sony part shows remoteReady false.
        Assert.Equal("remote_rejected", shot.GetProperty("code").GetString());
        var (_, health) = await host.Get("/api/health");
        Assert.Equal("remote_rejected", health.GetProperty("camera").GetProperty("fault").GetString());
        Assert.False(health.GetProperty("camera").GetProperty("sony").GetProperty("remoteReady").GetBoolean());
    }

    [Fact]
    public async Task A_pinned_webcam_stays_until_unpinned_then_the_canon_is_chosen()
    {
        using var host = Start(("HARDWARE_CAMERA_DEVICE", "opencv:0"));

        var (_, list) = await host.Get("/api/camera/devices");
        Assert.Equal("opencv:0", list.GetProperty("selected").GetString());

        // An empty id removes the pin, and the selection falls back to the Canon, as at start.
        var (_, unpinned) = await host.Post("/api/camera/select", new { deviceId = "" });
        Assert.Equal("canon:0", unpinned.GetProperty("selected").GetString());
    }

    /// <summary>The JPEG of the next part of a multipart stream, read by its Content-Length.</summary>
    static async Task<byte[]> NextPart(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        // Reads one byte at a time until the head both ends with a blank line and holds
        // Content-Length; the second check goes past a blank line met before the part's headers.
        // For a head ending in "Content-Length: 5120\r\n\r\n" it then reads exactly 5120 bytes.
        // Each byte becomes one char, so the header must be ASCII, and the name with its ": " must
        // match exactly.
        while (!head.ToString().EndsWith("\r\n\r\n") || !head.ToString().Contains("Content-Length"))
        {
            await stream.ReadExactlyAsync(one);
            head.Append((char)one[0]);
        }
        var length = int.Parse(head.ToString().Split("Content-Length: ")[1].Split("\r\n")[0]);
        var jpeg = new byte[length];
        await stream.ReadExactlyAsync(jpeg);
        return jpeg;
    }
}
