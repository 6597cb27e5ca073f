/*
 * Plays game audio for one scene object. It builds pooled 2D and 3D AudioSources, plus two
 * crossfading music sources and two ambient sources. It resolves cue ids from AudioCatalog to
 * clips through faction voice resources, serialized slots or the Resolver delegate, and plays them
 * within cooldown, distance, budget and slot limits. Present turns each new ViewProjection's
 * combat and ability readouts into cues, binding to the view's MatchStamp and resetting match
 * state when it changes. Tick is the only place the audio clock and server-time estimate advance,
 * and it also retries deferred cues, fires scheduled impacts, moves ducking and fades, and
 * rewrites live volumes.
 */
using QuariRen.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace QuariRen.Presentation;

/// <summary>
/// An instance owns every source it creates as children of one root object. After Dispose each
/// public entry point returns without effect, and Initialize will not run again.
/// </summary>
public sealed class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Inspector list pairing cue ids with clip arrays. RebuildClipIndex maps each non-empty CueId
    /// to its list position, and a later entry with the same CueId replaces an earlier one in that
    /// index.
    /// </summary>
    [SerializeField]
    private List<AudioClipSlot> clipSlots = new List<AudioClipSlot>();

    /// <summary>
    /// Fallback clip source, called with a cue id and a variant number once faction voice resources
    /// and serialized slots have produced nothing.
    /// </summary>
    public AudioClipResolver Resolver { get; set; }

    /// <summary>
    /// Starts on PeaceTime track 1. PlayTrackInternal updates mode and index before it knows
    /// whether the track's clip can be found.
    /// </summary>
    public string CurrentMusicMode { get; private set; } = "PeaceTime";
    public int CurrentTrackIndex { get; private set; } = 1;
    public string CurrentTrackTitle { get; private set; } = string.Empty;
    /// <summary>
    /// Written on every unavailable hit, including repeats that RecordUnavailable does not log
    /// again.
    /// </summary>
    public string LastUnavailableCueId { get; private set; } = string.Empty;

    public bool IsInitialized { get; private set; }
    public bool IsDisposed { get; private set; }

    [SerializeField]
    private AudioMixer mixer;
    [SerializeField]
    private AudioMixerGroup masterGroup;
    [SerializeField]
    private AudioMixerGroup musicGroup;
    [SerializeField]
    private AudioMixerGroup voiceGroup;
    [SerializeField]
    private AudioMixerGroup sfxGroup;
    [SerializeField]
    private AudioMixerGroup ambientGroup;
    [SerializeField]
    private AudioMixerGroup uiGroup;
    /// <summary>
    /// Mixer parameters are used only when this is on and the mixer and all six groups are
    /// assigned; otherwise each source carries its group gain in its own volume.
    /// </summary>
    [SerializeField]
    private bool useMixerVolumeParameters = false;

    public bool MixerAssigned => mixer != null;
    /// <summary>
    /// True only after the latest UpdateMixerParametersState set every group's parameter. The
    /// volume formulas branch on it so group gain is applied exactly once, either in the mixer or
    /// on the source.
    /// </summary>
    public bool MixerVolumesActive { get; private set; } = false;

    public Vector3 ListenerPosition => listenerPosition;

    /// <summary>
    /// Caps the deferred-cue list and also sizes the scheduled impact table and the recent-ability
    /// ring, whose head wraps with a mask of 31 that depends on this being 32.
    /// </summary>
    public const int MaxPendingGameplayCues = 32;
    /// <summary>
    /// Seconds a deferred cue may wait for its clip, checked on both the audio clock and the wall
    /// clock.
    /// </summary>
    public const float PendingGameplayCueLifetime = 2.0f;

    private GameObject poolRoot;

    /// <summary>
    /// The two music sources alternate. The active one fades in while the other, held as the fading
    /// source, fades out, so a track change is a crossfade rather than a cut.
    /// </summary>
    private AudioSource musicSourceA;
    private AudioSource musicSourceB;
    private AudioSource musicActiveSource;
    private AudioSource musicFadingSource;

    /// <summary>
    /// Same alternating pair as music, used for looping ambience with 2-second fades.
    /// </summary>
    private AudioSource ambientSourceA;
    private AudioSource ambientSourceB;
    private AudioSource ambientActiveSource;
    private AudioSource ambientFadingSource;

    /// <summary>
    /// Indexed by the integer value of AudioGroup, which every accessor bounds to 0..5. Initialize
    /// sets all volumes to 1 and clears all mutes.
    /// </summary>
    private readonly float[] userVolumes = new float[6];
    private readonly bool[] mutedGroups = new bool[6];

    private readonly Dictionary<string, int> slotIndex = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly HashSet<string> unavailableCues = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Audio clock time of the last accepted PlayCue per cue id. Only cues whose definition has a
    /// positive Cooldown get an entry, and ResetMatchLifecycle clears the table.
    /// </summary>
    private readonly Dictionary<string, float> cooldownTimestamps = new Dictionary<string, float>(64, StringComparer.Ordinal);
    /// <summary>
    /// Rolloff curves keyed by the max distance rounded to an integer, holding at most 16 entries.
    /// </summary>
    private readonly Dictionary<int, AnimationCurve> rolloffCurveCache = new Dictionary<int, AnimationCurve>(16);

    /// <summary>
    /// Kept beside each pooled source. Eviction compares its priority and start time, and
    /// ApplyActiveSourceVolumes recomputes a playing cue's volume from its stored CueVolume, group
    /// and Heavy flag.
    /// </summary>
    private struct AudioPoolSlot
    {
        public AudioSource Source;
        /// <summary>
        /// Audio clock time after which the slot counts as free even if its source is still
        /// playing: 3 seconds after start for 2D, 2.5 for 3D.
        /// </summary>
        public float BusyUntil;
        public float StartTime;
        public AudioPriority Priority;
        public AudioGroup Group;
        public float CueVolume;
        public bool Heavy;
    }

    private readonly AudioPoolSlot[] pool2D = new AudioPoolSlot[8];
    private readonly AudioPoolSlot[] pool3D = new AudioPoolSlot[16];

    /// <summary>
    /// A cue whose clip was found but not ready. It keeps the resolved clip so the retry plays the
    /// same variant, and records the match binding so a retry after a match change is dropped.
    /// </summary>
    private sealed class PendingGameplayCue
    {
        internal AudioCueDefinition Definition;
        internal AudioClip Clip;
        internal Vector3 Position;
        internal bool Positional;
        internal bool Bound;
        internal MatchStamp Stamp;
        /// <summary>
        /// Deadline on the audio clock, which only moves when Tick runs.
        /// </summary>
        internal float ExpiresAt;
        /// <summary>
        /// Deadline in Stopwatch seconds, so real time also bounds the wait.
        /// </summary>
        internal double WallExpiresAt;
    }

    private readonly List<PendingGameplayCue> pendingGameplayCues = new List<PendingGameplayCue>(MaxPendingGameplayCues);
    public int PendingGameplayCueCount => pendingGameplayCues.Count;
    public long DeferredGameplayCues { get; private set; }
    public long ExpiredGameplayCues { get; private set; }

    /// <summary>
    /// A delayed 3D cue timed against estimated server time. Tick plays it once serverNow reaches
    /// ImpactAt, or drops it when the bound match stamp has changed.
    /// </summary>
    private struct ScheduledImpact
    {
        public bool Active;
        public string CueId;
        public Vector3 Position;
        public double ImpactAt;
        public MatchStamp Stamp;
    }

    private readonly ScheduledImpact[] scheduledImpacts = new ScheduledImpact[MaxPendingGameplayCues];
    /// <summary>
    /// Gain multipliers moved by Tick. Music and ambience dip while voice cues hold the duck, and
    /// SFX dips after a heavy cue; ambientDuckRatio is the level ambience ducks toward.
    /// </summary>
    private float musicDuckFactor = 1f;
    private float ambientDuckFactor = 1f;
    private float ambientDuckRatio = 1f;
    private float sfxDuckFactor = 1f;
    /// <summary>
    /// Ring of the last 32 AbilityReadout references already handled, so an ability list presented
    /// on many frames plays each entry once.
    /// </summary>
    private readonly AbilityReadout[] recentAbilities = new AbilityReadout[MaxPendingGameplayCues];

    /// <summary>
    /// Music loudness is the track's catalog Volume times this fade level in 0..1. The fading side
    /// keeps the previous track's values so it fades out at its own level.
    /// </summary>
    private float musicActiveFadeVolume = 1f;
    private float currentTrackDefVolume = 0.5f;
    private float fadingTrackDefVolume = 0.5f;

    private float ambientActiveFadeVolume = 1f;
    private float currentAmbienceDefVolume = 0.2f;
    private float fadingAmbienceDefVolume = 0.2f;
    /// <summary>
    /// Ambience loudness is catalog Volume × this SetAmbience multiplier × the fade level; the
    /// fading copies keep the outgoing loop's values.
    /// </summary>
    private float currentAmbienceMultiplier = 1f;
    private float fadingAmbienceMultiplier = 1f;

    public bool MusicStopped { get; private set; }
    /// <summary>
    /// A track still waiting on MusicStream counts as audible, so this is true during the loading
    /// window as well as during playback.
    /// </summary>
    public bool IsMusicAudible =>
        !MusicStopped &&
        (musicLoading || (musicActiveSource != null && musicActiveSource.isPlaying));

    /// <summary>
    /// Diagnostic counters. They are never reset, not even by ResetMatchLifecycle.
    /// </summary>
    public long PlayedCount { get; private set; }
    public long UnavailableCount { get; private set; }
    public long UnknownCueCount { get; private set; }
    public long CooldownSuppressed { get; private set; }
    public long CulledByDistance { get; private set; }
    public long BudgetSuppressed { get; private set; }
    public long EvictedCount { get; private set; }
    public long RefusedNoSlot { get; private set; }
    public long DroppedScheduled { get; private set; }
    public long IgnoredReadouts { get; private set; }
    /// <summary>
    /// Setting this pins the faction and stops Present from inferring it. A non-null
    /// OwnFactionResolver that returns normally still takes precedence on read.
    /// </summary>
    public QuariRen.Core.Faction OwnFaction
    {
        get => EffectiveOwnFaction;
        set
        {
            ownFaction = value;
            hasExplicitOwnFaction = true;
        }
    }

    public Func<QuariRen.Core.Faction> OwnFactionResolver { get; set; }

    internal void SetInferredOwnFaction(QuariRen.Core.Faction faction)
    {
        inferredOwnFaction = faction;
    }

    private QuariRen.Core.Faction EffectiveOwnFaction
    {
        get
        {
            // Resolution order: the resolver delegate, with any exception swallowed and treated as
            // no answer; then an explicitly set faction; then the one inferred by Present or given
            // to SetInferredOwnFaction.
            var resolver = OwnFactionResolver;
            if (resolver != null)
            {
                try { return resolver(); }
                catch { }
            }
            return hasExplicitOwnFaction ? ownFaction : inferredOwnFaction;
        }
    }

    private QuariRen.Core.Faction ownFaction;
    private bool hasExplicitOwnFaction;
    private QuariRen.Core.Faction inferredOwnFaction;

    /// <summary>
    /// Counts only sources that are both playing and inside their BusyUntil window, the same test
    /// the slot search uses to treat a slot as taken.
    /// </summary>
    public int Active2D
    {
        get
        {
            if (!IsInitialized || IsDisposed) return 0;
            int count = 0;
            for (int i = 0; i < 8; i++)
            {
                if (pool2D[i].Source != null && pool2D[i].Source.isPlaying && audioClock < pool2D[i].BusyUntil)
                    count++;
            }
            return count;
        }
    }

    public int Active3D
    {
        get
        {
            if (!IsInitialized || IsDisposed) return 0;
            int count = 0;
            for (int i = 0; i < 16; i++)
            {
                if (pool3D[i].Source != null && pool3D[i].Source.isPlaying && audioClock < pool3D[i].BusyUntil)
                    count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Initialize is idempotent, so public methods that also call it work even before Awake has
    /// run.
    /// </summary>
    private void Awake()
    {
        Initialize();
    }

    private void OnDestroy()
    {
        Dispose();
    }

    public void Initialize()
    {
        // Makes a second call a no-op and keeps a disposed instance from rebuilding sources.
        if (IsInitialized || IsDisposed) return;

        for (int i = 0; i < 6; i++)
        {
            userVolumes[i] = 1f;
            mutedGroups[i] = false;
        }

        RebuildClipIndex();

        // Every created source hangs under this root so Dispose can remove them all with one
        // destroy call.
        poolRoot = new GameObject("AudioPoolRoot");
        poolRoot.transform.SetParent(transform, false);

        for (int i = 0; i < 8; i++)
        {
            GameObject go = new GameObject("Pool2D_" + i);
            go.transform.SetParent(poolRoot.transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Doppler is off on every managed source. 2D pool sources get their mixer group only
            // when a cue is assigned to them.
            src.dopplerLevel = 0f;
            src.spatialBlend = 0f;
            pool2D[i].Source = src;
        }

        // One shared curve for the default 140-unit range; Play3DInternal reassigns range and
        // curve for each cue it plays.
        AnimationCurve distanceCurve = GetOrCreateRolloffCurve(140f);

        for (int i = 0; i < 16; i++)
        {
            GameObject go = new GameObject("Pool3D_" + i);
            go.transform.SetParent(poolRoot.transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.dopplerLevel = 0f;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Custom;
            // Inside 15 units the custom curve is sampled by AudioMath.InverseTaperedGain with
            // this same minimum.
            src.minDistance = 15f;
            src.maxDistance = 140f;
            src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, distanceCurve);
            pool3D[i].Source = src;
        }

        GameObject goMusicA = new GameObject("MusicSourceA");
        goMusicA.transform.SetParent(poolRoot.transform, false);
        musicSourceA = goMusicA.AddComponent<AudioSource>();
        musicSourceA.playOnAwake = false;
        musicSourceA.dopplerLevel = 0f;
        musicSourceA.spatialBlend = 0f;
        musicSourceA.outputAudioMixerGroup = musicGroup;

        GameObject goMusicB = new GameObject("MusicSourceB");
        goMusicB.transform.SetParent(poolRoot.transform, false);
        musicSourceB = goMusicB.AddComponent<AudioSource>();
        musicSourceB.playOnAwake = false;
        musicSourceB.dopplerLevel = 0f;
        musicSourceB.spatialBlend = 0f;
        musicSourceB.outputAudioMixerGroup = musicGroup;

        // Music starts on source A; the first PlayTrackInternal moves playback to B and makes A
        // the fading source.
        musicActiveSource = musicSourceA;

        GameObject goAmbientA = new GameObject("AmbientSourceA");
        goAmbientA.transform.SetParent(poolRoot.transform, false);
        ambientSourceA = goAmbientA.AddComponent<AudioSource>();
        ambientSourceA.playOnAwake = false;
        ambientSourceA.dopplerLevel = 0f;
        ambientSourceA.spatialBlend = 0f;
        ambientSourceA.outputAudioMixerGroup = ambientGroup;

        GameObject goAmbientB = new GameObject("AmbientSourceB");
        goAmbientB.transform.SetParent(poolRoot.transform, false);
        ambientSourceB = goAmbientB.AddComponent<AudioSource>();
        ambientSourceB.playOnAwake = false;
        ambientSourceB.dopplerLevel = 0f;
        ambientSourceB.spatialBlend = 0f;
        ambientSourceB.outputAudioMixerGroup = ambientGroup;

        ambientActiveSource = ambientSourceA;

        // Runs here so MixerVolumesActive is correct before any source is given a volume.
        UpdateMixerParametersState();

        // Pre-fills the default track's title and volume without starting playback.
        if (AudioCatalog.TryGet(GetMusicTrackId(CurrentMusicMode, CurrentTrackIndex), out AudioCueDefinition initialTrackDef))
        {
            CurrentTrackTitle = initialTrackDef.Title;
            currentTrackDefVolume = initialTrackDef.Volume;
        }

        IsInitialized = true;
    }

    /// <summary>
    /// Call again after editing clipSlots at runtime, because ResolveClip and ResolveProvenance
    /// read only this index. Null slots and empty ids are skipped.
    /// </summary>
    public void RebuildClipIndex()
    {
        if (IsDisposed) return;
        slotIndex.Clear();
        if (clipSlots == null) return;
        for (int i = 0; i < clipSlots.Count; i++)
        {
            AudioClipSlot s = clipSlots[i];
            if (s != null && !string.IsNullOrEmpty(s.CueId))
                slotIndex[s.CueId] = i;
        }
    }

    /// <summary>
    /// Moves the bound transform 1.5 units above the stored listener position, but only when
    /// SetListenerPosition has already been called; otherwise the transform is left where it is.
    /// </summary>
    public void BindWorldListener(Transform listener)
    {
        worldListener = listener;
        if (worldListener != null && hasExplicitListener)
        {
            worldListener.position = listenerPosition + Vector3.up * 1.5f;
        }
    }
    /// <summary>
    /// Prepares a caller-owned looping source for a Motor-section cue and leaves it silent at
    /// volume 0, for SetLoopVolume to raise. Returns false for unknown, non-Motor or unavailable
    /// cues, or when the clip is not ready.
    /// </summary>
    public bool ConfigureLoopSource(AudioSource source, string cueId)
    {
        if (IsDisposed || source == null) return false;
        if (!AudioCatalog.TryGet(cueId, out AudioCueDefinition def)) return false;
        if (def.Section != AudioCueSection.Motor) return false;

        Initialize();
        AudioClip clip = ResolveClip(def, out _);
        if (clip == null)
        {
            RecordUnavailable(cueId);
            return false;
        }
        if (!ClipReady(clip))
        {
            RequestClipData(clip);
            return false;
        }

        source.Stop();
        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        source.dopplerLevel = 0f;
        // Unity source priority runs from 0, most important, to 256. At 200 these loops give way
        // to more important sources when voices run short.
        source.priority = 200;
        source.spatialBlend = 1f;
        source.pitch = def.Pitch;
        source.outputAudioMixerGroup = GetMixerGroup(def.Group);
        source.rolloffMode = AudioRolloffMode.Custom;
        source.minDistance = 15f;
        source.maxDistance = def.Range;
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, GetOrCreateRolloffCurve(def.Range));
        source.volume = 0f;
        return true;
    }

    /// <summary>
    /// Volume is def.Volume times the activity level passed through AudioMath.Clamp01Finite, and
    /// also times the group gain when the mixer is not applying it. For example, Volume 0.8 at
    /// activity 0.5 gives 0.4 before group gain.
    /// </summary>
    public void SetLoopVolume(AudioSource source, string cueId, float activity)
    {
        if (IsDisposed || source == null) return;
        if (!AudioCatalog.TryGet(cueId, out AudioCueDefinition def)) return;
        float raw = def.Volume * AudioMath.Clamp01Finite(activity, 0f);
        source.volume = MixerVolumesActive ? raw : raw * EffectiveGroupGain(def.Group);
    }

    /// <summary>
    /// Non-finite coordinates are ignored. Once a valid position is stored it replaces Camera.main
    /// as the listener for distance culling, and nothing resets that.
    /// </summary>
    public void SetListenerPosition(Vector3 position)
    {
        if (IsDisposed) return;
        if (float.IsNaN(position.x) || float.IsInfinity(position.x) ||
            float.IsNaN(position.y) || float.IsInfinity(position.y) ||
            float.IsNaN(position.z) || float.IsInfinity(position.z)) return;
        listenerPosition = position;
        hasExplicitListener = true;
        if (worldListener != null)
        {
            worldListener.position = position + Vector3.up * 1.5f;
        }
    }

    /// <summary>
    /// The uint cast rejects negative enum values as well as 6 and up. The volume is clamped into
    /// 0..1, then mixer parameters and every playing source's volume are rewritten at once rather
    /// than on the next Tick.
    /// </summary>
    public bool SetGroupVolume(AudioGroup group, float volume01)
    {
        if (IsDisposed || (uint)group >= 6u ||
            !QuariRen.Core.CoreLimits.Finite(volume01)) return false;
        Initialize();
        userVolumes[(int)group] = Mathf.Clamp01(volume01);
        UpdateMixerParametersState();
        ApplyActiveSourceVolumes();
        return true;
    }

    /// <summary>
    /// Returns the user setting alone, without the catalog default, mute or ducking.
    /// </summary>
    public float GetGroupVolume(AudioGroup group)
    {
        if (IsDisposed || (uint)group >= 6u) return 0.0f;
        return userVolumes[(int)group];
    }

    public void SetGroupMuted(AudioGroup group, bool muted)
    {
        if (IsDisposed || (uint)group >= 6u) return;
        Initialize();
        mutedGroups[(int)group] = muted;
        UpdateMixerParametersState();
        ApplyActiveSourceVolumes();
    }

    public bool IsGroupMuted(AudioGroup group)
    {
        if (IsDisposed || (uint)group >= 6u) return false;
        return mutedGroups[(int)group];
    }

    /// <summary>
    /// Integer form for settings: 250 becomes 0.25. Values outside 0..1000 are refused rather than
    /// clamped.
    /// </summary>
    public bool SetGroupVolumePerMille(AudioGroup group, int perMille)
    {
        if (IsDisposed || (uint)group >= 6u || perMille < 0 || perMille > 1000)
            return false;
        return SetGroupVolume(group, perMille / 1000f);
    }

    /// <summary>
    /// Sets the level ambience ducks toward while voice plays; Tick moves to it gradually through
    /// MoveTowards.
    /// </summary>
    public void SetAmbientDuckRatio(float ratio01)
    {
        if (IsDisposed) return;
        ambientDuckRatio = AudioMath.Clamp01Finite(ratio01, 1f);
    }

    /// <summary>
    /// Heavy SFX cues are the ones that start the SFX duck, so they multiply their own volume by
    /// the inverse duck factor to stay near full level. At sfxDuckFactor 0.6 the multiplier is
    /// about 1.667, and callers clamp the product to 1. Factors at or below 1e-4 get no
    /// compensation, avoiding a huge multiplier.
    /// </summary>
    private float HeavyCompensation(AudioGroup group, bool heavy)
    {
        if (!heavy || group != AudioGroup.Sfx || !(sfxDuckFactor > 1e-4f)) return 1f;
        return 1f / sfxDuckFactor;
    }

    /// <summary>
    /// Gain a source applies itself when mixer parameters are not in use. It is master gain
    /// (catalog default × user volume, or 0 when muted) times the group's own gain, times the duck
    /// factor for Music, Ambient or Sfx. With master 1 × 0.8 and Sfx 1 × 0.5 during a 0.6 duck, the
    /// result is 0.8 × 0.5 × 0.6 = 0.24.
    /// </summary>
    public float EffectiveGroupGain(AudioGroup group)
    {
        if (IsDisposed || (uint)group >= 6u) return 0.0f;
        float masterGain = mutedGroups[(int)AudioGroup.Master] ? 0.0f
            : AudioCatalog.DefaultGroupVolume(AudioGroup.Master) * userVolumes[(int)AudioGroup.Master];
        if (group == AudioGroup.Master) return masterGain;
        float own = mutedGroups[(int)group] ? 0.0f
            : AudioCatalog.DefaultGroupVolume(group) * userVolumes[(int)group];
        float result = masterGain * own;
        if (group == AudioGroup.Music) result *= musicDuckFactor;
        else if (group == AudioGroup.Ambient) result *= ambientDuckFactor;
        else if (group == AudioGroup.Sfx) result *= sfxDuckFactor;
        return result;
    }

    /// <summary>
    /// Public entry for named cues; unknown ids only increment UnknownCueCount. A position is used
    /// only for cues not marked Is2D, and a 3D cue given no position plays flat through the 2D
    /// pool.
    /// </summary>
    public bool PlayCue(string cueId, Vector3? position = null)
    {
        if (string.IsNullOrEmpty(cueId) || IsDisposed) return false;
        Initialize();

        if (!AudioCatalog.TryGet(cueId, out AudioCueDefinition def))
        {
            UnknownCueCount++;
            return false;
        }

        // The timestamp is written before the play is attempted. A cue later refused for a missing
        // clip, a full pool or the budget still starts its cooldown.
        if (def.Cooldown > 0f)
        {
            if (cooldownTimestamps.TryGetValue(cueId, out float last))
            {
                if (audioClock < last + def.Cooldown)
                {
                    CooldownSuppressed++;
                    return false;
                }
            }
            cooldownTimestamps[cueId] = audioClock;
        }

        return def.Is2D || !position.HasValue
            ? Play2DInternal(def)
            : Play3DInternal(def, position.Value);
    }

    /// <summary>
    /// retainedClip lets a deferred cue replay the exact clip it resolved first. allowDefer false
    /// keeps such a retry from queuing itself again.
    /// </summary>
    private bool Play2DInternal(
        AudioCueDefinition def,
        AudioClip retainedClip = null,
        bool allowDefer = true)
    {
        AudioClip clip = retainedClip != null ? retainedClip : ResolveClip(def, out _);
        if (clip == null)
        {
            RecordUnavailable(def.Id);
            return false;
        }
        // Deferral returns false, so callers see the cue as not played now even when it was
        // queued.
        if (!ClipReady(clip))
        {
            return DeferGameplayCue(def, clip, false, Vector3.zero, allowDefer);
        }

        // Round-robin search from the slot after the last one handed out, spreading consecutive
        // cues across sources. A slot counts as free once its source stops or its BusyUntil
        // passes, so a new cue can take over a clip that outlasts the busy window.
        int freeIdx = -1;
        for (int i = 0; i < 8; i++)
        {
            int candidate = (next2DIndex + i) % 8;
            if (!pool2D[candidate].Source.isPlaying || audioClock >= pool2D[candidate].BusyUntil)
            {
                freeIdx = candidate;
                next2DIndex = (candidate + 1) % 8;
                break;
            }
        }

        // With no free slot, only slots whose priority value is at most the new cue's are
        // candidates. The lowest value wins, and ties go to the earliest StartTime. If every slot
        // has a higher value, the cue is refused and counted.
        if (freeIdx < 0)
        {
            int evictIdx = -1;
            AudioPriority lowestPrio = (AudioPriority)3;
            float oldestStart = float.MaxValue;

            for (int i = 0; i < 8; i++)
            {
                if (pool2D[i].Priority <= def.Priority)
                {
                    if (pool2D[i].Priority < lowestPrio || (pool2D[i].Priority == lowestPrio && pool2D[i].StartTime < oldestStart))
                    {
                        lowestPrio = pool2D[i].Priority;
                        oldestStart = pool2D[i].StartTime;
                        evictIdx = i;
                    }
                }
            }

            if (evictIdx >= 0)
            {
                freeIdx = evictIdx;
                pool2D[freeIdx].Source.Stop();
                EvictedCount++;
            }
            else
            {
                RefusedNoSlot++;
                return false;
            }
        }

        // Each jitter draw advances the shared RNG, so jittered SFX change which variants and
        // combat tracks later draws select.
        float jitteredPitch = ComputeCuePitch(def);
        float resolvedCueVolume = ComputeCueVolume(def);
        AudioSource src = pool2D[freeIdx].Source;
        src.spatialBlend = 0f;
        src.outputAudioMixerGroup = GetMixerGroup(def.Group);
        src.clip = clip;
        src.pitch = jitteredPitch;
        // Group gain is folded in only without mixer parameters. The stored CueVolume excludes it,
        // so ApplyActiveSourceVolumes can redo the product when settings or ducks change.
        src.volume = Mathf.Clamp01(
            (MixerVolumesActive ? resolvedCueVolume : resolvedCueVolume * EffectiveGroupGain(def.Group)) *
            HeavyCompensation(def.Group, def.Heavy));
        src.Play();

        // A fixed 3-second busy window regardless of clip length.
        pool2D[freeIdx].BusyUntil = audioClock + 3f;
        pool2D[freeIdx].StartTime = audioClock;
        pool2D[freeIdx].Priority = def.Priority;
        pool2D[freeIdx].Group = def.Group;
        pool2D[freeIdx].CueVolume = resolvedCueVolume;
        pool2D[freeIdx].Heavy = def.Heavy;

        // A voice cue holds the music and ambience duck for 2.2 seconds of audio clock. Max keeps
        // a longer hold that is already running.
        if (def.Group == AudioGroup.Voice)
        {
            duckHoldUntil = Mathf.Max(duckHoldUntil, audioClock + 2.2f);
        }
        // A heavy cue holds the SFX duck for 1.2 seconds.
        if (def.Heavy)
        {
            sfxDuckHoldUntil = Mathf.Max(sfxDuckHoldUntil, audioClock + 1.2f);
        }

        PlayedCount++;
        return true;
    }

    /// <summary>
    /// Used by Present, TryHazardCue and Tick for cue ids chosen in code. Unlike PlayCue it applies
    /// no cooldown.
    /// </summary>
    private bool Play3DInternal(string cueId, Vector3 position)
    {
        if (string.IsNullOrEmpty(cueId) || IsDisposed) return false;
        Initialize();

        if (!AudioCatalog.TryGet(cueId, out AudioCueDefinition def))
        {
            UnknownCueCount++;
            return false;
        }

        return Play3DInternal(def, position);
    }

    private bool Play3DInternal(
        AudioCueDefinition def,
        Vector3 position,
        AudioClip retainedClip = null,
        bool allowDefer = true)
    {
        // Non-finite positions are dropped and counted with IgnoredReadouts.
        if (float.IsNaN(position.x) || float.IsInfinity(position.x) ||
            float.IsNaN(position.y) || float.IsInfinity(position.y) ||
            float.IsNaN(position.z) || float.IsInfinity(position.z))
        {
            IgnoredReadouts++;
            return false;
        }

        // When there is neither an explicit listener nor Camera.main, distance culling is skipped.
        Vector3 listener = GetListenerPosition(out bool listenerAvailable);
        // Compares squared distances against 140² = 19600, so the cull radius stays 140 even for
        // cues whose Range is larger.
        if (listenerAvailable && (position - listener).sqrMagnitude > (140f * 140f))
        {
            CulledByDistance++;
            return false;
        }

        // Allows at most 8 3D plays per 0.2 seconds of audio clock. The window restarts on the
        // first call at least 0.2 seconds after it opened: opened at 1.00, a call at 1.21 starts a
        // fresh window. Only successful plays count toward it.
        if (audioClock - budgetWindowStart >= 0.2f)
        {
            budgetWindowStart = audioClock;
            budgetPlaysInWindow = 0;
        }
        if (budgetPlaysInWindow >= 8)
        {
            BudgetSuppressed++;
            return false;
        }

        AudioClip clip = retainedClip != null ? retainedClip : ResolveClip(def, out _);
        if (clip == null)
        {
            RecordUnavailable(def.Id);
            return false;
        }
        if (!ClipReady(clip))
        {
            return DeferGameplayCue(def, clip, true, position, allowDefer);
        }

        int freeIdx = -1;
        for (int i = 0; i < 16; i++)
        {
            int candidate = (next3DIndex + i) % 16;
            if (!pool3D[candidate].Source.isPlaying || audioClock >= pool3D[candidate].BusyUntil)
            {
                freeIdx = candidate;
                next3DIndex = (candidate + 1) % 16;
                break;
            }
        }

        if (freeIdx < 0)
        {
            int evictIdx = -1;
            AudioPriority lowestPrio = (AudioPriority)3;
            float oldestStart = float.MaxValue;

            for (int i = 0; i < 16; i++)
            {
                if (pool3D[i].Priority <= def.Priority)
                {
                    if (pool3D[i].Priority < lowestPrio || (pool3D[i].Priority == lowestPrio && pool3D[i].StartTime < oldestStart))
                    {
                        lowestPrio = pool3D[i].Priority;
                        oldestStart = pool3D[i].StartTime;
                        evictIdx = i;
                    }
                }
            }

            if (evictIdx >= 0)
            {
                freeIdx = evictIdx;
                pool3D[freeIdx].Source.Stop();
                EvictedCount++;
            }
            else
            {
                RefusedNoSlot++;
                return false;
            }
        }

        // A Range of zero or less falls back to the 140-unit default.
        float maxDistance = def.Range > 0f ? def.Range : 140f;
        float jitteredPitch = ComputeCuePitch(def);
        float resolvedCueVolume = ComputeCueVolume(def);
        AudioSource src = pool3D[freeIdx].Source;
        src.transform.position = position;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Custom;
        src.minDistance = 15f;
        src.maxDistance = maxDistance;
        // Curves are fetched per play because Range varies between cues; the cache keeps this from
        // rebuilding keyframes each time.
        src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, GetOrCreateRolloffCurve(maxDistance));
        src.outputAudioMixerGroup = GetMixerGroup(def.Group);
        src.clip = clip;
        src.pitch = jitteredPitch;
        src.volume = Mathf.Clamp01(
            (MixerVolumesActive ? resolvedCueVolume : resolvedCueVolume * EffectiveGroupGain(def.Group)) *
            HeavyCompensation(def.Group, def.Heavy));
        src.Play();

        // The 3D busy window is 2.5 seconds.
        pool3D[freeIdx].BusyUntil = audioClock + 2.5f;
        pool3D[freeIdx].StartTime = audioClock;
        pool3D[freeIdx].Priority = def.Priority;
        pool3D[freeIdx].Group = def.Group;
        pool3D[freeIdx].CueVolume = resolvedCueVolume;
        pool3D[freeIdx].Heavy = def.Heavy;

        if (def.Group == AudioGroup.Voice)
        {
            duckHoldUntil = Mathf.Max(duckHoldUntil, audioClock + 2.2f);
        }
        if (def.Heavy)
        {
            sfxDuckHoldUntil = Mathf.Max(sfxDuckHoldUntil, audioClock + 1.2f);
        }

        // Counted only here, so culled, deferred and refused cues don't use up the window.
        budgetPlaysInWindow++;
        PlayedCount++;
        return true;
    }

    /// <summary>
    /// Precedence is the position from SetListenerPosition, then the main camera, then none.
    /// </summary>
    private Vector3 GetListenerPosition(out bool available)
    {
        if (hasExplicitListener)
        {
            available = true;
            return listenerPosition;
        }
        Camera cam = Camera.main;
        if (cam != null)
        {
            available = true;
            return cam.transform.position;
        }
        available = false;
        return Vector3.zero;
    }

    /// <summary>
    /// Builds 21 keys at times 0, 0.05 … 1, the fraction of maxDistance that Unity's CustomRolloff
    /// curve uses, with gain from AudioMath.InverseTaperedGain at the matching distance. For 140,
    /// key 10 sits at t 0.5, distance 70.
    /// </summary>
    private AnimationCurve GetOrCreateRolloffCurve(float maxDistance)
    {
        int rounded = Mathf.RoundToInt(maxDistance);
        if (rolloffCurveCache.TryGetValue(rounded, out AnimationCurve curve))
            return curve;

        Keyframe[] keys = new Keyframe[21];
        for (int i = 0; i <= 20; i++)
        {
            float t = i / 20f;
            float r = t * maxDistance;
            float gain = AudioMath.InverseTaperedGain(r, 15f, maxDistance);
            keys[i] = new Keyframe(t, gain);
        }

        curve = new AnimationCurve(keys);
        // Keyed by the rounded distance, so 139.6 and 140.4 share whichever curve was built first.
        // Once 16 distances are stored, new curves are built on every call and not kept.
        if (rolloffCurveCache.Count < 16) rolloffCurveCache[rounded] = curve;
        return curve;
    }

    private static void RequestClipData(AudioClip clip)
    {
    }

    /// <summary>
    /// Queues a play whose clip exists but isn't ready; a Failed load is recorded as unavailable
    /// instead. It always returns false so the caller reports no play, and the entry captures the
    /// current binding for RetryGameplayCues.
    /// </summary>
    private bool DeferGameplayCue(
        AudioCueDefinition def,
        AudioClip clip,
        bool positional,
        Vector3 position,
        bool allowDefer)
    {
        if (!allowDefer || clip == null) return false;
        if (clip.loadState == AudioDataLoadState.Failed)
        {
            RecordUnavailable(def.Id);
            return false;
        }
        RequestClipData(clip);
        // A full queue is counted under BudgetSuppressed.
        if (pendingGameplayCues.Count >= MaxPendingGameplayCues)
        {
            BudgetSuppressed++;
            return false;
        }
        pendingGameplayCues.Add(new PendingGameplayCue
        {
            Definition = def,
            Clip = clip,
            Positional = positional,
            Position = position,
            Bound = isBound,
            Stamp = boundStamp,
            ExpiresAt = audioClock + PendingGameplayCueLifetime,
            WallExpiresAt = GameplayWallNow + PendingGameplayCueLifetime
        });
        DeferredGameplayCues++;
        return false;
    }

    /// <summary>
    /// Stopwatch ticks divided by frequency give seconds from an arbitrary origin; only differences
    /// are used. It bounds pending cues in real time even when Tick clamps or zeroes its delta.
    /// </summary>
    private static double GameplayWallNow =>
        System.Diagnostics.Stopwatch.GetTimestamp() /
        (double)System.Diagnostics.Stopwatch.Frequency;

    /// <summary>
    /// Called from Tick after the clocks advance. The index moves only past entries left waiting,
    /// because RemoveAt shifts the rest down. Entries queued while unbound skip the stamp check and
    /// survive a later binding.
    /// </summary>
    private void RetryGameplayCues()
    {
        double wallNow = GameplayWallNow;
        for (int i = 0; i < pendingGameplayCues.Count;)
        {
            PendingGameplayCue pending = pendingGameplayCues[i];
            if (audioClock >= pending.ExpiresAt || wallNow >= pending.WallExpiresAt ||
                pending.Clip == null ||
                (pending.Bound && (!isBound || !pending.Stamp.Equals(boundStamp))))
            {
                pendingGameplayCues.RemoveAt(i);
                ExpiredGameplayCues++;
                continue;
            }
            if (pending.Clip.loadState == AudioDataLoadState.Failed)
            {
                pendingGameplayCues.RemoveAt(i);
                RecordUnavailable(pending.Definition.Id);
                continue;
            }
            if (!ClipReady(pending.Clip))
            {
                RequestClipData(pending.Clip);
                i++;
                continue;
            }
            // Removed before playing and replayed with allowDefer false, so a retry that fails for
            // any other reason is lost rather than requeued.
            pendingGameplayCues.RemoveAt(i);
            // Delay only audibility. The simulation event already happened,
            // is counted once, and never synthesises another presentation.
            if (pending.Positional)
                Play3DInternal(pending.Definition, pending.Position, pending.Clip, false);
            else
                Play2DInternal(pending.Definition, pending.Clip, false);
        }
    }

    /// <summary>
    /// Without an override any non-null clip counts as ready. An override that reports a clip as
    /// not ready is what sends cues down the deferral path.
    /// </summary>
    private Func<AudioClip, bool> ClipReadinessOverride { get; set; }

    private bool ClipReady(AudioClip clip)
    {
        return ClipReadinessOverride == null
            ? clip != null
            : clip != null && ClipReadinessOverride(clip);
    }

    /// <summary>
    /// Caches Resources.Load results per path, including null for paths with no clip, so each
    /// missing variant is looked up once. The loader override bypasses this cache.
    /// </summary>
    private readonly Dictionary<string, AudioClip> syndicateResourceCache =
        new Dictionary<string, AudioClip>(StringComparer.Ordinal);

    private Func<string, AudioClip> ResourceLoaderOverride { get; set; }

    private AudioClip LoadResourceClip(string resourcePath)
    {
        if (ResourceLoaderOverride != null)
            return ResourceLoaderOverride(resourcePath);
        if (syndicateResourceCache.TryGetValue(resourcePath, out AudioClip clip))
            return clip;
        clip = Resources.Load<AudioClip>(resourcePath);
        syndicateResourceCache[resourcePath] = clip;
        return clip;
    }

    /// <summary>
    /// Only for Voice cues while the effective faction is Syndicate. Under each of the two prefixes
    /// it tries id_variant, then id_0, then the bare id; for variant 2 of cue Alert that is
    /// Alert_2, Alert_0, Alert under the first prefix before the second. Negative variants become
    /// 0.
    /// </summary>
    private AudioClip ResolveSyndicateVoiceClip(AudioCueDefinition def, int variant)
    {
        if (def == null || def.Group != AudioGroup.Voice ||
            EffectiveOwnFaction != QuariRen.Core.Faction.Syndicate)
            return null;

        int resolvedVariant = Math.Max(0, variant);
        const string syndicatePrefix = "CCAudio/Recorded/Syndicate/";
        string explicitPath = syndicatePrefix + def.Id;
        AudioClip explicitClip = LoadResourceClip(explicitPath + "_" + resolvedVariant);
        if (explicitClip == null && resolvedVariant != 0)
            explicitClip = LoadResourceClip(explicitPath + "_0");
        if (explicitClip == null)
            explicitClip = LoadResourceClip(explicitPath);
        if (explicitClip != null) return explicitClip;

        const string providerPrefix = "Recorded/Syndicate/";
        string providerPath = providerPrefix + def.Id;
        AudioClip providerClip = LoadResourceClip(providerPath + "_" + resolvedVariant);
        if (providerClip == null && resolvedVariant != 0)
            providerClip = LoadResourceClip(providerPath + "_0");
        if (providerClip == null)
            providerClip = LoadResourceClip(providerPath);
        return providerClip;
    }

    /// <summary>
    /// Lookup order is faction voice resources, then serialized slot clips, then the Resolver
    /// delegate; faction voice clips are reported with Resolver provenance. The faction and
    /// Resolver steps each draw their own variant from the shared RNG.
    /// </summary>
    private AudioClip ResolveClip(AudioCueDefinition def, out AudioProvenance provenance)
    {
        if (def.Group == AudioGroup.Voice &&
            EffectiveOwnFaction == QuariRen.Core.Faction.Syndicate)
        {
            int syndicateVariant = 0;
            if (def.SourceVariants > 1)
            {
                NextRng();
                // The state modulo SourceVariants picks a variant: with 3 variants the result is
                // 0, 1 or 2.
                syndicateVariant = (int)(rngState % (uint)def.SourceVariants);
            }
            AudioClip syndicate =
                ResolveSyndicateVoiceClip(def, syndicateVariant);
            if (syndicate != null)
            {
                provenance = AudioProvenance.Resolver;
                return syndicate;
            }
        }

        if (slotIndex.TryGetValue(def.Id, out int idx))
        {
            if (idx >= 0 && idx < clipSlots.Count)
            {
                AudioClipSlot s = clipSlots[idx];
                if (s != null && s.Clips != null && s.Clips.Length > 0)
                {
                    // Picks uniformly among non-null clips. For Clips [a, null, b, c], valid is 3,
                    // and a draw giving randomIdx 1 returns b. With exactly one non-null clip no
                    // RNG draw is made.
                    int valid = 0;
                    for (int c = 0; c < s.Clips.Length; c++)
                    {
                        if (s.Clips[c] != null) valid++;
                    }
                    if (valid > 0)
                    {
                        provenance = AudioProvenance.SerializedClip;
                        if (valid == 1)
                        {
                            for (int c = 0; c < s.Clips.Length; c++)
                            {
                                if (s.Clips[c] != null) return s.Clips[c];
                            }
                        }
                        NextRng();
                        int randomIdx = (int)(rngState % (uint)valid);
                        int current = 0;
                        for (int c = 0; c < s.Clips.Length; c++)
                        {
                            if (s.Clips[c] != null)
                            {
                                if (current == randomIdx) return s.Clips[c];
                                current++;
                            }
                        }
                    }
                }
            }
        }

        if (Resolver != null)
        {
            int variant = 0;
            if (def.SourceVariants > 1)
            {
                NextRng();
                variant = (int)(rngState % (uint)def.SourceVariants);
            }
            AudioClip resolved = Resolver(def.Id, variant);
            if (resolved != null)
            {
                provenance = AudioProvenance.Resolver;
                return resolved;
            }
        }

        provenance = AudioProvenance.Unavailable;
        return null;
    }

    /// <summary>
    /// The low 24 bits of the state are scaled to [0, 1), then to [-1, 1). A jitter of 0.1
    /// therefore gives a multiplier in [0.9, 1.1).
    /// </summary>
    private float SampleJitterMultiplier(float jitter)
    {
        if (jitter <= 0f) return 1f;
        NextRng();
        float r = ((rngState & 0xFFFFFF) / (float)0x1000000) * 2f - 1f;
        return 1f + r * jitter;
    }

    /// <summary>
    /// Only Sfx cues with positive PitchJitter are jittered; other cues use def.Pitch and make no
    /// RNG draw.
    /// </summary>
    private float ComputeCuePitch(AudioCueDefinition def)
    {
        if (def == null || def.Group != AudioGroup.Sfx || def.PitchJitter <= 0f)
        {
            return def == null ? 1f : def.Pitch;
        }
        return def.Pitch * SampleJitterMultiplier(def.PitchJitter);
    }

    /// <summary>
    /// Same rule as pitch: only Sfx cues are jittered, and the result is floored at 0.
    /// </summary>
    private float ComputeCueVolume(AudioCueDefinition def)
    {
        if (def == null) return 0f;
        if (def.Group != AudioGroup.Sfx || def.VolumeJitter <= 0f)
        {
            return def.Volume;
        }
        return Mathf.Max(0f, def.Volume * SampleJitterMultiplier(def.VolumeJitter));
    }

    /// <summary>
    /// A 32-bit xorshift step with shifts 13, 17 and 5; a nonzero state never becomes zero. One
    /// sequence serves variant picks, jitter and combat track choice, so an added draw anywhere
    /// shifts every later result.
    /// </summary>
    private void NextRng()
    {
        rngState ^= rngState << 13;
        rngState ^= rngState >> 17;
        rngState ^= rngState << 5;
    }

    /// <summary>
    /// True once any play or music attempt has recorded the cue as unavailable. The set is never
    /// cleared, so a later successful play does not remove the cue.
    /// </summary>
    public bool IsCueUnavailable(string cueId)
    {
        if (string.IsNullOrEmpty(cueId) || IsDisposed) return false;
        return unavailableCues.Contains(cueId);
    }

    /// <summary>
    /// Follows the same order as ResolveClip without playing anything or touching the RNG. The
    /// faction and group checks happen inside ResolveSyndicateVoiceClip.
    /// </summary>
    public AudioProvenance ResolveProvenance(string cueId)
    {
        if (string.IsNullOrEmpty(cueId) || IsDisposed) return AudioProvenance.Unavailable;
        // Deliberately probes variant 0, not the NextRng variant chosen on
        // the acoustic path: fallback classification must never advance the
        // variant cycle or change which variant a later real play draws.
        if (AudioCatalog.TryGet(cueId, out AudioCueDefinition probeDef) &&
            ResolveSyndicateVoiceClip(probeDef, 0) != null)
            return AudioProvenance.Resolver;
        if (slotIndex.TryGetValue(cueId, out int idx))
        {
            if (idx >= 0 && idx < clipSlots.Count)
            {
                AudioClipSlot s = clipSlots[idx];
                if (s != null && s.Clips != null)
                {
                    for (int c = 0; c < s.Clips.Length; c++)
                    {
                        if (s.Clips[c] != null) return AudioProvenance.SerializedClip;
                    }
                }
            }
        }
        if (Resolver != null && Resolver(cueId, 0) != null)
            return AudioProvenance.Resolver;
        return AudioProvenance.Unavailable;
    }

    /// <summary>
    /// Counts every call but logs only the first time a cue id is added to the set.
    /// </summary>
    private void RecordUnavailable(string cueId)
    {
        UnavailableCount++;
        LastUnavailableCueId = cueId;
        if (unavailableCues.Add(cueId))
        {
            Debug.LogWarning("[AudioManager] Audio cue unavailable: " + cueId);
        }
    }

    /// <summary>
    /// A new or changed MatchStamp resets the match lifecycle before binding and takes server time
    /// from the view. Readouts and faction inference run only when the view object differs from the
    /// last one, while abilities are checked on every call and deduplicated by reference.
    /// </summary>
    public void Present(ViewProjection view, IReadOnlyList<AbilityReadout> abilities = null)
    {
        if (view is null || IsDisposed) return;
        Initialize();

        if (!isBound || !view.Stamp.Equals(boundStamp))
        {
            ResetMatchLifecycle();
            boundStamp = view.Stamp;
            isBound = true;
            serverNow = view.ServerTime;
        }
        else
        {
            // Within a match the estimate never moves backward but may run at most 0.25 s ahead of
            // the view. serverNow 10.4 with ServerTime 10.0 becomes 10.25, while serverNow 9.9
            // with ServerTime 10.0 jumps to 10.0.
            double target = Math.Max(serverNow, view.ServerTime);
            if (target > view.ServerTime + 0.25) target = view.ServerTime + 0.25;
            serverNow = target;
        }

        if (!ReferenceEquals(lastPresented, view))
        {
            lastPresented = view;
            IReadOnlyList<ProjectedReadoutDto> readouts = view.Readouts;
            // Runs only when nothing pins the faction. If every alive, owned entity on the
            // viewer's team shares one faction, that faction is inferred; mixed factions or no
            // such entity leave the previous inference.
            if (!hasExplicitOwnFaction && OwnFactionResolver == null &&
                view.ViewerTeam > 0 && view.Entities != null)
            {
                bool seen = false;
                bool consistent = true;
                Faction candidate = Faction.Vanguard;
                for (int f = 0; f < view.Entities.Count; f++)
                {
                    ViewEntityDto entity = view.Entities[f];
                    if (entity == null || !entity.IsAlive || entity.Owner == 0 ||
                        entity.Team != view.ViewerTeam) continue;
                    if (!seen)
                    {
                        seen = true;
                        candidate = entity.Faction;
                    }
                    else if (entity.Faction != candidate)
                    {
                        consistent = false;
                        break;
                    }
                }
                if (seen && consistent) inferredOwnFaction = candidate;
            }
            if (readouts != null)
            {
                int rawCount = readouts.Count;
                // At most 64 readouts are processed per view; the excess is added to
                // IgnoredReadouts.
                int rc = rawCount > 64 ? 64 : rawCount;
                if (rawCount > 64) IgnoredReadouts += (rawCount - 64);
                for (int i = 0; i < rc; i++)
                {
                    ProjectedReadoutDto r = readouts[i];
                    if (r == null) continue;

                    // Hazard weapons are handled first and skip the shot path when consumed.
                    if (TryHazardCue(r)) continue;

                    if (r.Kind == CombatReadoutKind.Shot)
                    {
                        // Any shot extends combat music, even one with no usable position.
                        TriggerCombatMusic();

                        if (r.HasOrigin && r.Origin.HasValue && r.Origin.Value.IsFinite)
                        {
                            WorldPosition o = r.Origin.Value;
                            // Height is clamped to ground level and raised 1.5 units, the same
                            // lift used for ability positions and the world listener.
                            Vector3 pos = new Vector3((float)o.X, (float)Math.Max(o.Y, 0.0) + 1.5f, (float)o.Z);
                            string cueId = MapWeaponToCue(r.Weapon);
                            Play3DInternal(cueId, pos);
                        }

                        if (r.HasPosition && r.Position.HasValue && r.Position.Value.IsFinite)
                        {
                            WorldPosition p = r.Position.Value;
                            Vector3 pos = new Vector3((float)p.X, (float)Math.Max(p.Y, 0.0) + 1.5f, (float)p.Z);

                            string weapon = r.Weapon;
                            // Bomb impacts are scheduled for the readout's ImpactAt when it is
                            // finite, and otherwise explode at once. Splash weapons explode
                            // immediately at the hit position, and other weapons make no impact
                            // sound here.
                            bool isHe = string.Equals(weapon, "Bomb", StringComparison.Ordinal);
                            bool isSplash = string.Equals(weapon, "Cannon", StringComparison.Ordinal) ||
                                          string.Equals(weapon, "Rockets", StringComparison.Ordinal) ||
                                          string.Equals(weapon, "AARockets", StringComparison.Ordinal) ||
                                          string.Equals(weapon, "Grenade", StringComparison.Ordinal);

                            if (isHe)
                            {
                                if (r.ImpactAt.HasValue && QuariRen.Core.CoreLimits.Finite(r.ImpactAt.Value))
                                {
                                    ScheduleImpact("Explosion", pos, r.ImpactAt.Value);
                                }
                                else
                                {
                                    Play3DInternal("Explosion", pos);
                                }
                            }
                            else if (isSplash)
                            {
                                Play3DInternal("Explosion", pos);
                            }
                        }
                    }
                }
            }
        }

        // Only the first 16 entries are examined, with no counter for the rest. Readouts from a
        // different match stamp are skipped.
        if (abilities != null)
        {
            int rawCount = abilities.Count;
            int rc = rawCount > 16 ? 16 : rawCount;
            for (int i = 0; i < rc; i++)
            {
                AbilityReadout r = abilities[i];
                if (r is null || !isBound || !r.Stamp.Equals(boundStamp)) continue;
                bool recent = false;
                // Reference comparison: a new readout object with the same content is treated as a
                // new ability.
                for (int j = 0; j < MaxPendingGameplayCues; j++)
                {
                    if (ReferenceEquals(recentAbilities[j], r)) { recent = true; break; }
                }
                if (recent) continue;
                recentAbilities[recentAbilitiesHead] = r;
                recentAbilitiesHead = (recentAbilitiesHead + 1) & 31;

                // Without a finite position the positional cues are skipped, but the flat PlayCue
                // announcements still play.
                bool hasPos = r.Position.IsFinite;
                Vector3 pos = hasPos
                    ? new Vector3(
                        (float)r.Position.X,
                        (float)Math.Max(r.Position.Y, 0.0) + 1.5f,
                        (float)r.Position.Z)
                    : Vector3.zero;
                string cue = r.CueId;

                if (string.Equals(cue, "IonBeacon", StringComparison.Ordinal))
                {
                    if (hasPos) { Play3DInternal("KlaxonAlarm", pos); Play3DInternal("OrbitalLance", pos); }
                }
                else if (string.Equals(cue, "IonStrike", StringComparison.Ordinal))
                {
                    if (hasPos) { Play3DInternal("OrbitalLance", pos); }
                }
                else if (string.Equals(cue, "NukeLaunch", StringComparison.Ordinal))
                {
                    PlayCue("NuclearWarning");
                    if (hasPos) { Play3DInternal("KlaxonAlarm", pos); }
                }
                else if (string.Equals(cue, "Nuke", StringComparison.Ordinal))
                {
                    if (hasPos) { Play3DInternal("Bomb", pos); Play3DInternal("Explosion", pos); }
                }
                else if (string.Equals(cue, "AirdropDrop", StringComparison.Ordinal))
                {
                    PlayCue("AirdropInbound");
                }
            }
        }
    }

    /// <summary>
    /// Returns true when the readout belongs to a hazard and is fully handled, so Present skips the
    /// shot path. Hazard sounds sit 1 unit above ground instead of 1.5. A hazard without a finite
    /// position is consumed silently, as are Toxin and any hazard kind not matched below.
    /// </summary>
    private bool TryHazardCue(ProjectedReadoutDto r)
    {
        string weapon = r.Weapon;
        bool isCrush = string.Equals(weapon, "Crush", StringComparison.Ordinal);
        bool isBlueBlast = string.Equals(weapon, "BlueBlast", StringComparison.Ordinal);
        bool isLightning = string.Equals(weapon, "Lightning", StringComparison.Ordinal);
        bool isToxin = string.Equals(weapon, "Toxin", StringComparison.Ordinal);
        bool isSupplyBlast = string.Equals(weapon, "SupplyBlast", StringComparison.Ordinal);
        bool isDecoyPop = string.Equals(weapon, "DecoyPop", StringComparison.Ordinal);

        if (isSupplyBlast || isDecoyPop)
        {
            if (!r.HasPosition || !r.Position.HasValue || !r.Position.Value.IsFinite) return true;
            WorldPosition p = r.Position.Value;
            Vector3 pos = new Vector3((float)p.X, (float)Math.Max(p.Y, 0.0) + 1.0f, (float)p.Z);

            if (isSupplyBlast && r.Kind == CombatReadoutKind.Hit && r.Damage <= 0.0)
            {
                TriggerCombatMusic();
                Play3DInternal("Explosion", pos);
                // The grenade follows the explosion by 0.25 s of estimated server time.
                ScheduleImpact("Grenade", pos, serverNow + 0.25);
            }
            else if (isDecoyPop && r.Kind == CombatReadoutKind.Destroyed)
            {
                // Scheduled at the current server time, so it fires on the next Tick.
                ScheduleImpact("Bullets", pos, serverNow);
            }
            // A SupplyBlast readout that is not Hit falls through to the shot path. DecoyPop is
            // always consumed here.
            return !isSupplyBlast || r.Kind == CombatReadoutKind.Hit;
        }
        if (!isCrush && !isBlueBlast && !isLightning && !isToxin) return false;

        if (!r.HasPosition || !r.Position.HasValue || !r.Position.Value.IsFinite) return true;
        WorldPosition pos2 = r.Position.Value;
        Vector3 pos3 = new Vector3((float)pos2.X, (float)Math.Max(pos2.Y, 0.0) + 1.0f, (float)pos2.Z);

        if (isCrush && r.Kind == CombatReadoutKind.Destroyed)
        {
            Play3DInternal("Grenade", pos3);
        }
        else if (isBlueBlast && r.Kind == CombatReadoutKind.Hit && r.Damage <= 0.0)
        {
            TriggerCombatMusic();
            Play3DInternal("Explosion", pos3);
        }
        else if (isLightning && r.Kind == CombatReadoutKind.Hit)
        {
            Play3DInternal("Thunder", pos3);
            // The bullets cue trails the thunder by 0.18 s.
            ScheduleImpact("Bullets", pos3, serverNow + 0.18);
        }

        return true;
    }

    /// <summary>
    /// Cue ids match weapon names for the listed weapons; anything else, null included, sounds like
    /// Bullets.
    /// </summary>
    private static string MapWeaponToCue(string weapon)
    {
        if (string.Equals(weapon, "Cannon", StringComparison.Ordinal)) return "Cannon";
        if (string.Equals(weapon, "Rockets", StringComparison.Ordinal)) return "Rockets";
        if (string.Equals(weapon, "AARockets", StringComparison.Ordinal)) return "AARockets";
        if (string.Equals(weapon, "Grenade", StringComparison.Ordinal)) return "Grenade";
        if (string.Equals(weapon, "Flame", StringComparison.Ordinal)) return "Flame";
        if (string.Equals(weapon, "Bomb", StringComparison.Ordinal)) return "Bomb";
        return "Bullets";
    }

    /// <summary>
    /// Stamps the impact with the current binding and clamps its time to at most 10 s past
    /// serverNow: with serverNow 100, an ImpactAt of 130 fires at 110. A full table drops the
    /// impact and counts it.
    /// </summary>
    private void ScheduleImpact(string cueId, Vector3 position, double impactAt)
    {
        if (scheduledCount >= MaxPendingGameplayCues)
        {
            DroppedScheduled++;
            return;
        }
        double maxImpact = serverNow + 10.0;
        double targetTime = impactAt;
        if (targetTime > maxImpact) targetTime = maxImpact;

        for (int i = 0; i < MaxPendingGameplayCues; i++)
        {
            if (!scheduledImpacts[i].Active)
            {
                scheduledImpacts[i].Active = true;
                scheduledImpacts[i].CueId = cueId;
                scheduledImpacts[i].Position = position;
                scheduledImpacts[i].ImpactAt = targetTime;
                scheduledImpacts[i].Stamp = boundStamp;
                scheduledCount++;
                return;
            }
        }
        DroppedScheduled++;
    }

    /// <summary>
    /// deltaTime is clamped to 0..0.25 and non-finite values become 0, so a long hitch advances the
    /// clocks by at most 0.25 s. The clocks move first, then retries and scheduled impacts are
    /// checked against the new times, then ducking, fades and volumes.
    /// </summary>
    public void Tick(float deltaTime)
    {
        if (IsDisposed) return;
        Initialize();

        float dt = deltaTime;
        if (float.IsNaN(dt) || float.IsInfinity(dt)) dt = 0f;
        else dt = Mathf.Clamp(dt, 0f, 0.25f);

        audioClock += dt;
        serverNow += dt;
        RetryGameplayCues();

        for (int i = 0; i < MaxPendingGameplayCues; i++)
        {
            if (!scheduledImpacts[i].Active) continue;
            // Impacts from an earlier binding are discarded without playing.
            if (!isBound || !scheduledImpacts[i].Stamp.Equals(boundStamp))
            {
                scheduledImpacts[i].Active = false;
                scheduledCount--;
                continue;
            }
            // Fires through the string overload, so distance culling and the 3D budget apply at
            // fire time; a refused impact is still removed.
            if (scheduledImpacts[i].ImpactAt <= serverNow)
            {
                Play3DInternal(scheduledImpacts[i].CueId, scheduledImpacts[i].Position);
                scheduledImpacts[i].Active = false;
                scheduledCount--;
            }
        }

        // A step of dt/0.15 covers the full 0..1 range in 0.15 s, so music falls from 1 to 0.35 in
        // about 0.1 s. After the hold ends it climbs back at dt/0.7, which takes about 0.46 s.
        if (audioClock < duckHoldUntil)
        {
            musicDuckFactor = Mathf.MoveTowards(musicDuckFactor, 0.35f, dt / 0.15f);
            ambientDuckFactor = Mathf.MoveTowards(ambientDuckFactor, ambientDuckRatio, dt / 0.15f);
        }
        else
        {
            musicDuckFactor = Mathf.MoveTowards(musicDuckFactor, 1f, dt / 0.7f);
            ambientDuckFactor = Mathf.MoveTowards(ambientDuckFactor, 1f, dt / 0.7f);
        }

        // SFX ducking reaches 0.6 from 1 in about 0.02 s and recovers at dt/0.6, in about 0.24 s.
        if (audioClock < sfxDuckHoldUntil)
        {
            sfxDuckFactor = Mathf.MoveTowards(sfxDuckFactor, 0.6f, dt / 0.05f);
        }
        else
        {
            sfxDuckFactor = Mathf.MoveTowards(sfxDuckFactor, 1f, dt / 0.6f);
        }

        UpdateMusic(dt);
        UpdateAmbience(dt);
        UpdateMixerParametersState();
        ApplyActiveSourceVolumes();

        // Combat music returns to PeaceTime once the 15-second combat window lapses.
        if (string.Equals(CurrentMusicMode, "Combat", StringComparison.Ordinal) && audioClock > combatUntil)
        {
            PlayMusic("PeaceTime");
        }
    }

    /// <summary>
    /// True while the current track's clip is unresolved but MusicStream reports it pending;
    /// UpdateMusic keeps retrying until musicLoadDeadline.
    /// </summary>
    private bool musicLoading = false;
    private float musicLoadDeadline = 0f;

    private void UpdateMusic(float dt)
    {
        if (musicLoading && !MusicStopped)
        {
            // After 45 seconds of waiting, a track MusicStream has a file name for and hasn't
            // failed is marked failed through MusicStream and tried once more. Otherwise it is
            // recorded as unavailable.
            if (audioClock >= musicLoadDeadline)
            {
                musicLoading = false;
                string id = GetMusicTrackId(CurrentMusicMode, CurrentTrackIndex);
                if (MusicStream.FileNameFor(id) != null && !MusicStream.IsFailed(id))
                {
                    MusicStream.MarkFailed(id);
                    PlayTrackInternal(CurrentMusicMode, CurrentTrackIndex, false);
                }
                else RecordUnavailable(id);
            }
            else
            {
                // Before the deadline the track is retried every Tick. Mode and index are
                // unchanged, so PlayTrackInternal keeps musicLoading and the deadline.
                PlayTrackInternal(CurrentMusicMode, CurrentTrackIndex, false);
            }
        }

        // While stopped, the fading source fades at dt/1.8 and the active one at dt/1.2, reaching
        // 0 from 1 in 1.8 and 1.2 seconds. The active source is stopped but stays assigned.
        if (MusicStopped)
        {
            if (musicFadingSource != null)
            {
                if (musicFadingSource.isPlaying)
                {
                    musicFadingFadeVolume = Mathf.MoveTowards(musicFadingFadeVolume, 0f, dt / 1.8f);
                    if (musicFadingFadeVolume <= 0f)
                    {
                        musicFadingSource.Stop();
                        musicFadingSource = null;
                    }
                }
                else
                {
                    musicFadingSource = null;
                }
            }

            if (musicActiveSource != null && musicActiveSource.isPlaying)
            {
                musicActiveFadeVolume = Mathf.MoveTowards(musicActiveFadeVolume, 0f, dt / 1.2f);
                if (musicActiveFadeVolume <= 0f)
                {
                    musicActiveSource.Stop();
                }
            }
            return;
        }

        if (musicFadingSource != null)
        {
            if (musicFadingSource.isPlaying)
            {
                musicFadingFadeVolume = Mathf.MoveTowards(musicFadingFadeVolume, 0f, dt / 1.8f);
                if (musicFadingFadeVolume <= 0f)
                {
                    musicFadingSource.Stop();
                    musicFadingSource = null;
                }
            }
            else
            {
                musicFadingSource = null;
            }
        }

        if (musicActiveSource != null && musicActiveSource.isPlaying)
        {
            musicWasPlaying = true;
            // The new track rises from its 0.02 start to full over about 1.8 seconds.
            musicActiveFadeVolume = Mathf.MoveTowards(musicActiveFadeVolume, 1f, dt / 1.8f);
        }

        // A track that ended on its own (loop is off) advances to the next once the crossfade is
        // done and nothing is loading. musicWasPlaying keeps a source that has not started playing
        // yet from counting as finished.
        if (musicActiveSource != null && musicActiveSource.clip != null && musicFadingSource == null && musicWasPlaying && !musicActiveSource.isPlaying && !musicLoading)
        {
            musicWasPlaying = false;
            NextTrack();
        }
    }

    /// <summary>
    /// Both sides move by dt/2, so a full fade takes 2 seconds.
    /// </summary>
    private void UpdateAmbience(float dt)
    {
        if (ambientFadingSource != null)
        {
            if (ambientFadingSource.isPlaying)
            {
                ambientFadingFadeVolume = Mathf.MoveTowards(ambientFadingFadeVolume, 0f, dt / 2.0f);
                if (ambientFadingFadeVolume <= 0f)
                {
                    ambientFadingSource.Stop();
                    ambientFadingSource = null;
                }
            }
            else
            {
                ambientFadingSource = null;
            }
        }

        if (ambientActiveSource != null && ambientActiveSource.isPlaying)
        {
            ambientActiveFadeVolume = Mathf.MoveTowards(ambientActiveFadeVolume, 1f, dt / 2.0f);
        }
    }

    /// <summary>
    /// Recomputes each playing source's volume from stored per-cue values, fades and current group
    /// gains. It runs on every Tick and after volume or mute changes, so settings and ducking reach
    /// sounds already playing.
    /// </summary>
    private void ApplyActiveSourceVolumes()
    {
        if (IsDisposed) return;
        for (int i = 0; i < 8; i++)
        {
            if (pool2D[i].Source != null && pool2D[i].Source.isPlaying)
            {
                pool2D[i].Source.volume = Mathf.Clamp01(
                    (MixerVolumesActive ? pool2D[i].CueVolume : pool2D[i].CueVolume * EffectiveGroupGain(pool2D[i].Group)) *
                    HeavyCompensation(pool2D[i].Group, pool2D[i].Heavy));
            }
        }

        for (int i = 0; i < 16; i++)
        {
            if (pool3D[i].Source != null && pool3D[i].Source.isPlaying)
            {
                pool3D[i].Source.volume = Mathf.Clamp01(
                    (MixerVolumesActive ? pool3D[i].CueVolume : pool3D[i].CueVolume * EffectiveGroupGain(pool3D[i].Group)) *
                    HeavyCompensation(pool3D[i].Group, pool3D[i].Heavy));
            }
        }

        if (musicActiveSource != null && musicActiveSource.isPlaying)
        {
            musicActiveSource.volume = MixerVolumesActive
                ? currentTrackDefVolume * musicActiveFadeVolume
                : currentTrackDefVolume * musicActiveFadeVolume * EffectiveGroupGain(AudioGroup.Music);
        }
        if (musicFadingSource != null && musicFadingSource.isPlaying)
        {
            musicFadingSource.volume = MixerVolumesActive
                ? fadingTrackDefVolume * musicFadingFadeVolume
                : fadingTrackDefVolume * musicFadingFadeVolume * EffectiveGroupGain(AudioGroup.Music);
        }

        if (ambientActiveSource != null && ambientActiveSource.isPlaying)
        {
            float raw = currentAmbienceDefVolume * currentAmbienceMultiplier * ambientActiveFadeVolume;
            ambientActiveSource.volume = MixerVolumesActive
                ? raw
                : raw * EffectiveGroupGain(AudioGroup.Ambient);
        }
        if (ambientFadingSource != null && ambientFadingSource.isPlaying)
        {
            float raw = fadingAmbienceDefVolume * fadingAmbienceMultiplier * ambientFadingFadeVolume;
            ambientFadingSource.volume = MixerVolumesActive
                ? raw
                : raw * EffectiveGroupGain(AudioGroup.Ambient);
        }
    }

    /// <summary>
    /// Writes each group's linear gain as decibels, via AudioMath.LinearToDecibels, to the
    /// parameter named by AudioCatalog. The gain is 0 when muted, otherwise default × user volume,
    /// times the duck factor for Music, Ambient or Sfx. Any SetFloat that fails, such as for an
    /// unexposed parameter, turns MixerVolumesActive off so sources apply group gain themselves.
    /// </summary>
    private void UpdateMixerParametersState()
    {
        if (IsDisposed || !useMixerVolumeParameters || mixer == null ||
            masterGroup == null || musicGroup == null || voiceGroup == null ||
            sfxGroup == null || ambientGroup == null || uiGroup == null)
        {
            MixerVolumesActive = false;
            return;
        }
        bool ok = true;
        for (int i = 0; i < 6; i++)
        {
            AudioGroup group = (AudioGroup)i;
            string parameter = AudioCatalog.MixerVolumeParameter(group);
            float linear = mutedGroups[i]
                ? 0f
                : AudioCatalog.DefaultGroupVolume(group) * userVolumes[i];
            if (group == AudioGroup.Music) linear *= musicDuckFactor;
            else if (group == AudioGroup.Ambient) linear *= ambientDuckFactor;
            else if (group == AudioGroup.Sfx) linear *= sfxDuckFactor;
            float dB = AudioMath.LinearToDecibels(linear);
            if (!mixer.SetFloat(parameter, dB)) ok = false;
        }
        MixerVolumesActive = ok;
    }

    /// <summary>
    /// Any mode other than Combat means PeaceTime. Requesting the current mode does nothing while
    /// it plays, while it loads, or when its track is known unavailable. The index carries over,
    /// clamped to the mode's track count: Combat track 5 becomes PeaceTime track 4.
    /// </summary>
    public void PlayMusic(string mode)
    {
        if (IsDisposed) return;
        Initialize();
        string targetMode = string.Equals(mode, "Combat", StringComparison.Ordinal) ? "Combat" : "PeaceTime";
        if (string.Equals(CurrentMusicMode, targetMode, StringComparison.Ordinal))
        {
            string current = GetMusicTrackId(CurrentMusicMode, CurrentTrackIndex);
            if ((musicActiveSource != null && musicActiveSource.isPlaying)
                || IsCueUnavailable(current) || musicLoading)
            {
                return;
            }
        }

        int maxTracks = string.Equals(targetMode, "Combat", StringComparison.Ordinal) ? 5 : 4;
        int startIndex = Mathf.Clamp(CurrentTrackIndex, 1, maxTracks);
        PlayTrackInternal(targetMode, startIndex, false);
    }

    /// <summary>
    /// Wraps within 1..maxTracks: with 4 PeaceTime tracks, 4 goes to 1 and 2 goes to 3. Clearing
    /// MusicStopped first means skipping also resumes stopped music.
    /// </summary>
    public void NextTrack()
    {
        if (IsDisposed) return;
        Initialize();
        MusicStopped = false;
        int maxTracks = string.Equals(CurrentMusicMode, "Combat", StringComparison.Ordinal) ? 5 : 4;
        int nextIdx = (CurrentTrackIndex % maxTracks) + 1;
        PlayTrackInternal(CurrentMusicMode, nextIdx, true);
    }

    /// <summary>
    /// Adding maxTracks before the modulo keeps the value non-negative: from track 1 of 4, (1 − 2 +
    /// 4) % 4 + 1 = 4, and from track 3 the result is 2.
    /// </summary>
    public void PreviousTrack()
    {
        if (IsDisposed) return;
        Initialize();
        MusicStopped = false;
        int maxTracks = string.Equals(CurrentMusicMode, "Combat", StringComparison.Ordinal) ? 5 : 4;
        int prevIdx = ((CurrentTrackIndex - 2 + maxTracks) % maxTracks) + 1;
        PlayTrackInternal(CurrentMusicMode, prevIdx, true);
    }

    /// <summary>
    /// Stopping only sets flags, and UpdateMusic then fades the sources out. Unstopping restarts
    /// the current track with force.
    /// </summary>
    public void ToggleMusicStopped()
    {
        if (IsDisposed) return;
        Initialize();
        if (!MusicStopped)
        {
            MusicStopped = true;
            musicLoading = false;
        }
        else
        {
            MusicStopped = false;
            PlayTrackInternal(CurrentMusicMode, CurrentTrackIndex, true);
        }
    }

    /// <summary>
    /// Each call extends combat for 15 seconds of audio clock. Entering combat picks a random start
    /// track 1..5, while calls during combat only extend the timer.
    /// </summary>
    public void TriggerCombatMusic()
    {
        if (IsDisposed) return;
        combatUntil = audioClock + 15f;
        if (!string.Equals(CurrentMusicMode, "Combat", StringComparison.Ordinal) && !MusicStopped)
        {
            NextRng();
            int startIdx = (int)(rngState % 5) + 1;
            PlayTrackInternal("Combat", startIdx, false);
        }
    }

    /// <summary>
    /// Moving to a different track cancels any loading wait. Title and volume update even when
    /// music is stopped, but without force the method returns before any source changes.
    /// </summary>
    private void PlayTrackInternal(string mode, int index, bool force)
    {
        if (!string.Equals(CurrentMusicMode, mode, StringComparison.Ordinal) ||
            CurrentTrackIndex != index)
        {
            musicLoading = false;
        }
        CurrentMusicMode = mode;
        CurrentTrackIndex = index;
        string cueId = GetMusicTrackId(mode, index);

        float oldTrackVol = currentTrackDefVolume;

        if (AudioCatalog.TryGet(cueId, out AudioCueDefinition def))
        {
            CurrentTrackTitle = def.Title;
            currentTrackDefVolume = def.Volume;
        }
        else
        {
            CurrentTrackTitle = string.Empty;
            currentTrackDefVolume = 0.5f;
        }

        if (MusicStopped && !force) return;

        if (def is null)
        {
            RecordUnavailable(cueId);
            musicWasPlaying = false;
            if (musicActiveSource != null) musicActiveSource.Stop();
            return;
        }

        AudioClip clip = ResolveClip(def, out _);
        if (clip == null && MusicStream.IsPending(cueId))
        {
            // The 45-second deadline is set only when loading begins; later polls leave it in
            // place.
            if (!musicLoading) { musicLoading = true; musicLoadDeadline = audioClock + 45f; }
            return;
        }
        if (clip == null)
        {
            RecordUnavailable(cueId);
            musicWasPlaying = false;
            if (musicActiveSource != null) musicActiveSource.Stop();
            return;
        }

        musicLoading = false;

        if (clip.name.StartsWith("Original_", StringComparison.Ordinal))
            CurrentTrackTitle = clip.name == "Original_Combat" ? "QuariRen — Combat" : "QuariRen — Recon";

        // The new track takes whichever source is not active. With no active source, it takes the
        // one that is not fading.
        AudioSource nextSource = (musicActiveSource == musicSourceA) ? musicSourceB : musicSourceA;
        if (musicActiveSource == null)
        {
            nextSource = (musicFadingSource == musicSourceA) ? musicSourceB : musicSourceA;
        }

        if (musicFadingSource != null && musicFadingSource.isPlaying && musicFadingSource != nextSource && musicFadingSource != musicActiveSource)
        {
            musicFadingSource.Stop();
        }

        // The outgoing track keeps its own catalog volume and current fade level, so it fades from
        // where it was.
        fadingTrackDefVolume = oldTrackVol;
        musicFadingSource = musicActiveSource;
        musicFadingFadeVolume = musicActiveFadeVolume;

        musicActiveSource = nextSource;
        musicActiveSource.clip = clip;
        musicActiveSource.loop = false;
        musicActiveSource.outputAudioMixerGroup = musicGroup;
        // Starts nearly silent and fades up in UpdateMusic. Loop is off so that the end of the
        // track triggers the automatic advance.
        musicActiveFadeVolume = 0.02f;
        musicActiveSource.volume = MixerVolumesActive
            ? currentTrackDefVolume * musicActiveFadeVolume
            : currentTrackDefVolume * musicActiveFadeVolume * EffectiveGroupGain(AudioGroup.Music);
        musicActiveSource.Play();
        musicWasPlaying = false;
    }

    /// <summary>
    /// Indexes outside a mode's range map to that mode's track 1.
    /// </summary>
    private static string GetMusicTrackId(string mode, int index)
    {
        if (string.Equals(mode, "Combat", StringComparison.Ordinal))
        {
            return index switch
            {
                1 => "Music.Combat.1",
                2 => "Music.Combat.2",
                3 => "Music.Combat.3",
                4 => "Music.Combat.4",
                5 => "Music.Combat.5",
                _ => "Music.Combat.1"
            };
        }
        return index switch
        {
            1 => "Music.PeaceTime.1",
            2 => "Music.PeaceTime.2",
            3 => "Music.PeaceTime.3",
            4 => "Music.PeaceTime.4",
            _ => "Music.PeaceTime.1"
        };
    }

    /// <summary>
    /// The multiplier is clamped to 0..4, and non-finite values become 1. An empty name stops
    /// ambience, unknown names are ignored, and repeating the current name is a no-op even with a
    /// new multiplier.
    /// </summary>
    public void SetAmbience(string name, float volumeMultiplier = 1f)
    {
        if (IsDisposed) return;
        Initialize();

        if (float.IsNaN(volumeMultiplier) || float.IsInfinity(volumeMultiplier))
            volumeMultiplier = 1f;
        else
            volumeMultiplier = Mathf.Clamp(volumeMultiplier, 0f, 4f);

        if (string.IsNullOrEmpty(name))
        {
            StopAmbience();
            return;
        }

        if (string.Equals(currentAmbienceName, name, StringComparison.Ordinal)) return;

        if (!AudioCatalog.TryGet(name, out AudioCueDefinition def)) return;

        float oldDefVolume = currentAmbienceDefVolume;
        float oldMultiplier = currentAmbienceMultiplier;

        AudioClip clip = ResolveClip(def, out _);

        // The current loop fades out and the active slot moves to the silent other source. The
        // name is cleared, so a later call with the same name tries again.
        if (clip == null)
        {
            RecordUnavailable(name);
            currentAmbienceName = null;
            if (ambientActiveSource != null && ambientActiveSource.isPlaying)
            {
                if (ambientFadingSource != null && ambientFadingSource != ambientActiveSource && ambientFadingSource.isPlaying)
                {
                    ambientFadingSource.Stop();
                }
                fadingAmbienceDefVolume = oldDefVolume;
                fadingAmbienceMultiplier = oldMultiplier;
                ambientFadingSource = ambientActiveSource;
                ambientFadingFadeVolume = ambientActiveFadeVolume;
                ambientActiveSource = (ambientFadingSource == ambientSourceA) ? ambientSourceB : ambientSourceA;
                ambientActiveFadeVolume = 0f;
            }
            else if (ambientActiveSource != null)
            {
                ambientActiveSource = (ambientFadingSource == ambientSourceA) ? ambientSourceB : ambientSourceA;
                ambientActiveFadeVolume = 0f;
            }
            return;
        }

        currentAmbienceName = name;
        currentAmbienceDefVolume = def.Volume;
        currentAmbienceMultiplier = volumeMultiplier;

        // After StopAmbience the active slot is null, so the source that is not fading is chosen.
        if (ambientActiveSource == null)
        {
            ambientActiveSource = (ambientFadingSource == ambientSourceA) ? ambientSourceB : ambientSourceA;
        }
        else
        {
            if (ambientFadingSource != null && ambientFadingSource != ambientActiveSource && ambientFadingSource.isPlaying)
            {
                ambientFadingSource.Stop();
            }
            fadingAmbienceDefVolume = oldDefVolume;
            fadingAmbienceMultiplier = oldMultiplier;
            ambientFadingSource = ambientActiveSource;
            ambientFadingFadeVolume = ambientActiveFadeVolume;
            ambientActiveSource = (ambientActiveSource == ambientSourceA) ? ambientSourceB : ambientSourceA;
        }

        ambientActiveSource.clip = clip;
        ambientActiveSource.loop = true;
        ambientActiveSource.outputAudioMixerGroup = ambientGroup;
        // Starts silent; UpdateAmbience fades it up over 2 s and ApplyActiveSourceVolumes sets the
        // real level on each Tick.
        ambientActiveFadeVolume = 0f;
        ambientActiveSource.volume = 0f;
        ambientActiveSource.Play();
    }

    /// <summary>
    /// Hands the playing loop to the fading slot so it fades out over 2 s on later Ticks. The
    /// active slot stays null until SetAmbience picks a source again.
    /// </summary>
    public void StopAmbience()
    {
        if (IsDisposed) return;
        currentAmbienceName = null;
        if (ambientActiveSource != null && ambientActiveSource.isPlaying)
        {
            if (ambientFadingSource != null && ambientFadingSource != ambientActiveSource && ambientFadingSource.isPlaying)
            {
                ambientFadingSource.Stop();
            }
            fadingAmbienceDefVolume = currentAmbienceDefVolume;
            fadingAmbienceMultiplier = currentAmbienceMultiplier;
            ambientFadingSource = ambientActiveSource;
            ambientFadingFadeVolume = ambientActiveFadeVolume;
            ambientActiveSource = null;
            ambientActiveFadeVolume = 0f;
        }
        else if (ambientActiveSource != null)
        {
            ambientActiveSource = null;
            ambientActiveFadeVolume = 0f;
        }
    }

    /// <summary>
    /// An enum value outside the six groups yields null, leaving the source on its default output.
    /// </summary>
    private AudioMixerGroup GetMixerGroup(AudioGroup group)
    {
        switch (group)
        {
            case AudioGroup.Master: return masterGroup;
            case AudioGroup.Music: return musicGroup;
            case AudioGroup.Voice: return voiceGroup;
            case AudioGroup.Sfx: return sfxGroup;
            case AudioGroup.Ambient: return ambientGroup;
            case AudioGroup.Ui: return uiGroup;
            default: return null;
        }
    }

    /// <summary>
    /// Clears match-scoped state: all sources stop, and pending and scheduled cues, cooldowns,
    /// budget, ducks, the combat timer, the inferred faction, the binding and the ability ring are
    /// reset. User volumes, mutes, counters, the unavailable set, music mode and index, the RNG
    /// state and MusicStopped are kept.
    /// </summary>
    public void ResetMatchLifecycle()
    {
        if (IsDisposed) return;

        pendingGameplayCues.Clear();
        musicLoading = false;

        for (int i = 0; i < 8; i++)
        {
            if (pool2D[i].Source != null) pool2D[i].Source.Stop();
            // A zero BusyUntil makes every slot free for the next cue.
            pool2D[i].BusyUntil = 0f;
        }
        for (int i = 0; i < 16; i++)
        {
            if (pool3D[i].Source != null) pool3D[i].Source.Stop();
            pool3D[i].BusyUntil = 0f;
        }

        if (musicActiveSource != null) musicActiveSource.Stop();
        if (musicFadingSource != null) musicFadingSource.Stop();
        musicActiveFadeVolume = 0f;
        musicFadingFadeVolume = 0f;
        musicWasPlaying = false;

        if (ambientActiveSource != null) ambientActiveSource.Stop();
        if (ambientFadingSource != null) ambientFadingSource.Stop();
        ambientActiveFadeVolume = 0f;
        ambientFadingFadeVolume = 0f;
        currentAmbienceName = null;

        for (int i = 0; i < MaxPendingGameplayCues; i++)
        {
            scheduledImpacts[i].Active = false;
        }
        scheduledCount = 0;

        cooldownTimestamps.Clear();
        budgetPlaysInWindow = 0;
        budgetWindowStart = 0f;
        duckHoldUntil = 0f;
        musicDuckFactor = 1f;
        ambientDuckFactor = 1f;
        sfxDuckHoldUntil = 0f;
        sfxDuckFactor = 1f;
        inferredOwnFaction = QuariRen.Core.Faction.Vanguard;
        combatUntil = 0f;

        // Unbinding makes the next Present rebind and treat its view as new.
        isBound = false;
        boundStamp = default;
        lastPresented = null;

        for (int i = 0; i < MaxPendingGameplayCues; i++)
        {
            recentAbilities[i] = null;
        }
        recentAbilitiesHead = 0;
    }

    /// <summary>
    /// Destroy works only in play mode, so edit-mode teardown uses DestroyImmediate.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed) return;

        ResetMatchLifecycle();

        if (poolRoot != null)
        {
            if (Application.isPlaying)
                Destroy(poolRoot);
            else
                DestroyImmediate(poolRoot);
            poolRoot = null;
        }

        // Dropping the references keeps later calls from touching destroyed sources; IsDisposed is
        // set last.
        for (int i = 0; i < 8; i++) pool2D[i].Source = null;
        for (int i = 0; i < 16; i++) pool3D[i].Source = null;
        musicSourceA = null;
        musicSourceB = null;
        musicActiveSource = null;
        musicFadingSource = null;
        ambientSourceA = null;
        ambientSourceB = null;
        ambientActiveSource = null;
        ambientFadingSource = null;

        IsDisposed = true;
    }

    private bool hasExplicitListener;
    private Transform worldListener;
    private Vector3 listenerPosition;
    /// <summary>
    /// Seconds accumulated only by Tick. Cooldowns, busy windows, budget windows, ducks, deferral
    /// deadlines and the combat timer all read it.
    /// </summary>
    private float audioClock;
    /// <summary>
    /// Estimated server time: taken from each new binding, corrected by Present and advanced by
    /// Tick. Scheduled impacts fire against it.
    /// </summary>
    private double serverNow;
    private bool isBound;
    private MatchStamp boundStamp;
    /// <summary>
    /// Compared by reference to tell a new view from one presented again.
    /// </summary>
    private ViewProjection lastPresented;
    private float musicFadingFadeVolume;
    private bool musicWasPlaying;
    private string currentAmbienceName;
    private float ambientFadingFadeVolume;

    private int next2DIndex = 0;
    private int next3DIndex = 0;
    /// <summary>
    /// Starting state for NextRng. It must stay nonzero for the xorshift sequence to vary.
    /// </summary>
    private uint rngState = 0x853C49E6;
    private int recentAbilitiesHead = 0;
    /// <summary>
    /// Mirrors the number of active scheduled impacts so ScheduleImpact can refuse without scanning
    /// the table.
    /// </summary>
    private int scheduledCount = 0;
    private float budgetWindowStart = 0f;
    private int budgetPlaysInWindow = 0;
    private float duckHoldUntil = 0f;
    private float sfxDuckHoldUntil = 0f;
    private float combatUntil = 0f;
}
