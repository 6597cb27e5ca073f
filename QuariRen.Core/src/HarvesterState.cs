/*
 * The phases of a harvester's gather loop, plus manual-move and idle states.
 */
namespace QuariRen.Core;

public enum HarvesterState
{
    ManualMove = 0,
    Idle = 1,
    Waiting = 2,
    MovingToField = 3,
    Harvesting = 4,
    ReturningToRefinery = 5,
    Depositing = 6,
}
