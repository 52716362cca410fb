namespace Quabetro.Hardware.Services.Payment;

/// <summary>
/// Closed set of bridge replies nested under one base so a switch on the type can cover every case;
/// records compare by value.
/// </summary>
public abstract record MdbMessage
{
    public sealed record FirmwareVersion(string Raw, Version Parsed) : MdbMessage;

    public sealed record Reset : MdbMessage;
    public sealed record Init : MdbMessage;
    public sealed record Idle : MdbMessage;
    public sealed record Vending : MdbMessage;
    public sealed record Credit : MdbMessage;
    /// <summary>
    /// A null AmountCents means the approval carried no amount.
    /// </summary>
    public sealed record Approved(int? AmountCents) : MdbMessage;
    public sealed record Declined : MdbMessage;
    public sealed record Error(string Message) : MdbMessage;
    public sealed record Unknown(string Raw) : MdbMessage;
}
