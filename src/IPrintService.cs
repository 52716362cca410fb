/*
 * Printing contract: send an image with a copy count and an optional printer, alignment and media;
 * per printer, list, diagnose against media, clear the queue and read live state.
 */
namespace Quabetro.Hardware.Services;

public interface IPrintService
{
    Task<PrintResult> PrintAsync(string imagePath, int copies, string? printer = null, PrintAlignment? alignment = null, PrintMedia? media = null, CancellationToken cancellationToken = default);
    PrinterList ListPrinters();
    PrinterDiagnosis Diagnose(string printer, IReadOnlyList<PrintMedia> media);
    PrintQueueClearResult ClearQueue(string printer);
    PrinterLiveState LiveState(string printer);
}
