namespace QuariRen.UI
{
    /// <summary>The local commander profile as the lobby badge and the profile card show it.</summary>
    public sealed class ProfileDisplaySnapshot
    {
        public ProfileDisplaySnapshot(string availabilityKey, string persistenceKey, string reasonKey, int level, bool isMaxLevel,
            long totalXp, long levelXp, long nextLevelXp, long matches, long wins, long losses,
            bool trainingCompleted, UiLocale locale)
        {
            AvailabilityKey = availabilityKey;
            PersistenceKey = persistenceKey;
            ReasonKey = reasonKey;
            Level = level;
            IsMaxLevel = isMaxLevel;
            TotalXp = totalXp;
            LevelXp = levelXp;
            NextLevelXp = nextLevelXp;
            Matches = matches;
            Wins = wins;
            Losses = losses;
            TrainingCompleted = trainingCompleted;
            Locale = locale;
        }

        /// <summary>profileAvailability_loading | _ready | _temporary | _unavailable.</summary>
        public string AvailabilityKey { get; }
        /// <summary>profilePersistence_saved | _pending | _none | _error.</summary>
        public string PersistenceKey { get; }
        /// <summary>A profileReason_ key, or "".</summary>
        public string ReasonKey { get; }
        public int Level { get; }
        public bool IsMaxLevel { get; }
        public long TotalXp { get; }
        /// <summary>XP earned inside the current level, out of <see cref="NextLevelXp"/>.</summary>
        public long LevelXp { get; }
        public long NextLevelXp { get; }
        /// <summary>The matches against the AI.</summary>
        public long Matches { get; }
        public long Wins { get; }
        public long Losses { get; }
        public bool TrainingCompleted { get; }
        public UiLocale Locale { get; }
    }
}
