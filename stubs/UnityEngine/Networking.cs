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
        internal AsyncOperation()
        {
        }

        // Fires once, on the main thread inside RunFrame; handlers are added before that frame.
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public abstract class UploadHandler
    {
        internal UploadHandler()
        {
        }

        public string contentType { get; set; }

        internal abstract HttpContent CreateContent();
    }

    // Streams the file when the request is sent.
    public sealed class UploadHandlerFile : UploadHandler
    {
        private readonly string _filePath;

        public UploadHandlerFile(string filePath)
        {
            _filePath = filePath;
        }

        internal override HttpContent CreateContent()
        {
            var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
            return new StreamContent(stream, 81920);
        }
    }

    public class DownloadHandler
    {
        private byte[] _data;

        internal DownloadHandler()
        {
        }

        public string text => _data == null ? string.Empty : Encoding.UTF8.GetString(_data);

        internal void Dispose()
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
        internal UnityWebRequestAsyncOperation()
        {
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3
        }

        private static readonly HttpClient s_client = new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly string _url;
        private readonly string _method;
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private UnityWebRequestAsyncOperation _operation;
        private CancellationTokenSource _cancellation;
        private volatile bool _aborted;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        // The upload handler holds nothing to release: the file stream belongs to the sent request.
        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        // Seconds; 0 means no timeout.
        public int timeout { get; set; }

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public Result result { get; private set; } = Result.InProgress;

        public void SetRequestHeader(string name, string value)
        {
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            _operation = new UnityWebRequestAsyncOperation();
            var generation = Engine.Generation;
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception exception)
            {
                // E.g. the file to upload is gone: the request fails as a connection error.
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
            if (_operation == null || result != Result.InProgress || _aborted)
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
            Abort();
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(_method), _url);
            var content = uploadHandler.CreateContent();
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
            message.Content = content;
            foreach (var header in _headers)
            {
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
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
