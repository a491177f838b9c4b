/*
 * Sends HTTP requests whose bodies are JSON, byte arrays, files or factory-built content, and
 * reports the outcome as an UploadResponse. Setup, send and read failures come back as an Error
 * string rather than an exception. Most public methods pass a per-attempt send delegate to
 * ExecuteWithRetry, which tries up to three times with jittered backoff; SendJson sends once. Each
 * attempt builds fresh content, and SendRequest wraps it in a request message, applies headers,
 * sends, reads the body as text and maps the status code to Success and Error. Logging depends on
 * the injected flag, and logged URLs and bodies pass through Redact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace App.Capture
{
    internal sealed class ApiHttpClient
    {
        /// <summary>
        /// Invoked at each log point rather than cached, so changing the flag takes effect on the
        /// next request or the next log line.
        /// </summary>
        private readonly Func<bool> _backgroundLogsEnabled;
        /// <summary>
        /// Holds SynchronizationContext.Current of the constructing thread, which is null when that
        /// thread has no context installed.
        /// </summary>
        private readonly SynchronizationContext _mainThreadContext;

        public ApiHttpClient(Func<bool> backgroundLogsEnabled)
        {
            _backgroundLogsEnabled = backgroundLogsEnabled;
            _mainThreadContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Counts the first try too, so a request is sent at most three times with at most two
        /// delays in between.
        /// </summary>
        private const int MaxRequestAttempts = 3;
        /// <summary>
        /// System.Random is not thread-safe, and requests on different threads may compute delays
        /// at once, so every call to Next goes through _retryJitterLock.
        /// </summary>
        private static readonly Random _retryJitter = new Random();
        private static readonly object _retryJitterLock = new object();
        /// <summary>
        /// Applied to both the shared and the dedicated clients. When this timeout expires,
        /// HttpClient cancels the send task, which SendRequest reports as Canceled.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);
        private static readonly HttpClient SharedHttpClient = CreateClient();

        public Task<UploadResponse> PostJson(string url, string json, Func<UploadResponse, bool> stopRetryPredicate, CancellationToken cancellationToken)
        {
            // POSTs JSON with retries. The lambda calls SendJsonCore again on each attempt, so
            // each try gets a new StringContent.
            return ExecuteWithRetry(url, () => SendJsonCore(HttpMethod.Post, url, json, cancellationToken), stopRetryPredicate, cancellationToken);
        }

        public Task<UploadResponse> SendWithRetry(string url, Func<HttpContent> contentFactory, Func<string> requestLogFactory, Func<UploadResponse, bool> stopRetryPredicate, CancellationToken cancellationToken)
        {
            // The content factory is invoked once per attempt, because content sent by one attempt
            // is disposed along with its request message and cannot be reused.
            return ExecuteWithRetry(url, () => SendContent(url, contentFactory, requestLogFactory, cancellationToken), stopRetryPredicate, cancellationToken);
        }

        public Task<UploadResponse> SendJson(HttpMethod method, string url, string json, CancellationToken cancellationToken)
        {
            // Single attempt with no retry loop, for any HTTP method.
            return SendJsonCore(method, url, json, cancellationToken);
        }

        public Task<UploadResponse> SendBytes(HttpMethod method, string url, byte[] bytes, string contentType, IReadOnlyDictionary<string, string> headers, Func<UploadResponse, bool> stopRetryPredicate, CancellationToken cancellationToken)
        {
            return ExecuteWithRetry(url, () => SendBytesCore(method, url, bytes, contentType, headers, cancellationToken), stopRetryPredicate, cancellationToken);
        }

        public Task<UploadResponse> SendFile(HttpMethod method, string url, string filePath, string contentType, IReadOnlyDictionary<string, string> headers, Func<UploadResponse, bool> stopRetryPredicate, CancellationToken cancellationToken)
        {
            // SendFileCore reopens the file on every attempt, so a file deleted between attempts
            // yields the "Request file is missing" error on the next try.
            return ExecuteWithRetry(url, () => SendFileCore(method, url, filePath, contentType, headers, cancellationToken), stopRetryPredicate, cancellationToken);
        }

        private static HttpClient CreateClient()
        {
            return new HttpClient
            {
                Timeout = RequestTimeout
            };
        }

        /// <summary>
        /// Check order per attempt: success, then status 400 to 404, then the caller's predicate,
        /// then cancellation, and only then a delay before the next try. A send task canceled
        /// without the caller's token being set, such as by the client timeout, comes back as
        /// Canceled and is retried unless the predicate stops it.
        /// </summary>
        private async Task<UploadResponse> ExecuteWithRetry(string url, Func<Task<UploadResponse>> sendAttempt, Func<UploadResponse, bool> stopRetryPredicate, CancellationToken cancellationToken)
        {
            UploadResponse response = null;

            for(int attempt = 1; attempt <= MaxRequestAttempts; attempt++)
            {
                // Checked before each send so that a cancellation requested during the previous
                // delay or response handling does not start another request.
                if(cancellationToken.IsCancellationRequested)
                {
                    return Canceled();
                }

                response = await sendAttempt().ConfigureAwait(false);

                if(response.Success)
                {
                    return response;
                }

                // Statuses 400 through 404 are returned at once; other failures such as 408, 429
                // or any 5xx continue to the predicate and may be retried.
                if(IsNonRetryableClientError(response))
                {
                    if(_backgroundLogsEnabled())
                    {
                        Debug.Log(FormatLog("Request retry skipped for non-retryable client error. url=" + Redact(url) + " error=" + (response?.Error ?? "Unknown error")));
                    }

                    return response;
                }

                // Lets the caller end retrying for failures it recognizes, for example by status
                // code or response text, and receive that response unchanged.
                if(stopRetryPredicate != null && stopRetryPredicate(response))
                {
                    if(_backgroundLogsEnabled())
                    {
                        Debug.Log(FormatLog("Request retry stopped by response predicate. url=" + Redact(url) + " error=" + (response?.Error ?? "Unknown error")));
                    }

                    return response;
                }

                // Returns the real failed response, not Canceled, because this attempt finished;
                // only the delay below is cut short.
                if(cancellationToken.IsCancellationRequested)
                {
                    if(_backgroundLogsEnabled())
                    {
                        Debug.LogWarning(FormatLog("Request returning failed response because cancellation was requested. url=" + Redact(url) + " error=" + (response?.Error ?? "Unknown error")));
                    }

                    return response;
                }

                if(attempt < MaxRequestAttempts)
                {
                    LogRetry(url, attempt, response);

                    try
                    {
                        // Example: attempt 1 waits 200 to 300 ms, attempt 2 waits 400 to 600 ms.
                        // The token cancels the wait, which is then reported as Canceled.
                        await Task.Delay(GetRetryDelayMs(attempt), cancellationToken).ConfigureAwait(false);
                    }
                    catch(OperationCanceledException)
                    {
                        return Canceled();
                    }
                }
            }

            // The loop assigns response on every iteration that reaches a send, so this fallback
            // covers a send delegate that returned null.
            return response ?? UnknownError();
        }

        /// <summary>
        /// Used by SendWithRetry. A null factory or a factory returning null yields a failure
        /// response without any request being made.
        /// </summary>
        private async Task<UploadResponse> SendContent(string url, Func<HttpContent> contentFactory, Func<string> requestLogFactory, CancellationToken cancellationToken)
        {
            // Set by SendRequest once the content is attached to a request message. From then on
            // the request disposes it, and the finally block below must not.
            var contentOwnershipTransferred = false;
            HttpContent content = null;
            try
            {
                content = contentFactory?.Invoke();
                if(content == null)
                {
                    return new UploadResponse
                    {
                        Success = false,
                        ResponseText = null,
                        Error = "Request content is empty"
                    };
                }

                // The log text is built only when logging is on, so a costly requestLogFactory is
                // not run otherwise.
                string requestLog = _backgroundLogsEnabled() ? requestLogFactory?.Invoke() : null;

                // Always POST, regardless of what the content is.
                return await SendRequest(HttpMethod.Post, url, content, requestLog, cancellationToken: cancellationToken, onContentOwnershipTransferred: () => contentOwnershipTransferred = true).ConfigureAwait(false);
            }
            finally
            {
                // Reached on an early return or an exception before the content was attached, so
                // the content from the factory is disposed here and not leaked.
                if(!contentOwnershipTransferred)
                {
                    try
                    {
                        content?.Dispose();
                    }
                    catch(Exception ex)
                    {
                        if(_backgroundLogsEnabled())
                        {
                            Debug.LogWarning(FormatLog("Request content dispose failed before send. url=" + Redact(url) + " error=" + ex.GetType().Name + ": " + ex.Message));
                        }
                    }
                }
            }
        }

        private async Task<UploadResponse> SendPreparedContent(HttpMethod method, string url, HttpContent content, Func<string> requestLogFactory, CancellationToken cancellationToken)
        {
            string requestLog = _backgroundLogsEnabled() ? requestLogFactory?.Invoke() : null;
            return await SendRequest(method, url, content, requestLog, null, null, cancellationToken).ConfigureAwait(false);
        }

        private async Task<UploadResponse> SendBytesCore(HttpMethod method, string url, byte[] bytes, string contentType, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken)
        {
            // A null array is sent as an empty body. The content is new for each attempt because
            // SendRequest disposes it with the request.
            using(var content = new ByteArrayContent(bytes ?? Array.Empty<byte>()))
            {
                // An unparsable content type is ignored and no Content-Type is set from it. A
                // Content-Type entry in headers can still set it later in ApplyHeaders.
                if(!string.IsNullOrWhiteSpace(contentType) && MediaTypeHeaderValue.TryParse(contentType, out var media))
                {
                    content.Headers.ContentType = media;
                }

                string requestLog = _backgroundLogsEnabled() ? string.Format("binary payload bytes={0} contentType={1}", bytes?.Length ?? 0, contentType ?? "<none>") : null;
                return await SendRequest(method, url, content, requestLog, headers, null, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<UploadResponse> SendFileCore(HttpMethod method, string url, string filePath, string contentType, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken)
        {
            // A missing or empty path or a file that does not exist fails without opening
            // anything.
            if(string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return new UploadResponse
                {
                    Success = false,
                    ResponseText = null,
                    Error = "Request file is missing"
                };
            }

            // Opened with FileShare.Read so other readers may keep the file open while it uploads.
            FileStream file;
            try
            {
                file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch(Exception ex)
            {
                return new UploadResponse
                {
                    Success = false,
                    ResponseText = null,
                    Error = "Request file open failed: " + ex.Message
                };
            }

            var contentOwnershipTransferred = false;
            StreamContent content = null;
            // Becomes true once StreamContent wraps the file, because disposing that content also
            // disposes the stream. If the wrapper constructor throws, the finally block disposes
            // the stream itself.
            var streamOwnedByContent = false;
            try
            {
                content = new StreamContent(file);
                streamOwnedByContent = true;
                // Set from the file length so the request is sent with a fixed Content-Length.
                content.Headers.ContentLength = file.Length;
                if(!string.IsNullOrWhiteSpace(contentType) && MediaTypeHeaderValue.TryParse(contentType, out var media))
                {
                    content.Headers.ContentType = media;
                }

                string requestLog = _backgroundLogsEnabled() ? string.Format("file payload bytes={0} contentType={1} path={2}", file.Length, contentType ?? "<none>", filePath) : null;
                return await SendRequest(method, url, content, requestLog, headers, () => contentOwnershipTransferred = true, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Disposal runs only when the request never took the content. Otherwise the
                // request message disposes the content and, through it, the file stream.
                if(!contentOwnershipTransferred)
                {
                    try
                    {
                        content?.Dispose();
                    }
                    catch
                    {
                    }

                    if(!streamOwnedByContent)
                    {
                        try
                        {
                            file.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        private async Task<UploadResponse> SendJsonCore(HttpMethod method, string url, string json, CancellationToken cancellationToken)
        {
            string requestLog = _backgroundLogsEnabled() ? DescribeJson(json) : null;
            // A null json is sent as an empty body with content type application/json in UTF-8.
            using(var content = new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json"))
            {
                return await SendRequest(method, url, content, requestLog, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<UploadResponse> SendRequest(HttpMethod method, string url, HttpContent content, string requestLog, IReadOnlyDictionary<string, string> headers = null, Action onContentOwnershipTransferred = null, CancellationToken cancellationToken = default)
        {
            // Used only for the log line. A null method or empty method name is logged as POST.
            var operation = string.IsNullOrEmpty(method?.Method) ? "POST" : method.Method.ToUpperInvariant();
            if(_backgroundLogsEnabled())
            {
                Debug.Log(FormatLog(operation + " " + Redact(url)));
                Debug.Log(FormatLog("request -> " + Redact(requestLog)));
            }

            HttpRequestMessage request = null;
            bool dedicatedClient = false;
            try
            {
                // The request is pinned to HTTP/1.1, and attaching the content here is what hands
                // its ownership to the request message.
                request = new HttpRequestMessage(method, url)
                {
                    Version = new Version(1, 1),
                    Content = content
                };
                // Invoked only after the content is attached, so the callers' finally blocks know
                // the request will dispose it.
                onContentOwnershipTransferred?.Invoke();
                // UseDedicatedClient returns true, so each request gets its own client and
                // handler, marked Connection: close, and is disposed in the finally block below.
                dedicatedClient = UseDedicatedClient();
                if(dedicatedClient)
                {
                    request.Headers.ConnectionClose = true;
                }
                // Runs after any content type has been set from the contentType argument, so a
                // Content-Type entry in headers replaces it.
                ApplyHeaders(request, content, headers);
            }
            catch
            {
                request?.Dispose();
                return Fail(url, "Request setup failed");
            }

            HttpClient client = dedicatedClient ? CreateDedicatedClient() : SharedHttpClient;
            try
            {
                Task<HttpResponseMessage> sendTask;
                try
                {
                    sendTask = client.SendAsync(request, cancellationToken);
                }
                catch
                {
                    return Fail(url, "Request failed before send");
                }

                // AwaitSafely never throws. The original task's status is checked afterwards to
                // tell a caller cancellation or timeout apart from a network fault.
                HttpResponseMessage res = await AwaitSafely(sendTask).ConfigureAwait(false);
                // Both the canceled send task and the caller's token map to Canceled, even if the
                // response arrived just before the token was set.
                if(sendTask.IsCanceled || cancellationToken.IsCancellationRequested)
                {
                    return Canceled();
                }

                if(sendTask.IsFaulted || res == null)
                {
                    return Fail(url, "Request failed");
                }

                using(res)
                {
                    // A missing response body reads as an empty string.
                    var readTask = res.Content != null ? res.Content.ReadAsStringAsync() : Task.FromResult(string.Empty);
                    var text = await AwaitSafely(readTask).ConfigureAwait(false);

                    if(readTask.IsCanceled)
                    {
                        return Canceled();
                    }

                    if(readTask.IsFaulted)
                    {
                        return Fail(url, "Response read failed");
                    }

                    if(_backgroundLogsEnabled())
                    {
                        Debug.Log(FormatLog(string.Format("response <- status={0} reason={1} body={2}", (int)res.StatusCode, res.ReasonPhrase, Redact(text))));
                    }

                    // Non-success responses keep their body in ResponseText and carry an Error
                    // such as "503 Service Unavailable".
                    return new UploadResponse
                    {
                        Success = res.IsSuccessStatusCode,
                        StatusCode = (int)res.StatusCode,
                        ResponseText = text,
                        Error = res.IsSuccessStatusCode ? null : string.Format("{0} {1}", (int)res.StatusCode, res.ReasonPhrase)
                    };
                }
            }
            finally
            {
                if(dedicatedClient)
                {
                    client.Dispose();
                }

                // Disposing the request also disposes its content, which completes the ownership
                // transfer set up by the callers.
                request?.Dispose();
            }
        }

        /// <summary>
        /// Entries with blank names or null values are skipped. Content headers go onto the
        /// content, and the rest are added to the request without validation.
        /// </summary>
        private static void ApplyHeaders(HttpRequestMessage request, HttpContent content, IReadOnlyDictionary<string, string> headers)
        {
            if(request == null || headers == null)
            {
                return;
            }

            foreach(var header in headers)
            {
                if(string.IsNullOrWhiteSpace(header.Key) || header.Value == null)
                {
                    continue;
                }

                if(IsContentHeader(header.Key))
                {
                    SetContentHeader(content, header.Key, header.Value);
                }
                else
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
        }

        /// <summary>
        /// When there is no content, content headers are dropped.
        /// </summary>
        private static void SetContentHeader(HttpContent content, string name, string value)
        {
            if(content == null)
            {
                return;
            }

            // A Content-Type that parses is stored as a typed value. One that does not parse falls
            // through and is stored as raw text.
            if(string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase) && MediaTypeHeaderValue.TryParse(value, out var media))
            {
                content.Headers.ContentType = media;
                return;
            }

            // Removing first makes the given value replace any existing one instead of being
            // appended to it.
            content.Headers.Remove(name);
            content.Headers.TryAddWithoutValidation(name, value);
        }

        private static bool IsContentHeader(string name)
        {
            return string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Content-MD5", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Content-Disposition", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Content-Encoding", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Content-Language", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Content-Location", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Content-Range", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a faulted or canceled task into a completed one with a default result, so awaiting
        /// it never throws. Reading Exception marks a fault as observed, so it is not reported as
        /// an unobserved task exception.
        /// </summary>
        private static Task<T> AwaitSafely<T>(Task<T> task)
        {
            return task.ContinueWith(completed =>
            {
                if(completed.IsFaulted)
                {
                    _ = completed.Exception;
                    return default(T);
                }

                if(completed.IsCanceled)
                {
                    return default(T);
                }

                return completed.Result;
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Logs a warning whether or not background logging is on. No status code is set.
        /// </summary>
        private UploadResponse Fail(string url, string error)
        {
            Debug.LogWarning(FormatLog(error + ". url=" + Redact(url)));
            return new UploadResponse
            {
                Success = false,
                ResponseText = null,
                Error = error
            };
        }

        private static string DescribeJson(string json)
        {
            return Redact(json);
        }

        /// <summary>
        /// Example: {"uploadUrl":"x"} becomes {"uploadUrl":"&lt;redacted&gt;"}. Any text matching
        /// B2UploadUrlRegex is then replaced as a whole, and null or empty input becomes
        /// "&lt;empty&gt;".
        /// </summary>
        internal static string Redact(string text)
        {
            if(string.IsNullOrEmpty(text))
            {
                return "<empty>";
            }

            var sanitized = SensitiveJsonValueRegex.Replace(text, "$1<redacted>\"");
            return B2UploadUrlRegex.Replace(sanitized, "<redacted-upload-url>");
        }

        private static string FormatLog(string message)
        {
            // Local time with milliseconds and UTC offset, so log lines from different threads can
            // be ordered.
            var time = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
            return "zalreMexSDK [" + time + "]: " + message;
        }

        private static UploadResponse Canceled()
        {
            return new UploadResponse
            {
                Success = false,
                ResponseText = null,
                Error = "Canceled"
            };
        }

        private static bool IsNonRetryableClientError(UploadResponse response)
        {
            // Inclusive range: 400 and 404 are non-retryable, 405 is not. A null response counts
            // as retryable.
            return response != null && response.StatusCode >= 400 && response.StatusCode <= 404;
        }

        private static int GetRetryDelayMs(int attempt)
        {
            // Doubles 250 ms per attempt, capping the exponent at 8 and the result at 2000 ms.
            // Attempt 1 gives 250, attempt 2 gives 500, attempt 4 would give 2000.
            var backoffMs = Math.Min(250 * (1 << Math.Min(attempt - 1, 8)), 2000);
            // Adds plus or minus 20 percent. For 500 ms, jitterMs is 100 and the result is 400
            // plus Next(0, 201), which is 400 to 600 inclusive.
            var jitterMs = backoffMs / 5;
            lock(_retryJitterLock)
            {
                return backoffMs - jitterMs + _retryJitter.Next(0, (jitterMs * 2) + 1);
            }
        }

        private static UploadResponse UnknownError()
        {
            return new UploadResponse
            {
                Success = false,
                ResponseText = null,
                Error = "Unknown error"
            };
        }

        private void LogRetry(string url, int attempt, UploadResponse response)
        {
            // The denominator is the number of retries, not attempts, so with three attempts this
            // logs "Retrying 1/2" and then "Retrying 2/2". This warning is logged even when
            // background logging is off.
            Debug.LogWarning(FormatLog(string.Format("Request failed. Retrying {0}/{1}. url={2} error={3}", attempt, MaxRequestAttempts - 1, Redact(url), response?.Error ?? "Unknown error")));
            if(_backgroundLogsEnabled())
            {
                Debug.LogWarning(FormatLog("Retry response <- " + Redact(response != null ? response.ResponseText : null)));
            }
        }

        private static HttpClient CreateDedicatedClient()
        {
            // Passing true lets the client dispose its handler, so disposing the client in
            // SendRequest also releases its connections.
            return new HttpClient(new HttpClientHandler(), true)
            {
                Timeout = RequestTimeout
            };
        }

        private static bool UseDedicatedClient()
        {
            return true;
        }

        /// <summary>
        /// Group 1 keeps the key, colon and opening quote. The value matches up to the next quote,
        /// so the replacement puts back only a closing quote. Key names match case-insensitively.
        /// </summary>
        private static readonly Regex SensitiveJsonValueRegex = new Regex("(\"(?:authorizationToken|uploadUrl|Authorization)\"\\s*:\\s*\")([^\"]*)\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches http or https URLs containing /b2api/v&lt;digits&gt;/b2_upload_file/ up to the
        /// next whitespace or quote.
        /// </summary>
        private static readonly Regex B2UploadUrlRegex = new Regex("https?://[^\\s\"']*/b2api/v[0-9]+/b2_upload_file/[^\\s\"']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
