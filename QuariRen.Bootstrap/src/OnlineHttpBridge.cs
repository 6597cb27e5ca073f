/*
 * Sends one authenticated JSON request at a time to the matchmaking service through
 * UnityWebRequest, on the thread that constructed the bridge. Each public member re-reads the
 * identity adapter's account and session version; any change bumps a generation counter and aborts
 * the request in flight. SendAsync records the generation at start and reports Canceled if it
 * moves. Request bodies are capped at 4096 bytes and responses at 1 MiB through a bounded download
 * handler, and non-empty responses must be declared as JSON. Dispose raises the generation and
 * aborts, so in-flight and later sends fail.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuariRen.Networking;
using QuariRen.Platform;
using UnityEngine;
using UnityEngine.Networking;

namespace QuariRen.Bootstrap
{
    /// <summary>
    /// Main-thread-only UnityWebRequest send primitive. Exactly one HTTP exchange at a time; the caller reads
    /// <see cref="IsAuthenticated"/> and <see cref="OwnOwner"/> per request to attach the bearer only to its
    /// own Unity-thread matchmaking session. HTTPS certificate validation is left at the platform default.
    /// </summary>
    public sealed class OnlineHttpBridge : IMatchHttpClient, IDisposable
    {
        /// <summary>
        /// Checked against both the character count and the UTF-8 byte count.
        /// </summary>
        private const int MaxUploadBytes = 4096;
        private const int MaxResponseBytes = 1024 * 1024;
        private readonly IdentityAdapter identity;
        private readonly int mainThread;
        private IdentityAccount observedAccount;
        private long observedSessionVersion;
        private bool disposed;
        /// <summary>
        /// Set for the whole exchange, including awaits, so a second SendAsync while one is pending
        /// returns Unavailable.
        /// </summary>
        private bool busy;
        /// <summary>
        /// The request currently on the wire, kept so ObserveIdentity or Dispose can abort it.
        /// </summary>
        private UnityWebRequest activeRequest;
        // Affinity epoch. A session-version change or a sign-in/sign-out invalidates the previous generation,
        // aborts in-flight transport, and prevents a later exchange from borrowing it.
        private long generation = 1L;

        public OnlineHttpBridge(IdentityAdapter identity)
        {
            this.identity = identity ?? throw new ArgumentNullException(nameof(identity));
            // The constructing thread becomes the only thread allowed to call any member.
            mainThread = Thread.CurrentThread.ManagedThreadId;
            observedAccount = identity.Account;
            observedSessionVersion = identity.SessionVersion;
        }

        public long Generation
        {
            get
            {
                CheckThread();
                ObserveIdentity();
                return generation;
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                CheckThread();
                ObserveIdentity();
                return !disposed && observedAccount != null;
            }
        }

        public long OwnOwner
        {
            get
            {
                CheckThread();
                ObserveIdentity();
                // 0 stands for no owner when disposed or signed out.
                return disposed || observedAccount == null ? 0L : observedAccount.OwnerId;
            }
        }

        public async Task<MatchHttpResponse> SendAsync(string relativePath, string method, string json, CancellationToken cancellation)
        {
            CheckThread();
            long started = Generation; // stale-generation guard: re-reads identity, invalidates on drift
            // Sends while the identity adapter is busy are refused rather than queued.
            if (disposed || busy || !IsAuthenticated || identity.IsBusy)
                return Failure(MatchHttpFailure.Unavailable);
            UnityWebRequest request = null;
            byte[] upload = null;
            busy = true;
            try
            {
                if (cancellation.IsCancellationRequested)
                    return Failure(MatchHttpFailure.Canceled);
                request = identity.CreateAuthorizedRequest(relativePath, method);
                // Redirects are not followed, and the request times out after 10 seconds.
                request.redirectLimit = 0;
                request.timeout = 10;
                BoundedDownload download = new BoundedDownload();
                request.downloadHandler = download;
                request.SetRequestHeader("Accept", "application/json");
                if (json != null)
                {
                    // A string longer than 4096 characters cannot fit, so it is rejected before
                    // encoding; shorter ones are rechecked as bytes, since 2000 three-byte
                    // characters already encode to 6000 bytes.
                    if (json.Length > MaxUploadBytes)
                        return Failure(MatchHttpFailure.Unavailable);
                    // The throwing encoder raises on unpaired surrogates, which the catch turns
                    // into Unavailable.
                    upload = new UTF8Encoding(false, true).GetBytes(json);
                    if (upload.Length > MaxUploadBytes)
                        return Failure(MatchHttpFailure.Unavailable);
                    request.uploadHandler = new UploadHandlerRaw(upload);
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                activeRequest = request;
                UnityWebRequestAsyncOperation sending = request.SendWebRequest();
                // Polls once per Task.Yield; each Generation read re-observes identity, so a
                // sign-out during the send aborts it.
                while (!sending.isDone)
                {
                    if (cancellation.IsCancellationRequested || disposed || started != Generation)
                    {
                        request.Abort();
                        return Failure(MatchHttpFailure.Canceled);
                    }
                    await Task.Yield();
                }
                if (cancellation.IsCancellationRequested || disposed || started != Generation)
                    return Failure(MatchHttpFailure.Canceled);
                // HTTP error statuses such as 404 or 500 are returned with their code and body;
                // only transport errors, an overflowed download or a code outside 100-599 count as
                // Unavailable.
                if (download.Overflowed || request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.DataProcessingError ||
                    request.responseCode < 100L || request.responseCode > 599L)
                    return Failure(MatchHttpFailure.Unavailable);
                // Invalid UTF-8 in the body throws here and is reported as Unavailable.
                string body = download.ReadText();
                // An empty body needs no content type; a non-empty one must be declared as
                // application/json.
                if (body.Length > 0)
                {
                    string contentType = request.GetResponseHeader("Content-Type");
                    if (contentType == null || !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                        return Failure(MatchHttpFailure.Unavailable);
                }
                return new MatchHttpResponse((int)request.responseCode, body, MatchHttpFailure.None);
            }
            catch (Exception)
            {
                // An exception during cancellation, disposal or identity drift reports Canceled;
                // any other exception reports Unavailable.
                return Failure(cancellation.IsCancellationRequested || disposed || started != Generation ? MatchHttpFailure.Canceled : MatchHttpFailure.Unavailable);
            }
            finally
            {
                // On every path the encoded body is zeroed, the request disposed and busy
                // released, so the next send can start.
                if (upload != null) Array.Clear(upload, 0, upload.Length);
                request?.Dispose();
                activeRequest = null;
                busy = false;
            }
        }

        /// <summary>
        /// Repeated calls do nothing; the abort makes an awaiting SendAsync see disposed and return
        /// Canceled.
        /// </summary>
        public void Dispose()
        {
            CheckThread();
            if (disposed) return;
            disposed = true;
            generation++;                       // affirm invalidation of every issued generation
            observedAccount = null;
            activeRequest?.Abort();
        }

        /// <summary>
        /// Compares whether an account is present, not which one: swapping between two signed-in
        /// accounts bumps the generation only if the session version also changes. After disposal
        /// it stops updating, so the cleared account stays cleared.
        /// </summary>
        private void ObserveIdentity()
        {
            if (disposed)
                return;
            IdentityAccount account = identity.Account;
            long sessionVersion = identity.SessionVersion;
            bool changed = sessionVersion != observedSessionVersion ||
                account == null != (observedAccount == null);
            observedAccount = account;
            observedSessionVersion = sessionVersion;
            if (changed)
            {
                generation++;
                activeRequest?.Abort();
            }
        }

        private void CheckThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThread)
                throw new InvalidOperationException("Online HTTP operations require the Unity main thread.");
        }

        /// <summary>
        /// Failures carry status 0 and an empty body.
        /// </summary>
        private static MatchHttpResponse Failure(MatchHttpFailure failure)
        {
            return new MatchHttpResponse(0, string.Empty, failure);
        }

        // Bounded, copying download buffer. Data past the response cap is refused and reported as overflow.
        // Read the body on the Unity thread.
        private sealed class BoundedDownload : DownloadHandlerScript
        {
            /// <summary>
            /// Accumulates the body; the 4096-byte array handed to the base is the buffer Unity
            /// fills for each chunk.
            /// </summary>
            private readonly MemoryStream bytes = new MemoryStream();

            public bool Overflowed { get; private set; }

            public BoundedDownload()
                : base(new byte[4096])
            {
            }

            /// <summary>
            /// Returning false stops the download. A chunk that would push the total past 1 MiB is
            /// refused whole: 1048000 bytes held plus a 1000-byte chunk exceeds 1048576 and sets
            /// Overflowed.
            /// </summary>
            protected override bool ReceiveData(byte[] data, int length)
            {
                if (data == null || length < 0 || length > data.Length ||
                    bytes.Length + length > MaxResponseBytes)
                {
                    Overflowed = true;
                    return false;
                }
                bytes.Write(data, 0, length);
                return true;
            }

            public string ReadText()
            {
                // GetBuffer avoids a copy but its array can be longer than the data, so only
                // bytes.Length bytes are decoded.
                return new UTF8Encoding(false, true).GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
            }
        }
    }
}
