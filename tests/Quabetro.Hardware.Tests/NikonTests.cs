using Microsoft.Extensions.Logging.Abstractions;
using Quabetro.Hardware.Services;

namespace Quabetro.Hardware.Tests;

/// <summary>The Nikon body through NikonPtpCameraService and the WPD stand-in of stubs/wpd.</summary>
public sealed class NikonTests : IDisposable
{
    public static readonly string StandIn = Path.Combine(AppContext.BaseDirectory, "Quabetro.Hardware.WpdStandIn.dll");

    readonly string _dir = Directory.CreateTempSubdirectory("hw-nikon-").FullName;
    NikonPtpCameraService? _nikon;

    NikonPtpCameraService Start(string? standIn = null)
    {
        Environment.SetEnvironmentVariable("HARDWARE_WPD_STANDIN", standIn ?? StandIn);
        return _nikon = new NikonPtpCameraService(NullLogger<NikonPtpCameraService>.Instance);
    }

    public void Dispose()
    {
        _nikon?.Dispose();
        foreach (var name in new[] { "HARDWARE_WPD_STANDIN", "WPD_STUB_BUSY", "WPD_STUB_UNPLUGGED" })
            Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task A_busy_body_is_asked_again()
    {
        var nikon = Start();
        // Busy is set after Start and the capture must still succeed, so the service has to ask
        // the body again rather than fail.
        Environment.SetEnvironmentVariable("WPD_STUB_BUSY", "3");

        var result = await nikon.CaptureAsync(Path.Combine(_dir, "shot.jpg"));

        Assert.True(result.Ok, result.Error);
    }

    [Fact]
    public async Task A_body_unplugged_after_listing_is_reported_disconnected()
    {
        var nikon = Start();
        Assert.Single(nikon.ListDevices().Devices);
        Environment.SetEnvironmentVariable("WPD_STUB_UNPLUGGED", "1");

        var result = await nikon.CaptureAsync(Path.Combine(_dir, "shot.jpg"));

        Assert.Equal("camera_disconnected", result.Code);
        Assert.Contains("débranché", result.Error);
        Assert.Equal(0, nikon.ShotsFired);
    }

    [Fact]
    public void A_body_missed_by_one_listing_is_still_remembered()
    {
        var nikon = Start();
        Assert.Single(nikon.ListDevices().Devices);
        Environment.SetEnvironmentVariable("WPD_STUB_UNPLUGGED", "1");
        Assert.Empty(nikon.ListDevices().Devices);
        Environment.SetEnvironmentVariable("WPD_STUB_UNPLUGGED", null);

        // The empty listing in between didn't drop the body: without a refresh, the remembered
        // list still holds it.
        Assert.Single(nikon.ListDevices(refresh: false).Devices);
    }

    [Fact]
    public async Task Without_windows_portable_devices_the_module_says_so()
    {
        var nikon = Start(standIn: "");

        Assert.Contains("(WPD) indisponible", nikon.ListDevices().Error);
        Assert.Equal("camera_not_found", (await nikon.CaptureAsync(Path.Combine(_dir, "shot.jpg"))).Code);
    }
}
