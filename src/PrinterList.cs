namespace Quabetro.Hardware.Services;

/// <summary>The printers installed on the machine, with the selected one and any error.</summary>
public sealed record PrinterList(bool Ok, IReadOnlyList<PrinterDevice> Printers,
    string? Selected = null, string? Error = null);
