using Microsoft.Extensions.Logging;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Fil dédié à un SEUL boîtier et à tout ce qui lui parle (sa file de travaux, son état, ses
/// événements). Deux boîtiers = deux DeviceThread indépendants : un fil figé ne prend en otage ni
/// le second boîtier ni l'API.
///
/// Les appelants utilisent <see cref="InvokeAsync"/> pour mettre un travail dans la file du fil ;
/// l'appelant attend le résultat sans bloquer le fil (sauf s'il EST le fil). Le fil exécute
/// <c>start</c> puis boucle : travaux en attente → <c>tick</c> (retourne le délai avant le prochain
/// appel) → pompe des messages (<c>pump</c>) → attente du travail suivant ou du délai. <c>stop</c>
/// en sortie de boucle.
/// </summary>
internal class DeviceThread : IDisposable
{
    /// <summary>
    /// Seuil (ms) au-delà duquel un travail est jugé lent : le chien de garde alerte et la fin du
    /// travail est journalisée.
    /// </summary>
    private const int SlowWorkLogMs = 5000;

    private readonly record struct WorkItem(Action Run, Action<Exception> Fail);

    private const int WatchdogPeriodMs = 5000;
    private const int StuckLogEveryMs = 10_000;

    private readonly Func<bool> _start;
    private readonly Func<int> _tick;
    private readonly Action _stop;
    private readonly Action _pump;
    private readonly string _brand;
    private readonly string _logTag;
    private readonly ILogger _logger;
    private readonly Thread _thread;
    private readonly Timer _watchdog;
    private readonly ManualResetEventSlim _started = new(false);
    private readonly AutoResetEvent _wake = new(false);
    private readonly object _queueGate = new();
    private readonly Queue<WorkItem> _queue = new();
    private bool _queueClosed;

    private volatile bool _stopping;
    private int _disposed;
    /// <summary>
    /// 0 is reserved as the idle marker, which is why BusyForMs treats 0 as stopped.
    /// </summary>
    private long _workingSince; // TickCount64 au début du travail en cours ; 0 = inactif
    private volatile string? _op; // opération en cours, pour les logs d'alerte
    private long _lastStuckLogAt; // TickCount64 du dernier log d'alerte (limitation de débit)

    /// <summary>Opération en cours de traitement — diagnostic.</summary>
    public string? CurrentOp => _op;

    /// <param name="name">Nom du fil (visible dans les piles, les logs, le débogueur).</param>
    /// <param name="start">Mise en route ; <c>false</c> clôt le fil.</param>
    /// <param name="tick">Une itération de la boucle d'événements ; retourne le délai (ms) avant le prochain appel.</param>
    /// <param name="stop">Arrêt, appelé en sortie de boucle.</param>
    /// <param name="pump">Pompage des messages, appelé après chaque tour et chaque travail.</param>
    /// <param name="brand">Nom du boîtier dans les messages d'erreur.</param>
    /// <param name="logTag">Préfixe des journaux propres à ce boîtier.</param>
    public DeviceThread(string name, Func<bool> start, Func<int> tick, Action stop, Action pump,
                        string brand, string logTag, ILogger logger)
    {
        _start = start;
        _tick = tick;
        _stop = stop;
        _pump = pump;
        _brand = brand;
        _logTag = logTag;
        _logger = logger;
        _thread = new Thread(Run) { IsBackground = true, Name = name };

        // Sous Windows, le fil est placé explicitement en appartement MTA.
        if (OperatingSystem.IsWindows())
        {
            _thread.SetApartmentState(ApartmentState.MTA);
        }

        _thread.Start();

        _watchdog = new Timer(_ => Watch(), null, WatchdogPeriodMs, WatchdogPeriodMs);
    }

    /// <summary>
    /// Note l'opération en cours (pour l'alerte de blocage). NE met PAS le fil en état de travail :
    /// seuls la boucle et l'exécution des travaux de la file le font.
    /// </summary>
    public void SetOp(string? op) => _op = op;

    /// <summary>
    /// Chien de garde : alerte si le fil est occupé par un même travail depuis plus de
    /// <see cref="SlowWorkLogMs"/>. Les alertes sont limitées à une toutes les
    /// <see cref="StuckLogEveryMs"/> ; la limitation est réinitialisée quand le fil redevient libre.
    /// </summary>
    private void Watch()
    {
        try
        {
            long busy = BusyForMs;
            if (busy < SlowWorkLogMs)
            {
                // Going idle resets the rate limit, so the next hang is reported on the first
                // watchdog pass instead of after StuckLogEveryMs.
                Interlocked.Exchange(ref _lastStuckLogAt, 0L);
                return;
            }
            long now = Environment.TickCount64;
            long lastLog = Interlocked.Read(ref _lastStuckLogAt);
            // lastLog 0 means nothing has been logged since the thread was last idle. Example: at
            // a busy time of 5 s a warning is logged, at 10 s it is skipped, at 15 s another is
            // logged.
            if (lastLog != 0L && now - lastLog < StuckLogEveryMs)
            {
                return;
            }
            Interlocked.Exchange(ref _lastStuckLogAt, now);
            _logger.LogWarning("[{Tag}] fil du boîtier occupé depuis {Seconds} s — dernière opération entrée : {Op}",
                _logTag, busy / 1000, _op ?? "inconnue");
        }
        catch
        {
            /* le chien de garde n'a jamais de raison de faire tomber le serveur */
        }
    }

    public bool IsCurrentThread => Environment.CurrentManagedThreadId == _thread.ManagedThreadId;

    /// <summary>Bloque jusqu'à la fin de la mise en route.</summary>
    public bool WaitStarted(TimeSpan timeout) => _started.Wait(timeout);

    /// <summary>Depuis combien de temps (ms) le fil traite sans arrêt un travail — 0 = à l'arrêt.</summary>
    public long BusyForMs
    {
        get
        {
            long since = Interlocked.Read(ref _workingSince);
            // The minimum of 1 keeps a job that started in this same tick from reading as idle
            // (0).
            return since == 0L ? 0L : Math.Max(1L, Environment.TickCount64 - since);
        }
    }

    /// <summary>
    /// Réveille la boucle MAINTENANT, sans attendre la fin du délai retourné par <c>tick</c>.
    /// </summary>
    public void Wake() => _wake.Set();

    /// <summary>Vrai s'il reste des travaux dans la file.</summary>
    public bool HasPendingWork => HasQueuedWork();

    /// <summary>
    /// Met un travail en file du fil. Depuis le fil lui-même → exécution immédiate.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<T> work, CancellationToken cancellationToken = default)
    {
        // On the device thread itself the work runs inline. Queuing it and waiting would deadlock,
        // because only this thread drains the queue.
        if (IsCurrentThread)
        {
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        // RunContinuationsAsynchronously keeps the caller's continuations off this thread, so code
        // awaiting the result never runs on the device thread or delays its queue.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var item = new WorkItem(
            () =>
            {
                // Cancellation is checked only before the work starts. Once `work` is running it
                // always finishes, so a timed-out `Invoke` only removes work still waiting in the
                // queue.
                if (cancellationToken.IsCancellationRequested)
                {
                    done.TrySetCanceled(cancellationToken);
                    return;
                }
                try
                {
                    done.TrySetResult(work());
                }
                catch (Exception ex)
                {
                    done.TrySetException(ex);
                }
            },
            ex => done.TrySetException(ex));

        if (!TryEnqueue(item))
        {
            done.TrySetException(new ObjectDisposedException(_thread.Name, $"Module {_brand} arrêté."));
        }

        return done.Task;
    }

    /// <summary>Variante qui attend le résultat, au plus <paramref name="timeout"/>.</summary>
    public T Invoke<T>(Func<T> work, TimeSpan timeout)
    {
        // Same reason as in InvokeAsync: waiting on our own queue from this thread would never
        // finish.
        if (IsCurrentThread)
        {
            return work();
        }

        var cancellation = new CancellationTokenSource();
        Task<T> task = InvokeAsync(work, cancellation.Token);
        // WaitAny returns -1 when the timeout expires before the task completes.
        if (Task.WaitAny([task], timeout) < 0)
        {
            cancellation.Cancel();
            throw new TimeoutException($"Boîtier {_brand} occupé — réessayez dans un instant.");
        }

        // GetResult rethrows the original exception from `work`, not an AggregateException.
        return task.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // The first call wins. Repeated or concurrent Dispose calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        _stopping = true;
        _watchdog.Dispose();
        _wake.Set();
        if (!IsCurrentThread)
        {
            // Join is skipped on the device thread itself, where it would wait on itself. The 10 s
            // limit stops a hung device from blocking disposal indefinitely.
            _thread.Join(TimeSpan.FromSeconds(10));
        }
    }

    private void Run()
    {
        bool started;
        try
        {
            started = _start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Tag}] initialisation du fil du boîtier", _logTag);
            started = false;
        }
        finally
        {
            // This is in finally so that WaitStarted returns even when _start throws.
            _started.Set();
        }

        if (!started)
        {
            // Closing the queue fails any waiting items, so callers are not left hanging after a
            // failed start. Later TryEnqueue calls are refused.
            CloseQueue();
            return;
        }

        while (!_stopping)
        {
            RunQueuedWork();

            Interlocked.Exchange(ref _workingSince, Environment.TickCount64);
            // The label is set after RunQueuedWork, because NoteWorkDone clears _op after each
            // job.
            _op = "tour de boucle";
            int delay;
            try
            {
                delay = _tick();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[{Tag}] tour de boucle du boîtier", _logTag);
                // After a failed tick the loop retries after 50 ms rather than using an unknown
                // delay.
                delay = 50;
            }
            finally
            {
                NoteWorkDone();
            }

            _pump();

            if (_stopping)
            {
                break;
            }

            // Work queued during tick or pump is run on the next pass without waiting. Its Set may
            // already have been consumed by an earlier wait.
            if (!HasQueuedWork())
            {
                // The minimum of 1 ms matters. A delay of 0 would spin the loop, -1 would wait
                // forever, and other negative values make WaitOne throw.
                _wake.WaitOne(Math.Max(1, delay));
            }
        }

        // Closing happens before _stop, so no new work can arrive while the device shuts down.
        CloseQueue();

        try
        {
            _stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[{Tag}] arrêt du fil du boîtier", _logTag);
        }
    }

    /// <summary>
    /// Vide la file dans l'ordre d'arrivée. Les travaux s'exécutent RÉELLEMENT sur ce fil.
    /// </summary>
    private void RunQueuedWork()
    {
        // When _stopping is set, draining stops early. Items left in the queue are failed later by
        // CloseQueue.
        while (!_stopping)
        {
            WorkItem item;
            lock (_queueGate)
            {
                if (!_queue.TryDequeue(out item))
                {
                    break;
                }
            }

            Interlocked.Exchange(ref _workingSince, Environment.TickCount64);
            _op = "tâche demandée au service";
            try
            {
                item.Run();
            }
            finally
            {
                NoteWorkDone();
            }

            // La pompe tourne après chaque travail de la file.
            _pump();
        }
    }

    /// <summary>
    /// Travail fini — on remet le fil à l'état d'attente pour le chien de garde. Journalise si le
    /// travail a dépassé <see cref="SlowWorkLogMs"/>.
    /// </summary>
    private void NoteWorkDone()
    {
        // Exchange reads the start time and clears it in one step. The watchdog then sees either
        // the running job or idle, never a stale start time.
        long since = Interlocked.Exchange(ref _workingSince, 0L);
        string? op = _op;
        _op = null; // plus d'opération en cours
        // 0 means no job was marked as running, so there is nothing to time.
        if (since == 0L)
        {
            return;
        }
        long elapsedMs = Environment.TickCount64 - since;
        if (elapsedMs >= SlowWorkLogMs)
        {
            _logger.LogWarning("[{Tag}] le fil du boîtier a fini après {Seconds:0.0} s — dernière opération entrée : {Op}",
                _logTag, elapsedMs / 1000.0, op ?? "inconnue");
        }
    }

    private bool HasQueuedWork()
    {
        lock (_queueGate)
        {
            return _queue.Count > 0;
        }
    }

    private bool TryEnqueue(in WorkItem item)
    {
        lock (_queueGate)
        {
            if (_queueClosed)
            {
                return false;
            }

            _queue.Enqueue(item);
        }

        _wake.Set();
        return true;
    }

    private void CloseQueue()
    {
        var pending = new List<WorkItem>();
        lock (_queueGate)
        {
            _queueClosed = true;
            while (_queue.TryDequeue(out WorkItem item))
            {
                pending.Add(item);
            }
        }

        // Fail runs outside the lock. Continuations triggered by it cannot then run while
        // _queueGate is held.
        foreach (WorkItem item in pending)
        {
            item.Fail(new ObjectDisposedException(_thread.Name, $"Module {_brand} arrêté."));
        }
    }
}
