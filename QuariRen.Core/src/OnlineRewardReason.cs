/*
 * Why an online reward was granted or withheld; zero means invalid.
 */
namespace QuariRen.Core;

public enum OnlineRewardReason
{
    Invalid = 0,
    Eligible = 1,
    OfflineOrUnsupportedMode = 2,
    PvpDisabled = 3,
    NoAction = 4,
    TooShort = 5,
    DailyLimit = 6,
    ClockMovedBackwards = 7,
}
