/*
 * The match result reported when deciding an online reward.
 */
namespace QuariRen.Core;

public enum OnlineRewardOutcome
{
    Win = 0,
    Loss = 1,
    Draw = 2,
    Forfeit = 3,
}
