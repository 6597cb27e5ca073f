/*
 * Caches music cue clips loaded asynchronously, in static state shared by all callers. Get checks
 * a cue through FileNameFor and, on first sight, stores a Pending entry and starts a load via
 * LoadOverride or a UnityWebRequest. A load finishes either in the request's completion callback
 * or when a later Get finds the request done. Complete then moves the entry to Ready or Failed and
 * disposes the request. Each new Ready clip triggers Evict, which removes the least recently used
 * Ready clips over the limit. Reset drops every entry and restarts the use counter.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace QuariRen.Presentation
{
    /// <summary>Loads the looping music tracks (StreamingAssets/Music, mp3)
    /// into AudioClips. Only well-formed PeaceTime/Combat loop cue ids
    /// resolve to files; every other cue declines. Up to MaxCachedClips
    /// decoded clips are kept, the least recently used is evicted.</summary>
    public static class MusicStream
    {
        /// <summary>
        /// Only Ready entries that hold a clip count toward this limit.
        /// </summary>
        public const int MaxCachedClips = 3;
        /// <summary>
        /// Converted to a whole number of seconds (45) for the request timeout.
        /// </summary>
        public const float RequestTimeoutSeconds = 45f;

        private static readonly Dictionary<string, Entry> Entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Increases on every Get, stamping LastUse for eviction order.
        /// </summary>
        private static long useCounter;

        /// <summary>Test seam: when set, the loader uses this instead of
        /// UnityWebRequest.</summary>
        public static Func<string, AudioClip> LoadOverride;

        /// <summary>Maps a stream cue to its file, e.g.
        /// Music.PeaceTime.0 -> PeaceTime_0.mp3. Returns null for anything
        /// that is not a well-formed <Track>.<Index> loop cue.</summary>
        public static string FileNameFor(string cueId)
        {
            if (string.IsNullOrEmpty(cueId) || !cueId.StartsWith("Music.", StringComparison.Ordinal))
                return null;
            string rest = cueId.Substring("Music.".Length);
            // The last dot splits track from index. For "Music.Combat.12", rest is "Combat.12",
            // giving track "Combat" and index "12", which maps to "Combat_12.mp3". A dot at
            // position 0 or at the end returns null.
            int dot = rest.LastIndexOf('.');
            if (dot <= 0 || dot == rest.Length - 1)
                return null;
            string track = rest.Substring(0, dot);
            string index = rest.Substring(dot + 1);
            if (track != "PeaceTime" && track != "Combat")
                return null;
            // Only ASCII digits are accepted, and leading zeros are kept, so "01" and "1" map to
            // different files.
            for (int i = 0; i < index.Length; i++)
            {
                if (index[i] < '0' || index[i] > '9')
                    return null;
            }
            return track + "_" + index + ".mp3";
        }

        /// <summary>StreamingAssets URL for a music file (escaped, file://
        /// scheme where the platform URL carries none).</summary>
        public static string UrlFor(string fileName)
        {
            string url = Application.streamingAssetsPath.TrimEnd('/')
                + "/Music/" + System.Uri.EscapeDataString(fileName);
            if (!url.Contains("://"))
                url = "file://" + url;
            return url;
        }

        /// <summary>Cue state: Ready + clip, Pending (load started or in
        /// flight), or Failed (terminal). May adopt a finished download that
        /// no completion callback handled.</summary>
        public static MusicStreamState Get(string cueId, out AudioClip clip)
        {
            clip = null;
            string file = FileNameFor(cueId);
            if (file == null)
                return MusicStreamState.Failed;
            // The entry is stored before Begin so Begin's immediate Evict and its completion
            // callback can find it.
            if (!Entries.TryGetValue(cueId, out Entry e))
            {
                e = new Entry { State = MusicStreamState.Pending };
                Entries[cueId] = e;
                Begin(cueId, file, e);
            }
            else if (e.State == MusicStreamState.Pending
                     && e.Request != null && e.Request.isDone)
            {
                Complete(cueId, e);
            }
            else if (e.State == MusicStreamState.Ready && e.Clip == null)
            {
                // A clip destroyed elsewhere would otherwise be handed back
                // as Ready-with-null forever; reload it.
                e.State = MusicStreamState.Pending;
                Begin(cueId, file, e);
            }
            // LastUse is stamped on every call, Failed included. Failed is terminal here: no
            // branch restarts it.
            e.LastUse = ++useCounter;
            if (e.State == MusicStreamState.Ready)
                clip = e.Clip;
            return e.State;
        }

        /// <summary>
        /// Does not start a load; an unknown cue returns false.
        /// </summary>
        public static bool IsPending(string cueId)
        {
            return cueId != null && Entries.TryGetValue(cueId, out Entry e)
                && e.State == MusicStreamState.Pending;
        }

        public static bool IsFailed(string cueId)
        {
            return cueId != null && Entries.TryGetValue(cueId, out Entry e)
                && e.State == MusicStreamState.Failed;
        }

        /// <summary>Stops awaiting a cue and marks it failed.</summary>
        public static void MarkFailed(string cueId)
        {
            // Unknown cues are ignored. With Request cleared, a late callback reaching Complete
            // returns early.
            if (cueId != null && Entries.TryGetValue(cueId, out Entry e))
            {
                DisposeRequest(e);
                e.State = MusicStreamState.Failed;
            }
        }

        /// <summary>Drops every cached clip and load. Created clips are
        /// destroyed; LoadOverride clips belong to the test.</summary>
        public static void Reset()
        {
            // Clips are destroyed only while no LoadOverride is set at the time of the call.
            foreach (KeyValuePair<string, Entry> kv in Entries)
            {
                DisposeRequest(kv.Value);
                if (kv.Value.Clip != null && LoadOverride == null)
                    UnityEngine.Object.Destroy(kv.Value.Clip);
            }
            Entries.Clear();
            useCounter = 0;
        }

        /// <summary>
        /// The override path finishes at once: a clip means Ready, a null means Failed.
        /// </summary>
        private static void Begin(string cueId, string file, Entry e)
        {
            if (LoadOverride != null)
            {
                AudioClip overridden = LoadOverride(cueId);
                e.Clip = overridden;
                e.State = overridden != null ? MusicStreamState.Ready : MusicStreamState.Failed;
                if (overridden != null)
                    Evict(cueId);
                return;
            }
            try
            {
                UnityWebRequest request = UnityWebRequestMultimedia
                    .GetAudioClip(UrlFor(file), AudioType.MPEG);
                request.timeout = (int)RequestTimeoutSeconds;
                if (request.downloadHandler is DownloadHandlerAudioClip handler)
                {
                    // Not streamed: the whole file is loaded, and compressed = true asks for the
                    // clip to be kept compressed.
                    handler.streamAudio = false;
                    handler.compressed = true;
                }
                e.Request = request;
                request.SendWebRequest().completed += _ =>
                {
                    // The callback acts only if the cue still maps to this same entry, so
                    // callbacks for entries removed by Reset or Evict are ignored.
                    if (Entries.TryGetValue(cueId, out Entry current) && current == e)
                        Complete(cueId, e);
                };
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MusicStream] request failed for " + file + ": " + ex.Message);
                DisposeRequest(e);
                e.State = MusicStreamState.Failed;
            }
        }

        private static void Complete(string cueId, Entry e)
        {
            UnityWebRequest request = e.Request;
            // Returns early once the request is gone or the state has left Pending, so Complete
            // never runs twice.
            if (request == null || e.State != MusicStreamState.Pending)
                return;
            try
            {
                if (request.result == UnityWebRequest.Result.Success)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip != null)
                    {
                        clip.name = cueId;
                        e.Clip = clip;
                        e.State = MusicStreamState.Ready;
                        Evict(cueId);
                    }
                    else
                    {
                        e.State = MusicStreamState.Failed;
                    }
                }
                else
                {
                    Debug.LogWarning("[MusicStream] " + cueId + ": " + request.error);
                    e.State = MusicStreamState.Failed;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[MusicStream] decode failed for " + cueId + ": " + ex.Message);
                e.State = MusicStreamState.Failed;
            }
            finally
            {
                // The request is disposed on every outcome, success, failure or exception.
                DisposeRequest(e);
            }
        }

        /// <summary>
        /// Counts Ready clips, then removes the entry with the smallest LastUse, never the one
        /// named keep, until the count is within the limit. For example, with four Ready clips at
        /// LastUse 3, 5, 8 and keep at 9, the clip at 3 goes. The loop stops if no candidate
        /// remains.
        /// </summary>
        private static void Evict(string keep)
        {
            int ready = 0;
            foreach (KeyValuePair<string, Entry> kv in Entries)
            {
                if (kv.Value.State == MusicStreamState.Ready && kv.Value.Clip != null)
                    ready++;
            }
            while (ready > MaxCachedClips)
            {
                string oldest = null;
                long oldestUse = long.MaxValue;
                foreach (KeyValuePair<string, Entry> kv in Entries)
                {
                    if (kv.Key == keep || kv.Value.State != MusicStreamState.Ready || kv.Value.Clip == null)
                        continue;
                    if (kv.Value.LastUse < oldestUse)
                    {
                        oldestUse = kv.Value.LastUse;
                        oldest = kv.Key;
                    }
                }
                if (oldest == null)
                    break;
                Entry dead = Entries[oldest];
                // Under LoadOverride, clips are only dropped from the cache, not destroyed.
                if (LoadOverride == null)
                    UnityEngine.Object.Destroy(dead.Clip);
                Entries.Remove(oldest);
                ready--;
            }
        }

        private static void DisposeRequest(Entry e)
        {
            if (e.Request != null)
            {
                // Exceptions from Dispose are swallowed, and Request is cleared either way.
                try { e.Request.Dispose(); } catch { }
                e.Request = null;
            }
        }

        private sealed class Entry
        {
            public MusicStreamState State;
            public AudioClip Clip;
            public UnityWebRequest Request;
            public long LastUse;
        }
    }
}
