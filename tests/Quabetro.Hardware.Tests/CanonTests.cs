using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging.Abstractions;
using Quabetro.Hardware.Services;

namespace Quabetro.Hardware.Tests;

/// <summary>The Canon body through CanonEdsCameraService and the stand-in SDK of stubs/edsdk.</summary>
public sealed class CanonTests : IDisposable
{
    /// <summary>
    /// libc's setenv is needed because .NET on Unix keeps the variables it sets in a managed copy
    /// that native getenv never sees; the import only resolves where libc exists.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetNativeEnv(string name, string value, int overwrite);

    readonly string _dir = Directory.CreateTempSubdirectory("hw-canon-").FullName;
    readonly CanonEdsCameraService _canon;

    public CanonTests()
    {
        // The native environment outlives each test, so both the constructor and Dispose reset
        // card and focus to ok.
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
    public async Task A_focus_failure_is_reported_by_prefocus()
    {
        Body(card: "ok", focus: "fail");
        Assert.True(_canon.EnsureLiveView(out _));
        Assert.NotNull(await _canon.NextLiveFrameAsync(0, TimeSpan.FromSeconds(15), CancellationToken.None));

        // With focus set to fail, live view and a first frame still succeed; only PrefocusAsync
        // reports the failure.
        Assert.False(await _canon.PrefocusAsync());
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
        // No shot is counted, so the refused card stops the capture before any shot is fired.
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
        // Without the SDK the probe reports camera_disconnected, with the message naming the
        // missing module.
        Assert.Equal("camera_disconnected", probe.Code);
        Assert.Contains("Module Canon introuvable", probe.Error);
    }
}
