/*
 * Themes of map landmark, from abandoned outposts to airfield radar sites.
 */
namespace QuariRen.Core;

public enum LandmarkArchetype
{
    AbandonedFob = 0,
    RuinedTown = 1,
    TankGraveyard = 2,
    CrashSite = 3,
    TrenchRedoubt = 4,
    AirfieldRadar = 5,
}
