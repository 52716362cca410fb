/*
 * Hosts the local HTTP API for the camera, composing, printing, the payment terminal and local
 * sharing, and writes its logs to a file under the data folder. Environment variables choose the
 * services: HARDWARE_STUB=1 swaps camera, compose and print for stubs, and HARDWARE_PAYMENT
 * selects a serial MDB terminal, a simulated one or none. After Build, the services are resolved
 * once and captured by the endpoint lambdas, which mostly forward the request, wrap the answer in
 * JSON and map failure codes to HTTP statuses. Capture and the Canon probe share one flag for a
 * capture that ran past its deadline.
 */
using System.Diagnostics;
using Quabetro.Hardware.Models;
using Quabetro.Hardware.Services;
using Quabetro.Hardware.Services.Payment;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

// Hors Windows, libgdiplus et OpenCV partagent libjpeg : chargée la première, elle garde ses propres symboles.
if (OperatingSystem.IsLinux()) System.Runtime.InteropServices.NativeLibrary.TryLoad("libjpeg.so.62", out _);

var builder = WebApplication.CreateBuilder(args);

// A non-empty HARDWARE_DATA_DIR wins; otherwise a fixed subfolder of the user's local application
// data is used.
var dataDir = Environment.GetEnvironmentVariable("HARDWARE_DATA_DIR") is { Length: > 0 } dir
    ? dir
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quabetro", "Hardware");
// The folder is created before it is passed to the file logger and to the services below.
Directory.CreateDirectory(dataDir);
var fileLog = new FileLoggerProvider(dataDir);
builder.Logging.AddProvider(fileLog);

// The loopback address and port 5000 apply only when no urls setting is configured, for example
// through --urls.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5000");

var stub = Environment.GetEnvironmentVariable("HARDWARE_STUB") == "1";
if (stub)
{
    builder.Services.AddSingleton<ICameraService, StubCameraService>();
    builder.Services.AddSingleton<IComposeService, StubComposeService>();
    builder.Services.AddSingleton<IPrintService, StubPrintService>();
}
else
{
    builder.Services.AddSingleton<CanonEdsCameraService>();
    builder.Services.AddSingleton<NikonPtpCameraService>();
    builder.Services.AddSingleton<SonyPtpCameraService>();
    builder.Services.AddSingleton<WindowsCameraService>();
    builder.Services.AddSingleton<CompositeCameraService>();
    // ICameraService resolves to the same composite singleton, so the cast below reaches its extra
    // status properties and its active body.
    builder.Services.AddSingleton<ICameraService>(sp => sp.GetRequiredService<CompositeCameraService>());
    builder.Services.AddSingleton<IComposeService, ImageSharpComposeService>();
    builder.Services.AddSingleton<IPrintService, DnpPrintService>();
}

// The value is trimmed and lower-cased, so " Jofemar " matches; an unset or unknown value disables
// payment.
switch (Environment.GetEnvironmentVariable("HARDWARE_PAYMENT")?.Trim().ToLowerInvariant())
{
    case "jofemar":
        builder.Services.AddSingleton<IPaymentTerminal>(sp => new MdbPaymentTerminal(
            new SerialMdbLink(Environment.GetEnvironmentVariable("HARDWARE_PAYMENT_PORT"), sp.GetRequiredService<ILogger<SerialMdbLink>>()),
            "jofemar", sp.GetRequiredService<ILogger<MdbPaymentTerminal>>()));
        break;
    case "simulated":
        // The simulated link is a singleton of its own, so the simulate endpoint gets the very
        // instance the terminal talks to.
        builder.Services.AddSingleton<SimulatedMdbLink>();
        builder.Services.AddSingleton<IPaymentTerminal>(sp => new MdbPaymentTerminal(
            sp.GetRequiredService<SimulatedMdbLink>(), "simulated", sp.GetRequiredService<ILogger<MdbPaymentTerminal>>()));
        break;
    default:
        builder.Services.AddSingleton<IPaymentTerminal, DisabledPaymentTerminal>();
        break;
}

builder.Services.AddSingleton(sp => new LocalShareService(dataDir, sp.GetRequiredService<ILogger<LocalShareService>>()));

var app = builder.Build();
var camera = app.Services.GetRequiredService<ICameraService>();
var compose = app.Services.GetRequiredService<IComposeService>();
var print = app.Services.GetRequiredService<IPrintService>();
var terminal = app.Services.GetRequiredService<IPaymentTerminal>();
var share = app.Services.GetRequiredService<LocalShareService>();

// Null in stub mode, where the camera is StubCameraService; the backend name then reads "stub" and
// brand-specific endpoints find no body.
var composite = camera as CompositeCameraService;
// GetService returns null in stub mode, since the Canon service is registered only for real
// hardware.
var canon = app.Services.GetService<CanonEdsCameraService>();
// Set when a capture on the Canon backend runs past its deadline, and cleared by the next Canon
// probe, which then asks MuteVerdictAsync first.
var canonCaptureTimedOut = false;

string CameraBackend() => composite?.ActiveBackend ?? "stub";

// Maps the route's brand segment to a tethered body; the match is exact and case-sensitive, and
// any other brand, or stub mode, gives null.
ITetheredCamera? Body(string brand) => composite is null ? null : brand switch
{
    "canon" => canon,
    "nikon" => app.Services.GetRequiredService<NikonPtpCameraService>(),
    "sony" => app.Services.GetRequiredService<SonyPtpCameraService>(),
    _ => null,
};

app.MapGet("/api/health", () => Results.Json(new
{
    camera = new
    {
        live = camera.GetLiveStatus(),
        backend = CameraBackend(),
        fault = composite?.CameraFault,
        liveViewError = composite?.LiveViewError,
        webcamReady = composite?.WebcamReady,
        canon = new { available = composite?.CanonSdkAvailable, error = composite?.CanonSdkError },
        nikon = new { available = composite?.NikonAvailable, error = composite?.NikonError },
        sony = new { available = composite?.SonyAvailable, error = composite?.SonyError, remoteReady = composite?.SonyRemoteReady, remoteError = composite?.SonyRemoteError },
    },
    printer = print.LiveState(null!),
    terminal = terminal.GetStatus(),
    share = share.Status(),
}));

app.MapGet("/about", () => Results.Json(new
{
    camera = CameraBackend(),
    print = print.GetType().Name,
    terminal = terminal.Backend,
}));

app.MapGet("/api/logs", (int? lines) => Results.Json(new { lines = fileLog.Tail(lines ?? 200) }));

app.MapGet("/api/camera/devices", (bool? refresh) => Results.Json(camera.ListDevices(refresh ?? true)));
app.MapPost("/api/camera/select", (SelectCameraRequest req) => Results.Json(camera.SelectDevice(req.DeviceId ?? "")));
app.MapGet("/api/camera/live", () => Results.Json(camera.GetLiveStatus()));

app.MapPost("/api/camera/capture", async (CaptureRequest req, CancellationToken ct) =>
{
    // A device ID selects that device first; a failed selection returns before any camera setting
    // is changed.
    if (!string.IsNullOrWhiteSpace(req.DeviceId))
    {
        var selected = camera.SelectDevice(req.DeviceId);
        if (!selected.Ok)
        {
            var code = CaptureFailure.InferCode(selected.Error);
            return Results.Json(new CaptureResult(false, Error: selected.Error, Code: code), statusCode: CaptureFailure.StatusFor(code));
        }
    }
    // SaveToCard is set only when the request carries it and a tethered body is active, so an
    // omitted field keeps the body's current setting.
    if (composite?.ActiveTethered is { } body && req.SaveToCard is { } toCard) body.SaveToCard = toCard;
    if (canon is not null)
    {
        if (req.ExternalFlash is { } flash) canon.ExternalFlash = flash;
        if (req.BrightenLive is { } brighten) canon.BrightenLivePreview = brighten;
    }
    // Linked to the request token, so both a client abort and the deadline cancel the capture.
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    var capture = camera.CaptureAsync(req.SavePath, req.Mirror ?? false, req.RotationDeg ?? 0, cts.Token);
    // The deadline timer listens to the request token, not cts; on timeout the capture is
    // cancelled and not awaited, and the reply is 504, with the capture stage and BusyWith when
    // the camera reports them.
    if (await Task.WhenAny(capture, Task.Delay(CaptureDeadline.Budget, ct)) != capture)
    {
        var progress = camera as ICaptureProgress;
        var error = CaptureDeadline.Describe(CameraBackend(), progress?.CaptureStage, CaptureDeadline.Budget, progress?.BusyWith);
        cts.Cancel();
        // Overwritten on each timeout: true only when the backend that timed out was Canon.
        canonCaptureTimedOut = CameraBackend() == canon?.BackendName;
        app.Logger.LogWarning("[capture] {Error}", error);
        return Results.Json(new CaptureResult(false, Error: error, Code: CaptureDeadline.Code), statusCode: 504);
    }
    var result = await capture;
    if (result.Ok) return Results.Json(result);
    // A code given by the service wins; otherwise it is inferred from the error text, and the HTTP
    // status follows the code.
    var failure = result.Code ?? CaptureFailure.InferCode(result.Error);
    return Results.Json(result with { Code = failure }, statusCode: CaptureFailure.StatusFor(failure));
});

app.MapGet("/live/{brand}.mjpg", async (string brand, HttpContext http, CancellationToken ct) =>
{
    if (Body(brand) is not { } body) return Results.NotFound();
    if (!body.EnsureLiveView(out var error)) return Results.Json(new { ok = false, error }, statusCode: 503);
    // The loop below runs until the client leaves or IsLiveReaderSuperseded reports this
    // registered reader as replaced.
    var reader = body.RegisterLiveReader();
    http.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
    // Sequence of the last frame sent, passed into each wait.
    ulong after = 0;
    try
    {
        while (!ct.IsCancellationRequested && !body.IsLiveReaderSuperseded(reader))
        {
            body.KeepLiveViewAlive();
            // A null result, such as after the 2-second wait, restarts the loop, which calls
            // KeepLiveViewAlive again first.
            if (await body.NextLiveFrameAsync(after, TimeSpan.FromSeconds(2), ct) is not { } frame) continue;
            after = frame.Sequence;
            // Each frame is one multipart part: the boundary line, JPEG headers with its length,
            // the bytes, then CRLF.
            await http.Response.WriteAsync($"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {frame.Data.Length}\r\n\r\n", ct);
            await http.Response.Body.WriteAsync(frame.Data, ct);
            await http.Response.WriteAsync("\r\n", ct);
            await http.Response.Body.FlushAsync(ct);
        }
    }
    catch (OperationCanceledException)
    {
    }
    return Results.Empty;
});

app.MapPost("/api/camera/live/stop", () =>
{
    // Only the three tethered service types have StopLiveView; with none of them active, ok is
    // false.
    Action? stop = composite?.ActiveTethered switch
    {
        CanonEdsCameraService c => c.StopLiveView,
        NikonPtpCameraService n => n.StopLiveView,
        SonyPtpCameraService s => s.StopLiveView,
        _ => null,
    };
    stop?.Invoke();
    return Results.Json(new { ok = stop is not null });
});

app.MapPost("/api/camera/prefocus", async (CancellationToken ct) =>
    Results.Json(new { ok = composite?.ActiveTethered is { } body && await body.PrefocusAsync(ct) }));

app.MapGet("/api/camera/exposure", async (CancellationToken ct) =>
    composite?.ActiveTethered is { } body && await body.ReadExposureAsync(ct) is { } exposure
        ? Results.Json(exposure)
        : Results.Json(new { error = "Exposition illisible : aucun boîtier piloté ne répond." }, statusCode: 409));

app.MapGet("/api/camera/canon/probe", async (CancellationToken ct) =>
{
    // No Canon service means stub mode, which answers 409 with camera_not_found.
    if (canon is null) return Results.Json(new CanonProbeResult(false, "camera_not_found", "Canon EDSDK indisponible."), statusCode: 409);
    if (canonCaptureTimedOut)
    {
        // The flag is cleared before the await, so only the first probe after a timeout asks for
        // the mute verdict; a null verdict falls through to the normal probe.
        canonCaptureTimedOut = false;
        if (await canon.MuteVerdictAsync(ct) is { } mute) return Results.Json(mute);
    }
    return Results.Json(await canon.ProbeAsync(ct));
});

app.MapPost("/api/captures/purge", async (PurgeCapturesRequest req) =>
{
    var deleted = 0;
    foreach (var path in req.Paths)
    {
        // Each path is forgotten even when its file is already gone; deleted counts only files
        // that existed and were removed.
        await TetheredShot.ForgetAsync(path);
        if (!File.Exists(path)) continue;
        File.Delete(path);
        deleted++;
    }
    return Results.Json(new { ok = true, deleted });
});

app.MapPost("/api/captures/orient", (OrientCaptureRequest req) =>
{
    // Replies at once; the rotation runs in the background and defaults to 0 degrees.
    TetheredShot.OrientInBackground(req.Path, req.RotationDeg ?? 0, app.Logger);
    return Results.Json(new { ok = true });
});

app.MapGet("/api/storage/volumes", () => Results.Json(PhotoStorage.Volumes()));
app.MapGet("/api/storage/browse", (string? path) => Results.Json(PhotoStorage.Browse(path)));
app.MapPost("/api/storage/check", (StorageCheckRequest req) =>
{
    var (ok, error) = PhotoStorage.Check(req.Root);
    return Results.Json(new { ok, error });
});
app.MapPost("/api/storage/export", (StorageExportRequest req) =>
{
    byte[]? bytes;
    // Empty base64 means no inline bytes; malformed base64 answers ok false with a 200 status.
    try { bytes = string.IsNullOrEmpty(req.DataBase64) ? null : Convert.FromBase64String(req.DataBase64); }
    catch (FormatException) { return Results.Json(new { ok = false, path = (string?)null, error = "Données base64 invalides." }); }
    var (ok, path, error) = PhotoStorage.Export(req.Root, req.EventFolder, req.Subfolder!, req.FileName,
        string.IsNullOrEmpty(req.SourcePath) ? null : req.SourcePath, bytes);
    return Results.Json(new { ok, path, error });
});

app.MapPost("/api/exec", (ExecRequest req) =>
{
    try
    {
        // No shell: the path is run directly and each argument is added on its own, so none is
        // split on spaces.
        var psi = new ProcessStartInfo(req.Path) { UseShellExecute = false };
        foreach (var arg in req.Args ?? []) psi.ArgumentList.Add(arg);
        // Disposing the Process object frees its handle; the started program keeps running.
        using var process = Process.Start(psi);
        app.Logger.LogInformation("[exec] {Path} lancé", req.Path);
        return Results.Json(new { ok = process != null, pid = process?.Id, error = (string?)null });
    }
    catch (Exception ex)
    {
        app.Logger.LogWarning("[exec] {Path} introuvable : {Error}", req.Path, ex.Message);
        return Results.Json(new { ok = false, pid = (int?)null, error = (string?)ex.Message });
    }
});

app.MapPost("/api/compose", async (ComposeRequest req, CancellationToken ct) =>
    Results.Json(await compose.ComposeAsync(req.OutPath, req.Template, req.RawPaths, req.Watermark ?? false, ct)));

app.MapPost("/api/print", async (PrintRequest req, CancellationToken ct) =>
{
    // The first 12 of the 32 hex digits of a new GUID name this job's spool files.
    var jobId = Guid.NewGuid().ToString("N")[..12];
    var path = req.ImagePath;
    var temporary = new List<string>();
    try
    {
        // A data URL is decoded and written to the spool as a temporary file, which then replaces
        // the path.
        if (PrintImageSource.IsDataUrl(path))
        {
            var (image, error) = PrintImageSource.Decode(path);
            if (image is null) return Results.Json(new PrintResult(false, jobId, error));
            path = PrintImageSource.WriteToSpool(dataDir, image, jobId);
            temporary.Add(path);
        }
        // A missing colour setting means identity; Clamped bounds the values before the identity
        // check.
        var color = (req.Color ?? PrintColor.Identity).Clamped();
        // The correction works on a JPEG copy in the spool folder, named
        // print-{jobId}-couleur.jpg, and leaves the source file untouched.
        if (!color.IsIdentity && File.Exists(path))
        {
            using var copy = await Image.LoadAsync<Rgb24>(SafeImageDecoding.Options, path, ct);
            PrintColorCorrection.Apply(copy, color);
            path = Path.Combine(Directory.CreateDirectory(Path.Combine(dataDir, PrintImageSource.SpoolFolder)).FullName, $"print-{jobId}-couleur.jpg");
            await copy.SaveAsJpegAsync(path, ct);
            temporary.Add(path);
        }
        // A media is built only when a paper is named, with layout "single" by default.
        var media = string.IsNullOrWhiteSpace(req.Paper) ? null : new PrintMedia(req.Paper, req.Layout ?? "single");
        return Results.Json(await print.PrintAsync(path, req.Copies, req.Printer, req.Alignment, media, ct));
    }
    finally
    {
        // Temporary files are deleted after PrintAsync returns or throws, and also after an early
        // decode failure.
        foreach (var file in temporary) PrintImageSource.TryDelete(file);
    }
});

app.MapPost("/api/print/test", async (PrintTestRequest req, CancellationToken ct) =>
{
    // A blank printer falls back to the one ListPrinters marks as selected, and that name also
    // goes to the test-page writer.
    var printer = string.IsNullOrWhiteSpace(req.Printer) ? print.ListPrinters().Selected : req.Printer;
    var page = await TestPageImage.WriteAsync(dataDir, printer, req.Alignment, req.Color, ct);
    return Results.Json(await print.PrintAsync(page, 1, printer, req.Alignment, cancellationToken: ct));
});

app.MapGet("/api/printers", () => Results.Json(print.ListPrinters()));
app.MapPost("/api/printers/diagnose", (PrinterDiagnoseRequest req) =>
    Results.Json(print.Diagnose(req.Printer!, req.Media?.Select(m => new PrintMedia(m.Paper, m.Layout)).ToList() ?? [])));
app.MapGet("/api/printers/state", (string? printer) => Results.Json(print.LiveState(printer!)));
app.MapPost("/api/printers/clear", (string? printer) => Results.Json(print.ClearQueue(printer!)));

app.MapGet("/api/terminal", () => Results.Json(terminal.GetStatus()));
app.MapPost("/api/terminal/reconnect", () => Results.Json(terminal.Reconnect()));
app.MapPost("/api/terminal/charges", (TerminalChargeRequest req) =>
{
    var result = terminal.StartCharge(req.AmountCents, req.Reference);
    // 200 on success, 400 for invalid_amount, 409 for any other refusal.
    return Results.Json(result, statusCode: result.Ok ? 200 : result.Code == "invalid_amount" ? 400 : 409);
});
app.MapGet("/api/terminal/charges/{id}", (string id) => ChargeOrNotFound(terminal.GetCharge(id)));
app.MapPost("/api/terminal/charges/{id}/cancel", (string id) => ChargeOrNotFound(terminal.Cancel(id)));
app.MapPost("/api/terminal/charges/{id}/complete", (string id, TerminalCompleteRequest req) =>
    ChargeOrNotFound(terminal.Complete(id, req.Delivered)));
app.MapPost("/api/terminal/simulate", (TerminalSimulateRequest req) =>
{
    // The simulator is registered only when HARDWARE_PAYMENT is simulated.
    if (app.Services.GetService<SimulatedMdbLink>() is not { } simulator)
        return Results.Json(new { ok = false, error = "Terminal non simulé sur ce poste." }, statusCode: 409);
    if (req.Outcome is not ("approve" or "decline" or "wait"))
        return Results.Json(new { ok = false, error = "Issue inconnue : approve, decline ou wait." }, statusCode: 400);
    simulator.NextOutcome = req.Outcome;
    return Results.Json(new { ok = true, error = (string?)null });
});

app.MapGet("/api/share", () => Results.Json(share.Status()));
app.MapGet("/api/share/addresses", () => Results.Json(share.Addresses()));
app.MapPost("/api/share/start", (LocalShareStartRequest req) =>
{
    var status = share.Start(req);
    // 409 when the service is not running after the start call.
    return Results.Json(status, statusCode: status.Running ? 200 : 409);
});
app.MapPost("/api/share/publish", (LocalSharePublishRequest req) =>
{
    // Invalid publish requests arrive as ArgumentException and map to 400.
    try { return Results.Json(share.Publish(req)); }
    catch (ArgumentException ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
});
app.MapPost("/api/share/purge", (LocalSharePurgeRequest req) => Results.Json(new { ok = true, purged = share.Purge(req) }));

// The file logger is disposed once the host has stopped; Run blocks until then.
app.Lifetime.ApplicationStopped.Register(fileLog.Dispose);
app.Run();

// An unknown charge ID gives 404 with an error message.
static IResult ChargeOrNotFound(TerminalCharge? charge) =>
    charge is null ? Results.Json(new { error = "Paiement inconnu." }, statusCode: 404) : Results.Json(charge);

public partial class Program;
