// Stand-in for the Unity engine: AsyncOperation and UnityWebRequest with its upload/download handlers. Requests do
// real HTTP through one shared HttpClient on a worker; the outcome is published and `completed` fires on the main
// thread during a later RunFrame, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private readonly object _gate = new object();
        private Action<AsyncOperation> _completed;
        private Action<AsyncOperation> _late;
        private bool _fired;
        private readonly int _generation;

        // Handlers added after the operation completed run on the next frame.
        public event Action<AsyncOperation> completed
        {
            add
            {
                var schedule = false;
                lock (_gate)
                {
                    if (_fired)
                    {
                        schedule = _late == null;
                        _late += value;
                    }
                    else
                    {
                        _completed += value;
                    }
                }
                if (schedule)
                {
                    Engine.QueueCompletion(_generation, FireLate);
                }
            }
            remove
            {
                lock (_gate)
                {
                    _completed -= value;
                    _late -= value;
                }
            }
        }

        public bool isDone { get; private set; }

        internal AsyncOperation()
        {
            _generation = Engine.Generation;
        }

        // Main thread, inside RunFrame.
        internal void Complete()
        {
            isDone = true;
            Action<AsyncOperation> handlers;
            lock (_gate)
            {
                _fired = true;
                handlers = _completed;
                _completed = null;
            }
            Invoke(handlers);
        }

        private void FireLate()
        {
            Action<AsyncOperation> handlers;
            lock (_gate)
            {
                handlers = _late;
                _late = null;
            }
            Invoke(handlers);
        }

        private void Invoke(Action<AsyncOperation> handlers)
        {
            if (handlers == null)
            {
                return;
            }
            try
            {
                handlers(this);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal UploadHandler()
        {
        }

        public string contentType { get; set; }

        public virtual void Dispose()
        {
        }

        internal virtual HttpContent CreateContent()
        {
            return new ByteArrayContent(Array.Empty<byte>());
        }
    }

    // Streams the file when the request is sent.
    public sealed class UploadHandlerFile : UploadHandler
    {
        private readonly string _filePath;

        public UploadHandlerFile(string filePath)
        {
            _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        }

        internal override HttpContent CreateContent()
        {
            var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
            return new StreamContent(stream, 81920);
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        private readonly byte[] _data;

        public UploadHandlerRaw(byte[] data)
        {
            _data = data ?? Array.Empty<byte>();
        }

        internal override HttpContent CreateContent()
        {
            return new ByteArrayContent(_data);
        }
    }

    public class DownloadHandler : IDisposable
    {
        private byte[] _data;

        internal DownloadHandler()
        {
        }

        public byte[] data => _data ?? Array.Empty<byte>();

        public string text => _data == null ? string.Empty : Encoding.UTF8.GetString(_data);

        public virtual void Dispose()
        {
            _data = null;
        }

        internal void Receive(byte[] body)
        {
            _data = body;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest webRequest)
        {
            this.webRequest = webRequest;
        }

        public UnityWebRequest webRequest { get; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        private static readonly HttpClient s_client = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private UnityWebRequestAsyncOperation _operation;
        private CancellationTokenSource _cancellation;
        private volatile bool _aborted;
        private bool _disposed;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }

        public string method { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        // Seconds; 0 means no timeout.
        public int timeout { get; set; }

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public Result result { get; private set; } = Result.InProgress;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a request header with a null or empty name.", nameof(name));
            }
            if (value == null)
            {
                throw new ArgumentException("Cannot set a request header with a null value.", nameof(value));
            }
            foreach (var c in name)
            {
                if (c <= ' ' || c >= 127 || c == ':' || c == '(' || c == ')' || c == '"' || c == ',')
                {
                    throw new ArgumentException("Cannot set a request header with invalid characters in its name.", nameof(name));
                }
            }
            if (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
            {
                throw new ArgumentException("Cannot set a request header with a line break in its value.", nameof(value));
            }
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Cannot override system-specified headers.", nameof(name));
            }
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            }
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be resent.");
            }
            _operation = new UnityWebRequestAsyncOperation(this);
            var generation = Engine.Generation;
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception exception)
            {
                var failure = new Outcome { Result = Result.ConnectionError, Error = exception.Message };
                Engine.QueueCompletion(generation, () => Publish(failure));
                return _operation;
            }
            _cancellation = new CancellationTokenSource();
            if (timeout > 0)
            {
                _cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            var token = _cancellation.Token;
            Task.Run(async () =>
            {
                var outcome = await ExecuteAsync(message, token).ConfigureAwait(false);
                Engine.QueueCompletion(generation, () => Publish(outcome));
            });
            return _operation;
        }

        public void Abort()
        {
            if (_operation == null || _operation.isDone || _aborted)
            {
                return;
            }
            _aborted = true;
            try
            {
                _cancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already finished.
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            Abort();
            _disposed = true;
            if (disposeUploadHandlerOnDispose)
            {
                uploadHandler?.Dispose();
            }
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
        }

        private HttpRequestMessage BuildMessage()
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            {
                throw new InvalidOperationException("Malformed URL: " + url);
            }
            var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? "GET" : method), uri);
            string headerContentType = null;
            foreach (var header in _headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    headerContentType = header.Value;
                }
            }
            if (uploadHandler != null)
            {
                var content = uploadHandler.CreateContent();
                var contentType = !string.IsNullOrEmpty(uploadHandler.contentType)
                    ? uploadHandler.contentType
                    : !string.IsNullOrEmpty(headerContentType) ? headerContentType : "application/octet-stream";
                if (MediaTypeHeaderValue.TryParse(contentType, out var parsed))
                {
                    content.Headers.ContentType = parsed;
                }
                else
                {
                    content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                message.Content = content;
            }
            foreach (var header in _headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        private async Task<Outcome> ExecuteAsync(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (var response = await s_client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token)
                           .ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    var code = (long)response.StatusCode;
                    var outcome = new Outcome { ResponseCode = code, Body = body, Result = Result.Success };
                    if (code >= 400)
                    {
                        outcome.Result = Result.ProtocolError;
                        outcome.Error = ("HTTP/" + response.Version.Major + "." + response.Version.Minor + " " + code + " " +
                                         (response.ReasonPhrase ?? string.Empty)).TrimEnd();
                    }
                    return outcome;
                }
            }
            catch (OperationCanceledException) when (_aborted)
            {
                return new Outcome { Result = Result.ConnectionError, Error = "Request aborted" };
            }
            catch (OperationCanceledException)
            {
                return new Outcome { Result = Result.ConnectionError, Error = "Request timeout" };
            }
            catch (Exception exception)
            {
                return new Outcome { Result = Result.ConnectionError, Error = exception.Message };
            }
        }

        // Main thread, inside RunFrame: makes the outcome visible and fires `completed`.
        private void Publish(Outcome outcome)
        {
            if (_aborted && outcome.Result != Result.Success && outcome.Result != Result.ProtocolError)
            {
                outcome = new Outcome { Result = Result.ConnectionError, Error = "Request aborted" };
            }
            responseCode = outcome.ResponseCode;
            error = outcome.Error;
            result = outcome.Result;
            if (outcome.Body != null)
            {
                downloadHandler?.Receive(outcome.Body);
            }
            _cancellation?.Dispose();
            _cancellation = null;
            _operation.Complete();
        }

        private sealed class Outcome
        {
            public long ResponseCode;
            public byte[] Body;
            public string Error;
            public Result Result;
        }
    }
}
