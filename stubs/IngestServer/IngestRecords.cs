// Stand-in for the DalneRen backend session API and upload storage: what it records, for tests to read.

namespace IngestServer;

public sealed class SessionRecord
{
    public string Id { get; internal set; }
    public bool IsRollover { get; internal set; }
    public string RequestJson { get; internal set; }
    public DateTimeOffset ExpiresAt { get; internal set; }
    public bool Ended { get; internal set; }
    public string EndSummaryJson { get; internal set; }
    public int Heartbeats { get; internal set; }
    public string Token { get; internal set; }
    public DateTimeOffset TokenExpiresAt { get; internal set; }

    internal SessionRecord Copy()
    {
        return (SessionRecord)MemberwiseClone();
    }
}

public sealed class UploadRecord
{
    public string SessionId { get; init; }
    public string EventJson { get; init; }
    public string JsonSessionId { get; init; }
    public long SequenceNumber { get; init; }
    public string InGameId { get; init; }
    public IReadOnlyList<string> FrameIds { get; init; }
    public Dictionary<string, byte[]> FrameEntries { get; init; }
    public int Taps { get; init; }
    public int Swipes { get; init; }
    public int LongPresses { get; init; }
    public int KeyEvents { get; init; }
    public int MouseButtons { get; init; }
    public int Scrolls { get; init; }
}

public sealed class EventRecord
{
    public string SessionId { get; init; }
    public string EventName { get; init; }
    public string EventDataJson { get; init; }
    public string InGameId { get; init; }
}

public sealed class InGameIdUpdate
{
    public string SessionId { get; init; }
    public string InGameId { get; init; }
}
