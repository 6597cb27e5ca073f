/*
 * Decides whether a finished match earns online rewards and how much, and converts between total
 * XP and level. It also holds immutable snapshots of one unit's order and a piloted tank's pose.
 * Evaluate validates every input first, then applies its eligibility gates in a fixed order, so
 * the first failing gate sets the reason; only a decision that passes all gates carries XP, wins
 * or losses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace QuariRen.Core;

// Conservative policy boundary for the first native client. An authoritative
// local match is deliberately ineligible until its start/end/action proof is
// wired end to end.
public readonly struct OnlineRewardDecision
{
    /// <summary>
    /// Derived from Reason, so a decision has no separate flag that could disagree with it.
    /// </summary>
    public bool Eligible => Reason == OnlineRewardReason.Eligible;
    public OnlineRewardReason Reason { get; }
    public int Xp { get; }
    public int Wins { get; }
    public int Losses { get; }

    /// <summary>
    /// Internal, so decisions are built inside this assembly; ineligible reasons keep zero counts.
    /// </summary>
    internal OnlineRewardDecision(OnlineRewardReason reason, int xp = 0, int wins = 0, int losses = 0)
    {
        Reason = reason;
        Xp = xp;
        Wins = wins;
        Losses = losses;
    }
}

public static class OnlineRewardRules
{
    public const int PolicyVersion = 1;
    public const int MaxLevel = 100;
    public const int AiDailyLimit = 8;
    public const double NormalSeconds = 60d;
    public const double ForfeitSeconds = 120d;

    /// <summary>
    /// Every defined command except a full-snapshot request counts; undefined enum values never
    /// count.
    /// </summary>
    public static bool CountsAsAction(CommandKind kind) => Enum.IsDefined(typeof(CommandKind), kind) &&
        kind != CommandKind.RequestFullSnapshot;

    /// <summary>
    /// The gates, in order, are: invalid input, offline or non-Normal match, PvP while disabled,
    /// zero actions, too short (120 s for a forfeit, 60 s otherwise), and the day checks for CO-OP
    /// AI. A win gives 40 XP and one win, a loss 30 XP and one loss, a forfeit 10 XP and one loss,
    /// and any other outcome 30 XP alone.
    /// </summary>
    public static OnlineRewardDecision Evaluate(
        bool authoritativeOnline,
        MatchKind kind,
        OnlineRewardMode mode,
        OnlineRewardOutcome outcome,
        double elapsedSeconds,
        long acceptedActions,
        long utcDay,
        long previousAiDay,
        int aiDailyCount,
        bool pvpEnabled = false)
    {
        // An aiDailyCount above AiDailyLimit counts as invalid input, not as reaching the daily
        // limit.
        if (!Enum.IsDefined(typeof(MatchKind), kind) ||
            !Enum.IsDefined(typeof(OnlineRewardMode), mode) ||
            !Enum.IsDefined(typeof(OnlineRewardOutcome), outcome) ||
            !CoreLimits.Finite(elapsedSeconds) || elapsedSeconds < 0d ||
            acceptedActions < 0 || acceptedActions > CoreLimits.MaxExactInteger ||
            utcDay < 0 || utcDay > CoreLimits.MaxExactInteger ||
            previousAiDay < 0 || previousAiDay > CoreLimits.MaxExactInteger ||
            aiDailyCount < 0 || aiDailyCount > AiDailyLimit)
        {
            return new OnlineRewardDecision(OnlineRewardReason.Invalid);
        }
        if (!authoritativeOnline || kind != MatchKind.Normal)
            return new OnlineRewardDecision(OnlineRewardReason.OfflineOrUnsupportedMode);
        if (mode == OnlineRewardMode.Pvp && !pvpEnabled)
            return new OnlineRewardDecision(OnlineRewardReason.PvpDisabled);
        if (acceptedActions == 0)
            return new OnlineRewardDecision(OnlineRewardReason.NoAction);
        if (elapsedSeconds < (outcome == OnlineRewardOutcome.Forfeit ? ForfeitSeconds : NormalSeconds))
            return new OnlineRewardDecision(OnlineRewardReason.TooShort);
        if (mode == OnlineRewardMode.CoopAi)
        {
            // A later UTC day starts a fresh CO-OP allowance. Only a stale or
            // untrusted stored value (after this client's UTC day) is rejected.
            if (utcDay < previousAiDay)
                return new OnlineRewardDecision(OnlineRewardReason.ClockMovedBackwards);
            // The stored count limits rewards only on the same day; a count of 8 on that day is
            // rejected.
            if (utcDay == previousAiDay && aiDailyCount >= AiDailyLimit)
                return new OnlineRewardDecision(OnlineRewardReason.DailyLimit);
        }
        return outcome switch
        {
            OnlineRewardOutcome.Win => new OnlineRewardDecision(OnlineRewardReason.Eligible, 40, 1),
            OnlineRewardOutcome.Forfeit => new OnlineRewardDecision(OnlineRewardReason.Eligible, 10, 0, 1),
            OnlineRewardOutcome.Loss => new OnlineRewardDecision(OnlineRewardReason.Eligible, 30, 0, 1),
            _ => new OnlineRewardDecision(OnlineRewardReason.Eligible, 30),
        };
    }

    /// <summary>
    /// Gives the cumulative XP needed for a level: 100 per step plus 25 n(n-1), so each level costs
    /// 50 more than the last. Level 1 needs 0, level 2 needs 100, level 3 needs 250, and level 100
    /// needs 252,450.
    /// </summary>
    public static long XpForLevel(int level)
    {
        if (level < 1 || level > MaxLevel) throw new ArgumentOutOfRangeException(nameof(level));
        long n = level - 1;
        return (100 * n) + (25 * n * (n - 1));
    }

    /// <summary>
    /// Binary search for the highest level whose threshold is at most totalXp, rounding mid up so
    /// that lo always advances. For 260 XP, level 3 (250) qualifies and level 4 (450) does not,
    /// giving 3. Out-of-range XP maps to level 1.
    /// </summary>
    public static int LevelForXp(long totalXp)
    {
        if (totalXp < 0 || totalXp > CoreLimits.MaxExactInteger) return 1;
        int lo = 1;
        int hi = MaxLevel;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (XpForLevel(mid) <= totalXp) lo = mid;
            else hi = mid - 1;
        }
        return lo;
    }
}

public sealed class OwnOrderSnapshot
{
    public const int MaxWaypoints = 16;
    public EntityKey Unit { get; }
    public OrderMarkerKind Kind { get; }
    public WorldPosition? Goal { get; }
    public EntityKey? Target { get; }
    public WorldPosition? StructurePoint { get; }
    public ReadOnlyCollection<WorldPosition> Waypoints { get; }

    public OwnOrderSnapshot(
        EntityKey unit,
        OrderMarkerKind kind,
        WorldPosition? goal,
        EntityKey? target,
        WorldPosition? structurePoint,
        IList<WorldPosition> waypoints)
    {
        Unit = unit;
        Kind = kind;
        Goal = goal;
        Target = target;
        StructurePoint = structurePoint;
        // The waypoints are copied into a new list, so later changes to the caller's list do not
        // show; null or empty input shares one empty instance.
        Waypoints = waypoints is null || waypoints.Count == 0
            ? Empty
            : new ReadOnlyCollection<WorldPosition>(new List<WorldPosition>(waypoints));
    }

    private static readonly ReadOnlyCollection<WorldPosition> Empty =
        new ReadOnlyCollection<WorldPosition>(Array.Empty<WorldPosition>());
}

public readonly struct PilotTankSnapshot
{
    public readonly double X;
    public readonly double Z;
    public readonly double HeadingRadians;
    public readonly bool IsMoving;

    /// <summary>
    /// The values are stored as given, with no range or finiteness check.
    /// </summary>
    public PilotTankSnapshot(double x, double z, double headingRadians, bool isMoving)
    {
        X = x;
        Z = z;
        HeadingRadians = headingRadians;
        IsMoving = isMoving;
    }
}
