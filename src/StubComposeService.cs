/*
 * Simulates image composition. It writes a fixed 1×1 JPEG to the output path and a JSON sidecar at
 * that path plus ".json", recording how many raw paths were passed. It returns a success result
 * with fixed 1800×1200 dimensions, or a failure carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quabetro.Hardware.Models;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Stub déterministe : écrit l'image fusionnée + un sidecar du
/// rendu d'intention pour que la logique du service DB soit testable sans
/// canvas réel.
/// </summary>
public sealed class StubComposeService : IComposeService
{
    /// <summary>
    /// Base64 d'un JPEG valide (1×1) : ImageSharp rejetterait un fichier vide
    /// ou tronqué.
    /// </summary>
    private static readonly byte[] MinimalJpeg = Convert.FromBase64String(
        "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCAABAAEDASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAn/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAAAAX/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIQAxAAAAGfAP/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAQUCf//EABQRAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQMBAT8Bf//EABQRAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQIBAT8Bf//EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEABj8Cf//EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAT8hf//Z");

    public async Task<ComposeResult> ComposeAsync(
        string outPath,
        object? template = null,
        IReadOnlyList<string>? rawPaths = null,
        bool watermark = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(outPath);
            // A null or empty directory, as for a bare file name, skips creation and writes
            // relative to the working directory.
            if (!string.IsNullOrEmpty(dir))
                System.IO.Directory.CreateDirectory(dir);
            await System.IO.File.WriteAllBytesAsync(outPath, MinimalJpeg, cancellationToken);
            // A null list records rawCount 0, the same as an empty one.
            await System.IO.File.WriteAllTextAsync(
                outPath + ".json",
                $"{{\"label\":\"stub-compose\",\"rawCount\":{rawPaths?.Count ?? 0},\"createdAt\":\"{DateTime.UtcNow:o}\"}}",
                cancellationToken);
            // The 1800×1200 size is constant and does not describe the 1×1 file on disk.
            return new ComposeResult(true, outPath, 1800, 1200);
        }
        catch (Exception ex)
        {
            // Cancellation and I/O errors alike are caught here and returned as a failed result
            // rather than thrown.
            return new ComposeResult(false, Error: ex.Message);
        }
    }
}
