/*
 * Outcome of an image compose: success flag, output path, pixel size, or error message.
 */
namespace Quabetro.Hardware.Services;

public sealed record ComposeResult(bool Ok, string? Path = null, int? Width = null, int? Height = null, string? Error = null);
