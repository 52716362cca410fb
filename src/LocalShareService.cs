/*
 * Serves published session pages and their files over HTTP on a local IPv4 address until each one
 * expires. Publish checks the token and file names and decodes the uploads. It then rewrites
 * share/<token>/ with index.html, the files and entry.json, and records the entry in memory; the
 * constructor reloads those entry.json files at startup. Start replaces any running HttpListener
 * and launches a background loop that answers each request by looking the token up in the shared
 * entry dictionary. Listener fields change under _gate, while Publish, Purge and the request loop
 * share the concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Metadata of one published file as saved in entry.json; Size is the decoded byte count and
/// ContentType is derived from the extension.
/// </summary>
public sealed class LocalShareFile
{
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public string ContentType { get; set; } = string.Empty;
}

/// <summary>
/// Serialized to entry.json; Token is at once the dictionary key, the folder name and the first URL
/// segment.
/// </summary>
public sealed class LocalShareEntry
{
    public string Token { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public List<LocalShareFile> Files { get; set; } = new List<LocalShareFile>();
}

public sealed record LocalShareAddress(string Ip, string Interface);

public sealed record LocalShareHotspotStatus(bool Supported, bool? Active, string? Error);

public sealed record LocalShareStatus(
    bool Supported,
    bool Running,
    string? Ip,
    int? Port,
    string? Error,
    int Published,
    LocalShareHotspotStatus Hotspot,
    bool? FirewallRule);
/// <summary>
/// DataBase64 is decoded by Publish; a malformed value becomes an ArgumentException.
/// </summary>
public sealed record LocalShareFileUpload(string Name, string DataBase64);
public sealed record LocalSharePublishRequest(
    string Token,
    string SessionId,
    string ExpiresAt,
    string Html,
    List<LocalShareFileUpload> Files);
public sealed record LocalShareStartRequest(string? Ip, int? Port);
/// <summary>
/// All set to true removes everything; otherwise an entry goes if its token matches or a given
/// SessionId matches.
/// </summary>
public sealed record LocalSharePurgeRequest(string? Token, string? SessionId, bool? All);

/// <summary>
/// Partage local d'une séance : la page et les photos publiées sont servies aux téléphones des
/// invités sur l'adresse et le port du partage, jusqu'à leur expiration. Les séances publiées
/// sont gardées sous le dossier des données (share/&lt;jeton&gt;/) et survivent à un redémarrage.
/// </summary>
public sealed class LocalShareService : IDisposable
{
    private const string PageName = "index.html";
    private const string EntryName = "entry.json";

    private readonly string _root;
    private readonly ILogger<LocalShareService> _logger;
    /// <summary>
    /// Ordinal keys make tokens case-sensitive, so "Abc" and "abc" are distinct shares.
    /// </summary>
    private readonly ConcurrentDictionary<string, LocalShareEntry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards only the listener fields below; entries rely on the concurrent dictionary instead.
    /// </summary>
    private readonly object _gate = new();
    private System.Net.HttpListener? _listener;
    private string? _ip;
    private int? _port;
    /// <summary>
    /// Holds the message of the last failed start; a successful Start clears it, Stop does not.
    /// </summary>
    private string? _error;

    public LocalShareService(string dataDir, ILogger<LocalShareService> logger)
    {
        _root = Path.Combine(dataDir, "share");
        _logger = logger;
        Directory.CreateDirectory(_root);
        // Each share/<token>/entry.json is found; the key comes from the Token inside the JSON, so
        // a later file with the same token replaces an earlier one.
        foreach (var file in Directory.EnumerateFiles(_root, EntryName, SearchOption.AllDirectories))
        {
            try
            {
                if (JsonSerializer.Deserialize<LocalShareEntry>(File.ReadAllText(file)) is { } entry)
                    _entries[entry.Token] = entry;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[share] séance illisible ignorée {File} : {Error}", file, ex.Message);
            }
        }
    }

    /// <summary>Adresses IPv4 des interfaces réseau actives, boucle locale exclue.</summary>
    public IReadOnlyList<LocalShareAddress> Addresses()
    {
        var addresses = new List<LocalShareAddress>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down and loopback are skipped; the enumeration order decides
            // which address Start picks by default.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    addresses.Add(new LocalShareAddress(unicast.Address.ToString(), nic.Name));
        }
        return addresses;
    }

    public LocalShareStatus Status()
    {
        // Published counts only unexpired entries; the hotspot is always reported unsupported and
        // FirewallRule is always null.
        lock (_gate)
            return new LocalShareStatus(true, _listener != null, _ip, _port, _error, Live().Count(),
                new LocalShareHotspotStatus(false, null, null), null);
    }

    /// <summary>Démarre (ou redémarre) le partage ; sans adresse, la première de <see cref="Addresses"/>, sans port, un port libre.</summary>
    public LocalShareStatus Start(LocalShareStartRequest request)
    {
        lock (_gate)
        {
            // Stopping first releases the previous prefix; if the new start then fails, the
            // service stays stopped with _error set.
            Stop();
            try
            {
                var ip = string.IsNullOrWhiteSpace(request.Ip) ? Addresses().FirstOrDefault()?.Ip : request.Ip.Trim();
                // Host names and IPv6 addresses are rejected, and so is the case where no network
                // is up.
                if (ip is null || !System.Net.IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                    throw new InvalidOperationException("Adresse du partage introuvable : aucun réseau local.");
                // The probed port is released before listener.Start, so a failure there is caught
                // and reported through _error.
                var port = request.Port ?? FreePort(address);
                var listener = new System.Net.HttpListener();
                listener.Prefixes.Add($"http://{ip}:{port}/");
                listener.Start();
                (_listener, _ip, _port, _error) = (listener, ip, port, null);
                // The loop runs detached and ends once Close stops the listener.
                _ = Task.Run(() => Serve(listener));
                _logger.LogInformation("[share] partage ouvert sur http://{Ip}:{Port}/", ip, port);
            }
            catch (Exception ex)
            {
                _error = "Partage impossible à démarrer : " + ex.Message;
                _logger.LogWarning("[share] {Error}", _error);
            }
        }
        return Status();
    }

    /// <summary>Publie une séance : la page et ses fichiers, servis sous /&lt;jeton&gt;/ jusqu'à l'expiration.</summary>
    public LocalShareEntry Publish(LocalSharePublishRequest request)
    {
        // The token must be one safe path segment because it names the folder and the URL prefix.
        var token = Segment(request.Token) ?? throw new ArgumentException("Jeton de partage invalide.");
        // A string without an offset is read as UTC.
        if (!DateTimeOffset.TryParse(request.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var expiresAt))
            throw new ArgumentException("Date d'expiration illisible : " + request.ExpiresAt);
        var entry = new LocalShareEntry { Token = token, SessionId = request.SessionId, ExpiresAt = expiresAt };
        var files = new List<(string Name, byte[] Bytes)>();
        foreach (var upload in request.Files ?? [])
        {
            var name = Segment(upload.Name);
            // index.html and entry.json are refused so an upload cannot overwrite the page or the
            // metadata.
            if (name is null || name == PageName || name == EntryName)
                throw new ArgumentException("Nom de fichier invalide : " + upload.Name);
            // Every upload is decoded before the disk is touched, so a bad one aborts the whole
            // publication without changing the folder.
            try { files.Add((name, Convert.FromBase64String(upload.DataBase64))); }
            catch (FormatException) { throw new ArgumentException("Fichier illisible (base64) : " + name); }
            // files[^1] is the tuple just added, giving the decoded length.
            entry.Files.Add(new LocalShareFile { Name = name, Size = files[^1].Bytes.Length, ContentType = ContentType(name) });
        }

        var folder = Path.Combine(_root, token);
        // Republishing a token discards its earlier folder, including files no longer listed.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, PageName), request.Html ?? "");
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        File.WriteAllText(Path.Combine(folder, EntryName), JsonSerializer.Serialize(entry));
        // The memory entry is swapped in only after every file and entry.json are written.
        _entries[token] = entry;
        _logger.LogInformation("[share] séance {Session} publiée ({Count} fichiers) jusqu'à {Expires}", entry.SessionId, entry.Files.Count, expiresAt);
        return entry;
    }

    /// <summary>Retire les séances du jeton, de la séance, ou toutes ; rend le nombre retiré.</summary>
    public int Purge(LocalSharePurgeRequest request)
    {
        var removed = 0;
        // A snapshot lets Remove change the dictionary during the loop.
        foreach (var entry in _entries.Values.ToList())
        {
            // Example: {Token: null, SessionId: "s1"} removes every entry of session "s1" whatever
            // its token.
            if (request.All != true && entry.Token != request.Token && (request.SessionId is null || entry.SessionId != request.SessionId))
                continue;
            // Expired entries are removed here too; nothing else deletes them.
            Remove(entry);
            removed++;
        }
        _logger.LogInformation("[share] {Count} séance(s) retirée(s)", removed);
        return removed;
    }

    public void Dispose()
    {
        lock (_gate) Stop();
    }

    /// <summary>
    /// Expiry is compared with the current UTC time on each enumeration.
    /// </summary>
    private IEnumerable<LocalShareEntry> Live() => _entries.Values.Where(e => e.ExpiresAt > DateTimeOffset.UtcNow);

    private void Remove(LocalShareEntry entry)
    {
        _entries.TryRemove(entry.Token, out _);
        // A folder already gone is ignored; other IO errors reach the caller after the entry has
        // left memory.
        try { Directory.Delete(Path.Combine(_root, entry.Token), recursive: true); }
        catch (DirectoryNotFoundException) { }
    }

    private void Stop()
    {
        // Closing makes the pending GetContextAsync throw, which ends Serve.
        _listener?.Close();
        (_listener, _ip, _port) = (null, null, null);
    }

    private static int FreePort(System.Net.IPAddress address)
    {
        // Port 0 lets the system choose a free port.
        var probe = new TcpListener(address, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve(System.Net.HttpListener listener)
    {
        // Requests are answered one at a time: the next context is accepted only after Answer
        // finishes.
        while (listener.IsListening)
        {
            System.Net.HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The finally closes the response even after the early 404 and redirect returns, which
            // sends them.
            try { await Answer(context); }
            catch (Exception ex) { _logger.LogDebug(ex, "[share] réponse interrompue"); }
            finally { context.Response.Close(); }
        }
    }

    /// <summary>GET /&lt;jeton&gt;/ : la page ; GET /&lt;jeton&gt;/&lt;fichier&gt; : un fichier publié.</summary>
    private async Task Answer(System.Net.HttpListenerContext context)
    {
        var response = context.Response;
        var path = context.Request.Url?.AbsolutePath ?? "/";
        // At most two parts: "/abc/x/y" gives "abc" and "x/y", and the first part is unescaped as
        // the token.
        var parts = path.Trim('/').Split('/', 2);
        // An expired entry gets the same 404 as an unknown token.
        if (!_entries.TryGetValue(Uri.UnescapeDataString(parts[0]), out var entry) || entry.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            response.StatusCode = 404;
            return;
        }
        // "/abc" is redirected to "/abc/" so that relative links in the page resolve under the
        // token.
        if (parts.Length == 1 && !path.EndsWith('/'))
        {
            response.Redirect(path + "/");
            return;
        }
        // "/abc/" trims to the single part "abc", so the page is served.
        var name = parts.Length == 1 || parts[1].Length == 0 ? PageName : Uri.UnescapeDataString(parts[1]);
        // Only names listed in the entry are served; "x/y" or entry.json are not listed and get
        // 404.
        var file = name == PageName ? null : entry.Files.FirstOrDefault(f => f.Name == name);
        if (name != PageName && file is null)
        {
            response.StatusCode = 404;
            return;
        }
        var bytes = await File.ReadAllBytesAsync(Path.Combine(_root, entry.Token, name));
        // The page, which has no file record, is served as UTF-8 HTML.
        response.ContentType = file?.ContentType ?? "text/html; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>Un seul segment de chemin, sans séparateur ni nom réservé, ou null.</summary>
    private static string? Segment(string? raw)
    {
        var value = raw?.Trim();
        // Example: " photo.jpg " becomes "photo.jpg", while "a/b", "..", "C:x" and empty input
        // give null.
        if (string.IsNullOrEmpty(value) || value is "." or ".." || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || value.Contains('/') || value.Contains('\\') || value.Contains(':'))
            return null;
        return value;
    }

    /// <summary>
    /// The extension is lowered first, so "IMG.JPG" maps to image/jpeg; unknown extensions fall
    /// back to a generic binary type.
    /// </summary>
    private static string ContentType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".html" or ".htm" => "text/html; charset=utf-8",
        _ => "application/octet-stream",
    };
}
