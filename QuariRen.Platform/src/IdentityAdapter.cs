/*
 * Client for an HTTPS account service that registers, signs in, refreshes, reads, recovers,
 * deletes and signs out an account, keeping the resulting tokens and deadlines in memory. Each
 * public call validates its input and then goes through Run. Run cancels any earlier request,
 * takes a new generation number, sends one size-bounded UnityWebRequest, and applies the reply
 * only if its generation is still current. Replies pass through a small strict JSON reader that
 * demands exact key sets, and a session is stored only after its token, account and expiry checks
 * succeed. Failures and cancellations reset the session through ClearSession and Fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using QuariRen.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace QuariRen.Platform
{
    /// <summary>
    /// Account snapshot built only from a checked reply. Refresh and /v1/me replies are tied to the
    /// current account by comparing AccountId, OwnerId and Generation.
    /// </summary>
    public sealed class IdentityAccount
    {

        public string AccountId { get; }
        public long OwnerId { get; }
        public string Username { get; }
        public long Generation { get; }

        internal IdentityAccount(string id, long owner, string name, long generation) { AccountId = id; OwnerId = owner; Username = name; Generation = generation; }
    }

    public sealed class IdentityAdapter : IDisposable
    {
        /// <summary>
        /// This caps both the bytes BoundedDownload will accept and the string length
        /// JsonObject.Parse will read.
        /// </summary>
        const int MaxResponseBytes = 16 * 1024;
        readonly Uri endpoint;
        readonly int mainThread;
        UnityWebRequest activeRequest;
        CancellationTokenSource activeCancellation;
        /// <summary>
        /// Incremented by Run and CancelCurrent. A Run that resumes after its await changes shared
        /// state only if its captured value still equals this field.
        /// </summary>
        long operationGeneration;
        bool disposed, busy;
        IdentityStatus status;
        IdentityAccount account;
        string access, refresh;
        string[] recoveryCodes;
        /// <summary>
        /// Both deadlines are in Now seconds from the monotonic Stopwatch, not wall-clock time.
        /// </summary>
        double accessDeadline, refreshDeadline;
        /// <summary>
        /// Bumped by every ClearSession and by each session that is not a refresh. A refresh keeps
        /// the value, so callers can tell a renewed token apart from a different session.
        /// </summary>
        long sessionVersion = 1;
        string safeError = string.Empty;

        public IdentityAdapter(Uri endpoint, bool allowDevelopmentLoopback = false)
        {
            // Only an absolute https origin with a root path and no user info, query or fragment
            // is accepted. Plain http is accepted only for loopback hosts when the development
            // flag is set.
            if (!AllowedEndpoint(endpoint, allowDevelopmentLoopback)) throw new ArgumentException("A trusted HTTPS origin is required.", "endpoint");
            this.endpoint = endpoint;
            // CheckThread compares against this id.
            mainThread = Thread.CurrentThread.ManagedThreadId;
            status = IdentityStatus.Guest;
        }

        public long SessionVersion { get { return sessionVersion; } }
        /// <summary>
        /// Once access expires this returns null, even though the account field is still set.
        /// </summary>
        public IdentityAccount Account { get { return IsAuthenticated ? account : null; } }
        /// <summary>
        /// Recomputed on each read against the monotonic clock, so it turns false by itself when
        /// the access deadline passes without any call.
        /// </summary>
        public bool IsAuthenticated { get { return !disposed && account != null && !string.IsNullOrEmpty(access) && Now < accessDeadline; } }
        public bool IsBusy { get { return busy; } }
        /// <summary>
        /// Precedence is Disposed first, then the stored status while busy, with no account, or
        /// while still authenticated. Otherwise the value is Expired; for example, an account whose
        /// access deadline has passed while idle reads as Expired, not Authenticated.
        /// </summary>
        public IdentityStatus Status { get { return disposed ? IdentityStatus.Disposed : busy || account == null || IsAuthenticated ? status : IdentityStatus.Expired; } }
        public string SafeError { get { return safeError; } }

        /// <summary>
        /// Registration expects 201 and a wrapped reply carrying recovery codes; login expects 200
        /// and a bare session.
        /// </summary>
        public Task<bool> RegisterAsync(string username, string password, CancellationToken cancellation = default(CancellationToken)) { return Credentials("/v1/accounts", true, username, password, cancellation); }
        public Task<bool> LoginAsync(string username, string password, CancellationToken cancellation = default(CancellationToken)) { return Credentials("/v1/sessions", false, username, password, cancellation); }

        Task<bool> Credentials(string path, bool registration, string username, string password, CancellationToken cancellation)
        {
            // InvalidInput cancels any request in flight and clears the session, so a rejected
            // form also signs the user out.
            if (!ValidUsername(username)) return InvalidInput("Username must be between 3 and 24 characters.");
            if (!ValidPassword(password)) return InvalidInput("Password must be at least 6 characters.");
            // The JSON body is assembled by hand; Quote escapes every value.
            return Run(path, "POST", "{\"username\":" + Quote(username) + ",\"password\":" + Quote(password) + "}", null, registration ? 201 : 200, registration ? Completion.Registration : Completion.Session, cancellation);
        }

        public Task<bool> RefreshAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // Refresh needs a well-formed refresh token before its own deadline; an expired access
            // token does not block it. Otherwise MissingSession ends the session with an error.
            if (!Ready() || !Token(refresh) || Now >= refreshDeadline) return MissingSession();
            return Run("/v1/sessions/refresh", "POST", "{\"refreshToken\":" + Quote(refresh) + "}", null, 200, Completion.Refresh, cancellation);
        }

        public Task<bool> MeAsync(CancellationToken cancellation = default(CancellationToken))
        {
            if (!Ready() || !IsAuthenticated) return MissingSession();
            // The access token goes only into the Authorization header, never into the URL or
            // body.
            return Run("/v1/me", "GET", null, access, 200, Completion.Account, cancellation);
        }

        public Task<bool> LogoutAsync(CancellationToken cancellation = default(CancellationToken))
        {
            if (!Ready()) return Task.FromResult(false);
            // Captured before ClearSession wipes the field, because the logout request still needs
            // it as the bearer.
            string current = access;
            CancelCurrent();
            ClearSession();
            // With no usable token there is nothing to revoke remotely, so signing out completes
            // locally and reports success.
            if (!Token(current)) { status = IdentityStatus.SignedOut; return Task.FromResult(true); }
            return Run("/v1/sessions/logout", "POST", null, current, 204, Completion.Logout, cancellation);
        }

        public Task<bool> RecoverAsync(string username, string recoveryCode, string newPassword, CancellationToken cancellation = default(CancellationToken))
        {
            if (!ValidUsername(username)) return InvalidInput("Username must be between 3 and 24 characters.");
            // Recovery codes must have the same 43-character token shape as session tokens.
            if (!Token(recoveryCode)) return InvalidInput("Invalid recovery code format.");
            if (!ValidPassword(newPassword)) return InvalidInput("Password must be at least 6 characters.");
            return Run("/v1/recovery/redeem", "POST", "{\"username\":" + Quote(username) + ",\"recoveryCode\":" + Quote(recoveryCode) + ",\"newPassword\":" + Quote(newPassword) + "}", null, 204, Completion.Recovery, cancellation);
        }

        public Task<bool> DeleteAsync(string password, CancellationToken cancellation = default(CancellationToken))
        {
            if (!ValidPassword(password)) return InvalidInput("Password must be at least 6 characters.");
            if (!Ready() || !IsAuthenticated) return MissingSession();
            // The target uid is deliberately omitted. The API self-services
            // only the currently authenticated, non-expired owner of access.
            return Run("/v1/account/delete", "POST", "{\"password\":" + Quote(password) + "}", access, 204, Completion.Delete, cancellation);
        }

        /// <summary>
        /// Returns an unsent request that the caller owns and must dispose. It gets a 10 second
        /// timeout and follows no redirects.
        /// </summary>
        public UnityWebRequest CreateAuthorizedRequest(string relativePath, string method)
        {
            CheckThread();
            // The route is checked before the session, so an unlisted path throws
            // ArgumentException even when signed out.
            if (!AllowedMatchRoute(relativePath, method)) throw new ArgumentException("Unsupported authenticated route.");
            // This is refused while busy, because Run may be replacing or clearing the access
            // token.
            if (!IsAuthenticated || busy) throw new InvalidOperationException("A current authenticated session is required.");
            UnityWebRequest request = new UnityWebRequest(new Uri(endpoint, relativePath).AbsoluteUri, method) { redirectLimit = 0, timeout = 10 };
            request.SetRequestHeader("Authorization", "Bearer " + access);
            return request;
        }

        static bool AllowedMatchRoute(string path, string method)
        {
            // The three GET routes that contain a query are matched exactly, before the general
            // filter below rejects '?'.
            if ((path == "/v1/leaderboard?page=1" || path == "/v1/leaderboard?page=2" ||
                 path == "/v1/profile") && method == "GET") return true;
            // Every other path must be at most 64 characters and contain none of these characters,
            // and must then equal one of the fixed routes for its method.
            if (path == null || path.Length > 64 || path.IndexOfAny(new char[] { '?', '#', '\\', '%' }) >= 0) return false;
            if (method == "GET") return path == "/v1/matches/room";
            if (method != "POST") return false;
            return path == "/v1/matches/rooms" || path == "/v1/matches/rooms/join" ||
                path == "/v1/matches/room/ready" || path == "/v1/matches/room/start" ||
                path == "/v1/matches/room/ticket" || path == "/v1/matches/room/leave";
        }

        public string[] TakeRecoveryCodes()
        {
            CheckThread();
            // The stored array itself is returned and the field is dropped, so a later
            // ClearSession no longer wipes it and the caller now owns it. A second call returns an
            // empty array.
            string[] copy = recoveryCodes ?? Array.Empty<string>();
            recoveryCodes = null;
            return copy;
        }

        public void Cancel()
        {
            CheckThread();
            if (disposed) return;
            // The aborted Run finds its generation stale and leaves this Canceled state untouched.
            CancelCurrent(); ClearSession(); busy = false; safeError = string.Empty; status = IdentityStatus.Canceled;
        }

        public void Dispose()
        {
            CheckThread();
            if (disposed) return;
            // After this, Ready is false, so every later operation returns false without touching
            // state.
            CancelCurrent(); ClearSession(); busy = false; safeError = string.Empty; disposed = true; status = IdentityStatus.Disposed;
        }

        async Task<bool> Run(string path, string method, string json, string bearer, long expectedStatus, Completion completion, CancellationToken cancellation)
        {
            CheckThread();
            if (!Ready()) return false;
            // CancelCurrent already bumps the generation; the increment below gives this call its
            // own distinct value.
            CancelCurrent();
            long generation = ++operationGeneration;
            CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            activeCancellation = linked; busy = true; status = IdentityStatus.Working; safeError = string.Empty;
            // Only a refresh must return the same account, so it is captured before anything can
            // clear it.
            IdentityAccount expectedAccount = path == "/v1/sessions/refresh" ? account : null;
            // Credential, logout and recovery calls drop the old session before sending. Account,
            // Delete and Refresh keep it until their reply arrives.
            if (completion != Completion.Account && completion != Completion.Delete && completion != Completion.Refresh) ClearSession();

            UnityWebRequest request = null;
            BoundedDownload download = null;
            byte[] upload = null;
            try
            {
                // The caller's token may already be cancelled before anything is allocated.
                if (linked.IsCancellationRequested) throw new OperationCanceledException();
                download = new BoundedDownload(MaxResponseBytes);
                request = new UnityWebRequest(new Uri(endpoint, path).AbsoluteUri, method, download, null) { redirectLimit = 0, timeout = 10 };
                if (json != null)
                {
                    upload = Encoding.UTF8.GetBytes(json);
                    // A body over 4096 bytes raises FormatException, which the generic catch
                    // reports as an unverifiable response.
                    if (upload.Length > 4096) throw new FormatException();
                    request.uploadHandler = new UploadHandlerRaw(upload);
                    request.SetRequestHeader("Content-Type", "application/json");
                    // These lines drop references to plaintext as soon as they have been copied
                    // into the request.
                    json = null;
                }
                if (bearer != null) request.SetRequestHeader("Authorization", "Bearer " + bearer);
                bearer = null; // still referenced by the header object until Dispose below.
                request.SetRequestHeader("Accept", "application/json");
                activeRequest = request;

                var operation = request.SendWebRequest();
                // The loop polls completion, yielding between checks. A cancellation seen while
                // waiting aborts the request.
                while (!operation.isDone)
                {
                    if (linked.IsCancellationRequested) { request.Abort(); throw new OperationCanceledException(); }
                    await Task.Yield();
                }
                // While awaiting, a newer call, Cancel or Dispose may have run. A stale generation
                // is treated as cancellation, and the catch then leaves state to the newer owner.
                if (linked.IsCancellationRequested || generation != operationGeneration || disposed) throw new OperationCanceledException();
                // An overflowed body, an unexpected status or a transport failure all become a
                // fixed message chosen by status code; for example, 409 gives the unavailable-name
                // text.
                if (download.Overflowed || request.responseCode != expectedStatus || request.result != UnityWebRequest.Result.Success)
                { Fail(SafeFailure(request.responseCode)); return false; }

                string body = download.ReadText();
                // A 204 reply has no JSON to check. Its body must instead be empty, which is
                // enforced in the last branch below.
                if (expectedStatus != 204)
                {
                    string content = request.GetResponseHeader("Content-Type");
                    if (content == null || !content.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) throw new FormatException();
                }
                if (completion == Completion.Registration || completion == Completion.Session || completion == Completion.Refresh)
                {
                    ApplySession(body, completion == Completion.Registration, expectedAccount);
                }
                else if (completion == Completion.Account)
                {
                    JsonObject value = JsonObject.Parse(body);
                    IdentityAccount updated = ParseAccount(value);
                    // The refreshed profile must describe the same account, owner and generation;
                    // among the checked fields only the username may differ.
                    if (account == null || updated.AccountId != account.AccountId || updated.OwnerId != account.OwnerId || updated.Generation != account.Generation)
                        throw new FormatException();
                    account = updated; status = IdentityStatus.Authenticated;
                }
                else
                {
                    // Logout, Recovery and Delete succeed only with an empty body.
                    if (body.Length != 0) throw new FormatException();
                    ClearSession();
                    status = completion == Completion.Logout ? IdentityStatus.SignedOut : completion == Completion.Delete ? IdentityStatus.Deleted : IdentityStatus.Recovered;
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // Only the current generation resets state; a superseded run returns false
                // silently.
                if (generation == operationGeneration && !disposed) { ClearSession(); status = IdentityStatus.Canceled; safeError = string.Empty; }
                return false;
            }
            catch (Exception)
            {
                // Every parse, format or size error ends up as this one generic message.
                if (generation == operationGeneration && !disposed) Fail("The account service response could not be verified.");
                return false;
            }
            finally
            {
                // The encoded password bytes are zeroed whether the request succeeded or not.
                if (upload != null) Array.Clear(upload, 0, upload.Length);
                if (request != null) request.Dispose(); // also disposes its DownloadHandler and UploadHandler.
                if (download != null) download.Clear();
                linked.Dispose();
                // The guard keeps a superseded run from clearing the busy flag and request of the
                // newer run that replaced it.
                if (generation == operationGeneration) { activeRequest = null; activeCancellation = null; busy = false; }
            }
        }

        enum Completion { Registration, Session, Refresh, Account, Logout, Recovery, Delete }

        /// <summary>
        /// Stores a session only after every field has been validated, so any FormatException
        /// leaves the earlier cleared state in place.
        /// </summary>
        void ApplySession(string response, bool registration, IdentityAccount expectedAccount)
        {
            JsonObject wrapper = JsonObject.Parse(response);
            string[] codes = null;
            JsonObject value = wrapper;
            if (registration)
            {
                // Recovery material is accepted only as a one-use container.
                wrapper.Exact("session", "recoveryCodes");
                value = wrapper.Object("session");
                codes = wrapper.StringArray("recoveryCodes", 4);
                // All four codes must be distinct, and each must have the token shape.
                if (new HashSet<string>(codes, StringComparer.Ordinal).Count != 4) throw new FormatException();
                foreach (string code in codes) if (!Token(code)) throw new FormatException();
            }
            // The session object must contain exactly these five keys, no more and no fewer.
            value.Exact("account", "accessToken", "refreshToken", "accessExpiresAt", "refreshExpiresAt");
            IdentityAccount parsedAccount = ParseAccount(value.Object("account"));
            if (expectedAccount != null && (parsedAccount.AccountId != expectedAccount.AccountId || parsedAccount.OwnerId != expectedAccount.OwnerId || parsedAccount.Generation != expectedAccount.Generation))
                throw new FormatException();
            string newAccess = value.String("accessToken"), newRefresh = value.String("refreshToken");
            // Both tokens must be well-formed and must differ from each other.
            if (!Token(newAccess) || !Token(newRefresh) || newAccess == newRefresh) throw new FormatException();
            DateTimeOffset accessExpiry = Expiry(value.String("accessExpiresAt")), refreshExpiry = Expiry(value.String("refreshExpiresAt"));
            // Remaining lifetimes are measured on the wall clock, once, and then moved onto the
            // monotonic clock below.
            double accessSeconds = (accessExpiry - DateTimeOffset.UtcNow).TotalSeconds, refreshSeconds = (refreshExpiry - DateTimeOffset.UtcNow).TotalSeconds;
            // Access must expire within (0, 905] seconds and refresh within (0, 604805] seconds,
            // and refresh may not expire before access.
            if (accessSeconds <= 0 || accessSeconds > 905 || refreshSeconds <= 0 || refreshSeconds > 604805 || refreshExpiry < accessExpiry) throw new FormatException();
            // A refresh keeps sessionVersion; a new login or registration bumps it again after the
            // ClearSession done in Run.
            if (expectedAccount == null) sessionVersion++;
            account = parsedAccount; access = newAccess; refresh = newRefresh;
            // Math.Min trims the 5-second allowance; for example, 903 seconds left gives a
            // deadline of Now + 900.
            accessDeadline = Now + Math.Min(15 * 60, accessSeconds);
            refreshDeadline = Now + Math.Min(7 * 24 * 60 * 60, refreshSeconds);
            // The codes stay null except after registration; TakeRecoveryCodes hands them out.
            recoveryCodes = codes; status = IdentityStatus.Authenticated;
        }

        static IdentityAccount ParseAccount(JsonObject value)
        {
            // The account object must contain exactly these four keys.
            value.Exact("accountId", "ownerId", "username", "generation");
            string id = value.String("accountId"), username = value.String("username");
            long owner = value.Integer("ownerId"), generation = value.Integer("generation");
            // The id and numeric fields go through the CoreLimits checks, and the username must
            // follow the same rule as user input.
            if (!CoreLimits.MatchUid(id) || !CoreLimits.PositiveId(owner) || !CoreLimits.PositiveId(generation) || !ValidUsername(username))
                throw new FormatException();
            return new IdentityAccount(id, owner, username, generation);
        }

        static DateTimeOffset Expiry(string value)
        {
            // Seconds are required. An optional fraction of up to seven digits is allowed,
            // followed by either a numeric offset or a literal Z.
            string[] exact = { "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" };
            DateTimeOffset parsed;
            // The AssumeUniversal style plus the zero-offset check reject any non-UTC offset, such
            // as +01:00.
            if (value.Length > 40 || !DateTimeOffset.TryParseExact(value, exact, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed) || parsed.Offset != TimeSpan.Zero)
                throw new FormatException();
            return parsed;
        }

        /// <summary>
        /// Reports a validation error synchronously; the returned task is already completed with
        /// false.
        /// </summary>
        Task<bool> InvalidInput(string reason = null)
        {
            CheckThread();
            if (!Ready()) return Task.FromResult(false);
            CancelCurrent(); Fail(reason ?? "Use a 3-24 character username and a minimum 6 character password.");
            return Task.FromResult(false);
        }

        Task<bool> MissingSession()
        {
            CheckThread();
            // Once disposed, this returns false without changing any state.
            if (Ready()) { CancelCurrent(); Fail("Sign in again to continue."); }
            return Task.FromResult(false);
        }

        bool Ready() { return !disposed; }

        void Fail(string error)
        {
            // This also clears busy at once, ahead of Run's finally block, so Status reports Error
            // right away.
            ClearSession(); status = IdentityStatus.Error; safeError = error; busy = false;
        }

        void CancelCurrent()
        {
            // The generation is bumped even when nothing is active, so any Run still awaiting sees
            // itself as stale.
            operationGeneration++;
            if (activeCancellation != null) activeCancellation.Cancel();
            if (activeRequest != null) activeRequest.Abort();
            activeCancellation = null; activeRequest = null;
        }

        void ClearSession()
        {
            sessionVersion++;
            account = null; access = refresh = null; accessDeadline = refreshDeadline = 0;
            // The slots of the code array are wiped before it is dropped.
            if (recoveryCodes != null) Array.Clear(recoveryCodes, 0, recoveryCodes.Length);
            recoveryCodes = null;
        }

        void CheckThread() { if (Thread.CurrentThread.ManagedThreadId != mainThread) throw new InvalidOperationException("Identity operations require the Unity main thread."); }
        /// <summary>
        /// Monotonic seconds since an arbitrary start, unaffected by changes to the wall clock.
        /// </summary>
        static double Now { get { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; } }

        /// <summary>
        /// Maps status codes to fixed messages; any code other than these four gets the generic
        /// text.
        /// </summary>
        static string SafeFailure(long code)
        {
            if (code == 401) return "Sign-in failed. Check your credentials or sign in again.";
            if (code == 409) return "That account name is unavailable.";
            if (code == 429) return "Too many requests. Try again shortly.";
            if (code == 503) return "The account service is unavailable or the private pilot is full.";
            return "The account request did not complete.";
        }

        static bool AllowedEndpoint(Uri uri, bool development)
        {
            if (uri == null || !uri.IsAbsoluteUri || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/" || uri.Port <= 0) return false;
            if (uri.Scheme == "https") return true;
            if (!development || uri.Scheme != "http") return false;
            // DnsSafeHost may carry brackets around an IPv6 address. Either the name localhost or
            // a loopback address such as ::1 passes.
            string host = uri.DnsSafeHost.Trim('[', ']');
            IPAddress address;
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address));
        }

        static bool ValidUsername(string value)
        {
            // Usernames are 3–24 characters of ASCII letters, digits or '_', the names a room reply admits.
            if (value == null || value.Length < 3 || value.Length > 24) return false;
            // Ascii admits only letters and digits, so '_' needs its own check here.
            foreach (char c in value) if (!Ascii(c) && c != '_') return false;
            return true;
        }

        static bool ValidPassword(string value)
        {
            // Passwords are 6–128 UTF-16 units and at most 512 UTF-8 bytes. For example, two
            // letters, one emoji and two more letters make six units and pass.
            if (value == null || value.Length < 6 || value.Length > 128 || Encoding.UTF8.GetByteCount(value) > 512) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsControl(c)) return false;
                // A high surrogate must be followed by a low one, which is then skipped; a lone
                // low surrogate fails.
                if (char.IsHighSurrogate(c)) { if (++i >= value.Length || !char.IsLowSurrogate(value[i])) return false; }
                else if (char.IsLowSurrogate(c)) return false;
            }
            return true;
        }

        static bool Ascii(char c) { return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9'; }
        /// <summary>
        /// A token is exactly 43 characters drawn from letters, digits, '-' and '_'.
        /// </summary>
        static bool Token(string value) { if (value == null || value.Length != 43) return false; foreach (char c in value) if (!Ascii(c) && c != '-' && c != '_') return false; return true; }

        static string Quote(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') builder.Append('\\').Append(c);
                else if (c < 32 || c > 126) builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else builder.Append(c);
            }
            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Collects the body into a MemoryStream and refuses any chunk that would push the total
        /// past the limit. Run reads the Overflowed flag to reject such replies.
        /// </summary>
        sealed class BoundedDownload : DownloadHandlerScript
        {
            readonly int limit;
            public bool Overflowed { get; private set; }
            readonly MemoryStream stream = new MemoryStream();
            public BoundedDownload(int limit) : base(new byte[1024]) { this.limit = limit; }
            protected override bool ReceiveData(byte[] data, int length)
            {
                // Capacity is checked on the 1 KiB Unity callback before copy.
                if (data == null || length < 0 || stream.Length + length > limit) { Overflowed = true; return false; }
                stream.Write(data, 0, length);
                return true;
            }
            /// <summary>
            /// The strict decoder throws on invalid UTF-8, and Run's catch reports that as an
            /// unverifiable reply.
            /// </summary>
            public string ReadText() { return new UTF8Encoding(false, true).GetString(stream.GetBuffer(), 0, (int)stream.Length); }
            protected override void CompleteContent() { }
            /// <summary>
            /// Run calls this after disposing the request; it zeroes the received bytes before
            /// releasing the stream.
            /// </summary>
            public void Clear() { Array.Clear(stream.GetBuffer(), 0, (int)stream.Length); stream.Dispose(); }
        }

        /// <summary>
        /// Holds parsed members whose values are strings, longs, nested JsonObjects or string
        /// arrays. Each accessor throws FormatException when a key is missing or has the wrong kind
        /// of value.
        /// </summary>
        sealed class JsonObject
        {
            readonly Dictionary<string, object> values;
            JsonObject(Dictionary<string, object> values) { this.values = values; }

            public void Exact(params string[] names)
            {
                // The count check together with the presence checks means the object contains
                // exactly these keys; the parser has already rejected duplicate keys.
                if (values.Count != names.Length) throw new FormatException();
                foreach (string name in names) if (!values.ContainsKey(name)) throw new FormatException();
            }

            public string String(string name) { object value; string text; if (!values.TryGetValue(name, out value) || (text = value as string) == null) throw new FormatException(); return text; }
            public long Integer(string name) { object value; if (!values.TryGetValue(name, out value) || !(value is long)) throw new FormatException(); return (long)value; }
            public JsonObject Object(string name) { object value; JsonObject nested; if (!values.TryGetValue(name, out value) || (nested = value as JsonObject) == null) throw new FormatException(); return nested; }
            public string[] StringArray(string name, int count)
            {
                object value; string[] values;
                if (!this.values.TryGetValue(name, out value) || (values = value as string[]) == null || values.Length != count) throw new FormatException();
                return values;
            }

            public static JsonObject Parse(string json)
            {
                // The length is measured in characters, so it is a second bound on top of the byte
                // limit in BoundedDownload.
                if (json == null || json.Length > MaxResponseBytes) throw new FormatException();
                Reader reader = new Reader(json);
                // Exactly one top-level object is allowed, followed only by whitespace.
                JsonObject result = reader.Object(0); reader.Space();
                if (!reader.End) throw new FormatException();
                return result;
            }

            sealed class Reader
            {
                readonly string text;
                int index;
                public Reader(string text) { this.text = text; }
                public bool End { get { return index == text.Length; } }
                public void Space() { while (index < text.Length && (text[index] == ' ' || text[index] == '\n' || text[index] == '\r' || text[index] == '\t')) index++; }
                bool Eat(char c) { Space(); if (index < text.Length && text[index] == c) { index++; return true; } return false; }
                void Require(char c) { if (!Eat(c)) throw new FormatException(); }

                public JsonObject Object(int depth)
                {
                    // The top level is depth 0, so at most five levels of object nesting are read.
                    if (depth > 4) throw new FormatException();
                    Require('{');
                    Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.Ordinal);
                    if (Eat('}')) return new JsonObject(map);
                    do
                    {
                        string name = String();
                        // A key may be at most 32 characters, an object may have at most eight
                        // members, and duplicate keys are rejected.
                        if (name.Length > 32 || map.Count >= 8 || map.ContainsKey(name)) throw new FormatException();
                        Require(':'); Space();
                        if (index >= text.Length) throw new FormatException();
                        object value;
                        if (text[index] == '{') value = Object(depth + 1);
                        else if (text[index] == '"') value = String();
                        else if (text[index] == '[')
                        {
                            Require('[');
                            List<string> values = new List<string>();
                            // Arrays may hold only strings, and at most four of them.
                            if (!Eat(']')) { do { if (values.Count >= 4) throw new FormatException(); values.Add(String()); } while (Eat(',')); Require(']'); }
                            value = values.ToArray();
                        }
                        else
                        {
                            int start = index;
                            while (index < text.Length && text[index] >= '0' && text[index] <= '9') index++;
                            int length = index - start;
                            long number;
                            // Only unsigned integers without fraction or exponent are accepted,
                            // with 1–16 digits and no leading zero; "0" passes and "007" fails.
                            // Sixteen digits always fit in a long.
                            if (length < 1 || length > 16 || (length > 1 && text[start] == '0') || !long.TryParse(text.Substring(start, length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number)) throw new FormatException();
                            value = number;
                        }
                        map.Add(name, value);
                    } while (Eat(','));
                    Require('}');
                    return new JsonObject(map);
                }

                /// <summary>
                /// Decodes a quoted string. It rejects raw control characters, unknown escapes and
                /// a missing closing quote, and limits the decoded result to 256 characters.
                /// </summary>
                string String()
                {
                    Require('"');
                    StringBuilder builder = new StringBuilder();
                    bool quotedValue = false;
                    while (index < text.Length)
                    {
                        char c = text[index++];
                        if (c == '"') { quotedValue = true; break; }
                        if (c == '\\')
                        {
                            if (index >= text.Length) throw new FormatException();
                            c = text[index++];
                            if (c == '"' || c == '\\' || c == '/') builder.Append(c);
                            else if (c == 'b') builder.Append('\b');
                            else if (c == 'f') builder.Append('\f');
                            else if (c == 'n') builder.Append('\n');
                            else if (c == 'r') builder.Append('\r');
                            else if (c == 't') builder.Append('\t');
                            else if (c == 'u')
                            {
                                ushort escaped;
                                if (index + 4 > text.Length || !ushort.TryParse(text.Substring(index, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out escaped)) throw new FormatException();
                                builder.Append((char)escaped); index += 4;
                            }
                            else throw new FormatException();
                        }
                        else if (c < 32) throw new FormatException();
                        else builder.Append(c);
                        // The length cap is checked after each character, so an oversized string
                        // fails as soon as it passes 256.
                        if (builder.Length > 256) throw new FormatException();
                    }
                    if (!quotedValue) throw new FormatException();
                    return builder.ToString();
                }
            }
        }
    }
}
