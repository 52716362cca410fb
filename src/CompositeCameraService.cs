/*
 * Sends every camera call to one of four backends (Canon, Nikon, Sony or webcam), chosen by the
 * prefix of the selected device id. The selected id and the pinned flag are shared state, and they
 * are only changed under _gate. ListDevices gathers the devices of all backends and marks the
 * selected one; when nothing is pinned it can move the selection to a tethered body, in the order
 * Canon, Nikon, Sony. SelectDevice pins an explicit choice, while an empty id unpins it and runs
 * the automatic choice again. At startup the id comes from HARDWARE_CAMERA_DEVICE, or else from
 * the first device that a backend reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Quabetro.Hardware.Services;

/// <summary>
/// En production, laisse le pilote Canon s’ouvrir (session) le premier.
/// OpenCV/DirectShow sous Windows peut « tenir » le boîtier en mode webcam : EDSDK renvoie
/// alors EDS_ERR_TAKE_PICTURE_DEVICEBUSY (0x2003).
/// </summary>
public sealed class CompositeCameraService : ICameraService, ICaptureProgress, IDisposable
{
    private readonly CanonEdsCameraService _canon;
    private readonly NikonPtpCameraService _nikon;
    private readonly SonyPtpCameraService _sony;
    private readonly WindowsCameraService _opencv;
    private readonly ILogger<CompositeCameraService> _logger;
    /// <summary>
    /// The prefix of this id decides the backend (canon:, nikon:, sony:, anything else is webcam);
    /// tethered ids are stored lowercased by NormalizeId.
    /// </summary>
    private string _selectedId;
    /// <summary>
    /// True when HARDWARE_CAMERA_DEVICE is set or the user picked a device; it blocks automatic
    /// switching in ListDevices and the inventory run before each capture.
    /// </summary>
    private bool _pinned;
    /// <summary>
    /// Volatile because CaptureStage reads it without taking _gate, while a capture is still
    /// blocked waiting for that lock.
    /// </summary>
    private volatile bool _captureWaitingForGate;
    /// <summary>
    /// SelectDevice locks this and then calls ListDevices and SelectBackend, which lock it again;
    /// this works because C# locks can be re-entered by the same thread.
    /// </summary>
    private readonly object _gate = new object();

    /// <summary>
    /// Identifiant du pilote actif : canon-edsdk, nikon-ptp, sony-ptp ou windows-opencv.
    /// </summary>
    public string ActiveBackend => BackendOf(_selectedId);

    /// <summary>
    /// Ce sur quoi attend le service actif (voir <see cref="ICaptureProgress"/>).
    /// </summary>
    public string? BusyWith => (Resolve(_selectedId) as ICaptureProgress)?.BusyWith;

    /// <summary>
    /// Read without the lock, so it can report that a capture is queued behind another caller
    /// instead of blocking.
    /// </summary>
    public string? CaptureStage => _captureWaitingForGate
        ? "attente de l’inventaire des caméras, en cours pour une autre demande"
        : (Resolve(_selectedId) as ICaptureProgress)?.CaptureStage;

    /// <summary>
    /// Any id without a tethered prefix counts as webcam, e.g. "opencv:1" or a bare "2".
    /// </summary>
    static string BackendOf(string id) =>
        id.StartsWith("canon:", StringComparison.OrdinalIgnoreCase) ? "canon-edsdk"
        : id.StartsWith("nikon:", StringComparison.OrdinalIgnoreCase) ? "nikon-ptp"
        : id.StartsWith("sony:", StringComparison.OrdinalIgnoreCase) ? "sony-ptp"
        : "windows-opencv";

    /// <summary>Faux tant qu'un boîtier piloté par SDK est sélectionné ; sinon, la webcam choisie a-t-elle fonctionné.</summary>
    public bool WebcamReady
    {
        get
        {
            lock (_gate)
            {
                // A tethered selection always gives false here, even if the webcam backend had
                // worked earlier.
                return !IsTethered(_selectedId) && _opencv.SelectedWorked;
            }
        }
    }
    public bool CanonSdkAvailable => _canon.SdkAvailable;
    public string? CanonSdkError => _canon.SdkError;
    public bool NikonAvailable => _nikon.SdkAvailable;
    public string? NikonError => _nikon.SdkError;
    public bool SonyAvailable => _sony.SdkAvailable;
    public string? SonyError => _sony.SdkError;
    public bool? SonyRemoteReady => _sony.RemoteReady;
    public string? SonyRemoteError => _sony.RemoteError;
    public string? LiveViewError => ActiveTethered?.LiveViewError;

    /// <summary>
    /// « unresponsive » : le boîtier Canon en pilotage ne répond plus
    /// (voir <see cref="CanonEdsCameraService.SessionFault"/>).
    /// « remote_rejected » : le boîtier Sony refuse l'accès à distance.
    /// </summary>
    public string? CameraFault
    {
        get
        {
            // Volatile.Read instead of the lock, so this fault check never waits behind a long
            // capture or inventory.
            var id = Volatile.Read(ref _selectedId);
            if (IsCanonId(id)) return _canon.SessionFault != null ? "unresponsive" : null;
            if (IsSonyId(id)) return _sony.RemoteReady == false ? "remote_rejected" : null;
            return null;
        }
    }

    static bool IsCanonId(string id) => id.StartsWith("canon:", StringComparison.OrdinalIgnoreCase);
    static bool IsSonyId(string id) => id.StartsWith("sony:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// La connexion automatique du SDK Canon n'est active que lorsque le boîtier sélectionné est un Canon.
    /// </summary>
    void SyncCanonAutoConnect() => _canon.AutoConnect = IsCanonId(_selectedId);

    /// <summary>Le pilotage par SDK fabricant actif en ce moment (Canon, Nikon, Sony), null en secours webcam.</summary>
    public ITetheredCamera? ActiveTethered
    {
        get
        {
            lock (_gate)
            {
                // Uses the same prefix order as Resolve, but returns null for webcam ids.
                return _selectedId.StartsWith("canon:", StringComparison.OrdinalIgnoreCase) ? _canon :
                       _selectedId.StartsWith("nikon:", StringComparison.OrdinalIgnoreCase) ? _nikon :
                       _selectedId.StartsWith("sony:", StringComparison.OrdinalIgnoreCase) ? _sony :
                       null;
            }
        }
    }

    public CompositeCameraService(
        CanonEdsCameraService canon,
        NikonPtpCameraService nikon,
        SonyPtpCameraService sony,
        WindowsCameraService opencv,
        ILogger<CompositeCameraService> logger)
    {
        _canon = canon;
        _nikon = nikon;
        _sony = sony;
        _opencv = opencv;
        _logger = logger;
        // An environment choice counts as pinned from the start, so the automatic choice never
        // overrides it.
        _pinned = !string.IsNullOrWhiteSpace(
            Environment.GetEnvironmentVariable("HARDWARE_CAMERA_DEVICE"));
        // PreferDefaultId asks each available SDK for a fresh device list, so the constructor can
        // take time while bodies are enumerated.
        _selectedId = PreferDefaultId();
        // Must run after _selectedId is set, since auto-connect follows whether that id is a Canon
        // one.
        SyncCanonAutoConnect();

        _logger.LogInformation(
            "[camera] composite prêt · canon={Canon} · nikon={Nikon} · sony={Sony} · défaut={Default}",
            _canon.SdkAvailable ? "oui" : "non",
            _nikon.SdkAvailable ? "oui" : "non",
            _sony.SdkAvailable ? "oui" : "non",
            _selectedId);
    }

    string PreferDefaultId()
    {
        var env = Environment.GetEnvironmentVariable("HARDWARE_CAMERA_DEVICE")?.Trim();
        // The environment value is only trimmed, not normalized, so a bare "2" stays "2" and
        // resolves to the webcam backend.
        if (!string.IsNullOrWhiteSpace(env)) return env;

        if (_canon.SdkAvailable)
        {
            var list = _canon.ListDevices(refresh: true);
            if (list.Devices.Count > 0) return list.Devices[0].Id;
        }
        if (_nikon.SdkAvailable)
        {
            var list = _nikon.ListDevices(refresh: true);
            if (list.Devices.Count > 0) return list.Devices[0].Id;
        }
        if (_sony.SdkAvailable)
        {
            var list = _sony.ListDevices(refresh: true);
            if (list.Devices.Count > 0) return list.Devices[0].Id;
        }
        // Used when no SDK is available or none lists a device.
        return "opencv:0";
    }

    public Task<CaptureResult> CaptureAsync(string savePath, bool mirror = false, int rotationDeg = 0, CancellationToken cancellationToken = default)
    {
        // Set before waiting on the lock, so a status poll can explain why the capture has not
        // started.
        _captureWaitingForGate = true;
        lock (_gate)
        {
            _captureWaitingForGate = false;
            // When nothing is pinned and a webcam is selected, an inventory without refresh runs
            // first, so a body that has just appeared can take over before the shot.
            if (!_pinned && !IsTethered(_selectedId)) ListDevices(refresh: false);
            // The lock covers only the start of the call; the returned task may keep running after
            // _gate is released.
            return Resolve(_selectedId).CaptureAsync(savePath, mirror, rotationDeg, cancellationToken);
        }
    }

    public LiveStatus GetLiveStatus() { lock (_gate) return Resolve(_selectedId).GetLiveStatus(); }

    public CameraDeviceList ListDevices(bool refresh = true)
    {
        // Reads _selectedId when it is called, so the list must be mapped again after
        // ApplyAutomatic changes the selection.
        CameraDevice MarkSelected(CameraDevice d) => d with { Selected = string.Equals(d.Id, _selectedId, StringComparison.OrdinalIgnoreCase) };

        lock (_gate)
        {
            var devices = new List<CameraDevice>();

            // Each list is fetched even when its SDK is unavailable, because its Error can still
            // feed the message below.
            var canonList = _canon.ListDevices(refresh);
            if (_canon.SdkAvailable)
                devices.AddRange(canonList.Devices.Select(MarkSelected));

            var nikonList = _nikon.ListDevices(refresh);
            if (_nikon.SdkAvailable)
                devices.AddRange(nikonList.Devices.Select(MarkSelected));

            var sonyList = _sony.ListDevices(refresh);
            if (_sony.SdkAvailable)
                devices.AddRange(sonyList.Devices.Select(MarkSelected));

            var tetheredCount = devices.Count;
            // Names of bodies held by the SDKs, with empty names dropped, are handed to the webcam
            // listing together with the refresh flag.
            var tethered = canonList.Devices.Select(d => CameraLabels.StripCanonPrefix(d.Label))
                .Concat(_nikon.ClaimedDeviceNames())
                .Concat(_sony.ClaimedDeviceNames())
                .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            var webcamList = _opencv.ListDevices(refresh, tethered);
            foreach (var webcam in webcamList.Devices)
            {
                // Un id peut déjà porter le préfixe opencv: — en ajouter un de plus donnerait opencv:opencv:0.
                var id = webcam.Id.StartsWith("opencv:", StringComparison.OrdinalIgnoreCase)
                    ? webcam.Id
                    : "opencv:" + webcam.Id;
                devices.Add(MarkSelected(new CameraDevice(id, "Webcam — " + webcam.Label, webcam.Index, false)));
            }

            string? error = null;
            // With nothing found, the first non-null message wins: webcam error, then the joined
            // SDK errors, then the Canon SDK error, then a generic sentence.
            if (devices.Count == 0)
                error = webcamList.Error
                    ?? JoinHints(_canon.SdkAvailable ? canonList.Error : null,
                                 _nikon.SdkAvailable ? nikonList.Error : null,
                                 _sony.SdkAvailable ? sonyList.Error : null)
                    ?? _canon.SdkError ?? "Aucune caméra détectée (reflex Canon, Nikon ou Sony en USB PTP, ou webcam Windows).";
            else if (tetheredCount == 0)
                error = _canon.SdkAvailable ? canonList.Error : _canon.SdkError;

            // After a successful automatic switch, the Selected flags are recomputed for the new
            // id.
            if (!_pinned && ApplyAutomatic(devices))
                devices = devices.Select(MarkSelected).ToList();

            // Falls back to the stored id when no listed device matches it, for example when the
            // selected device is no longer listed.
            var selected = devices.FirstOrDefault(d => d.Selected)?.Id ?? _selectedId;
            return new CameraDeviceList(true, devices, selected, error);
        }
    }

    static string? JoinHints(params string?[] hints)
    {
        // Example: (null, "A", " ") gives "A"; all blank gives null, so the ?? chain moves on.
        var all = hints.Where(h => !string.IsNullOrWhiteSpace(h)).ToList();
        return all.Count == 0 ? null : string.Join(" ", all);
    }

    // Canon > Nikon > Sony > webcam : même palmarès que le démarrage.
    bool ApplyAutomatic(IReadOnlyList<CameraDevice> devices)
    {
        // The automatic choice never moves away from a tethered body; it only upgrades from a
        // webcam.
        if (IsTethered(_selectedId)) return false;
        string? best = null;
        var bestDevice = devices.FirstOrDefault(d => d.Id.StartsWith("canon:", StringComparison.OrdinalIgnoreCase))
            ?? devices.FirstOrDefault(d => d.Id.StartsWith("nikon:", StringComparison.OrdinalIgnoreCase))
            ?? devices.FirstOrDefault(d => d.Id.StartsWith("sony:", StringComparison.OrdinalIgnoreCase));
        // Without a tethered body, it switches webcams only when the current id is missing from
        // the list, taking the first device.
        if (bestDevice is not null)
            best = bestDevice.Id;
        else if (!devices.Any(d => string.Equals(d.Id, _selectedId, StringComparison.OrdinalIgnoreCase)))
            best = devices.FirstOrDefault()?.Id;
        // Example: selected "opencv:0" and the list holds "canon:x", so best is "canon:x" and a
        // switch follows.
        if (best is null || string.Equals(best, _selectedId, StringComparison.OrdinalIgnoreCase)) return false;

        var switchResult = SelectBackend(best);
        // When the switch fails, the current selection is kept and only a warning is logged.
        if (!switchResult.Ok)
        {
            _logger.LogWarning("[camera] bascule automatique vers {Device} refusée : {Error}",
                best, switchResult.Error);
            return false;
        }
        _logger.LogInformation("[camera] bascule automatique : {Previous} → {Next}", _selectedId, switchResult.Selected);
        // Updated only after the backend accepted the switch, so a refused switch leaves the
        // routing unchanged.
        _selectedId = switchResult.Selected ?? best;
        SyncCanonAutoConnect();
        return true;
    }

    static bool IsTethered(string id) => CameraLabels.IsTetheredId(id);

    public CameraSelectResult SelectDevice(string deviceId)
    {
        lock (_gate)
        {
            // An empty id unpins and runs a refreshed inventory, so ApplyAutomatic picks the
            // device again.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                _pinned = false;
                ListDevices(refresh: true);
                return new CameraSelectResult(true, _selectedId, null);
            }

            var switchResult = SelectBackend(deviceId);
            if (!switchResult.Ok) return switchResult;
            _pinned = true;
            // Set only on success; a failed selection leaves both the pin and the current device
            // unchanged.
            _selectedId = switchResult.Selected ?? NormalizeId(deviceId);
            SyncCanonAutoConnect();
            return new CameraSelectResult(true, _selectedId, null);
        }
    }

    CameraSelectResult SelectBackend(string deviceId)
    {
        lock (_gate)
        {
            var norm = NormalizeId(deviceId);
            if (norm.StartsWith("canon:", StringComparison.OrdinalIgnoreCase))
            {
                // An unavailable SDK is refused before its own SelectDevice is called.
                if (!_canon.SdkAvailable)
                    return new CameraSelectResult(false, null, _canon.SdkError ?? "Boîtier Canon indisponible dans cette installation.");
                var result = _canon.SelectDevice(norm);
                return result.Ok ? new CameraSelectResult(true, result.Selected ?? norm, null) : result;
            }

            if (norm.StartsWith("nikon:", StringComparison.OrdinalIgnoreCase))
            {
                if (!_nikon.SdkAvailable)
                    return new CameraSelectResult(false, null, _nikon.SdkError ?? "Boîtier Nikon indisponible dans cette installation.");
                var result = _nikon.SelectDevice(norm);
                return result.Ok ? new CameraSelectResult(true, result.Selected ?? norm, null) : result;
            }

            if (norm.StartsWith("sony:", StringComparison.OrdinalIgnoreCase))
            {
                if (!_sony.SdkAvailable)
                    return new CameraSelectResult(false, null, _sony.SdkError ?? "Boîtier Sony indisponible dans cette installation.");
                var result = _sony.SelectDevice(norm);
                return result.Ok ? new CameraSelectResult(true, result.Selected ?? norm, null) : result;
            }

            // opencv:0 → index 0.
            var index = norm.StartsWith("opencv:", StringComparison.OrdinalIgnoreCase)
                ? norm.Substring("opencv:".Length)
                : norm;

            // Example: "opencv:1" gives index "1", and a successful result is reported as
            // "opencv:1".
            var webcamResult = _opencv.SelectDevice(index);
            return webcamResult.Ok
                ? new CameraSelectResult(true, "opencv:" + (webcamResult.Selected ?? index), null)
                : webcamResult;
        }
    }

    /// <summary>
    /// Same prefix order as BackendOf; any unknown prefix falls through to the webcam backend.
    /// </summary>
    ICameraService Resolve(string id) => id.StartsWith("canon:", StringComparison.OrdinalIgnoreCase)
        ? _canon
        : id.StartsWith("nikon:", StringComparison.OrdinalIgnoreCase)
            ? _nikon
            : id.StartsWith("sony:", StringComparison.OrdinalIgnoreCase)
                ? _sony
                : _opencv;

    /// <summary>
    /// Examples: " Canon:AB " gives "canon:ab", "OpenCV:1" keeps its case, "2" gives "opencv:2",
    /// and blank gives "opencv:0".
    /// </summary>
    static string NormalizeId(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return "opencv:0";
        var trimmed = deviceId.Trim();
        if (trimmed.StartsWith("canon:", StringComparison.OrdinalIgnoreCase)) return trimmed.ToLowerInvariant();
        if (trimmed.StartsWith("nikon:", StringComparison.OrdinalIgnoreCase)) return trimmed.ToLowerInvariant();
        if (trimmed.StartsWith("sony:", StringComparison.OrdinalIgnoreCase)) return trimmed.ToLowerInvariant();
        if (trimmed.StartsWith("opencv:", StringComparison.OrdinalIgnoreCase)) return trimmed;
        return "opencv:" + trimmed;
    }

    /// <summary>
    /// Only backends that implement IDisposable are disposed; the others are skipped by the
    /// null-conditional call.
    /// </summary>
    public void Dispose()
    {
        // SDK fabricant d'abord, webcam en dernier.
        (_canon as IDisposable)?.Dispose();
        (_nikon as IDisposable)?.Dispose();
        (_sony as IDisposable)?.Dispose();
        (_opencv as IDisposable)?.Dispose();
    }
}
