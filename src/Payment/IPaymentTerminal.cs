using System;

namespace Quabetro.Hardware.Services.Payment;

/// <summary>État du terminal de paiement, tel que l'IHM le voit — y compris les problèmes,
/// qui sont l'information dont un opérateur a besoin pour ne pas perdre un client gratuitement.</summary>
public sealed record TerminalStatus(
    string Backend,     // "off" | "jofemar"
    string State,       // "off" | "searching" | "ready" | "busy" | "fault"
    string Port,        // port série utilisé — null tant qu'on ne l'a pas trouvé
    string Firmware,    // identité de la machine, quand on l'a lue
    string Message);    // phrase prête à afficher pour l'opérateur

/// <summary>Une demande multivente vue par le boîtier.</summary>
/// <remarks>Id est l'identifiant RendezVous (esborrador #8) — 128 bits, jamais un compteur,
/// parce que le terminal ne répond qu'à celui-ci et que l'IHM ne peut pas en deviner un.</remarks>
public sealed record TerminalCharge(
    string Id,
    int AmountCents,
    string Status,      // "pending" | "authorised" | "declined" | "completed" | "cancelled"
    DateTimeOffset CreatedAt,
    string Reference,   // la référence qui a été demandée à l'ouverture
    string? Message);

/// <summary>Résultat d'une demande d'encaissement.</summary>
public sealed record TerminalChargeResult(
    bool Ok,
    TerminalCharge? Charge,
    string? Code,       // ex. "busy", "unavailable" — stable, contrairement au message
    string? Error)
{
    /// <summary>
    /// Failure results never carry a charge, so callers must read Code (stable) rather than the
    /// message to decide what to do; Ok is always false here.
    /// </summary>
    public static TerminalChargeResult Fail(string code, string error) =>
        new(false, null, code, error);
}

/// <summary>
/// Abstraction sur le terminal de paiement — construite autour de ce qui existe réellement
/// (jofemar/qibixx), pas d'un vendeur plus confortable (esborrador #9).
///
/// Deux implémentations : <see cref="Jofemar.JofemarPaymentTerminal"/> et
/// <see cref="DisabledPaymentTerminal"/>. Un poste sans terminal tourne, et rend cette
/// information visible plutôt que de sembler cassé.
/// </summary>
public interface IPaymentTerminal
{
    /// <summary>Identifier du backend — exposé dans <c>/about</c>.</summary>
    string Backend { get; }

    /// <summary>État courant — instantané, sans attendre le boîtier.</summary>
    TerminalStatus GetStatus();

    /// <summary>Relance la recherche du port et la vérification du boîtier.</summary>
    TerminalStatus Reconnect();

    /// <summary>
    /// Ouvre une charge de <paramref name="amountCents"/> centimes — <b>non bloquant</b> :
    /// rend la main tout de suite (<c>pending</c>) à l'IHM, qui suit la suite par
    /// <see cref="GetCharge"/>. Maximum une charge active à la fois : une deuxième demande
    /// pendant qu'un client paye répond <c>busy</c>, jamais une deuxième carte autorisée.
    /// </summary>
    TerminalChargeResult StartCharge(int amountCents, string reference);

    /// <summary>Suit une charge via la vérification périodique du protocole.</summary>
    TerminalCharge? GetCharge(string chargeId);

    /// <summary>Annule une charge encore en attente.</summary>
    TerminalCharge? Cancel(string chargeId);

    /// <summary>
    /// Clôture une charge <em>après</em> que l'IHM a dit si la sortie a eu lieu — l'IHM est
    /// le seul à le savoir (esborrador #9). <paramref name="delivered"/> fixe la compensation.
    /// </summary>
    TerminalCharge? Complete(string chargeId, bool delivered);
}
