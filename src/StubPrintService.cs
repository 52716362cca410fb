using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Quabetro.Hardware.Models;
using Microsoft.Extensions.Logging;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Stub pour tests / CI / dev sans CUPS. Journalise chaque
/// intention d'impression et retourne un succès déterministe. Aucun fichier
/// n'est écrit autre que par l'appelant — l'image fournie reste intouchée.
/// </summary>
public sealed class StubPrintService : IPrintService
{
    private readonly ILogger<StubPrintService> _logger;

    public StubPrintService(ILogger<StubPrintService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Stub Print : journalise l'intention d'impression
    /// (copies, paper, layout) et retourne un succès déterministe.
    /// </summary>
    public Task<PrintResult> PrintAsync(
        string imagePath,
        int copies,
        string? printer = null,
        PrintAlignment? alignment = null,
        PrintMedia? media = null,
        CancellationToken cancellationToken = default)
    {
        // Each call gets a new GUID, so job ids differ even for identical requests.
        var jobId = Guid.NewGuid().ToString();
        _logger.LogInformation(
            "[print stub] job={JobId} copies={Copies} printer={Printer} paper={Paper} layout={Layout} align={Align} path={Path}",
            jobId,
            copies,
            printer ?? "(default)",
            media?.Paper ?? "-",
            media?.Layout ?? "-",
            (alignment ?? PrintAlignment.Identity).ToString(),
            imagePath);
        // With no printer given, the display name and the id fall back to different labels
        // ("Imprimante stub" and "stub").
        return Task.FromResult(new PrintResult(
            true, jobId, null,
            printer ?? "Imprimante stub",
            printer ?? "stub"));
    }

    public PrinterList ListPrinters()
    {
        var name = Environment.GetEnvironmentVariable("HARDWARE_PRINTER")?.Trim();
        // The name from the environment is the only printer listed and is always the selected one;
        // a blank value gives the fixed stub name.
        var resolved = string.IsNullOrWhiteSpace(name) ? "Imprimante stub" : name!;
        return new PrinterList(
            true,
            new[] { new PrinterDevice(resolved, true, "stub") },
            resolved,
            "Service en mode stub — aucune imprimante système énumérée.");
    }

    public PrinterDiagnosis Diagnose(string printer, IReadOnlyList<PrintMedia> media)
        => PrinterFacts.Unavailable(printer ?? ListPrinters().Selected);

    public PrintQueueClearResult ClearQueue(string printer)
        => new(true, 0, 0);

    /// <summary>
    /// Stub Print : État temps réel simulé idle (boutons grisés). Les tests d'intégration backend
    /// (WebApplicationFactory) utilisent cette valeur pour couvrir le contrat.
    /// </summary>
    public PrinterLiveState LiveState(string printer)
        => PrinterFacts.SimulatedLiveState(printer ?? ListPrinters().Selected);
}
