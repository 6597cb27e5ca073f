using System;
using System.Collections.Generic;

namespace QuariRen.Core
{
    /// <summary>
    /// The local save profile that LocalProgress builds, checks, serialises and updates. Records are
    /// immutable: every change makes a new one.
    /// </summary>
    public sealed class LocalProgressRecord
    {
        static readonly IReadOnlyDictionary<string, long> NoAwards = new Dictionary<string, long>(StringComparer.Ordinal);

        public int SchemaVersion { get { return LocalProgress.SchemaVersion; } }
        public long Revision { get; }
        public LocalSettings Settings { get; }
        public long TotalXp { get; }
        public LocalModeStats Ai { get; }
        public bool TrainingCompleted { get; }
        public long AwardSerial { get; }
        /// <summary>Match key to the award serial it was granted under.</summary>
        public IReadOnlyDictionary<string, long> RecentAwards { get; }
        public long AiDailyDay { get; }
        public long AiDailyCount { get; }
        public int Level { get { return LocalProgress.LevelForXp(TotalXp); } }

        public LocalProgressRecord(long revision, LocalSettings settings, long totalXp, LocalModeStats ai, bool trainingCompleted, long awardSerial, IReadOnlyDictionary<string, long> recentAwards, long aiDailyDay, long aiDailyCount)
        {
            Revision = revision; Settings = settings; TotalXp = totalXp; Ai = ai; TrainingCompleted = trainingCompleted;
            AwardSerial = awardSerial; RecentAwards = recentAwards ?? NoAwards; AiDailyDay = aiDailyDay; AiDailyCount = aiDailyCount;
        }
    }

    /// <summary>
    /// Locale and the per-group volumes in per mille (0 to 1000).
    /// </summary>
    public sealed class LocalSettings
    {
        public static readonly LocalSettings Default = new LocalSettings("en", 1000, 1000, 1000, 1000, 1000);

        public string Locale { get; }
        public int MasterVolume { get; }
        public int MusicVolume { get; }
        public int VoiceVolume { get; }
        public int SfxVolume { get; }
        public int AmbientVolume { get; }

        public LocalSettings(string locale, int masterVolume, int musicVolume, int voiceVolume, int sfxVolume, int ambientVolume)
        {
            Locale = locale; MasterVolume = masterVolume; MusicVolume = musicVolume; VoiceVolume = voiceVolume; SfxVolume = sfxVolume; AmbientVolume = ambientVolume;
        }

        /// <summary>
        /// The locale must be text that LocalProgress writes and reads back unescaped (1 to 256
        /// printable ASCII characters without quotes or backslashes); every volume 0 to 1000.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrEmpty(Locale) || Locale.Length > 256) return false;
                foreach (char c in Locale) if (c < 0x20 || c > 0x7E || c == '"' || c == '\\') return false;
                return Volume(MasterVolume) && Volume(MusicVolume) && Volume(VoiceVolume) && Volume(SfxVolume) && Volume(AmbientVolume);
            }
        }

        public static double VolumeToUnit(int perMille) { return perMille / 1000.0; }

        public static int VolumeFromUnit(double unit) { return (int)Math.Round(unit * 1000.0, MidpointRounding.AwayFromZero); }

        static bool Volume(int perMille) { return perMille >= 0 && perMille <= 1000; }
    }

    /// <summary>
    /// Match counters of one mode; draws are matches that are neither wins nor losses.
    /// </summary>
    public sealed class LocalModeStats
    {
        public static readonly LocalModeStats Empty = new LocalModeStats(0L, 0L, 0L);

        public long Matches { get; }
        public long Wins { get; }
        public long Losses { get; }

        public LocalModeStats(long matches, long wins, long losses) { Matches = matches; Wins = wins; Losses = losses; }
    }

    /// <summary>
    /// A finished (or forfeited) local match, as the host reports it for an award.
    /// </summary>
    public sealed class LocalMatchResult
    {
        public string MatchKey { get; }
        public MatchKind Kind { get; }
        public string Difficulty { get; }
        public LocalAwardOutcome Outcome { get; }
        public bool Ended { get; }
        public bool Acted { get; }
        public double ElapsedSeconds { get; }
        public long UtcDay { get; }

        public LocalMatchResult(string matchKey, MatchKind kind, string difficulty, LocalAwardOutcome outcome, bool ended, bool acted, double elapsedSeconds, long utcDay)
        {
            MatchKey = matchKey; Kind = kind; Difficulty = difficulty; Outcome = outcome; Ended = ended; Acted = acted; ElapsedSeconds = elapsedSeconds; UtcDay = utcDay;
        }
    }

    /// <summary>
    /// What LocalProgress.Parse made of a file: the record when Loaded, else the reason.
    /// </summary>
    public sealed class LocalLoadResult
    {
        public LocalLoadStatus Status { get; }
        public LocalProgressRecord Record { get; }
        public string Reason { get; }
        public byte[] Bytes { get; }

        public LocalLoadResult(LocalLoadStatus status, LocalProgressRecord record, string reason, byte[] bytes)
        {
            Status = status; Record = record; Reason = reason; Bytes = bytes;
        }
    }
}
