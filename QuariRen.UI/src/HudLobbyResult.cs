using QuariRen.Core;

namespace QuariRen.UI
{
    /// <summary>
    /// The result screen's model: outcome and reason, the local award (null online, where the
    /// online progress panel shows the reward) and whether the match can be replayed.
    /// </summary>
    public sealed class HudLobbyResult
    {
        public HudLobbyResult(string matchKey, MatchKind kind, MatchOutcome outcome, string reasonKey,
            LocalAwardStatus? awardStatus, long xpGained, int levelBefore, int levelAfter, bool canReplay, bool isOnline)
        {
            MatchKey = matchKey;
            Kind = kind;
            Outcome = outcome;
            ReasonKey = reasonKey ?? string.Empty;
            AwardStatus = awardStatus;
            XpGained = xpGained;
            LevelBefore = levelBefore;
            LevelAfter = levelAfter;
            CanReplay = canReplay;
            IsOnline = isOnline;
        }

        public string MatchKey { get; }
        public MatchKind Kind { get; }
        public MatchOutcome Outcome { get; }
        /// <summary>A locale key for the reason line, or "".</summary>
        public string ReasonKey { get; }
        public LocalAwardStatus? AwardStatus { get; }
        public long XpGained { get; }
        public int LevelBefore { get; }
        public int LevelAfter { get; }
        public bool CanReplay { get; }
        public bool IsOnline { get; }
    }
}
