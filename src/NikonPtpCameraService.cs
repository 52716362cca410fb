using System.Diagnostics;
using SixLabors.ImageSharp;
using Quabetro.Hardware.Services.Canon;
using Quabetro.Hardware.Services.Nikon;

namespace Quabetro.Hardware.Services;

/// <summary>Boîtier Nikon par USB, sans SDK ni logiciel tiers : protocole <b>PTP</b> porté sur le fil WPD.
/// <para>Pour chaque photo l’appareil ouvre une session PTP, lit GetDeviceInfo pour connaître les commandes prises en
/// charge, fixe la destination (carte ou mémoire tampon), déclenche avec ou sans AF, attend l’objet puis le transfère
/// vers le PC. Si la carte est absente, pleine ou refusée, la pose est refaite en mémoire tampon.</para>
/// <para>Le même fil sert la visée : <c>0x9201</c> la démarre, <c>0x9203</c> relit les vues (JPEG), <c>0x9202</c>
/// l’arrête. Faute de lecteur depuis <see cref="LiveIdleTimeout"/>, la visée s’arrête d’elle-même.</para>
/// <para>Ce module ne pilote <b>pas</b> le choix du logement : sur un boîtier muni de deux logements, fixez la
/// destination dans son propre menu.</para>
/// </summary>
public sealed partial class NikonPtpCameraService : ITetheredCamera, ICameraService, ICaptureProgress, IDisposable
{
    /// <summary>Sans lecteur depuis ce délai, la visée s’arrête pour rendre la session du boîtier.</summary>
    private static readonly TimeSpan LiveIdleTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan BusyRetryBudget = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ShotReadyBudget = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan LiveStartBudget = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PrefocusBudget = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ProbeDelayWithEvents = TimeSpan.FromSeconds(1);
    /// <summary>Au-delà, la mise au point anticipée est trop vieille pour valoir une netteté — elle s’effectue au
    /// déclenchement comme si elle n’avait pas eu lieu.</summary>
    private static readonly TimeSpan PrefocusValidity = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(20);

    /// <summary>Intervalle entre deux lectures de vue (~20 i/s).</summary>
    private const int LiveFrameIntervalMs = 50;
    private const int LiveRetryMs = 60;
    /// <summary>Laisse l’obturateur miroir se refermer avant la pose qui suit l’arrêt de la visée.</summary>
    private const int LiveSettleMs = 250;
    /// <summary>Tempo du fil de contrôle à l’arrêt : assez bref pour servir la demande du lecteur à temps.</summary>
    private const int IdleTickMs = 50;
    /// <summary>Au-delà, la visée est tenue pour refusée par le boîtier et abandonnée — pour ne pas redémarrer à
    /// l’infini.</summary>
    private const int MaxLiveStartsWithoutFrame = 3;
    /// <summary>Sondes refusées consécutivement avant de relancer la visée : un échec isolé ne coupe pas une visée
    /// saine.</summary>
    private const int MaxLiveFrameFailures = 30;
    private const int BusyRetryDelayMs = 150;
    private const int ReadyPollMs = 40;
    private const int EventPollMs = 80;
    private const int ProbeIntervalMs = 250;
    /// <summary>Délai avant le nouvel essai d’une pose qui n’a pas déclenché.</summary>
    private const int NotFiredRetryDelayMs = 500;
    private const int RawOnlyGraceMs = 3000;
    private const int MaxDrainRounds = 5;
    private const string RawOnlyMessage = "Le boîtier Nikon enregistre en RAW (NEF) : réglez la qualité d’image sur JPEG (Fine), puis réessayez.";
    private const string LiveViewUnsupportedCaptureOk = "Ce boîtier Nikon ne propose pas la visée par USB. La prise de vue reste prise en charge (sans aperçu en direct). Réglez la qualité d’image en JPEG.";
    private const string LiveViewUnsupportedNoCapture = "Ce boîtier Nikon ne propose pas la visée par USB et n’expose pas de déclenchement tethered — utilisez un autre boîtier (D5300 / Z…), ou une webcam.";
    private const string NoNikonHint = "Aucun boîtier Nikon détecté. Allumez le boîtier et branchez le câble USB (si le menu Configuration propose une option USB, choisissez « MTP/PTP »). Fermez dslrBooth, Nikon Transfer, NX Tether, Camera Control Pro et Nikon Webcam Utility (un seul logiciel pilote le boîtier à la fois), puis actualisez.";

    private static string TransferTimeoutMessage()
        => $"Délai dépassé en attendant la photo Nikon — aucune photo reçue en {TransferTimeout.TotalSeconds:0} s.";

    private readonly ILogger<NikonPtpCameraService> _logger;
    private readonly DeviceThread _thread;
    private volatile bool _ready;
    private volatile string? _error;
    private volatile int _selectedIndex;
    private readonly EvfFrameBuffer _frames = new();

    // Session PTP ouverte avec le boîtier : seul le fil s’en sert, le reste seulement lit un état (modèle, visée).
    private WpdPtpDevice? _device;
    private string? _sessionPnpId;
    private IReadOnlySet<ushort>? _operations;
    private bool _liveOn;
    private byte? _recordingMediaSet; // destination déjà envoyée au boîtier sur cette session
    private bool _cardUnavailable;   // le boîtier a refusé la carte sur cette session : repli en mémoire tampon
    private long _prefocusedAt;      // Environment.TickCount64 de la dernière mise au point anticipée ; 0 aucune
    private int _liveStartsWithoutFrame;   // visées démarrées sans qu’aucune trame ne soit encore arrivée
    private int _liveFrameFailures;        // sondes refusées depuis la dernière trame reçue ou la dernière relance

    // État publié par le fil du boîtier et lu par les contrôleurs.
    private volatile bool _sessionOpen;
    private volatile bool _liveRunning;
    private volatile bool _liveRequested;
    private volatile string? _liveError;
    private long _lastReaderTicks;
    private int _captureBusy;
    private long _shotsFired;
    private volatile string? _captureStage; // CaptureStage : étape en cours, pour le message d'attente côté borne
    private long _liveReaderSeq; // monotone : un nouveau lecteur = un numéro de plus
    private const int MaxLiveReaders = 2;
    private volatile bool _saveToCard; // écran « Carte mémoire » : la borne choisit par USB, défaut la mémoire tampon
    private volatile int _liveWidth;
    private volatile int _liveHeight;

    /// <summary>Dernière erreur de visée, pour l’écran de la borne.</summary>
    public string? LiveViewError => _liveError;
    /// <summary>La visée tourne sur le boîtier.</summary>
    public bool LiveViewRunning => _liveRunning;
    /// <summary>Démarre la visée tant que des lecteurs sont tirés ; s’arrête d’elle-même faute de lecteur depuis
    /// <see cref="LiveIdleTimeout"/>.</summary>
    public bool EnsureLiveView(out string? error)
    {
        if (!_ready || _thread is null)
        {
            error = _error ?? "Module Nikon indisponible.";
            return false;
        }
        KeepLiveViewAlive();
        _liveRequested = true;
        _thread.Wake();
        error = null;
        return true;
    }
    public long RegisterLiveReader() => Interlocked.Increment(ref _liveReaderSeq);
    /// <summary>
    /// With MaxLiveReaders at 2, only the two newest readers stay current. For example, if readers
    /// 5 and 6 are active and reader 7 registers, the sequence becomes 7, and 7 − 5 = 2 marks
    /// reader 5 as superseded.
    /// </summary>
    public bool IsLiveReaderSuperseded(long readerId) => Interlocked.Read(ref _liveReaderSeq) - readerId >= MaxLiveReaders;
    /// <summary>Tient la visée active tant qu’un lecteur la tire.</summary>
    public void KeepLiveViewAlive() => Interlocked.Exchange(ref _lastReaderTicks, DateTime.UtcNow.Ticks);
    public ulong LiveFrameSequence => _frames.Sequence;
    public Task<(byte[] Data, ulong Sequence)?> NextLiveFrameAsync(ulong after, TimeSpan timeout, CancellationToken cancellationToken)
        => _frames.NextAsync(after, timeout, cancellationToken);
    public void StopLiveView()
    {
        _liveRequested = false;
        _thread?.Wake();
    }

    public NikonPtpCameraService(ILogger<NikonPtpCameraService> logger)
    {
        _logger = logger;
        // A negative value is clamped to 0. An unparsable value or no value selects index 0.
        _selectedIndex = int.TryParse(Environment.GetEnvironmentVariable("HARDWARE_NIKON_INDEX"), out var n) ? Math.Max(0, n) : 0;
        _thread = new DeviceThread(
            "nikon-ptp",
            Initialize,
            Tick,
            Shutdown,
            () => { },
            "Nikon", "nikon", logger);
        // Bornée : sans réponse du pilote, on n’attend pas indéfiniment l’initialisation.
        if (!_thread.WaitStarted(StartupWait))
        {
            _error = "Module Nikon : l’initialisation ne répond pas — redémarrez la borne.";
            _logger.LogError("[nikon] initialisation WPD sans réponse après {Seconds} s", StartupWait.TotalSeconds);
        }
    }

    public string Brand => "Nikon";
    public string BackendName => "nikon-ptp";
    public string LiveMjpegPath => "/live/nikon.mjpg";
    public bool SdkAvailable => _ready;
    public string? SdkError => _error;
    /// <summary>Une prise de vue est en cours (attente transfert, pause visée, netteté).</summary>
    public bool CaptureInProgress => Volatile.Read(ref _captureBusy) > 0;
    /// <summary>Déclenchements réellement faits depuis l’allumage de la borne.</summary>
    public long ShotsFired => Interlocked.Read(ref _shotsFired);
    /// <summary>Ce que la prise de vue attend en ce moment — affiché par la borne, pour expliquer un délai.</summary>
    public string? CaptureStage => _captureStage;

    /// <summary>Écran « Carte mémoire ». <c>true</c> enregistre la photo sur la carte du boîtier ; <c>false</c>
    /// (défaut) en mémoire tampon, vers le PC seul.</summary>
    public bool SaveToCard { get => _saveToCard; set => _saveToCard = value; }

    private bool Initialize()
    {
        try
        {
            var devices = EnumerateAndRemember();
            _ready = true;
            _error = null;
            _logger.LogInformation("[nikon] WPD prêt — {Count} boîtier(s) Nikon vu(s){Names}",
                devices.Count,
                devices.Count == 0 ? "" : " : " + string.Join(", ", devices.Select(c => c.Name)));
            return true;
        }
        catch (Exception ex)
        {
            _error = "Pilote Windows des appareils photo (WPD) indisponible — sur une édition Windows « N », installez le Media Feature Pack.";
            _logger.LogWarning(ex, "[nikon] WPD indisponible");
            return false;
        }
    }

    /// <summary>Sert la visée : démarrage, lecture bornée, arrêt faute de lecteur.</summary>
    private int Tick()
    {
        var delay = ServiceLiveView();
        // The idle check runs after live view has been serviced, so a view that was just stopped
        // also frees the session in the same tick.
        CloseSessionIfIdle();                // libère le canal du boîtier dès que plus personne ne l’utilise
        return delay;
    }

    private void Shutdown()
    {
        _liveRequested = false;
        try { CloseSession(); } catch (Exception ex) { _logger.LogDebug(ex, "[nikon] fermeture de session à l'arrêt"); }
        _frames.Clear();
        _ready = false;
    }

    public async Task<CaptureResult> CaptureAsync(string savePath, bool mirror = false, int rotationDeg = 0, CancellationToken cancellationToken = default)
    {
        if (!_ready || _thread is null)
        {
            return new CaptureResult(false, null, null, null, _error ?? "Module Nikon indisponible.",
                "camera_not_found", null);
        }
        // _captureBusy is a counter, not a flag. The stage text is cleared only when the last
        // overlapping capture ends.
        Interlocked.Increment(ref _captureBusy);
        _captureStage = "attente du fil du boîtier, pris par une autre tâche";
        KeepLiveViewAlive(); // la visée vit le temps de la pose suivante
        try
        {
            var started = Stopwatch.StartNew();
            NikonShot shot;
            try
            {
                shot = await _thread.InvokeAsync(() => CaptureOnThread(savePath, cancellationToken, keepLiveView: true),
                    cancellationToken).ConfigureAwait(false);
            }
            // Le boîtier n’a pas déclenché : rien d’irréversible n’a eu lieu, une session neuve un peu plus tard suffit.
            catch (NikonNotFiredException notFired) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(notFired.InnerException, "[nikon] boîtier non déclenché ({Error}) — nouvel essai sur une session neuve", notFired.Message);
                await Task.Delay(NotFiredRetryDelayMs, cancellationToken).ConfigureAwait(false);
                shot = await _thread
                    .InvokeAsync(() => CaptureOnThread(savePath, cancellationToken, keepLiveView: false),
                        cancellationToken).ConfigureAwait(false);
            }
            var captured = started.ElapsedMilliseconds;
            _captureStage = "mise en forme de la photo reçue";
            var rotatedDeg = TetheredShot.ApplyGeometry(savePath, mirror, rotationDeg);
            var cameraMs = started.ElapsedMilliseconds - captured;

            var info = Image.Identify(SafeImageDecoding.Options, savePath);
            _logger.LogInformation("[nikon] photo {W}×{H} en {Total} ms (boîtier {Shot} ms dont photo prête après {Transfer} ms · géométrie {Geometry} ms)",
                info.Width, info.Height, started.ElapsedMilliseconds, captured, shot.TransferWaitMs, cameraMs);
            return new CaptureResult(true, savePath, info.Width, info.Height, null, null, rotatedDeg);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[nikon] capture failed");
            // Le boîtier sait pourquoi il refuse : la borne le dit elle aussi.
            return new CaptureResult(false, null, null, null, ex.Message, CaptureCodeOf(ex), null);
        }
        finally
        {
            KeepLiveViewAlive();
            if (Interlocked.Decrement(ref _captureBusy) == 0) { _captureStage = null; }
            _thread.Wake();
        }
    }

    /// <summary>Mise au point anticipée pendant la visée : la position est gardée jusqu’au déclenchement.</summary>
    public Task<bool> PrefocusAsync(CancellationToken cancellationToken = default)
    {
        // Prefocus is refused during a capture and also requires live view, which PrefocusOnThread
        // checks.
        if (!_ready || _thread is null || CaptureInProgress) { return Task.FromResult(false); }
        return _thread.InvokeAsync(PrefocusOnThread, cancellationToken);
    }

    /// <summary>L’exposition que le boîtier déclare — mode, vitesse et mise au point, lus par la même session que la
    /// prise de vue et la visée.</summary>
    public Task<CameraExposure?> ReadExposureAsync(CancellationToken cancellationToken = default)
    {
        if (!_ready || _thread is null || CaptureInProgress) { return Task.FromResult<CameraExposure?>(null); }
        return _thread.InvokeAsync(ReadExposureOnThread, cancellationToken);
    }

    private CameraExposure? ReadExposureOnThread()
    {
        try
        {
            var device = EnsureSession();
            uint? ReadU32(ushort property)
            {
                var response = device.ExecuteRead(PtpOp.GetDevicePropValue, property);
                // A reply shorter than the value's width gives null rather than a partial read.
                return response.Ok && response.Data.Length >= 4 ? BitConverter.ToUInt32(response.Data, 0) : null;
            }
            ushort? ReadU16(ushort property)
            {
                var response = device.ExecuteRead(PtpOp.GetDevicePropValue, property);
                return response.Ok && response.Data.Length >= 2 ? BitConverter.ToUInt16(response.Data, 0) : null;
            }
            var programValue = ReadU16(PtpProp.ExposureProgramMode);
            var focusMode = CameraFocus.Nikon(ReadU16(PtpProp.FocusMode));
            var exposureTime = ReadU32(PtpProp.ExposureTime);
            var programSeconds = CameraExposureFacts.PtpShutterSeconds(exposureTime);
            var bulb = CameraExposureFacts.PtpBulb(exposureTime);
            // The Nikon-specific exposure property is read only when the standard property gives
            // neither a shutter time nor bulb.
            if (programSeconds is null && !bulb)
            {
                var encoded = ReadU32(PtpProp.NikonExposureTime);
                programSeconds = CameraExposureFacts.NikonShutterSeconds(encoded);
                bulb = CameraExposureFacts.PtpBulb(encoded);
            }
            _logger.LogDebug("[nikon] exposition · mode=0x{Mode:X4} vitesse={Seconds}", programValue.GetValueOrDefault(), programSeconds);
            return new CameraExposure(
                Brand,
                CameraExposureFacts.PtpMode(programValue),
                programSeconds,
                bulb,
                focusMode,
                null);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[nikon] exposition illisible");
            // If the device is gone, the session is closed so the next call opens a new one.
            if (ex is WpdException { DeviceGone: true }) { CloseSession(); }
            return null;
        }
        finally { CloseSessionIfIdle(); }
    }

    private bool PrefocusOnThread()
    {
        // The previous prefocus is cleared first, so any failed or refused attempt leaves no stale
        // position to fire on.
        _prefocusedAt = 0;
        var device = _device;
        if (device is null || !_liveOn || CaptureInProgress || !Supports(PtpOp.NikonAfDrive)) { return false; }
        try
        {
            var focusMode = ReadFocusMode(device);
            NoteFocusMode(focusMode);
            // In modes that need no prefocus, the method reports success but records no time, so
            // Fire still uses the AF triggers.
            if (!CameraFocus.NeedsPrefocus(focusMode)) { return true; }
            var started = Environment.TickCount64;
            var code = RetryWhileBusy(() => device.Execute(PtpOp.NikonAfDrive).Code);
            if (code == PtpCode.Ok) { code = WaitUntilReady(device, PrefocusBudget, pumpLiveView: true); }
            switch (code)
            {
                case PtpCode.OutOfFocus:
                    _prefocusedAt = Environment.TickCount64;
                    _logger.LogInformation("[nikon] pas de netteté en {Ms} ms — la borne relancera la mise au point",
                        _prefocusedAt - started);
                    return false;
                case PtpCode.Ok:
                case PtpCode.OperationNotSupported:
                    _prefocusedAt = Environment.TickCount64;
                    _logger.LogInformation("[nikon] mise au point anticipée en {Ms} ms", _prefocusedAt - started);
                    return true;
                default:
                    _logger.LogInformation("[nikon] mise au point anticipée refusée ({Error}) — elle se fera au déclenchement",
                        Ptp.Describe(code));
                    return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "[nikon] mise au point anticipée impossible");
            if (ex is WpdException { DeviceGone: true })
            {
                CloseSession();
            }
            return false;
        }
    }

    /// <summary><c>null</c> quand le boîtier ne dit pas quel mode de mise au point il emploie.</summary>
    private static string? ReadFocusMode(WpdPtpDevice device)
    {
        try
        {
            var response = device.ExecuteRead(PtpOp.GetDevicePropValue, PtpProp.FocusMode);
            return response.Ok && response.Data.Length >= 2
                ? CameraFocus.Nikon(BitConverter.ToUInt16(response.Data, 0))
                : null;
        }
        catch (Exception ex) when (ex is not WpdException { DeviceGone: true })
        {
            return null;
        }
    }

    /// <summary>Journalise le mode de mise au point du boîtier, une fois par changement.</summary>
    private string? _focusModeLogged = "";
    private void NoteFocusMode(string? focusMode)
    {
        if (focusMode == _focusModeLogged) { return; }
        _focusModeLogged = focusMode;
        _logger.LogInformation(focusMode switch
        {
            "manual" => "[nikon] mise au point manuelle (M) — aucune mise au point lancée par la borne",
            "tracking" => "[nikon] AF continu (AF-C / AF-F) — le boîtier suit le sujet, aucune mise au point lancée par la borne",
            "single" => "[nikon] AF ponctuel (AF-S) — une mise au point par pose, pendant le décompte",
            _ => "[nikon] mode de mise au point illisible — une mise au point par pose, pendant le décompte",
        });
    }

    /// <summary>La mise au point anticipée ne sert qu’une fois ; au-delà de sa durée de vie, elle ne fait plus preuve de rien.</summary>
    private bool ConsumePrefocus()
    {
        var at = _prefocusedAt;
        _prefocusedAt = 0;
        // For example, a prefocus at TickCount64 100000 stays usable up to 130000 with
        // PrefocusValidity at 30 s, and only while live view is still on.
        return _liveOn && at != 0 && Environment.TickCount64 - at <= (long)PrefocusValidity.TotalMilliseconds;
    }

    /// <summary>Suivi d’un déclenchement sur le fil du boîtier. <see cref="Fired"/> dit si le boîtier a effectivement
    /// déclenché : sinon, la pose peut être retentée sans risque.</summary>
    private sealed class ShotProgress { public bool Fired; }
    /// <summary>Échec sans déclenchement : aucune photo n’a été prise, un nouvel essai sur une session neuve peut suffire.</summary>
    private sealed class NikonNotFiredException(Exception inner) : InvalidOperationException(inner.Message, inner);
    /// <summary>Refus d’une commande, avec le code PTP du boîtier.</summary>
    private sealed partial class NikonCallException : InvalidOperationException
    {
        public NikonCallException(string step, ushort code) : base(step + " : " + Ptp.Describe(code)) => Code = code;

        public ushort Code { get; }
    }

    private readonly record struct NikonShot(long TransferWaitMs);

    private NikonShot CaptureOnThread(string savePath, CancellationToken ct, bool keepLiveView)
    {
        var progress = new ShotProgress();
        try { return CaptureOnThreadCore(savePath, ct, progress, keepLiveView); }
        catch (Exception ex)
        {
            CloseSession();                  // PTP ne garantit pas qu’une commande avortée libère le déclenchement
            // Only a failure that happened before the shutter fired is wrapped as
            // NikonNotFiredException, and that wrapping is what allows the one retry in
            // CaptureAsync. Cancellation is rethrown unchanged so the retry never runs for it. Any
            // failure after Fired is set also passes through unchanged, so a shot already taken is
            // never taken twice.
            if (!progress.Fired && ex is not OperationCanceledException) { throw new NikonNotFiredException(ex); }
            throw;
        }
    }

    private NikonShot CaptureOnThreadCore(string savePath, CancellationToken ct, ShotProgress progress, bool keepLiveView)
    {
        ct.ThrowIfCancellationRequested();
        _captureStage = "ouverture de la session avec le boîtier";
        var device = EnsureSession();

        // The first attempt keeps live view running. Only the retry stops it, then waits
        // LiveSettleMs before reaching the trigger.
        if (_liveOn && !keepLiveView)
        {
            StopLiveViewOnDevice();
            Thread.Sleep(LiveSettleMs);
        }

        _captureStage = "réglages avant le déclenchement";
        WaitUntilReady(device, BusyRetryBudget);
        PrepareRecordingTarget(device);

        // This cleanup must come before Fire. Otherwise WaitForPhoto could pick up an earlier
        // object or event and finish this capture with a different photo.
        DiscardStaleSdramPhoto(device);     // une photo d’un essai raté n’a pas sa place dans celui-ci
        DrainEvents(device);                // aucun événement périmé ne donnera l’adresse d’une autre photo
        ct.ThrowIfCancellationRequested();

        _captureStage = "déclenchement, mise au point comprise";
        var code = Fire(device);
        // The card fallback applies only while the card is the active target. FallBackToSdram sets
        // _cardUnavailable, so ToCardNow is false for the second Fire and for the rest of the
        // session.
        if (ToCardNow && IsCardProblem(code))
        {
            // Carte pleine, refusée ou absente : nouvel essai en mémoire tampon, retenu pour les poses suivantes.
            _logger.LogWarning("[nikon] carte indisponible au déclenchement ({Error}) — nouvel essai en mémoire tampon",
                Ptp.Describe(code));
            FallBackToSdram(device);
            code = Fire(device);
        }
        Check(code, "Déclenchement");
        // Fired is set only after Check accepts the trigger code. A refused or failed trigger
        // therefore still counts as not fired and can be retried.
        progress.Fired = true;
        Interlocked.Increment(ref _shotsFired);

        _captureStage = "attente de la photo — le boîtier a déclenché, rien n’est encore arrivé";
        var directory = Path.GetDirectoryName(savePath);
        // An empty directory part means savePath is relative to the working directory, so no
        // directory is created.
        if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); }

        var transferStarted = Environment.TickCount64;
        var (handle, info) = WaitForPhoto(device, ct);
        var transferWaitMs = Environment.TickCount64 - transferStarted;

        _captureStage = "transfert de la photo vers le PC";
        var response = device.ExecuteRead(PtpOp.GetObject, handle);
        Check(response.Code, "Transfert de la photo");
        // An empty transfer is rejected before anything is written to savePath.
        if (response.Data.Length == 0) { throw new InvalidOperationException("Transfert de la photo : le boîtier n’a rien envoyé."); }

        File.WriteAllBytes(savePath, response.Data);
        _logger.LogInformation("[nikon] captured {Path} ({Bytes} octets, fichier caméra {Name})",
            savePath, response.Data.Length, info.FileName);
        return new NikonShot(transferWaitMs);
    }

    /// <summary>Déclenche sur la mise au point anticipée si elle est encore valable, sinon avec AF ; si l’AF ne trouve
    /// pas de netteté, une photo sans AF est tentée.</summary>
    private ushort Fire(WpdPtpDevice device)
    {
        // ConsumePrefocus clears the stored time even when it returns false, so a prefocus is
        // never used for two shots.
        if (ConsumePrefocus())
        {
            var code = Trigger(device, autofocus: false);
            if (code == PtpCode.Ok)
            {
                _logger.LogInformation("[nikon] déclenché sur la mise au point anticipée");
                return code;
            }
            _logger.LogInformation("[nikon] déclenchement direct refusé ({Error}) — déclenchement avec AF",
                Ptp.Describe(code));
        }
        var primary = Trigger(device, autofocus: true);
        // Only OutOfFocus leads to a second try without AF. Any other refusal is returned as it
        // is.
        if (primary != PtpCode.OutOfFocus) { return primary; }
        var fallback = Trigger(device, autofocus: false);
        if (fallback == PtpCode.Ok)
        {
            _logger.LogInformation("[nikon] AF en échec — photo prise sans autofocus");
            return fallback;
        }
        _logger.LogWarning("[nikon] déclenchement sans AF refusé : {Error}", Ptp.Describe(fallback));
        // If the no-AF attempt is refused, the caller receives OutOfFocus, so the kiosk reports a
        // focus failure rather than the secondary code.
        return PtpCode.OutOfFocus;
    }

    /// <summary>Une tentative de déclenchement : les commandes candidates sont essayées dans l’ordre, une commande non
    /// prise en charge fait passer à la suivante. Après acceptation, on attend que le boîtier soit de nouveau prêt.</summary>
    private ushort Trigger(WpdPtpDevice device, bool autofocus)
    {
        // If no candidate command is supported, or every candidate reports not supported, the
        // result is OperationNotSupported.
        var last = PtpCode.OperationNotSupported;
        foreach (var (operation, parameters) in autofocus ? AutofocusTriggers() : DirectTriggers())
        {
            var code = RetryWhileBusy(() => device.Execute(operation, parameters).Code);
            if (code == PtpCode.OperationNotSupported)
            {
                last = code;
                _logger.LogDebug("[nikon] déclenchement 0x{Op:X4} non pris en charge — essai suivant", operation);
                continue;
            }
            if (code != PtpCode.Ok) { return code; }
            var exposed = WaitUntilReady(device, ShotReadyBudget);
            // After an accepted trigger, only OutOfFocus from the ready wait is passed on, so Fire
            // can retry without AF. Any other outcome of the wait, including a still-busy timeout,
            // counts as Ok.
            return exposed == PtpCode.OutOfFocus ? exposed : PtpCode.Ok;
        }
        return last;
    }

    /// <summary>Déclenchements avec mise au point, selon la destination choisie.</summary>
    private IEnumerable<(ushort Op, uint[] Params)> AutofocusTriggers()
    {
        // Card triggers are tried in this order, and the first command the camera supports and
        // accepts wins. The memory-buffer list ends with the direct triggers as a last resort.
        if (ToCardNow)
        {
            if (Supports(PtpOp.NikonCaptureToMedia)) { yield return (PtpOp.NikonCaptureToMedia, [Ptp.CaptureWithAf, Ptp.CaptureToCard]); }
            if (Supports(PtpOp.InitiateCapture)) { yield return (PtpOp.InitiateCapture, [0, 0]); }
        }
        else
        {
            if (Supports(PtpOp.NikonAfCaptureSdram)) { yield return (PtpOp.NikonAfCaptureSdram, []); }
            if (Supports(PtpOp.NikonCaptureToMedia)) { yield return (PtpOp.NikonCaptureToMedia, [Ptp.CaptureWithAf, MediaParameter]); }
            if (Supports(PtpOp.InitiateCapture)) { yield return (PtpOp.InitiateCapture, [0, 0]); }
            foreach (var direct in DirectTriggers()) { yield return direct; }
        }
    }

    /// <summary><c>0</c> la carte du boîtier, <c>1</c> la mémoire tampon — l’écran « Carte mémoire » du dialogue de
    /// la borne.</summary>
    private uint MediaParameter => ToCardNow ? Ptp.CaptureToCard : Ptp.CaptureToSdram;

    /// <summary>Déclenchements sans mise au point.</summary>
    private IEnumerable<(ushort Op, uint[] Params)> DirectTriggers()
    {
        if (ToCardNow && Supports(PtpOp.NikonCaptureToMedia)) { yield return (PtpOp.NikonCaptureToMedia, [Ptp.CaptureNoAf, Ptp.CaptureToCard]); }
        if (Supports(PtpOp.NikonCapture)) { yield return (PtpOp.NikonCapture, [Ptp.CaptureNoAf]); }
        if (Supports(PtpOp.NikonCaptureToMedia)) { yield return (PtpOp.NikonCaptureToMedia, [Ptp.CaptureNoAf, MediaParameter]); }
    }

    /// <summary>Attend la remise d’une photo JPEG : par les événements du boîtier quand il en envoie, sinon (et en
    /// repli) par une sonde régulière de l’objet en mémoire tampon. Une photo non JPEG est effacée ; si seules de
    /// telles photos arrivent, l’attente s’arrête avec un message explicite.</summary>
    private (uint Handle, Ptp.ObjectInfo Info) WaitForPhoto(WpdPtpDevice device, CancellationToken ct)
    {
        var events = Supports(PtpOp.NikonGetEvent);
        var deadline = Environment.TickCount64 + (long)TransferTimeout.TotalMilliseconds;
        // When the camera sends events, probing the buffer object waits ProbeDelayWithEvents (1 s)
        // so events get the first chance to name the new object. Without events, probing starts at
        // once. After that it runs at most every ProbeIntervalMs (250 ms), and only when no handle
        // is queued.
        var probeAfter = Environment.TickCount64 + (events ? (long)ProbeDelayWithEvents.TotalMilliseconds : 0);
        long nextProbe = 0;
        var pending = new Queue<uint>();
        var rawOnlyDeadline = 0L;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (events)
            {
                foreach (var evt in ReadEvents(device))
                {
                    // A handle that is already queued is not added twice, even if several events
                    // name it.
                    if (Ptp.AddedObjectHandle(evt) is { } handle && !pending.Contains(handle)) { pending.Enqueue(handle); }
                }
            }
            var now = Environment.TickCount64;
            if (pending.Count == 0 && now >= probeAfter && now - nextProbe >= ProbeIntervalMs)
            {
                nextProbe = now;
                if (ReadObjectInfo(device, PtpObject.Sdram) is not null) { pending.Enqueue(PtpObject.Sdram); }
            }
            while (pending.TryDequeue(out var handle))
            {
                // An object whose info cannot be read is dropped from the queue and not retried.
                // The buffer probe can queue it again later.
                if (ReadObjectInfo(device, handle) is not { } info) { continue; }
                if (info.IsJpeg) { return (handle, info); }
                // The grace window starts at the first non-JPEG object only. For example, a NEF at
                // t = 0 ends the wait with RawOnlyMessage at t = 3000 ms unless a JPEG arrives
                // before then, for instance the second file of a RAW+JPEG pair.
                if (rawOnlyDeadline == 0) { rawOnlyDeadline = Environment.TickCount64 + RawOnlyGraceMs; }
                _logger.LogWarning("[nikon] photo non JPEG ignorée ({Name}, format 0x{Format:X4})", info.FileName, info.Format);
                DeleteFromSdram(device, handle);
            }
            if (rawOnlyDeadline != 0 && Environment.TickCount64 >= rawOnlyDeadline)
            {
                throw new InvalidOperationException(RawOnlyMessage);
            }
            if (Environment.TickCount64 >= deadline)
            {
                // The overall deadline (20 s) still applies to a raw-only window that has not yet
                // expired. In that case the raw message is reported instead of the generic
                // timeout.
                throw new TimeoutException(rawOnlyDeadline != 0
                    ? RawOnlyMessage
                    : TransferTimeoutMessage());
            }
            Thread.Sleep(EventPollMs);
        }
    }

    /// <summary>Retire de la mémoire tampon du boîtier une photo laissée d’un essai raté, avant le déclenchement.
    /// Sans cela, l’attente la trouverait et clorait la capture sur une autre photo.</summary>
    private void DiscardStaleSdramPhoto(WpdPtpDevice device)
    {
        if (ReadObjectInfo(device, PtpObject.Sdram) is not { } stale) { return; }
        _logger.LogInformation("[nikon] photo restée en mémoire tampon ({Name}) — effacée avant la suivante", stale.FileName);
        // If the delete succeeds, the read fallback below is skipped.
        if (DeleteFromSdram(device, PtpObject.Sdram)) { return; }
        // Effacement refusé ou indisponible : la lecture de l’objet vide la mémoire tampon.
        try { device.ExecuteRead(PtpOp.GetObject, PtpObject.Sdram); }
        catch (WpdException ex) when (!ex.DeviceGone) { _logger.LogDebug(ex, "[nikon] vidage de la mémoire tampon"); }
    }

    /// <summary>Efface un objet de la mémoire tampon ; <c>false</c> pour que l’appelant emprunte un autre passage.</summary>
    private bool DeleteFromSdram(WpdPtpDevice device, uint handle)
    {
        // Handles below SdramFirst are never deleted here, so objects outside the memory buffer,
        // such as card files, are left alone.
        if (!Supports(PtpOp.NikonDeleteImagesInSdram) || handle < PtpObject.SdramFirst) { return false; }
        try
        {
            var response = device.Execute(PtpOp.NikonDeleteImagesInSdram, handle);
            return response.Ok;
        }
        catch (WpdException ex) when (!ex.DeviceGone)
        {
            _logger.LogDebug(ex, "[nikon] effacement en mémoire tampon");
            return false;
        }
    }

    /// <summary>Fixe la destination des photos (carte ou mémoire tampon) et ne l’envoie au boîtier que si elle change
    /// sur cette session. Une carte refusée fait basculer en mémoire tampon.</summary>
    private void PrepareRecordingTarget(WpdPtpDevice device)
    {
        var saveToCard = ToCardNow;
        var wanted = saveToCard ? Ptp.RecordingMediaCard : Ptp.RecordingMediaSdram;
        // The target is recorded before the write is attempted. A refused value is therefore not
        // sent again on this session until ToCardNow changes.
        if (_recordingMediaSet == wanted) { return; }                    // le boîtier a déjà ce réglage
        _recordingMediaSet = wanted;                                     // on n’essaie qu’une fois pour ce boîtier
        var label = saveToCard ? "carte" : "mémoire tampon";
        try
        {
            var response = device.ExecuteWrite(PtpOp.SetDevicePropValue, Ptp.U8(wanted), PtpProp.NikonRecordingMedia);
            if (response.Ok) { return; }
            if (saveToCard)
            {
                _logger.LogWarning("[nikon] enregistrement sur la carte refusé ({Error}) — la photo part en mémoire tampon, vers le PC seul", Ptp.Describe(response.Code));
                // FallBackToSdram calls back into this method with the memory-buffer target. That
                // value differs from the recorded one, so it is written once. Because saveToCard
                // is then false, the recursion cannot happen a second time.
                FallBackToSdram(device);
                return;
            }
            _logger.LogDebug("[nikon] destination {Label} refusée : {Error}", label, Ptp.Describe(response.Code));
        }
        catch (WpdException ex) when (!ex.DeviceGone)
        {
            _logger.LogDebug(ex, "[nikon] destination {Label}", label);
            if (saveToCard) { FallBackToSdram(device); }
        }
    }

    /// <summary>La carte n’est visée que si la borne la demande et que le boîtier ne l’a pas refusée sur cette session.</summary>
    private bool ToCardNow => _saveToCard && !_cardUnavailable;

    private void FallBackToSdram(WpdPtpDevice device)
    {
        _cardUnavailable = true;
        PrepareRecordingTarget(device);
    }

    /// <summary>Carte pleine, refusée ou absente.</summary>
    private static bool IsCardProblem(ushort code) => code is PtpCode.StoreFull or PtpCode.AccessDenied or PtpCode.StoreNotAvailable;

    /// <summary>Vide les événements déjà reçus : aucun événement périmé ne désignera une photo du passé à la place de
    /// celle qu’on va capturer.</summary>
    private void DrainEvents(WpdPtpDevice device)
    {
        if (!Supports(PtpOp.NikonGetEvent)) { return; }
        for (var round = 0; round < MaxDrainRounds; round++)
        {
            // This runs at most MaxDrainRounds (5) reads, so a camera that keeps sending events
            // cannot block the capture.
            if (ReadEvents(device).Count == 0) { return; }
        }
    }

    private static IReadOnlyList<Ptp.NikonEvent> ReadEvents(WpdPtpDevice device)
    {
        try
        {
            var response = device.ExecuteRead(PtpOp.NikonGetEvent);
            return response.Ok ? Ptp.ParseNikonEvents(response.Data) : [];
        }
        catch (WpdException ex) when (!ex.DeviceGone) { return []; }
    }

    private static Ptp.ObjectInfo? ReadObjectInfo(WpdPtpDevice device, uint handle)
    {
        try
        {
            var response = device.ExecuteRead(PtpOp.GetObjectInfo, handle);
            return response.Ok ? Ptp.ParseObjectInfo(response.Data) : null;
        }
        catch (WpdException ex) when (!ex.DeviceGone) { return null; }
    }

    /// <summary>Interroge DeviceReady jusqu’à ce que le boîtier ne soit plus occupé ou que le budget soit épuisé ;
    /// pendant une mise au point anticipée, la visée continue d’être alimentée.</summary>
    private ushort WaitUntilReady(WpdPtpDevice device, TimeSpan budget, bool pumpLiveView = false)
    {
        // A camera without DeviceReady is treated as ready at once.
        if (!Supports(PtpOp.NikonDeviceReady)) { return PtpCode.Ok; }
        var deadline = Environment.TickCount64 + (long)budget.TotalMilliseconds;
        while (true)
        {
            var code = device.Execute(PtpOp.NikonDeviceReady).Code;
            // When the budget runs out, the last busy code is returned rather than thrown. Callers
            // that ignore the result, such as the one in CaptureOnThreadCore, simply go on.
            if (!Ptp.IsBusy(code) || Environment.TickCount64 >= deadline) { return code; }
            if (pumpLiveView && _liveOn && TryGetLiveFrame() is { } frame) { _frames.Publish(frame); }
            Thread.Sleep(ReadyPollMs);
        }
    }

    /// <summary>Répète la commande tant que le boîtier se dit occupé, dans la limite de <see cref="BusyRetryBudget"/>.</summary>
    private static ushort RetryWhileBusy(Func<ushort> call)
    {
        var deadline = Environment.TickCount64 + (long)BusyRetryBudget.TotalMilliseconds;
        while (true)
        {
            var code = call();
            // The call is made at least once. After BusyRetryBudget runs out, the busy code is
            // passed on to the caller.
            if (!Ptp.IsBusy(code) || Environment.TickCount64 >= deadline) { return code; }
            Thread.Sleep(BusyRetryDelayMs);
        }
    }

    private static void Check(ushort code, string step)
    {
        if (code != PtpCode.Ok) { throw new NikonCallException(step, code); }
    }

    /// <summary>Traduit un échec de prise de vue (éventuellement enveloppé) en code lisible par la borne.</summary>
    private static string? CaptureCodeOf(Exception ex)
    {
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            // Busy codes are checked before the switch, so any busy variant maps to camera_busy.
            // NikonCallException codes not listed here fall through to the next checks on the
            // inner exception.
            if (cur is NikonCallException call)
            {
                if (Ptp.IsBusy(call.Code)) { return "camera_busy"; }
                switch (call.Code)
                {
                    case PtpCode.AccessDenied: return "remote_rejected";
                    case PtpCode.StoreFull: return "card_full";
                    case PtpCode.StoreNotAvailable: return "card_missing";
                    case PtpCode.OutOfFocus: return "focus_failed";
                    case PtpCode.SessionNotOpen: return "camera_disconnected";
                    case PtpCode.OperationNotSupported: return "remote_rejected";
                }
            }
            if (cur is TimeoutException)
            {
                var inferred = CaptureFailure.InferCode(cur.Message);
                if (inferred is not null) { return inferred; }
                return "no_photo";
            }
            if (cur is WpdException { DeviceGone: true }) { return "camera_disconnected"; }
            // Comparing to NoNikonHint recognises the failure from EnsureSession when no camera is
            // selected.
            if (cur.Message.Equals(NoNikonHint, StringComparison.Ordinal)) { return "camera_not_found"; }
        }
        return CaptureFailure.CodeOf(ex);
    }

    /// <summary>Le boîtier sait déclencher vers la mémoire tampon (AF + photo ou photo directe).</summary>
    private bool SupportsSdramCapture() => Supports(PtpOp.NikonAfCaptureSdram) || Supports(PtpOp.NikonCapture);

    private string LiveViewUnsupportedMessage()
        => SupportsSdramCapture() ? LiveViewUnsupportedCaptureOk : LiveViewUnsupportedNoCapture;

    /// <summary>Opérations supposées quand GetDeviceInfo ne répond pas.</summary>
    private static readonly IReadOnlySet<ushort> DefaultOperations = new HashSet<ushort>
    {
        PtpOp.GetObjectInfo, PtpOp.GetObject, PtpOp.InitiateCapture, PtpOp.GetDevicePropValue, PtpOp.SetDevicePropValue,
        PtpOp.NikonCapture, PtpOp.NikonAfDrive, PtpOp.NikonDeleteImagesInSdram, PtpOp.NikonGetEvent,
        PtpOp.NikonDeviceReady, PtpOp.NikonAfCaptureSdram, PtpOp.NikonStartLiveView, PtpOp.NikonEndLiveView,
        PtpOp.NikonGetLiveViewImage,
    };

    private bool Supports(ushort operation) => (_operations ?? DefaultOperations).Contains(operation);

    // --- Codes PTP -----------------------------------------------------------

    /// <summary>Codes d’opérations PTP employés ici (standard et extensions Nikon).</summary>
    private static class PtpOp
    {
        public const ushort GetDeviceInfo = 0x1001;
        public const ushort GetObjectInfo = 0x1008;
        public const ushort GetObject = 0x1009;
        public const ushort InitiateCapture = 0x100E;
        public const ushort GetDevicePropValue = 0x1015;
        public const ushort SetDevicePropValue = 0x1016;
        public const ushort NikonCapture = 0x90C0;
        public const ushort NikonAfDrive = 0x90C1;
        public const ushort NikonDeleteImagesInSdram = 0x90C3;
        public const ushort NikonGetEvent = 0x90C7;
        public const ushort NikonDeviceReady = 0x90C8;
        public const ushort NikonAfCaptureSdram = 0x90CB;
        public const ushort NikonStartLiveView = 0x9201;
        public const ushort NikonEndLiveView = 0x9202;
        public const ushort NikonGetLiveViewImage = 0x9203;
        public const ushort NikonCaptureToMedia = 0x9207;
    }

    /// <summary>Propriétés PTP lues ou écrites ici.</summary>
    private static class PtpProp
    {
        public const ushort FocusMode = 0x500A;
        public const ushort ExposureTime = 0x500D;
        public const ushort ExposureProgramMode = 0x500E;
        public const ushort NikonExposureTime = 0xD100;
        public const ushort NikonRecordingMedia = 0xD10B;
        public const ushort NikonLiveViewStatus = 0xD1A2;
        public const ushort NikonLiveViewProhibit = 0xD1A4;
    }

    /// <summary>Codes de réponse PTP traités ici.</summary>
    private static class PtpCode
    {
        public const ushort Ok = 0x2001;
        public const ushort SessionNotOpen = 0x2003;
        public const ushort OperationNotSupported = 0x2005;
        public const ushort StoreFull = 0x200C;
        public const ushort AccessDenied = 0x200F;
        public const ushort StoreNotAvailable = 0x2013;
        public const ushort OutOfFocus = 0xA002;
        public const ushort NotLiveView = 0xA00B;
    }

    /// <summary>Identifiants d’objets de la mémoire tampon Nikon.</summary>
    private static class PtpObject
    {
        public const uint SdramFirst = 0xFFFF0000;
        public const uint Sdram = 0xFFFF0001;
    }

    // --- Session PTP ---------------------------------------------------------

    private WpdPtpDevice EnsureSession()
    {
        var pnpId = SelectedPnpId() ?? throw new InvalidOperationException(NoNikonHint);
        // A session is reused only for the same PnP id. Selecting another index makes the next
        // call close the old session and open a new one.
        if (_device is not null && _sessionPnpId == pnpId) { return _device; }
        if (_device is not null) { CloseSession(); }
        var device = WpdPtpDevice.Open(pnpId);
        _device = device;
        _sessionPnpId = pnpId;
        _sessionOpen = true;
        // Per-session state is reset because a new session might not keep the target that was set
        // earlier or the card refusal.
        _recordingMediaSet = null;   // nouvelle session : destination et repli carte à redéfinir
        _cardUnavailable = false;
        // A null result means DefaultOperations is used by Supports until the session closes.
        _operations = ReadOperations(device);
        return device;
    }

    /// <summary>GetDeviceInfo liste les commandes prises en charge, complétées des extensions Nikon que certains
    /// modèles taisent. <c>null</c> : boîtier muet, les commandes par défaut tiennent.</summary>
    private IReadOnlySet<ushort>? ReadOperations(WpdPtpDevice device)
    {
        try
        {
            var response = device.ExecuteRead(PtpOp.GetDeviceInfo);
            var info = response.Ok ? Ptp.ParseDeviceInfo(response.Data) : null;
            if (info is { Operations.Count: > 0 })
            {
                var operations = Ptp.AugmentOperations(info.Model, info.Operations);
                // The set counts as augmented only if AugmentOperations returned a different,
                // larger set. An unchanged set is not logged as augmented.
                var augmented = !ReferenceEquals(operations, info.Operations) && operations.Count > info.Operations.Count;
                if (augmented)
                {
                    _logger.LogInformation("[nikon] {Model} cache des commandes dans GetDeviceInfo — extensions Nikon réinjectées (visée, capture SDRAM, événements), comme libgphoto2",
                        info.Model);
                }
                _logger.LogInformation("[nikon] session ouverte · {Manufacturer} {Model} · visée={Live} · AF+photo={AfCapture} · photo directe={Direct} · récent={Recent} · événements={Events}{Augmented}",
                    info.Manufacturer, info.Model,
                    operations.Contains(PtpOp.NikonStartLiveView), operations.Contains(PtpOp.NikonAfCaptureSdram),
                    operations.Contains(PtpOp.NikonCapture), operations.Contains(PtpOp.NikonCaptureToMedia),
                    operations.Contains(PtpOp.NikonGetEvent), augmented ? " · ops+cachées" : "");
                return operations;
            }
            _logger.LogInformation("[nikon] GetDeviceInfo : {Error} — opérations par défaut", Ptp.Describe(response.Code));
        }
        catch (WpdException ex) when (!ex.DeviceGone)
        {
            _logger.LogInformation(ex, "[nikon] GetDeviceInfo illisible — opérations par défaut");
        }
        return null;
    }

    private void CloseSession()
    {
        if (_device is null) { return; }
        StopLiveViewOnDevice();
        try { _device.Dispose(); }
        catch (Exception ex) { _logger.LogDebug(ex, "[nikon] fermeture de session"); }
        _device = null;
        _sessionPnpId = null;
        _operations = null;
        _sessionOpen = false;
    }

    /// <summary>Ferme la session quand plus rien ne l’utilise : aucune pose ni visée en cours, ni demandée.</summary>
    private void CloseSessionIfIdle()
    {
        if (_device is null) { return; }
        // The session stays open while live view is on or requested, or while a capture counter is
        // held.
        if (_liveOn || _liveRequested || CaptureInProgress) { return; }
        CloseSession();
    }

    /// <summary>Tient la visée en vie tant qu’un lecteur tire — borné : au-delà de <see cref="LiveIdleTimeout"/> sans
    /// lecteur, la visée s’arrête pour rendre la session du boîtier.</summary>
    private int ServiceLiveView()
    {
        if (!_liveRequested)
        {
            if (_liveOn) { StopLiveViewOnDevice(); }
            return IdleTickMs;
        }
        // The reader timeout does not stop live view during a capture, because CaptureAsync
        // refreshes the reader time before and after the shot.
        if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastReaderTicks), DateTimeKind.Utc) > LiveIdleTimeout
            && !CaptureInProgress)
        {
            _liveRequested = false;
            StopLiveViewOnDevice();
            _frames.Clear();
            _logger.LogInformation("[nikon] visée arrêtée — plus de lecteur");
            return IdleTickMs;
        }
        if (!_liveOn)
        {
            // After MaxLiveStartsWithoutFrame (3) starts that gave no frame, live view is given up
            // until a reader asks again. ??= keeps a more specific error set earlier.
            if (_liveStartsWithoutFrame >= MaxLiveStartsWithoutFrame)
            {
                _liveStartsWithoutFrame = 0;
                _liveRequested = false;
                _liveError ??= "Le boîtier Nikon refuse la visée (Live View) — vérifiez l’objectif, la batterie et le mode de prise de vue.";
                _frames.Clear();
                LogLiveViewProhibition();
                return IdleTickMs;
            }
            try
            {
                StartLiveViewOnDevice();
                // Every start counts. Only a received frame resets this counter, in
                // TryGetLiveFrame.
                _liveStartsWithoutFrame++;
                _logger.LogInformation("[nikon] visée démarrée");
            }
            catch (NikonCallException ex) when (Ptp.IsBusy(ex.Code))
            {
                // Boîtier encore occupé : on retente bientôt.
                return LiveRetryMs;
            }
            catch (Exception ex)
            {
                _liveError = ex.Message;
                _liveRequested = false;
                _frames.Clear();
                _logger.LogWarning(ex, "[nikon] visée impossible à démarrer");
                // Boîtier absent du bus : on oublie la session et la dernière énumération.
                if (ex is WpdException { DeviceGone: true }) { ForgetDevice(); }
                return IdleTickMs;
            }
        }
        var jpeg = TryGetLiveFrame();
        if (jpeg is null) { return LiveRetryMs; }      // boîtier occupé ou pas de nouvelle image
        _frames.Publish(jpeg);
        return LiveFrameIntervalMs;
    }

    /// <summary>Passe le boîtier en visée, sauf s’il s’y trouve déjà. Un refus qui n’est pas un simple « occupé »
    /// fait journaliser les conditions d’interdiction du boîtier.</summary>
    private void StartLiveViewOnDevice()
    {
        var device = EnsureSession();
        if (!Supports(PtpOp.NikonStartLiveView) || !Supports(PtpOp.NikonGetLiveViewImage))
        {
            throw new InvalidOperationException(LiveViewUnsupportedMessage());
        }
        PrepareRecordingTarget(device);
        // If the camera already reports live view, the start command is skipped. A status that
        // cannot be read (null) counts as off.
        var alreadyOn = ReadLiveViewStatus(device) == true;
        if (!alreadyOn)
        {
            WaitUntilReady(device, BusyRetryBudget);
            var code = device.Execute(PtpOp.NikonStartLiveView).Code;
            if (code != PtpCode.Ok)
            {
                if (!Ptp.IsBusy(code)) { LogLiveViewProhibition(); }
                throw new NikonCallException("Démarrage de la visée", code);
            }
            WaitUntilReady(device, LiveStartBudget);
        }
        _liveOn = true;
        _liveRunning = true;
    }

    /// <summary>Ferme la visée de façon idempotente.</summary>
    private void StopLiveViewOnDevice()
    {
        // Called while live view is already off, this does nothing. Stopping live view also
        // invalidates the prefocus, because ConsumePrefocus needs live view on.
        if (!_liveOn) { return; }
        _prefocusedAt = 0;
        _liveOn = false;
        _liveRunning = false;
        var device = _device;
        if (device is null) { return; }
        try { device.Execute(PtpOp.NikonEndLiveView); }
        catch (Exception ex) { _logger.LogDebug(ex, "[nikon] arrêt de visée"); }
    }

    /// <summary>Récupère la vue courante : <c>null</c> si le boîtier est occupé ou sans nouvelle image — le fil
    /// réessaie presque aussitôt.</summary>
    private byte[]? TryGetLiveFrame()
    {
        var device = _device;
        if (device is null) { return null; }
        PtpResponse response;
        try { response = device.ExecuteRead(PtpOp.NikonGetLiveViewImage); }
        catch (WpdException ex)
        {
            _liveError = ex.Message;
            if (ex.DeviceGone)
            {
                _logger.LogWarning("[nikon] boîtier éteint ou débranché — session refermée");
                ForgetDevice();
                return null;
            }
            // Transport errors other than a lost device count as refused probes.
            return LiveFrameRefused();
        }

        // Occupé : l’échange ne dit rien sur la visée, qui continue.
        if (Ptp.IsBusy(response.Code)) { return null; }
        if (response.Code == PtpCode.NotLiveView)
        {
            // Only the local flags are cleared. If a reader is still asking, the next tick starts
            // live view again and counts that start.
            _liveOn = false;                           // le boîtier a quitté la visée
            _liveRunning = false;
            return null;
        }
        if (!response.Ok)
        {
            _liveError = Ptp.Describe(response.Code);
            return LiveFrameRefused();
        }

        var jpeg = Ptp.ExtractLiveViewJpeg(response.Data);
        if (jpeg is null) { return null; }
        // The size is taken from the first frame that can be decoded, then kept for later frames.
        if (_liveWidth == 0 && Ptp.JpegSize(jpeg) is (int width, int height)) { _liveWidth = width; _liveHeight = height; }
        _liveStartsWithoutFrame = 0;       // une image prise : la visée tient, le compteur de relances repart
        _liveFrameFailures = 0;
        _liveError = null;
        return jpeg;
    }

    /// <summary>Compte une sonde refusée ; au-delà de <see cref="MaxLiveFrameFailures"/> d’affilée, la visée est
    /// arrêtée pour être relancée.</summary>
    private byte[]? LiveFrameRefused()
    {
        // For example, with 60 ms retries, 30 consecutive refusals stop live view after about 1.8
        // s. The next tick then restarts it while it is still requested.
        if (++_liveFrameFailures < MaxLiveFrameFailures) { return null; }
        _liveFrameFailures = 0;
        _logger.LogInformation("[nikon] visée muette ({Error}) — relance", _liveError);
        StopLiveViewOnDevice();
        return null;
    }

    /// <summary>État de la visée sur le boîtier ; <c>null</c> s’il ne le dit pas.</summary>
    private static bool? ReadLiveViewStatus(WpdPtpDevice device)
    {
        try
        {
            var response = device.ExecuteRead(PtpOp.GetDevicePropValue, PtpProp.NikonLiveViewStatus);
            return response.Ok && response.Data.Length > 0 ? response.Data[0] != 0 : null;
        }
        catch (WpdException ex) when (!ex.DeviceGone) { return null; }
    }

    /// <summary>Journalise le masque des conditions qui interdisent la visée, pour expliquer un refus.</summary>
    private void LogLiveViewProhibition()
    {
        var device = _device;
        if (device is null) { return; }
        try
        {
            var response = device.ExecuteRead(PtpOp.GetDevicePropValue, PtpProp.NikonLiveViewProhibit);
            if (response.Ok && response.Data.Length >= 4)
            {
                _logger.LogWarning("[nikon] visée interdite par le boîtier · LiveViewProhibitCondition=0x{Mask:X8}", BitConverter.ToUInt32(response.Data, 0));
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "[nikon] LiveViewProhibitCondition"); }
    }

    private void ForgetDevice()
    {
        CloseSession();
        // Setting _lastSeenAt to MinValue makes Remembered ignore the stale list once no session
        // is open, which forces a new enumeration.
        lock (_inventoryGate) { _lastSeenAt = DateTime.MinValue; }
    }

    public LiveStatus GetLiveStatus()
    {
        if (!_ready) { return new LiveStatus(false, 0, 0, null); }
        if (_liveRunning)
        {
            var width = _liveWidth;
            // Before the first frame size is known, the status reports 640×424.
            return width != 0 ? new LiveStatus(true, width, _liveHeight, LiveMjpegPath) : new LiveStatus(true, 640, 424, LiveMjpegPath);
        }
        return ListDevices(refresh: false).Devices.Count != 0 ? new LiveStatus(false, 0, 0, LiveMjpegPath) : new LiveStatus(false, 0, 0, null);
    }

    // --- Sélection du boîtier ------------------------------------------------

    /// <summary>Un boîtier Nikon vu par WPD : modèle, nom donné par le pilote, identifiant PnP.</summary>
    private sealed record NikonInfo(string Name, string RawName, string PnpId);
    /// <summary>La dernière vue reste valable ce temps-là, même si une énumération la manque.</summary>
    private static readonly TimeSpan DeviceMemory = TimeSpan.FromSeconds(60);
    /// <summary>Sans demande d’actualisation, une énumération plus fraîche que ce délai n’est pas refaite.</summary>
    private static readonly TimeSpan EnumerationMemory = TimeSpan.FromSeconds(10);
    private readonly object _inventoryGate = new();
    private List<NikonInfo> _lastSeen = new();
    private DateTime _lastSeenAt = DateTime.MinValue;
    private DateTime _lastEnumeratedAt = DateTime.MinValue;

    public CameraDeviceList ListDevices(bool refresh = true)
    {
        if (!_ready) { return new CameraDeviceList(true, Array.Empty<CameraDevice>(), null, _error); }
        var remembered = Remembered();
        // While a session is open, the remembered list is returned even when a refresh is asked
        // for, so an enumeration that misses a busy camera cannot hide it.
        if (remembered is not null && (!refresh || _sessionOpen)) { return remembered; }
        if (!refresh)
        {
            lock (_inventoryGate)
            {
                if (DateTime.UtcNow - _lastEnumeratedAt < EnumerationMemory)
                {
                    return Describe(_lastSeen, _lastSeen.Count == 0 ? NoNikonHint : null);
                }
            }
        }
        try
        {
            var cams = EnumerateAndRemember();
            if (cams.Count > 0) { return Describe(cams, null); }
            // During a capture, an empty enumeration does not remove the known camera.
            if (CaptureInProgress && remembered is not null) { return remembered; }
            return Describe(Array.Empty<NikonInfo>(), NoNikonHint);
        }
        catch (Exception ex)
        {
            if (remembered is not null)
            {
                _logger.LogDebug(ex, "[nikon] énumération en échec — boîtier connu conservé");
                return remembered;
            }
            return new CameraDeviceList(false, Array.Empty<CameraDevice>(), null, ex.Message);
        }
    }

    public CameraSelectResult SelectDevice(string deviceId)
    {
        var index = ParseIndex(deviceId);
        if (index is null)
        {
            return new CameraSelectResult(false, null, "Identifiant Nikon invalide : « " + deviceId + " ».");
        }
        if (!_ready || _thread is null)
        {
            return new CameraSelectResult(false, null, _error ?? "Module Nikon indisponible.");
        }
        var count = (Remembered() ?? ListDevices(true)).Devices.Count;
        if (index.Value >= count)
        {
            return new CameraSelectResult(false, null, $"Boîtier Nikon index {index} introuvable ({count} détecté(s)).");
        }
        _selectedIndex = index.Value;
        _thread.Wake();
        return new CameraSelectResult(true, $"nikon:{index.Value}", null);
    }

    private static int? ParseIndex(string deviceId)
    {
        // A blank id selects index 0. Negative or non-numeric ids are rejected.
        if (string.IsNullOrWhiteSpace(deviceId)) { return 0; }
        var text = deviceId.Trim();
        if (text.StartsWith("nikon:", StringComparison.OrdinalIgnoreCase)) { text = text.Substring("nikon:".Length); }
        if (!int.TryParse(text, out var index) || index < 0) { return null; }
        return index;
    }

    /// <summary>Noms sous lesquels les boîtiers vus peuvent apparaître ailleurs sur la machine.</summary>
    public IReadOnlyList<string> ClaimedDeviceNames()
    {
        lock (_inventoryGate)
        {
            return _lastSeen
                .SelectMany(c => new[] { c.RawName, c.Name, "Nikon " + c.Name })
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    private string? SelectedPnpId()
    {
        List<NikonInfo> cams;
        lock (_inventoryGate) { cams = _lastSeen; }
        // An empty list triggers a new enumeration here, on the calling thread.
        if (cams.Count == 0) { cams = EnumerateAndRemember(); }
        var index = _selectedIndex;
        return index < cams.Count ? cams[index].PnpId : null;
    }

    /// <summary>La dernière vue, si elle est assez fraîche ; une session ouverte la garde valable.</summary>
    private CameraDeviceList? Remembered()
    {
        lock (_inventoryGate)
        {
            if (_lastSeen.Count == 0) { return null; }
            // An open session keeps the list valid past DeviceMemory (60 s).
            if (!_sessionOpen && DateTime.UtcNow - _lastSeenAt >= DeviceMemory) { return null; }
            return Describe(_lastSeen, null);
        }
    }

    private CameraDeviceList Describe(IReadOnlyList<NikonInfo> cams, string? error)
    {
        var selected = _selectedIndex;
        return new CameraDeviceList(true,
            cams.Select((c, i) => new CameraDevice($"nikon:{i}", "Nikon — " + c.Name, i, i == selected)).ToList(),
            cams.Count > 0 ? $"nikon:{selected}" : null, error);
    }

    /// <summary>Énumère les boîtiers Nikon par WPD, triés par identifiant PnP, et retient le résultat.</summary>
    private List<NikonInfo> EnumerateAndRemember()
    {
        // Sorting by PnP id keeps the "nikon:i" indices stable from one enumeration to the next.
        var candidates = WpdInventory.Enumerate()
            .Where(WpdInventory.IsNikon)
            .OrderBy(d => d.PnpId, StringComparer.OrdinalIgnoreCase)
            .Select(d => new NikonInfo(WpdInventory.ModelName(d), d.FriendlyName.Trim(), d.PnpId))
            .ToList();
        lock (_inventoryGate)
        {
            _lastEnumeratedAt = DateTime.UtcNow;
            // An empty result replaces neither the list nor _lastSeenAt, so a camera seen within
            // DeviceMemory is still remembered.
            if (candidates.Count > 0 || DateTime.UtcNow - _lastSeenAt >= DeviceMemory) { _lastSeen = candidates; }
            if (candidates.Count > 0) { _lastSeenAt = DateTime.UtcNow; }
        }
        return candidates;
    }

    public void Dispose() => _thread?.Dispose();
}
