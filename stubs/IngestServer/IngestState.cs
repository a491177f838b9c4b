// Stand-in for the DalneRen backend session API and upload storage: sessions, tokens and everything received.
// Thread-safe. Reads return snapshots (copies of the session records); tests drive it with the public methods.

using System.Security.Cryptography;

namespace IngestServer;

public sealed class IngestState
{
    private readonly object _gate = new object();
    private readonly IngestSettings _settings;
    private readonly List<SessionRecord> _sessions = new List<SessionRecord>();
    private readonly List<UploadRecord> _uploads = new List<UploadRecord>();
    private readonly List<EventRecord> _events = new List<EventRecord>();
    private readonly List<InGameIdUpdate> _inGameIdUpdates = new List<InGameIdUpdate>();
    private int _failStatusCode;
    private int _failRemaining;

    internal IngestState(IngestSettings settings)
    {
        _settings = settings;
    }

    public IReadOnlyList<SessionRecord> Sessions
    {
        get
        {
            lock (_gate)
            {
                return _sessions.Select(session => session.Copy()).ToArray();
            }
        }
    }

    public IReadOnlyList<UploadRecord> Uploads
    {
        get
        {
            lock (_gate)
            {
                return _uploads.ToArray();
            }
        }
    }

    public IReadOnlyList<EventRecord> Events
    {
        get
        {
            lock (_gate)
            {
                return _events.ToArray();
            }
        }
    }

    public IReadOnlyList<InGameIdUpdate> InGameIdUpdates
    {
        get
        {
            lock (_gate)
            {
                return _inGameIdUpdates.ToArray();
            }
        }
    }

    public SessionRecord FindSession(string id)
    {
        lock (_gate)
        {
            return GetSession(id).Copy();
        }
    }

    public void ExpireSession(string sessionId)
    {
        lock (_gate)
        {
            GetSession(sessionId).ExpiresAt = DateTimeOffset.UtcNow;
        }
        Write($"session expired by test sessionId={sessionId}");
    }

    public void ExpireToken(string sessionId)
    {
        lock (_gate)
        {
            GetSession(sessionId).TokenExpiresAt = DateTimeOffset.UtcNow;
        }
        Write($"token expired by test sessionId={sessionId}");
    }

    public void FailNextUploads(int statusCode, int count)
    {
        lock (_gate)
        {
            _failStatusCode = statusCode;
            _failRemaining = count;
        }
        Write($"uploads will fail status={statusCode} count={count}");
    }

    internal SessionRecord StartSession(bool isRollover, string requestJson)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var session = new SessionRecord
        {
            Id = "ses_" + RandomNumberGenerator.GetHexString(16, lowercase: true),
            IsRollover = isRollover,
            RequestJson = requestJson,
            ExpiresAt = now.AddSeconds(_settings.SessionLifetimeSeconds)
        };
        lock (_gate)
        {
            IssueToken(session, now);
            _sessions.Add(session);
            return session.Copy();
        }
    }

    // Runs change on the session when it is active and returns null with a snapshot; else returns why it is not.
    internal string UpdateActiveSession(string sessionId, Action<SessionRecord, DateTimeOffset> change, out SessionRecord snapshot)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        snapshot = null;
        lock (_gate)
        {
            SessionRecord session = GetSession(sessionId);
            if (now >= session.ExpiresAt)
            {
                return "expired";
            }
            change(session, now);
            snapshot = session.Copy();
            return null;
        }
    }

    internal void IssueToken(SessionRecord session, DateTimeOffset now)
    {
        session.Token = RandomNumberGenerator.GetHexString(32, lowercase: true);
        session.TokenExpiresAt = now.AddSeconds(_settings.UploadTokenLifetimeSeconds);
    }

    internal void RecordInGameId(SessionRecord session, string inGameId)
    {
        _inGameIdUpdates.Add(new InGameIdUpdate { SessionId = session.Id, InGameId = inGameId });
    }

    // Returns null and the token's session when the token may upload now (it is a session's latest token and has
    // not expired); else why not.
    internal string CheckToken(string token, out string sessionId)
    {
        lock (_gate)
        {
            SessionRecord session = _sessions.FirstOrDefault(candidate => candidate.Token == token);
            sessionId = session?.Id;
            if (session == null)
            {
                return "token-unknown";
            }
            return DateTimeOffset.UtcNow >= session.TokenExpiresAt ? "token-expired" : null;
        }
    }

    internal bool TryTakeInjectedFailure(out int statusCode, out int remaining)
    {
        lock (_gate)
        {
            statusCode = _failStatusCode;
            if (_failRemaining <= 0)
            {
                remaining = 0;
                return false;
            }
            _failRemaining--;
            remaining = _failRemaining;
            return true;
        }
    }

    internal void AddUpload(UploadRecord upload)
    {
        lock (_gate)
        {
            _uploads.Add(upload);
        }
    }

    internal void AddEvent(EventRecord record)
    {
        lock (_gate)
        {
            _events.Add(record);
        }
    }

    internal void Write(string message)
    {
        if (!_settings.Quiet)
        {
            Console.Out.WriteLine("[ingest] " + message.Replace('\r', ' ').Replace('\n', ' '));
        }
    }

    private SessionRecord GetSession(string sessionId)
    {
        return _sessions.First(session => session.Id == sessionId);
    }
}
