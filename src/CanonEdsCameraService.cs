/*
 * Drives one tethered camera through the native EDSDK, with the SDK work marshalled onto a
 * dedicated EdsdkThread that runs InitializeSdk, then Tick over and over, and ShutdownSdk. Public
 * entry points such as CaptureAsync, PrefocusAsync, ReadExposureAsync and ProbeAsync queue work
 * onto that thread and read volatile flags from outside it. Tick itself releases orphaned
 * transfers, acts on camera state events, frees stale AF or half-press holds, watches presence for
 * auto-connect, pumps live-view frames and keeps the body awake. A capture opens or reuses the
 * session, releases held controls, sets SaveTo and host capacity, fires the shutter by one of
 * several AF or non-AF paths, then waits for OnObjectEvent to park a transfer request in
 * _pendingTransfer and downloads it to the file. Failures are sorted into "not fired" and "fired
 * but transfer missed", so the caller can retry once without risking a double photo.
 */
using System.Collections.Concurrent;
using Quabetro.Hardware.Services.Canon;
using Microsoft.Extensions.Logging;
using static Quabetro.Hardware.Services.Canon.EdsNative;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Boîtier Canon piloté par l’EDSDK natif : tous les appels passent par un seul fil dédié.
/// </summary>
public sealed class CanonEdsCameraService : ITetheredCamera, ICameraService, ICaptureProgress, IDisposable
{
    /// <summary>
    /// Returned by CaptureOnSdkThreadCore only to report, in the capture log line, how long the
    /// transfer request took to arrive after the final shutter press.
    /// </summary>
    private readonly record struct CanonShot(long TransferWaitMs);

    /// <summary>
    /// Ce qui s’est passé sur le fil du SDK pendant la prise, pour classer l’échec sans deviner au texte du message.
    /// </summary>
    private sealed class ShotProgress
    {
        /// <summary>
        /// Set right after the TakePicture result passes Check, so CaptureOnSdkThread wraps any
        /// earlier exception in CanonNotFiredException and any later one not.
        /// </summary>
        public bool Fired;
        /// <summary>
        /// Copied from _lastShutterWasFastNonAf after firing; when true the first transfer wait is
        /// cut to NonAfSilenceProbe and a silent result triggers the AF fallback.
        /// </summary>
        public bool UsedFastNonAf;
    }

    /// <summary>
    /// Le boîtier n’a pas encore déclenché : l’échec est rejouable sans risque de photo double.
    /// </summary>
    private sealed class CanonNotFiredException : InvalidOperationException
    {
        /// <summary>
        /// Keeps the inner message as its own, so the text the operator sees does not change;
        /// CaptureAsync matches this type to allow one retry on a fresh session.
        /// </summary>
        public CanonNotFiredException(Exception inner) : base(inner.Message, inner) { }
    }

    /// <summary>
    /// Le boîtier a déclenché, donc la carte peut déjà porter cette photo.
    /// </summary>
    private sealed class CanonTransferMissedException : InvalidOperationException
    {
        /// <summary>
        /// Thrown only when a TimeoutException follows a fired shot; CaptureAsync retries it only
        /// if live view had been kept during the first attempt, and retries with live view cut.
        /// </summary>
        public CanonTransferMissedException(Exception inner) : base(inner.Message, inner) { }
    }

    /// <summary>
    /// Outcome of FocusInLiveViewForShutter: Locked means sharpness was read in live view, Missed
    /// means the camera reported AF failure (or the lens is known MF), Unavailable means live-view
    /// AF could not be used at all.
    /// </summary>
    private enum LiveViewAfOutcome
    {
        Locked = 0,
        Missed = 1,
        Unavailable = 2,
    }

    /// <summary>
    /// ElapsedMs is only for logging; it stays 0 when no DoEvfAf command was sent.
    /// </summary>
    private readonly record struct LiveViewAfResult(LiveViewAfOutcome Outcome, long ElapsedMs);

    /// <summary>
    /// Carries UnresponsiveHint as its message; ErrorCodeOf maps it to "camera_disconnected" and
    /// CaptureAsync's retry filter excludes it.
    /// </summary>
    private sealed class CanonUnresponsiveException : InvalidOperationException
    {
        public CanonUnresponsiveException() : base(UnresponsiveHint) { }
    }

    /// <summary>
    /// Only the device description is kept; the position in _lastSeen is the index that becomes the
    /// "canon:i" id.
    /// </summary>
    private sealed record CanonInfo(string Name);

    private sealed class EdsCallException : InvalidOperationException
    {
        /// <summary>
        /// Message takes the form "step : error text", with the context appended in parentheses
        /// when given, for example "EdsSetCapacity : &lt;text&gt; (prise=… AF=…)" when Check passes
        /// CaptureContext.
        /// </summary>
        public EdsCallException(string step, uint code, string? context = null)
            : base(string.IsNullOrEmpty(context)
                ? step + " : " + EdsNative.FormatError(code)
                : $"{step} : {EdsNative.FormatError(code)} ({context})")
        {
            // The raw EDSDK code is kept for WithCaptureAdvice, ErrorCodeOf, IsCardError and the
            // busy or port-in-use filters in ServiceLiveView.
            Code = code;
        }

        public uint Code { get; }
    }

    /// <summary>
    /// ServiceLiveView stops live view and clears frames once no reader has called
    /// KeepLiveViewAlive for longer than this.
    /// </summary>
    private static readonly TimeSpan EvfIdleTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Busy-retry budget for the Evf_* and ISO property reads and writes done while starting,
    /// tuning or brightening live view.
    /// </summary>
    private static readonly TimeSpan EvfPropertyBusyBudget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Length of the main wait for a transfer request after the shutter fires; it is also the
    /// number of seconds quoted in the timeout message.
    /// </summary>
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Délai sans photo après un déclenchement sans AF, avant le repli avec AF.
    /// </summary>
    private static readonly TimeSpan NonAfSilenceProbe = TimeSpan.FromMilliseconds(3500);
    /// <summary>
    /// Extra wait granted after releasing the shutter and AF once the main wait has produced
    /// nothing, before the shot is declared lost.
    /// </summary>
    private static readonly TimeSpan TransferGraceAfterRelease = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Short busy budget for the periodic release nudge and for releasing controls after a
    /// TimeoutException, so a stuck camera does not hold the thread long.
    /// </summary>
    private static readonly TimeSpan SoftReleaseBudget = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Default budget used by RetryWhileBusy when none is passed, and by most shutter-button
    /// resets.
    /// </summary>
    private static readonly TimeSpan BusyRetryBudget = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Budget for property writes, SetCapacity and the non-AF full press, which may wait on a busy
    /// camera longer than plain commands.
    /// </summary>
    private static readonly TimeSpan PropertyBusyBudget = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Longest release budget, used when the shutter or AF is known to be held.
    /// </summary>
    private static readonly TimeSpan ReleaseBudget = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Only a patient EnsureSession retries EdsOpenSession on busy or port-in-use for this long; a
    /// non-patient one tries once.
    /// </summary>
    private static readonly TimeSpan OpenSessionBudget = TimeSpan.FromSeconds(8);
    /// <summary>
    /// WaitUntilCameraReady polls AEMode for at most this long while the camera answers busy.
    /// </summary>
    private static readonly TimeSpan ReadyProbeBudget = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Short busy budget for the DoEvfAf ON and half-press commands that start a focus search.
    /// </summary>
    private static readonly TimeSpan AdvanceBusyBudget = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Release budget used after a prefocus or shutter-time live-view AF.
    /// </summary>
    private static readonly TimeSpan AfReleaseBudget = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Timeout for the quick inventory calls behind GetLiveStatus and a non-refreshing ListDevices.
    /// </summary>
    private static readonly TimeSpan StatusWait = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Timeout for a refreshing ListDevices and for SelectDevice's camera count.
    /// </summary>
    private static readonly TimeSpan InventoryWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The constructor waits this long for the SDK thread to report that initialisation ended.
    /// </summary>
    private static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// ReleaseOrphanTransfers cancels queued items until this budget runs out, then only releases
    /// the rest.
    /// </summary>
    private static readonly TimeSpan OrphanCancelBudget = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A remembered inventory older than this is ignored by Remembered unless a session is open or
    /// staleness is allowed.
    /// </summary>
    private static readonly TimeSpan DeviceMemory = TimeSpan.FromSeconds(60);

    private readonly ILogger<CanonEdsCameraService> _logger;
    /// <summary>
    /// Stays null when EdsLoader.TryPrepare fails; every public entry point checks it together with
    /// _sdkReady.
    /// </summary>
    private readonly EdsdkThread? _sdk;
    /// <summary>
    /// Set true by InitializeSdk or RestartSdk after EdsInitializeSDK succeeds, and cleared before
    /// EdsTerminateSDK; volatile because callers on other threads test it.
    /// </summary>
    private volatile bool _sdkReady;
    private volatile string? _sdkError;
    /// <summary>
    /// Index into the EDSDK camera list; EnsureSession closes and reopens the session when it no
    /// longer equals _sessionIndex.
    /// </summary>
    private volatile int _selectedIndex;
    /// <summary>
    /// The handler delegates live in fields so they stay reachable while native code holds pointers
    /// to them; a delegate passed to native code and then collected would crash the callback.
    /// </summary>
    private readonly EdsNative.EdsObjectEventHandler _objectHandler;
    private readonly EdsNative.EdsStateEventHandler _stateHandler;
    /// <summary>
    /// Open session handle, IntPtr.Zero when none; set by EnsureSession and released and zeroed by
    /// CloseSession.
    /// </summary>
    private nint _camera = nint.Zero;
    /// <summary>
    /// Index the open session was made for, -1 when closed.
    /// </summary>
    private int _sessionIndex = -1;

    /// <summary>
    /// Ne laisse qu’une seule mise au point anticipée à la fois.
    /// </summary>
    private readonly object _prefocusGate = new();
    /// <summary>
    /// Task of the prefocus still running, shared by every PrefocusAsync call that arrives before
    /// it completes.
    /// </summary>
    private Task<bool>? _prefocusInFlight;

    /// <summary>
    /// Le boîtier refuse <c>PressShutterButton</c> : repli sur la commande TakePicture.
    /// </summary>
    private bool _pressShutterUnsupported;

    /// <summary>
    /// Le dernier déclenchement est parti sans autofocus.
    /// </summary>
    private bool _lastShutterWasFastNonAf;

    /// <summary>
    /// Tick count when a prefocus was confirmed, 0 otherwise; ConsumePrefocus reads and clears it.
    /// </summary>
    private long _prefocusedAt;
    /// <summary>
    /// DateTime UTC ticks, not Environment.TickCount64, since ServiceLiveView compares it against
    /// DateTime.UtcNow.
    /// </summary>
    private long _lastReaderTicks;
    /// <summary>
    /// Counter rather than flag, so overlapping CaptureAsync calls keep CaptureInProgress true
    /// until the last one ends.
    /// </summary>
    private int _captureBusy;
    /// <summary>
    /// Counts each accepted shutter command, the AF fallback shot included, read through
    /// Interlocked.
    /// </summary>
    private long _shotsFired;
    /// <summary>
    /// Tick of the last live-view frame received; EvfSilent measures silence from it, and captures
    /// and starts reset it.
    /// </summary>
    private long _evfLastFrameAt;
    /// <summary>
    /// Consecutive busy refusals when starting live view; StartEvf success, a port-in-use refusal
    /// and session reopens reset it.
    /// </summary>
    private int _evfBusyStreak;
    /// <summary>
    /// Latches after the first silence warning so it is logged once; a received frame clears it.
    /// </summary>
    private bool _evfSilenceReported;
    /// <summary>
    /// True once DoEvfAf ON was accepted and until an OFF, not-supported or invalid-parameter
    /// answer clears it.
    /// </summary>
    private bool _evfAfLocked;
    /// <summary>
    /// Tick when the AF lock or half-press began; RelaxStaleAf releases either after StaleAfHeldMs
    /// from this time.
    /// </summary>
    private long _afHeldAt;
    /// <summary>
    /// Prefocus deadline tick, 0 when none; only PrefocusOnSdkThread sets it and it clears it in
    /// its finally block.
    /// </summary>
    private long _afDeadline;
    /// <summary>
    /// True after a half or full press was accepted and until an OFF command succeeds.
    /// </summary>
    private bool _shutterHeld;
    /// <summary>
    /// Learned per session when DoEvfAf is answered not-supported or invalid-parameter;
    /// CloseSession clears it.
    /// </summary>
    private bool _evfAfRefused;
    /// <summary>
    /// Consecutive prefocus refusals; after PrefocusGiveUpAfter of them _prefocusSkipUntil is
    /// pushed forward.
    /// </summary>
    private int _prefocusRefusals;
    /// <summary>
    /// Tick before which PrefocusCore returns false without trying.
    /// </summary>
    private long _prefocusSkipUntil;
    /// <summary>
    /// Set when sharpness stayed unreadable during a shutter-time live-view AF; later captures of
    /// the session skip live-view AF.
    /// </summary>
    private bool _shutterEvfAfBlind;
    /// <summary>
    /// Sticky per session: ReadFocusMode then reports "manual" whatever the AFMode property says.
    /// </summary>
    private bool _lensMfDetected;
    /// <summary>
    /// OnObjectEvent parks a transfer request in _pendingTransfer only while this is true;
    /// otherwise it queues it as an orphan.
    /// </summary>
    private volatile bool _awaitingTransfer;
    /// <summary>
    /// Single slot filled by OnObjectEvent with CompareExchange and emptied with Exchange, so each
    /// transfer handle has exactly one taker.
    /// </summary>
    private nint _pendingTransfer;
    /// <summary>
    /// Raised by OnStateEvent, Check or TryDownloadEvfFrame when the camera disappears;
    /// HandleStateEvents consumes it and closes the session.
    /// </summary>
    private volatile bool _cameraGone;
    /// <summary>
    /// Raised by OnStateEvent on a shutdown warning; HandleStateEvents answers with
    /// ExtendShutDownTimer.
    /// </summary>
    private volatile bool _shutdownSoon;
    /// <summary>
    /// Mirror of _camera != IntPtr.Zero readable from other threads, used by ListDevices,
    /// Remembered and Check's log line.
    /// </summary>
    private volatile bool _sessionOpen;
    private volatile bool _evfRunning;
    /// <summary>
    /// Set by EnsureLiveView and cleared by StopLiveView, reader idleness or a start failure;
    /// ServiceLiveView starts or stops EVF to match it.
    /// </summary>
    private volatile bool _evfRequested;
    /// <summary>
    /// Reset at each session open and close so ApplyBoothDefaultsOnSdkThread runs once per session.
    /// </summary>
    private bool _boothDefaultsApplied;
    /// <summary>
    /// Key of the operator hint already logged; it is not cleared anywhere in this class, so the
    /// no-card hint is shown once per service lifetime.
    /// </summary>
    private string? _manualHintShown;
    /// <summary>
    /// Live-view error text, holding UnresponsiveHint as a marker that presence and session success
    /// compare against before clearing it.
    /// </summary>
    private volatile string? _evfError;
    /// <summary>
    /// Starts as "" rather than null so the first NoteFocusMode call, even with null, differs and
    /// logs; CloseSession puts "" back.
    /// </summary>
    private string? _focusModeLogged = "";
    /// <summary>
    /// Transfer handles nobody was waiting for; Tick and the capture path cancel and release them
    /// on the SDK thread.
    /// </summary>
    private readonly ConcurrentQueue<nint> _orphanTransfers = new();
    /// <summary>
    /// Hands downloaded live-view JPEG frames to readers through Publish, NextAsync and Sequence.
    /// </summary>
    private readonly EvfFrameBuffer _frames = new();
    /// <summary>
    /// Guards _lastSeen and _lastSeenAt, which are written on the SDK thread and read from callers.
    /// </summary>
    private readonly object _inventoryGate = new();
    private List<CanonInfo> _lastSeen = new();
    private DateTime _lastSeenAt = DateTime.MinValue;

    /// <summary>
    /// Delay Tick returns after publishing a frame, so live view is polled at most about 20 times a
    /// second (1000 / 50) plus download time.
    /// </summary>
    private const int EvfFrameIntervalMs = 50;
    /// <summary>
    /// Nouvel essai de visée quand le boîtier n'a pas encore rendu la main.
    /// </summary>
    private const int EvfRetryMs = 60;
    /// <summary>
    /// Refus « occupé » répétés de la visée, rien de tenu : au-delà, la session est rouverte.
    /// </summary>
    private const int EvfBusyStreakBeforeSessionReset = 3;
    /// <summary>
    /// A busy refusal of live view within this window makes the next capture reopen the session
    /// before SaveTo.
    /// </summary>
    private const long EvfBusyRecentMs = 30_000;
    /// <summary>
    /// Pause après l’arrêt de la visée, avant le déclenchement.
    /// </summary>
    private const int EvfSettleMs = 250;

    /// <summary>
    /// Pause après l’arrêt de la visée avant un déclenchement avec flash externe.
    /// </summary>
    private const int ExternalFlashSettleMs = 1000;

    /// <summary>
    /// Délai sans aucune image reçue : visée jugée muette.
    /// </summary>
    private const long EvfSilentAfterMs = 5000;

    /// <summary>
    /// Shown through LiveViewError once EvfSilent finds no frame for EvfSilentAfterMs.
    /// </summary>
    private const string EvfSilentHint =
        "Le boîtier Canon n’envoie aucune image de visée : la photo fonctionne, mais l’invité ne se voit pas à l’écran. "
        + "Sur le boîtier : molette sur un mode photo (pas vidéo), « Visée par l’écran » (Live View) activée dans le menu, objectif monté ; "
        + "fermez dslrBooth, EOS Utility et EOS Webcam Utility, puis éteignez et rallumez le boîtier.";

    /// <summary>
    /// Default Tick delay when there is no live-view work to pace.
    /// </summary>
    private const int IdleTickMs = 50;
    /// <summary>
    /// KeepCameraAwake sends ExtendShutDownTimer at most once per this interval.
    /// </summary>
    private const long KeepAwakeIntervalMs = 15_000;
    private long _lastKeepAwakeAt;
    /// <summary>
    /// While waiting for a transfer, a held shutter gets a soft release attempt every this many
    /// milliseconds.
    /// </summary>
    private const int SoftReleaseNudgeMs = 500;
    /// <summary>
    /// Pause between attempts in RetryWhileBusy and in the busy branch of the session-open loop.
    /// </summary>
    private const int BusyRetryDelayMs = 150;
    /// <summary>
    /// Longer pause used by the session-open loop when the port is reported in use.
    /// </summary>
    private const int OpenSessionPortDelayMs = 400;
    /// <summary>
    /// Pause after closing a session before reopening it.
    /// </summary>
    private const int SessionReopenSettleMs = 350;
    /// <summary>
    /// Pause après l’ouverture de session, avant la commande ExtendShutDownTimer.
    /// </summary>
    private const int SessionOpenSettleMs = 700;
    /// <summary>
    /// Pause between AEMode probes in WaitUntilCameraReady.
    /// </summary>
    private const int ReadyProbeDelayMs = 200;
    /// <summary>
    /// Le boîtier ne répond pas encore après son apparition USB.
    /// </summary>
    private const string CameraNotAwakeAdvice =
        "allumez le boîtier (interrupteur ON) et vérifiez la batterie — l’USB ne l’allume pas ; s’il est déjà allumé, éteignez-le puis rallumez-le";

    /// <summary>
    /// Le boîtier refuse de déclencher sans carte.
    /// </summary>
    private const string NoCardOperatorAdvice =
        "Insérez une carte SD ou activez « Déclencher sans carte » dans le menu du boîtier";
    /// <summary>
    /// Nouvel essai de visée quand le port du boîtier est pris.
    /// </summary>
    private const int EvfPortRetryMs = 500;

    /// <summary>
    /// Après autant d’échecs de mise au point anticipée, on s’en abstient quelque temps.
    /// </summary>
    private const int PrefocusGiveUpAfter = 2;
    /// <summary>
    /// With PrefocusGiveUpAfter = 2, two refusals in a row suppress prefocus for 600000 ms.
    /// </summary>
    private static readonly TimeSpan PrefocusGiveUpFor = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Durée pendant laquelle une mise au point anticipée reste valable pour le déclenchement.
    /// </summary>
    private static readonly TimeSpan PrefocusValidity = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Pause before CaptureAsync's single retry.
    /// </summary>
    private const int NotFiredRetryDelayMs = 500;

    /// <summary>
    /// AwaitFocus gives up this long after the start tick it is given.
    /// </summary>
    private static readonly TimeSpan FocusConfirmBudget = TimeSpan.FromMilliseconds(2500);
    /// <summary>
    /// Deadline for a whole prefocus, checked through AfShouldYield between steps.
    /// </summary>
    private static readonly TimeSpan PrefocusBudget = TimeSpan.FromMilliseconds(4500);
    /// <summary>
    /// Pause entre deux lectures de la netteté dans la visée.
    /// </summary>
    private const int FocusPollMs = 40;
    /// <summary>
    /// Aucune netteté lue plus tôt ne compte.
    /// </summary>
    private const int FocusMinSearchMs = 100;
    /// <summary>
    /// Un échec AF rendu aussi vite trahit un objectif en MF.
    /// </summary>
    private const int LensMfFailFastMs = 250;
    /// <summary>
    /// Verrou AF ou demi-appui tenu plus longtemps sans propriétaire : relâché.
    /// </summary>
    private const int StaleAfHeldMs = 2000;
    /// <summary>
    /// Un fil SDK occupé sans interruption depuis ce délai passe pour coincé.
    /// </summary>
    private const int ThreadStuckAfterMs = 20000;
    /// <summary>
    /// Boîtier listé mais qui ne rend pas la session dans ce délai : jugé muet.
    /// </summary>
    private const int UnresponsiveOpenMs = 8000;
    /// <summary>
    /// WatchPresence enumerates cameras at most once per this interval.
    /// </summary>
    private const int PresencePollMs = 2000;
    /// <summary>
    /// RestartSdkIfWindowsSeesCanon queries the Windows device inventory at most once per this
    /// interval.
    /// </summary>
    private const int WindowsCrossCheckMs = 5000;
    /// <summary>
    /// Windows must have listed the camera this long before the SDK is restarted.
    /// </summary>
    private const int SdkRestartAfterMs = 6000;
    /// <summary>
    /// After a failed automatic session open, the next one waits this long.
    /// </summary>
    private const int AutoConnectRetryMs = 15000;
    /// <summary>
    /// Minimum spacing between SDK restarts, and the Tick delay while the SDK stays down.
    /// </summary>
    private const int SdkRestartEveryMs = 30000;
    /// <summary>
    /// Fruitless restarts allowed before automatic restarts stop until the camera is listed again.
    /// </summary>
    private const int SdkRestartGiveUpAfter = 3;

    /// <summary>
    /// Used both as an exception message and as a marker value in _sessionFault and _evfError, so
    /// equality tests against it recognise the mute state.
    /// </summary>
    internal const string UnresponsiveHint =
        "Le boîtier Canon ne répond plus. Coupez vraiment son alimentation : interrupteur sur OFF, batterie retirée (ou adaptateur secteur débranché) dix secondes. Remettez une batterie chargée (ou rebranchez l'adaptateur), rallumez le boîtier : la borne le retrouve seule.";

    /// <summary>
    /// Attentes de plus en plus longues entre deux ouvertures restées sans réponse.
    /// </summary>
    private static readonly int[] UnresponsiveBackoffMs = [20000, 60000, 180000, 300000];

    /// <summary>
    /// Début de l’appel <c>EdsOpenSession</c> en cours, 0 sinon.
    /// </summary>
    private long _openingSince;

    /// <summary>
    /// Tick before which EnsureSession refuses to reopen after a mute open, 0 when no backoff
    /// applies.
    /// </summary>
    private long _sessionRetryAt;
    /// <summary>
    /// Mute opens in a row; it indexes UnresponsiveBackoffMs and resets on success or when the body
    /// leaves and returns.
    /// </summary>
    private int _unresponsiveStreak;
    /// <summary>
    /// Makes EnsureSession log the backoff warning once per backoff window.
    /// </summary>
    private bool _backoffLogged;
    /// <summary>
    /// Set to UnresponsiveHint by a mute open and cleared by a successful open or a return after
    /// absence.
    /// </summary>
    private volatile string? _sessionFault;
    /// <summary>
    /// Last presence poll tick; RestartSdk and an empty list at open set it to 0 to force a poll on
    /// the next Tick.
    /// </summary>
    private long _presenceCheckedAt;
    /// <summary>
    /// Lets WatchPresence log the disappearance once and reset backoff state when the body comes
    /// back.
    /// </summary>
    private bool _bodyAbsent;
    /// <summary>
    /// Once any camera was listed or opened, WatchPresence keeps polling even with AutoConnect off.
    /// </summary>
    private volatile bool _everSeen;
    private long _windowsCheckedAt;
    /// <summary>
    /// Tick since which the Windows inventory has kept seeing the camera while EDSDK lists none, 0
    /// when not.
    /// </summary>
    private long _windowsSeesCanonSince;
    /// <summary>
    /// Tick of the last SDK restart attempt, shared by both restart paths for their 30 s spacing.
    /// </summary>
    private long _sdkRestartedAt;
    private int _fruitlessSdkRestarts;
    private bool _sdkRestartGiveUpLogged;
    /// <summary>
    /// Tick before which WatchPresence will not attempt an automatic open again.
    /// </summary>
    private long _autoConnectAt;
    private volatile bool _autoConnect;
    /// <summary>
    /// Readers whose id trails the newest by this many or more count as superseded.
    /// </summary>
    private const int MaxLiveReaders = 2;
    private long _liveReaderSeq;
    /// <summary>
    /// Set once exposure simulation is off for the current live-view run; StopEvf clears it.
    /// </summary>
    private bool _exposureSimDisabledForLive;
    /// <summary>
    /// Set while the ISO is raised for preview; RestoreCaptureExposure writes _savedIsoForLive back
    /// and clears both.
    /// </summary>
    private bool _isoRaisedForLive;
    private uint? _savedIsoForLive;
    /// <summary>
    /// InvokeUnlessMute checks every this many milliseconds whether a session open has gone mute.
    /// </summary>
    private const int MuteCheckMs = 250;

    /// <summary>
    /// Turning it on wakes the SDK thread so WatchPresence can open a session on the next Tick.
    /// </summary>
    public bool AutoConnect
    {
        get => _autoConnect;
        set
        {
            // An unchanged value returns early, so repeated sets cause no extra wake.
            if (_autoConnect == value)
            {
                return;
            }

            _autoConnect = value;
            if (value)
            {
                _sdk?.Wake();
            }
        }
    }

    /// <summary>
    /// Read once per capture by CaptureAsync and per session by ApplyBoothDefaultsOnSdkThread.
    /// </summary>
    private volatile bool _saveToCard;

    public bool SaveToCard
    {
        get => _saveToCard;
        set => _saveToCard = value;
    }

    /// <summary>
    /// Forces live view to be cut before firing and the preview to be brightened.
    /// </summary>
    private volatile bool _externalFlash;

    public bool ExternalFlash
    {
        get => _externalFlash;
        set => _externalFlash = value;
    }

    /// <summary>
    /// Forces preview brightening even when LooksDarkForLivePreview would not.
    /// </summary>
    private volatile bool _brightenLivePreview;

    public bool BrightenLivePreview
    {
        get => _brightenLivePreview;
        set => _brightenLivePreview = value;
    }

    /// <summary>
    /// Construction never throws on SDK trouble: failures land in _sdkError and the service reports
    /// itself unavailable.
    /// </summary>
    public CanonEdsCameraService(ILogger<CanonEdsCameraService> logger)
    {
        _logger = logger;
        // Environment override of the camera index: "2" gives 2, "-3" is clamped to 0, and absent
        // or unparsable text gives 0.
        _selectedIndex = int.TryParse(
            Environment.GetEnvironmentVariable("HARDWARE_CANON_INDEX"), out var env)
            ? Math.Max(0, env)
            : 0;

        _objectHandler = OnObjectEvent;
        _stateHandler = OnStateEvent;

        // When the native library cannot be prepared, no SDK thread is created and _sdk stays
        // null.
        if (!EdsLoader.TryPrepare(out var reason))
        {
            _sdkError = reason;
            _logger.LogInformation("[canon] EDSDK non chargé : {Reason}", reason);
            return;
        }

        // The thread gets InitializeSdk, Tick and ShutdownSdk; Tick returns a millisecond value
        // such as IdleTickMs or EvfFrameIntervalMs that paces it.
        _sdk = new EdsdkThread(
            "canon-edsdk",
            InitializeSdk,
            Tick,
            ShutdownSdk,
            logger);

        // A start that does not finish in StartupWait only records an error; _sdkReady stays false
        // until initialisation does succeed.
        if (!_sdk.WaitStarted(StartupWait))
        {
            _sdkError = "Module Canon : l’initialisation ne répond pas — redémarrez la borne.";
            _logger.LogError("[canon] EdsInitializeSDK sans réponse après {Seconds} s", StartupWait.TotalSeconds);
        }
    }

    public bool SdkAvailable => _sdkReady;
    public string? SdkError => _sdkError;

    public string Brand => "Canon";
    public string BackendName => "canon-edsdk";

    public string LiveMjpegPath => "/live/canon.mjpg";

    /// <summary>
    /// Read through Volatile since other threads increment and decrement the counter.
    /// </summary>
    public bool CaptureInProgress => Volatile.Read(in _captureBusy) > 0;

    public long ShotsFired => Interlocked.Read(in _shotsFired);

    /// <summary>
    /// Étape en cours pendant une capture, pour que le bouton et l'opérateur voient autre chose que « ça ne répond pas ».
    /// </summary>
    public string? CaptureStage => _captureStage;

    /// <summary>
    /// Runs once on the SDK thread; on failure _sdkReady stays false and, if Tick runs, it retries
    /// through RestartSdk at most every SdkRestartEveryMs.
    /// </summary>
    private bool InitializeSdk()
    {
        try
        {
            var err = EdsInitializeSDK();
            if (err != 0)
            {
                _sdkError = EdsNative.FormatError(err);
                _logger.LogWarning("[canon] EdsInitializeSDK : {Error}", _sdkError);
                return false;
            }
            _sdkError = null;
            _sdkReady = true;
            _logger.LogInformation(
                "[canon] EDSDK prêt (dll={Dir}) — un seul fil lui parle et distribue ses événements",
                EdsLoader.DllDirectory);
            return true;
        }
        catch (DllNotFoundException ex)
        {
            // A DllNotFoundException is turned into an install hint instead of the raw loader
            // message.
            _sdkError = "Module Canon introuvable dans l’installation — réinstallez Quabetro.";
            _logger.LogWarning(ex, "[canon] DllNotFoundException");
            return false;
        }
        catch (Exception ex)
        {
            _sdkError = ex.Message;
            _logger.LogWarning(ex, "[canon] init failed");
            return false;
        }
    }

    /// <summary>
    /// Labels the SDK thread's current operation, which BusyWith and the capture wait warning
    /// report.
    /// </summary>
    private void Op(string op)
    {
        _sdk?.SetOp(op);
    }

    /// <summary>
    /// Null when the thread is idle; otherwise, for example 12500 ms busy in "EdsOpenSession" gives
    /// "… (depuis 12 s)" through integer division.
    /// </summary>
    public string? BusyWith
    {
        get
        {
            var sdk = _sdk;
            if (sdk is null || sdk.BusyForMs <= 0)
            {
                return null;
            }
            return $"{sdk.CurrentOp ?? "opération inconnue"} (depuis {sdk.BusyForMs / 1000} s)";
        }
    }

    /// <summary>
    /// 0 when no EdsOpenSession is running; Math.Max(1, …) keeps an open started this very tick
    /// non-zero so it still reads as in progress.
    /// </summary>
    private long OpeningForMs
    {
        get
        {
            var since = Interlocked.Read(in _openingSince);
            return since != 0 ? Math.Max(1, Environment.TickCount64 - since) : 0;
        }
    }

    /// <summary>
    /// Reports the mute hint as soon as the current open has run UnresponsiveOpenMs, even before
    /// NoteOpenFailure records it.
    /// </summary>
    public string? SessionFault
    {
        get
        {
            var fault = _sessionFault;
            if (fault is null)
            {
                if (OpeningForMs < UnresponsiveOpenMs)
                {
                    return null;
                }
                fault = UnresponsiveHint;
            }
            return fault;
        }
    }

    /// <summary>
    /// Order on each pass: drop orphan transfers, act on state events, free stale holds, poll
    /// presence, service live view, then keep awake; the live-view delay becomes the next pause.
    /// </summary>
    private int Tick()
    {
        // While the SDK is down, only a restart is tried; a failed one paces the next Tick at
        // SdkRestartEveryMs (30 s).
        if (!_sdkReady)
        {
            RestartSdk("module arrêté");
            return _sdkReady ? IdleTickMs : SdkRestartEveryMs;
        }
        ReleaseOrphanTransfers();
        HandleStateEvents();
        RelaxStaleAf();
        WatchPresence();
        var next = ServiceLiveView();
        KeepCameraAwake();
        return next;
    }

    /// <summary>
    /// Clears the live-view request first, closes the session even if that throws, then terminates
    /// the SDK only if it was initialised.
    /// </summary>
    private void ShutdownSdk()
    {
        _evfRequested = false;
        try
        {
            CloseSession();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[canon] fermeture de session à l'arrêt");
        }
        _frames.Clear();
        if (!_sdkReady)
        {
            return;
        }
        _sdkReady = false;
        EdsTerminateSDK();
    }

    /// <summary>
    /// True while a capture runs, or while the SDK thread has been busy for under
    /// ThreadStuckAfterMs and no open has gone mute; for example 3 s busy gives true, 25 s busy
    /// gives false, and 9 s inside EdsOpenSession gives false.
    /// </summary>
    public bool OwnWorkRunning
    {
        get
        {
            if (_captureBusy > 0)
            {
                return true;
            }
            var sdk = _sdk;
            if (sdk is not null)
            {
                var busy = sdk.BusyForMs;
                if (busy > 0 && busy < ThreadStuckAfterMs)
                {
                    return OpeningForMs < UnresponsiveOpenMs;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Tick of the last busy refusal of live view, 0 after a start or reopen; EvfBusyWasRecent
    /// reads it.
    /// </summary>
    private long _evfLastBusyAt;

    /// <summary>
    /// Human-readable capture step, exposed as CaptureStage and cleared when the last concurrent
    /// capture ends.
    /// </summary>
    private volatile string? _captureStage;

    /// <summary>
    /// True while the PC bit of Evf_OutputDevice was set by StartEvf and not yet cleared by
    /// StopEvf.
    /// </summary>
    private bool _evfOn;

    /// <summary>
    /// Returns a failed CaptureResult instead of throwing, cancellation included; the SDK work runs
    /// through InvokeUnlessMute and may be repeated once when the first attempt is classed as
    /// retryable.
    /// </summary>
    public async Task<CaptureResult> CaptureAsync(
        string savePath,
        bool mirror = false,
        int rotationDeg = 0,
        CancellationToken cancellationToken = default)
    {
        // This early return happens before _captureBusy is raised, so it needs no matching
        // decrement.
        if (!_sdkReady || _sdk is null)
        {
            return new CaptureResult(false, null, null, null, _sdkError ?? "Canon EDSDK indisponible.", null, null);
        }
        // Raised before anything else so Tick's live-view, presence and keep-awake steps stand
        // aside at once.
        Interlocked.Increment(ref _captureBusy);
        _captureStage = "attente du fil du boîtier, pris par une autre tâche";
        // Counts as a reader touch, so the idle timeout does not stop live view during a long
        // capture.
        KeepLiveViewAlive();
        var sdk = _sdk;
        if (sdk is not null && sdk.BusyForMs > 1000)
        {
            _logger.LogWarning(
                "[canon] photo en attente : le fil du boîtier est pris depuis {Seconds} s — {Op}",
                sdk.BusyForMs / 1000,
                sdk.CurrentOp ?? "opération inconnue");
        }
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // SaveToCard is read once, so both attempts share the setting unless the retry drops
            // the card.
            var toCard = SaveToCard;
            // Live view is kept during the shot unless an external flash is set or the selected
            // model is in the hot-shoe list.
            var keepLiveView = !ShouldCutLiveViewForFlash();
            CanonShot shot;
            // One retry only: when not cancelled and not mute, and either the camera never fired
            // or a fired shot timed out while live view had been kept; a fired shot that timed out
            // with live view already cut is not retried, since the card may hold it.
            try
            {
                shot = await InvokeUnlessMute(
                    ct => CaptureOnSdkThread(savePath, ct, toCard, keepLiveView),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception firstFail) when (!cancellationToken.IsCancellationRequested
                && firstFail is not CanonUnresponsiveException
                && (firstFail is CanonNotFiredException
                    || (firstFail is CanonTransferMissedException && keepLiveView)))
            {
                // The wrapper exceptions hold the EDSDK error as InnerException; the card test and
                // the log use that root.
                var root = firstFail.InnerException ?? firstFail;

                _logger.LogWarning(root,
                    firstFail is CanonTransferMissedException
                        ? "[canon] transfert manqué après déclenchement ({Error}) — nouvel essai sans visée"
                        : "[canon] boîtier non déclenché ({Error}) — nouvel essai sur une session neuve",
                    firstFail.Message);

                // Carte en cause : la seconde tentative se passe d'elle.
                if (toCard && root is EdsCallException card && IsCardError(card.Code))
                {
                    // A card refusal on the first attempt sends the retry to the PC only, through
                    // SaveTo Host.
                    toCard = false;
                    _logger.LogWarning(
                        "[canon] carte SD refusée ({Error}) — photo enregistrée sur le PC seulement",
                        EdsNative.FormatError(card.Code));
                }

                await Task.Delay(NotFiredRetryDelayMs, cancellationToken).ConfigureAwait(false);
                var retryToCard = toCard;
                // The retry always cuts live view, whatever the first attempt used.
                shot = await InvokeUnlessMute(
                    ct => CaptureOnSdkThread(savePath, ct, retryToCard, keepLiveView: false),
                    cancellationToken).ConfigureAwait(false);
            }
            // Time spent on the SDK part, the retry and its delay included, before geometry.
            var totalMs = sw.ElapsedMilliseconds;
            _captureStage = "mise en forme de la photo reçue";
            // Miroir selfie + rotation optionnels.
            var geometryError = TetheredShot.ApplyGeometry(savePath, mirror, rotationDeg);
            var geometryMs = sw.ElapsedMilliseconds - totalMs;
            // Identify reads only the header for width and height, without decoding the full
            // image.
            var info = SixLabors.ImageSharp.Image.Identify(SafeImageDecoding.Options, savePath);
            // The geometry note becomes ", ignorée" when there is no mirror and the rotation is a
            // multiple of 360: 360 % 360 = 0 matches, while -90 % 360 = -90 does not.
            _logger.LogInformation(
                "[canon] photo {W}×{H} en {Total} ms (boîtier {Shot} ms dont transfert demandé après {Transfer} ms · géométrie {Geometry} ms{Mirror})",
                info.Width, info.Height,
                sw.ElapsedMilliseconds, totalMs,
                shot.TransferWaitMs, geometryMs,
                (mirror || rotationDeg % 360 != 0) ? "" : ", ignorée");
            // A geometry failure does not fail the capture; it is passed along as a separate
            // field.
            return new CaptureResult(true, savePath, info.Width, info.Height, null, null, geometryError);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[canon] capture failed");
            // The message gets operator advice when the EDSDK code suggests one, and ErrorCodeOf
            // supplies the short code.
            return new CaptureResult(false, null, null, null, WithCaptureAdvice(ex), ErrorCodeOf(ex), null);
        }
        finally
        {
            KeepLiveViewAlive();
            // Only the capture that brings the counter to zero clears the stage text.
            if (Interlocked.Decrement(ref _captureBusy) == 0)
            {
                _captureStage = null;
            }
            // Wakes the SDK thread so live view and presence work resume without waiting out the
            // current pause.
            _sdk!.Wake();
        }
    }

    /// <summary>
    /// Confie le travail au fil dédié, mais abandonne l'attente dès qu'une ouverture de session reste sans réponse : le boîtier est alors jugé muet.
    /// </summary>
    private async Task<T> InvokeUnlessMute<T>(Func<CancellationToken, T> work, CancellationToken cancellationToken)
    {
        // Linked to the caller's token, so either the caller or the mute check can cancel the
        // work.
        using var abandon = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var task = _sdk!.InvokeAsync(() => work(abandon.Token), abandon.Token);
        // Polls every MuteCheckMs instead of awaiting directly, to notice a session open that has
        // stopped answering.
        while (!task.IsCompleted)
        {
            await Task.WhenAny(task, Task.Delay(MuteCheckMs, CancellationToken.None)).ConfigureAwait(false);
            if (task.IsCompleted)
            {
                break;
            }
            // Once an open has run UnresponsiveOpenMs, the caller is released with
            // CanonUnresponsiveException while the SDK thread stays inside the native call; the
            // token only helps work that checks it.
            if (OpeningForMs >= UnresponsiveOpenMs)
            {
                abandon.Cancel();
                // The continuation reads the task's Exception, so a later fault of the abandoned
                // task is observed and not left unobserved.
                _ = task.ContinueWith(
                    t => t.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion
                        | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                throw new CanonUnresponsiveException();
            }
        }
        // Awaiting the completed task rethrows its own exception unchanged.
        return await task.ConfigureAwait(false);
    }

    /// <summary>
    /// Mise au point anticipée en visée à la demande du bouton.
    /// </summary>
    public Task<bool> PrefocusAsync(CancellationToken cancellationToken = default)
    {
        // Answers false straight away when the SDK is down or a capture is running, without
        // touching the thread.
        if (!_sdkReady || _sdk is null || CaptureInProgress)
        {
            return Task.FromResult(false);
        }
        // The lock makes the check and the store of _prefocusInFlight one step, so two callers
        // cannot both start a prefocus.
        lock (_prefocusGate)
        {
            // Deux demandes rapprochées partagent le même verdict.
            var inFlight = _prefocusInFlight;
            if (inFlight is not null && !inFlight.IsCompleted)
            {
                return inFlight;
            }
            // The task is not tied to one caller's token, since other callers may receive the same
            // task.
            var prefocus = _sdk.InvokeAsync(() => PrefocusOnSdkThread(), CancellationToken.None);
            _prefocusInFlight = prefocus;
            return prefocus;
        }
    }

    /// <summary>
    /// Lecture des propriétés d'exposition sur le fil SDK dédié.
    /// </summary>
    public Task<CameraExposure?> ReadExposureAsync(CancellationToken cancellationToken = default)
    {
        // Null during a capture, so status reads do not queue behind the shot.
        if (!_sdkReady || _sdk is null || CaptureInProgress)
        {
            return Task.FromResult<CameraExposure?>(null);
        }
        return _sdk.InvokeAsync<CameraExposure?>(ReadExposureOnSdkThread, cancellationToken);
    }

    /// <summary>
    /// Mode d'exposition, vitesse, mode AF et état de la carte, tels qu'on les affiche.
    /// </summary>
    private CameraExposure? ReadExposureOnSdkThread()
    {
        Op("lecture du mode et de la vitesse");
        nint camera;
        // Local reader that turns any non-zero EDSDK result into null.
        uint? Read(uint property)
        {
            return EdsGetPropertyData(camera, property, 0, 4, out uint v) == 0 ? v : null;
        }
        try
        {
            // Reading exposure may itself open a session, with the patient retry loop; any failure
            // yields null.
            camera = EnsureSession(true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[canon] exposition : pas de boîtier");
            return null;
        }
        var mode = Read(PropID_AEMode);
        // Tv is logged as hex, with 0 standing in for an unreadable value in that log line.
        var tv = Read(PropID_Tv);
        var focus = Read(PropID_AFMode);
        _logger.LogDebug(
            "[canon] exposition · AEMode={Mode} Tv=0x{Tv:X2} AFMode={AfMode}",
            mode, tv ?? 0u, focus);
        // The card state is read in the same pass, on the same session handle.
        return new CameraExposure(
            Brand,
            CameraExposureFacts.CanonMode(mode),
            CameraExposureFacts.CanonShutterSeconds(tv),
            CameraExposureFacts.CanonBulb(tv, mode),
            CameraFocus.Canon(focus),
            ReadCardOnSdkThread(camera));
    }

    /// <summary>
    /// Mode de mise au point du boîtier, pour décider de faire la mise au point anticipée.
    /// </summary>
    private string? ReadFocusMode()
    {
        // Null with no session or an unreadable AFMode; "manual" once the lens was found MF,
        // overriding the property.
        if (_camera == IntPtr.Zero)
        {
            return null;
        }
        if (_lensMfDetected)
        {
            return "manual";
        }
        if (EdsGetPropertyData(_camera, PropID_AFMode, 0, 4, out uint v) != 0)
        {
            return null;
        }
        return CameraFocus.Canon(v);
    }

    /// <summary>
    /// Un objectif est repéré MF au premier signe valable, et pour toute la session.
    /// </summary>
    private void NoteLensMf(string why)
    {
        if (_lensMfDetected)
        {
            return;
        }
        // Sticky until CloseSession: ReadFocusMode, TakePicture and both AF paths then skip focus
        // searches.
        _lensMfDetected = true;
        _logger.LogInformation(
            "[canon] objectif en MF détecté ({Why}) — plus aucune mise au point lancée par la borne", why);
        NoteFocusMode("manual");
    }

    /// <summary>
    /// True when a capture has started, or when a set prefocus deadline has passed; with
    /// _afDeadline at 0 only the capture counts.
    /// </summary>
    private bool AfShouldYield() =>
        CaptureInProgress || (_afDeadline != 0 && Environment.TickCount64 >= _afDeadline);

    /// <summary>
    /// Mise au point anticipée : AF de visée (<c>DoEvfAf</c>) ou demi-appui.
    /// </summary>
    private bool PrefocusOnSdkThread()
    {
        Op("mise au point anticipée");
        // Cleared first, so a failed attempt cannot leave an older confirmation for
        // ConsumePrefocus to use.
        _prefocusedAt = 0;
        // Prefocus needs live view already running; it never starts it.
        if (_camera == IntPtr.Zero || !_evfOn || CaptureInProgress)
        {
            return false;
        }
        // The 4500 ms deadline applies to every step through AfShouldYield and is cleared in the
        // finally block whatever the outcome.
        _afDeadline = Environment.TickCount64 + (long)PrefocusBudget.TotalMilliseconds;
        try
        {
            return PrefocusCore();
        }
        finally
        {
            _afDeadline = 0;
        }
    }

    /// <summary>
    /// Picks DoEvfAf or, once the camera refused it, a half-press; waits for sharpness while
    /// feeding live view; releases the hold; then reports true only for a confirmed lock or when no
    /// prefocus is needed.
    /// </summary>
    private bool PrefocusCore()
    {
        var focusMode = ReadFocusMode();
        NoteFocusMode(focusMode);
        // A mode that needs no prefocus, or an MF lens, counts as success after dropping any AF
        // lock left over.
        if (!CameraFocus.NeedsPrefocus(focusMode) || _lensMfDetected)
        {
            ReleaseEvfAf(AfReleaseBudget);
            return true;
        }
        // Inside the give-up window the attempt is skipped without contacting the camera.
        if (Environment.TickCount64 < _prefocusSkipUntil)
        {
            return false;
        }
        // An earlier AF lock must be released first; if it cannot be, no new search is started.
        if (!ReleaseEvfAf(AfReleaseBudget))
        {
            return false;
        }
        if (AfShouldYield())
        {
            return false;
        }
        // Diagnostic log of the live-view AF mode and zoom before the search; it sends nothing.
        if (_camera != IntPtr.Zero
            && EdsGetPropertyData(_camera, PropID_Evf_AFMode, 0, 4, out uint evfModeBefore) == 0
            && EdsGetPropertyData(_camera, PropID_Evf_Zoom, 0, 4, out uint evfZoomBefore) == 0)
        {
            _logger.LogInformation(
                "[canon] préfocus · Evf_AFMode={AfMode} Evf_Zoom={Zoom} evfOn={Evf}",
                evfModeBefore, evfZoomBefore, _evfOn);
        }
        var started = Environment.TickCount64;
        var usedShutterHalf = false;
        uint err = 0;
        // DoEvfAf path: "unsupported" switches this session to half-press and falls through to it
        // below; busy while yielding quits quietly; other refusals count toward the give-up.
        if (!_evfAfRefused)
        {
            err = RetryWhileBusy(
                () => EdsSendCommand(_camera, CameraCommand_DoEvfAf, EvfAf_ON),
                budget: AdvanceBusyBudget,
                abort: AfShouldYield);
            if (err != 0)
            {
                if (IsEvfAfUnsupported(err))
                {
                    _evfAfRefused = true;
                    _logger.LogInformation(
                        "[canon] AF de visée refusé ({Error}) — mise au point par demi-appui pour cette session",
                        EdsNative.FormatError(err));
                }
                else if (AfShouldYield() && IsBusy(err))
                {
                    return false;
                }
                else
                {
                    // With PrefocusGiveUpAfter = 2, a second refusal in a row sets the skip window
                    // to now + 600000 ms and resets the count.
                    _prefocusRefusals++;
                    _logger.LogInformation(
                        "[canon] AF de visée momentanément refusé ({Error}) — nouvel essai DoEvfAf, pas de demi-appui en visée",
                        EdsNative.FormatError(err));
                    if (_prefocusRefusals >= PrefocusGiveUpAfter)
                    {
                        _prefocusSkipUntil = Environment.TickCount64
                            + (long)PrefocusGiveUpFor.TotalMilliseconds;
                        _prefocusRefusals = 0;
                        _logger.LogWarning(
                            "[canon] mise au point anticipée refusée {Count} fois de suite — abandonnée pour {Minutes} min (le boîtier ne la supporte sans doute pas)",
                            PrefocusGiveUpAfter, (int)PrefocusGiveUpFor.TotalMinutes);
                    }
                    return false;
                }
            }
        }
        // Repli : demi-appui quand le boîtier refuse l'AF de visée.
        if (_evfAfRefused)
        {
            if (AfShouldYield())
            {
                return false;
            }
            // Half-press path, reached in the same call right after DoEvfAf was found unsupported.
            usedShutterHalf = true;
            err = RetryWhileBusy(
                () => EdsSendCommand(_camera, CameraCommand_PressShutterButton, ShutterButton_Halfway),
                budget: AdvanceBusyBudget,
                abort: AfShouldYield);
            if (err == 0)
            {
                // The hold is recorded with its start time, so RelaxStaleAf can free it if the
                // owner does not.
                _shutterHeld = true;
                _afHeldAt = Environment.TickCount64;
            }
            else
            {
                // An invalid-parameter answer marks PressShutterButton unsupported, which makes
                // the give-up test below trip on this first refusal.
                NotePressShutterUnsupported(err);
                ReleaseShutterButton(AfReleaseBudget);
            }
        }

        // Only half-press errors reach this point, since DoEvfAf errors other than "unsupported"
        // returned earlier.
        if (err != 0)
        {
            if (AfShouldYield() && IsBusy(err))
            {
                return false;
            }
            _prefocusRefusals++;
            _logger.LogInformation(
                "[canon] mise au point anticipée refusée ({Error}) — elle se fera au déclenchement",
                EdsNative.FormatError(err));
            if (_prefocusRefusals >= PrefocusGiveUpAfter || _pressShutterUnsupported)
            {
                _prefocusSkipUntil = Environment.TickCount64 + (long)PrefocusGiveUpFor.TotalMilliseconds;
                _prefocusRefusals = 0;
                _logger.LogWarning(
                    "[canon] mise au point anticipée refusée {Count} fois de suite — abandonnée pour {Minutes} min (le boîtier ne la supporte sans doute pas)",
                    PrefocusGiveUpAfter, (int)PrefocusGiveUpFor.TotalMinutes);
            }
            return false;
        }
        // A successful start of the search resets the refusal count.
        _prefocusRefusals = 0;
        if (!usedShutterHalf)
        {
            // The DoEvfAf lock is recorded here; the half-press hold was already recorded when its
            // command succeeded.
            _evfAfLocked = true;
            _afHeldAt = Environment.TickCount64;
        }
        // The 2500 ms AwaitFocus budget counts from the search start, and frames keep flowing to
        // readers meanwhile.
        var locked = AwaitFocus(started, abort: AfShouldYield, feedLiveView: true);
        var ms = Environment.TickCount64 - started;
        if (usedShutterHalf)
        {
            ReleaseShutterButton(AfReleaseBudget);
        }
        else
        {
            ReleaseEvfAf(AfReleaseBudget);
        }
        // Puts the live-view AF mode and Fit zoom back after the search.
        if (_camera != IntPtr.Zero)
        {
            ConfigureEvfAfAndZoom(_camera);
        }
        if (locked == true)
        {
            // This timestamp lets the next TakePicture skip AF for up to PrefocusValidity.
            _prefocusedAt = Environment.TickCount64;
            _logger.LogInformation(
                "[canon] mise au point anticipée confirmée en {Ms} ms",
                ms);
            return true;
        }
        // The lock is still recorded only when ReleaseEvfAf was refused; live view is stopped,
        // which sends DoEvfAf OFF again, then settles.
        if (_evfAfLocked)
        {
            StopEvf();
            EdsdkThread.SleepPumping(EvfSettleMs);
            _logger.LogWarning(
                "[canon] AF de visée impossible à arrêter en {Ms} ms — visée coupée, AF au déclenchement",
                ms);
            return false;
        }
        if (locked == false)
        {
            // A failure reported within LensMfFailFastMs marks the lens MF: failing at 180 ms
            // marks it, failing at 1200 ms is only logged as a dark or flat scene.
            if (ms <= LensMfFailFastMs)
            {
                NoteLensMf($"échec AF explicite en {ms} ms");
            }
            _logger.LogInformation(
                "[canon] pas de netteté en {Ms} ms (salle sombre, sujet sans contraste ?) — AF au déclenchement", ms);
            return false;
        }
        _logger.LogInformation(
            "[canon] mise au point anticipée terminée en {Ms} ms (netteté non lisible ou interrompue) — AF au déclenchement",
            ms);
        return false;
    }

    /// <summary>
    /// Filet contre un verrou AF ou un demi-appui laissé sans propriétaire : relâche au bout de <see cref="StaleAfHeldMs"/> sans toucher une capture en cours.
    /// </summary>
    private void RelaxStaleAf()
    {
        // Runs each Tick; it only acts on a hold older than StaleAfHeldMs with a session open and
        // no capture running.
        if (!_evfAfLocked && !_shutterHeld)
        {
            return;
        }
        if (_camera == IntPtr.Zero || CaptureInProgress)
        {
            return;
        }
        var now = Environment.TickCount64;
        if (now - _afHeldAt < StaleAfHeldMs)
        {
            return;
        }
        // The timestamp moves before releasing, so a refused release is tried again only after
        // another StaleAfHeldMs.
        _afHeldAt = now;
        if (_shutterHeld)
        {
            ReleaseShutterButton(AdvanceBusyBudget);
        }
        if (_evfAfLocked)
        {
            ReleaseEvfAf(AdvanceBusyBudget);
        }
    }

    /// <summary>
    /// Logs only when the mode differs from the last one logged.
    /// </summary>
    private void NoteFocusMode(string? focusMode)
    {
        if (focusMode == _focusModeLogged)
        {
            return;
        }
        _focusModeLogged = focusMode;
        _logger.LogInformation(focusMode switch
        {
            "manual" => "[canon] mise au point manuelle (MF) — aucune mise au point lancée par la borne",
            "tracking" => "[canon] AF continu (Servo) — le boîtier suit le sujet, aucune mise au point lancée par la borne",
            "single" => "[canon] AF ponctuel (One Shot) — DoEvfAf au direct / au déclenchement, puis NonAF (EOS Utility)",
            _ => "[canon] mode de mise au point illisible — DoEvfAf au direct / au déclenchement, puis NonAF",
        });
    }

    /// <summary>
    /// Relâche le déclencheur et tient à jour <see cref="_shutterHeld"/>.
    /// </summary>
    private bool ReleaseShutterButton(TimeSpan? budget = null)
    {
        // Sends OFF even when nothing is recorded as held; with no session it reports success only
        // if nothing was held.
        if (_camera == IntPtr.Zero)
        {
            return !_shutterHeld;
        }
        var err = RetryWhileBusy(
            () => EdsSendCommand(_camera, CameraCommand_PressShutterButton, ShutterButton_OFF),
            budget);
        if (err == 0)
        {
            _shutterHeld = false;
            return true;
        }
        // A refusal is a warning only when something was recorded as held; otherwise it is debug
        // noise.
        if (_shutterHeld)
        {
            _logger.LogWarning(
                "[canon] relâchement du déclencheur refusé ({Error}) — le boîtier peut rester occupé",
                EdsNative.FormatError(err));
        }
        else
        {
            _logger.LogDebug(
                "[canon] relâchement du déclencheur : {Error}",
                EdsNative.FormatError(err));
        }
        return false;
    }

    /// <summary>
    /// Attend la netteté lue dans la visée. <c>null</c> si elle reste illisible ou si l'attente est interrompue.
    /// </summary>
    private bool? AwaitFocus(long started, Func<bool>? abort = null, bool feedLiveView = true)
    {
        // Returns true for a readable in-focus sample at least FocusMinSearchMs after start, false
        // for an explicit failure then or a deadline reached after any readable sample, and null
        // for a deadline with nothing readable or an abort; for example, an in-focus sample at 40
        // ms is ignored and one at 120 ms returns true.
        var deadline = started + (long)FocusConfirmBudget.TotalMilliseconds;
        var seenState = false;
        while (true)
        {
            var (inFocus, failed) = ReadFocusSample();
            var now = Environment.TickCount64;
            if (inFocus is not null)
            {
                seenState = true;
            }
            if (inFocus == true && now - started >= FocusMinSearchMs)
            {
                return true;
            }
            if (failed && now - started >= FocusMinSearchMs)
            {
                return false;
            }
            // The deadline is tested before the abort, so a late abort that coincides with the
            // deadline still yields false when a state was seen.
            if (now >= deadline)
            {
                return seenState ? false : null;
            }
            if (abort is not null && abort())
            {
                return null;
            }
            // While waiting, frames may still be downloaded and published, so the preview does not
            // freeze during AF.
            if (feedLiveView)
            {
                var frame = TryDownloadEvfFrame();
                if (frame is not null)
                {
                    _evfLastFrameAt = now;
                    _frames.Publish(frame);
                }
            }
            // The camera may leave Fit zoom during AF; each poll puts it back.
            HoldEvfZoomFit();
            EdsdkThread.SleepPumping(FocusPollMs);
        }
    }

    private bool? ReadFocus()
    {
        return ReadFocusSample().InFocus;
    }

    /// <summary>
    /// A sample needs a FocusInfo size between 1 and 262144 bytes and a successful read; anything
    /// else gives (null, false), and CanonFocusInfo does the parsing.
    /// </summary>
    private (bool? InFocus, bool Failed) ReadFocusSample()
    {
        if (_camera == IntPtr.Zero)
        {
            return (null, false);
        }
        var err = EdsGetPropertySize(_camera, PropID_FocusInfo, 0, out _, out var size);
        if (err != 0 || size == 0 || size > 262_144)
        {
            return (null, false);
        }
        var data = new byte[(int)size];
        err = EdsGetPropertyData(_camera, PropID_FocusInfo, 0, (int)size, data);
        if (err != 0)
        {
            return (null, false);
        }
        return (CanonFocusInfo.AnyInFocus(data), CanonFocusInfo.AnyFocusFailed(data));
    }

    /// <summary>
    /// One-shot: the timestamp is cleared on every call; a confirmation 31 s old with a 30 s
    /// validity returns false, and none counts without live view on.
    /// </summary>
    private bool ConsumePrefocus()
    {
        var at = _prefocusedAt;
        _prefocusedAt = 0;
        return _evfOn
            && at != 0
            && Environment.TickCount64 - at <= (long)PrefocusValidity.TotalMilliseconds;
    }

    /// <summary>
    /// Rend l'AF en visée.
    /// </summary>
    private bool ReleaseEvfAf(TimeSpan? budget = null)
    {
        // Succeeds at once when no lock is recorded; with no session it fails and the lock stays
        // recorded.
        if (!_evfAfLocked)
        {
            return true;
        }
        if (_camera == IntPtr.Zero)
        {
            return false;
        }
        var err = RetryWhileBusy(
            () => EdsSendCommand(_camera, CameraCommand_DoEvfAf, EvfAf_OFF),
            budget);
        // Both not-supported and invalid parameter also clear the lock. The camera will not honour
        // DoEvfAf, so waiting for it would block captures forever.
        if (err == 0 || err == EDS_ERR_NOT_SUPPORTED || IsInvalidParameter(err))
        {
            // Not-supported and invalid-parameter answers also clear the lock and mark DoEvfAf
            // refused for the session.
            _evfAfLocked = false;
            if (IsInvalidParameter(err) || err == EDS_ERR_NOT_SUPPORTED)
            {
                _evfAfRefused = true;
                _logger.LogInformation(
                    "[canon] fin de mise au point en visée refusée ({Error}) — boîtier sans DoEvfAf, AF de visée abandonnée",
                    EdsNative.FormatError(err));
            }
            return true;
        }
        // Any other refusal keeps the lock recorded, so callers and RelaxStaleAf try again later.
        _logger.LogWarning(
            "[canon] fin de mise au point en visée refusée ({Error}) — le boîtier cherche encore",
            EdsNative.FormatError(err));
        return false;
    }

    /// <summary>
    /// Wraps the core; on failure it releases holds, closes the session so a retry starts fresh,
    /// then classifies the exception by whether the camera had fired.
    /// </summary>
    private CanonShot CaptureOnSdkThread(string savePath, CancellationToken ct, bool toCard, bool keepLiveView)
    {
        var progress = new ShotProgress();
        try
        {
            return CaptureOnSdkThreadCore(savePath, ct, progress, toCard, keepLiveView);
        }
        catch (Exception ex)
        {
            if (_camera != IntPtr.Zero && (_shutterHeld || _evfAfLocked))
            {
                // After a timeout the short budget keeps the release from stalling; other failures
                // get the full one.
                var release = ex is TimeoutException ? SoftReleaseBudget : ReleaseBudget;
                ReleaseShutterButton(release);
                ReleaseEvfAf(release);
            }
            CloseSession(quickRelease: ex is TimeoutException);
            // Cancellation goes out as is, so CaptureAsync's retry filter skips it.
            if (ex is OperationCanceledException)
            {
                throw;
            }
            if (!progress.Fired)
            {
                throw new CanonNotFiredException(ex);
            }
            // A fired shot with no transfer becomes CanonTransferMissedException; other errors
            // after firing pass through unchanged.
            if (ex is TimeoutException)
            {
                throw new CanonTransferMissedException(ex);
            }
            throw;
        }
        finally
        {
            // Resets the live-view silence clock, so time spent capturing is not counted as a
            // silent preview.
            _evfLastFrameAt = Environment.TickCount64;
        }
    }

    /// <summary>
    /// Sequence: session, release holds, optional reopen, optional live-view cut, SaveTo and
    /// capacity, ISO restore, fire, wait for the transfer with fallbacks, download; the finally
    /// block leaves the session open with no holds and no stray handles.
    /// </summary>
    private CanonShot CaptureOnSdkThreadCore(string savePath, CancellationToken ct, ShotProgress progress, bool toCard, bool keepLiveView)
    {
        // The last cancellation point before the session is touched; a later one sits just before
        // firing.
        ct.ThrowIfCancellationRequested();
        _captureStage = "ouverture de la session avec le boîtier";
        var camera = EnsureSession();
        if (_shutterHeld || _evfAfLocked)
        {
            ReleaseShutterButton(BusyRetryBudget);
            ReleaseEvfAf(BusyRetryBudget);
        }
        // Still-held controls, or a busy live-view refusal within the last 30 s, lead to a full
        // session reopen before SaveTo.
        if (_shutterHeld || _evfAfLocked || EvfBusyWasRecent())
        {
            _logger.LogWarning(
                _shutterHeld || _evfAfLocked
                    ? "[canon] déclencheur ou mise au point encore tenus — session rouverte avant la photo"
                    : "[canon] visée récemment refusée (occupé, rien de tenu) — session rouverte avant SaveTo");
            CloseSession(quickRelease: false);
            EdsdkThread.SleepPumping(SessionReopenSettleMs);
            camera = EnsureSession();
            _evfLastBusyAt = 0;
            _evfBusyStreak = 0;
        }
        // Live view is stopped before firing when it is not kept, with 1000 ms of settling for an
        // external flash and 250 ms otherwise.
        if (_evfOn && !keepLiveView)
        {
            var extFlash = ShouldCutLiveViewForFlash();
            if (extFlash)
            {
                _logger.LogInformation(
                    "[canon] visée coupée avant le déclenchement — flash de studio / sabot");
            }
            StopEvf();
            EdsdkThread.SleepPumping(extFlash ? ExternalFlashSettleMs : EvfSettleMs);
        }
        _captureStage = "réglages avant le déclenchement";
        // Held controls get the longer release budget; otherwise the shorter busy budget is
        // enough.
        var releaseBudget = (_shutterHeld || _evfAfLocked) ? ReleaseBudget : BusyRetryBudget;
        ReleaseShutterButton(releaseBudget);
        ReleaseEvfAf(releaseBudget);
        // Orphans are cleared so none of them can be taken for this shot's transfer.
        ReleaseOrphanTransfers();
        // Un transfert resté d'une capture précédente ne doit pas être pris pour celle-ci.
        var stale = Interlocked.Exchange(ref _pendingTransfer, IntPtr.Zero);
        // CancelTransfer both cancels the download and releases the handle.
        if (stale != IntPtr.Zero)
        {
            CancelTransfer(stale, "demande restée d'une capture précédente");
        }
        // Handles are kept outside the try block so the finally block can release them on any
        // exit.
        var dir = IntPtr.Zero;
        var stream = IntPtr.Zero;
        var downloadComplete = false;
        // Raised before firing so OnObjectEvent parks the first transfer request that arrives for
        // this shot.
        _awaitingTransfer = true;
        try
        {
            // Qualité d'image : JPEG grand format, fin.
            uint quality = ImageQuality_LJF;
            // The return value is not checked, so a refused quality setting does not stop the
            // capture.
            EdsSetPropertyData(camera, PropID_ImageQuality, 0, 4, ref quality);
            // A 0 stands for "not tried" when the card is not wanted, which leads into the
            // host-only branch below.
            uint saveToErr = toCard ? EnsureSaveTo(SaveTo_Both) : 0u;
            camera = _camera; // EnsureSaveTo a pu rouvrir la session
            if (toCard && saveToErr != 0)
            {
                _logger.LogWarning(
                    "[canon] copie sur carte SD refusée ({Error}) — photo enregistrée sur le PC seulement",
                    EdsNative.FormatError(saveToErr));
            }
            // Host-only SaveTo is used when the card is not wanted or was refused; a failure here
            // throws through Check.
            if (!toCard || saveToErr != 0)
            {
                Check(EnsureSaveTo(SaveTo_Host), "SaveTo Host");
                camera = _camera;
            }
            // Tells the camera the host has int.MaxValue clusters of 4096 bytes, far more than any
            // photo, with Reset set.
            var capacity = new EdsNative.EdsCapacity
            {
                NumberOfFreeClusters = int.MaxValue,
                BytesPerSector = 4096,
                Reset = 1,
            };
            Check(
                RetryWhileBusy(() => EdsSetCapacity(camera, capacity), PropertyBusyBudget),
                "EdsSetCapacity");
            // Last cancellation point; from here on the shot goes ahead.
            ct.ThrowIfCancellationRequested();
            // An ISO raised for the preview is written back before firing.
            RestoreCaptureExposure(camera);
            _captureStage = "déclenchement, mise au point comprise";
            var err = TakePicture(camera);
            Check(err, "TakePicture");
            // Marked only after Check passed, so a refused TakePicture stays retryable.
            progress.Fired = true;
            progress.UsedFastNonAf = _lastShutterWasFastNonAf;
            Interlocked.Increment(ref _shotsFired);
            _captureStage = "attente de la photo — le boîtier a déclenché, rien n’est encore arrivé";
            Op("attente du transfert SaveTo Host");
            // The target folder is created before waiting, so the download does not fail on a
            // missing directory.
            var directory = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // A full press recorded as held is released softly once before the wait.
            NudgeShutterReleased();
            var transferFrom = Environment.TickCount64;
            var transferDeadline = transferFrom + (long)TransferTimeout.TotalMilliseconds;
            // Après un déclenchement sans AF, l'attente est raccourcie pour laisser place au repli avec AF.
            var fastProbeDeadline = progress.UsedFastNonAf
                ? transferFrom + (long)NonAfSilenceProbe.TotalMilliseconds
                : transferDeadline;
            // After a non-AF press the first wait ends at firing + 3500 ms instead of firing +
            // 20000 ms, leaving room for the AF fallback.
            dir = WaitPendingTransfer(ct, fastProbeDeadline, nudge: true);
            // A silent non-AF shot: release everything, cancel any request that slipped in, fire
            // again with AF and restart the 20 s window.
            if (dir == IntPtr.Zero && progress.UsedFastNonAf)
            {
                _logger.LogWarning(
                    "[canon] NonAF sans photo en {Ms} ms — lâcher puis repli avec AF ({Context})",
                    Environment.TickCount64 - transferFrom, CaptureContext());
                Op("repli AF après NonAF silencieux");
                _captureStage = "repli : nouvelle tentative avec mise au point";
                ReleaseShutterButton(ReleaseBudget);
                ReleaseEvfAf(ReleaseBudget);
                // L'objet qui arriverait plus tard ne doit pas être appairé à la tentative AF.
                ResetShutterButton(BusyRetryBudget);
                // A request that arrived between the wait and this point belongs to the silent
                // attempt and is cancelled.
                var phantom = Interlocked.Exchange(ref _pendingTransfer, IntPtr.Zero);
                if (phantom != IntPtr.Zero)
                {
                    CancelTransfer(phantom, "transfert fantôme après NonAF silencieux");
                }
                // The handle is reread, since the releases above may have reopened the session.
                camera = _camera;
                err = RetryShutterAfterSilentNonAf(camera);
                Check(err, "TakePicture (repli AF)");
                progress.UsedFastNonAf = false;
                NudgeShutterReleased();
                transferFrom = Environment.TickCount64;
                transferDeadline = transferFrom + (long)TransferTimeout.TotalMilliseconds;
                _captureStage = "attente de la photo — le boîtier a déclenché, rien n’est encore arrivé";
                Op("attente du transfert SaveTo Host");
            }
            // Normal wait, or the wait for the AF fallback, until the 20 s deadline.
            if (dir == IntPtr.Zero)
            {
                dir = WaitPendingTransfer(ct, transferDeadline, nudge: true);
            }
            // Relâchement avant de déclarer la photo perdue, puis court délai de grâce.
            if (dir == IntPtr.Zero)
            {
                // Releasing the shutter and AF can let the camera finish, so a 3 s grace wait
                // follows without nudges.
                Op("relâchement avant fin d'attente du transfert");
                ReleaseShutterButton(ReleaseBudget);
                ReleaseEvfAf(ReleaseBudget);
                var graceDeadline = Environment.TickCount64
                    + (long)TransferGraceAfterRelease.TotalMilliseconds;
                dir = WaitPendingTransfer(ct, graceDeadline, nudge: false);
            }
            // Worst case without fallback: 20 s, the release budgets, then 3 s, before this
            // timeout is raised.
            if (dir == IntPtr.Zero)
            {
                throw new TimeoutException(
                    $"Délai dépassé en attendant le transfert Canon (SaveTo Host) — aucune photo reçue en {TransferTimeout.TotalSeconds:0} s.");
            }
            // Cleared before downloading, so a late second request goes to the orphan queue
            // instead of the slot.
            _awaitingTransfer = false;
            var transferWaitMs = Environment.TickCount64 - transferFrom;
            _captureStage = "transfert de la photo vers le PC";
            // The item size read here sizes the EdsDownload into a file stream created (or
            // overwritten) at savePath.
            Check(EdsGetDirectoryItemInfo(dir, out var info), "EdsGetDirectoryItemInfo");
            Check(
                EdsCreateFileStreamEx(
                    savePath,
                    EdsFileCreateDisposition.CreateAlways,
                    EdsAccess.ReadWrite,
                    out stream),
                "EdsCreateFileStreamEx");
            Check(EdsDownload(dir, info.Size, stream), "EdsDownload");
            Check(EdsDownloadComplete(dir), "EdsDownloadComplete");
            // Set only after EdsDownloadComplete, so the finally block cancels any download that
            // did not finish.
            downloadComplete = true;
            _logger.LogInformation(
                "[canon] captured {Path} ({Bytes} octets, fichier caméra {Name})",
                savePath, info.Size, info.szFileName);
            return new CanonShot(transferWaitMs);
        }
        finally
        {
            // Holds are released on every exit path, followed by an 80 ms pause.
            if (_shutterHeld || _evfAfLocked)
            {
                ReleaseShutterButton(ReleaseBudget);
                ReleaseEvfAf(ReleaseBudget);
                EdsdkThread.SleepPumping(80);
            }
            _awaitingTransfer = false;
            // A request that landed after the wait ended is queued as an orphan for the next Tick.
            var late = Interlocked.Exchange(ref _pendingTransfer, IntPtr.Zero);
            if (late != IntPtr.Zero)
            {
                _orphanTransfers.Enqueue(late);
            }
            if (stream != IntPtr.Zero)
            {
                EdsRelease(stream);
            }
            if (dir != IntPtr.Zero)
            {
                // An unfinished download is cancelled before its directory item is released.
                if (!downloadComplete)
                {
                    EdsDownloadCancel(dir);
                }
                EdsRelease(dir);
            }
            // La session reste ouverte.
        }
    }

    /// <summary>
    /// Relâche doucement un déclencheur encore tenu pendant l'attente du transfert.
    /// </summary>
    private void NudgeShutterReleased()
    {
        // One short attempt within SoftReleaseBudget, silent on failure; WaitPendingTransfer
        // repeats it every SoftReleaseNudgeMs.
        if (!_shutterHeld || _camera == IntPtr.Zero)
        {
            return;
        }
        var err = RetryWhileBusy(
            () => EdsSendCommand(_camera, CameraCommand_PressShutterButton, ShutterButton_OFF),
            SoftReleaseBudget);
        if (err == 0)
        {
            _shutterHeld = false;
        }
    }

    /// <summary>
    /// Écrit SaveTo seulement si la valeur change, en réessayant tant que le boîtier est occupé.
    /// </summary>
    private uint SetSaveTo(nint camera, uint target)
    {
        // Reads SaveTo first and skips the write when it already matches; a failed read still
        // leads to a write attempt.
        uint current = 0;
        var err = RetryWhileBusy(() =>
        {
            var e = EdsGetPropertyData(camera, PropID_SaveTo, 0, 4, out uint read);
            if (e == 0)
            {
                current = read;
            }
            return e;
        }, PropertyBusyBudget);
        if (err == 0 && current == target)
        {
            return 0;
        }
        return RetryWhileBusy(() =>
        {
            var value = target;
            return EdsSetPropertyData(camera, PropID_SaveTo, 0, 4, ref value);
        }, PropertyBusyBudget);
    }

    /// <summary>
    /// Règle SaveTo, avec réveil, relâchement ou session neuve si le boîtier reste occupé ou la poignée invalide.
    /// </summary>
    private uint EnsureSaveTo(uint target)
    {
        // Escalates in steps: plain set; on invalid handle a session reopen and set; on busy a
        // wake, releases, a 700 ms pause and set; then a reopen and a last set whose result is
        // returned.
        var camera = _camera;
        if (camera == IntPtr.Zero)
        {
            camera = EnsureSession();
        }
        // The readiness wait never throws; it only waits out busy answers up to ReadyProbeBudget.
        WaitUntilCameraReady(camera);
        var err = SetSaveTo(camera, target);
        if (!IsBusy(err) && !IsInvalidHandle(err))
        {
            return err;
        }
        _logger.LogWarning(
            IsInvalidHandle(err)
                ? "[canon] SaveTo : poignée invalide ({Error}) — réveil + session neuve"
                : "[canon] SaveTo encore occupé ({Error}) — réveil + relâchement puis nouvel essai",
            EdsNative.FormatError(err));
        // An invalid handle skips the wake step and reopens at once.
        if (IsInvalidHandle(err))
        {
            CloseSession(quickRelease: false);
            EdsdkThread.SleepPumping(SessionReopenSettleMs);
            camera = EnsureSession();
            _evfLastBusyAt = 0;
            _evfBusyStreak = 0;
            WaitUntilCameraReady(camera);
            return SetSaveTo(camera, target);
        }
        WakeCameraAfterOpen(force: true);
        ReleaseShutterButton(ReleaseBudget);
        ReleaseEvfAf(ReleaseBudget);
        EdsdkThread.SleepPumping(SessionOpenSettleMs);
        // The wake may have closed the session, in which case the older handle is used for the
        // next try.
        camera = _camera != IntPtr.Zero ? _camera : camera;
        err = SetSaveTo(camera, target);
        if (!IsBusy(err) && !IsInvalidHandle(err))
        {
            return err;
        }
        _logger.LogWarning(
            "[canon] SaveTo toujours occupé ({Error}) — session rouverte (shutterHeld={Shutter} evfAf={Af} evfOn={Evf})",
            EdsNative.FormatError(err),
            _shutterHeld, _evfAfLocked, _evfOn);
        CloseSession(quickRelease: false);
        EdsdkThread.SleepPumping(SessionReopenSettleMs);
        camera = EnsureSession();
        _evfLastBusyAt = 0;
        _evfBusyStreak = 0;
        WaitUntilCameraReady(camera);
        return SetSaveTo(camera, target);
    }

    /// <summary>
    /// Boîtiers dont le flash sur sabot ne part pas en visée.
    /// </summary>
    internal static bool HotShoeSilentInLiveView(string? model)
    {
        // Blank or null models never match; otherwise any listed marker found as a
        // case-insensitive substring of the description counts.
        if (string.IsNullOrWhiteSpace(model))
        {
            return false;
        }
        ReadOnlySpan<string> silentHotShoes = ["550D", "600D", "650D", "700D", "750D", "760D", "1100D", "1200D", "1300D", "Rebel T2", "Rebel T3", "Rebel T4", "Rebel T5", "Rebel T6", "Kiss X4", "Kiss X5", "Kiss X6", "Kiss X7", "Kiss X80", "Kiss X90", "EOS 6D", "6D Mark II"];
        foreach (var marker in silentHotShoes)
        {
            if (model.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The model comes from the remembered inventory under its lock; the unsigned comparison
    /// rejects an out-of-range index in one test.
    /// </summary>
    private bool ShouldCutLiveViewForFlash()
    {
        if (_externalFlash)
        {
            return true;
        }
        string? model = null;
        lock (_inventoryGate)
        {
            if ((uint)_selectedIndex < (uint)_lastSeen.Count)
            {
                model = _lastSeen[_selectedIndex].Name;
            }
        }
        return HotShoeSilentInLiveView(model);
    }

    /// <summary>
    /// Message d'erreur complété d'un conseil à l'opérateur quand le code EDSDK en suggère un.
    /// </summary>
    private static string WithCaptureAdvice(Exception ex)
    {
        // Walks the InnerException chain; the first EdsCallException decides the advice and the
        // outer message is kept; busy codes get advice only for SaveTo or Evf_ steps.
        for (var error = ex; error is not null; error = error.InnerException)
        {
            if (error is EdsCallException call)
            {
                string? advice = call.Code switch
                {
                    EDS_ERR_TAKE_PICTURE_CARD_NG => "le boîtier refuse même en photo vers le PC seul : retirez la carte ou formatez-la dans le boîtier",
                    EDS_ERR_TAKE_PICTURE_CARD_PROTECT_NG => "le boîtier refuse même en photo vers le PC seul : déverrouillez la carte ou retirez-la",
                    EDS_ERR_TAKE_PICTURE_NO_CARD_NG => NoCardOperatorAdvice,
                    EDS_ERR_INVALID_HANDLE => CameraNotAwakeAdvice,
                    EDS_ERR_DEVICE_BUSY or EDS_ERR_PTP_DEVICE_BUSY when call.Message.Contains("SaveTo", StringComparison.Ordinal)
                        || call.Message.Contains("Evf_", StringComparison.Ordinal) => CameraNotAwakeAdvice,
                    _ => null,
                };
                return advice is not null ? ex.Message + " — " + advice : ex.Message;
            }
        }
        return ex.Message;
    }

    /// <summary>
    /// État de la carte d'après le boîtier.
    /// </summary>
    private string? ReadCardOnSdkThread(nint camera)
    {
        // Returns null when unreadable, or "missing", "unreadable", "locked", "full" or "ok",
        // judging only the first child volume.
        nint volume = IntPtr.Zero;
        try
        {
            var err = EdsGetChildCount(camera, out var count);
            if (err != 0)
            {
                return null;
            }
            if (count <= 0)
            {
                return "missing";
            }
            err = EdsGetChildAtIndex(camera, 0, out volume);
            if (err != 0)
            {
                return null;
            }
            err = EdsGetVolumeInfo(volume, out var vol);
            if (err != 0)
            {
                return null;
            }
            _logger.LogDebug(
                "[canon] carte · type={Type} accès=0x{Access:X} libre={Free} / {Max} octets",
                vol.StorageType, vol.Access, vol.FreeSpaceInBytes, vol.MaxCapacity);
            if (vol.StorageType == StorageType_None)
            {
                return "missing";
            }
            if (vol.Access == VolumeAccess_Error)
            {
                return "unreadable";
            }
            if (vol.Access == VolumeAccess_Read)
            {
                return "locked";
            }
            // An implausible free-space value with a known capacity gives "ok" rather than an
            // alert; 0 bytes free on a card of known size is treated this way too.
            var freeSpacePlausible = vol.FreeSpaceInBytes > 0 && vol.FreeSpaceInBytes <= vol.MaxCapacity;
            if (!freeSpacePlausible && vol.MaxCapacity > 0)
            {
                _logger.LogWarning(
                    "[canon] espace libre de la carte illisible ({Free} / {Max} octets) : état non conclu, pas d'alerte",
                    vol.FreeSpaceInBytes, vol.MaxCapacity);
                return "ok";
            }
            // Below 64 MiB (67108864 bytes) free on a card of known size counts as full.
            if (vol.MaxCapacity > 0 && vol.FreeSpaceInBytes < 64UL * 1024 * 1024)
            {
                return "full";
            }
            return "ok";
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[canon] carte illisible pour l'EDSDK");
            return null;
        }
        finally
        {
            // The volume handle is released on every exit, exceptions included.
            if (volume != IntPtr.Zero)
            {
                EdsRelease(volume);
            }
        }
    }

    /// <summary>
    /// Erreurs de carte qu'une photo enregistrée sur le PC seul contourne.
    /// </summary>
    private static bool IsCardError(uint code)
    {
        // These three codes are the ones for which CaptureAsync drops the card on its retry.
        return code is EDS_ERR_TAKE_PICTURE_NO_CARD_NG or EDS_ERR_TAKE_PICTURE_CARD_NG or EDS_ERR_TAKE_PICTURE_CARD_PROTECT_NG;
    }

    /// <summary>
    /// Fires by one of several paths: the legacy command when PressShutterButton is unsupported; a
    /// non-AF full press when a fresh prefocus exists or the mode needs no AF; a live-view AF then
    /// non-AF press; or a half-press AF with live view cut, falling back to non-AF on AF failure or
    /// busy.
    /// </summary>
    private uint TakePicture(nint camera)
    {
        // Clears any leftover AF or half-press state first.
        ResetShutterButton(BusyRetryBudget);
        _lastShutterWasFastNonAf = false;
        if (_pressShutterUnsupported)
        {
            return TakePictureLegacyCommand(camera);
        }
        var focusMode = ReadFocusMode();
        // ConsumePrefocus runs first and so clears the timestamp on every call, even when the
        // focus mode would skip AF anyway.
        var skipAf = ConsumePrefocus() || !CameraFocus.NeedsPrefocus(focusMode);
        if (skipAf)
        {
            var direct = PressShutterWithoutAf(camera, PropertyBusyBudget);
            if (direct == 0)
            {
                // This flag is what shortens the transfer wait and arms the AF fallback in the
                // core.
                _lastShutterWasFastNonAf = true;
                _logger.LogInformation(
                    "[canon] déclenché sans AF (anticipée ou {Mode})",
                    focusMode ?? "illisible");
                return direct;
            }
            if (NotePressShutterUnsupported(direct))
            {
                return TakePictureLegacyCommand(camera);
            }
            _logger.LogInformation(
                "[canon] déclenchement direct refusé ({Error}) — AF de visée puis NonAF",
                EdsNative.FormatError(direct));
            // A refused direct press is cleared before trying AF.
            ResetShutterButton(BusyRetryBudget);
        }
        var af = FocusInLiveViewForShutter();
        // An MF lens with a Missed outcome fires without AF too, since searching would not help.
        if (af.Outcome == LiveViewAfOutcome.Locked
            || (af.Outcome == LiveViewAfOutcome.Missed && _lensMfDetected))
        {
            var nonAf = PressShutterWithoutAf(camera, PropertyBusyBudget);
            if (nonAf == 0)
            {
                _lastShutterWasFastNonAf = true;
                _logger.LogInformation(
                    af.Outcome == LiveViewAfOutcome.Locked
                        ? "[canon] déclenché sans AF après AF de visée net en {Ms} ms — visée gardée ({Context})"
                        : "[canon] déclenché sans AF (objectif MF) — visée gardée ({Context})",
                    af.ElapsedMs, CaptureContext());
                return nonAf;
            }
            if (NotePressShutterUnsupported(nonAf))
            {
                return TakePictureLegacyCommand(camera);
            }
            _logger.LogInformation(
                "[canon] NonAF après AF de visée refusé ({Error}) — demi-appui en secours",
                EdsNative.FormatError(nonAf));
            // A refused non-AF press after a live-view lock falls back to the half-press path.
            ResetShutterButton(BusyRetryBudget);
        }
        else if (af.Outcome == LiveViewAfOutcome.Missed)
        {
            _logger.LogInformation(
                "[canon] AF de visée sans netteté en {Ms} ms — AF phase (visée coupée), flash / assist ({Context})",
                af.ElapsedMs, CaptureContext());
        }
        // The half-press AF path runs with live view off.
        PauseLiveViewForShutter();
        var err = PressShutterWithAf(camera);
        if (NotePressShutterUnsupported(err))
        {
            return TakePictureLegacyCommand(camera);
        }
        // AF failure or busy at the half-press becomes a non-AF shot instead of an error.
        if (err == EDS_ERR_TAKE_PICTURE_AF_NG || IsBusy(err))
        {
            _logger.LogInformation(
                "[canon] AF / busy au déclenchement ({Error}, {Context}) — photo sans autofocus",
                EdsNative.FormatError(err), CaptureContext());
            ResetShutterButton(BusyRetryBudget);
            err = ReleaseShutterWithoutAf(camera);
            if (NotePressShutterUnsupported(err))
            {
                return TakePictureLegacyCommand(camera);
            }
            if (err == 0)
            {
                _lastShutterWasFastNonAf = true;
            }
        }
        // When the camera still refuses and reports no card, the result is remapped to the no-card
        // code, so WithCaptureAdvice and IsCardError see a card problem.
        if (err != 0 && (IsBusy(err) || err == EDS_ERR_TAKE_PICTURE_AF_NG))
        {
            if (ReadCardOnSdkThread(camera) == "missing")
            {
                _logger.LogWarning(
                    "[canon] échec déclenchement ({Error}) sans carte SD — {Advice}",
                    EdsNative.FormatError(err), NoCardOperatorAdvice);
                return EDS_ERR_TAKE_PICTURE_NO_CARD_NG;
            }
        }
        return err;
    }

    /// <summary>
    /// Polls the slot every 20 ms until a handle appears or the deadline passes, giving IntPtr.Zero
    /// then; it throws on cancellation or when the camera is reported gone, and nudges a held
    /// shutter when asked.
    /// </summary>
    private nint WaitPendingTransfer(CancellationToken ct, long deadlineTick, bool nudge)
    {
        var nextNudge = Environment.TickCount64 + SoftReleaseNudgeMs;
        nint dir;
        while ((dir = Interlocked.Exchange(ref _pendingTransfer, IntPtr.Zero)) == IntPtr.Zero)
        {
            ct.ThrowIfCancellationRequested();
            if (_cameraGone)
            {
                throw new InvalidOperationException(EdsNative.FormatError(EDS_ERR_COMM_DISCONNECTED));
            }
            var now = Environment.TickCount64;
            if (now >= deadlineTick)
            {
                break;
            }
            if (nudge && _shutterHeld && now >= nextNudge)
            {
                NudgeShutterReleased();
                nextNudge = now + SoftReleaseNudgeMs;
            }
            EdsdkThread.SleepPumping(20);
        }
        return dir;
    }

    /// <summary>
    /// The fallback after a silent non-AF shot: an optional live-view AF, whose outcome is ignored,
    /// then a half-press AF with live view cut, and non-AF if that fails or is busy.
    /// </summary>
    private uint RetryShutterAfterSilentNonAf(nint camera)
    {
        _lastShutterWasFastNonAf = false;
        if (_pressShutterUnsupported)
        {
            return TakePictureLegacyCommand(camera);
        }
        _logger.LogInformation(
            "[canon] repli après NonAF silencieux — AF phase (visée coupée) ({Context})",
            CaptureContext());
        // Live-view AF runs again only with live view on, no MF lens and a mode that needs
        // focusing.
        if (_evfOn && !_lensMfDetected && CameraFocus.NeedsPrefocus(ReadFocusMode()))
        {
            FocusInLiveViewForShutter();
        }
        PauseLiveViewForShutter();
        var err = PressShutterWithAf(camera);
        if (NotePressShutterUnsupported(err))
        {
            return TakePictureLegacyCommand(camera);
        }
        if (err == EDS_ERR_TAKE_PICTURE_AF_NG || IsBusy(err))
        {
            _logger.LogInformation(
                "[canon] AF / busy au repli ({Error}, {Context}) — photo sans autofocus",
                EdsNative.FormatError(err), CaptureContext());
            ResetShutterButton(BusyRetryBudget);
            err = ReleaseShutterWithoutAf(camera);
            if (NotePressShutterUnsupported(err))
            {
                return TakePictureLegacyCommand(camera);
            }
        }
        return err;
    }

    /// <summary>
    /// Used when PressShutterButton is unsupported: live view is cut, state reset, then the
    /// TakePicture command is sent with busy retries.
    /// </summary>
    private uint TakePictureLegacyCommand(nint camera)
    {
        PauseLiveViewForShutter();
        ResetShutterButton(BusyRetryBudget);
        var err = RetryWhileBusy(() => EdsSendCommand(camera, CameraCommand_TakePicture, 0), PropertyBusyBudget);
        if (err == 0)
        {
            _logger.LogInformation(
                "[canon] déclenché via TakePicture (boîtier sans PressShutterButton, {Context})",
                CaptureContext());
        }
        else
        {
            _logger.LogWarning(
                "[canon] TakePicture refusé ({Error}, {Context})",
                EdsNative.FormatError(err), CaptureContext());
        }
        return err;
    }

    /// <summary>
    /// Returns true for each invalid-parameter answer; the flag and its log are set on the first
    /// one and last until CloseSession.
    /// </summary>
    private bool NotePressShutterUnsupported(uint err)
    {
        if (!IsInvalidParameter(err))
        {
            return false;
        }
        if (!_pressShutterUnsupported)
        {
            _pressShutterUnsupported = true;
            _logger.LogInformation(
                "[canon] PressShutterButton refusé ({Error}) — repli sur CameraCommand_TakePicture pour cette session",
                EdsNative.FormatError(err));
        }
        return true;
    }

    /// <summary>
    /// Does nothing without live view; otherwise stops it, relabels the operation and waits
    /// EvfSettleMs.
    /// </summary>
    private void PauseLiveViewForShutter()
    {
        if (!_evfOn)
        {
            return;
        }
        _logger.LogInformation(
            "[canon] visée coupée avant déclenchement AF ({Context})",
            CaptureContext());
        StopEvf();
        Op("déclenchement AF (visée coupée)");
        EdsdkThread.SleepPumping(EvfSettleMs);
    }

    /// <summary>
    /// Skips AF (Unavailable) without live view, a session, DoEvfAf support or readable sharpness;
    /// an MF lens gives Missed at once.
    /// </summary>
    private LiveViewAfResult FocusInLiveViewForShutter()
    {
        if (!_evfOn || _camera == IntPtr.Zero || _evfAfRefused || _shutterEvfAfBlind)
        {
            return new LiveViewAfResult(LiveViewAfOutcome.Unavailable, 0);
        }
        if (_lensMfDetected)
        {
            return new LiveViewAfResult(LiveViewAfOutcome.Missed, 0);
        }
        Op("AF de visée au déclenchement");
        // One sharpness read before commanding AF, so a camera that never reports FocusInfo does
        // not spend the 2500 ms wait.
        if (ReadFocus() is null)
        {
            _logger.LogInformation("[canon] netteté de visée illisible — visée coupée, AF par demi-appui");
            return new LiveViewAfResult(LiveViewAfOutcome.Unavailable, 0);
        }
        var started = Environment.TickCount64;
        var err = RetryWhileBusy(() => EdsSendCommand(_camera, CameraCommand_DoEvfAf, EvfAf_ON), AdvanceBusyBudget);
        if (err != 0)
        {
            if (IsEvfAfUnsupported(err))
            {
                _evfAfRefused = true;
            }
            _logger.LogInformation(
                "[canon] AF de visée refusé au déclenchement ({Error}) — visée coupée, AF par demi-appui",
                EdsNative.FormatError(err));
            return new LiveViewAfResult(LiveViewAfOutcome.Unavailable, 0);
        }
        _evfAfLocked = true;
        _afHeldAt = started;
        // Frames are not fed here, to keep the shutter path short.
        var locked = AwaitFocus(started, null, feedLiveView: false);
        var ms = Environment.TickCount64 - started;
        // A lock that cannot be released makes the result Unavailable, so the caller cuts live
        // view and uses half-press.
        if (!ReleaseEvfAf(AfReleaseBudget))
        {
            _logger.LogWarning(
                "[canon] AF de visée impossible à rendre après {Ms} ms — visée coupée, AF par demi-appui",
                ms);
            return new LiveViewAfResult(LiveViewAfOutcome.Unavailable, ms);
        }
        ConfigureEvfAfAndZoom(_camera);
        if (locked == true)
        {
            return new LiveViewAfResult(LiveViewAfOutcome.Locked, ms);
        }
        // Unreadable sharpness during the search marks the session blind, so later shutter-time
        // live-view AF is skipped.
        if (locked is null)
        {
            _shutterEvfAfBlind = true;
            _logger.LogInformation(
                "[canon] netteté illisible pendant l'AF de visée ({Ms} ms) — visée coupée, AF par demi-appui pour cette session",
                ms);
            return new LiveViewAfResult(LiveViewAfOutcome.Unavailable, ms);
        }
        // Same fast-failure rule as prefocus: a failure within 250 ms marks the lens MF.
        if (ms <= LensMfFailFastMs)
        {
            NoteLensMf($"échec AF explicite en {ms} ms");
        }
        _logger.LogInformation(
            "[canon] AF de visée sans netteté en {Ms} ms (salle sombre, sujet sans contraste ?) — AF phase ensuite",
            ms);
        return new LiveViewAfResult(LiveViewAfOutcome.Missed, ms);
    }

    /// <summary>
    /// Releases AF and the shutter, then sends a half-press without AF and releases again, unless
    /// PressShutterButton is unsupported or there is no session; the results are not checked.
    /// </summary>
    private void ResetShutterButton(TimeSpan? budget = null)
    {
        ReleaseEvfAf(budget);
        ReleaseShutterButton(budget);
        if (_camera == IntPtr.Zero || _pressShutterUnsupported)
        {
            return;
        }
        // Demi-appui sans AF puis relâchement.
        RetryWhileBusy(() => EdsSendCommand(_camera, CameraCommand_PressShutterButton, ShutterButton_Halfway_NonAF), budget ?? BusyRetryBudget);
        ReleaseShutterButton(budget);
    }

    /// <summary>
    /// Half-press, wait for sharpness, full press; busy at the half-press and a clear AF failure
    /// both come back as TAKE_PICTURE_AF_NG to trigger the non-AF path, while unreadable sharpness
    /// (null) still goes on to the full press.
    /// </summary>
    private uint PressShutterWithAf(nint camera)
    {
        var err = RetryWhileBusy(() => EdsSendCommand(camera, CameraCommand_PressShutterButton, ShutterButton_Halfway), BusyRetryBudget);
        if (err != 0)
        {
            ReleaseShutterButton(BusyRetryBudget);
            if (IsInvalidParameter(err))
            {
                return err;
            }
            return IsBusy(err) ? EDS_ERR_TAKE_PICTURE_AF_NG : err;
        }
        // Recorded as held right away, so any failure below is followed by a release.
        _shutterHeld = true;
        var focus = AwaitFocus(Environment.TickCount64, null, feedLiveView: true);
        if (focus == false)
        {
            ReleaseShutterButton(ReleaseBudget);
            return EDS_ERR_TAKE_PICTURE_AF_NG;
        }
        var full = RetryWhileBusy(() => EdsSendCommand(camera, CameraCommand_PressShutterButton, ShutterButton_Completely), BusyRetryBudget);
        if (full == 0)
        {
            return full;
        }
        // A refused full press releases the half-press before returning the raw error.
        ReleaseShutterButton(ReleaseBudget);
        return full;
    }

    /// <summary>
    /// Any refusal other than invalid parameter is reported as TAKE_PICTURE_AF_NG, which
    /// TakePicture then checks against the card state.
    /// </summary>
    private uint ReleaseShutterWithoutAf(nint camera)
    {
        var err = PressShutterWithoutAf(camera, PropertyBusyBudget);
        if (err != 0)
        {
            _logger.LogWarning(
                "[canon] déclenchement sans AF refusé : {Error} ({Context})",
                EdsNative.FormatError(err), CaptureContext());
            return IsInvalidParameter(err) ? err : EDS_ERR_TAKE_PICTURE_AF_NG;
        }
        _logger.LogInformation(
            "[canon] AF en échec — photo prise sans autofocus ({Context})",
            CaptureContext());
        return 0;
    }

    private uint PressShutterWithoutAf(nint camera, TimeSpan? busyBudget = null)
    {
        // Appui complet sans AF.
        var err = RetryWhileBusy(() => EdsSendCommand(camera, CameraCommand_PressShutterButton, ShutterButton_Completely_NonAF), busyBudget);
        if (err == 0)
        {
            // A full press counts as held, so later release calls send OFF for it.
            _shutterHeld = true;
        }
        return err;
    }

    /// <summary>
    /// Reads AEMode and the focus mode live, giving for instance "prise=? AF=?" with no session.
    /// </summary>
    private string CaptureContext()
    {
        uint? mode = null;
        if (_camera != IntPtr.Zero && EdsGetPropertyData(_camera, PropID_AEMode, 0, 4, out uint value) == 0)
        {
            mode = value;
        }
        var shooting = CameraExposureFacts.CanonMode(mode) ?? "?";
        var focus = ReadFocusMode() ?? "?";
        return "prise=" + shooting + " AF=" + focus;
    }

    /// <summary>
    /// Calls at least once and returns the first non-busy result, or the last busy one at the
    /// deadline or on abort; a 3 s budget with 150 ms pauses allows roughly 20 tries.
    /// </summary>
    private static uint RetryWhileBusy(Func<uint> call, TimeSpan? budget = null, Func<bool>? abort = null)
    {
        var deadline = Environment.TickCount64 + (long)(budget ?? BusyRetryBudget).TotalMilliseconds;
        while (true)
        {
            var err = call();
            if (!IsBusy(err) || Environment.TickCount64 >= deadline || (abort is not null && abort()))
            {
                return err;
            }
            EdsdkThread.SleepPumping(BusyRetryDelayMs);
        }
    }

    /// <summary>
    /// EDSDK callback: a transfer request goes into the empty slot while a capture waits, else to
    /// the orphan queue, and the taker owns the handle; the handle of any other object event is
    /// released at once.
    /// </summary>
    private uint OnObjectEvent(uint inEvent, nint inRef, nint inContext)
    {
        if (inEvent == ObjectEvent_DirItemRequestTransfer)
        {
            if (inRef == IntPtr.Zero)
            {
                return 0;
            }
            if (_awaitingTransfer
                && Interlocked.CompareExchange(ref _pendingTransfer, inRef, IntPtr.Zero) == IntPtr.Zero)
            {
                return 0;
            }
            _orphanTransfers.Enqueue(inRef);
            return 0;
        }
        if (inRef != IntPtr.Zero)
        {
            EdsRelease(inRef);
        }
        return 0;
    }

    /// <summary>
    /// Only raises flags; HandleStateEvents acts on them from Tick.
    /// </summary>
    private uint OnStateEvent(uint inEvent, uint inEventData, nint inContext)
    {
        if (inEvent == StateEvent_Shutdown)
        {
            _cameraGone = true;
        }
        else if (inEvent == StateEvent_WillSoonShutDown)
        {
            _shutdownSoon = true;
        }
        return 0;
    }

    /// <summary>
    /// A vanished camera closes the session and marks the inventory stale; a shutdown warning is
    /// answered with ExtendShutDownTimer.
    /// </summary>
    private void HandleStateEvents()
    {
        Op("événements d'état du boîtier");
        if (_cameraGone)
        {
            _cameraGone = false;
            if (_camera != IntPtr.Zero)
            {
                _logger.LogWarning("[canon] boîtier éteint ou débranché — session refermée");
                CloseSession();
            }
            lock (_inventoryGate)
            {
                _lastSeenAt = DateTime.MinValue;
            }
        }
        if (_shutdownSoon)
        {
            _shutdownSoon = false;
            if (_camera != IntPtr.Zero)
            {
                var err = EdsSendCommand(_camera, CameraCommand_ExtendShutDownTimer, 0);
                if (err == 0)
                {
                    _lastKeepAwakeAt = Environment.TickCount64;
                    return;
                }
                // A busy answer zeroes the keep-awake timestamp, so KeepCameraAwake tries again on
                // the next Tick.
                if (IsBusy(err))
                {
                    _lastKeepAwakeAt = 0;
                    return;
                }
                _logger.LogWarning(
                    "[canon] extinction automatique non repoussée : {Result}",
                    EdsNative.FormatError(err));
            }
        }
    }

    /// <summary>
    /// Items dequeued before the 2 s budget runs out are cancelled and released; later ones are
    /// only released, and the log reports a slow or partial pass.
    /// </summary>
    private void ReleaseOrphanTransfers()
    {
        if (_orphanTransfers.IsEmpty)
        {
            return;
        }
        Op("libération des transferts orphelins");
        var started = Environment.TickCount64;
        var deadline = started + (long)OrphanCancelBudget.TotalMilliseconds;
        var cancelled = 0;
        var skipped = 0;
        while (_orphanTransfers.TryDequeue(out var item))
        {
            if (Environment.TickCount64 >= deadline)
            {
                EdsRelease(item);
                skipped++;
            }
            else
            {
                CancelTransfer(item, "aucune capture ne l'attendait");
                cancelled++;
            }
        }
        var elapsed = Environment.TickCount64 - started;
        if (elapsed >= 1000 || skipped > 0)
        {
            _logger.LogWarning(
                "[canon] libération de {Count} transfert(s) orphelin(s) en {Ms} ms{Skipped}",
                cancelled, elapsed, skipped > 0 ? $" ({skipped} annulé(s) sans attendre)" : "");
        }
    }

    /// <summary>
    /// Cancels the pending download, then releases the handle whatever the cancel returned.
    /// </summary>
    private void CancelTransfer(nint dirItem, string why)
    {
        var err = EdsDownloadCancel(dirItem);
        EdsRelease(dirItem);
        _logger.LogWarning(
            "[canon] photo refusée — {Why} ({Result})",
            why, EdsNative.FormatError(err));
    }

    /// <summary>
    /// Runs only with no session and no capture, and only once AutoConnect is on or a camera has
    /// been seen; it polls every 2 s, forgets the inventory when none is listed, and otherwise may
    /// open a session.
    /// </summary>
    private void WatchPresence()
    {
        if (_camera != IntPtr.Zero || CaptureInProgress)
        {
            return;
        }
        if (!_autoConnect && !_everSeen)
        {
            return;
        }
        var now = Environment.TickCount64;
        if (now - _presenceCheckedAt < PresencePollMs)
        {
            return;
        }
        _presenceCheckedAt = now;
        Op("présence du boîtier (EdsGetCameraList)");
        int count;
        try
        {
            count = EnumerateAndRemember().Count;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[canon] présence : liste des boîtiers illisible");
            return;
        }
        // An empty list wipes the remembered inventory and may lead to an SDK restart when Windows
        // still sees the camera.
        if (count == 0)
        {
            lock (_inventoryGate)
            {
                _lastSeen = new List<CanonInfo>();
                _lastSeenAt = DateTime.MinValue;
            }
            if (!_bodyAbsent)
            {
                _bodyAbsent = true;
                _logger.LogWarning("[canon] plus aucun boîtier en USB — éteint, en veille ou débranché");
            }
            RestartSdkIfWindowsSeesCanon(now);
            return;
        }
        // Any listed camera resets the restart bookkeeping.
        _windowsSeesCanonSince = 0;
        _fruitlessSdkRestarts = 0;
        _sdkRestartGiveUpLogged = false;
        // A body that comes back after being absent clears every backoff and the mute fault, so a
        // power-cycled camera is retried at once.
        if (_bodyAbsent)
        {
            _bodyAbsent = false;
            _sessionRetryAt = 0;
            _autoConnectAt = 0;
            _unresponsiveStreak = 0;
            _backoffLogged = false;
            if (_sessionFault is not null)
            {
                _sessionFault = null;
                if (_evfError == UnresponsiveHint)
                {
                    _evfError = null;
                }
            }
            _logger.LogInformation("[canon] boîtier de retour en USB");
        }
        if (!_autoConnect)
        {
            return;
        }
        // Both the mute backoff and the auto-connect retry delay are respected before opening.
        if (_sessionRetryAt != 0 && now < _sessionRetryAt)
        {
            return;
        }
        if (_autoConnectAt != 0 && now < _autoConnectAt)
        {
            return;
        }
        try
        {
            // A non-patient open tries EdsOpenSession once, with no busy retries.
            EnsureSession(patient: false);
            _autoConnectAt = 0;
        }
        catch (Exception ex)
        {
            _autoConnectAt = Environment.TickCount64 + AutoConnectRetryMs;
            _logger.LogDebug(ex, "[canon] ouverture d'office de la session");
        }
    }

    /// <summary>
    /// Relance le module quand Windows voit un boîtier Canon que le module ne liste plus.
    /// </summary>
    private void RestartSdkIfWindowsSeesCanon(long now)
    {
        // Timeline at one check per 5 s: first seen at t = 0, t = 5 s is still under 6 s, restart
        // 1 at t = 10 s, restart 2 at t = 40 s, restart 3 at t = 70 s, and at t = 100 s the
        // give-up is logged.
        if (now - _windowsCheckedAt < WindowsCrossCheckMs)
        {
            return;
        }
        _windowsCheckedAt = now;
        Op("présence du boîtier (inventaire Windows)");
        bool windowsSeesCanon;
        try
        {
            windowsSeesCanon = Nikon.WpdInventory.Enumerate().Any(Nikon.WpdInventory.IsCanon);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[canon] présence : inventaire Windows illisible");
            return;
        }
        // Windows losing the camera resets the restart count, so a later replug gets fresh
        // restarts.
        if (!windowsSeesCanon)
        {
            _windowsSeesCanonSince = 0;
            _fruitlessSdkRestarts = 0;
            _sdkRestartGiveUpLogged = false;
            return;
        }
        if (_windowsSeesCanonSince == 0)
        {
            _windowsSeesCanonSince = now;
            return;
        }
        if (now - _windowsSeesCanonSince < SdkRestartAfterMs)
        {
            return;
        }
        if (_sdkRestartedAt != 0 && now - _sdkRestartedAt < SdkRestartEveryMs)
        {
            return;
        }
        if (_fruitlessSdkRestarts >= SdkRestartGiveUpAfter)
        {
            if (!_sdkRestartGiveUpLogged)
            {
                _sdkRestartGiveUpLogged = true;
                _logger.LogWarning(
                    "[canon] {Count} relances du module sans retrouver le boîtier que Windows voit — abandonné jusqu'à ce qu'il soit rebranché (mode USB du boîtier, ou pilote Windows ?)",
                    SdkRestartGiveUpAfter);
            }
            return;
        }
        _fruitlessSdkRestarts++;
        RestartSdk("Windows voit un boîtier Canon que le module ne liste pas");
    }

    /// <summary>
    /// Rate-limited to one attempt per 30 s; closes the session, terminates if initialised and
    /// initialises again, leaving _sdkReady false on any failure.
    /// </summary>
    private void RestartSdk(string why)
    {
        var now = Environment.TickCount64;
        if (_sdkRestartedAt != 0 && now - _sdkRestartedAt < SdkRestartEveryMs)
        {
            return;
        }
        _sdkRestartedAt = now;
        Op("relance du module Canon (EdsTerminateSDK, EdsInitializeSDK)");
        _logger.LogWarning("[canon] relance du module Canon — {Why}", why);
        try
        {
            CloseSession();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[canon] fermeture de session avant relance du module");
        }
        try
        {
            if (_sdkReady)
            {
                _sdkReady = false;
                EdsTerminateSDK();
            }
            var err = EdsInitializeSDK();
            if (err != 0)
            {
                _sdkError = EdsNative.FormatError(err);
                _logger.LogError("[canon] relance du module : EdsInitializeSDK — {Error}", _sdkError);
                return;
            }
            _sdkError = null;
            _sdkReady = true;
            // Forces a presence poll on the next Tick.
            _presenceCheckedAt = 0;
            _logger.LogInformation("[canon] module Canon relancé");
        }
        catch (Exception ex)
        {
            _sdkError = ex.Message;
            _logger.LogError(ex, "[canon] relance du module");
        }
    }

    /// <summary>
    /// Returns the open handle when the index still matches; otherwise closes, honours the mute
    /// backoff, lists cameras, opens with timing and retries, installs the handlers, wakes the
    /// camera and applies the booth defaults.
    /// </summary>
    private nint EnsureSession(bool patient = true)
    {
        // A pending "gone" flag is handled first, so a dead handle is not returned.
        if (_cameraGone)
        {
            HandleStateEvents();
        }
        var index = _selectedIndex;
        if (_camera != IntPtr.Zero && _sessionIndex == index)
        {
            return _camera;
        }
        // A different selected index closes the current session before opening the new one.
        if (_camera != IntPtr.Zero)
        {
            CloseSession();
        }
        // Inside the backoff window it throws at once; the wait shown is rounded up, so 20500 ms
        // left is logged as 21 s.
        if (_sessionRetryAt != 0)
        {
            var wait = _sessionRetryAt - Environment.TickCount64;
            if (wait > 0)
            {
                if (!_backoffLogged)
                {
                    _backoffLogged = true;
                    _logger.LogWarning(
                        "[canon] boîtier muet : pas de nouvelle ouverture de session avant {Seconds} s, ou avant qu'il soit éteint puis rallumé",
                        (wait + 999) / 1000);
                }
                throw new CanonUnresponsiveException();
            }
            _sessionRetryAt = 0;
            _backoffLogged = false;
        }
        Op("session : EdsGetCameraList");
        Check(EdsGetCameraList(out var list), "EdsGetCameraList");
        nint camera = IntPtr.Zero;
        try
        {
            Check(EdsGetChildCount(list, out var count), "EdsGetChildCount");
            // With no camera listed, the next presence poll is forced, and a known mute fault wins
            // over "not found".
            if (count == 0)
            {
                _presenceCheckedAt = 0;
                if (_sessionFault is not null)
                {
                    throw new CanonUnresponsiveException();
                }
                throw new InvalidOperationException(EdsNative.FormatError(EDS_ERR_DEVICE_NOT_FOUND));
            }
            if (index >= count)
            {
                throw new InvalidOperationException($"Index Canon {index} hors plage ({count} boîtier(s)).");
            }
            // The list is released as soon as the camera is taken and zeroed, so the finally block
            // does not release it twice.
            Check(EdsGetChildAtIndex(list, index, out camera), "EdsGetChildAtIndex");
            EdsRelease(list);
            list = IntPtr.Zero;
            var started = Environment.TickCount64;
            // A non-patient deadline equals the start tick, so the retry loop body never runs.
            var deadline = started + (patient ? (long)OpenSessionBudget.TotalMilliseconds : 0);
            long slowestCallMs = 0;
            Op("session : EdsOpenSession");
            var err = OpenSessionTimed(camera, ref slowestCallMs);
            // Retries busy or port-in-use answers until the deadline, unless a single call already
            // took 8 s; port-in-use waits 400 ms, busy 150 ms.
            while ((IsBusy(err) || IsPortInUse(err))
                && slowestCallMs < UnresponsiveOpenMs
                && Environment.TickCount64 < deadline)
            {
                EdsdkThread.SleepPumping(IsPortInUse(err) ? OpenSessionPortDelayMs : BusyRetryDelayMs);
                err = OpenSessionTimed(camera, ref slowestCallMs);
            }
            var elapsed = Environment.TickCount64 - started;
            // A failure in which one call took UnresponsiveOpenMs becomes
            // CanonUnresponsiveException; others throw an EdsCallException from Check.
            if (err != 0)
            {
                NoteOpenFailure(err, elapsed, slowestCallMs);
                if (slowestCallMs >= UnresponsiveOpenMs)
                {
                    throw new CanonUnresponsiveException();
                }
            }
            Check(err, "EdsOpenSession");
            NoteOpenSuccess(elapsed);
        }
        catch
        {
            // On any failure in this block the camera reference is released before rethrowing.
            if (camera != IntPtr.Zero)
            {
                EdsRelease(camera);
            }
            throw;
        }
        finally
        {
            if (list != IntPtr.Zero)
            {
                EdsRelease(list);
            }
        }
        Op("session : gestionnaires d'événements");
        // Without the object handler no transfer could arrive, so failing to install it closes the
        // session and throws.
        var objectErr = EdsSetObjectEventHandler(camera, ObjectEvent_All, _objectHandler, IntPtr.Zero);
        if (objectErr != 0)
        {
            EdsCloseSession(camera);
            EdsRelease(camera);
            Check(objectErr, "EdsSetObjectEventHandler");
        }
        // The state handler is optional; a refusal is only logged.
        var stateErr = EdsSetCameraStateEventHandler(camera, StateEvent_All, _stateHandler, IntPtr.Zero);
        if (stateErr != 0)
        {
            _logger.LogDebug(
                "[canon] gestionnaire d'état refusé : {Error}",
                EdsNative.FormatError(stateErr));
        }
        _camera = camera;
        _sessionIndex = index;
        _sessionOpen = true;
        _lastKeepAwakeAt = 0;
        // Cleared so ApplyBoothDefaultsOnSdkThread runs for this new session.
        _boothDefaultsApplied = false;
        WakeCameraAfterOpen(force: true);
        ApplyBoothDefaultsOnSdkThread(camera);
        // WakeCameraAfterOpen may have closed the session and EnsureSaveTo opened a new one.
        return _camera != IntPtr.Zero ? _camera : camera;
    }

    /// <summary>
    /// Publishes the start tick through _openingSince for OpeningForMs on other threads, clears it
    /// in finally, and keeps the longest single call.
    /// </summary>
    private uint OpenSessionTimed(nint camera, ref long slowestCallMs)
    {
        var started = Environment.TickCount64;
        Interlocked.Exchange(ref _openingSince, started);
        try
        {
            return EdsOpenSession(camera);
        }
        finally
        {
            Interlocked.Exchange(ref _openingSince, 0);
            slowestCallMs = Math.Max(slowestCallMs, Environment.TickCount64 - started);
        }
    }

    private void NoteOpenFailure(uint err, long totalMs, long slowestCallMs)
    {
        // Quick failures are only logged, and only when they are not busy, port-in-use or
        // invalid-handle answers.
        if (slowestCallMs < UnresponsiveOpenMs)
        {
            if (!IsBusy(err) && !IsPortInUse(err) && !IsInvalidHandle(err))
            {
                _logger.LogWarning(
                    "[canon] EdsOpenSession refusé en {Ms} ms : {Error} (0x{Code:X8})",
                    totalMs, EdsNative.FormatError(err), err);
            }
            return;
        }
        // Backoff grows with the streak and stops at the last entry: first mute open 20 s, second
        // 60 s, third 180 s, fourth and later 300 s.
        var step = Math.Min(_unresponsiveStreak, UnresponsiveBackoffMs.Length - 1);
        var backoff = UnresponsiveBackoffMs[step];
        _unresponsiveStreak++;
        _sessionRetryAt = Environment.TickCount64 + backoff;
        _backoffLogged = false;
        // Both the session fault and the live-view error show the mute hint until a success or a
        // return after absence.
        _sessionFault = UnresponsiveHint;
        _evfError = UnresponsiveHint;
        // Lists running applications that may hold the camera, for the error log.
        var holders = CanonHoldingApps.ListRunning();
        if (holders.Count > 0)
        {
            _logger.LogError(
                "[canon] boîtier muet alors que ces logiciels tournent : {Apps} — ils peuvent garder le boîtier, fermez-les (zone de notification comprise)",
                string.Join(", ", holders));
        }
        _logger.LogError(
            "[canon] EdsOpenSession sans réponse pendant {Seconds:0.0} s, puis {Error} (0x{Code:X8}) — boîtier listé mais muet (ouverture sans réponse n° {Streak}). Prochain essai dans {Backoff} s, ou dès qu'il aura été éteint puis rallumé. {Hint}",
            slowestCallMs / 1000d, EdsNative.FormatError(err), err, _unresponsiveStreak, backoff / 1000, UnresponsiveHint);
    }

    private void NoteOpenSuccess(long openMs)
    {
        var recovered = _sessionFault is not null;
        _sessionFault = null;
        _sessionRetryAt = 0;
        _unresponsiveStreak = 0;
        _backoffLogged = false;
        _bodyAbsent = false;
        _everSeen = true;
        // The live-view error is cleared only when it was the mute hint, leaving other live-view
        // errors in place.
        if (recovered && _evfError == UnresponsiveHint)
        {
            _evfError = null;
        }
        _logger.LogInformation(
            recovered
                ? "[canon] session ouverte en {Ms} ms — le boîtier répond de nouveau"
                : "[canon] session ouverte en {Ms} ms",
            openMs);
    }

    /// <summary>
    /// BatteryLevel_AC reads as mains power, values above 100 give null, and anything else is
    /// reported as a percentage.
    /// </summary>
    private static string? DescribePower(nint camera)
    {
        if (EdsGetPropertyData(camera, PropID_BatteryLevel, 0, 4, out uint level) != 0)
        {
            return null;
        }
        if (level == BatteryLevel_AC)
        {
            return "secteur";
        }
        if (level > 100)
        {
            return null;
        }
        return $"batterie {level} %";
    }

    /// <summary>
    /// Raw hex values of both battery properties, or the read error for each, for diagnostics.
    /// </summary>
    private static string DescribeRawPower(nint camera)
    {
        string Read(nint cam, uint property)
        {
            var err = EdsGetPropertyData(cam, property, 0, 4, out uint value);
            if (err != 0)
            {
                return "illisible (" + EdsNative.FormatError(err) + ")";
            }
            return $"0x{value:X}";
        }
        return "BatteryLevel=" + Read(camera, PropID_BatteryLevel) + " BatteryQuality=" + Read(camera, PropID_BatteryQuality);
    }

    /// <summary>
    /// Runs once per session: SaveTo per SaveToCard, host capacity, auto power-off, a keep-awake
    /// command, power and card logs, and a one-time no-card hint.
    /// </summary>
    private void ApplyBoothDefaultsOnSdkThread(nint camera)
    {
        Op("réglages automatiques de la borne");
        if (camera == IntPtr.Zero || _boothDefaultsApplied)
        {
            return;
        }
        uint saveTo = SaveToCard ? SaveTo_Both : SaveTo_Host;
        var saveToErr = EnsureSaveTo(saveTo);
        // EnsureSaveTo may have reopened the session, so the current handle is taken again.
        camera = _camera != IntPtr.Zero ? _camera : camera;
        if (saveToErr != 0)
        {
            _logger.LogWarning(
                "[canon] réglage auto SaveTo : {Error}",
                EdsNative.FormatError(saveToErr));
        }
        var capacity = new EdsNative.EdsCapacity
        {
            NumberOfFreeClusters = int.MaxValue,
            BytesPerSector = 4096,
            Reset = 1,
        };
        var capacityErr = RetryWhileBusy(() => EdsSetCapacity(camera, capacity), PropertyBusyBudget);
        if (capacityErr != 0)
        {
            _logger.LogDebug(
                "[canon] EdsSetCapacity à la connexion : {Error}",
                EdsNative.FormatError(capacityErr));
        }
        DisableAutoPowerOff(camera);
        // The result is not checked here; KeepCameraAwake repeats the command later.
        EdsSendCommand(camera, CameraCommand_ExtendShutDownTimer, 0);
        _logger.LogInformation(
            "[canon] boîtier prêt · {Context} · alimentation : {Power}",
            CaptureContext(), DescribePower(camera) ?? "non indiquée");
        _logger.LogInformation("[canon] alimentation brute · {Raw}", DescribeRawPower(camera));
        if (ReadCardOnSdkThread(camera) == "missing" && _manualHintShown is null)
        {
            _manualHintShown = "release_without_card";
            _logger.LogInformation(
                "[canon] pas de carte SD — activez « Déclencher sans carte » dans le menu du boîtier si la capture échoue (réglage non pilotable par EDSDK)");
        }
        _boothDefaultsApplied = true;
    }

    private void DisableAutoPowerOff(nint camera)
    {
        // Formats the setting for logs: 0 as disabled, uint.MaxValue in hex, anything else in
        // seconds.
        string Seconds(uint value) => value switch
        {
            0 => "désactivée",
            uint.MaxValue => "0xFFFFFFFF",
            _ => $"{value} s",
        };

        Op("réglages automatiques : extinction auto");
        var readErr = EdsGetPropertyData(camera, PropID_AutoPowerOffSetting, 0, 4, out uint before);
        // Already 0 means nothing to write.
        if (readErr == 0 && before == 0)
        {
            _logger.LogInformation("[canon] extinction auto déjà désactivée sur le boîtier");
            return;
        }
        var was = readErr == 0 ? Seconds(before) : "illisible (" + EdsNative.FormatError(readErr) + ")";
        // When the property description lists options and 0 is not among them, the write is
        // skipped and the operator is pointed to the menu.
        if (EdsGetPropertyDesc(camera, PropID_AutoPowerOffSetting, out var desc) == 0 && desc.NumElements > 0)
        {
            var options = desc.PropDesc;
            if (options is not null
                && !options.Take(Math.Min(desc.NumElements, options.Length)).Contains(0))
            {
                _logger.LogWarning(
                    "[canon] extinction auto : le boîtier ne propose pas « désactivée » par USB (réglage actuel : {Was}) — mettez « Arrêt auto » sur Désactivé dans son menu",
                    was);
                return;
            }
        }
        var setErr = RetryWhileBusy(() =>
        {
            uint off = 0;
            return EdsSetPropertyData(camera, PropID_AutoPowerOffSetting, 0, 4, ref off);
        }, BusyRetryBudget);
        if (setErr != 0)
        {
            _logger.LogWarning(
                "[canon] extinction auto non modifiable par USB ({Error}) — réglage actuel : {Was}. {Advice}",
                EdsNative.FormatError(setErr), was, AutoPowerOffMenuAdvice(setErr));
            return;
        }
        // The value is read back, since a camera may accept the write and keep its old setting.
        var checkErr = EdsGetPropertyData(camera, PropID_AutoPowerOffSetting, 0, 4, out uint after);
        if (checkErr == 0 && after != 0)
        {
            _logger.LogWarning(
                "[canon] extinction auto : écriture acceptée mais le boîtier garde {After} (avant : {Was}) — mettez « Arrêt auto » sur Désactivé dans son menu",
                Seconds(after), was);
            return;
        }
        _logger.LogInformation("[canon] extinction auto désactivée sur le boîtier (avant : {Was})", was);
    }

    /// <summary>
    /// Not-supported and protection-violation answers get the step-by-step menu advice.
    /// </summary>
    private static string AutoPowerOffMenuAdvice(uint setErr)
    {
        return setErr is EDS_ERR_NOT_SUPPORTED or EDS_ERR_PROTECTION_VIOLATION
            ? "Réglage protégé sur ce boîtier : une fois pour toutes, MENU › onglet Configuration (clé jaune) › « Arrêt auto » › Désactivé. En attendant, la borne le tient éveillé tant qu'elle tourne"
            : "Mettez « Arrêt auto » sur Désactivé dans le menu du boîtier";
    }

    /// <summary>
    /// Answers without the SDK thread when the SDK is down, reports OK during a capture without
    /// touching the camera, and returns the mute verdict while an open is stuck.
    /// </summary>
    public Task<CanonProbeResult> ProbeAsync(CancellationToken cancellationToken = default)
    {
        if (!_sdkReady || _sdk is null)
        {
            return Task.FromResult(new CanonProbeResult(
                false,
                "camera_disconnected",
                SdkError ?? "Module Canon introuvable dans l’installation — réinstallez Quabetro.",
                null,
                CanonHoldingApps.ListRunning().ToArray(),
                null,
                false));
        }
        if (CaptureInProgress)
        {
            return Task.FromResult(new CanonProbeResult(
                true, null, null, null, Array.Empty<string>(), _manualHintShown, _boothDefaultsApplied));
        }
        if (OpeningForMs >= UnresponsiveOpenMs)
        {
            return Task.FromResult(MuteProbe());
        }
        return _sdk.InvokeAsync(() => ProbeOnSdkThread(), cancellationToken);
    }

    private CanonProbeResult MuteProbe()
    {
        return new CanonProbeResult(
            false,
            "camera_disconnected",
            UnresponsiveHint,
            null,
            CanonHoldingApps.ListRunning().ToArray(),
            _manualHintShown,
            false);
    }

    /// <summary>
    /// Attend la fin d'une ouverture de session en cours, puis rend le verdict « boîtier muet » s'il y a lieu.
    /// </summary>
    public async Task<CanonProbeResult?> MuteVerdictAsync(CancellationToken cancellationToken = default)
    {
        // Waits in 100 ms steps while an open runs under 8 s, then returns MuteProbe if
        // SessionFault is set: an open still running at 8 s yields the mute result, an open that
        // succeeds at 5 s yields null.
        while (true)
        {
            var opening = OpeningForMs;
            if (opening <= 0 || opening >= UnresponsiveOpenMs)
            {
                break;
            }
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
        return SessionFault is null ? null : MuteProbe();
    }

    private CanonProbeResult ProbeOnSdkThread()
    {
        Op("sonde du boîtier");
        // Holding applications are listed before any SDK call, so even a failed open reports them.
        var holders = CanonHoldingApps.ListRunning().ToArray();
        nint camera;
        try
        {
            camera = EnsureSession(true);
        }
        catch (Exception ex)
        {
            var code = ErrorCodeOf(ex) ?? "camera_disconnected";
            return new CanonProbeResult(false, code, WithCaptureAdvice(ex), null, holders, _manualHintShown, _boothDefaultsApplied);
        }
        // Reading AEMode serves as the liveness test; the card is read whatever its result.
        var err = EdsGetPropertyData(camera, PropID_AEMode, 0, 4, out uint _);
        var card = ReadCardOnSdkThread(camera);
        if (err != 0)
        {
            // An error with no short code is reported as "camera_busy".
            return new CanonProbeResult(
                false,
                EdsNative.ErrorCode(err) ?? "camera_busy",
                EdsNative.FormatError(err),
                card,
                holders,
                _manualHintShown,
                _boothDefaultsApplied);
        }
        return new CanonProbeResult(true, null, null, card, holders, _manualHintShown, _boothDefaultsApplied);
    }

    public string? ManualHint => _manualHintShown;

    public bool BoothDefaultsApplied => _boothDefaultsApplied;

    /// <summary>
    /// Waits 700 ms, then extends the shutdown timer; on busy it tries a non-AF half-press and one
    /// more extend, and on a gone camera it closes the session and returns, so callers reread
    /// _camera.
    /// </summary>
    private void WakeCameraAfterOpen(bool force = false)
    {
        Op("réveil du boîtier après ouverture");
        if (_camera == IntPtr.Zero)
        {
            return;
        }
        EdsdkThread.SleepPumping(SessionOpenSettleMs);
        var err = RetryWhileBusy(() => EdsSendCommand(_camera, CameraCommand_ExtendShutDownTimer, 0), BusyRetryBudget);
        if (err == 0)
        {
            _lastKeepAwakeAt = Environment.TickCount64;
        }
        else if (IsBusy(err))
        {
            _logger.LogInformation("[canon] réveil après session : ExtShutDown encore occupé — demi-appui NonAF");
            RetryWhileBusy(() => EdsSendCommand(_camera, CameraCommand_PressShutterButton, ShutterButton_Halfway_NonAF), BusyRetryBudget);
            ReleaseShutterButton(BusyRetryBudget);
            EdsdkThread.SleepPumping(SessionOpenSettleMs);
            err = EdsSendCommand(_camera, CameraCommand_ExtendShutDownTimer, 0);
            if (err == 0)
            {
                _lastKeepAwakeAt = Environment.TickCount64;
            }
        }
        else
        {
            if (IsCameraGone(err))
            {
                _logger.LogWarning(
                    "[canon] boîtier injoignable juste après ouverture ({Error}) — {Advice}",
                    EdsNative.FormatError(err), CameraNotAwakeAdvice);
                CloseSession();
                return;
            }
            if (force)
            {
                _logger.LogDebug(
                    "[canon] ExtShutDown après ouverture : {Error}",
                    EdsNative.FormatError(err));
            }
        }
        // Called on the current handle, which returns at once if the session was just closed.
        WaitUntilCameraReady(_camera);
    }

    /// <summary>
    /// Polls AEMode every 200 ms while the camera answers busy, up to 4 s; any other error returns
    /// at once and nothing is thrown.
    /// </summary>
    private void WaitUntilCameraReady(nint camera)
    {
        if (camera == IntPtr.Zero)
        {
            return;
        }
        var deadline = Environment.TickCount64 + (long)ReadyProbeBudget.TotalMilliseconds;
        while (true)
        {
            var err = EdsGetPropertyData(camera, PropID_AEMode, 0, 4, out uint _);
            if (err == 0)
            {
                return;
            }
            if (!IsBusy(err) || Environment.TickCount64 >= deadline)
            {
                if (IsBusy(err))
                {
                    _logger.LogWarning(
                        "[canon] boîtier pas prêt après {Ms} ms ({Error}) — {Advice}",
                        ReadyProbeBudget.TotalMilliseconds, EdsNative.FormatError(err), CameraNotAwakeAdvice);
                }
                return;
            }
            EdsdkThread.SleepPumping(ReadyProbeDelayMs);
        }
    }

    /// <summary>
    /// Releases holds, stops live view and cancels orphans while the handle is still valid, then
    /// closes and releases it and resets everything learned for the session.
    /// </summary>
    private void CloseSession(bool quickRelease = false)
    {
        Op("EdsCloseSession");
        if (_camera == IntPtr.Zero)
        {
            return;
        }
        if (_shutterHeld || _evfAfLocked)
        {
            var release = quickRelease ? SoftReleaseBudget : ReleaseBudget;
            ReleaseShutterButton(release);
            ReleaseEvfAf(release);
        }
        StopEvf();
        ReleaseOrphanTransfers();
        var err = EdsCloseSession(_camera);
        if (err != 0)
        {
            _logger.LogDebug("[canon] fermeture de session : {Error}", EdsNative.FormatError(err));
        }
        EdsRelease(_camera);
        _camera = IntPtr.Zero;
        _sessionIndex = -1;
        _sessionOpen = false;
        _boothDefaultsApplied = false;
        // Refusals, blindness and MF detection are per session, so a new session or camera starts
        // from scratch.
        _evfAfRefused = false;
        _pressShutterUnsupported = false;
        _shutterEvfAfBlind = false;
        _lensMfDetected = false;
        _focusModeLogged = "";
        _evfBusyStreak = 0;
    }

    /// <summary>
    /// Extends the shutdown timer every 15 s when idle; busy answers retry on the next Tick, other
    /// errors are logged at most once per interval, and a gone camera closes the session.
    /// </summary>
    private void KeepCameraAwake()
    {
        Op("maintien en éveil (ExtendShutDownTimer)");
        if (_camera == IntPtr.Zero)
        {
            return;
        }
        if (CaptureInProgress || _awaitingTransfer)
        {
            return;
        }
        var now = Environment.TickCount64;
        if (now - _lastKeepAwakeAt < KeepAwakeIntervalMs)
        {
            return;
        }
        var err = EdsSendCommand(_camera, CameraCommand_ExtendShutDownTimer, 0);
        if (IsBusy(err))
        {
            return;
        }
        _lastKeepAwakeAt = now;
        if (err == 0)
        {
            return;
        }
        if (IsCameraGone(err))
        {
            _logger.LogWarning(
                "[canon] boîtier injoignable ({Error}) — session refermée",
                EdsNative.FormatError(err));
            CloseSession();
            return;
        }
        _logger.LogWarning(
            "[canon] extinction automatique non repoussée : {Error} — « Arrêt auto » doit être sur Désactivé",
            EdsNative.FormatError(err));
    }

    public string? LiveViewError => _evfError;

    public bool LiveViewRunning => _evfRunning;

    /// <summary>
    /// Only records the request and wakes the thread; StartEvf runs later in Tick, and a first
    /// request restarts the silence clock.
    /// </summary>
    public bool EnsureLiveView(out string? error)
    {
        var sdk = _sdk;
        if (!_sdkReady || sdk is null)
        {
            error = _sdkError ?? "Canon EDSDK indisponible.";
            return false;
        }
        KeepLiveViewAlive();
        if (!_evfRequested)
        {
            _evfLastFrameAt = Environment.TickCount64;
        }
        _evfRequested = true;
        sdk.Wake();
        error = null;
        return true;
    }

    /// <summary>
    /// Ids rise by one per reader; with MaxLiveReaders = 2, reader 1 is superseded once the
    /// sequence reaches 3, since 3 − 1 = 2.
    /// </summary>
    public long RegisterLiveReader()
    {
        return Interlocked.Increment(ref _liveReaderSeq);
    }

    /// <summary>
    /// Un lecteur d'aperçu est dépassé quand d'autres se sont enregistrés depuis lui.
    /// </summary>
    public bool IsLiveReaderSuperseded(long readerId) =>
        unchecked(Interlocked.Read(in _liveReaderSeq) - readerId) >= MaxLiveReaders;

    /// <summary>
    /// Dernière observation d’un lecteur d’aperçu.
    /// </summary>
    public void KeepLiveViewAlive()
    {
        // Stores DateTime UTC ticks read by ServiceLiveView's idle check.
        Interlocked.Exchange(ref _lastReaderTicks, DateTime.UtcNow.Ticks);
    }

    public ulong LiveFrameSequence => _frames.Sequence;

    /// <summary>
    /// Delegates to the frame buffer, which waits for a frame newer than the given sequence.
    /// </summary>
    public Task<(byte[] Data, ulong Sequence)?> NextLiveFrameAsync(
        ulong after,
        TimeSpan timeout,
        CancellationToken cancellationToken) =>
        _frames.NextAsync(after, timeout, cancellationToken);

    /// <summary>
    /// Only clears the request; the next Tick stops EVF.
    /// </summary>
    public void StopLiveView()
    {
        _evfRequested = false;
        _sdk?.Wake();
    }

    /// <summary>
    /// Returns the next Tick delay; it stays idle during captures, stops EVF when not requested or
    /// idle, starts it when needed, then downloads and publishes one frame.
    /// </summary>
    private int ServiceLiveView()
    {
        if (CaptureInProgress)
        {
            return IdleTickMs;
        }
        if (!_evfRequested)
        {
            if (_evfOn)
            {
                StopEvf();
            }
            return IdleTickMs;
        }
        // A reader last seen 11 s ago, beyond the 10 s timeout, stops live view and clears the
        // frames.
        var idle = DateTime.UtcNow - new DateTime(Interlocked.Read(in _lastReaderTicks), DateTimeKind.Utc);
        if (idle > EvfIdleTimeout && !CaptureInProgress)
        {
            _evfRequested = false;
            StopEvf();
            _frames.Clear();
            _logger.LogInformation("[canon] visée arrêtée — plus de lecteur");
            return IdleTickMs;
        }
        if (!_evfOn)
        {
            try
            {
                StartEvf();
                // While silence is reported, the silence hint stays as the error across restarts.
                if (!_evfSilenceReported)
                {
                    _evfError = null;
                    _logger.LogInformation("[canon] visée démarrée");
                }
            }
            catch (EdsCallException ex) when (IsBusy(ex.Code) || IsPortInUse(ex.Code))
            {
                // Port in use is retried every 500 ms without counting toward a session reset.
                if (IsPortInUse(ex.Code))
                {
                    _evfError = ex.Message;
                    _evfBusyStreak = 0;
                    return EvfPortRetryMs;
                }
                NoteEvfBusy();
                // Three busy refusals in a row with nothing held reopen the session, then pause
                // 350 ms.
                if (!_shutterHeld && !_evfAfLocked
                    && _evfBusyStreak >= EvfBusyStreakBeforeSessionReset
                    && !CaptureInProgress)
                {
                    _logger.LogWarning(
                        "[canon] visée refusée occupé {Streak}× (rien de tenu) — session rouverte",
                        _evfBusyStreak);
                    CloseSession();
                    _evfBusyStreak = 0;
                    return SessionReopenSettleMs;
                }
                EvfSilent();
                return EvfRetryMs;
            }
            catch (CanonUnresponsiveException)
            {
                // A mute camera drops the request; a new EnsureLiveView is needed to try again.
                _evfError = UnresponsiveHint;
                _evfRequested = false;
                _frames.Clear();
                return IdleTickMs;
            }
            catch (Exception ex)
            {
                // Any other start failure also drops the request and keeps the message as the
                // live-view error.
                _evfError = ex.Message;
                _evfRequested = false;
                _frames.Clear();
                _logger.LogWarning(ex, "[canon] visée impossible à démarrer");
                return IdleTickMs;
            }
        }
        // Called on every frame pass; its flags make it return early once brightening was done.
        if (_camera != IntPtr.Zero)
        {
            MaybeBrightenLivePreview(_camera);
        }
        var frame = TryDownloadEvfFrame();
        if (frame is null)
        {
            // After 5 s without frames, held controls are released and EVF stopped; since the
            // request stays set, the next Tick starts it again.
            if (EvfSilent())
            {
                if (_shutterHeld || _evfAfLocked)
                {
                    _logger.LogWarning("[canon] visée muette avec déclencheur ou AF tenus — relâchement avant relance");
                    ReleaseShutterButton(BusyRetryBudget);
                    ReleaseEvfAf(BusyRetryBudget);
                }
                StopEvf();
            }
            return EvfRetryMs;
        }
        _evfLastFrameAt = Environment.TickCount64;
        _evfSilenceReported = false;
        _frames.Publish(frame);
        MaybeReassertEvfZoomFit();
        return EvfFrameIntervalMs;
    }

    private long _lastEvfZoomCheckAt;

    /// <summary>
    /// Checks the zoom at most every 2 s while frames flow.
    /// </summary>
    private void MaybeReassertEvfZoomFit()
    {
        if (_camera == IntPtr.Zero || !_evfOn)
        {
            return;
        }
        var now = Environment.TickCount64;
        if (now - _lastEvfZoomCheckAt < 2000)
        {
            return;
        }
        _lastEvfZoomCheckAt = now;
        HoldEvfZoomFit();
    }

    /// <summary>
    /// Rewrites the AF mode and Fit zoom only when the zoom property reads as something other than
    /// Fit.
    /// </summary>
    private void HoldEvfZoomFit()
    {
        if (_camera == IntPtr.Zero)
        {
            return;
        }
        if (EdsGetPropertyData(_camera, PropID_Evf_Zoom, 0, 4, out uint zoom) != 0)
        {
            return;
        }
        if (zoom == EvfZoom_Fit)
        {
            return;
        }
        ConfigureEvfAfAndZoom(_camera);
        _lastEvfZoomCheckAt = Environment.TickCount64;
    }

    /// <summary>
    /// False during a capture or within 5 s of the last frame; otherwise it sets the hint and warns
    /// once, for example 6 s after the last frame.
    /// </summary>
    private bool EvfSilent()
    {
        if (CaptureInProgress)
        {
            return false;
        }
        if (Environment.TickCount64 - _evfLastFrameAt < EvfSilentAfterMs)
        {
            return false;
        }
        _evfError = EvfSilentHint;
        if (!_evfSilenceReported)
        {
            _evfSilenceReported = true;
            _logger.LogWarning(
                "[canon] visée muette depuis {Seconds} s — {Hint}",
                EvfSilentAfterMs / 1000, EvfSilentHint);
        }
        return true;
    }

    /// <summary>
    /// Opens the session if needed, writes Evf_Mode (a refusal is only logged), sets the PC bit of
    /// Evf_OutputDevice, tunes AF and zoom, and marks live view running; a Check failure throws to
    /// ServiceLiveView.
    /// </summary>
    private void StartEvf()
    {
        Op("démarrage de la visée (Evf_OutputDevice)");
        var camera = EnsureSession(true);
        uint evfMode = 1;
        var modeErr = EdsSetPropertyData(camera, PropID_Evf_Mode, 0, 4, ref evfMode);
        if (modeErr != 0)
        {
            _logger.LogDebug("[canon] Evf_Mode refusé : {Err}", EdsNative.FormatError(modeErr));
        }
        uint device = 0;
        var readErr = RetryWhileBusy(() =>
        {
            var e = EdsGetPropertyData(camera, PropID_Evf_OutputDevice, 0, 4, out uint read);
            if (e == 0)
            {
                device = read;
            }
            return e;
        }, EvfPropertyBusyBudget);
        Check(readErr, "Evf_OutputDevice (lecture)");
        // OR keeps any other output device bits the camera already had.
        device |= EvfOutputDevice_PC;
        var setErr = RetryWhileBusy(() =>
        {
            var value = device;
            return EdsSetPropertyData(camera, PropID_Evf_OutputDevice, 0, 4, ref value);
        }, EvfPropertyBusyBudget);
        Check(setErr, "Evf_OutputDevice (PC)");
        ConfigureEvfAfAndZoom(camera);
        MaybeBrightenLivePreview(camera);
        _evfOn = true;
        _evfRunning = true;
        _evfLastFrameAt = Environment.TickCount64;
        _evfLastBusyAt = 0;
        _evfBusyStreak = 0;
    }

    /// <summary>
    /// AF de visée sur le capteur (LiveFace, sinon Live) et visée en cadre entier.
    /// </summary>
    private void ConfigureEvfAfAndZoom(nint camera)
    {
        uint Get(uint propId, out uint value)
        {
            value = 0;
            return EdsGetPropertyData(camera, propId, 0, 4, out value);
        }
        uint Set(uint propId, uint wanted)
        {
            var value = wanted;
            return EdsSetPropertyData(camera, propId, 0, 4, ref value);
        }

        // Any AF mode other than LiveFace is switched to LiveFace; only when it was Quick is Live
        // tried after a refusal, and the result is read back for the log.
        var afErr = Get(PropID_Evf_AFMode, out var afMode);
        if (afErr == 0)
        {
            if (afMode != EvfAFMode_LiveFace)
            {
                var wasQuick = afMode == EvfAFMode_Quick;
                uint wanted = EvfAFMode_LiveFace;
                var setErr = RetryWhileBusy(() => Set(PropID_Evf_AFMode, wanted), EvfPropertyBusyBudget);
                if (setErr != 0 && wasQuick)
                {
                    wanted = EvfAFMode_Live;
                    setErr = RetryWhileBusy(() => Set(PropID_Evf_AFMode, wanted), EvfPropertyBusyBudget);
                }
                Get(PropID_Evf_AFMode, out var afterMode);
                if (setErr == 0 && afterMode != EvfAFMode_Quick)
                {
                    _logger.LogInformation(
                        wasQuick
                            ? "[canon] Evf_AFMode {Before} (Quick) → {After} — AF sur le capteur (LiveFace / Live), pas de miroir"
                            : "[canon] Evf_AFMode {Before} → {After} — AF sur le capteur (LiveFace / Live), pas de miroir",
                        afMode, afterMode);
                }
                else if (wasQuick)
                {
                    _logger.LogWarning(
                        "[canon] Evf_AFMode Quick ({Before}) non basculé ({Error}, lu={After}) — DoEvfAf risque de rabattre le miroir",
                        afMode, EdsNative.FormatError(setErr), afterMode);
                }
                else
                {
                    _logger.LogDebug(
                        "[canon] Evf_AFMode={Mode} conservé (LiveFace refusé : {Error})",
                        afMode, EdsNative.FormatError(setErr));
                }
            }
            else
            {
                _logger.LogDebug("[canon] Evf_AFMode=LiveFace");
            }
        }
        else if (afErr != EDS_ERR_NOT_SUPPORTED && !IsInvalidParameter(afErr))
        {
            _logger.LogDebug("[canon] Evf_AFMode illisible : {Err}", EdsNative.FormatError(afErr));
        }

        // Any zoom other than Fit is set back to Fit and verified; not-supported and
        // invalid-parameter reads are quietly ignored.
        var zoomErr = Get(PropID_Evf_Zoom, out var zoom);
        if (zoomErr == 0)
        {
            if (zoom != EvfZoom_Fit)
            {
                var setErr = RetryWhileBusy(() => Set(PropID_Evf_Zoom, EvfZoom_Fit), EvfPropertyBusyBudget);
                Get(PropID_Evf_Zoom, out var zoomAfter);
                if (setErr == 0 && zoomAfter == EvfZoom_Fit)
                {
                    _logger.LogInformation(
                        "[canon] Evf_Zoom {Before}× → Fit — cadre entier (plus de crop numérique)",
                        zoom);
                    return;
                }
                _logger.LogWarning(
                    "[canon] Evf_Zoom {Before}× non remis à Fit ({Error}, lu={After})",
                    zoom, EdsNative.FormatError(setErr), zoomAfter);
                return;
            }
            _logger.LogDebug("[canon] Evf_Zoom=Fit");
            return;
        }
        if (zoomErr != EDS_ERR_NOT_SUPPORTED && !IsInvalidParameter(zoomErr))
        {
            _logger.LogDebug("[canon] Evf_Zoom illisible : {Err}", EdsNative.FormatError(zoomErr));
        }
    }

    /// <summary>
    /// Brightening is forced by either setting; otherwise it depends on the current exposure
    /// settings.
    /// </summary>
    private bool ShouldBrightenLivePreview()
    {
        if (_brightenLivePreview || _externalFlash)
        {
            return true;
        }
        return LooksDarkForLivePreview(_camera);
    }

    /// <summary>
    /// Mode manuel, vitesse rapide et ISO bas : réglages de flash qui assombrissent l'aperçu.
    /// </summary>
    private static bool LooksDarkForLivePreview(nint camera)
    {
        if (camera == IntPtr.Zero)
        {
            return false;
        }
        // Requires an AEMode code of 3 and a Tv code of at least 0x70; then an unreadable ISO
        // counts as dark, and a readable one counts when it is non-zero and at most 0x58.
        if (EdsGetPropertyData(camera, PropID_AEMode, 0, 4, out uint mode) != 0 || mode != 3)
        {
            return false;
        }
        if (EdsGetPropertyData(camera, PropID_Tv, 0, 4, out uint tv) != 0 || tv < 0x70)
        {
            return false;
        }
        if (EdsGetPropertyData(camera, PropID_ISOSpeed, 0, 4, out uint iso) != 0)
        {
            return true;
        }
        return iso != 0 && iso <= 0x58;
    }

    /// <summary>
    /// Once per live-view run: exposure simulation is switched off when possible, otherwise the ISO
    /// is raised.
    /// </summary>
    private void MaybeBrightenLivePreview(nint camera)
    {
        if (camera == IntPtr.Zero || !ShouldBrightenLivePreview())
        {
            return;
        }
        // StopEvf clears the simulation flag and RestoreCaptureExposure the ISO one, so the next
        // start decides again.
        if (_exposureSimDisabledForLive || _isoRaisedForLive)
        {
            return;
        }
        Op("éclairage de l'aperçu live");
        if (TryDisableExposureSimulation(camera))
        {
            _exposureSimDisabledForLive = true;
            return;
        }
        TryRaiseIsoForLivePreview(camera);
    }

    private bool TryDisableExposureSimulation(nint camera)
    {
        // A simulation already off counts as done; not-supported, protection and invalid-parameter
        // reads go straight to the ISO route.
        var readErr = EdsGetPropertyData(camera, PropID_ExposureSimMode, 0, 4, out uint before);
        if (readErr == 0 && before == ExposureSimMode_Off)
        {
            _logger.LogDebug("[canon] simulation d'exposition déjà coupée");
            return true;
        }
        if (readErr is EDS_ERR_NOT_SUPPORTED or EDS_ERR_PROTECTION_VIOLATION or EDS_ERR_INVALID_PARAMETER)
        {
            return false;
        }
        var setErr = RetryWhileBusy(() =>
        {
            uint off = ExposureSimMode_Off;
            return EdsSetPropertyData(camera, PropID_ExposureSimMode, 0, 4, ref off);
        }, EvfPropertyBusyBudget);
        switch (setErr)
        {
            case EDS_ERR_NOT_SUPPORTED:
            case EDS_ERR_PROTECTION_VIOLATION:
            case EDS_ERR_INVALID_PARAMETER:
                return false;
            case 0:
                // The write is read back; a camera that keeps a non-zero value sends this to the
                // ISO route too.
                var checkErr = EdsGetPropertyData(camera, PropID_ExposureSimMode, 0, 4, out uint after);
                if (checkErr == 0 && after != 0)
                {
                    _logger.LogDebug(
                        "[canon] ExposureSimMode écrite mais le boîtier garde {After} — repli ISO temporaire",
                        after);
                    return false;
                }
                _logger.LogInformation(
                    "[canon] simulation d'exposition coupée pour l'aperçu live (avant : {Before})",
                    readErr == 0 ? before.ToString() : "illisible");
                return true;
            default:
                _logger.LogDebug(
                    "[canon] ExposureSimMode non coupée ({Error}) — repli ISO temporaire",
                    EdsNative.FormatError(setErr));
                return false;
        }
    }

    private void TryRaiseIsoForLivePreview(nint camera)
    {
        if (EdsGetPropertyData(camera, PropID_ISOSpeed, 0, 4, out uint current) != 0)
        {
            _logger.LogDebug("[canon] ISO illisible — aperçu live non éclairci");
            return;
        }
        // Only a non-zero ISO code below 0x68 is raised; 0 and higher codes are left alone.
        if (current == 0 || current >= 0x68)
        {
            _logger.LogDebug("[canon] ISO={Iso} — pas de remontée pour l'aperçu", current);
            return;
        }
        var brighter = PickBrighterIso(camera, current);
        if (brighter is null || brighter.Value <= current)
        {
            return;
        }
        var wanted = brighter.Value;
        var err = RetryWhileBusy(() =>
        {
            var value = wanted;
            return EdsSetPropertyData(camera, PropID_ISOSpeed, 0, 4, ref value);
        }, EvfPropertyBusyBudget);
        if (err != 0)
        {
            _logger.LogDebug("[canon] ISO aperçu non relevé ({Error})", EdsNative.FormatError(err));
            return;
        }
        // The original value is saved only after the raise was accepted, so RestoreCaptureExposure
        // writes back exactly what was there.
        _savedIsoForLive = current;
        _isoRaisedForLive = true;
        _logger.LogInformation(
            "[canon] aperçu live : ISO 0x{Before:X2} → 0x{After:X2} (restauré avant le déclenchement)",
            current, wanted);
    }

    /// <summary>
    /// Prefers the code 0x68 when offered and higher than current, else the highest offered code
    /// above current, else null; for example, options 0x48, 0x50, 0x60 with current 0x48 give 0x60,
    /// and no description gives 0x68.
    /// </summary>
    private static uint? PickBrighterIso(nint camera, uint current)
    {
        const uint target = 0x68;
        if (EdsGetPropertyDesc(camera, PropID_ISOSpeed, out var desc) == 0 && desc.NumElements > 0)
        {
            var options = desc.PropDesc;
            if (options is not null)
            {
                var values = options
                    .Take(Math.Min(desc.NumElements, options.Length))
                    .Where(v => v > 0)
                    .Select(v => (uint)v)
                    .ToArray();
                if (values.Length == 0)
                {
                    return target <= current ? null : target;
                }
                if (values.Contains(target) && target > current)
                {
                    return target;
                }
                // DefaultIfEmpty gives 0 when nothing is higher, and 0 then fails the comparison
                // with current, returning null.
                var best = values.Where(v => v > current).DefaultIfEmpty().Max();
                return best <= current ? null : best;
            }
        }
        return target <= current ? null : target;
    }

    private void RestoreCaptureExposure(nint camera)
    {
        // Does nothing unless a raised ISO was saved.
        if (!_isoRaisedForLive || _savedIsoForLive is not uint iso)
        {
            return;
        }
        if (camera == IntPtr.Zero)
        {
            _isoRaisedForLive = false;
            _savedIsoForLive = null;
            return;
        }
        Op("restauration ISO avant déclenchement");
        var err = RetryWhileBusy(() =>
        {
            var value = iso;
            return EdsSetPropertyData(camera, PropID_ISOSpeed, 0, 4, ref value);
        }, EvfPropertyBusyBudget);
        if (err == 0)
        {
            _logger.LogInformation("[canon] ISO restauré à 0x{Iso:X2} avant le déclenchement", iso);
        }
        else
        {
            _logger.LogWarning(
                "[canon] ISO non restauré avant le déclenchement ({Error}) — valeur demandée 0x{Iso:X2}",
                EdsNative.FormatError(err), iso);
        }
        // Flags are cleared even when the write fails, so each raise gets one restore attempt.
        _isoRaisedForLive = false;
        _savedIsoForLive = null;
    }

    /// <summary>
    /// Restores ISO, clears the simulation flag, sends one DoEvfAf OFF without retries, drops any
    /// prefocus, then clears the PC output bit if live view was on.
    /// </summary>
    private void StopEvf()
    {
        Op("arrêt de la visée");
        if (_camera != IntPtr.Zero)
        {
            RestoreCaptureExposure(_camera);
        }
        _exposureSimDisabledForLive = false;
        if (_evfAfLocked && _camera != IntPtr.Zero)
        {
            var err = EdsSendCommand(_camera, CameraCommand_DoEvfAf, EvfAf_OFF);
            if (err == 0 || err == EDS_ERR_NOT_SUPPORTED || IsInvalidParameter(err))
            {
                _evfAfLocked = false;
                if (IsInvalidParameter(err) || err == EDS_ERR_NOT_SUPPORTED)
                {
                    _evfAfRefused = true;
                }
            }
        }
        // A prefocus only counts while live view runs, so stopping it discards the confirmation.
        _prefocusedAt = 0;
        if (!_evfOn)
        {
            return;
        }
        _evfOn = false;
        _evfRunning = false;
        if (_camera == IntPtr.Zero)
        {
            return;
        }
        try
        {
            if (EdsGetPropertyData(_camera, PropID_Evf_OutputDevice, 0, 4, out uint device) != 0)
            {
                return;
            }
            // Only the PC bit is cleared; other output bits stay as read.
            device &= ~EvfOutputDevice_PC;
            EdsSetPropertyData(_camera, PropID_Evf_OutputDevice, 0, 4, ref device);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[canon] arrêt de visée");
        }
    }

    /// <summary>
    /// Downloads one frame into a memory stream and copies it out; not-ready and busy give null
    /// silently, other errors set the live-view error, and a gone camera raises the flag for
    /// HandleStateEvents.
    /// </summary>
    private byte[]? TryDownloadEvfFrame()
    {
        Op("EdsDownloadEvfImage");
        if (_camera == IntPtr.Zero)
        {
            return null;
        }
        nint stream = IntPtr.Zero;
        nint image = IntPtr.Zero;
        try
        {
            if (EdsCreateMemoryStream(0, out stream) != 0)
            {
                return null;
            }
            if (EdsCreateEvfImageRef(stream, out image) != 0)
            {
                return null;
            }
            var err = EdsDownloadEvfImage(_camera, image);
            if (err == EDS_ERR_OBJECT_NOTREADY || IsBusy(err))
            {
                return null;
            }
            if (err != 0)
            {
                if (IsCameraGone(err))
                {
                    _cameraGone = true;
                }
                _evfError = EdsNative.FormatError(err);
                return null;
            }
            if (EdsGetPointer(stream, out var pointer) != 0 || pointer == IntPtr.Zero)
            {
                return null;
            }
            // An empty stream or one larger than int.MaxValue bytes gives null, since the copy
            // works on an int length.
            if (EdsGetLength(stream, out var length) != 0 || length == 0 || length > int.MaxValue)
            {
                return null;
            }
            var bytes = new byte[length];
            // The bytes are copied out before the stream is released in the finally block.
            System.Runtime.InteropServices.Marshal.Copy(pointer, bytes, 0, (int)length);
            _evfError = null;
            return bytes;
        }
        finally
        {
            if (image != IntPtr.Zero)
            {
                EdsRelease(image);
            }
            if (stream != IntPtr.Zero)
            {
                EdsRelease(stream);
            }
        }
    }

    /// <summary>
    /// Reports a 960 × 640 stream while live view runs; otherwise the MJPEG path only when a camera
    /// is known.
    /// </summary>
    public LiveStatus GetLiveStatus()
    {
        if (!_sdkReady)
        {
            return new LiveStatus(false, 0, 0, null);
        }
        if (_evfRunning)
        {
            return new LiveStatus(true, 960, 640, LiveMjpegPath);
        }
        int count;
        try
        {
            count = KnownCameraCount(StatusWait);
        }
        catch
        {
            // When the count cannot be obtained, stale remembered devices are used instead.
            count = Remembered(true)?.Devices.Count ?? 0;
        }
        return count != 0
            ? new LiveStatus(false, 0, 0, LiveMjpegPath)
            : new LiveStatus(false, 0, 0, null);
    }

    public CameraDeviceList ListDevices(bool refresh = true)
    {
        if (!_sdkReady || _sdk is null)
        {
            return new CameraDeviceList(true, Array.Empty<CameraDevice>(), null, _sdkError);
        }
        var remembered = Remembered();
        // A remembered list is returned without asking the SDK when no refresh is wanted or a
        // session is open.
        if (remembered is not null && (!refresh || _sessionOpen))
        {
            return remembered;
        }
        try
        {
            var cameras = _sdk.Invoke(EnumerateAndRemember, refresh ? InventoryWait : StatusWait);
            if (cameras.Count > 0)
            {
                return Describe(cameras, null);
            }
            // During a capture an empty listing does not erase the remembered camera.
            if (CaptureInProgress && remembered is not null)
            {
                return remembered;
            }
            lock (_inventoryGate)
            {
                _lastSeen = new List<CanonInfo>();
                _lastSeenAt = DateTime.MinValue;
            }
            return Describe(Array.Empty<CanonInfo>(), NoCanonHint);
        }
        catch (Exception ex)
        {
            // Stale memory is used as a fallback only when enumeration timed out.
            var fallback = remembered ?? (ex is TimeoutException ? Remembered(true) : null);
            if (fallback is not null)
            {
                _logger.LogDebug(ex, "[canon] énumération en échec — boîtier connu conservé");
                return fallback;
            }
            return new CameraDeviceList(false, Array.Empty<CameraDevice>(), null, ex.Message);
        }
    }

    /// <summary>
    /// Accepts "canon:1" or "1"; the new index makes EnsureSession close and reopen on the next SDK
    /// work.
    /// </summary>
    public CameraSelectResult SelectDevice(string deviceId)
    {
        var index = ParseIndex(deviceId);
        if (index is null)
        {
            return new CameraSelectResult(false, null, "Identifiant Canon invalide : « " + deviceId + " ».");
        }
        if (!_sdkReady || _sdk is null)
        {
            return new CameraSelectResult(false, null, _sdkError ?? "EDSDK indisponible.");
        }
        var count = KnownCameraCount(InventoryWait);
        if (index.Value >= count)
        {
            return new CameraSelectResult(false, null, $"Boîtier Canon index {index.Value} introuvable ({count} détecté(s)).");
        }
        _selectedIndex = index.Value;
        _sdk.Wake();
        return new CameraSelectResult(true, $"canon:{index.Value}", null);
    }

    /// <summary>
    /// Blank gives 0; "Canon:2" gives 2; "x" or "-1" give null.
    /// </summary>
    private static int? ParseIndex(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return 0;
        }
        var text = deviceId.Trim();
        if (text.StartsWith("canon:", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring("canon:".Length);
        }
        if (!int.TryParse(text, out var index) || index < 0)
        {
            return null;
        }
        return index;
    }

    /// <summary>
    /// Uses fresh memory when there is any, else enumerates on the SDK thread, which may throw on
    /// timeout.
    /// </summary>
    private int KnownCameraCount(TimeSpan wait)
    {
        var remembered = Remembered();
        if (remembered is not null)
        {
            return remembered.Devices.Count;
        }
        return _sdk!.Invoke(EnumerateAndRemember, wait).Count;
    }

    /// <summary>
    /// Empty memory gives null; memory older than 60 s is ignored unless a session is open or
    /// staleness is allowed.
    /// </summary>
    private CameraDeviceList? Remembered(bool allowStale = false)
    {
        lock (_inventoryGate)
        {
            if (_lastSeen.Count == 0)
            {
                return null;
            }
            if (!allowStale && !_sessionOpen && DateTime.UtcNow - _lastSeenAt >= DeviceMemory)
            {
                return null;
            }
            return Describe(_lastSeen, null);
        }
    }

    /// <summary>
    /// Builds ids "canon:i" and flags the selected index; the selected id is reported whenever the
    /// list is non-empty.
    /// </summary>
    private CameraDeviceList Describe(IReadOnlyList<CanonInfo> cams, string? error)
    {
        var selected = _selectedIndex;
        var devices = cams
            .Select((c, i) => new CameraDevice($"canon:{i}", "Canon — " + c.Name, i, i == selected))
            .ToList();
        return new CameraDeviceList(true, devices, cams.Count > 0 ? $"canon:{selected}" : null, error);
    }

    /// <summary>
    /// Only a non-empty listing replaces the memory and marks the camera as seen; callers clear the
    /// memory themselves on an empty result.
    /// </summary>
    private List<CanonInfo> EnumerateAndRemember()
    {
        Op("inventaire des boîtiers (EdsGetCameraList)");
        var cameras = EnumerateCameras();
        if (cameras.Count > 0)
        {
            _everSeen = true;
            lock (_inventoryGate)
            {
                _lastSeen = cameras;
                _lastSeenAt = DateTime.UtcNow;
            }
        }
        return cameras;
    }

    /// <summary>
    /// Throws when the list cannot be obtained; each child is released after its description is
    /// read, and a blank description becomes "Boîtier i".
    /// </summary>
    private List<CanonInfo> EnumerateCameras()
    {
        var cameras = new List<CanonInfo>();
        var err = EdsGetCameraList(out var list);
        if (err != 0 || list == IntPtr.Zero)
        {
            throw new InvalidOperationException(EdsNative.FormatError(err));
        }
        try
        {
            Check(EdsGetChildCount(list, out var count), "EdsGetChildCount");
            for (var i = 0; i < count; i++)
            {
                Check(EdsGetChildAtIndex(list, i, out var item), "EdsGetChildAtIndex");
                try
                {
                    Check(EdsGetDeviceInfo(item, out var info), "EdsGetDeviceInfo");
                    var name = string.IsNullOrWhiteSpace(info.szDeviceDescription)
                        ? $"Boîtier {i}"
                        : info.szDeviceDescription.Trim();
                    cameras.Add(new CanonInfo(name));
                }
                finally
                {
                    EdsRelease(item);
                }
            }
        }
        finally
        {
            EdsRelease(list);
        }
        return cameras;
    }

    private static bool IsBusy(uint err) => err == EDS_ERR_DEVICE_BUSY || err == EDS_ERR_PTP_DEVICE_BUSY;

    private static bool IsInvalidHandle(uint err) => err == EDS_ERR_INVALID_HANDLE;

    private static bool IsInvalidParameter(uint err) => err == EDS_ERR_INVALID_PARAMETER;

    /// <summary>
    /// Both answers are read as "this camera has no DoEvfAf".
    /// </summary>
    private static bool IsEvfAfUnsupported(uint err) => err == EDS_ERR_NOT_SUPPORTED || IsInvalidParameter(err);

    /// <summary>
    /// True when a busy refusal of live view happened less than 30 s ago.
    /// </summary>
    private bool EvfBusyWasRecent() =>
        _evfLastBusyAt != 0 && Environment.TickCount64 - _evfLastBusyAt < EvfBusyRecentMs;

    /// <summary>
    /// Saturates at int.MaxValue instead of wrapping.
    /// </summary>
    private void NoteEvfBusy()
    {
        _evfLastBusyAt = Environment.TickCount64;
        if (_evfBusyStreak < int.MaxValue)
        {
            _evfBusyStreak++;
        }
    }

    private static bool IsPortInUse(uint err) => err == EDS_ERR_COMM_PORT_IS_IN_USE;

    /// <summary>
    /// These codes are treated as a vanished camera: Check and TryDownloadEvfFrame raise
    /// _cameraGone, and keep-awake and wake-up close the session.
    /// </summary>
    private static bool IsCameraGone(uint err) => err is EDS_ERR_INVALID_HANDLE or EDS_ERR_DEVICE_NOT_FOUND or EDS_ERR_COMM_DISCONNECTED or EDS_ERR_SESSION_NOT_OPEN;

    /// <summary>
    /// Code d'erreur court remonté à l'interface.
    /// </summary>
    private static string? ErrorCodeOf(Exception ex)
    {
        // The first matching exception in the chain decides; a CanonTransferMissedException is
        // tried by message, then its inner TimeoutException is tried again, ending in "no_photo"
        // when neither gives a code.
        for (var error = ex; error is not null; error = error.InnerException)
        {
            if (error is EdsCallException call)
            {
                return EdsNative.ErrorCode(call.Code);
            }
            if (error is CanonUnresponsiveException)
            {
                return "camera_disconnected";
            }
            if (error is TimeoutException)
            {
                var quoted = CaptureFailure.InferCode(error.Message);
                if (quoted is not null)
                {
                    return quoted;
                }
                return "no_photo";
            }

            if (error is CanonTransferMissedException)
            {
                var quoted = CaptureFailure.InferCode(error.Message);
                if (quoted is not null)
                {
                    return quoted;
                }
            }
        }
        // With no recognised type in the chain, CaptureFailure.CodeOf decides.
        return ex is null ? null : CaptureFailure.CodeOf(ex);
    }

    /// <summary>
    /// Zero returns; any other code is turned into an EdsCallException carrying the live capture
    /// context, after a warning for busy, port, handle or AF codes.
    /// </summary>
    private void Check(uint err, string step)
    {
        if (err == 0)
        {
            return;
        }
        // A gone code is flagged before throwing, so the next Tick closes the session.
        if (IsCameraGone(err))
        {
            _cameraGone = true;
        }
        var context = CaptureContext();
        // Invalid handle, and busy during a SaveTo step, get the wake-the-camera advice appended
        // to the warning.
        if (IsBusy(err) || IsPortInUse(err) || IsInvalidHandle(err) || err == EDS_ERR_TAKE_PICTURE_AF_NG)
        {
            _logger.LogWarning(
                "[canon] {Step} refusé ({Error}) — {Context} shutterHeld={Shutter} evfAf={Af} evfOn={Evf} session={Session}{Advice}",
                step, EdsNative.FormatError(err), context,
                _shutterHeld, _evfAfLocked, _evfOn, _sessionOpen,
                IsInvalidHandle(err) || (IsBusy(err) && step.Contains("SaveTo", StringComparison.Ordinal))
                    ? " — " + CameraNotAwakeAdvice
                    : "");
        }
        throw new EdsCallException(step, err, context);
    }

    /// <summary>
    /// Only the SDK thread is disposed here; the session is closed in ShutdownSdk.
    /// </summary>
    public void Dispose()
    {
        _sdk?.Dispose();
    }

    /// <summary>
    /// Returned as the list error when enumeration finds no camera.
    /// </summary>
    private const string NoCanonHint =
        "Aucun boîtier Canon détecté. Sur l’EOS 2000D : menu → Réglages USB → « PTP » (pas « Ordinateur / Mass Storage »). "
        + "Allumez le boîtier, branchez le USB, fermez dslrBooth, EOS Utility et Webcam Utility (un seul logiciel pilote le boîtier à la fois), puis actualisez.";
}
