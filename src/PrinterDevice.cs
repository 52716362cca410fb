/*
 * Describes a printer and maps it to a PrinterCandidate, with the transport set to "local" when
 * none is given.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quabetro.Hardware.Services;

public sealed record PrinterDevice(
    string Name,
    bool IsDefault,
    string? Status = null,
    bool Offline = false,
    string? Transport = null)
{
    /// <summary>
    /// Excluded from JSON, and rebuilt from the record's own values on each access.
    /// </summary>
    [JsonIgnore]
    public PrinterCandidate Candidate => new(Name, IsDefault, Offline, Transport ?? "local");
}
