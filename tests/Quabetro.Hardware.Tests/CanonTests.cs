using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using Quabetro.Hardware.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Quabetro.Hardware.Tests;

/// <summary>The Canon body through CanonEdsCameraService and the stand-in SDK of stubs/edsdk.</summary>
public sealed class CanonTests : IDisposable
{
    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetNativeEnv(string name, string value, int overwrite);

    readonly string _dir = Directory.CreateTempSubdirectory("hw-canon-").FullName;
    readonly CanonEdsCameraService _canon;

    public CanonTests()
    {
        Body(card: "ok", focus: "ok");
        _canon = new CanonEdsCameraService(NullLogger<CanonEdsCameraService>.Instance);
    }

    /// <summary>The stand-in reads its settings from the process's native environment at each call.</summary>
    static void Body(string card, string focus)
    {
        SetNativeEnv("EDSDK_STUB_CARD", card, 1);
        SetNativeEnv("EDSDK_STUB_FOCUS", focus, 1);
    }

    public void Dispose()
    {
        _canon.Dispose();
        Body(card: "ok", focus: "ok");
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Lists_the_body_and_captures_a_turned_mirrored_jpeg()
    {
        var list = _canon.ListDevices();
        var body = Assert.Single(list.Devices);
        Assert.Equal("canon:0", body.Id);
        Assert.Contains("EOS 2000D", body.Label);

        var path = Path.Combine(_dir, "shot.jpg");
        var result = await _canon.CaptureAsync(path, mirror: true, rotationDeg: 90);

        Assert.True(result.Ok, result.Error);
        Assert.Equal((800, 1200), (result.Width, result.Height));
        Assert.Equal(1, _canon.ShotsFired);
        // The body's frame grows red to the right and green downwards: turned a quarter clockwise
        // then mirrored, its black corner lands top left and its red corner bottom left.
        using var image = Image.Load<Rgb24>(path);
        Assert.True(image[5, 5].R < 40 && image[5, 5].G < 40);
        Assert.True(image[5, 1194].R > 200 && image[5, 1194].G < 40);
    }

    [Fact]
    public async Task Live_view_gives_successive_frames()
    {
        Assert.True(_canon.EnsureLiveView(out var error), error);

        var first = await _canon.NextLiveFrameAsync(0, TimeSpan.FromSeconds(15), CancellationToken.None);
        Assert.NotNull(first);
        var second = await _canon.NextLiveFrameAsync(first.Value.Sequence, TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.NotNull(second);

        Assert.True(second.Value.Sequence > first.Value.Sequence);
        Assert.NotEqual(first.Value.Data, second.Value.Data);
        Assert.Equal(480, Image.Identify(second.Value.Data).Width);
        _canon.StopLiveView();
    }

    [Theory]
    [InlineData("ok", true)]
    [InlineData("fail", false)]
    public async Task Prefocus_reports_the_focus_the_body_found(string focus, bool expected)
    {
        Body(card: "ok", focus: focus);
        Assert.True(_canon.EnsureLiveView(out _));
        Assert.NotNull(await _canon.NextLiveFrameAsync(0, TimeSpan.FromSeconds(15), CancellationToken.None));

        Assert.Equal(expected, await _canon.PrefocusAsync());
    }

    [Fact]
    public async Task Exposure_and_probe_read_the_body()
    {
        var exposure = await _canon.ReadExposureAsync();

        Assert.NotNull(exposure);
        Assert.Equal(("Canon", "manual", "single", "ok"), (exposure.Brand, exposure.Mode, exposure.Focus, exposure.Card));
        Assert.Equal(1 / 64d, exposure.ShutterSeconds);
        var probe = await _canon.ProbeAsync();
        Assert.True(probe.Ok, probe.Error);
        Assert.True(probe.DefaultsApplied);
    }

    [Theory]
    [InlineData("missing", "card_missing", "Pas de carte SD")]
    [InlineData("locked", "card_locked", "verrouillée")]
    [InlineData("full", "card_full", "pleine")]
    public async Task A_card_the_body_refuses_is_reported_and_stops_the_capture(string card, string code, string words)
    {
        Body(card: card, focus: "ok");

        Assert.Equal(card, (await _canon.ReadExposureAsync())?.Card);
        var result = await _canon.CaptureAsync(Path.Combine(_dir, "shot.jpg"));

        Assert.False(result.Ok);
        Assert.Equal(code, result.Code);
        Assert.Contains(words, result.Error);
        Assert.Equal(0, _canon.ShotsFired);
    }
}

/// <summary>Run by ./test.sh apart, without the stand-in SDK on the library path.</summary>
[Trait("Category", "WithoutCanonSdk")]
public sealed class CanonWithoutSdkTests
{
    [Fact]
    public async Task Probe_reports_the_missing_module()
    {
        using var canon = new CanonEdsCameraService(NullLogger<CanonEdsCameraService>.Instance);

        var probe = await canon.ProbeAsync();

        Assert.False(canon.SdkAvailable);
        Assert.False(probe.Ok);
        Assert.Equal("camera_disconnected", probe.Code);
        Assert.Contains("Module Canon introuvable", probe.Error);
    }
}
