/*
 * Starts the web service in-process for each test, with a fresh temporary directory and a
 * controlled environment. It also offers JSON GET and POST helpers and a JPEG writer. Environment
 * variables are process-wide, so test parallelisation is turned off at assembly level: two hosts
 * built at once would overwrite each other's settings.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quabetro.Hardware.Tests;

/// <summary>The service started in-process through its own Program, with its settings in the environment.</summary>
public sealed class ServiceHost : IDisposable
{
    /// <summary>
    /// Cleared before each host starts, so one test's settings never leak into the next; a test
    /// gets only what it passes to the constructor.
    /// </summary>
    static readonly string[] Settings =
        ["HARDWARE_STUB", "HARDWARE_PAYMENT", "HARDWARE_PAYMENT_PORT", "HARDWARE_CAMERA_DEVICE", "HARDWARE_PRINTER", "HARDWARE_WPD_STANDIN", "WPD_STUB_SONY_REMOTE"];

    readonly WebApplicationFactory<Program> _factory;
    public HttpClient Client { get; }
    public string Dir { get; }

    public ServiceHost(params (string Name, string Value)[] env)
    {
        Dir = Directory.CreateTempSubdirectory("hw-test-").FullName;
        foreach (var name in Settings) Environment.SetEnvironmentVariable(name, null);
        // Data goes under the temp directory, which tests reach through PathOf("data/...").
        Environment.SetEnvironmentVariable("HARDWARE_DATA_DIR", Path.Combine(Dir, "data"));
        // Applied last, so a setting passed by the test, including HARDWARE_DATA_DIR, wins over
        // the defaults above.
        foreach (var (name, value) in env) Environment.SetEnvironmentVariable(name, value);
        // The variables are all set before the factory is created, so they are in place when
        // CreateClient starts the host.
        _factory = new WebApplicationFactory<Program>();
        Client = _factory.CreateClient();
    }

    public string PathOf(string name) => Path.Combine(Dir, name);

    public async Task<(int Status, JsonElement Body)> Get(string url)
    {
        var response = await Client.GetAsync(url);
        return ((int)response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    public async Task<(int Status, JsonElement Body)> Post(string url, object? body = null)
    {
        // A null body is sent as an empty JSON object.
        var response = await Client.PostAsJsonAsync(url, body ?? new { });
        return ((int)response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    /// <summary>A real JPEG of the given size, filled with one colour.</summary>
    public string Jpeg(string name, int width, int height, Rgb24 colour)
    {
        var path = PathOf(name);
        using var image = new Image<Rgb24>(width, height, colour);
        image.SaveAsJpeg(path);
        return path;
    }

    public void Dispose()
    {
        Client.Dispose();
        _factory.Dispose();
        // Failures to delete are ignored, so a file still held open cannot fail the test at
        // dispose.
        try { Directory.Delete(Dir, recursive: true); } catch { }
    }
}
