/*
 * Builds one image at outPath from an optional template, raw photo paths and a watermark flag.
 */
namespace Quabetro.Hardware.Services;

public interface IComposeService
{
    Task<ComposeResult> ComposeAsync(string outPath, object? template = null, IReadOnlyList<string>? rawPaths = null, bool watermark = false, CancellationToken cancellationToken = default);
}
