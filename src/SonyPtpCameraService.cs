/*
 * Drives one Sony body over USB as a PTP session carried by WPD. Session work runs on a dedicated
 * DeviceThread: Tick serves the live feed and closes the session once nothing needs it, while
 * capture, prefocus and exposure reads are queued onto the same thread through InvokeAsync. A
 * capture opens or reuses the session, sets the photo destination, holds half-press until focus,
 * presses and releases the shutter, then polls the property block until the photo is announced
 * before reading it and writing it to disk. Callers on other threads and the device thread share
 * flags through volatile fields and Interlocked, and share the body list under a lock.
 */
using System.Diagnostics;
using SixLabors.ImageSharp;
using Quabetro.Hardware.Services.Canon;
using Quabetro.Hardware.Services.Nikon;
using Quabetro.Hardware.Services.Sony;

namespace Quabetro.Hardware.Services;

/// <summary>Boîtier Sony par USB en mode « PC à distance » : PTP porté sur le fil WPD, avec la poignée de main SDIO
/// de Sony. Les réglages se lisent d’un bloc (GetAllDevicePropData), les boutons se pressent par SetControlDeviceB.</summary>
public sealed class SonyPtpCameraService : ITetheredCamera, ICameraService, ICaptureProgress, IDisposable
{
    /// <summary>
    /// ServiceLiveView drops the live request once no reader has called KeepLiveViewAlive for
    /// longer than this.
    /// </summary>
    private static readonly TimeSpan LiveIdleTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bounds the polling for ObjectInMemory after the shutter has been accepted.
    /// </summary>
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Upper bound on how long Focus holds half-press while waiting for a focus verdict.
    /// </summary>
    private static readonly TimeSpan FocusBudget = TimeSpan.FromSeconds(3);
    /// <summary>
    /// RetryWhileBusy reissues a call that answers busy every 150 ms until this runs out, which is
    /// about twenty tries plus the time the calls themselves take.
    /// </summary>
    private static readonly TimeSpan BusyRetryBudget = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The constructor blocks at most this long for Initialize to finish.
    /// </summary>
    private static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// IdleTickMs, LiveRetryMs and LiveFrameIntervalMs are the values ServiceLiveView hands back
    /// through Tick. PollMs spaces the focus and photo polls.
    /// </summary>
    private const int IdleTickMs = 50;
    private const int LiveFrameIntervalMs = 50;
    private const int LiveRetryMs = 60;
    private const int PollMs = 50;
    private const int BusyRetryDelayMs = 150;
    /// <summary>
    /// Only the newest readers count as current. See IsLiveReaderSuperseded.
    /// </summary>
    private const int MaxLiveReaders = 2;
    private const string RemoteRejectedMessage = "Le boîtier Sony refuse la commande à distance : dans son menu Réseau, réglez « PC à distance » (Remote Control) sur Activé, puis rebranchez le câble USB.";
    private const string RawOnlyMessage = "Le boîtier Sony enregistre en RAW : réglez le format de fichier sur JPEG, puis réessayez.";
    /// <summary>
    /// CaptureCodeOf recognises this text by exact comparison with an exception message, so
    /// changing it changes nothing there, but it must stay the one string thrown.
    /// </summary>
    private const string NoSonyHint = "Aucun boîtier Sony détecté. Allumez le boîtier, choisissez « PC à distance » dans sa connexion USB et branchez le câble, puis actualisez.";

    /// <summary>
    /// PnpId opens the device and tells EnsureSession whether the open session matches the
    /// selection. Name is the model name and RawName is the trimmed WPD friendly name.
    /// </summary>
    private sealed record SonyInfo(string Name, string RawName, string PnpId);

    /// <summary>
    /// Keeps the raw PTP response code so CaptureCodeOf can tell busy answers apart. Inside
    /// EnsureSession, any such failure counts as a refusal of remote control.
    /// </summary>
    private sealed class SonyCallException(string step, ushort code) : InvalidOperationException(step + " : " + Ptp.Describe(code))
    {
        public ushort Code { get; } = code;
    }

    private readonly ILogger<SonyPtpCameraService> _logger;
    private readonly DeviceThread _thread;
    private readonly EvfFrameBuffer _frames = new();
    /// <summary>
    /// Guards swaps of _lastSeen. The list is only ever replaced whole, so readers take the
    /// reference under the lock and use it afterwards.
    /// </summary>
    private readonly object _inventoryGate = new();
    private List<SonyInfo> _lastSeen = new();
    private volatile bool _ready;
    private volatile string? _error;
    /// <summary>
    /// Index into the PnpId-ordered body list. It is resolved to a PnpId only when a session is
    /// opened.
    /// </summary>
    private volatile int _selectedIndex;

    // Session avec le boîtier : seul le fil s’en sert.
    private WpdPtpDevice? _device;
    /// <summary>
    /// A value different from the selected PnpId makes EnsureSession close this session and open
    /// the other body.
    /// </summary>
    private string? _sessionPnpId;
    /// <summary>
    /// Last destination written in this session. A new session resets it to null so that
    /// SetDestination writes again.
    /// </summary>
    private ushort? _destinationSet;
    /// <summary>
    /// Read and written only on the device thread. _liveRunning mirrors it for GetLiveStatus on
    /// other threads.
    /// </summary>
    private bool _liveOn;

    private bool? _remoteReady;
    private volatile string? _remoteError;
    private volatile bool _liveRunning;
    /// <summary>
    /// Set by EnsureLiveView. Cleared by StopLiveView, by the idle timeout, by a failed start or by
    /// shutdown.
    /// </summary>
    private volatile bool _liveRequested;
    private volatile string? _liveError;
    private volatile bool _saveToCard;
    private volatile string? _captureStage;
    /// <summary>
    /// UTC ticks of the last keep-alive. EnsureLiveView sets it before raising the request, so the
    /// idle check never meets the initial zero.
    /// </summary>
    private long _lastReaderTicks;
    private long _liveReaderSeq;
    /// <summary>
    /// A count rather than a flag, so overlapping captures keep CaptureInProgress true until the
    /// last one ends. Only that last one clears _captureStage.
    /// </summary>
    private int _captureBusy;
    /// <summary>
    /// Counted once the shutter press is accepted, before any photo has arrived.
    /// </summary>
    private long _shotsFired;

    /// <summary>
    /// If Initialize has not finished within StartupWait, _error is set and SdkAvailable stays
    /// false until Initialize succeeds, so every public entry point refuses.
    /// </summary>
    public SonyPtpCameraService(ILogger<SonyPtpCameraService> logger)
    {
        _logger = logger;
        _thread = new DeviceThread("sony-ptp", Initialize, Tick, Shutdown, () => { }, "Sony", "sony", logger);
        if (!_thread.WaitStarted(StartupWait))
        {
            _error = "Module Sony : l’initialisation ne répond pas — redémarrez la borne.";
            _logger.LogError("[sony] initialisation WPD sans réponse après {Seconds} s", StartupWait.TotalSeconds);
        }
    }

    public string Brand => "Sony";
    public string BackendName => "sony-ptp";
    public string LiveMjpegPath => CameraLabels.SonyLiveMjpegPath;
    public bool SdkAvailable => _ready;
    public string? SdkError => _error;
    /// <summary>Le boîtier a accepté (<c>true</c>) ou refusé (<c>false</c>) la commande à distance ; <c>null</c> tant
    /// qu’aucune session ne l’a dit.</summary>
    public bool? RemoteReady => _remoteReady;
    public string? RemoteError => _remoteError;
    public bool CaptureInProgress => Volatile.Read(ref _captureBusy) > 0;
    public long ShotsFired => Interlocked.Read(ref _shotsFired);
    public string? CaptureStage => _captureStage;
    public string? LiveViewError => _liveError;
    public bool SaveToCard { get => _saveToCard; set => _saveToCard = value; }

    /// <summary>
    /// Any exception from the first enumeration counts as WPD missing. A successful enumeration
    /// that finds no Sony body still makes the module ready.
    /// </summary>
    private bool Initialize()
    {
        try
        {
            var devices = EnumerateAndRemember();
            _ready = true;
            _logger.LogInformation("[sony] WPD prêt — {Count} boîtier(s) Sony vu(s)", devices.Count);
            return true;
        }
        catch (Exception ex)
        {
            _error = "Module Sony indisponible : pilote Windows des appareils photo (WPD) absent — sur une édition Windows « N », installez le Media Feature Pack.";
            _logger.LogWarning(ex, "[sony] WPD indisponible");
            return false;
        }
    }

    /// <summary>
    /// Closes the session when no live view is on or requested and no capture runs. Because of
    /// this, an exposure read outside live view repeats the SDIO handshake each time.
    /// </summary>
    private int Tick()
    {
        var delay = ServiceLiveView();
        if (_device is not null && !_liveOn && !_liveRequested && !CaptureInProgress) CloseSession();
        return delay;
    }

    private void Shutdown()
    {
        _liveRequested = false;
        // Clearing the request first keeps a later tick from reopening the session. A failure
        // while closing is only logged.
        try { CloseSession(); } catch (Exception ex) { _logger.LogDebug(ex, "[sony] fermeture de session à l'arrêt"); }
        _frames.Clear();
        _ready = false;
    }

    /// <summary>
    /// Raising _captureBusy before queuing makes ServiceLiveView stop fetching frames without
    /// dropping the live request. The keep-alive calls before and after stop a capture, which can
    /// last focus plus 20 s of transfer, from tripping the live idle timeout. Geometry and
    /// identification run on the caller's thread, not the device thread. Wake lets Tick promptly
    /// resume live view or close the session.
    /// </summary>
    public async Task<CaptureResult> CaptureAsync(string savePath, bool mirror = false, int rotationDeg = 0, CancellationToken cancellationToken = default)
    {
        if (!_ready)
        {
            return new CaptureResult(false, null, null, null, _error ?? "Module Sony indisponible.", "camera_not_found", null);
        }
        Interlocked.Increment(ref _captureBusy);
        _captureStage = "attente du fil du boîtier, pris par une autre tâche";
        KeepLiveViewAlive();
        try
        {
            var started = Stopwatch.StartNew();
            var bytes = await _thread.InvokeAsync(() => CaptureOnThread(savePath, cancellationToken), cancellationToken).ConfigureAwait(false);
            _captureStage = "mise en forme de la photo reçue";
            var rotatedDeg = TetheredShot.ApplyGeometry(savePath, mirror, rotationDeg);
            // Image.Identify reads only the header, which is enough for the dimensions reported in
            // the result.
            var info = Image.Identify(SafeImageDecoding.Options, savePath);
            _logger.LogInformation("[sony] photo {W}×{H} ({Bytes} octets) en {Total} ms", info.Width, info.Height, bytes, started.ElapsedMilliseconds);
            return new CaptureResult(true, savePath, info.Width, info.Height, null, null, rotatedDeg);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[sony] capture failed");
            return new CaptureResult(false, null, null, null, ex.Message, CaptureCodeOf(ex), null);
        }
        finally
        {
            KeepLiveViewAlive();
            if (Interlocked.Decrement(ref _captureBusy) == 0) { _captureStage = null; }
            _thread.Wake();
        }
    }

    /// <summary>La pose sur le fil du boîtier ; rend la taille de la photo écrite.</summary>
    private int CaptureOnThread(string savePath, CancellationToken ct)
    {
        try
        {
            _captureStage = "ouverture de la session avec le boîtier";
            // Reuses the live view session when it is already open on the selected body.
            var device = EnsureSession();
            _captureStage = "réglages avant le déclenchement";
            SetDestination(device);
            ct.ThrowIfCancellationRequested();
            _captureStage = "déclenchement, mise au point comprise";
            // The focus result is ignored, so the shutter fires even when focus failed or the
            // budget ran out.
            Focus(device);
            // Only the press is checked. The release codes are not checked, and half-press is
            // released here because Focus leaves it held.
            Check(Button(device, SonyPtp.DPC_ButtonShutter, SonyPtp.ButtonDown), "Déclenchement");
            Interlocked.Increment(ref _shotsFired);
            Button(device, SonyPtp.DPC_ButtonShutter, SonyPtp.ButtonUp);
            Button(device, SonyPtp.DPC_ButtonHalfPress, SonyPtp.ButtonUp);

            _captureStage = "attente de la photo — le boîtier a déclenché, rien n’est encore arrivé";
            var deadline = Environment.TickCount64 + (long)TransferTimeout.TotalMilliseconds;
            // A failed property read yields an empty dictionary, and a missing ObjectInMemory
            // entry passes 0 to PhotoReady.
            while (!SonyPtp.PhotoReady(ReadProperties(device).GetValueOrDefault(SonyPtp.DPC_ObjectInMemory)))
            {
                ct.ThrowIfCancellationRequested();
                if (Environment.TickCount64 >= deadline)
                {
                    throw new TimeoutException($"Délai dépassé en attendant la photo Sony — aucune photo reçue en {TransferTimeout.TotalSeconds:0} s.");
                }
                Thread.Sleep(PollMs);
            }
            _captureStage = "transfert de la photo vers le PC";
            // Object info is read first so RAW is refused before the full object is pulled. A null
            // parse result does not block the transfer.
            var info = device.ExecuteRead(Ptp.OC_GetObjectInfo, SonyPtp.CaptureHandle);
            Check(info.Code, "Transfert de la photo");
            if (Ptp.ParseObjectInfo(info.Data) is { IsJpeg: false }) throw new InvalidOperationException(RawOnlyMessage);
            var photo = device.ExecuteRead(Ptp.OC_GetObject, SonyPtp.CaptureHandle);
            Check(photo.Code, "Transfert de la photo");
            if (photo.Data.Length == 0) throw new InvalidOperationException("Transfert de la photo : le boîtier n’a rien envoyé.");
            var directory = Path.GetDirectoryName(savePath);
            // A bare file name has an empty directory part, and then no directory is created.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllBytes(savePath, photo.Data);
            return photo.Data.Length;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CloseSession();
            throw;
        }
    }

    /// <summary>Mi-course enfoncée jusqu’à ce que le boîtier annonce la netteté ; <c>false</c> s’il ne la trouve pas.</summary>
    private bool Focus(WpdPtpDevice device)
    {
        // Half-press stays held on return, and callers release it themselves.
        Check(Button(device, SonyPtp.DPC_ButtonHalfPress, SonyPtp.ButtonDown), "Mise au point");
        var deadline = Environment.TickCount64 + (long)FocusBudget.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            var found = ReadProperties(device).GetValueOrDefault(SonyPtp.DPC_FocusFound);
            if (found == SonyPtp.FocusFoundOk) return true;
            if (found == SonyPtp.FocusFoundFailed) return false;
            // Keeps publishing live frames during the focus wait while live view is on.
            if (_liveOn && TryGetLiveFrame() is { } frame) _frames.Publish(frame);
            Thread.Sleep(PollMs);
        }
        // Running out of budget gives the same false as an explicit focus failure.
        return false;
    }

    /// <summary>
    /// Works only on a live view session that is already open, and never opens one. Half-press is
    /// released afterwards. Only a vanished device closes the session; other errors are just
    /// logged.
    /// </summary>
    public Task<bool> PrefocusAsync(CancellationToken cancellationToken = default)
    {
        if (!_ready || CaptureInProgress) return Task.FromResult(false);
        return _thread.InvokeAsync(() =>
        {
            var device = _device;
            if (device is null || !_liveOn) return false;
            try
            {
                var focused = Focus(device);
                Button(device, SonyPtp.DPC_ButtonHalfPress, SonyPtp.ButtonUp);
                _logger.LogInformation(focused ? "[sony] mise au point anticipée" : "[sony] pas de netteté — la mise au point se fera au déclenchement");
                return focused;
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "[sony] mise au point anticipée impossible");
                if (ex is WpdException { DeviceGone: true }) CloseSession();
                return false;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Opens a session when needed and returns null on any failure.
    /// </summary>
    public Task<CameraExposure?> ReadExposureAsync(CancellationToken cancellationToken = default)
    {
        if (!_ready || CaptureInProgress) return Task.FromResult<CameraExposure?>(null);
        return _thread.InvokeAsync<CameraExposure?>(() =>
        {
            try
            {
                var props = ReadProperties(EnsureSession());
                var shutter = props.GetValueOrDefault(SonyPtp.DPC_ShutterSpeed);
                return new CameraExposure(
                    Brand,
                    SonyPtp.Mode(props.TryGetValue(SonyPtp.DPC_ExposureProgramMode, out var mode) ? mode : null)!,
                    SonyPtp.ShutterSeconds(shutter),
                    props.ContainsKey(SonyPtp.DPC_ShutterSpeed) && SonyPtp.Bulb(shutter),
                    SonyPtp.Focus(props.TryGetValue(SonyPtp.DPC_FocusMode, out var focus) ? focus : null),
                    null);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[sony] exposition illisible");
                if (ex is WpdException { DeviceGone: true }) CloseSession();
                return null;
            }
        }, cancellationToken);
    }

    // --- Session -------------------------------------------------------------

    /// <summary>Ouvre la session et fait la poignée de main SDIO ; un refus est retenu comme commande à distance refusée.</summary>
    private WpdPtpDevice EnsureSession()
    {
        var pnpId = SelectedPnpId() ?? throw new InvalidOperationException(NoSonyHint);
        // The same body is already open, so no new handshake is needed.
        if (_device is not null && _sessionPnpId == pnpId) return _device;
        // The selection has changed: the old session and its live flags go before the new body is
        // opened.
        if (_device is not null) CloseSession();
        var device = WpdPtpDevice.Open(pnpId);
        try
        {
            // Handshake order: SdioConnect phase 1, then phase 2, then extended device info, then
            // phase 3. The extended info is asked for with protocol v3 and asked again with v2
            // only if v3 is not answered OK.
            Check(device.Execute(SonyPtp.OC_SdioConnect, 1, 0, 0).Code, "Connexion PC à distance (0x9201)");
            Check(device.Execute(SonyPtp.OC_SdioConnect, 2, 0, 0).Code, "Connexion PC à distance (0x9201)");
            var ext = device.ExecuteRead(SonyPtp.OC_SdioGetExtDeviceInfo, SonyPtp.ProtocolV3);
            if (!ext.Ok) ext = device.ExecuteRead(SonyPtp.OC_SdioGetExtDeviceInfo, SonyPtp.ProtocolV2);
            Check(ext.Code, "Connexion PC à distance (0x9202)");
            Check(device.Execute(SonyPtp.OC_SdioConnect, 3, 0, 0).Code, "Connexion PC à distance (0x9201)");
            // ParseExtDeviceInfo may return null. The log then shows empty values.
            var info = SonyPtp.ParseExtDeviceInfo(ext.Data);
            _logger.LogInformation("[sony] session ouverte · protocole {Version} · {Count} réglages", info?.Version, info?.Properties.Count);
        }
        catch (SonyCallException ex)
        {
            device.Dispose();
            _remoteReady = false;
            _remoteError = RemoteRejectedMessage;
            _logger.LogWarning("[sony] commande à distance refusée ({Error})", ex.Message);
            throw new InvalidOperationException(RemoteRejectedMessage, ex);
        }
        _remoteReady = true;
        _remoteError = null;
        _device = device;
        _sessionPnpId = pnpId;
        // The new session's destination is unknown until SetDestination writes it.
        _destinationSet = null;
        return device;
    }

    /// <summary>
    /// _liveRequested stays set, so after a device loss the next tick reopens the session through
    /// EnsureSession. Errors during dispose are swallowed, and the fields are cleared anyway.
    /// </summary>
    private void CloseSession()
    {
        if (_device is null) return;
        StopLiveViewOnDevice();
        try { _device.Dispose(); }
        catch (Exception ex) { _logger.LogDebug(ex, "[sony] fermeture de session"); }
        _device = null;
        _sessionPnpId = null;
    }

    private static IReadOnlyDictionary<ushort, ulong> ReadProperties(WpdPtpDevice device)
    {
        var response = device.ExecuteRead(SonyPtp.OC_GetAllDevicePropData, 0);
        // On a non-OK answer every property reads as absent (0 through GetValueOrDefault) rather
        // than raising an exception.
        return response.Ok ? SonyPtp.ParseAllDevicePropData(response.Data) : new Dictionary<ushort, ulong>();
    }

    /// <summary>La photo part vers le PC, et aussi sur la carte quand la borne le demande.</summary>
    private void SetDestination(WpdPtpDevice device)
    {
        var wanted = _saveToCard ? SonyPtp.DestinationPcAndCard : SonyPtp.DestinationPc;
        // Written once per session and value. Example: turning SaveToCard on changes the wanted
        // value, so the next capture writes it again.
        if (_destinationSet == wanted) return;
        var code = RetryWhileBusy(() => device.ExecuteWrite(SonyPtp.OC_SetControlDeviceA, SonyPtp.U16(wanted), SonyPtp.DPC_StillImageStoreDestination).Code);
        if (code != Ptp.RC_OK) _logger.LogWarning("[sony] destination des photos refusée : {Error}", Ptp.Describe(code));
        // A refused write is still recorded, so it is not retried until SaveToCard changes or a
        // new session opens.
        _destinationSet = wanted;
    }

    /// <summary>
    /// Sends the state as 16-bit data with the button code as the parameter. Busy answers are
    /// retried.
    /// </summary>
    private static ushort Button(WpdPtpDevice device, ushort button, ushort state) =>
        RetryWhileBusy(() => device.ExecuteWrite(SonyPtp.OC_SetControlDeviceB, SonyPtp.U16(state), button).Code);

    /// <summary>
    /// Always calls at least once. Returns the first non-busy code, or the last busy code once the
    /// budget is spent.
    /// </summary>
    private static ushort RetryWhileBusy(Func<ushort> call)
    {
        var deadline = Environment.TickCount64 + (long)BusyRetryBudget.TotalMilliseconds;
        while (true)
        {
            var code = call();
            if (!Ptp.IsBusy(code) || Environment.TickCount64 >= deadline) return code;
            Thread.Sleep(BusyRetryDelayMs);
        }
    }

    private static void Check(ushort code, string step)
    {
        if (code != Ptp.RC_OK) throw new SonyCallException(step, code);
    }

    /// <summary>
    /// Walks the inner exception chain from the outermost exception. This lets the
    /// InvalidOperationException wrapped by EnsureSession map through its inner SonyCallException.
    /// The first match wins, and anything else falls to CaptureFailure.CodeOf.
    /// </summary>
    private static string? CaptureCodeOf(Exception ex)
    {
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is WpdException { DeviceGone: true }) return CaptureFailure.Disconnected;
            if (cur is SonyCallException call && Ptp.IsBusy(call.Code)) return CaptureFailure.Busy;
            if (cur.Message == NoSonyHint) return CaptureFailure.NotFound;
        }
        return CaptureFailure.CodeOf(ex);
    }

    // --- Visée ---------------------------------------------------------------

    public bool EnsureLiveView(out string? error)
    {
        if (!_ready)
        {
            error = _error ?? "Module Sony indisponible.";
            return false;
        }
        // Only raises the request. The session opens on a later tick, so true does not mean frames
        // exist yet, and start errors surface through LiveViewError.
        KeepLiveViewAlive();
        _liveRequested = true;
        _thread.Wake();
        error = null;
        return true;
    }

    public long RegisterLiveReader() => Interlocked.Increment(ref _liveReaderSeq);
    /// <summary>
    /// Example: reader 5 is superseded once two more registrations bring the sequence to 7, because
    /// 7 − 5 = 2.
    /// </summary>
    public bool IsLiveReaderSuperseded(long readerId) => Interlocked.Read(ref _liveReaderSeq) - readerId >= MaxLiveReaders;
    public void KeepLiveViewAlive() => Interlocked.Exchange(ref _lastReaderTicks, DateTime.UtcNow.Ticks);
    public ulong LiveFrameSequence => _frames.Sequence;
    public Task<(byte[] Data, ulong Sequence)?> NextLiveFrameAsync(ulong after, TimeSpan timeout, CancellationToken cancellationToken)
        => _frames.NextAsync(after, timeout, cancellationToken);

    public void StopLiveView()
    {
        _liveRequested = false;
        _thread.Wake();
    }

    private int ServiceLiveView()
    {
        // A capture pauses frame fetching but leaves _liveOn alone. A dropped request clears the
        // flags.
        if (!_liveRequested || CaptureInProgress)
        {
            if (!_liveRequested && _liveOn) StopLiveViewOnDevice();
            return IdleTickMs;
        }
        if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastReaderTicks), DateTimeKind.Utc) > LiveIdleTimeout)
        {
            _liveRequested = false;
            StopLiveViewOnDevice();
            _frames.Clear();
            _logger.LogInformation("[sony] visée arrêtée — plus de lecteur");
            return IdleTickMs;
        }
        // Starting live view only opens the session and sets the flags. No start command is sent,
        // and frames are read as the LiveViewHandle object.
        if (!_liveOn)
        {
            try
            {
                EnsureSession();
                _liveOn = true;
                _liveRunning = true;
                _logger.LogInformation("[sony] visée démarrée");
            }
            catch (Exception ex)
            {
                _liveError = ex.Message;
                // Dropping the request stops a retry on every tick. A new EnsureLiveView is needed
                // to try again.
                _liveRequested = false;
                _frames.Clear();
                _logger.LogWarning(ex, "[sony] visée impossible à démarrer");
                return IdleTickMs;
            }
        }
        var jpeg = TryGetLiveFrame();
        // No frame this time, so the tick waits LiveRetryMs instead of LiveFrameIntervalMs.
        if (jpeg is null) return LiveRetryMs;
        _frames.Publish(jpeg);
        return LiveFrameIntervalMs;
    }

    /// <summary>La vue courante, objet de visée du boîtier ; <c>null</c> s’il n’en a pas de nouvelle.</summary>
    private byte[]? TryGetLiveFrame()
    {
        var device = _device;
        if (device is null) return null;
        try
        {
            var response = device.ExecuteRead(Ptp.OC_GetObject, SonyPtp.LiveViewHandle);
            if (!response.Ok)
            {
                // Busy answers leave the last error in place. Other failure codes replace it, and
                // a decoded frame clears it.
                if (!Ptp.IsBusy(response.Code)) _liveError = Ptp.Describe(response.Code);
                return null;
            }
            var jpeg = SonyPtp.ExtractLiveViewJpeg(response.Data);
            if (jpeg is not null) _liveError = null;
            return jpeg;
        }
        catch (WpdException ex)
        {
            _liveError = ex.Message;
            // Only a vanished device closes the session. Exceptions other than WpdException
            // propagate to the caller.
            if (ex.DeviceGone) CloseSession();
            return null;
        }
    }

    /// <summary>
    /// Only flips the flags and sends nothing to the body.
    /// </summary>
    private void StopLiveViewOnDevice()
    {
        _liveOn = false;
        _liveRunning = false;
    }

    public LiveStatus GetLiveStatus()
    {
        if (!_ready) return new LiveStatus(false, 0, 0, null!);
        if (_liveRunning) return new LiveStatus(true, 640, 424, LiveMjpegPath);
        // With no session open, ListDevices enumerates again even though refresh is false. A known
        // body gets the stream path so a client can ask for live view.
        return ListDevices(refresh: false).Devices.Count != 0 ? new LiveStatus(false, 0, 0, LiveMjpegPath) : new LiveStatus(false, 0, 0, null!);
    }

    // --- Sélection du boîtier ------------------------------------------------

    public CameraDeviceList ListDevices(bool refresh = true)
    {
        if (!_ready) return new CameraDeviceList(true, Array.Empty<CameraDevice>(), null, _error);
        try
        {
            List<SonyInfo> cams;
            // With a session open and no refresh requested, the cached list is returned without
            // touching WPD.
            if (refresh || _device is null) cams = EnumerateAndRemember();
            else lock (_inventoryGate) cams = _lastSeen;
            // An empty list is still a success, with NoSonyHint as its message.
            return Describe(cams, cams.Count == 0 ? NoSonyHint : null);
        }
        catch (Exception ex)
        {
            return new CameraDeviceList(false, Array.Empty<CameraDevice>(), null, ex.Message);
        }
    }

    /// <summary>
    /// Accepts "sony:N", "N" or an empty id (meaning 0), with the prefix matched
    /// case-insensitively. Example: "sony:1" gives 1, while "-1" is rejected. The index is checked
    /// against a fresh enumeration and only stored; the next EnsureSession sees a different PnpId
    /// and reopens.
    /// </summary>
    public CameraSelectResult SelectDevice(string deviceId)
    {
        var text = deviceId?.Trim() ?? "";
        if (text.StartsWith("sony:", StringComparison.OrdinalIgnoreCase)) text = text["sony:".Length..];
        if (!int.TryParse(text.Length == 0 ? "0" : text, out var index) || index < 0)
        {
            return new CameraSelectResult(false, null, "Identifiant Sony invalide : « " + deviceId + " ».");
        }
        if (!_ready) return new CameraSelectResult(false, null, _error ?? "Module Sony indisponible.");
        var count = ListDevices(true).Devices.Count;
        if (index >= count)
        {
            return new CameraSelectResult(false, null, $"Boîtier Sony index {index} introuvable ({count} détecté(s)).");
        }
        _selectedIndex = index;
        _thread.Wake();
        return new CameraSelectResult(true, $"sony:{index}", null);
    }

    /// <summary>Noms sous lesquels les boîtiers vus peuvent apparaître ailleurs sur la machine.</summary>
    public IReadOnlyList<string> ClaimedDeviceNames()
    {
        // Lists each body's raw name, model name and "Sony " plus model name, drops blanks and
        // removes duplicates case-insensitively.
        lock (_inventoryGate)
        {
            return _lastSeen.SelectMany(c => new[] { c.RawName, c.Name, "Sony " + c.Name })
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Enumerates only when the cached list is empty. Example: with two bodies and index 2 it
    /// returns null, and EnsureSession throws NoSonyHint.
    /// </summary>
    private string? SelectedPnpId()
    {
        List<SonyInfo> cams;
        lock (_inventoryGate) cams = _lastSeen;
        if (cams.Count == 0) cams = EnumerateAndRemember();
        var index = _selectedIndex;
        return index < cams.Count ? cams[index].PnpId : null;
    }

    private CameraDeviceList Describe(IReadOnlyList<SonyInfo> cams, string? error)
    {
        var selected = _selectedIndex;
        return new CameraDeviceList(true,
            cams.Select((c, i) => new CameraDevice($"sony:{i}", CameraLabels.SonyPrefix + c.Name, i, i == selected)).ToList(),
            cams.Count > 0 ? $"sony:{selected}" : null, error);
    }

    /// <summary>
    /// Ordering by PnpId keeps the "sony:N" indexes stable across enumerations while the same
    /// bodies stay plugged in. Runs on the calling thread.
    /// </summary>
    private List<SonyInfo> EnumerateAndRemember()
    {
        var cams = WpdInventory.Enumerate()
            .Where(WpdInventory.IsSony)
            .OrderBy(d => d.PnpId, StringComparer.OrdinalIgnoreCase)
            .Select(d => new SonyInfo(WpdInventory.ModelName(d), d.FriendlyName.Trim(), d.PnpId))
            .ToList();
        lock (_inventoryGate) _lastSeen = cams;
        return cams;
    }

    public void Dispose() => _thread.Dispose();
}
