// Stand-in for the DalneRen backend session API and upload storage: the HTTP endpoints.
// API: POST /api/v4/session, /api/v4/sessions/{id}/{heartbeat|end|upload-url|in-game-id}, /api/v4/events.
// Storage: PUT /storage/{objectKey} with "Authorization: <token>". Anything else: 404.

using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IngestServer;

internal sealed class IngestApi
{
    private const int MaxBatchSizeBytes = 10485760;
    private const string StoragePrefix = "/storage/";
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly IngestState _state;
    private readonly IngestSettings _settings;

    internal IngestApi(IngestState state, IngestSettings settings)
    {
        _state = state;
        _settings = settings;
    }

    internal async Task HandleAsync(HttpContext context)
    {
        string method = context.Request.Method;
        string path = context.Request.Path.Value;
        if (!await DispatchAsync(context, method, path))
        {
            _state.Write($"not found method={method} path={path}");
            await WritePlainAsync(context, StatusCodes.Status404NotFound, "not found");
        }
    }

    private async Task<bool> DispatchAsync(HttpContext context, string method, string path)
    {
        if (HttpMethods.IsPut(method) && path.StartsWith(StoragePrefix, StringComparison.Ordinal))
        {
            await StoreUploadAsync(context, path.Substring(StoragePrefix.Length));
            return true;
        }
        if (!HttpMethods.IsPost(method))
        {
            return false;
        }
        if (path == "/api/v4/session")
        {
            await StartSessionAsync(context);
            return true;
        }
        if (path == "/api/v4/events")
        {
            await PostEventAsync(context);
            return true;
        }
        string[] parts = path.Split('/');
        if (parts.Length != 6 || parts[0] != "" || parts[1] != "api" || parts[2] != "v4" || parts[3] != "sessions" || parts[4] == "")
        {
            return false;
        }
        string sessionId = parts[4];
        switch (parts[5])
        {
            case "heartbeat":
                await HeartbeatAsync(context, sessionId);
                return true;
            case "end":
                await EndSessionAsync(context, sessionId);
                return true;
            case "upload-url":
                await RefreshUploadUrlAsync(context, sessionId);
                return true;
            case "in-game-id":
                await UpdateInGameIdAsync(context, sessionId);
                return true;
            default:
                return false;
        }
    }

    private async Task StartSessionAsync(HttpContext context)
    {
        string body = await ReadTextAsync(context);
        bool isRollover;
        string inGameId;
        using (JsonDocument document = JsonDocument.Parse(body))
        {
            isRollover = document.RootElement.GetProperty("isRollover").GetBoolean();
            inGameId = document.RootElement.GetProperty("inGameId").GetString();
        }
        if (isRollover && !_settings.AcceptRollovers)
        {
            _state.Write($"session refused rollover=true inGameId={inGameId} reason=rollovers-disabled");
            await WriteErrorAsync(context, StatusCodes.Status403Forbidden, "ROLLOVER_REFUSED", "session rollovers are refused by this server");
            return;
        }

        SessionRecord session = _state.StartSession(isRollover, body);
        _state.Write($"session started sessionId={session.Id} rollover={Lower(isRollover)} inGameId={inGameId} expiresAt={FormatTime(session.ExpiresAt)}");
        var response = new JsonObject
        {
            ["success"] = true,
            ["requestId"] = NewRequestId(),
            ["data"] = new JsonObject
            {
                ["sessionId"] = session.Id,
                ["expiresAt"] = FormatTime(session.ExpiresAt),
                ["storageProvider"] = "local",
                ["captureConfig"] = BuildCaptureConfig(),
                ["uploadCredentials"] = BuildCredentials(context, session)
            }
        };
        await WriteJsonAsync(context, StatusCodes.Status200OK, response);
    }

    private async Task HeartbeatAsync(HttpContext context, string sessionId)
    {
        string inactive = _state.UpdateActiveSession(sessionId, (session, now) => session.Heartbeats++, out SessionRecord snapshot);
        if (inactive != null)
        {
            await WriteInactiveAsync(context, sessionId, inactive);
            return;
        }
        _state.Write($"heartbeat sessionId={sessionId} count={snapshot.Heartbeats}");
        await WriteSuccessAsync(context);
    }

    private async Task EndSessionAsync(HttpContext context, string sessionId)
    {
        string body = await ReadTextAsync(context);
        string reason;
        long frames;
        long events;
        string errorDetails;
        using (JsonDocument document = JsonDocument.Parse(body))
        {
            reason = document.RootElement.GetProperty("reason").GetString();
            frames = document.RootElement.GetProperty("totalFramesCaptured").GetInt64();
            events = document.RootElement.GetProperty("totalEventsRecorded").GetInt64();
            errorDetails = document.RootElement.GetProperty("errorDetails").GetString();
        }
        string inactive = _state.UpdateActiveSession(sessionId, (session, now) =>
        {
            session.Ended = true;
            session.EndSummaryJson = body;
        }, out _);
        if (inactive != null)
        {
            await WriteInactiveAsync(context, sessionId, inactive);
            return;
        }
        string details = string.IsNullOrEmpty(errorDetails) ? "" : " errorDetails=" + errorDetails;
        _state.Write($"session ended sessionId={sessionId} reason={reason} totalFramesCaptured={frames} totalEventsRecorded={events}{details}");
        await WriteSuccessAsync(context);
    }

    private async Task RefreshUploadUrlAsync(HttpContext context, string sessionId)
    {
        string inactive = _state.UpdateActiveSession(sessionId, (session, now) => _state.IssueToken(session, now), out SessionRecord snapshot);
        if (inactive != null)
        {
            await WriteInactiveAsync(context, sessionId, inactive);
            return;
        }
        _state.Write($"upload-url refreshed sessionId={sessionId} tokenExpiresAt={FormatTime(snapshot.TokenExpiresAt)}");
        var response = new JsonObject
        {
            ["success"] = true,
            ["requestId"] = NewRequestId(),
            ["uploadCredentials"] = BuildCredentials(context, snapshot)
        };
        await WriteJsonAsync(context, StatusCodes.Status200OK, response);
    }

    private async Task UpdateInGameIdAsync(HttpContext context, string sessionId)
    {
        string inGameId;
        using (JsonDocument document = JsonDocument.Parse(await ReadTextAsync(context)))
        {
            inGameId = document.RootElement.GetProperty("inGameId").GetString();
        }
        string inactive = _state.UpdateActiveSession(sessionId, (session, now) => _state.RecordInGameId(session, inGameId), out _);
        if (inactive != null)
        {
            await WriteInactiveAsync(context, sessionId, inactive);
            return;
        }
        _state.Write($"in-game id sessionId={sessionId} inGameId={inGameId}");
        await WriteSuccessAsync(context);
    }

    private async Task PostEventAsync(HttpContext context)
    {
        EventRecord record;
        using (JsonDocument document = JsonDocument.Parse(await ReadTextAsync(context)))
        {
            JsonElement root = document.RootElement;
            record = new EventRecord
            {
                SessionId = root.GetProperty("sessionId").GetString(),
                EventName = root.GetProperty("eventName").GetString(),
                EventDataJson = root.GetProperty("eventDataJson").GetString(),
                InGameId = root.GetProperty("inGameId").GetString()
            };
        }
        _state.AddEvent(record);
        _state.Write($"event sessionId={record.SessionId} name={record.EventName} inGameId={record.InGameId} data={record.EventDataJson}");
        await WriteSuccessAsync(context);
    }

    private async Task StoreUploadAsync(HttpContext context, string objectKey)
    {
        byte[] body;
        using (var buffer = new MemoryStream())
        {
            await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
            body = buffer.ToArray();
        }

        string refused = _state.CheckToken(context.Request.Headers.Authorization.ToString(), out string sessionId);
        if (refused != null)
        {
            await RejectUploadAsync(context, StatusCodes.Status401Unauthorized, refused, objectKey, "");
            return;
        }
        if (_state.TryTakeInjectedFailure(out int failStatus, out int remaining))
        {
            await RejectUploadAsync(context, failStatus, "injected", objectKey, $" remaining={remaining}");
            return;
        }

        string folder = _settings.ResolveStorageFolder();
        string filePath = Path.GetFullPath(Path.Combine(folder, objectKey));
        bool badKey = objectKey.Length == 0 ||
            objectKey.Split('/', '\\').Any(segment => segment is "" or "." or "..") ||
            !filePath.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        if (badKey)
        {
            await RejectUploadAsync(context, StatusCodes.Status400BadRequest, "bad-object-key", objectKey, "");
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        await File.WriteAllBytesAsync(filePath, body);
        UploadRecord upload = UploadArchive.Read(filePath, sessionId);

        _state.AddUpload(upload);
        _state.Write($"upload stored sessionId={sessionId} seq={upload.SequenceNumber} frames={upload.FrameIds.Count} " +
            $"taps={upload.Taps} swipes={upload.Swipes} longPresses={upload.LongPresses} keys={upload.KeyEvents} " +
            $"mouseButtons={upload.MouseButtons} scrolls={upload.Scrolls} bytes={body.Length} " +
            $"frameFiles={upload.FrameEntries.Count} jsonSessionId={upload.JsonSessionId} key={objectKey}");
        await WriteSuccessAsync(context);
    }

    private async Task RejectUploadAsync(HttpContext context, int status, string reason, string objectKey, string extra)
    {
        _state.Write($"upload rejected status={status} reason={reason} key={objectKey}{extra}");
        await WritePlainAsync(context, status, "upload rejected: " + reason);
    }

    private JsonObject BuildCaptureConfig()
    {
        return new JsonObject
        {
            ["uploadIntervalMs"] = _settings.UploadIntervalMs,
            ["maxBatchSizeBytes"] = MaxBatchSizeBytes,
            ["resolution"] = new JsonObject
            {
                ["width"] = _settings.CaptureWidth,
                ["height"] = _settings.CaptureHeight
            },
            ["captureMode"] = "screenshot",
            ["imageFormat"] = "jpeg",
            ["imageQuality"] = _settings.ImageQuality,
            ["maxSessionDurationMs"] = _settings.MaxSessionDurationMs,
            ["useMobileDataForUploads"] = _settings.UseMobileDataForUploads,
            ["heartbeatIntervalSeconds"] = _settings.HeartbeatIntervalSeconds,
            ["captureIntervalSeconds"] = _settings.CaptureIntervalSeconds,
            ["maxStorageDurationSecs"] = _settings.MaxStorageDurationSecs,
            ["maxStorageSizeMb"] = _settings.MaxStorageSizeMb,
            ["stopCaptureCpuUsagePercent"] = _settings.StopCaptureCpuUsagePercent,
            ["minUploadBitsPerSecond"] = _settings.MinUploadBitsPerSecond
        };
    }

    private static JsonObject BuildCredentials(HttpContext context, SessionRecord session)
    {
        HttpRequest request = context.Request;
        string host = request.Host.Value;
        double ttl = Math.Round((session.TokenExpiresAt - DateTimeOffset.UtcNow).TotalSeconds);
        return new JsonObject
        {
            ["storageProvider"] = "local",
            ["uploadUrl"] = request.Scheme + "://" + host + "/storage",
            ["authorizationToken"] = session.Token,
            ["bucketId"] = "local-bucket",
            ["bucketName"] = "captures",
            ["keyPrefix"] = "captures-",
            ["objectKeyTemplate"] = "{sessionId}-{sequenceNumber}.zip",
            ["expiresAt"] = FormatTime(session.TokenExpiresAt),
            ["ttlSeconds"] = (int)Math.Clamp(ttl, 0, int.MaxValue),
            ["uploadMethod"] = "PUT",
            ["requiredHeaders"] = new JsonObject { ["Content-Type"] = "application/zip" },
            ["perFileHeaders"] = new JsonArray(),
            ["formFields"] = new JsonObject()
        };
    }

    private async Task WriteInactiveAsync(HttpContext context, string sessionId, string reason)
    {
        _state.Write($"inactive sessionId={sessionId} path={context.Request.Path.Value} reason={reason}");
        await WriteErrorAsync(context, StatusCodes.Status410Gone, "SESSION_INACTIVE", $"session {sessionId} is not active");
    }

    private static Task WriteErrorAsync(HttpContext context, int status, string code, string message)
    {
        var body = new JsonObject
        {
            ["success"] = false,
            ["data"] = new JsonObject { ["code"] = code, ["message"] = message }
        };
        return WriteJsonAsync(context, status, body);
    }

    private static Task WriteSuccessAsync(HttpContext context)
    {
        return WriteJsonAsync(context, StatusCodes.Status200OK, new JsonObject { ["success"] = true });
    }

    private static Task WriteJsonAsync(HttpContext context, int status, JsonObject body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(body.ToJsonString(_jsonOptions));
    }

    private static Task WritePlainAsync(HttpContext context, int status, string text)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        return context.Response.WriteAsync(text + "\n");
    }

    private static async Task<string> ReadTextAsync(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync(context.RequestAborted);
    }

    private static string NewRequestId()
    {
        return "req_" + System.Security.Cryptography.RandomNumberGenerator.GetHexString(16, lowercase: true);
    }

    private static string FormatTime(DateTimeOffset time)
    {
        return time.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
    }

    private static string Lower(bool value)
    {
        return value ? "true" : "false";
    }
}
