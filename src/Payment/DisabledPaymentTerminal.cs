/*
 * Implements the payment terminal contract for a station without a terminal: status is always
 * "off", every charge request fails with the stable code "off", and charge lookup, cancel and
 * completion return null because no charge ever exists.
 */
using Quabetro.Hardware.Services.Payment;

namespace Quabetro.Hardware.Services.Payment;

/// <summary>Backend absent : un poste sans terminal refuse tout encaissement et le dit.</summary>
public sealed class DisabledPaymentTerminal : IPaymentTerminal
{
    /// <summary>
    /// Built anew on each read, with Port and Firmware left null since no serial port is ever
    /// searched.
    /// </summary>
    private static TerminalStatus Off => new("off", "off", null, null, "Terminal de paiement désactivé sur ce poste.");

    public string Backend => "off";

    public TerminalStatus GetStatus() => Off;
    public TerminalStatus Reconnect() => Off;

    public TerminalChargeResult StartCharge(int amountCents, string reference) =>
        TerminalChargeResult.Fail("off", "Terminal de paiement désactivé sur ce poste.");

    public TerminalCharge? GetCharge(string chargeId) => null;
    public TerminalCharge? Cancel(string chargeId) => null;
    public TerminalCharge? Complete(string chargeId, bool delivered) => null;
}
