using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabetro.Hardware.Services.Payment;

/// <summary>
/// Liaison simulée : elle se présente comme un boîtier MDB, accepte le dialogue
/// V → D → REQ et répond à la carte présentée par <see cref="NextOutcome"/>.
/// </summary>
/// <remarks>
/// Sert aux postes sans matériel et aux tests automatisés.
/// </remarks>
public sealed class SimulatedMdbLink : IMdbLink
{
    private readonly object _gate = new();
    private Action<string>? _onLine;
    private bool _open;
    private CancellationTokenSource? _pending;

    /// <summary>Décision appliquée à chaque <c>D,REQ</c> : <c>approve</c>, <c>decline</c> ou <c>wait</c>.</summary>
    public string NextOutcome { get; set; } = "approve";

    /// <summary>Délai avant de « présenter la carte ».</summary>
    public TimeSpan CardDelay { get; set; } = TimeSpan.FromSeconds(2);

    public string? PortName => _open ? "simulateur" : null;

    public bool TryOpen(Action<string> onLine, Action<Exception> onFault)
    {
        // Open always succeeds; the simulated box has no port to find.
        lock (_gate) { _onLine = onLine; _open = true; }
        // Sends the same identity line the serial probe waits for, so callers see a normal
        // connection sequence.
        Emit("v,3.8.1.0,SIMULATED0001");
        return true;
    }

    private void Emit(string line)
    {
        Action<string>? target;
        // The callback is captured under the gate but invoked outside it, so a handler that calls
        // back into Send cannot deadlock.
        lock (_gate) target = _open ? _onLine : null;
        target?.Invoke(line);
    }

    public void Send(string command)
    {
        // Mirrors the serial link: sending on a closed link throws IOException.
        if (!_open) throw new System.IO.IOException("Simulateur fermé.");
        var c = command.Split(',');
        switch (c[0])
        {
            case "V":
                Emit("v,3.8.1.0,SIMULATED0001");
                break;

            case "D":
                if (c.Length >= 2 && c[1] == "2")                   { Emit("d,STATUS,INIT,1"); break; }
                if (c.Length >= 2 && c[1] == "READER")              { Emit("d,STATUS,IDLE"); break; }
                // A request amount of -1 means cancel: the pending delay is stopped and a declined
                // result followed by idle is reported.
                if (c.Length >= 3 && c[1] == "REQ" && c[2] == "-1") { _pending?.Cancel(); Emit("d,STATUS,RESULT,-1"); Emit("d,STATUS,IDLE"); break; }
                if (c.Length >= 3 && c[1] == "REQ")
                {
                    Emit("d,STATUS,VEND");                   // la console en attente d'une carte
                    var amount = c[2];
                    // The outcome is read at request time, so changing NextOutcome later does not
                    // affect a charge already waiting.
                    var outcome = NextOutcome;
                    var cancel = new CancellationTokenSource();
                    _pending = cancel;
                    // In "wait" mode no result is ever emitted; the charge stays pending until
                    // cancelled or closed.
                    if (outcome == "wait") break;            // le client n'a pas encore présenté sa carte
                    Task.Delay(CardDelay, cancel.Token).ContinueWith(t =>
                    {
                        if (t.IsCanceled) return;            // annulé avant la carte
                        // Approval echoes the requested amount, e.g. "D,REQ,250" yields
                        // "d,STATUS,RESULT,1,250".
                        Emit(outcome == "decline" ? "d,STATUS,RESULT,-1" : $"d,STATUS,RESULT,1,{amount}");
                        if (outcome == "decline") Emit("d,STATUS,IDLE");   // refusée → console refermée
                    }, TaskScheduler.Default);
                    break;
                }
                if (c.Length >= 2 && c[1] == "END") Emit("d,STATUS,IDLE");
                break;
        }
    }

    public void Close()
    {
        lock (_gate) { _open = false; _onLine = null; }
        // Cancelling the pending delay stops a late result; Emit would drop it anyway once _open
        // is false.
        _pending?.Cancel();
    }

    public void Dispose() => Close();
}
