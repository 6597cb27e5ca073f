namespace QuariRen.Definitions
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public sealed class DamageEffectivenessDefinition
    {
        public DamageEffectivenessDefinition(string good, string bad)
        {
            RequireLabel(good, nameof(good));
            RequireLabel(bad, nameof(bad));
            Good = good;
            Bad = bad;
        }

        public string Good { get; }

        public string Bad { get; }

        static void RequireLabel(string v, string n)
        {
            if (v == null) throw new ArgumentNullException(n);
            if (v.Length < 1 || v.Length > 4096) throw new ArgumentOutOfRangeException(n);
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if (c <= 31 || (c >= 127 && c <= 159)) throw new ArgumentException("control character not allowed", n);
            }
        }
    }

    public sealed class DamageRowDefinition
    {
        public DamageRowDefinition(string id, double infantry, double lightVehicle, double heavyVehicle, double air, double building, DamageEffectivenessDefinition effective)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            if (Array.IndexOf(WeaponIds, id) < 0) throw new ArgumentException("unknown weapon id", nameof(id));
            if (id == "None") { if (effective != null) throw new ArgumentException("None effective must be null", nameof(effective)); }
            else if (effective == null) throw new ArgumentNullException(nameof(effective));
            Id = id;
            Infantry = M(infantry, nameof(infantry));
            LightVehicle = M(lightVehicle, nameof(lightVehicle));
            HeavyVehicle = M(heavyVehicle, nameof(heavyVehicle));
            Air = M(air, nameof(air));
            Building = M(building, nameof(building));
            Effective = effective;
        }

        public string Id { get; }

        public double Infantry { get; }

        public double LightVehicle { get; }

        public double HeavyVehicle { get; }

        public double Air { get; }

        public double Building { get; }

        public DamageEffectivenessDefinition Effective { get; }

        static double M(double v, string n)
        {
            if (double.IsNaN(v) || double.IsInfinity(v) || v < 0d || v > 1000000000d) throw new ArgumentOutOfRangeException(n);
            return v;
        }

        static readonly string[] WeaponIds = new string[] { "Bullets", "Cannon", "Rockets", "AARockets", "Claws", "Sniper", "Flame", "Grenade", "Bomb", "None" };
    }

    public static class DamageDefinitions
    {
        public const string SchemaFamily = "quariren.gameplay-data";
        public const int SchemaVersion = 1;
        public const int ProtocolVersion = 1;
        public const string RulesVersion = "1.1.0";
        public const string Kind = "damage";
        public const long ContentRevision = 3;

        static readonly ReadOnlyDictionary<string, string> _sh = Hash();

        static readonly ReadOnlyDictionary<string, DamageRowDefinition> _reg = Build();
        static readonly ReadOnlyCollection<DamageRowDefinition> _all = AllOf();

        public static long? PreviousContentRevision { get; } = 2;

        public static IReadOnlyDictionary<string, string> SourceHashes { get { return _sh; } }

        public static ArmorType DefaultArmor { get { return ArmorType.LightVehicle; } }

        public static IReadOnlyDictionary<string, DamageRowDefinition> Registry { get { return _reg; } }

        public static IReadOnlyList<DamageRowDefinition> All { get { return _all; } }

        public static bool TryGet(string id, out DamageRowDefinition definition)
        {
            if (id == null) { definition = null; return false; }
            return _reg.TryGetValue(id, out definition);
        }

        public static DamageRowDefinition Get(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            DamageRowDefinition definition;
            if (!_reg.TryGetValue(id, out definition)) throw new KeyNotFoundException("unknown damage id");
            return definition;
        }

        public static double GetMultiplier(string warhead, string armor)
        {
            if (warhead == null) return 0d;
            DamageRowDefinition row;
            if (!_reg.TryGetValue(warhead, out row)) return 0d;
            double? m = Sel(row, armor);
            if (!m.HasValue) m = Sel(row, "LightVehicle");
            return m ?? 0d;
        }

        public static double CalculateDamage(double baseDamage, string warhead, string armor)
        {
            if (double.IsNaN(baseDamage) || double.IsInfinity(baseDamage) || baseDamage < 0d || baseDamage > 1000000000d)
                throw new ArgumentOutOfRangeException(nameof(baseDamage));
            double r = baseDamage * GetMultiplier(warhead, armor);
            if (double.IsNaN(r) || double.IsInfinity(r)) throw new ArgumentOutOfRangeException(nameof(baseDamage));
            return r;
        }

        static double? Sel(DamageRowDefinition row, string armor)
        {
            switch (armor)
            {
                case "Infantry": return row.Infantry;
                case "LightVehicle": return row.LightVehicle;
                case "HeavyVehicle": return row.HeavyVehicle;
                case "Air": return row.Air;
                case "Building": return row.Building;
                default: return null;
            }
        }

        static ReadOnlyDictionary<string, DamageRowDefinition> Build()
        {
            var d = new Dictionary<string, DamageRowDefinition>(StringComparer.Ordinal);
            foreach (var row in Rows()) d.Add(row.Id, row);
            return new ReadOnlyDictionary<string, DamageRowDefinition>(d);
        }

        static ReadOnlyCollection<DamageRowDefinition> AllOf()
        {
            var l = new List<DamageRowDefinition>(_reg.Values);
            l.Sort(delegate (DamageRowDefinition x, DamageRowDefinition y) { return string.CompareOrdinal(x.Id, y.Id); });
            return new ReadOnlyCollection<DamageRowDefinition>(l);
        }

        static DamageRowDefinition[] Rows()
        {
            return new DamageRowDefinition[]
            {
                new DamageRowDefinition("Bullets", 1.2d, 0.5d, 0.15d, 0.3d, 0.15d, new DamageEffectivenessDefinition("Infantry", "Tanks, Buildings")),
                new DamageRowDefinition("Cannon", 0.6d, 0.85d, 1d, 0d, 1.1d, new DamageEffectivenessDefinition("Tanks, Vehicles", "Infantry, Air")),
                new DamageRowDefinition("Rockets", 0.4d, 1d, 1d, 0.8d, 0.85d, new DamageEffectivenessDefinition("Tanks, Air", "Infantry")),
                new DamageRowDefinition("AARockets", 0.2d, 0.4d, 0.2d, 1.5d, 0.1d, new DamageEffectivenessDefinition("Air", "Everything on the ground")),
                new DamageRowDefinition("Claws", 2d, 0d, 0d, 0d, 0d, new DamageEffectivenessDefinition("Infantry", "Everything else")),
                new DamageRowDefinition("Sniper", 1d, 0.1d, 0.05d, 0d, 0.05d, new DamageEffectivenessDefinition("Infantry", "Vehicles, Buildings")),
                new DamageRowDefinition("Flame", 1.5d, 0.6d, 0.25d, 0d, 1.2d, new DamageEffectivenessDefinition("Infantry, Buildings", "Tanks")),
                new DamageRowDefinition("Grenade", 1.1d, 0.75d, 0.4d, 0d, 1d, new DamageEffectivenessDefinition("Infantry, Buildings", "Tanks")),
                new DamageRowDefinition("Bomb", 1.2d, 1.1d, 0.9d, 0d, 1.6d, new DamageEffectivenessDefinition("Buildings", "Air")),
                new DamageRowDefinition("None", 0d, 0d, 0d, 0d, 0d, null)
            };
        }

        static ReadOnlyDictionary<string, string> Hash()
        {
            var h = new Dictionary<string, string>(StringComparer.Ordinal);
            h.Add("src/shared/util/DamageTable.luau", "3e9f34e6cb2d8462a01623132e63b0a019c72c07b9c86676eb30aad8d86b3711");
            return new ReadOnlyDictionary<string, string>(h);
        }
    }
}
