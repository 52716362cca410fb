using System.Diagnostics;
using System.Text.RegularExpressions;
using OpenCvSharp;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Windows real implementation. OpenCvSharp handles a UVC / DSLR webcam via
/// DirectShow. The capture is a single still frame — enough for the kiosk flow
/// (a fresh photo per shot), and avoids holding the camera open between shoots.
/// </summary>
public sealed class WindowsCameraService : ICameraService, ICaptureProgress, IDisposable
{
    private const int MaxProbeIndex = 10;

    private readonly ILogger<WindowsCameraService> _logger;
    private int _deviceIndex;

    // Opened lazily by EnsureOpened and released again after each shot.
    private VideoCapture? _capture;
    private bool _opened;

    /// <summary>
    /// What <see cref="CaptureAsync"/> is waiting on right now — "attente de la
    /// webcam…", "ouverture…". Null when no capture is running.
    /// </summary>
    public string? CaptureStage => _captureStage;

    public WindowsCameraService(ILogger<WindowsCameraService> logger)
    {
        _logger = logger;
        // A missing or unparsable value means auto (-1). A negative number is clamped to 0, so
        // "-3" selects index 0, not auto.
        _deviceIndex = int.TryParse(Environment.GetEnvironmentVariable("HARDWARE_CAMERA_INDEX"), out var v)
            ? Math.Max(0, v)
            : -1;

        // Warm the device inventory OFF the critical path so a later "list devices"
        // call is not the first thing to pay for the PowerShell WMI query.
        _ = Task.Run(() =>
        {
            try { GetFriendlyNames(refresh: true); }
            catch (Exception ex) { _logger.LogDebug(ex, "[camera] inventaire PnP de démarrage impossible"); }
        });
    }

    private readonly object _gate = new();

    // PnP inventory cache — Get-CimInstance Win32_PnPEntity spawns powershell and
    // takes seconds; the status endpoints must not pay that per call.
    private IReadOnlyList<string> _cachedNames = Array.Empty<string>();
    private DateTime _cachedNamesAt = DateTime.MinValue;
    private IReadOnlyList<int> _cachedOpenable = Array.Empty<int>();
    private DateTime _cachedProbeAt = DateTime.MinValue;

    // Device indices that this process has actually opened at least once. Once a
    // device has opened we stop demanding PnP proof of a specific name, and the
    // admin UI keeps offering it for selection.
    private readonly HashSet<int> _everOpened = new();

    private static readonly VideoCaptureAPIs[] Backends =
    {
        VideoCaptureAPIs.DSHOW,
        VideoCaptureAPIs.MSMF,
        VideoCaptureAPIs.ANY,
    };

    /// <summary>
    /// Cold-open frames discarded before reading a photo — the first frames of a
    /// freshly opened device are black, so a cold capture needs a longer warmup.
    /// </summary>
    private const int ColdOpenWarmupFrames = 20;

    /// <summary>
    /// Frames discarded before reading a photo from a device that was already open.
    /// </summary>
    private const int WarmupFrames = 6;

    /// <summary>
    /// Time a capture may spend searching for and opening a camera. Once it is
    /// spent (or the capture is cancelled) no further indices or backends are tried.
    /// </summary>
    private static readonly TimeSpan CaptureProbeBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long a status poll waits for the lock a capture holds while it opens
    /// the device. A status poll is best-effort and must not queue behind a capture.
    /// </summary>
    private static readonly TimeSpan StatusLockWait = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Stage label set while a capture runs, so the admin window can say what is
    /// happening instead of sitting on a silent «Capture…».
    /// </summary>
    private volatile string? _captureStage;

    /// <summary>
    /// Last answer shown while <see cref="SelectedWorked"/> could not take the
    /// lock. A UI that flickers «reachable» → «non détectée» on a busy service
    /// is the same lie the status endpoint exists to avoid.
    /// </summary>
    private volatile bool _selectedWorkedLast;

    private static readonly TimeSpan NameCacheTtl = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ProbeCacheTtl = TimeSpan.FromSeconds(8);

    internal static RotateFlags? RotateFlagFor(int rotationDeg)
    {
        // Brings any angle into 0..359 before matching: -90 becomes 270 and 450 becomes 90. An
        // angle that is not a multiple of 90, such as 45, gives null, and the photo is not
        // rotated.
        var normalized = (rotationDeg % 360 + 360) % 360;
        return normalized switch
        {
            90 => RotateFlags.Rotate90Clockwise,
            180 => RotateFlags.Rotate180,
            270 => RotateFlags.Rotate90Counterclockwise,
            _ => null,
        };
    }

    public Task<CaptureResult> CaptureAsync(
        string savePath,
        bool mirror = false,
        int rotationDeg = 0,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // This check is outside the try, so cancellation before the lock ends the task as
            // cancelled. Cancellation observed later inside the try comes back as a failed
            // CaptureResult carrying the exception message.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                _captureStage = "attente de la webcam, tenue par une autre demande du service";
                lock (_gate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Decided AFTER the lock, not before: a capture that waited its
                    // turn must look at the device as it is now.
                    var coldOpen = !IsOpenNow();
                    _captureStage = _deviceIndex == -1
                        ? "recherche d’une webcam qui s’ouvre (aucune n’est retenue)"
                        : $"ouverture de la webcam index {_deviceIndex}";
                    // When the index is auto, this may pick a camera and store it in _deviceIndex.
                    // Later captures then open that index directly instead of searching again.
                    EnsureOpened(new ProbeLimit(CaptureProbeBudget, cancellationToken));

                    try
                    {
                        if (_capture is null || !_capture.IsOpened())
                        {
                            // Say what's actually wrong: a specific index that failed, devices
                            // listed but none opening, or no device at all.
                            var msg = "Aucune webcam ne s’ouvre sur cette machine. Fermez les logiciels qui utilisent la caméra (Teams, Zoom…), vérifiez « Autoriser les applications de bureau à accéder à votre caméra » dans Paramètres Windows → Confidentialité et sécurité → Caméra, puis réessayez.";
                            if (_cachedNames.Count > 0)
                            {
                                msg = "Des périphériques sont listés mais aucun ne s'ouvre. Fermez les autres logiciels qui utilisent la caméra, et vérifiez « Autoriser les applications de bureau à accéder à votre caméra » dans Paramètres Windows → Confidentialité et sécurité → Caméra, puis actualisez.";
                            }
                            // The later assignments override the earlier ones: a chosen index wins
                            // over "devices listed", which wins over "nothing at all".
                            // _cachedNames is not refreshed here and may be stale.
                            if (_deviceIndex != -1) msg = $"Caméra index {_deviceIndex} introuvable / non ouverte. Sélectionnez un autre périphérique dans Réglages → Matériel.";
                            return new CaptureResult(false, null, null, null, msg, null);
                        }

                        _captureStage = "lecture des images de la webcam";
                        using var frame = new Mat();
                        // Cold opens deliver a few black frames before the sensor / DirectShow
                        // pipeline settles; a warm device needs fewer discards.
                        var warmup = coldOpen ? ColdOpenWarmupFrames : WarmupFrames;
                        // Each read overwrites the same Mat, so the photo is the last warmup
                        // frame: the 6th on a warm device, the 20th on a cold one. Any empty read
                        // aborts the whole capture.
                        for (var i = 0; i < warmup; i++)
                        {
                            // Observable between frames: one frame is a few milliseconds.
                            cancellationToken.ThrowIfCancellationRequested();
                            if (!_capture.Read(frame) || frame.Empty())
                            {
                                return new CaptureResult(false, null, null, null, "Frame vide", null);
                            }
                        }

                        // Rotate so the print matches the booth orientation (portrait/landscape).
                        var flag = RotateFlagFor(rotationDeg);
                        if (flag is not null)
                        {
                            // Rotates in place. At 90 or 270 width and height swap, so the logged
                            // and returned size are those of the rotated photo.
                            Cv2.Rotate(frame, frame, flag.Value);
                        }

                        if (mirror)
                        {
                            // The flip runs after the rotation and mirrors the already rotated
                            // image left to right. Swapping the two steps would mirror along the
                            // other axis at 90 and 270.
                            Cv2.Flip(frame, frame, FlipMode.Y);
                        }

                        var dir = Path.GetDirectoryName(savePath);
                        // A bare file name has an empty directory part, and CreateDirectory would
                        // throw on it.
                        if (!string.IsNullOrEmpty(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        _captureStage = "écriture de la photo";
                        var written = Cv2.ImWrite(savePath, frame);
                        if (!written)
                        {
                            return new CaptureResult(false, null, null, null,
                                "Écriture JPEG échouée : " + savePath, null);
                        }

                        _logger.LogInformation(
                            "[camera] captured {Path} {W}x{H} mirror={Mirror} device={Device}",
                            savePath, frame.Width, frame.Height, mirror, _deviceIndex);
                        return new CaptureResult(true, savePath, frame.Width, frame.Height, null, null);
                    }
                    finally
                    {
                        // The device is closed after every capture, whatever the outcome. The next
                        // capture therefore normally finds it closed and discards
                        // ColdOpenWarmupFrames.
                        Release();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[camera] capture failed");
                return new CaptureResult(false, null, null, null, ex.Message, null);
            }
            finally
            {
                // Runs on every exit path, including the early failure returns, so CaptureStage is
                // null again once the task completes.
                _captureStage = null;
            }
        }, cancellationToken);
    }

    public LiveStatus GetLiveStatus()
    {
        // A status poll must not wait behind an opening camera.
        if (!Monitor.TryEnter(_gate, StatusLockWait))
        {
            return new LiveStatus(false, 0, 0, null);
        }
        try
        {
            if (!_opened || _capture is null || !_capture.IsOpened())
            {
                return new LiveStatus(false, 0, 0, null);
            }
            var w = (int)_capture.Get(VideoCaptureProperties.FrameWidth);
            var h = (int)_capture.Get(VideoCaptureProperties.FrameHeight);
            // A backend reporting 0 gets the same 1920×1080 that EnsureOpened requests.
            return new LiveStatus(true, w > 0 ? w : 1920, h > 0 ? h : 1080, null);
        }
        catch
        {
            return new LiveStatus(false, 0, 0, null);
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }

    public CameraDeviceList ListDevices(bool refresh = true) => ListDevices(refresh, Array.Empty<string>());

    public CameraDeviceList ListDevices(bool refresh, IReadOnlyCollection<string> claimedNames)
    {
        var namesRaw = GetFriendlyNames(refresh);
        // Names already held by other stations are not offered again.
        var names = FilterClaimed(namesRaw, claimedNames);
        var openable = ProbeOpenableIndices(refresh);

        int selected;
        bool selectedEverOpened;
        lock (_gate)
        {
            selected = _deviceIndex;
            selectedEverOpened = _everOpened.Contains(selected);
        }

        // List every device that actually opens, not just one invented from
        // the PnP names.
        var indices = openable.Distinct().OrderBy(i => i).ToList();

        // When no probe has run yet (cache cold), openable is empty; surface a
        // few indices so the admin can still pick between them.
        if (indices.Count <= 1 && openable.Count == 0 && _cachedProbeAt == DateTime.MinValue)
        {
            var probeCount = Math.Max(4, Math.Max(names.Count, Math.Max(selected, 0) + 1));
            indices = Enumerable.Range(0, probeCount).ToList();
        }
        // A camera that opened once stays in the list even if a later probe drops
        // it — the admin must not lose their last known choice.
        if (selected >= 0 && !indices.Contains(selected) && (selectedEverOpened || selected < names.Count))
        {
            indices.Add(selected);
            indices.Sort();
        }

        var devices = new List<CameraDevice>(indices.Count);
        foreach (var index in indices)
        {
            var pnpName = index < namesRaw.Count && names.Contains(namesRaw[index]) ? namesRaw[index] : null;
            // Before any probe nothing proves a device unavailable, so every entry is labelled as
            // available.
            var probed = openable.Count > 0 || _cachedProbeAt != DateTime.MinValue
                ? openable.Contains(index)
                : true;
            var label = BuildLabel(index, pnpName, probed);
            devices.Add(new CameraDevice(
                Id: index.ToString(),
                Label: label,
                Index: index,
                Selected: index == selected));
        }

        string? message = null;
        // These messages appear only after a probe has actually run, never from a cold cache.
        if (_cachedProbeAt != DateTime.MinValue && openable.Count == 0 && names.Count == 0)
        {
            message = "Aucune caméra détectée. Branchez une webcam USB ou un reflex Canon, Nikon ou Sony, puis actualisez.";
        }
        else if (_cachedProbeAt != DateTime.MinValue && openable.Count == 0)
        {
            message = "Des périphériques sont listés mais aucun ne s'ouvre. Fermez les autres logiciels qui utilisent la caméra, et vérifiez « Autoriser les applications de bureau à accéder à votre caméra » dans Paramètres Windows → Confidentialité et sécurité → Caméra, puis actualisez.";
        }

        var selectedId = selected >= 0 ? selected.ToString() : null;
        return new CameraDeviceList(true, devices, selectedId, message);
    }

    public CameraSelectResult SelectDevice(string deviceId)
    {
        if (!int.TryParse(deviceId, out var index) || index < 0)
        {
            return new CameraSelectResult(false, null, "Index caméra invalide : « " + deviceId + " ».");
        }

        lock (_gate)
        {
            // Selecting the index we already have is a no-op only when it is open
            // or has opened before.
            if (index == _deviceIndex && (_opened || _everOpened.Contains(index)))
            {
                return new CameraSelectResult(true, _deviceIndex.ToString(), null);
            }

            // The new index is kept even if the test open below fails. The failure result reports
            // that index.
            _deviceIndex = index;
            // Drop the old handle, try the new device once, then let go of it again.
            Release();
            // There is no time limit and the index is at least 0, so this tries DSHOW, MSMF, then
            // ANY, with no auto search.
            EnsureOpened();
            var ok = IsOpenNow();
            // The test handle is released right away, so selection never keeps the camera held.
            Release();
            if (!ok)
            {
                return new CameraSelectResult(false, _deviceIndex.ToString(),
                    $"Impossible d'ouvrir la caméra index {index}. Vérifiez qu’aucune autre " +
                    "application ne l’utilise, et que « Autoriser les applications de bureau à accéder à votre caméra » est activé dans Paramètres Windows → Confidentialité et sécurité → Caméra.");
            }
        }

        _logger.LogInformation("[camera] switched to device index {Index}", index);
        return new CameraSelectResult(true, index.ToString(), null);
    }

    /// <summary>
    /// Removes the device names another station already holds, so a second machine
    /// is not offered the same physical camera. Comparison is trimmed and
    /// case-insensitive.
    /// </summary>
    private static IReadOnlyList<string> FilterClaimed(IReadOnlyList<string> names, IReadOnlyCollection<string> claimed)
    {
        if (claimed.Count == 0 || names.Count == 0)
        {
            return names;
        }
        var takenByOthers = new HashSet<string>(
            claimed.Select(c => c.Trim()),
            StringComparer.OrdinalIgnoreCase);
        return names.Where(n => !takenByOthers.Contains(n.Trim())).ToList();
    }

    private static string BuildLabel(int index, string? pnpName, bool openable)
    {
        var baseLabel = string.IsNullOrWhiteSpace(pnpName)
            ? $"Index {index}"
            : $"Index {index} — {pnpName.Trim()}";
        if (!openable)
        {
            return baseLabel + " (indisponible)";
        }
        return baseLabel;
    }

    private IReadOnlyList<string> GetFriendlyNames(bool refresh)
    {
        if (!refresh)
        {
            return _cachedNames;
        }
        // The cache is reused only when it is non-empty. An empty inventory launches powershell
        // again on every refreshing call.
        if (DateTime.UtcNow - _cachedNamesAt < NameCacheTtl && _cachedNames.Count > 0)
        {
            return _cachedNames;
        }
        var names = new List<string>();
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-NonInteractive");
            psi.ArgumentList.Add("-Command");
            psi.ArgumentList.Add("Get-CimInstance Win32_PnPEntity | Where-Object { $_.PNPClass -eq 'Camera' -or $_.PNPClass -eq 'Image' -or $_.Name -match 'Webcam|EOS|Canon|OBS|Virtual Camera|Imaging' } | Select-Object -ExpandProperty Name");
            using var p = Process.Start(psi);
            if (p is not null)
            {
                // Both outputs are read while waiting, so a full pipe cannot stall the process and the
                // 8000 ms limit still applies.
                var textRead = p.StandardOutput.ReadToEndAsync();
                _ = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(8000))
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                }
                var text = textRead.Result;
                // Duplicates collapse case-insensitively; the first spelling and the output order
                // are kept.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in text.Split('\n'))
                {
                    var t = line.Trim();
                    if (t.Length > 0 && seen.Add(t))
                    {
                        names.Add(t);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[camera] PnP enumeration unavailable");
        }
        // Overwritten even when the query failed, leaving an empty list that the TTL check will
        // not reuse.
        _cachedNames = names;
        _cachedNamesAt = DateTime.UtcNow;
        return _cachedNames;
    }

    private IReadOnlyList<int> ProbeOpenableIndices(bool refresh)
    {
        if (!refresh)
        {
            return _cachedOpenable;
        }
        // Same rule as the name cache: a machine where nothing opens is probed again on every
        // refresh, up to 11 indices per pass.
        if (DateTime.UtcNow - _cachedProbeAt < ProbeCacheTtl && _cachedOpenable.Count > 0)
        {
            return _cachedOpenable;
        }
        List<int> openable;
        lock (_gate)
        {
            // Probing opens each index itself. The held handle is closed first and reopened
            // afterwards only if it was open before.
            var wasOpen = _opened;
            var previousIndex = _deviceIndex;
            _capture?.Dispose();
            _capture = null;
            _opened = false;

            openable = ProbePass(new[] { VideoCaptureAPIs.DSHOW });

            // DirectShow first; every backend is tried only when DirectShow found
            // nothing and the selected index has never opened in this process.
            if (openable.Count == 0 && !_everOpened.Contains(previousIndex))
            {
                _logger.LogInformation(
                    "[camera] rien en DirectShow — second passage tous backends");
                openable = ProbePass(Backends);
            }
            _deviceIndex = previousIndex;
            if (wasOpen)
            {
                EnsureOpened();
            }
        }

        _cachedOpenable = openable;
        _cachedProbeAt = DateTime.UtcNow;
        _logger.LogInformation(
            "[camera] probe openable=[{Indices}] pnp={PnpCount}",
            string.Join(',', openable), _cachedNames.Count);
        return _cachedOpenable;
    }

    private List<int> ProbePass(IReadOnlyList<VideoCaptureAPIs> backends, ProbeLimit? limit = null)
    {
        var openable = new List<int>();
        // Inclusive bound: indices 0 through 10, 11 in all. Each handle opened here is disposed at
        // the end of its iteration.
        for (var index = 0; index <= MaxProbeIndex; index++)
        {
            if (limit?.Reached == true)
            {
                break;
            }
            using var capture = OpenAny(index, backends, out _, limit);
            if (capture is not null)
            {
                openable.Add(index);
                // A limited pass is looking for the first usable camera only.
                if (limit is not null)
                {
                    // A limited pass stops at its first hit, so auto selection takes the lowest
                    // openable index.
                    break;
                }
            }
        }
        return openable;
    }

    private VideoCapture? OpenWithFallback(int index, out VideoCaptureAPIs? used, ProbeLimit? limit = null)
    {
        return OpenAny(index, Backends, out used, limit);
    }

    /// <summary>
    /// Only the given <paramref name="backends"/>, tried in order.
    /// </summary>
    /// <param name="limit">
    /// Stops trying further backends once the caller's time budget is spent
    /// (see <c>CaptureProbeBudget</c>).
    /// </param>
    private VideoCapture? OpenAny(int index, IReadOnlyList<VideoCaptureAPIs> backends, out VideoCaptureAPIs? used, ProbeLimit? limit = null)
    {
        var attempted = 0;
        foreach (var api in backends)
        {
            // The first backend is always attempted, even with the budget spent; only further
            // backends are skipped. So an index that a limited pass found just as the deadline
            // passed still gets its one open attempt in EnsureOpened.
            if (attempted++ > 0 && limit?.Reached == true)
            {
                break;
            }

            VideoCapture? capture = null;
            try
            {
                capture = new VideoCapture(index, api);
                if (capture.IsOpened())
                {
                    used = api;
                    // Every successful open marks the index, including the short-lived opens of a
                    // probe pass, and nothing ever removes it.
                    _everOpened.Add(index);
                    return capture;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[camera] index {Index} via {Api} a levé", index, api);
            }

            // A handle that did not open, or whose constructor threw, is disposed before the next
            // backend is tried.
            capture?.Dispose();
        }

        used = null;
        return null;
    }

    /// <summary>
    /// Time budget for device work, reached once the deadline has passed or the
    /// token is cancelled.
    /// </summary>
    private sealed class ProbeLimit
    {
        private readonly long _deadline;
        private readonly CancellationToken _cancellationToken;

        public ProbeLimit(TimeSpan budget, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            // TickCount64 is unaffected by wall-clock changes. A 10 s budget puts the deadline
            // 10000 ms after construction.
            _deadline = Environment.TickCount64 + (long)budget.TotalMilliseconds;
        }

        public bool Reached => _cancellationToken.IsCancellationRequested
            || Environment.TickCount64 >= _deadline;
    }

    /// <summary>
    /// State check only — no locking, takes no follow-up action. Callers must
    /// hold <c>_gate</c>.
    /// </summary>
    private bool IsOpenNow() => _opened && _capture is not null && _capture.IsOpened();

    /// <summary>
    /// Whether the selected physical device is open now, has opened before, or is
    /// at least named by the PnP inventory — so the admin page does not report a
    /// camera as unavailable merely because nothing has opened it yet.
    /// </summary>
    public bool SelectedWorked
    {
        get
        {
            // A status poll must not wait behind an opening camera. Holding the flag's
            // last value is honest: this answer changes on the camera's timescale, not
            // the poll's.
            if (!Monitor.TryEnter(_gate, StatusLockWait))
            {
                // Starts false, so a poll that cannot take the lock before any successful check
                // reports false.
                return _selectedWorkedLast;
            }
            try
            {
                var answer = ComputeSelectedWorked();
                _selectedWorkedLast = answer;
                return answer;
            }
            finally
            {
                Monitor.Exit(_gate);
            }
        }
    }

    private bool ComputeSelectedWorked()
    {
        if (IsOpenNow())
        {
            return true;
        }
        // On auto, index 0 stands in. Example: auto, nothing ever opened, one PnP name gives 0 <
        // 1, so true.
        var index = _deviceIndex >= 0 ? _deviceIndex : 0;
        if (_everOpened.Contains(index))
        {
            return true;
        }
        if (_deviceIndex < 0 && _everOpened.Count > 0)
        {
            // On auto, any camera that has opened before counts as reachable.
            return true;
        }
        // True whenever the inventory lists at least index + 1 names, even if the device has never
        // opened.
        return index < _cachedNames.Count;
    }

    // Closes the device handle. Callers must hold _gate.
    private void Release()
    {
        _capture?.Dispose();
        _capture = null;
        _opened = false;
    }

    /// <param name="limit">
    /// Bounds the probes this may run — see <c>CaptureProbeBudget</c>. Only a
    /// camera capture passes one.
    /// </param>
    private void EnsureOpened(ProbeLimit? limit = null)
    {
        if (_opened && _capture is not null && _capture.IsOpened())
        {
            return;
        }

        // Index -1 = "auto": there is no camera to open until we choose one.
        // A pass that found something still stands even when the budget expired
        // during it; only a pass that found nothing leaves the index on auto.
        if (_deviceIndex == -1)
        {
            var sw = Stopwatch.StartNew();
            // DirectShow only for the first pick.
            var found = ProbePass(new[] { VideoCaptureAPIs.DSHOW }, limit);
            if (found.Count > 0)
            {
                _deviceIndex = found[0];
                _logger.LogInformation(
                    "[camera] auto-selected device index {Index}", _deviceIndex);
            }
            else if (limit?.Reached != true)
            {
                // An empty machine or a cold driver; widening the API set may still
                // find a device. A failed pick leaves the index on auto and the next
                // capture retries the same logic.
                _logger.LogWarning(
                    "[camera] aucune caméra détectée en DirectShow — tentative tous backends");
                found = ProbePass(Backends, limit);
                if (found.Count > 0)
                {
                    _deviceIndex = found[0];
                    _logger.LogInformation(
                        "[camera] auto-selected device index {Index} (tous backends)", _deviceIndex);
                }
            }
            if (_deviceIndex == -1)
            {
                // Stay on "auto" so the next capture probes again.
                _logger.LogError(
                    "[camera] impossible d'auto-sélectionner une caméra : aucune ne s'ouvre " +
                    "({Ms} ms de recherche{Cut})",
                    sw.ElapsedMilliseconds,
                    limit?.Reached == true ? ", arrêtée au délai" : "");
                _opened = false;
                return;
            }
        }

        _capture?.Dispose();
        // The probe handle was already disposed, so the chosen index is opened afresh, again
        // trying DSHOW, MSMF, then ANY.
        _capture = OpenWithFallback(_deviceIndex, out var used, limit);
        if (_capture is null)
        {
            _logger.LogWarning(
                "[camera] device {Index} refusé par tous les backends ({Backends})",
                _deviceIndex, string.Join(", ", Backends));
            _opened = false;
            return;
        }

        // Hint capture resolution; most webcams clamp to something they can do.
        _capture.Set(VideoCaptureProperties.FrameWidth, 1920);
        _capture.Set(VideoCaptureProperties.FrameHeight, 1080);
        _opened = true;
        _logger.LogInformation("[camera] opened device index {Index} via {Backend}", _deviceIndex, used);
    }

    public void Dispose()
    {
        // Takes _gate, so disposal waits for a running capture or probe to finish.
        lock (_gate)
        {
            _capture?.Dispose();
            _capture = null;
            _opened = false;
        }
    }
}
