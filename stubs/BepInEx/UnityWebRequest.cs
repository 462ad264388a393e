// Stand-in for UnityEngine.Networking's UnityWebRequest and handlers, and UnityEngine.AsyncOperation (Unity is not available here):
// real HTTP through System.Net.Http. VIKINGOS_MEDIA_BASE (e.g. http://127.0.0.1:8787) sends the media service's hosts to a local server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    /// <summary>An operation a coroutine can wait on: done when isDone is true.</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        private volatile bool _isDone;

        public bool isDone => _isDone;
        /// <summary>
        /// This stub reports progress as only 0 or 1, while Unity's AsyncOperation.progress can
        /// rise through intermediate values as the operation runs.
        /// </summary>
        public virtual float progress => _isDone ? 1f : 0f;
        /// <summary>
        /// The stub stores priority but never reads it, while Unity uses it to order queued
        /// asynchronous operations.
        /// </summary>
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;

        /// <summary>Marks the operation done and raises completed.</summary>
        public void MarkDone()
        {
            _isDone = true;
            // completed is raised on the thread-pool worker that ran the request, because Run
            // calls MarkDone there; Unity raises it on the main thread.
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => isDone ? 1f : webRequest == null ? 0f : Math.Max(0f, webRequest.downloadProgress);
    }

    public partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public float progress { get; internal set; }
        /// <summary>
        /// Dispose frees nothing in this stub, while Unity's handlers release their native buffers
        /// here.
        /// </summary>
        public void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public partial class DownloadHandler : IDisposable
    {
        private byte[] _data;

        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public virtual byte[] data => _data;
        /// <summary>
        /// This stub always decodes the text as UTF-8, while Unity's DownloadHandler.text takes the
        /// encoding from the response's Content-Type charset and falls back to UTF-8.
        /// </summary>
        public virtual string text => _data == null ? null : Encoding.UTF8.GetString(_data);

        /// <summary>Takes the whole response body once it has arrived.</summary>
        internal virtual void Complete(byte[] body)
        {
            _data = body;
            isDone = true;
        }

        public void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
        /// <summary>
        /// The stub returns null when no download handler is set and accepts any handler type,
        /// while Unity throws in both cases.
        /// </summary>
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        /// <summary>Hosts that VIKINGOS_MEDIA_BASE redirects.</summary>
        public static readonly string[] MediaHosts = { "api.klipy.com", "static.klipy.com", "static1.klipy.com", "static2.klipy.com" };

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private volatile Dictionary<string, string> _responseHeaders;
        private CancellationTokenSource _cancel;
        private volatile bool _aborted;
        private long _downloadedBytes;
        private long _expectedBytes = -1;
        private UnityWebRequestAsyncOperation _operation;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => _operation != null && _operation.isDone;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _downloadedBytes);
        public ulong uploadedBytes { get; private set; }
        public bool isModifiable => _operation == null;

        public float downloadProgress
        {
            get
            {
                if (_operation == null) return -1f;
                if (isDone) return 1f;
                long expected = Interlocked.Read(ref _expectedBytes);
                return expected > 0 ? Math.Min(1f, downloadedBytes / (float)expected) : 0f;
            }
        }

        public float uploadProgress => isDone ? 1f : uploadHandler == null ? -1f : uploadHandler.progress;

        public UnityWebRequest() { }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        /// <summary>A form-encoded POST: postData is URL-escaped as a whole.</summary>
        public static UnityWebRequest Post(string uri, string postData)
        {
            byte[] body = Encoding.UTF8.GetBytes(Uri.EscapeDataString(postData ?? ""));
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(body) { contentType = "application/x-www-form-urlencoded" });
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
        }

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            string form = string.Join("&", (formFields ?? new Dictionary<string, string>())
                .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(Encoding.UTF8.GetBytes(form)) { contentType = "application/x-www-form-urlencoded" });
        }

        public void SetRequestHeader(string name, string value)
        {
            // The stub still accepts headers after SendWebRequest and lets any name through, while
            // Unity throws once the request has been sent and refuses some system-controlled
            // headers.
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with an empty name");
            _requestHeaders[name] = value ?? "";
        }

        public string GetRequestHeader(string name) => _requestHeaders.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name)
        {
            Dictionary<string, string> headers = _responseHeaders;
            return headers != null && headers.TryGetValue(name, out string v) ? v : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            Dictionary<string, string> headers = _responseHeaders;
            return headers == null ? null : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Starts the HTTP call on a worker; the returned operation reports isDone when it completes.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be re-sent");
            _operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _cancel = new CancellationTokenSource();
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Run);
            return _operation;
        }

        public void Abort()
        {
            if (_operation == null || isDone) return;
            _aborted = true;
            try { _cancel?.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        /// <summary>The address actually contacted: a media host goes to VIKINGOS_MEDIA_BASE when that is set.</summary>
        public static Uri ResolveTarget(string address)
        {
            var uri = new Uri(address);
            string media = Environment.GetEnvironmentVariable("VIKINGOS_MEDIA_BASE");
            if (string.IsNullOrEmpty(media) || !MediaHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)) return uri;
            return new Uri(media.TrimEnd('/') + uri.PathAndQuery);
        }

        private async Task Run()
        {
            byte[] body = null;
            try
            {
                var handler = new SocketsHttpHandler
                {
                    AllowAutoRedirect = redirectLimit > 0,
                    MaxAutomaticRedirections = Math.Max(1, redirectLimit),
                    AutomaticDecompression = System.Net.DecompressionMethods.All,
                };
                using (var client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
                using (var message = BuildMessage())
                using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, _cancel.Token))
                {
                    if (uploadHandler != null)
                    {
                        // Upload progress goes straight from 0 to 1 once the response headers
                        // arrive, while Unity reports it as the body is sent.
                        uploadHandler.progress = 1f;
                        uploadedBytes = (ulong)(uploadHandler.data?.Length ?? 0);
                    }
                    responseCode = (long)response.StatusCode;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in response.Headers.Concat(response.Content.Headers)) headers[h.Key] = string.Join(", ", h.Value);
                    _responseHeaders = headers;
                    if (response.Content.Headers.ContentLength is long length) Interlocked.Exchange(ref _expectedBytes, length);

                    var buffer = new MemoryStream();
                    using (Stream stream = await response.Content.ReadAsStreamAsync(_cancel.Token))
                    {
                        var chunk = new byte[16 * 1024];
                        int read;
                        while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, _cancel.Token)) > 0)
                        {
                            buffer.Write(chunk, 0, read);
                            Interlocked.Add(ref _downloadedBytes, read);
                        }
                    }
                    body = buffer.ToArray();

                    int code = (int)response.StatusCode;
                    if (code >= 300 && code < 400 && response.Headers.Location != null)
                    {
                        result = Result.ConnectionError;
                        error = "Redirect limit exceeded";
                    }
                    else if (code >= 400)
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/" + response.Version.ToString(2) + " " + code + " " + response.ReasonPhrase;
                    }
                    else result = Result.Success;
                }
            }
            catch (Exception) when (_aborted || _cancel.IsCancellationRequested)
            {
                result = Result.ConnectionError;
                error = _aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                result = Result.ConnectionError;
                error = e.InnerException is System.Net.Sockets.SocketException s && s.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host (" + e.Message + ")";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            finally
            {
                try
                {
                    downloadHandler?.Complete(body);
                }
                catch (Exception e)
                {
                    result = Result.DataProcessingError;
                    error = e.Message;
                }
                _cancel.Dispose();
                _operation.MarkDone();
            }
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), ResolveTarget(url));
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType ?? "application/octet-stream");
            }
            foreach (var h in _requestHeaders)
            {
                if (message.Headers.TryAddWithoutValidation(h.Key, h.Value)) continue;
                if (message.Content == null) message.Content = new ByteArrayContent(new byte[0]);
                message.Content.Headers.Remove(h.Key);
                message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return message;
        }
    }
}
