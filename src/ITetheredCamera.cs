/*
 * Adds to ICameraService what a tethered camera backend exposes. This covers brand, backend and
 * SDK status, capture progress, shot count and saving to the card. It also covers live-view
 * readers that a newer one can supersede, frames awaited by sequence number, prefocus and exposure
 * reading.
 */
namespace Quabetro.Hardware.Services;

public interface ITetheredCamera : ICameraService
{
    string Brand { get; }
    string BackendName { get; }
    string LiveMjpegPath { get; }
    bool SdkAvailable { get; }
    string? SdkError { get; }
    bool CaptureInProgress { get; }
    long ShotsFired { get; }
    string? LiveViewError { get; }
    bool SaveToCard { get; set; }

    bool EnsureLiveView(out string? error);
    long RegisterLiveReader();
    bool IsLiveReaderSuperseded(long readerId);
    void KeepLiveViewAlive();

    ulong LiveFrameSequence { get; }
    Task<(byte[] Data, ulong Sequence)?> NextLiveFrameAsync(ulong after, TimeSpan timeout, CancellationToken cancellationToken);

    Task<bool> PrefocusAsync(CancellationToken cancellationToken = default);
    Task<CameraExposure> ReadExposureAsync(CancellationToken cancellationToken = default);
}
