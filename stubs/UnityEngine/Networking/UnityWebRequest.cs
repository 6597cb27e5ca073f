// Part of the plain Unity engine stand-in (stubs/UnityEngine), written from the game's calls: web
// requests over HttpClient (file:// URLs read the file). The exchange runs on the thread pool; every
// call into the game's code (ReceiveData as the body streams, CompleteContent, then isDone and the
// completed event) is posted, in order, to the SynchronizationContext of the thread that called
// SendWebRequest, which is the frame thread, so it runs there as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource abort = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private SynchronizationContext frameContext;

        /// <summary>
        /// The URL and method are fixed at construction and cannot be read from outside; Unity
        /// exposes url and method as public properties that can be set before sending.
        /// </summary>
        private readonly string url, method;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UnityWebRequest(Uri uri, string method) : this(uri.AbsoluteUri, method) { }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int redirectLimit { get; set; } = 32;
        /// <summary>Seconds; 0 waits forever.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out string value) ? value : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("The request has already been sent.");
            operation = new UnityWebRequestAsyncOperation();
            frameContext = SynchronizationContext.Current;
            // The body is copied now, as Unity copies it into native memory, so the caller may clear its array.
            byte[] body = uploadHandler?.data?.ToArray();
            string contentType = uploadHandler?.contentType ?? "application/octet-stream";
            Task.Run(() => Exchange(body, contentType));
            return operation;
        }

        /// <summary>Stops a request in flight: it is done at once with a ConnectionError.</summary>
        public void Abort()
        {
            if (operation == null || isDone) return;
            abort.Cancel();
            Finish(Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        private async Task Exchange(byte[] body, string contentType)
        {
            Result outcome = Result.Success;
            string failure = null;
            using var timer = new CancellationTokenSource();
            if (timeout > 0) timer.CancelAfter(TimeSpan.FromSeconds(timeout));
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(abort.Token, timer.Token);
            HttpClient client = null;
            HttpResponseMessage response = null;
            try
            {
                Uri uri = new Uri(url);
                Stream stream;
                if (uri.IsFile)
                {
                    stream = File.OpenRead(uri.LocalPath);
                    Post(() => responseCode = 200);
                }
                else
                {
                    client = new HttpClient(new HttpClientHandler
                    {
                        AllowAutoRedirect = redirectLimit > 0,
                        MaxAutomaticRedirections = Math.Max(1, redirectLimit),
                    }) { Timeout = Timeout.InfiniteTimeSpan };
                    var message = new HttpRequestMessage(new HttpMethod(method), uri);
                    if (body != null)
                    {
                        message.Content = new ByteArrayContent(body);
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    foreach (var header in requestHeaders)
                    {
                        if (message.Headers.TryAddWithoutValidation(header.Key, header.Value)) continue;
                        if (message.Content == null) continue;
                        message.Content.Headers.Remove(header.Key);
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                    var headers = response.Headers.Concat(response.Content.Headers)
                        .ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
                    long code = (long)response.StatusCode;
                    Post(() => { responseCode = code; responseHeaders = headers; });
                    // A redirect left over once redirectLimit is used up is refused, not followed.
                    if (code >= 300 && code < 400 && response.Headers.Location != null) { outcome = Result.ConnectionError; failure = "Redirect limit exceeded"; }
                    else if (code >= 400) { outcome = Result.ProtocolError; failure = "HTTP/1.1 " + code + " " + response.ReasonPhrase; }
                    stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                }
                using (stream)
                {
                    byte[] buffer = new byte[downloadHandler?.ChunkSize ?? 16384];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                    {
                        byte[] chunk = buffer.AsSpan(0, read).ToArray();
                        Post(() =>
                        {
                            // A handler that refuses data stops the request.
                            if (downloadHandler != null && !downloadHandler.Receive(chunk, chunk.Length))
                            {
                                abort.Cancel();
                                Finish(Result.DataProcessingError, "Download handler refused the data");
                            }
                        });
                    }
                }
                Post(() => downloadHandler?.Complete());
            }
            catch (OperationCanceledException) when (timer.IsCancellationRequested && !abort.IsCancellationRequested)
            {
                outcome = Result.ConnectionError; failure = "Request timeout";
            }
            catch (Exception exception)
            {
                outcome = Result.ConnectionError; failure = "Cannot connect to destination host: " + exception.Message;
            }
            finally
            {
                response?.Dispose();
                client?.Dispose();
            }
            Post(() => Finish(outcome, failure));
        }

        // Runs on the frame thread; a request already done (aborted, refused) takes no more calls.
        private void Post(Action action)
        {
            void Run(object _) { if (!isDone) action(); }
            if (frameContext != null) frameContext.Post(Run, null);
            else Run(null);
        }

        private void Finish(Result outcome, string failure)
        {
            if (isDone) return;
            result = outcome;
            error = failure;
            isDone = true;
            operation.MarkDone();
        }
    }

    /// <summary>
    /// Unity's operation also has a webRequest property that leads back to its request; this one
    /// has no members of its own beyond what AsyncOperation gives.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
