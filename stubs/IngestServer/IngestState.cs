// Stand-in for the DalneRen backend session API and upload storage: sessions, tokens and everything received.
// Thread-safe. Reads return snapshots (copies of the session records); tests drive it with the public methods.

using System.Security.Cryptography;

namespace IngestServer;

public sealed class IngestState
{
    private readonly object _gate = new object();
    private readonly IngestSettings _settings;
    private readonly List<SessionRecord> _sessions = new List<SessionRecord>();
    private readonly Dictionary<string, SessionRecord> _sessionsById = new Dictionary<string, SessionRecord>(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _tokenSessions = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly List<UploadRecord> _uploads = new List<UploadRecord>();
    private readonly List<EventRecord> _events = new List<EventRecord>();
    private readonly List<InGameIdUpdate> _inGameIdUpdates = new List<InGameIdUpdate>();
    private int _failStatusCode;
    private int _failRemaining;

    internal IngestState(IngestSettings settings)
    {
        _settings = settings;
    }

    // Every log line, with its "[ingest] " prefix; raised even when Settings.Quiet keeps the console silent.
    public event Action<string> Log;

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
            return id != null && _sessionsById.TryGetValue(id, out SessionRecord session) ? session.Copy() : null;
        }
    }

    public void ExpireSession(string sessionId)
    {
        lock (_gate)
        {
            GetKnownSession(sessionId).ExpiresAt = DateTimeOffset.UtcNow;
        }
        Write($"session expired by test sessionId={sessionId}");
    }

    public void ExpireToken(string sessionId)
    {
        lock (_gate)
        {
            GetKnownSession(sessionId).TokenExpiresAt = DateTimeOffset.UtcNow;
        }
        Write($"token expired by test sessionId={sessionId}");
    }

    public void FailNextUploads(int statusCode, int count)
    {
        lock (_gate)
        {
            _failStatusCode = statusCode;
            _failRemaining = Math.Max(0, count);
        }
        Write($"uploads will fail status={statusCode} count={count}");
    }

    internal SessionRecord StartSession(bool isRollover, string inGameId, string requestJson)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var session = new SessionRecord
        {
            Id = "ses_" + RandomNumberGenerator.GetHexString(16, lowercase: true),
            IsRollover = isRollover,
            InGameId = inGameId,
            RequestJson = requestJson,
            CreatedAt = now,
            ExpiresAt = now.AddSeconds(_settings.SessionLifetimeSeconds)
        };
        lock (_gate)
        {
            IssueToken(session, now);
            _sessions.Add(session);
            _sessionsById[session.Id] = session;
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
            if (!_sessionsById.TryGetValue(sessionId, out SessionRecord session))
            {
                return "unknown";
            }
            string reason = session.InactiveReason(now);
            if (reason != null)
            {
                return reason;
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
        _tokenSessions[session.Token] = session.Id;
    }

    internal void RecordInGameId(SessionRecord session, string inGameId)
    {
        session.InGameId = inGameId;
        _inGameIdUpdates.Add(new InGameIdUpdate { SessionId = session.Id, InGameId = inGameId });
    }

    // Returns null and the token's session when the token may upload now; else why not.
    internal string CheckToken(string token, out string sessionId)
    {
        sessionId = null;
        if (string.IsNullOrEmpty(token))
        {
            return "token-missing";
        }
        lock (_gate)
        {
            if (!_tokenSessions.TryGetValue(token, out sessionId))
            {
                return "token-unknown";
            }
            SessionRecord session = _sessionsById[sessionId];
            if (!string.Equals(session.Token, token, StringComparison.Ordinal))
            {
                return "token-superseded";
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
        string line = "[ingest] " + message.Replace('\r', ' ').Replace('\n', ' ');
        if (!_settings.Quiet)
        {
            Console.Out.WriteLine(line);
        }
        Action<string> handlers = Log;
        if (handlers == null)
        {
            return;
        }
        foreach (Action<string> handler in handlers.GetInvocationList().Cast<Action<string>>())
        {
            try
            {
                handler(line);
            }
            catch (Exception)
            {
                // A failing test listener must not turn into a server error for the client.
            }
        }
    }

    private SessionRecord GetKnownSession(string sessionId)
    {
        if (sessionId == null || !_sessionsById.TryGetValue(sessionId, out SessionRecord session))
        {
            throw new KeyNotFoundException($"no session with id '{sessionId}'");
        }
        return session;
    }
}
