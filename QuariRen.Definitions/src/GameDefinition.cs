/*
 * Holds one fixed set of game tuning values: map size, tick rates, starting economy, camera
 * limits, support-power timings, healing and repair, air movement and AI settings. A private
 * constructor sets them and the static Default property exposes the only instance. Every property
 * is get-only, so values cannot change after construction. The two AI dictionaries are also
 * wrapped read-only, so their entries cannot be altered through the properties either.
 */
namespace QuariRen.Definitions
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public sealed class GameDefinition
    {
        /// <summary>
        /// Private, so Default is the only instance. Every value is assigned here and nowhere else
        /// in the class.
        /// </summary>
        GameDefinition()
        {
            // MapWidth and MapHeight are both whole multiples of GridSize: 768 / 8 gives 96 steps
            // along each axis.
            MapWidth = 768;
            MapHeight = 768;
            GridSize = 8;
            MovementTickRate = 0.1d;
            CombatTickRate = 0.5d;
            EconomyTickRate = 1d;
            HarvesterTickRate = 0.5d;
            AITickRate = 1d;
            ReplicationTickRate = 0.1d;
            StartingCredits = 5000d;
            StartingMaxStorage = 20000d;
            CameraMinZoom = 40d;
            CameraMaxZoom = 220d;
            CameraDefaultZoom = 120d;
            CameraAngle = 55d;
            CameraPanSpeed = 80d;
            CameraEdgeScrollZone = 30;
            MaxSelectionSize = 30;
            ReplicationBytesPerUnit = 10;
            CheatsEnabled = true;
            IonCooldown = 120d;
            IonDamage = 350d;
            IonRadius = 44d;
            IonDelay = 1.5d;
            NukeCooldown = 180d;
            NukeDamage = 630d;
            NukeRadius = 64d;
            NukeDelay = 3d;
            AirdropCooldown = 90d;
            AirdropCount = 4;
            AirdropUnit = "Minigunner";
            AirdropDelay = 1.8d;
            // MapTemplate, GameMode, AirdropUnit and AIDifficulty are plain strings that nothing
            // in this class checks, so a misspelled value is not caught here.
            MapTemplate = "random";
            GameMode = "ai";
            HealRadius = 24d;
            HealRate = 18d;
            RepairRadius = 28d;
            RepairRate = 45d;
            RepairVehicleFractionPerSecond = 0.025d;
            BuildingRepairDuration = 12d;
            AirCruiseHeight = 32d;
            AirRockClearance = 12d;
            LoadRadius = 12d;
            // The value "normal" is one of the three keys in both AI dictionaries below. Looking
            // up a string other than easy, normal or hard through the indexer throws
            // KeyNotFoundException, while TryGetValue returns false.
            AIDifficulty = "normal";
            // Keys use the default case-sensitive comparer, so "Normal" does not match "normal".
            // Example: hard adds 40 to bonus income and scales build time by 0.8, while easy adds
            // nothing and scales it by 1.5. The inner Dictionary is reachable only through the
            // read-only wrapper.
            AIBonusIncome = new ReadOnlyDictionary<string, double>(new Dictionary<string, double> { { "easy", 0d }, { "normal", 0d }, { "hard", 40d } });
            AIBuildTimeMultiplier = new ReadOnlyDictionary<string, double>(new Dictionary<string, double> { { "easy", 1.5d }, { "normal", 1d }, { "hard", 0.8d } });
        }

        public int MapWidth { get; }

        public int MapHeight { get; }

        public int GridSize { get; }

        public double MovementTickRate { get; }

        public double CombatTickRate { get; }

        public double EconomyTickRate { get; }

        public double HarvesterTickRate { get; }

        public double AITickRate { get; }

        public double ReplicationTickRate { get; }

        public double StartingCredits { get; }

        public double StartingMaxStorage { get; }

        public double CameraMinZoom { get; }

        public double CameraMaxZoom { get; }

        public double CameraDefaultZoom { get; }

        public double CameraAngle { get; }

        public double CameraPanSpeed { get; }

        public int CameraEdgeScrollZone { get; }

        public int MaxSelectionSize { get; }

        public int ReplicationBytesPerUnit { get; }

        public bool CheatsEnabled { get; }

        public bool TrainingLiveEnabled { get; }

        public double IonCooldown { get; }

        public double IonDamage { get; }

        public double IonRadius { get; }

        public double IonDelay { get; }

        public double NukeCooldown { get; }

        public double NukeDamage { get; }

        public double NukeRadius { get; }

        public double NukeDelay { get; }

        public double AirdropCooldown { get; }

        public int AirdropCount { get; }

        public string AirdropUnit { get; }

        public double AirdropDelay { get; }

        public string MapTemplate { get; }

        public string GameMode { get; }

        public double HealRadius { get; }

        public double HealRate { get; }

        public double RepairRadius { get; }

        public double RepairRate { get; }

        public double RepairVehicleFractionPerSecond { get; }

        public double BuildingRepairDuration { get; }

        public double AirCruiseHeight { get; }

        public double AirRockClearance { get; }

        public double LoadRadius { get; }

        public string AIDifficulty { get; }

        public IReadOnlyDictionary<string, double> AIBonusIncome { get; }

        public IReadOnlyDictionary<string, double> AIBuildTimeMultiplier { get; }

        /// <summary>
        /// The static initializer builds the instance once, when the type is first used.
        /// </summary>
        public static GameDefinition Default { get; } = new GameDefinition();
    }
}
