using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Quabetro.Hardware.Services;

public sealed class LocalShareFile
{
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public string ContentType { get; set; } = string.Empty;
}

public sealed class LocalShareEntry
{
    public string Token { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a new entry can be enumerated or appended to
    /// without a null check.
    /// </summary>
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
public sealed record LocalShareFileUpload(string Name, string DataBase64);
/// <summary>
/// ExpiresAt arrives here as text, unlike the DateTimeOffset on LocalShareEntry, so it must be
/// converted before an entry is built. File contents travel as base64 strings.
/// </summary>
public sealed record LocalSharePublishRequest(
    string Token,
    string SessionId,
    string ExpiresAt,
    string Html,
    List<LocalShareFileUpload> Files);
public sealed record LocalShareStartRequest(string? Ip, int? Port);
/// <summary>
/// Every field is optional, so a request may carry any combination of token, session and the all
/// flag.
/// </summary>
public sealed record LocalSharePurgeRequest(string? Token, string? SessionId, bool? All);
