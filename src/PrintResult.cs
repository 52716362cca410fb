/*
 * Outcome of a print request, with the job id, error, printer and model when known.
 */
namespace Quabetro.Hardware.Services;

public sealed record PrintResult(bool Ok, string? JobId = null, string? Error = null, string? Printer = null, string? Model = null);
