namespace Quabetro.Hardware.Services.Canon;

// La dernière image de visée retenue, partagée entre :
//   - le thread qui reçoit les images de la caméra et y dépose chaque nouvelle image,
//   - la boucle MJPEG, qui attend la suivante de façon ÉVÉNEMENTIELLE (NextAsync) ;
//     TryGet reste disponible pour une lecture non bloquante.

internal sealed class EvfFrameBuffer
{
    /// <summary>
    /// Every field below is read and written only under this lock; the signal task is completed
    /// outside it so woken readers never contend with the publisher for the gate.
    /// </summary>
    private readonly object _gate = new();
    private byte[]? _jpeg;

    // N° croissant de l'image publiée : le lecteur distingue ainsi deux images successives.
    private ulong _sequence;

    // Permet de réveiller les lecteurs en attente. Une fois signalé, un TaskCompletionSource
    // ne repasse jamais à l'état « non signalé » : il est donc remplacé sous verrou à chaque
    // publication, puis l'ancien est déclenché hors verrou.
    // RunContinuationsAsynchronously : le réveil ne déroule pas la suite des lecteurs sur
    // le thread qui publie.
    private TaskCompletionSource<bool> _signal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ulong Sequence { get { lock (_gate) return _sequence; } }

    public void Publish(byte[] jpeg)
    {
        TaskCompletionSource<bool> toSignal;
        lock (_gate)
        {
            _jpeg = jpeg;
            // Incremented even when the same array is published twice, so a reader that passed the
            // previous sequence still sees a new frame.
            _sequence++;
            toSignal = _signal;
            _signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // TrySetResult rather than SetResult: the old source is already detached, and this
        // tolerates a source that something else has completed.
        toSignal.TrySetResult(true);
    }

    public void Clear()
    {
        TaskCompletionSource<bool> toSignal;
        lock (_gate)
        {
            // The sequence is left unchanged, so after a Clear a reader waits for a Publish with a
            // higher number than the last one it saw.
            _jpeg = null;
            // Les lecteurs en attente sont réveillés et relisent le buffer, désormais vide.
            toSignal = _signal;
            _signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        toSignal.TrySetResult(true);
    }

    // Non bloquant : ne renvoie qu'une image DÉJÀ plus récente que 'after'.
    public (byte[] Data, ulong Sequence)? TryGet(ulong after = 0)
    {
        lock (_gate)
            return _jpeg != null && _sequence > after ? (_jpeg, _sequence) : null;
    }

    // Attend la première image plus récente que 'after', au plus 'timeout'. Renvoie null
    // à l'échéance ou à l'annulation.
    public async Task<(byte[] Data, ulong Sequence)?> NextAsync(ulong after, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The deadline is fixed once, so repeated wake-ups (for example by Clear) never extend the
        // total wait beyond 'timeout'.
        var deadline = DateTime.UtcNow + timeout;
        while (!cancellationToken.IsCancellationRequested)
        {
            Task pending;
            lock (_gate)
            {
                if (_jpeg != null && _sequence > after) return (_jpeg, _sequence);
                // The task is taken under the same lock as the check, so a Publish between the
                // check and the await cannot be missed.
                pending = _signal.Task;
            }
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return null;
            // A fresh timer per iteration carries only the time left; both sources are disposed at
            // the end of each pass.
            using var timer = new CancellationTokenSource(remaining);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
            var delay = Task.Delay(Timeout.Infinite, linked.Token);
            // Any outcome other than the signal, whether timer expiry or caller cancellation, ends
            // the wait with null.
            if (await Task.WhenAny(pending, delay).ConfigureAwait(false) != pending) return null;
            // Signal reçu : on relit le buffer en tête de boucle.
        }
        return null;
    }
}
