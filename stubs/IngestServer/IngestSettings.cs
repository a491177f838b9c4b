// Stand-in for the DalneRen backend session API and upload storage: the settings it serves and obeys.
// Read on every request, so a test may change a value while the host runs.

namespace IngestServer;

public sealed class IngestSettings
{
    // Capture config handed to the client in every start / rollover response.
    public float CaptureIntervalSeconds { get; set; } = 1f;
    public int UploadIntervalMs { get; set; } = 5000;
    public int HeartbeatIntervalSeconds { get; set; } = 10;
    public int MaxStorageSizeMb { get; set; } = 100;
    public int MaxStorageDurationSecs { get; set; } = 900;
    public long MaxSessionDurationMs { get; set; } = 0;
    public int StopCaptureCpuUsagePercent { get; set; } = 80;
    public int MinUploadBitsPerSecond { get; set; } = 1000000;
    public bool UseMobileDataForUploads { get; set; } = true;
    public int CaptureWidth { get; set; } = 0;
    public int CaptureHeight { get; set; } = 0;
    public int ImageQuality { get; set; } = 75;

    // Behaviour of the stand-in itself.
    public int SessionLifetimeSeconds { get; set; } = 3600;
    public int UploadTokenLifetimeSeconds { get; set; } = 3600;
    public bool AcceptRollovers { get; set; } = true;
    public string StorageFolder { get; set; } = DefaultStorageFolder;
    public bool Quiet { get; set; } = false;

    private static string DefaultStorageFolder => Path.Combine(Path.GetTempPath(), "ingest-data");

    internal string ResolveStorageFolder()
    {
        string folder = string.IsNullOrWhiteSpace(StorageFolder) ? DefaultStorageFolder : StorageFolder;
        return Path.GetFullPath(folder);
    }
}
