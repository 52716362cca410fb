namespace Quabetro.Hardware.Services;

/// <summary>
/// Diagnostic d'une imprimante pour l'écran d'admin. Ok vaut vrai dès que le diagnostic a pu être
/// dressé ; Installed, Offline et Errors disent l'état de la file.
/// </summary>
public sealed record PrinterDiagnosis(
    bool Ok,
    string? Printer,
    bool Installed,
    bool Offline,
    string? Transport,
    string? Port,
    PrinterDriverInfo? Driver,
    PrinterUsbInfo? Usb,
    IReadOnlyList<string>? Errors,
    PrinterQueueInfo? Queue,
    PrinterPaperInfo? Paper,
    string? Error);

/// <summary>État vivant de l'imprimante, pour la poll de santé.</summary>
public sealed record PrinterLiveState(
    bool Ok,
    string? Printer,
    bool Installed,
    bool Offline,
    IReadOnlyList<string>? Errors,
    PrinterQueueInfo? Queue,
    string? Error);

/// <summary>Lien USB de l'imprimante : position sur le bus (direct, hub, composite, unknown) et code de problème.</summary>
public sealed record PrinterUsbInfo(bool Present, string Position, string? Hub, string InstanceId, int? Problem);

public sealed record PrinterDriverInfo(string Name, string? Version, string? Released, string? Manufacturer);
