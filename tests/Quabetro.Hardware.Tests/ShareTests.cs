/*
 * Exercises the share feature end to end. Each test starts the share on the loopback address
 * through the service's HTTP API, publishes sessions of HTML plus photos through the host, then
 * reads them back as a guest through a second client aimed at the port the start call reported.
 * Status, publish and purge go through the host, while the guest only requests token paths.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Quabetro.Hardware.Tests;

public class ShareTests
{
    /// <summary>The service with its share started on 127.0.0.1, and a guest's client on the share.</summary>
    sealed record Share(ServiceHost Host, HttpClient Guest) : IDisposable
    {
        public void Dispose()
        {
            Guest.Dispose();
            Host.Dispose();
        }
    }

    /// <summary>
    /// Fails the test unless start returns 200. The guest's base address ends in a slash so
    /// relative paths such as "tok1/" resolve under the share root.
    /// </summary>
    static async Task<Share> Started()
    {
        var host = new ServiceHost();
        var (status, started) = await host.Post("/api/share/start", new { ip = "127.0.0.1" });
        Assert.Equal(200, status);
        return new Share(host, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{started.GetProperty("port").GetInt32()}/") });
    }

    /// <summary>
    /// Builds a publish body whose HTML contains the session id, so a test can recognise the served
    /// page, and whose img tag names the first file. With no files, FirstOrDefault gives a default
    /// tuple, so src is empty. The "o" format writes the expiry as a round-trip ISO 8601 string.
    /// </summary>
    static object Session(string token, string session, DateTimeOffset expires, params (string Name, byte[] Bytes)[] files) => new
    {
        token, sessionId = session, expiresAt = expires.ToString("o"),
        html = $"<html><body>{session}<img src=\"{files.FirstOrDefault().Name}\"></body></html>",
        files = files.Select(f => new { name = f.Name, dataBase64 = Convert.ToBase64String(f.Bytes) }).ToArray(),
    };

    [Fact]
    public async Task Share_starts_and_reports_its_status()
    {
        using var share = await Started();
        var (host, guest) = share;
        var (_, status) = await host.Get("/api/share");
        Assert.True(status.GetProperty("running").GetBoolean());
        Assert.Equal("127.0.0.1", status.GetProperty("ip").GetString());
        var (_, health) = await host.Get("/api/health");
        Assert.True(health.GetProperty("share").GetProperty("running").GetBoolean());
        var (_, addresses) = await host.Get("/api/share/addresses");
        // The loopback address the share runs on is not among the listed addresses.
        Assert.DoesNotContain(addresses.EnumerateArray(), a => a.GetProperty("ip").GetString() == "127.0.0.1");
        // An unparsable IP is refused with 409, and the error starts with "Partage impossible".
        var (refused, failed) = await host.Post("/api/share/start", new { ip = "pas une adresse" });
        Assert.Equal(409, refused);
        Assert.StartsWith("Partage impossible", failed.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Guests_fetch_the_published_page_and_photos()
    {
        using var share = await Started();
        var (host, guest) = share;
        var a = File.ReadAllBytes(host.Jpeg("a.jpg", 300, 200, new Rgb24(200, 0, 0)));
        var b = File.ReadAllBytes(host.Jpeg("b.jpg", 200, 300, new Rgb24(0, 0, 200)));
        var (status, entry) = await host.Post("/api/share/publish", Session("tok1", "mariage", DateTimeOffset.UtcNow.AddHours(1), ("a.jpg", a), ("b.jpg", b)));
        Assert.Equal(200, status);
        // Both files sent, a.jpg and b.jpg, come back in the entry's file list.
        Assert.Equal(2, entry.GetProperty("files").GetArrayLength());

        var page = await guest.GetAsync("tok1/");
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Contains("mariage", await page.Content.ReadAsStringAsync());
        var photo = await guest.GetAsync("tok1/b.jpg");
        Assert.Equal("image/jpeg", photo.Content.Headers.ContentType!.MediaType);
        // The photo must come back byte for byte as published.
        Assert.Equal(b, await photo.Content.ReadAsByteArrayAsync());
        Assert.Equal(a, await guest.GetByteArrayAsync("tok1/a.jpg"));

        // A token containing "../" is rejected with 400.
        var (bad, _) = await host.Post("/api/share/publish", Session("../x", "s", DateTimeOffset.UtcNow.AddHours(1)));
        Assert.Equal(400, bad);
    }

    [Fact]
    public async Task Unknown_tokens_files_and_expired_sessions_are_not_served()
    {
        using var share = await Started();
        var (host, guest) = share;
        var a = File.ReadAllBytes(host.Jpeg("a.jpg", 30, 20, new Rgb24(0, 0, 0)));
        // This session expired a minute ago, so its photo must get 404 even though the same bytes
        // are published under "new".
        await host.Post("/api/share/publish", Session("old", "s1", DateTimeOffset.UtcNow.AddMinutes(-1), ("a.jpg", a)));
        await host.Post("/api/share/publish", Session("new", "s2", DateTimeOffset.UtcNow.AddHours(1), ("a.jpg", a)));
        Assert.Equal(404, (int)(await guest.GetAsync("old/a.jpg")).StatusCode);
        Assert.Equal(404, (int)(await guest.GetAsync("inconnu/")).StatusCode);
        Assert.Equal(404, (int)(await guest.GetAsync("new/absent.jpg")).StatusCode);
        // A name that was not published, entry.json included, gets 404 under a valid token.
        Assert.Equal(404, (int)(await guest.GetAsync("new/entry.json")).StatusCode);
        var (_, status) = await host.Get("/api/share");
        // Only the unexpired session counts toward published, so the count is 1 of the 2 posted.
        Assert.Equal(1, status.GetProperty("published").GetInt32());
    }

    [Fact]
    public async Task Purge_by_session_then_all_empties_the_share()
    {
        using var share = await Started();
        var (host, guest) = share;
        var a = File.ReadAllBytes(host.Jpeg("a.jpg", 30, 20, new Rgb24(0, 0, 0)));
        foreach (var (token, session) in new[] { ("t1", "s1"), ("t2", "s1"), ("t3", "s2") })
            await host.Post("/api/share/publish", Session(token, session, DateTimeOffset.UtcNow.AddHours(1), ("a.jpg", a)));

        // Purging session s1 removes tokens t1 and t2, so purged is 2 and t3 still serves.
        var (_, bySession) = await host.Post("/api/share/purge", new { sessionId = "s1" });
        Assert.Equal(2, bySession.GetProperty("purged").GetInt32());
        Assert.Equal(404, (int)(await guest.GetAsync("t1/")).StatusCode);
        Assert.Equal(200, (int)(await guest.GetAsync("t3/")).StatusCode);
        // Purging all removes the one remaining token, t3, and leaves no directories under
        // data/share.
        var (_, all) = await host.Post("/api/share/purge", new { all = true });
        Assert.Equal(1, all.GetProperty("purged").GetInt32());
        Assert.Empty(Directory.GetDirectories(host.PathOf("data/share")));
    }
}
