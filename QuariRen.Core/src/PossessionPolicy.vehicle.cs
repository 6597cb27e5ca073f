/*
 * Classifies unit definitions for possessed control and derives their handling numbers. Air units
 * split into helicopters, picked by two fixed ids, and airplanes. Ground vehicles are the Vehicle
 * category without IsAir, and those with a positive MinRange count as ballistic. Turn and traverse
 * rates come from id switches that fall back on armor or defaults, and pitch limits come from the
 * classification. The two ballistic methods invert each other for elevations from 0 to 45 degrees.
 */
using System;
using QuariRen.Definitions;

namespace QuariRen.Core;

public static class PossessionVehicleConfig
{
    public const double DefaultLightTurnRate = 110.0;
    public const double DefaultHeavyTurnRate = 55.0;
    public const double DefaultTraverseRate = 90.0;
    public const double FireAlignToleranceDegrees = 3.0;
    public const double MuzzleHeight = 2.2;
    public const double BallisticAimRadius = 6.0;
    public const double MaxBallisticElevation = 45.0;
    public const double RangeBonus = 1.2;
    public const double GunshipRangeBonus = 1.3;
    public const double DefaultFighterTurnRate = 85.0;
    public const double DefaultBomberTurnRate = 60.0;
    public const double DefaultGunshipTurnRate = 90.0;
    public const double AirplaneMinThrottleFraction = 0.6;
    public const double AirTurnBackMargin = 40.0;

    public static bool IsAir(UnitDefinition? def)
    {
        return def?.IsAir == true;
    }

    public static bool IsHelicopter(UnitDefinition? def)
    {
        // Only these two ids count as helicopters; every other air unit is an airplane.
        return IsAir(def) && (string.Equals(def!.Id, "Gunship", StringComparison.Ordinal) || string.Equals(def!.Id, "F2_Gunship", StringComparison.Ordinal));
    }

    public static bool IsAirplane(UnitDefinition? def)
    {
        return IsAir(def) && !IsHelicopter(def);
    }

    public static bool IsBomber(UnitDefinition? def)
    {
        // Bomber is decided by weapon type rather than id, so a bomb-armed helicopter counts both
        // as a bomber and as a helicopter.
        return IsAir(def) && def!.WeaponType == WeaponType.Bomb;
    }

    public static bool HasFighterRangeBonus(UnitDefinition? def)
    {
        return IsAir(def) && (string.Equals(def?.Id, "Fighter", StringComparison.Ordinal) || string.Equals(def?.Id, "F2_Fighter", StringComparison.Ordinal));
    }

    public static bool HasGunshipRangeBonus(UnitDefinition? def)
    {
        return IsHelicopter(def);
    }

    /// <summary>
    /// Whether possessing this unit grants a range bonus: non-ballistic ground
    /// vehicles, fighters and gunships receive it; other units do not.
    /// </summary>
    public static bool HasRangeBonus(UnitDefinition? def)
    {
        if (def is null) return false;
        if (IsGroundVehicle(def) && !IsBallistic(def)) return true;
        if (HasFighterRangeBonus(def)) return true;
        if (HasGunshipRangeBonus(def)) return true;
        return false;
    }

    public static double AirTurnRate(UnitDefinition? def)
    {
        // Ids outside the list, and a null definition, fall back to the fighter rate of 85.
        return def?.Id switch
        {
            "Fighter" or "F2_Fighter" => DefaultFighterTurnRate,
            "Bomber" or "F2_Bomber" => DefaultBomberTurnRate,
            "Gunship" or "F2_Gunship" => DefaultGunshipTurnRate,
            _ => DefaultFighterTurnRate
        };
    }

    public static bool IsGroundVehicle(UnitDefinition? def)
    {
        return def?.Category == UnitCategory.Vehicle && def.IsAir != true;
    }

    public static double HullTurnRate(UnitDefinition? def)
    {
        if (IsAir(def))
            return AirTurnRate(def);

        // Air units are handled above. Unlisted ground ids get 55 with HeavyVehicle armor and 110
        // otherwise, and a null definition also gets 110.
        return def?.Id switch
        {
            "Humvee" => 150.0,
            "APC" => 115.0,
            "AntiAir" => DefaultLightTurnRate,
            "SupplyTruck" or "RepairVehicle" => 100.0,
            "MediumTank" => 75.0,
            "Harvester" => DefaultHeavyTurnRate,
            "HeavyTank" or "Decoy" => 50.0,
            "Artillery" => MaxBallisticElevation,
            "MCV" => 35.0,
            _ => def?.ArmorType == ArmorType.HeavyVehicle ? DefaultHeavyTurnRate : DefaultLightTurnRate,
        };
    }

    public static bool HasTurret(UnitDefinition? def)
    {
        if (!IsGroundVehicle(def)) return false;
        // Listed ids override weapon type; any other ground vehicle has a turret only when it has
        // a Cannon or AARockets weapon.
        return def!.Id switch
        {
            "MediumTank" or "HeavyTank" or "Artillery" or "AntiAir" or "Decoy" => true,
            "Humvee" or "APC" => false,
            _ => def.WeaponType is WeaponType.Cannon or WeaponType.AARockets
        };
    }

    public static double TurretTraverseRate(UnitDefinition? def)
    {
        // Unlike HasTurret, this does not check for a ground vehicle; any unlisted id, or null,
        // gets 90.
        return def?.Id switch
        {
            "MediumTank" => 90.0,
            "HeavyTank" or "Decoy" => 60.0,
            "Artillery" => 40.0,
            "AntiAir" => 140.0,
            _ => DefaultTraverseRate
        };
    }

    public static void PitchLimits(UnitDefinition? def, out double min, out double max)
    {
        // Air is checked first, so an air unit carrying AARockets still gets −75 to 30.
        if (IsAir(def)) { min = -75.0; max = 30.0; return; }
        if (IsBallistic(def)) { min = 0; max = MaxBallisticElevation; return; }
        if (def?.WeaponType == WeaponType.AARockets) { min = -5.0; max = 70.0; return; }
        min = -8.0; max = 20.0;
    }

    public static bool IsBallistic(UnitDefinition? def)
    {
        // A null MinRange, or one of 0 or less, leaves the vehicle as direct fire.
        return IsGroundVehicle(def) && def!.MinRange is double minRange && minRange > 0;
    }

    public static double BallisticImpactDistance(UnitDefinition? def, double elevationRadians)
    {
        if (def is null || !CoreLimits.Finite(elevationRadians)) return 0;
        // Elevation is clamped to 0 to π/4, where sin(2θ) peaks, so the result ranges from 0 to
        // def.Range. Example: Range 100 at π/12 gives 100 × sin(π/6) = 50.
        var elevation = Math.Max(0, Math.Min(Math.PI / 4.0, elevationRadians));
        return def.Range * Math.Sin(2 * elevation);
    }

    public static double BallisticElevationFor(UnitDefinition? def, double distance)
    {
        if (def is null || def.Range <= 0 || !CoreLimits.Finite(distance)) return 0;
        // Distances beyond Range clamp to 45 degrees and negative ones to 0. Example: distance 50
        // with Range 100 gives 0.5 × asin(0.5) = π/12 radians.
        var sine = Math.Max(0, Math.Min(1, distance / def.Range));
        return 0.5 * Math.Asin(sine);
    }
}
