/*
 * Camera contract: capture to a file with optional mirroring and rotation, report live status, and
 * list and select devices.
 */
namespace Quabetro.Hardware.Services;

public interface ICameraService
{
    Task<CaptureResult> CaptureAsync(string savePath, bool mirror = false, int rotationDeg = 0, CancellationToken cancellationToken = default);
    LiveStatus GetLiveStatus();
    CameraDeviceList ListDevices(bool refresh = true);
    CameraSelectResult SelectDevice(string deviceId);
}
