namespace QuariRen.Core
{
    /// <summary>
    /// Mid-map control tunables — numeric constants surfaced here rather
    /// than repeated as magic numbers across siege and its tests.
    /// </summary>
    public static class MapControlConfig
    {
        /// <summary>
        /// CaptureRadius is in world units, while FootprintCells, PlacementSearchCells and
        /// RadioVisionCells are counted in grid cells.
        /// </summary>
        public const double CaptureRadius = 14.0;

        public const double CaptureSeconds = 10.0;

        // A captured spot grants a small flat unit bonus.
        public const int CaptureBonusUnits = 3;

        public const double CaptureBonusMultiplier = 1.25;

        /// <summary>
        /// FootprintCells is a length counted in grid cells, not in world units.
        /// </summary>
        public const int FootprintCells = 2;

        public const int PlacementSearchCells = 14;

        public const double MinBaseDistance = 120.0;

        public const double BridgeClearance = 16.0;

        /// <summary>
        /// Both flank values are fractions of a map dimension and are expected to stay between 0
        /// and 1.
        /// </summary>
        public const double FlankAxisFraction = 0.22;

        public const double FlankSideFraction = 0.28;
        public const int RadioVisionCells = 24;

        public const double FuelIncomeAmount = 25.0;

        /// <summary>
        /// At 25 fuel every 5 seconds, the steady income is 5 fuel per second.
        /// </summary>
        public const double FuelIncomeInterval = 5.0;

        // Hospital restores crews inside its radius.
        public const double HospitalRadius = 16.0;

        public const double HospitalHealPerSecond = 6.0;

        public const double BridgeMaxHp = 2500.0;

        public const double BridgeSplashFactor = 0.5;

        /// <summary>
        /// Repair restores this fraction of BridgeMaxHp; at 0.5 that is 1250 hp.
        /// </summary>
        public const double BridgeRepairFraction = 0.5;

        /// <summary>Repair reach around a bridge anchor.</summary>
        public const double BridgeRepairReach = 10.0;

        public const double BridgeAnchorOffset = 8.0;

        /// <summary>Cap on the pending bridge-hit list.</summary>
        public const int MaxPendingBridgeHits = 256;

        /// <summary>Whether a weapon counts as bridge damage; shares the
        /// structure-damage rule in GameplayConfig.</summary>
        public static bool IsBridgeDamageWeapon(string weapon)
        {
            return GameplayConfig.IsStructureDamageWeapon(weapon);
        }

        public const string CollapseWeapon = "BridgeCollapse";

        /// <summary>
        /// This is 2^53 - 1024, the exact-integer ceiling minus 1024; IDs counted up from it stay
        /// exactly representable for the first 1024 footprints.
        /// </summary>
        public const long MapFootprintIdBase = 9007199254739967L;
    }
}
