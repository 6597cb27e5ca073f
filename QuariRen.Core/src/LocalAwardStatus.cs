namespace QuariRen.Core;

/// <summary>
/// Local award result.
/// </summary>
public enum LocalAwardStatus
{
    Awarded = 0,
    Ineligible = 1,
    Unfinished = 2,
    Duplicate = 3,
    DailyLimit = 4,
    Clock = 5,
    Overflow = 6,
    Invalid = 7,
    /// <summary>No local store to post to.</summary>
    Unavailable = 8,
    /// <summary>A training run marks completion and grants no XP.</summary>
    TrainingCompleted = 9,
}
