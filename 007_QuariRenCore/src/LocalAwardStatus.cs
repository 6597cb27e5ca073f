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
}
