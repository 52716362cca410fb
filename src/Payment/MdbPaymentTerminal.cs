/*
 * Drives a card payment terminal over an MDB link. A one-second timer reopens the link when it has
 * no port, re-asks for the reader and expires stale charges. Lines from the link arrive through
 * OnLine, are parsed by MdbProtocol.Parse, and update both the terminal state string and the
 * latest open charge. Callers open a charge with StartCharge, poll it with GetCharge, and finish
 * it with Complete or Cancel; an approved charge blocks new ones until it is completed, reverted
 * or expired. The charge list, state, message and firmware are all guarded by _gate, which the
 * link callbacks, the timer tick and the public methods take. The timer starts on the first
 * GetStatus, Reconnect or StartCharge call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
namespace Quabetro.Hardware.Services.Payment;

/// <summary>
/// <c>IPaymentTerminal</c> piloté par un boîtier MDB.
///
/// Flux :
///  - <c>D,REQ,&lt;montant&gt;,&lt;produit&gt;</c> ouvre une demande ; sans carte présentée après
///    <see cref="ChargeTimeout"/>, la demande est annulée (<c>D,REQ,-1</c>).
///  - Résultat accordé = carte acceptée ; la séance doit ensuite être clôturée
///    (<see cref="Complete"/>) avant <see cref="CompleteTimeout"/>, sinon le paiement est annulé
///    (<c>D,END,-1</c>).
///  - Résultat refusé → refusé ou annulé côté carte.
///  - <c>d,ERR,…</c> → échec de la demande.
///  - Une acceptation hors demande ouverte est annulée aussitôt.
/// </summary>
public sealed class MdbPaymentTerminal : IPaymentTerminal, IDisposable
{
    /// <summary>Une demande ouverte sans carte présentée est annulée au-delà.</summary>
    public static readonly TimeSpan ChargeTimeout = TimeSpan.FromSeconds(90);

    /// <summary>Une acceptation attend la livraison ; au-delà, la séance est abandonnée et le
    /// paiement annulé côté boîtier (<c>D,END,-1</c>).</summary>
    public static readonly TimeSpan CompleteTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Demandes conservées ; les plus anciennes sont oubliées.</summary>
    private const int KeptCharges = 20;
    /// <summary>
    /// Minimum gap between Connect attempts made by the tick while the link has no port. OnFault
    /// and Reconnect reset _lastAttempt to MinValue, so the next tick retries at once.
    /// </summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(10);

    /// <summary>Délai entre deux <c>D,READER,1</c> sans terminal.</summary>
    private static readonly TimeSpan ReaderGrace = TimeSpan.FromSeconds(6);

    private readonly IMdbLink _link;
    private readonly ILogger _log;
    private readonly object _gate = new();
    /// <summary>
    /// Ordered oldest first. OnLine acts on the last open entry, and StartCharge trims the list by
    /// dropping index 0.
    /// </summary>
    private readonly List<ChargeSlot> _charges = [];
    private readonly System.Threading.Timer _tick;
    private bool _started;
    /// <summary>
    /// Values set in this class are "absent", "connecting", "no_reader", "ready" and "busy".
    /// StartCharge accepts a new charge only in "ready".
    /// </summary>
    private string _state = "absent";
    private string? _message;
    private DateTime _lastAttempt = DateTime.MinValue;
    private DateTime _readerAskedAt = DateTime.MinValue;
    private Version? _firmware;
    private string? _firmwareRaw;

    public MdbPaymentTerminal(IMdbLink link, string backend, ILogger<MdbPaymentTerminal> log)
    {
        _link = link;
        Backend = backend;
        _log = log;
        // The timer is created stopped, with an infinite due time and period; EnsureStarted arms
        // it.
        _tick = new System.Threading.Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public string Backend { get; }

    public TerminalStatus GetStatus()
    {
        EnsureStarted();
        lock (_gate) return Snapshot();
    }

    public TerminalStatus Reconnect()
    {
        lock (_gate)
        {
            // A charge that is open or awaiting closure keeps its link. The current snapshot is
            // returned with a note instead of closing the port.
            if (_charges.Any(c => c.Open || c.Status == "approved"))
                return Snapshot() with { Message = "Paiement en cours : la connexion sera vérifiée après." };
            _link.Close();
            _state = "connecting";
            _message = null;
            // MinValue makes a retry due immediately, so the tick tries again should this Connect
            // fail.
            _lastAttempt = DateTime.MinValue;
        }
        EnsureStarted();
        // Connect takes _gate only around its own state changes, so opening the port does not hold
        // the lock.
        Connect();
        lock (_gate) return Snapshot();
    }

    private TerminalStatus Snapshot() => new(Backend, _state, _link.PortName, _firmwareRaw, _message);

    private void EnsureStarted()
    {
        lock (_gate)
        {
            if (_started) return;
            _started = true;
            _state = "connecting";
        }
        // Only the caller that flipped _started reaches this line. It fires the first tick
        // immediately and then one every second.
        _tick.Change(TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    private void Tick()
    {
        try
        {
            bool retry;
            lock (_gate)
            {
                // The retry decision is made under the lock, but Connect runs after the lock is
                // released.
                retry = _link.PortName is null && DateTime.UtcNow - _lastAttempt >= RetryEvery;
                ExpireCharges();
                // While the box is open but no reader has reported, EnableReader is re-sent every
                // ReaderGrace. For example, if it was asked at t=0, it is sent again at the first
                // tick at or after t=6 s.
                if (_state == "no_reader" && DateTime.UtcNow - _readerAskedAt >= ReaderGrace)
                {
                    SendQuiet(MdbProtocol.EnableReader);
                    _readerAskedAt = DateTime.UtcNow;
                }
            }
            if (retry) Connect();
        }
        catch (Exception e)
        {
            // Exceptions are logged and swallowed, so the periodic timer keeps running.
            _log.LogWarning(e, "[payment] tick");
        }
    }

    private void Connect()
    {
        lock (_gate)
            _lastAttempt = DateTime.UtcNow;

        bool opened;
        try
        {
            // OnLine and OnFault are handed to the link as its line and fault handlers.
            opened = _link.TryOpen(OnLine, OnFault);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "[payment] ouverture du boîtier MDB");
            opened = false;
        }

        lock (_gate)
        {
            if (!opened)
            {
                _state = "absent";
                _message = "Aucun boîtier MDB trouvé (Qibixx MDB-USB). Vérifiez le câble USB et l'alimentation.";
                return;
            }

            // The port is open, but the state stays "no_reader" until an IDLE arrives. The
            // firmware version asked for here is what End later uses to pick its closing form.
            _state = "no_reader";
            _message = "Boîtier trouvé, en attente du terminal de paiement.";
            SendQuiet(MdbProtocol.Version);
            SendQuiet(MdbProtocol.EnableAlwaysIdle);
            SendQuiet(MdbProtocol.EnableReader);
            _readerAskedAt = DateTime.UtcNow;
        }
    }

    /// <summary>Le câble s'en va par cette porte-là : on ferme et on laisse le tick reconnecter.</summary>
    private void OnFault(Exception ex)
    {
        _log.LogWarning("[payment] liaison MDB perdue : {Message}", ex.Message);
        lock (_gate)
        {
            // Closing the link and resetting _lastAttempt lets the next tick reconnect. Open
            // charges fail, while approved ones are left for ExpireCharges to revert.
            _link.Close();
            _state = "absent";
            _message = "Boîtier MDB débranché.";
            foreach (var c in _charges.Where(c => c.Open))
            {
                c.Status = "failed";
                c.Message = "Terminal déconnecté pendant le paiement.";
            }
            _lastAttempt = DateTime.MinValue;
        }
    }

    private void OnLine(string line)
    {
        var msg = MdbProtocol.Parse(line);
        // Unknown lines are parsed but not logged.
        if (msg is not MdbMessage.Unknown)
            _log.LogInformation("[payment] ← {Line}", line);

        lock (_gate)
        {
            // Only the most recent open charge receives updates. StartCharge allows at most one
            // open or approved charge at a time.
            var open = _charges.LastOrDefault(c => c.Open);
            switch (msg)
            {
                case MdbMessage.FirmwareVersion fw:
                    _firmwareRaw = fw.Raw;
                    _firmware = fw.Parsed;
                    break;

                // Boîtier réinitialisé : on réactive le mode et la présence de lecteur.
                case MdbMessage.Reset:
                    _state = "no_reader";
                    SendQuiet(MdbProtocol.EnableAlwaysIdle);
                    SendQuiet(MdbProtocol.EnableReader);
                    _readerAskedAt = DateTime.UtcNow;
                    break;

                // Terminal absent ou redémarré : on (ré)arme la présence de lecteur.
                case MdbMessage.Init:
                    if (_state is "absent" or "connecting") _state = "no_reader";
                    SendQuiet(MdbProtocol.EnableReader);
                    _readerAskedAt = DateTime.UtcNow;
                    break;

                case MdbMessage.Idle:
                    // On n'efface jamais un résultat enregistré : un IDLE arrivé pendant qu'une
                    // demande est ouverte ou qu'une acceptation attend sa clôture laisse le
                    // terminal occupé.
                    _state = open is not null || _charges.Any(c => c.Status == "approved") ? "busy" : "ready";
                    _message = null;
                    break;

                case MdbMessage.Vending:
                    _state = "busy";
                    // "card" still counts as Open, so ChargeTimeout still applies to it.
                    if (open is not null) open.Status = "card";
                    break;

                case MdbMessage.Approved a:
                    if (open is null)
                    {
                        // Accepté hors demande ouverte : ce serait un cadeau → annulation immédiate.
                        _log.LogWarning("[payment] acceptation hors demande ouverte : transaction annulée");
                        SendQuiet(MdbProtocol.Revert);
                        break;
                    }
                    // The granted amount must cover the price. For example, a 150-cent charge
                    // answered with "1.00" gives paid=100, which is below 150, so the charge fails
                    // and the box is told to revert. An approval carrying no amount is accepted.
                    if (a.AmountCents is { } paid && paid < open.AmountCents)
                    {
                        open.Status = "failed";
                        open.Message = $"Montant accordé ({paid}) inférieur au prix ({open.AmountCents}).";
                        SendQuiet(MdbProtocol.Revert);
                        break;
                    }
                    open.Status = "approved"; // accepté : en attente de clôture
                    // This timestamp starts the CompleteTimeout clock checked in ExpireCharges.
                    open.ApprovedAt = DateTime.UtcNow;
                    break;

                // A decline with no open charge matches no case and changes nothing.
                case MdbMessage.Declined when open is not null:
                    open.Status = "declined";
                    open.Message = "Paiement refusé ou annulé sur le terminal.";
                    break;

                case MdbMessage.Error err:
                    _log.LogWarning("[payment] boîtier : erreur {Message}", err.Message);
                    // Only a charge still "waiting" fails on an error. A charge in "card" stays
                    // open until a result arrives or it times out.
                    if (open is { Status: "waiting" })
                    {
                        open.Status = "failed";
                        open.Message = string.IsNullOrWhiteSpace(err.Message) ? "Le terminal a refusé la demande." : err.Message;
                    }
                    break;
            }
        }
    }

    /// <summary>Ouvre une demande sur le terminal ; le débit a lieu quand le client présente sa carte.</summary>
    public TerminalChargeResult StartCharge(int amountCents, string? reference)
    {
        EnsureStarted();
        // The range is 1 to 65535 cents, checked before the lock. Out-of-range values would make
        // FormatAmount throw inside Request.
        if (amountCents <= 0 || amountCents > MdbProtocol.MaxAmountCents)
            return TerminalChargeResult.Fail("invalid_amount", "Montant invalide pour le terminal.");

        lock (_gate)
        {
            // Expiring first keeps a timed-out charge from blocking this one with "busy".
            ExpireCharges();
            if (_link.PortName is null)
                return TerminalChargeResult.Fail("absent", _message ?? "Terminal de paiement non connecté.");
            if (_charges.Any(c => c.Open || c.Status == "approved"))
                return TerminalChargeResult.Fail("busy", "Un paiement est déjà en cours.");
            if (_state != "ready")
                return TerminalChargeResult.Fail(_state, _message ?? "Terminal de paiement pas prêt.");

            // The Id is the first 16 hex digits of a new GUID. A non-empty reference is cut to 80
            // characters, and an empty one becomes null.
            var charge = new ChargeSlot
            {
                Id = Guid.NewGuid().ToString("N")[..16],
                AmountCents = amountCents,
                CreatedAt = DateTimeOffset.UtcNow,
                Reference = reference is { Length: > 0 } r ? r[..Math.Min(r.Length, 80)] : null,
            };
            _charges.Add(charge);
            // The busy check above guarantees that no charge in the list is open or approved
            // before the add, so the entry dropped at index 0 is always a finished one.
            if (_charges.Count > KeptCharges) _charges.RemoveAt(0);
            _state = "busy";

            try
            {
                // If sending fails with one of the listed exceptions, the charge is removed again
                // and the link is closed, so the caller gets "absent" with no charge recorded.
                _link.Send(MdbProtocol.Request(amountCents));
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException)
            {
                _charges.Remove(charge);
                // The port is let go too, so the tick opens it again.
                _link.Close();
                _state = "absent";
                return TerminalChargeResult.Fail("absent", "Terminal de paiement injoignable.");
            }

            return new TerminalChargeResult(true, charge.Snapshot(), null, null);
        }
    }

    public TerminalCharge? GetCharge(string chargeId)
    {
        lock (_gate)
        {
            ExpireCharges();
            // The result is null for an unknown Id or for one already trimmed out of the list.
            return Find(chargeId)?.Snapshot();
        }
    }

    public TerminalCharge? Cancel(string chargeId)
    {
        lock (_gate)
        {
            var charge = Find(chargeId);
            if (charge is null) return null;
            // An open charge gets a request cancel and an approved one gets a revert. Finished
            // charges are returned unchanged and nothing is sent.
            if (charge.Open)
            {
                charge.Status = "cancelled";
                charge.Message = "Paiement abandonné.";
                SendQuiet(MdbProtocol.CancelRequest);
            }
            else if (charge.Status == "approved")
            {
                charge.Status = "reverted";
                charge.Message = "Paiement annulé : séance non démarrée.";
                SendQuiet(MdbProtocol.Revert);
            }
            return charge.Snapshot();
        }
    }

    public TerminalCharge? Complete(string chargeId, bool delivered)
    {
        lock (_gate)
        {
            var charge = Find(chargeId);
            if (charge is null) return null;
            // A charge that is no longer approved, for example one already reverted by
            // CompleteTimeout, is returned as it is, with no command sent.
            if (charge.Status != "approved") return charge.Snapshot();
            charge.Status = delivered ? "completed" : "reverted";
            // The End form depends on the firmware parsed from the version reply. With no parsed
            // version, a bare D,END is sent.
            SendQuiet(delivered ? MdbProtocol.End(_firmware) : MdbProtocol.Revert);
            return charge.Snapshot();
        }
    }

    private ChargeSlot? Find(string id) => _charges.FirstOrDefault(c => c.Id == id);

    /// <summary>Annule les demandes ouvertes sans carte au-delà du délai, et les acceptations jamais clôturées.</summary>
    private void ExpireCharges()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var c in _charges)
        {
            // The timeout is measured from CreatedAt, not from when the card was presented. A
            // charge created at t=0 with a card shown at t=80 s is still cancelled at the first
            // check after t=90 s.
            if (c.Open && now - c.CreatedAt > ChargeTimeout)
            {
                c.Status = "cancelled";
                c.Message = "Aucune carte présentée à temps.";
                SendQuiet(MdbProtocol.CancelRequest);
            }
            else if (c.Status == "approved" && c.ApprovedAt is { } at && DateTime.UtcNow - at > CompleteTimeout)
            {
                // For example, a charge approved at t=0 and never completed is reverted at the
                // first check after t=60 s.
                _log.LogWarning("[payment] paiement {Id} accepté mais jamais clôturé : annulé", c.Id);
                c.Status = "reverted";
                c.Message = "Séance non démarrée : paiement annulé.";
                SendQuiet(MdbProtocol.Revert);
            }
        }

        // Plus rien en cours : l'état retombe.
        if (_link.PortName is not null && _state == "busy" && !_charges.Any(c => c.Open || c.Status == "approved"))
            _state = "ready";
    }

    private void SendQuiet(string command)
    {
        try
        {
            // Failures are only logged, so state changes made before the call stand even when the
            // command never reaches the box.
            _link.Send(command);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException)
        {
            _log.LogWarning("[payment] envoi « {Command} » impossible : {Message}", command, e.Message);
        }
    }

    public void Dispose()
    {
        _tick.Dispose();
        _link.Dispose();
    }

    private sealed class ChargeSlot
    {
        public required string Id { get; init; }
        public required int AmountCents { get; init; }
        public required DateTimeOffset CreatedAt { get; init; }
        public string? Reference { get; init; }
        /// <summary>
        /// Values set in this class are "waiting", "card", "approved", "completed", "declined",
        /// "cancelled", "reverted" and "failed".
        /// </summary>
        public string Status { get; set; } = "waiting";
        public string? Message { get; set; }

        /// <summary>Horodatage de l'acceptation, pour le délai de clôture.</summary>
        public DateTime? ApprovedAt { get; set; }

        /// <summary>
        /// "approved" is not Open. It awaits Complete rather than a card, so ExpireCharges and the
        /// busy checks test for it separately.
        /// </summary>
        public bool Open => Status is "waiting" or "card";

        public TerminalCharge Snapshot() => new(Id, AmountCents, Status, CreatedAt, Reference, Message);
    }
}
