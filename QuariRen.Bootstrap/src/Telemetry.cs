/*
 * Collects small JSON event rows in a locked in-memory queue and posts them in batches to a
 * telemetry endpoint on the API origin. Rows come from Track, from SampleFrame (which folds frame
 * times into one fps row per window) and from the threaded Unity log hook (which reports each
 * distinct error site once and counts its repeats). Tick polls the single in-flight
 * UnityWebRequest, requeues a failed batch once, and calls Flush when the interval has passed or a
 * full batch is waiting. Flush first emits repeat-count rows, then drains up to 40 rows under a
 * byte cap and wraps them with session id, version and platform. Dispose unhooks the log handler
 * and disposes any in-flight request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace QuariRen.Bootstrap
{
    /// <summary>
    /// Anonymous opt-in telemetry: no device identifier, and a random session
    /// id per instance. Payload is bounded: batches are capped at 14KB and
    /// 40 events, with 200 events queued and 20 distinct error hashes.
    /// </summary>
    public sealed class Telemetry : IDisposable
    {
        /// <summary>
        /// Flush sets nextFlush to now plus this, so timed sends happen at most this often.
        /// </summary>
        public const double FlushIntervalSeconds = 30;
        /// <summary>
        /// Once reached, Enqueue evicts the oldest row and counts it in Dropped.
        /// </summary>
        public const int MaxQueuedEvents = 200;
        /// <summary>
        /// Rows per POST; Tick also flushes early once this many are pending.
        /// </summary>
        public const int MaxBatch = 40;
        /// <summary>
        /// Once this many hashes are known, errors with a new hash are ignored entirely.
        /// </summary>
        public const int MaxDistinctErrors = 20;
        /// <summary>
        /// SampleFrame emits an fps row once now minus the window start reaches this.
        /// </summary>
        public const double FpsSampleSeconds = 30;

        private readonly Uri endpoint;
        /// <summary>
        /// Locked on every access because Track can run on a log-callback thread.
        /// </summary>
        private readonly List<string> queue = new List<string>(64);
        /// <summary>
        /// Occurrences per error hash; entries are never removed, only reset to 1 after a repeat
        /// row.
        /// </summary>
        private readonly Dictionary<int, int> errorCounts = new Dictionary<int, int>();
        /// <summary>
        /// Deltas for the current fps window; frames past 4096 are not stored, but the window still
        /// closes on time.
        /// </summary>
        private readonly float[] frames = new float[4096];
        private int frameCount;
        /// <summary>
        /// -1 means no window is open; the next sampled frame opens one.
        /// </summary>
        private double fpsWindowStart = -1;
        /// <summary>
        /// Starts at 0, so the first Tick with any pending row flushes at once.
        /// </summary>
        private double nextFlush;
        /// <summary>
        /// At most one request is out at a time; Tick polls it and Flush refuses to start another.
        /// </summary>
        private UnityWebRequest inFlight;
        /// <summary>
        /// Kept with the request so its rows can be counted as Sent, requeued or dropped.
        /// </summary>
        private List<string> inFlightBatch;
        /// <summary>
        /// True after a batch has been requeued once; the next failure drops rows instead.
        /// </summary>
        private bool retriedOnce;
        private bool disposed;
        /// <summary>
        /// Lets Dispose unsubscribe only when the constructor actually subscribed.
        /// </summary>
        private bool logHooked;

        public bool Enabled { get; }
        public string SessionId { get; }
        /// <summary>
        /// Rows in batches that completed with Result.Success.
        /// </summary>
        public int Sent { get; private set; }
        /// <summary>
        /// Rows lost to queue overflow, a second failed send, or an exception while starting the
        /// request.
        /// </summary>
        public int Dropped { get; private set; }

        public Telemetry(Uri apiOrigin, bool enabled)
        {
            // A fresh 32-hex-digit GUID per instance, assigned even when disabled.
            SessionId = Guid.NewGuid().ToString("N");
            // Without an origin the instance is disabled, endpoint stays null and every public
            // method returns early.
            Enabled = enabled && apiOrigin != null;
            if (!Enabled)
            {
                return;
            }
            endpoint = new Uri(apiOrigin, "/v1/telemetry");
            // Threaded: the engine may call this from worker threads; a guard
            // flag in OnLog keeps our own exception logging from recursing.
            Application.logMessageReceivedThreaded += OnLog;
            logHooked = true;
        }

        /// <summary>The editor and the loopback development origin never send;
        /// a telemetry=0 query in the page URL opts out as well.</summary>
        public static bool ShouldEnable(bool developmentLoopback)
        {
            if (Application.isEditor || developmentLoopback)
            {
                return false;
            }
            // A plain substring match over the whole URL, case-insensitive; a null URL counts as
            // empty and leaves telemetry on.
            return (Application.absoluteURL ?? string.Empty)
                .IndexOf("telemetry=0", StringComparison.OrdinalIgnoreCase) < 0;
        }

        public void Track(string name, params object[] keyValues)
        {
            if (!Enabled || disposed || string.IsNullOrEmpty(name))
            {
                return;
            }
            // Builds a flat JSON object with the name under "e", e.g. Track("x", "n", 3) gives
            // {"e":"x","n":3}.
            var sb = new StringBuilder(128);
            sb.Append("{\"e\":");
            AppendString(sb, name, 32);
            if (keyValues != null)
            {
                // Reads key/value pairs; a trailing key with no value is ignored.
                for (var i = 0; i + 1 < keyValues.Length; i += 2)
                {
                    // Non-string or overlong keys skip their pair; AppendValue then rejects bad
                    // characters and null values.
                    if (keyValues[i] is string key && key.Length > 0 && key.Length <= 24)
                    {
                        AppendValue(sb, key, keyValues[i + 1]);
                    }
                }
            }
            sb.Append('}');
            Enqueue(sb.ToString());
        }

        private void Enqueue(string json)
        {
            lock (queue)
            {
                // Drop-oldest keeps the newest 200 rows.
                if (queue.Count >= MaxQueuedEvents)
                {
                    queue.RemoveAt(0);
                    Dropped++;
                }
                queue.Add(json);
            }
        }

        public void TrackSessionStart(string locale, string tier, bool touch)
        {
            // Integers go through the integer branch, the graphics API is passed as a string, and
            // every string value is capped at 120 characters.
            Track("session_start",
                "os", SystemInfo.operatingSystem,
                "device", SystemInfo.deviceModel,
                "gpu", SystemInfo.graphicsDeviceName,
                "gapi", SystemInfo.graphicsDeviceType.ToString(),
                "mem", SystemInfo.systemMemorySize,
                "gmem", SystemInfo.graphicsMemorySize,
                "cores", SystemInfo.processorCount,
                "sw", Screen.width,
                "sh", Screen.height,
                "lang", locale,
                "tier", tier,
                "touch", touch,
                "mobile", Application.isMobilePlatform);
        }

        /// <summary>Aggregated fps: one row a window instead of one per frame.
        /// Paused frames are not sampled.</summary>
        public void SampleFrame(double now, float unscaledDelta, string mode, string tier, bool paused)
        {
            if (!Enabled || disposed)
            {
                return;
            }
            // Zero, negative and over-2-second deltas are skipped like paused frames, so a long
            // stall never enters the window.
            if (paused || unscaledDelta <= 0f || unscaledDelta > 2f)
            {
                return;
            }
            if (fpsWindowStart < 0)
            {
                fpsWindowStart = now;
            }
            if (frameCount < frames.Length)
            {
                frames[frameCount++] = unscaledDelta;
            }
            // The window closes on the first sampled frame at least 30 s after it opened, and that
            // frame is included.
            if (now - fpsWindowStart < FpsSampleSeconds)
            {
                return;
            }
            // EmitFps also resets the window, so the next sampled frame starts a new one.
            EmitFps(now - fpsWindowStart, mode, tier);
        }

        public void ResetFpsWindow()
        {
            // Discards a partial window without emitting it.
            frameCount = 0;
            fpsWindowStart = -1;
        }

        private void EmitFps(double window, string mode, string tier)
        {
            var n = frameCount;
            // The reset comes before the size check, so a window with fewer than 10 frames is
            // discarded, not carried over.
            frameCount = 0;
            fpsWindowStart = -1;
            if (n < 10)
            {
                return;
            }
            var sorted = new float[n];
            Array.Copy(frames, sorted, n);
            Array.Sort(sorted);
            double sum = 0;
            for (var i = 0; i < n; i++)
            {
                sum += sorted[i];
            }
            // Average fps is frames over total seconds, e.g. 60 frames summing 1.2 s gives 50.0.
            var avg = n / sum;
            // The delta at the 95th percentile of sorted deltas, e.g. index 95 of 100; reported as
            // 1/delta, so a 40 ms frame gives a low5 of 25.
            var low5 = sorted[Mathf.Clamp((int)(n * 0.95f), 0, n - 1)];
            // The longest frame, reported in milliseconds.
            var max = sorted[n - 1];
            Track("fps",
                "avg", Math.Round(avg, 1),
                "low5", Math.Round(1.0 / Math.Max(1e-4, low5), 1),
                "maxms", Math.Round(max * 1000.0, 1),
                "frames", n,
                "win", Math.Round(window, 1),
                "mode", mode,
                "tier", tier);
        }

        private void OnLog(string condition, string stack, LogType type)
        {
            // Only errors, exceptions and asserts are reported; warnings and logs are ignored.
            if (type != LogType.Exception && type != LogType.Error && type != LogType.Assert)
            {
                return;
            }
            // The flag is per thread, so a log raised while this thread is inside the hook cannot
            // re-enter it; other threads still can.
            if (inLogCallback || disposed)
            {
                return;
            }
            // Messages starting with [Telemetry] are never reported.
            if (condition != null && condition.StartsWith("[Telemetry]", StringComparison.Ordinal))
            {
                return;
            }
            inLogCallback = true;
            try
            {
                var message = condition ?? string.Empty;
                var head = FirstLine(stack);
                // The first 160 characters of the message are combined with the first stack line,
                // so the same message from the same top frame shares one hash.
                var hash = StableHash(message.Length > 160 ? message.Substring(0, 160) : message)
                    * 31 + StableHash(head);
                bool first;
                lock (errorCounts)
                {
                    errorCounts.TryGetValue(hash, out var count);
                    // An unseen hash arriving after 20 are known is neither counted nor sent.
                    if (count == 0 && errorCounts.Count >= MaxDistinctErrors)
                    {
                        return;
                    }
                    errorCounts[hash] = count + 1;
                    first = count == 0;
                }
                // Only the first occurrence sends the message (capped at 400) and stack (capped at
                // 2000); later ones just raise the count, and Track runs outside the errorCounts
                // lock.
                if (first)
                {
                    Track("error",
                        "kind", type.ToString(),
                        "hash", hash.ToString("x8", CultureInfo.InvariantCulture),
                        "msg", message,
                        "stack", stack ?? string.Empty);
                }
            }
            catch
            {
                // Never let telemetry throw out of a log hook.
            }
            finally
            {
                // Cleared in finally so the flag resets even when tracking throws.
                inLogCallback = false;
            }
        }

        /// <summary>
        /// Each thread gets its own copy, starting false.
        /// </summary>
        [ThreadStatic]
        private static bool inLogCallback;

        /// <summary>One extra row per repeated hash (count only, no stack);
        /// called from Flush rather than from inside the log hook.</summary>
        private void EmitErrorRepeats()
        {
            lock (errorCounts)
            {
                // Iterates a copy of the keys because the loop writes back into the dictionary.
                foreach (var hash in new List<int>(errorCounts.Keys))
                {
                    var count = errorCounts[hash];
                    if (count > 1)
                    {
                        // E.g. a count of 4 yields repeat 3 and resets the entry to 1, so the next
                        // flush reports only new occurrences.
                        Track("error",
                            "hash", hash.ToString("x8", CultureInfo.InvariantCulture),
                            "repeat", count - 1);
                        errorCounts[hash] = 1;
                    }
                }
            }
        }

        public void Tick(double now)
        {
            if (!Enabled || disposed)
            {
                return;
            }
            // Returns while the request is still sending, so no new batch starts.
            if (inFlight != null)
            {
                if (!inFlight.isDone)
                {
                    return;
                }
                // Any other result, including an HTTP error status, counts as a failure.
                var ok = inFlight.result == UnityWebRequest.Result.Success;
                var batch = inFlightBatch;
                inFlight.Dispose();
                inFlight = null;
                inFlightBatch = null;
                if (ok)
                {
                    Sent += batch.Count;
                    retriedOnce = false;
                }
                else if (!retriedOnce)
                {
                    // One bounded retry on the next flush; a batch that fails
                    // twice is dropped.
                    retriedOnce = true;
                    lock (queue)
                    {
                        // Requeued at the front so these rows go out first next time.
                        queue.InsertRange(0, batch);
                    }
                    // Pushes the timed flush a full interval out; if MaxBatch rows are pending,
                    // the next Tick still flushes through the batch-size check.
                    nextFlush = now + FlushIntervalSeconds;
                    return;
                }
                else
                {
                    // A batch that fails a second time is counted as dropped and not requeued.
                    Dropped += batch.Count;
                    retriedOnce = false;
                }
            }
            int pending;
            lock (queue)
            {
                pending = queue.Count;
            }
            // E.g. with nextFlush at 30, five rows at now=10 wait, while 40 rows flush at once.
            if (pending == 0 || (now < nextFlush && pending < MaxBatch))
            {
                return;
            }
            Flush(now);
        }

        public void Flush(double now)
        {
            // Does nothing while a request is out, so direct callers cannot start a second one.
            if (!Enabled || disposed || inFlight != null)
            {
                return;
            }
            // The timer resets even when the queue turns out to be empty.
            nextFlush = now + FlushIntervalSeconds;
            // Repeat rows are queued before draining so they can ride in this batch.
            EmitErrorRepeats();
            var batch = new List<string>(MaxBatch);
            var size = 0;
            lock (queue)
            {
                while (queue.Count > 0 && batch.Count < MaxBatch)
                {
                    // Counts UTF-8 bytes plus one for the separating comma.
                    var eventSize = Encoding.UTF8.GetByteCount(queue[0]) + 1;
                    // Stops before 14336 bytes of rows, but the first row is always taken, so an
                    // oversize row still goes alone; the envelope is not counted.
                    if (batch.Count > 0 && size + eventSize > 14336)
                    {
                        break;
                    }
                    batch.Add(queue[0]);
                    queue.RemoveAt(0);
                    size += eventSize;
                }
            }
            if (batch.Count == 0)
            {
                return;
            }
            var sb = new StringBuilder(256 + size);
            // Envelope shape: {"s":session,"v":version,"p":platform,"events":[rows]}; the hex
            // session id needs no escaping.
            sb.Append("{\"s\":\"").Append(SessionId).Append("\",\"v\":");
            // Version and platform are reduced to safe tokens, falling back to alpha and unknown.
            AppendString(sb, Token(Application.version, "alpha"), 32);
            sb.Append(",\"p\":");
            AppendString(sb, Token(Application.platform.ToString(), "unknown"), 32);
            sb.Append(",\"events\":[");
            for (var i = 0; i < batch.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append(batch[i]);
            }
            sb.Append("]}");
            var body = Encoding.UTF8.GetBytes(sb.ToString());
            try
            {
                var request = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST);
                request.uploadHandler = new UploadHandlerRaw(body) { contentType = "application/json" };
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = 15;
                request.SetRequestHeader("Content-Type", "application/json");
                // Starts the asynchronous send; Tick later reads isDone and result.
                request.SendWebRequest();
                inFlight = request;
                inFlightBatch = batch;
            }
            catch (Exception)
            {
                // The rows are already out of the queue, so a throw here drops them rather than
                // requeuing.
                Dropped += batch.Count;
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // Set first so any later OnLog, Track or Tick returns at once.
            disposed = true;
            if (logHooked)
            {
                Application.logMessageReceivedThreaded -= OnLog;
            }
            if (inFlight != null)
            {
                // A batch that is cut off here is counted as neither Sent nor Dropped, and queued
                // rows are not flushed.
                inFlight.Dispose();
                inFlight = null;
            }
        }

        private static bool AppendValue(StringBuilder sb, string key, object value)
        {
            // Keys may hold only lowercase ASCII letters, digits and underscore; otherwise the
            // pair is skipped.
            for (var i = 0; i < key.Length; i++)
            {
                var c = key[i];
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_')
                {
                    return false;
                }
            }
            // A null value omits the key entirely.
            if (value == null)
            {
                return false;
            }
            switch (value)
            {
                case string s:
                    sb.Append(",\"").Append(key).Append("\":");
                    // Strings are capped by key: stack at 2000, msg at 400, anything else at 120.
                    AppendString(sb, s, key == "stack" ? 2000 : key == "msg" ? 400 : 120);
                    return true;
                case bool b:
                    sb.Append(",\"").Append(key).Append("\":").Append(b ? "true" : "false");
                    return true;
                case int _:
                case long _:
                case short _:
                case byte _:
                    // Integer types are widened to long; other integer types such as uint fall to
                    // the default branch and become quoted strings.
                    sb.Append(",\"").Append(key).Append("\":").Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
                    return true;
                case float _:
                case double _:
                case decimal _:
                    var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // NaN, infinity or a magnitude above 1e9 omits the key, since JSON numbers
                    // cannot hold the first two.
                    if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 1e9)
                    {
                        return false;
                    }
                    // Keeps up to three decimals, e.g. 12.34567 becomes 12.346.
                    sb.Append(",\"").Append(key).Append("\":").Append(d.ToString("0.###", CultureInfo.InvariantCulture));
                    return true;
                default:
                    sb.Append(",\"").Append(key).Append("\":");
                    // Any other type, such as an enum, is written as its quoted ToString, capped
                    // at 120.
                    AppendString(sb, value.ToString(), 120);
                    return true;
            }
        }

        public static void AppendString(StringBuilder sb, string s, int max)
        {
            sb.Append('"');
            // A null string writes ""; max counts UTF-16 units, not bytes.
            var len = Math.Min(s?.Length ?? 0, max);
            for (var i = 0; i < len; i++)
            {
                var c = s[i];
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        continue;
                    case '\\':
                        sb.Append("\\\\");
                        continue;
                    case '\n':
                        sb.Append("\\n");
                        continue;
                    case '\t':
                        sb.Append("\\t");
                        continue;
                    // These controls are dropped rather than escaped.
                    case '\r':
                    case '\b':
                    case '\f':
                        continue;
                }
                if (c < 0x20)
                {
                    continue;
                }
                // A cut that lands between a surrogate pair must not strand the
                // high half (a stack trace can stop mid-pair at its cap).
                if (char.IsHighSurrogate(c) && (i + 1 >= len || !char.IsLowSurrogate(s[i + 1])))
                {
                    continue;
                }
                sb.Append(c);
            }
            sb.Append('"');
        }

        private static string Token(string s, string fallback)
        {
            if (string.IsNullOrEmpty(s))
            {
                return fallback;
            }
            var sb = new StringBuilder(Math.Min(32, s.Length));
            foreach (var c in s)
            {
                if (sb.Length >= 32)
                {
                    break;
                }
                // Keeps ASCII letters, digits, dot, dash and underscore up to 32 characters, e.g.
                // "1.2 beta" becomes "1.2beta".
                if (c < 128 && (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_'))
                {
                    sb.Append(c);
                }
            }
            return sb.Length > 0 ? sb.ToString() : fallback;
        }

        private static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            // Returns the text before the first newline, or the whole string if there is none.
            var i = s.IndexOf('\n');
            return i < 0 ? s : s.Substring(0, i);
        }

        /// <summary>32-bit FNV-1a: a stable per-error-site id.</summary>
        private static int StableHash(string s)
        {
            unchecked
            {
                // FNV-1a offset basis and prime over UTF-16 code units; null hashes the same as an
                // empty string.
                var hash = (int)0x811c9dc5;
                if (s != null)
                {
                    foreach (var c in s)
                    {
                        hash = (hash ^ c) * 16777619;
                    }
                }
                return hash;
            }
        }
    }
}
