/*
 * Immutable records holding inputs for hardware requests such as capture, storage export, running
 * a program and camera selection; they carry data only.
 */
namespace Quabetro.Hardware.Models;

/// <summary>
/// Mirror must be passed but may be null; the last five parameters default to null.
/// </summary>
internal sealed record CaptureRequest(string SavePath, bool? Mirror, string? DeviceId = null, int? RotationDeg = null, bool? SaveToCard = null, bool? ExternalFlash = null, bool? BrightenLive = null);
internal sealed record StorageCheckRequest(string? Root);
internal sealed record StorageExportRequest(string Root, string EventFolder, string? Subfolder, string FileName, string SourcePath, string DataBase64);
internal sealed record ExecRequest(string Path, string[] Args);
internal sealed record PurgeCapturesRequest(string[] Paths);
internal sealed record OrientCaptureRequest(string Path, int? RotationDeg);
internal sealed record SelectCameraRequest(string? DeviceId);
