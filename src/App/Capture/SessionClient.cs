using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace App.Capture
{
    /// <summary>
    /// Client of the backend session API: session start and rollover, heartbeats, session end,
    /// upload URL refresh, custom events, in-game id updates, and the event ZIP upload to storage.
    /// </summary>
    internal sealed class SessionClient
    {
        private const string SessionPath = "/api/v4/session";
        private const string SessionsPath = "/api/v4/sessions/";
        private const string EventsPath = "/api/v4/events";
        private const string InactiveSessionCode = "SESSION_INACTIVE";
        private const string ZipContentType = "application/zip";
        private const int UploadTimeoutSeconds = 120;

        private readonly ApiHttpClient _httpClient;
        private readonly Func<string> _baseUrl;
        private readonly SynchronizationContext _mainThreadContext;
        private readonly object _payloadLock = new object();
        private SessionRolloverPayload _sessionPayload;
        private string _inGameId;
        private volatile string _sessionId;

        internal sealed class MediaArchiveResult
        {
            public string filePath;
            public long byteSize;
        }

        public SessionClient(ApiHttpClient httpClient, Func<string> baseUrl, SynchronizationContext mainThreadContext)
        {
            _httpClient = httpClient;
            _baseUrl = baseUrl;
            _mainThreadContext = mainThreadContext;
            ArchiveDirectory = Path.Combine(Application.persistentDataPath, "IxdaRex", "EventArchives");
        }

        public string SessionId => _sessionId;

        internal string ArchiveDirectory { get; }

        public void SetInGameId(string inGameId)
        {
            lock (_payloadLock)
            {
                _inGameId = inGameId;
            }
        }

        public void DeleteStaleArchives()
        {
            var directory = ArchiveDirectory;
            Task.Run(() =>
            {
                try
                {
                    if (!Directory.Exists(directory))
                    {
                        return;
                    }
                    foreach (var filePath in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch
                        {
                            // A file still held open is removed by a later cleanup.
                        }
                    }
                }
                catch
                {
                    // Stale archive cleanup is best-effort.
                }
            });
        }

        public Task<UploadResponse> StartSessionAsync(SessionRolloverPayload payload)
        {
            lock (_payloadLock)
            {
                _sessionPayload = payload;
                _inGameId = payload?.inGameId;
            }
            _sessionId = null;
            return PostAsync(SessionPath, JsonUtility.ToJson(payload), CancellationToken.None);
        }

        public StartSessionResponse ParseSessionResponse(string responseText)
        {
            var response = JsonUtility.FromJson<StartSessionResponse>(responseText);
            var credentials = response?.data?.uploadCredentials;
            if (credentials != null)
            {
                ReadDictionaries(responseText, credentials);
                if (string.IsNullOrEmpty(credentials.storageProvider))
                {
                    credentials.storageProvider = response.data.storageProvider;
                }
            }
            if (response != null && response.success && !string.IsNullOrEmpty(response.data?.sessionId))
            {
                _sessionId = response.data.sessionId;
            }
            return response;
        }

        // A rollover repeats the session request of the running session with isRollover set
        // and the current in-game id.
        public async Task<SessionData> RefreshSessionAsync()
        {
            string json;
            lock (_payloadLock)
            {
                if (_sessionPayload == null)
                {
                    return null;
                }
                _sessionPayload.isRollover = true;
                _sessionPayload.inGameId = _inGameId;
                json = JsonUtility.ToJson(_sessionPayload);
            }
            var result = await PostAsync(SessionPath, json, CancellationToken.None).ConfigureAwait(false);
            if (result == null || !result.Success)
            {
                return null;
            }
            try
            {
                var response = ParseSessionResponse(result.ResponseText ?? string.Empty);
                return response != null && response.success ? response.data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Task<UploadResponse> HeartbeatAsync(string sessionId, CancellationToken cancellationToken)
        {
            return PostAsync(SessionsPath + sessionId + "/heartbeat", "{}", cancellationToken);
        }

        // endpoint is the session's end path, /api/v4/sessions/{sessionId}/end.
        public Task<UploadResponse> EndSessionAsync(string endpoint, SessionSummary summary, CancellationToken cancellationToken)
        {
            return PostAsync(endpoint, JsonUtility.ToJson(summary), cancellationToken);
        }

        public Task<UploadResponse> RefreshIngestUrlAsync(string sessionId, CancellationToken cancellationToken)
        {
            return PostAsync(SessionsPath + sessionId + "/upload-url", "{}", cancellationToken);
        }

        // Fields the refresh leaves empty keep the values of the existing credentials; the
        // upload URL is never inherited, so a refresh without one stays unusable.
        public UploadSessionResponse ParseResponse(string responseText, UploadCredentials existingCredentials)
        {
            var response = JsonUtility.FromJson<UploadSessionResponse>(responseText);
            var credentials = response?.uploadCredentials;
            if (credentials == null)
            {
                return response;
            }
            ReadDictionaries(responseText, credentials);
            if (existingCredentials != null)
            {
                credentials.storageProvider = Inherit(credentials.storageProvider, existingCredentials.storageProvider);
                credentials.uploadMethod = Inherit(credentials.uploadMethod, existingCredentials.uploadMethod);
                credentials.bucketId = Inherit(credentials.bucketId, existingCredentials.bucketId);
                credentials.bucketName = Inherit(credentials.bucketName, existingCredentials.bucketName);
                credentials.keyPrefix = Inherit(credentials.keyPrefix, existingCredentials.keyPrefix);
                credentials.objectKeyTemplate = Inherit(credentials.objectKeyTemplate, existingCredentials.objectKeyTemplate);
                if (credentials.requiredHeaders == null || credentials.requiredHeaders.Count == 0)
                {
                    credentials.requiredHeaders = existingCredentials.requiredHeaders;
                }
                if (credentials.perFileHeaders == null || credentials.perFileHeaders.Count == 0)
                {
                    credentials.perFileHeaders = existingCredentials.perFileHeaders;
                }
                if (credentials.formFields == null || credentials.formFields.Count == 0)
                {
                    credentials.formFields = existingCredentials.formFields;
                }
            }
            return response;
        }

        // Inactive: the backend's error body {"success":false,"data":{"code":"SESSION_INACTIVE"}},
        // whatever the status. Storage errors never carry it.
        public bool IsInactiveSessionResponse(UploadResponse result)
        {
            var text = result?.ResponseText;
            if (string.IsNullOrWhiteSpace(text) || text.IndexOf(InactiveSessionCode, StringComparison.Ordinal) < 0)
            {
                return false;
            }
            try
            {
                var error = JsonUtility.FromJson<ErrorResponse>(text);
                return error != null && !error.success && string.Equals(error.data?.code, InactiveSessionCode, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Task<UploadResponse> PostEventAsync(CustomEventPayload payload, CancellationToken cancellationToken)
        {
            return PostAsync(EventsPath, JsonUtility.ToJson(payload), cancellationToken);
        }

        public async Task<bool> UpdateInGameIdAsync(string sessionId, string inGameId)
        {
            SetInGameId(inGameId);
            var body = JsonUtility.ToJson(new InGameIdBody { inGameId = inGameId });
            var result = await PostAsync(SessionsPath + sessionId + "/in-game-id", body, CancellationToken.None).ConfigureAwait(false);
            return result != null && result.Success;
        }

        public string BuildEventJson(JsonBuildParams args, List<AttachmentRecord> frameAttachments)
        {
            var request = ObjectPools.RentUploadRequest();
            try
            {
                request.sessionId = args.sessionId;
                request.inGameId = args.inGameId;
                request.developerPayload = args.developerPayload;
                request.timestamp = args.timestamp;
                request.sequenceNumber = args.sequenceNumber;
                request.inputEvents.taps = args.taps;
                request.inputEvents.swipes = args.swipes;
                request.inputEvents.longPresses = args.longPresses;
                request.inputEvents.keyEvents = args.keyEvents;
                request.inputEvents.mouseButtons = args.mouseButtons;
                request.inputEvents.scrolls = args.scrolls;
                request.media.type = args.captureMode;
                request.media.format = args.imageFormat;
                request.media.frames = frameAttachments;
                request.metadata = args.metadata;
                return JsonUtility.ToJson(request);
            }
            finally
            {
                // The lists belong to args; detach them before the request goes back to its pool.
                request.inputEvents.taps = null;
                request.inputEvents.swipes = null;
                request.inputEvents.longPresses = null;
                request.inputEvents.keyEvents = null;
                request.inputEvents.mouseButtons = null;
                request.inputEvents.scrolls = null;
                ObjectPools.ReturnUploadRequest(request);
            }
        }

        public async Task<UploadResponse> UploadMediaAsync(UploadTarget target, string filePath, CancellationToken cancellationToken)
        {
            var url = target.uploadUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(target.objectKey ?? Path.GetFileName(filePath));
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (target.requiredHeaders != null)
            {
                foreach (var header in target.requiredHeaders)
                {
                    headers[header.Key] = header.Value;
                }
            }
            if (!string.IsNullOrEmpty(target.authorizationToken))
            {
                headers["Authorization"] = target.authorizationToken;
            }
            headers.TryGetValue("Content-Type", out var contentType);
            var method = string.IsNullOrEmpty(target.uploadMethod) ? "PUT" : target.uploadMethod;
            MultipartBuilder.MultipartBody multipart = null;
            try
            {
                if (target.formFields != null && target.formFields.Count > 0)
                {
                    multipart = MultipartBuilder.BuildMultipart(filePath, target.formFields, Path.GetFileName(filePath), contentType ?? ZipContentType, null);
                    if (multipart == null)
                    {
                        return new UploadResponse { Success = false, Error = "Multipart body could not be built" };
                    }
                    method = "POST";
                    filePath = multipart.filePath;
                    contentType = multipart.contentType;
                    headers.Remove("Content-Type");
                }
                if (FileUploader.HasMainThreadContext(_mainThreadContext))
                {
                    return await FileUploader.SendFileRequestAsync(_mainThreadContext, method, url, filePath, contentType ?? ZipContentType, headers, UploadTimeoutSeconds, cancellationToken).ConfigureAwait(false);
                }
                return await _httpClient.SendFile(new System.Net.Http.HttpMethod(method), url, filePath, contentType ?? ZipContentType, headers, null, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                multipart?.Dispose();
            }
        }

        private Task<UploadResponse> PostAsync(string path, string json, CancellationToken cancellationToken)
        {
            var baseUrl = (_baseUrl() ?? string.Empty).TrimEnd('/');
            return _httpClient.PostJson(baseUrl + path, json, IsInactiveSessionResponse, cancellationToken);
        }

        private static string Inherit(string value, string existing)
        {
            return string.IsNullOrEmpty(value) ? existing : value;
        }

        private static void ReadDictionaries(string json, UploadCredentials credentials)
        {
            credentials.requiredHeaders = ReadStringMap(json, "requiredHeaders");
            credentials.formFields = ReadStringMap(json, "formFields");
        }

        // Reads the flat object of strings under the first "key" of the JSON text; JsonUtility
        // has no dictionaries.
        private static Dictionary<string, string> ReadStringMap(string json, string key)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var index = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (index < 0)
            {
                return map;
            }
            index = SkipWhitespace(json, index + key.Length + 2);
            if (index >= json.Length || json[index] != ':')
            {
                return map;
            }
            index = SkipWhitespace(json, index + 1);
            if (index >= json.Length || json[index] != '{')
            {
                return map;
            }
            index = SkipWhitespace(json, index + 1);
            while (index < json.Length && json[index] == '"')
            {
                var name = ReadString(json, ref index);
                index = SkipWhitespace(json, index);
                if (index >= json.Length || json[index] != ':')
                {
                    break;
                }
                index = SkipWhitespace(json, index + 1);
                if (index >= json.Length || json[index] != '"')
                {
                    break;
                }
                map[name] = ReadString(json, ref index);
                index = SkipWhitespace(json, index);
                if (index < json.Length && json[index] == ',')
                {
                    index = SkipWhitespace(json, index + 1);
                }
            }
            return map;
        }

        private static int SkipWhitespace(string json, int index)
        {
            while (index < json.Length && char.IsWhiteSpace(json[index]))
            {
                index++;
            }
            return index;
        }

        private static string ReadString(string json, ref int index)
        {
            var builder = new StringBuilder();
            index++;
            while (index < json.Length && json[index] != '"')
            {
                var c = json[index++];
                if (c == '\\' && index < json.Length)
                {
                    c = json[index++];
                    switch (c)
                    {
                        case 'n': c = '\n'; break;
                        case 'r': c = '\r'; break;
                        case 't': c = '\t'; break;
                        case 'b': c = '\b'; break;
                        case 'f': c = '\f'; break;
                        case 'u':
                            c = (char)Convert.ToInt32(json.Substring(index, 4), 16);
                            index += 4;
                            break;
                    }
                }
                builder.Append(c);
            }
            index++;
            return builder.ToString();
        }

        [Serializable]
        private sealed class InGameIdBody
        {
            public string inGameId;
        }
    }
}
