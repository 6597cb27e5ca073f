// BATCH C — CONDITIONED: one factional read of the Syndicate tuning table.
// Every peel multiplier (blast, cost, HP, speed) is applied in the catalog reads,
// where a cached definition cannot be mutated: the built definition is a derived
// cache entry, never a mutation of Vanguard's value object. Vanguard/Neutral
// identifiers resolve to themselves, so each Syndicate identity reads its OWN
// tuning through the catalog.
#nullable enable
using System;
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Shared factional form factors for the peeled (Syndicate) identity:
    /// "slightly weaker with higher risk" and "cheap power, higher scud abuse".
    /// These are multipliers applied at one tuning seam; they do not alter
    /// Vanguard numbers.
    /// </summary>
    public static class FactionConfig
    {
        // --- Syndicate factional form factors (1.00 Vanguard baseline) ---
        public const double InfantryCost = 0.80;   // cheaper on principle, not by mechanic
        /// <summary>
        /// These are multipliers on the Vanguard base value, where 1.00 means unchanged. They are
        /// applied only through the fold, at 0.001 precision.
        /// </summary>
        public const double InfantryBuildTime = 0.80;
        public const double InfantrySpeed = 1.10;
        public const double InfantryHp = 0.85;
        public const double VehicleCost = 0.85;
        public const double VehicleBuildTime = 0.90;
        public const double VehicleSpeed = 1.10;
        public const double VehicleHp = 0.85;
        public const double BuildingCost = 0.85;
        public const double BuildingHp = 0.85;

        /// <summary>The Scud blast factor.</summary>
        public const double ScudBlastFactor = 0.6;

        // Scud launcher post-impact zone: duration, damage per second, the factors
        // applied to vehicles and buildings, and the zone cap.
        public const double ScudZoneSeconds = 45.0;
        /// <summary>
        /// The three factors below scale this damage per second for vehicles and buildings. At 22
        /// dps, vehicles take 13.2 and buildings take 5.5.
        /// </summary>
        public const double ScudZoneDps = 22.0;
        public const double ScudZoneVehicleFactor = 0.6;
        public const double ScudZoneBuildingFactor = 0.25;
        /// <summary>
        /// This is the zone cap, given as a count.
        /// </summary>
        public const int ScudZoneCap = 8;

        // --- Scavenger recycle-on-destroy (peeled only) ---
        public const double ScavengerRecycleSeconds = 1.5;
        /// <summary>
        /// These are the Scavenger recycle-on-destroy timing and credit amounts.
        /// </summary>
        public const double ScavengerRecycleCredits = 200.0;

        /// <summary>
        /// Infantry tuning: cost and build time are fixed at the class factors. The per-unit hp and
        /// speed arguments multiply the class factors, so for example Medic HP = 0.85 * 0.8 = 0.68.
        /// Damage, interval and splash are taken as given.
        /// </summary>
        private static UnitTuning Inf(string en, string ro,
            double hp = 1.0, double speed = 1.0, double damage = 1.0,
            double attackInterval = 1.0, double splashAdd = 0.0) => new UnitTuning
            {
                NameEn = en, NameRo = ro,
                Cost = FactionConfig.InfantryCost,
                BuildTime = FactionConfig.InfantryBuildTime,
                Hp = FactionConfig.InfantryHp * hp, Speed = FactionConfig.InfantrySpeed * speed,
                Damage = damage, AttackInterval = attackInterval, SplashAdd = splashAdd,
            };

        /// <summary>
        /// Vehicle tuning works the same way as infantry. The harvestCapacity factor only matters
        /// for units whose base defines a capacity.
        /// </summary>
        private static UnitTuning Veh(string en, string ro,
            double hp = 1.0, double speed = 1.0, double damage = 1.0,
            double attackInterval = 1.0, double harvestCapacity = 1.0) => new UnitTuning
            {
                NameEn = en, NameRo = ro,
                Cost = FactionConfig.VehicleCost, BuildTime = FactionConfig.VehicleBuildTime,
                Hp = FactionConfig.VehicleHp * hp, Speed = FactionConfig.VehicleSpeed * speed,
                Damage = damage, AttackInterval = attackInterval,
                HarvestCapacity = harvestCapacity,
            };

        /// <summary>
        /// Building defaults of 0.85 repeat BuildingCost and BuildingHp rather than reading those
        /// constants. Changing the constants does not change these defaults. Passing 1 keeps the
        /// base value, as for Mine and ConstructionYard.
        /// </summary>
        private static BuildingTuning Bld(string en, string ro,
            double cost = 0.85, double hp = 0.85, double power = 1.0, double defenseRange = 1.0)
            => new BuildingTuning
            {
                NameEn = en, NameRo = ro, Cost = cost, Hp = hp, Power = power,
                DefenseRange = defenseRange,
            };

        /// <summary>The Syndicate unit content table (exactly twenty-two ids = the Barracks/Warfactory/Airfield output).</summary>
        public static readonly IReadOnlyDictionary<string, UnitTuning> SyndicateUnits =
            new Dictionary<string, UnitTuning>(StringComparer.Ordinal)
            {
                // Barracks — cheap infantry "profiles over one pool".
                ["Minigunner"]    = Inf("Strike Trooper", "Trupier de Asalt", attackInterval: 0.85),
                ["RocketSoldier"] = Inf("Rocket Trooper", "Trupier cu Rachete", splashAdd: 2.0),
                ["Grenadier"]     = Inf("Demolition Sapper", "Genist Demolator", speed: 0.95, damage: 1.15),
                ["Flamethrower"]  = Inf("Scorcher", "Incendiator"),
                ["Medic"]         = Inf("Field Healer", "Sanitar de Câmp", hp: 0.8),
                ["Engineer"]      = Inf("Saboteur", "Sabotor"),
                ["Sniper"]        = Inf("Covert Assassin", "Asasin Ascuns"),
                ["AttackDog"]     = Inf("Attack Hound", "Câine de Atac", speed: 1.05),

                // Warfactory — the mod-garage roster.
                ["Humvee"]       = Veh("Raider SUV", "SUV de Raid", hp: 0.8, damage: 1.25),
                ["MediumTank"]   = Veh("Scorpion Tank", "Tanc Scorpion", speed: 1.2),
                ["HeavyTank"]    = Veh("Marauder Tank", "Tanc Marauder", speed: 1.05, damage: 1.1),
                ["APC"]          = Veh("Assault Carrier", "Transportor de Asalt"),
                ["Artillery"]    = Veh("Rocket Pod Truck", "Camion cu Rachete"),
                ["AntiAir"]      = Veh("Missile Carrier", "Transportor de Rachete", damage: 0.85, attackInterval: 0.85),
                ["Harvester"]    = Veh("Scavenger Rig", "Recuperator", speed: 1.15, harvestCapacity: 0.8),
                ["RepairVehicle"] = Veh("Field Mechanic", "Mecanic de Câmp"),
                ["SupplyTruck"]  = Veh("Logistics Tanker", "Cisternă Logistică"),
                ["Decoy"]        = Veh("Marauder Decoy", "Momeală Marauder", speed: 1.05, damage: 1.1),
                ["MCV"]          = Veh("Mobile Field HQ", "Cartier Mobil de Campanie"),

                // Airfield — cheaper voxel rotor/jet, same two weapon archetypes.
                ["Gunship"]  = Veh("Sting Gunship", "Elicopter Sting", hp: 1.2941176470588236),
                ["Fighter"]  = Veh("Delta Striker", "Delta Striker"),
                ["Bomber"]   = Veh("Attack Drone", "Dronă de Atac"),
            };

        /// <summary>The Syndicate building content table (exactly sixteen ids).</summary>
        public static readonly IReadOnlyDictionary<string, BuildingTuning> SyndicateBuildings =
            new Dictionary<string, BuildingTuning>(StringComparer.Ordinal)
            {
                ["ConstructionYard"]    = Bld("Command Bunker", "Buncăr de Comandă", cost: 1, hp: 1),
                ["PowerPlant"]          = Bld("Bio-Fuel Generator", "Generator Bio-Combustibil", cost: 0.7, power: 0.8),
                ["Refinery"]            = Bld("Smuggler Refinery", "Rafinărie Contrabandă"),
                ["Barracks"]            = Bld("Camp Barracks", "Tabără de Recrutare"),
                ["WarFactory"]          = Bld("Mod Workshop", "Atelier Blindaje"),
                ["Airfield"]            = Bld("Helipad & Airstrip", "Heliport și Pistă"),
                ["GuardTower"]          = Bld("Sniper Nest", "Cuib de Lunetist", defenseRange: 1.1),
                ["AATower"]             = Bld("Flak Emplacement", "Amplasament Flak"),
                ["AntiTankBunker"]      = Bld("Camouflaged Bunker", "Buncăr Camuflat"),
                ["Wall"]                = Bld("Reinforced Wall", "Zid Ranforsat"),
                ["NuclearSilo"]         = Bld("Scud Launcher", "Lansator Scud"),
                ["TiberiumSilo"]        = Bld("Crystal Cache", "Ascunzătoare Cristale"),
                ["CommunicationsCenter"] = Bld("Radio Outpost", "Post de Radio"),
                ["ServiceDepot"]        = Bld("Chop Shop", "Atelier de Reparații"),
                ["Mine"]                = Bld("Mine", "Mină", cost: 1, hp: 1),
                ["OilDerrick"]          = Bld("Oil Derrick", "Sondă", cost: 1, hp: 1),
            };
    }

    /// <summary>
    /// The Batch C conditioned read: the single factional seam through which every
    /// interface identity resolves its content. The static <see cref="UnitDefinitions"/>/
    /// <see cref="BuildingDefinitions"/> tables stay the sole definition source, and a
    /// Syndicate read yields a derived definition built from that source lazily and
    /// cached for later reads.
    /// </summary>
    public static class FactionCatalog
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, UnitDefinition> SyndicateUnitCache = new Dictionary<string, UnitDefinition>(StringComparer.Ordinal);
        private static readonly Dictionary<string, BuildingDefinition> SyndicateBuildingCache = new Dictionary<string, BuildingDefinition>(StringComparer.Ordinal);

        /// <summary>Resolve a unit definition for a faction's read (Vanguard/Neutral = the static def itself).</summary>
        public static bool TryUnit(Faction faction, string id, out UnitDefinition? definition)
        {
            definition = null;
            // A null id or an id unknown to the base table fails for every faction. Tuning alone
            // never makes an id resolvable.
            if (id == null || !UnitDefinitions.TryGet(id, out UnitDefinition? @base) || @base == null) return false;
            // A non-Syndicate faction, or a Syndicate id with no tuning entry, gets back the
            // shared base instance itself.
            if (faction != Faction.Syndicate || !FactionConfig.SyndicateUnits.TryGetValue(id, out UnitTuning tuning))
            {
                definition = @base;
                return true;
            }
            // A single lock guards both caches. That way concurrent first reads build and store at
            // most one definition per id, and every later read returns that same instance.
            lock (Gate)
            {
                // Definitions are folded lazily on first request. The cache is never cleared, so
                // the base tables must be fully set up before the first Syndicate read.
                if (!SyndicateUnitCache.TryGetValue(id, out UnitDefinition? cached))
                {
                    cached = Fold(@base, tuning);
                    SyndicateUnitCache[id] = cached;
                }
                definition = cached;
            }
            return true;
        }

        /// <summary>Resolve, throwing on an unknown id.</summary>
        public static UnitDefinition Unit(Faction faction, string id)
        {
            if (!TryUnit(faction, id, out UnitDefinition? definition) || definition == null)
            {
                throw new KeyNotFoundException(id);
            }
            return definition;
        }

        /// <summary>Resolve a building definition for a faction's read.</summary>
        public static bool TryBuilding(Faction faction, string id, out BuildingDefinition? definition)
        {
            definition = null;
            if (id == null || !BuildingDefinitions.TryGet(id, out BuildingDefinition? @base) || @base == null) return false;
            if (faction != Faction.Syndicate || !FactionConfig.SyndicateBuildings.TryGetValue(id, out BuildingTuning tuning))
            {
                definition = @base;
                return true;
            }
            // Same locking and caching rule as the unit path, using the building cache.
            lock (Gate)
            {
                if (!SyndicateBuildingCache.TryGetValue(id, out BuildingDefinition? cached))
                {
                    cached = Fold(@base, tuning);
                    SyndicateBuildingCache[id] = cached;
                }
                definition = cached;
            }
            return true;
        }

        /// <summary>Resolve, throwing on an unknown id.</summary>
        public static BuildingDefinition Building(Faction faction, string id)
        {
            if (!TryBuilding(faction, id, out BuildingDefinition? definition) || definition == null)
            {
                throw new KeyNotFoundException(id);
            }
            return definition;
        }

        /// <summary>A player's faction read off the roster (conditioned seam); unknown/absent owner = Vanguard.</summary>
        public static Faction FactionOf(MatchState? state, long owner)
        {
            // A null state, owner 0, or an owner missing from the roster all count as Vanguard, so
            // unknown owners read the base definitions.
            if (state == null || owner == 0 || !state.TryGetPlayer(owner, out RosterEntry entry) || entry == null) return Faction.Vanguard;
            return entry.Faction;
        }

        /// <summary>Resolve a unit for the given owner's faction through the conditioned seam.</summary>
        public static bool TryUnitFor(MatchState? state, long owner, string id, out UnitDefinition? definition)
        {
            return TryUnit(FactionOf(state, owner), id, out definition);
        }

        /// <summary>Resolve a building for the given owner's faction through the conditioned seam.</summary>
        public static bool TryBuildingFor(MatchState? state, long owner, string id, out BuildingDefinition? definition)
        {
            return TryBuilding(FactionOf(state, owner), id, out definition);
        }

        /// <summary>The faction-displayed name (the coalition's own vocabulary where the peel applies, else the catalog's English name).</summary>
        public static string DisplayName(Faction faction, string id, bool romanian = false)
        {
            if (id == null) return string.Empty;
            if (faction == Faction.Syndicate)
            {
                // A Romanian name is used only when one is requested and it is non-empty.
                // Otherwise the English name is returned. Unit ids are checked before building
                // ids.
                if (FactionConfig.SyndicateUnits.TryGetValue(id, out UnitTuning u)) return romanian && u.NameRo.Length > 0 ? u.NameRo : u.NameEn;
                if (FactionConfig.SyndicateBuildings.TryGetValue(id, out BuildingTuning b)) return romanian && b.NameRo.Length > 0 ? b.NameRo : b.NameEn;
            }
            // Non-Syndicate reads and untuned ids fall back to the base display name, and then to
            // the raw id if nothing else matches.
            if (UnitDefinitions.TryGet(id, out UnitDefinition? baseUnit) && baseUnit != null) return baseUnit.DisplayName;
            if (BuildingDefinitions.TryGet(id, out BuildingDefinition? baseBuilding) && baseBuilding != null) return baseBuilding.DisplayName;
            return id;
        }

        /// <summary>The faction's own identity name (UI vocabulary only).</summary>
        public static string FactionName(Faction faction, bool romanian = false)
        {
            // Every faction other than Syndicate, Neutral included, shows the Vanguard name.
            if (faction == Faction.Syndicate) return romanian ? "Coaliția Scorpionului" : "Scorpion Coalition";
            return romanian ? "Comandamentul Atlantic" : "Atlantic Command";
        }

        /// <summary>
        /// THE PEEL'S PURE FOLD: applies the factional form factors at this one seam
        /// only — costs on a 5-credit grid, ranges/hp/timers on a 0.001 grid.
        /// </summary>
        private static double R(double v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Rounds to the nearest multiple of 5, with halves rounding away from zero. For example, a
        /// base cost of 100 at 0.85 gives 85, and a base cost of 130 at 0.85 gives 110.5, then
        /// 22.1, then 22, then 110.
        /// </summary>
        private static double Money(double v) => Math.Round(v / Money5, MidpointRounding.AwayFromZero) * Money5;

        /// <summary>The 5-credit settlement grid.</summary>
        private const double Money5 = 5.0;

        /// <summary>
        /// Builds a Syndicate unit from the shared base without touching it. Each stat is base
        /// times the tuning factor, rounded to 0.001, and cost goes to the 5-credit grid. For
        /// example, Minigunner's attack rate is base times 0.85, and Humvee's HP is base times 0.85
        /// * 0.8 = 0.68.
        /// </summary>
        private static UnitDefinition Fold(UnitDefinition d, UnitTuning t)
        {
            double range = R(d.Range * t.Range);
            // A minimum range is clamped to the folded range, so that a range factor below 1 can
            // never leave MinRange above Range. A missing MinRange stays null.
            double? minRange = d.MinRange.HasValue ? Math.Min(d.MinRange.Value, range) : (double?)null;
            // When the base has no splash, a positive SplashAdd becomes the whole splash value, so
            // RocketSoldier gets 2.0. If SplashAdd is 0 the splash stays null rather than 0.
            double? splash = d.Splash.HasValue ? R(d.Splash.Value + t.SplashAdd) : (t.SplashAdd > 0.0 ? t.SplashAdd : (double?)null);
            // Harvest capacity is scaled only where the base defines it. For Harvester it is base
            // * 0.8, and for every other unit it stays null.
            double? harvest = d.HarvestCapacity.HasValue ? R(d.HarvestCapacity.Value * t.HarvestCapacity) : (double?)null;
            return new UnitDefinition(
                d.Id,
                t.NameEn.Length > 0 ? t.NameEn : d.DisplayName,
                d.Category,
                d.ProducedAt,
                R(d.Speed * t.Speed),
                R(d.Hp * t.Hp),
                R(d.Damage * t.Damage),
                R(d.AttackRate * t.AttackInterval),
                range,
                Money(d.Cost * t.Cost),
                R(d.BuildTime * t.BuildTime),
                d.WeaponType,
                d.ArmorType,
                d.IsHarvester,
                harvest,
                d.HarvestRate,
                d.ModelScale,
                d.Footprint,
                minRange,
                splash,
                d.IsAir,
                d.CanHitAir,
                d.TargetsOnly,
                d.Heals,
                d.Repairs,
                d.IsTransport,
                d.Capacity,
                d.Ability,
                d.Prerequisites);
        }

        /// <summary>
        /// Builds a Syndicate building from the base. Only name, HP, cost, build time, power,
        /// defense range and defense damage take tuning factors. Every other field is copied from
        /// the base as is.
        /// </summary>
        private static BuildingDefinition Fold(BuildingDefinition d, BuildingTuning t)
        {
            // The id is kept so that lookups, caches and prerequisites that key on content ids
            // still match the derived definition.
            string id = d.Id; // structure tags/ids stay the stable content ids
            string name = t.NameEn.Length > 0 ? t.NameEn : d.DisplayName;
            double hp = R(d.Hp * t.Hp);
            double cost = Money(d.Cost * t.Cost);
            double build = R(d.BuildTime * t.BuildTime);
            int fx = d.FootprintX, fz = d.FootprintZ;
            double power = R(d.EnergyProduction * t.Power);
            double consume = d.EnergyConsumption;
            // The power source is always set to null in the derived building, whatever value the
            // base definition had.
            string? powerSource = null;
            ArmorType armor = d.ArmorType;
            IReadOnlyList<string>? produce = d.CanProduce;
            double storage = d.ProvidesStorage;
            string? spawns = d.SpawnsUnit;
            bool? def = d.IsDefense;
            double? defRange = d.DefenseRange.HasValue ? R(d.DefenseRange.Value * t.DefenseRange) : (double?)null;
            double? defDmg = d.DefenseDamage.HasValue ? R(d.DefenseDamage.Value * t.DefenseDamage) : (double?)null;
            double? defRate = d.DefenseRate;
            WeaponType? defWeapon = d.DefenseWeapon;
            bool? defAir = d.DefenseCanHitAir;
            bool? defTargets = d.DefenseTargetsOnlyAir;
            bool? mine = d.IsMine;
            double? mineDmg = d.MineDamage;
            double? mineRadius = d.MineRadius;
            bool? repairs = d.RepairsUnits;
            double? income = d.NeutralIncome;
            double? bonus = d.CaptureBonus;
            return new BuildingDefinition(
                id, name, hp, cost, build, fx, fz, power, consume, powerSource, armor, produce,
                storage, spawns, def, defRange, defDmg, defRate, defWeapon, defAir, defTargets,
                mine, mineDmg, mineRadius, repairs, income, bonus, d.Prerequisites);
        }
    }

    /// <summary>
    /// A structure's saved footprint as one read-only snapshot: the integrity outline
    /// with its live HP state, who holds it, its garrison roster, and how many
    /// garrison slots it advertises.
    /// </summary>
    public sealed class GarrisonStructureSnapshot
    {
        public int Index { get; }
        public LandmarkRole Role { get; }
        public WorldPosition Center { get; }
        public double SizeX { get; }
        public double SizeZ { get; }
        public double Height { get; }
        public StructureState State { get; }
        public double HitPoints { get; }
        public double MaxHitPoints { get; }

        /// <summary>Who holds the structure — owner id (0 = free). Read-only presentation.</summary>
        public long OccupantOwner { get; }

        /// <summary>The occupant's team; 0 = free.</summary>
        public int OccupantTeam { get; }

        /// <summary>
        /// The garrison roster, in saved seat order (lower index = earlier arrival):
        /// who holds which numbered slot, read only. Empty when no occupants were given.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<EntityKey> Occupants { get; }

        /// <summary>The advertised capacity for this structure's role (0 = none).</summary>
        public int Slots { get; }

        /// <summary>Normalized HP for the outline's tint.</summary>
        public double HealthFraction
            => MaxHitPoints > 0.0
                ? Math.Max(0.0, Math.Min(1.0, HitPoints / MaxHitPoints))
                : 0.0;

        /// <summary>
        /// The occupants list is copied before it is wrapped, so later changes to the caller's list
        /// do not reach the snapshot. A null list gives an empty roster.
        /// </summary>
        public GarrisonStructureSnapshot(int index, LandmarkRole role, WorldPosition center,
            double sizeX, double sizeZ, double height, StructureState state, double hp, double maxHp,
            long occupantOwner, int occupantTeam, IList<EntityKey>? occupants, int slots)
        {
            Index = index;
            Role = role;
            Center = center;
            SizeX = sizeX;
            SizeZ = sizeZ;
            Height = height;
            State = state;
            HitPoints = hp;
            MaxHitPoints = maxHp;
            OccupantOwner = occupantOwner;
            OccupantTeam = occupantTeam;
            Occupants = new System.Collections.ObjectModel.ReadOnlyCollection<EntityKey>(
                new List<EntityKey>(occupants ?? Array.Empty<EntityKey>()));
            Slots = slots;
        }
    }
}
