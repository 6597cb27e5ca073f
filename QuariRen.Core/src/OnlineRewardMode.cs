/*
 * The online match modes considered for rewards: player versus player, or cooperative against the
 * AI.
 */
namespace QuariRen.Core;

public enum OnlineRewardMode
{
    Pvp = 0,
    CoopAi = 1,
}
