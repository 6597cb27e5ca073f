/*
 * Roles a landmark piece plays, from military and civilian buildings and towers to wrecks,
 * trenches and tents.
 */
namespace QuariRen.Core;

public enum LandmarkRole
{
    MilitaryBuilding = 0,
    CivilianBuilding = 1,
    Tower = 2,
    Bunker = 3,
    Shelter = 4,
    Wreck = 5,
    AircraftWreck = 6,
    Radar = 7,
    Hangar = 8,
    Generator = 9,
    Trench = 10,
    Sandbag = 11,
    ControlTower = 12,
    Tent = 13,
    RuinedHangar = 14,
}
