namespace Quabetro.Hardware.Services;

public interface IComposeService
{
    /// <summary>
    /// Composes a sheet at outPath; failures come back as a result with Error set rather than as
    /// exceptions.
    /// </summary>
    Task<ComposeResult> ComposeAsync(string outPath, object? template = null, IReadOnlyList<string>? rawPaths = null, bool watermark = false, CancellationToken cancellationToken = default);
}

public sealed record ComposeResult(bool Ok, string? Path = null, int? Width = null, int? Height = null, string? Error = null);
