/*
 * Hands out biome-specific prefabs, materials, post-processing volume profiles and sky assets from
 * one scene component that other code reaches through the static Instance. Callers pass a biome
 * name; each lookup trims and lowercases it, and an unknown name falls to temperate, or to null in
 * the pack-material pickers. Prefab picks turn an integer seed into an array index, so the same
 * seed always gives the same prefab. Material resolution swaps atlas materials from two art packs
 * for a biome's own material, and ResolveInstanced maps any material to an instancing-enabled
 * copy, either baked into the component or built once at runtime and cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuariRen.Presentation
{
    public sealed class BiomeEnvironmentPalette : MonoBehaviour
    {
        [Serializable]
        public sealed class BiomePrefabs
        {
            /// <summary>
            /// Only a label: GetBiome picks a set by its own fixed field, never by this name.
            /// </summary>
            public string biomeName;
            public GameObject[] rocks;
            public GameObject[] foliage;
            public GameObject[] mountains;
            public GameObject[] groundFeatures;
            public DecorLayer[] decor;
            public GameObject[] backgroundRing;

            public GameObject PickRock(int seed) => PickFrom(rocks, seed);
            public GameObject PickFoliage(int seed) => PickFrom(foliage, seed);
            public GameObject PickMountain(int seed) => PickFrom(mountains, seed);
            public GameObject PickGroundFeature(int seed) => PickFrom(groundFeatures, seed);

            static GameObject PickFrom(GameObject[] array, int seed)
            {
                // An unassigned or empty category gives null, so callers must handle a missing
                // prefab.
                if (array == null || array.Length == 0) return null;
                // The seed is reduced by modulo after taking its absolute value, e.g. seed -7 with
                // 3 rocks gives 7 % 3 = 1, so rocks[1].
                return array[Math.Abs(seed) % array.Length];
            }
        }

        [Serializable] public sealed class DecorLayer
        {
            public string name;
            public GameObject[] prefabs;
            public bool smallGrass;
            /// <summary>Relative selection weight.</summary>
            public float weight = 0.10f;
            public float minScale = 0.85f;
            public float maxScale = 1.15f;
            public bool castShadows = true;
            public GraphicsQuality minTier = GraphicsQuality.Low;
            [Range(0f, 1f)] public float cluster = 0.5f;
        }

        /// <summary>
        /// The biomeName initializers only label a freshly added component; values serialized in a
        /// scene or prefab replace them.
        /// </summary>
        [SerializeField] private BiomePrefabs temperate = new BiomePrefabs { biomeName = "temperate" };
        [SerializeField] private BiomePrefabs desert = new BiomePrefabs { biomeName = "desert" };
        [SerializeField] private BiomePrefabs arctic = new BiomePrefabs { biomeName = "arctic" };
        [SerializeField] private BiomePrefabs river = new BiomePrefabs { biomeName = "river" };
        [SerializeField] private BiomePrefabs wasteland = new BiomePrefabs { biomeName = "wasteland" };
        [SerializeField] private LandmarkPrefabs landmarks = new LandmarkPrefabs();
        [SerializeField] private BasePerimeterPrefabs basePerimeter = new BasePerimeterPrefabs();
        [SerializeField] private GameObject apronTile;
        [SerializeField] private ClutterEntry[] baseClutter;

        [SerializeField] private Material temperateMaterial;
        [SerializeField] private Material desertMaterial;
        [SerializeField] private Material arcticMaterial;
        [SerializeField] private Material riverMaterial;
        [SerializeField] private Material wastelandMaterial;
        [SerializeField] private Material warTemperateMaterial;
        [SerializeField] private Material warDesertMaterial;
        [SerializeField] private Material warArcticMaterial;
        [SerializeField] private Material warWastelandMaterial;

        /// <summary>
        /// Baked instancing copies, found by ResolveInstanced through the source material's name
        /// plus InstancedSuffix.
        /// </summary>
        [SerializeField] private Material[] instancedMaterials;

        [SerializeField] private Texture2D cloudCookie;
        [SerializeField] private GameObject[] skyClouds;

        public static BiomeEnvironmentPalette Instance { get; private set; }
        public GameObject ApronTile => apronTile;
        public ClutterEntry[] BaseClutter => baseClutter;
        public Texture2D CloudCookie => cloudCookie;
        public BasePerimeterPrefabs BasePerimeter => basePerimeter;
        public GameObject[] SkyCloudPrefabs => skyClouds;

        /// <summary>Atlas-backed shared material of the military/war packs (matched by the pack's own atlas
        /// naming, so prefab structure changes can't break it). Anything else passes through.</summary>
        public Material ResolveBiomeMaterial(Material mat, string biome)
        {
            // Null or empty becomes temperate, and trimming and lowercasing let " Desert" match
            // "desert".
            string b = string.IsNullOrEmpty(biome) ? "temperate" : biome.Trim().ToLowerInvariant();
            // With no material to inspect, the plain biome material is returned, which may itself
            // be null if unassigned.
            if (mat == null) return GetBiomeMaterial(b);
            Material swap = null;
            // Only atlas materials of the two packs are swapped; an unknown biome or an unassigned
            // slot leaves swap null, so the input material is kept.
            if (IsPackAtlas(mat.name, MilitaryAtlasPrefix)) swap = PickMilitary(b);
            else if (IsPackAtlas(mat.name, WarAtlasPrefix)) swap = PickWar(b);
            return swap != null ? swap : mat;
        }

        const string MilitaryAtlasPrefix = "PolygonMilitary_Mat_";
        const string WarAtlasPrefix = "Polygon_War_Material_";

        public Material ResolveInstanced(Material mat)
        {
            // Null passes through, and a material that already has instancing on needs no copy.
            if (mat == null || mat.enableInstancing) return mat;
            if (instancedMaterials != null)
            {
                // For a material named "Rock_A" the wanted copy is "Rock_A_Inst"; the first array
                // entry with that exact name wins.
                string want = mat.name + InstancedSuffix;
                for (int i = 0; i < instancedMaterials.Length; i++)
                    if (instancedMaterials[i] != null && instancedMaterials[i].name == want)
                        return instancedMaterials[i];
            }
            // Fallback: derive the sibling copy once and cache.
            Material rt;
            // The rt == null test uses Unity's object null check, so a cached copy that has since
            // been destroyed is built again instead of being returned.
            if (!s_runtimeInstanced.TryGetValue(mat, out rt) || rt == null)
            {
                if (!Application.isEditor)
                    UnityEngine.Debug.LogWarning("[CC] Decor material without baked instancing copy: " + mat.name);
                // The copy takes the source's shader and properties, gets the suffixed name, and
                // DontSave keeps it out of saved scenes; caching by source gives one copy per
                // source material.
                rt = new Material(mat);
                rt.name = mat.name + InstancedSuffix;
                rt.enableInstancing = true;
                rt.hideFlags = HideFlags.DontSave;
                s_runtimeInstanced[mat] = rt;
            }
            return rt;
        }
        public const string InstancedSuffix = "_Inst";
        /// <summary>
        /// Static, so the cache is shared by every palette and outlives any single component.
        /// </summary>
        static readonly Dictionary<Material, Material> s_runtimeInstanced = new Dictionary<Material, Material>();

        public VolumeProfile GetVolumeProfile(string biome)
        {
            // A biome without its own profile falls back to temperate, which can itself be null.
            switch (string.IsNullOrEmpty(biome) ? "temperate" : biome.Trim().ToLowerInvariant())
            {
                case "desert": return desertVolume != null ? desertVolume : temperateVolume;
                case "arctic": return arcticVolume != null ? arcticVolume : temperateVolume;
                case "river": return riverVolume != null ? riverVolume : temperateVolume;
                case "wasteland": return wastelandVolume != null ? wastelandVolume : temperateVolume;
                default: return temperateVolume;
            }
        }

        [SerializeField] private VolumeProfile temperateVolume;
        [SerializeField] private VolumeProfile desertVolume;
        [SerializeField] private VolumeProfile arcticVolume;
        [SerializeField] private VolumeProfile riverVolume;
        [SerializeField] private VolumeProfile wastelandVolume;

        public BiomePrefabs GetBiome(string biome)
        {
            // Only null becomes temperate here; empty or whitespace trims to "" and reaches the
            // default, with the same result.
            switch ((biome ?? "temperate").Trim().ToLowerInvariant())
            {
                case "desert": return desert;
                case "arctic": return arctic;
                case "river": return river;
                case "wasteland": return wasteland;
                default: return temperate;
            }
        }

        /// <summary>
        /// GetBiome returns a serialized field, so the null-conditional only matters if that field
        /// was cleared.
        /// </summary>
        public GameObject GetRock(string biome, int seed) => GetBiome(biome)?.PickRock(seed);
        public GameObject GetFoliage(string biome, int seed) => GetBiome(biome)?.PickFoliage(seed);
        public GameObject GetMountain(string biome, int seed) => GetBiome(biome)?.PickMountain(seed);
        public GameObject GetGroundFeature(string biome, int seed) => GetBiome(biome)?.PickGroundFeature(seed);

        public BiomePrefabs Temperate => temperate;
        public BiomePrefabs Desert => desert;
        public BiomePrefabs Arctic => arctic;
        public BiomePrefabs River => river;
        public BiomePrefabs Wasteland => wasteland;
        public LandmarkPrefabs Landmarks => landmarks;

        /// <summary>
        /// A missing landmarks object yields null instead of throwing.
        /// </summary>
        public GameObject GetIntactCivilian(int seed) => landmarks?.Pick(landmarks.intactCivilianBuildings, seed);
        public GameObject GetRuinedCivilian(int seed) => landmarks?.Pick(landmarks.ruinedCivilianBuildings, seed);
        public GameObject GetIntactMilitary(int seed) => landmarks?.Pick(landmarks.intactMilitaryBuildings, seed);
        public GameObject GetRuinedMilitary(int seed) => landmarks?.Pick(landmarks.ruinedMilitaryBuildings, seed);
        public GameObject GetDefensiveProp(int seed) => landmarks?.Pick(landmarks.defensiveProps, seed);
        public GameObject GetFortification(int seed) => landmarks?.Pick(landmarks.fortifications, seed);
        public GameObject GetBattlefieldCrater(int seed) => landmarks?.Pick(landmarks.battlefieldCraters, seed);
        public GameObject GetMilitaryInfrastructure(int seed) => landmarks?.Pick(landmarks.militaryInfrastructure, seed);
        public GameObject GetDestroyedVehicle(int seed) => landmarks?.Pick(landmarks.destroyedVehicles, seed);
        public GameObject GetClutterProp(int seed) => landmarks?.Pick(landmarks.clutterProps, seed);

        [Serializable]
        public sealed class LandmarkPrefabs
        {
            public GameObject[] intactCivilianBuildings;
            public GameObject[] ruinedCivilianBuildings;
            public GameObject[] intactMilitaryBuildings;
            public GameObject[] ruinedMilitaryBuildings;
            public GameObject[] defensiveProps;
            public GameObject[] fortifications;
            public GameObject[] battlefieldCraters;
            public GameObject[] militaryInfrastructure;
            public GameObject[] destroyedVehicles;
            public GameObject[] clutterProps;

            public GameObject Pick(GameObject[] array, int seed)
            {
                if (array == null || array.Length == 0) return null;
                return array[Math.Abs(seed) % array.Length];
            }
        }

        [Serializable]
        public sealed class BasePerimeterPrefabs
        {
            public GameObject wall;
            public GameObject tower;
            public GameObject sandbag;
            public GameObject razorWire;
            public GameObject lightPole;
            public GameObject[] trenchStraight;
            public GameObject trenchPile;
        }

        [Serializable]
        public sealed class ClutterEntry
        {
            public GameObject prefab;
            public float weight = 0.10f;
            public float minScale = 0.9f;
            public float maxScale = 1.1f;
        }

        public Material TemperateMaterial => temperateMaterial;
        public Material DesertMaterial => desertMaterial;
        public Material ArcticMaterial => arcticMaterial;
        public Material RiverMaterial => riverMaterial;
        public Material WastelandMaterial => wastelandMaterial;
        public Material WarTemperateMaterial => warTemperateMaterial;
        public Material WarDesertMaterial => warDesertMaterial;
        public Material WarArcticMaterial => warArcticMaterial;
        public Material WarWastelandMaterial => warWastelandMaterial;
        public Material GetBiomeMaterial(string biome)
        {
            switch ((biome ?? "temperate").Trim().ToLowerInvariant())
            {
                case "desert": return desertMaterial;
                case "arctic": return arcticMaterial;
                // River falls back to temperate and wasteland to desert, while desert and arctic
                // return their own field even when it is null.
                case "river": return riverMaterial != null ? riverMaterial : temperateMaterial;
                case "wasteland": return wastelandMaterial != null ? wastelandMaterial : desertMaterial;
                default: return temperateMaterial;
            }
        }

        public void ApplyBiomeMaterial(GameObject instance, string biome)
        {
            if (instance == null) return;
            // Normalized once so PickMilitary and PickWar can switch on the exact lowercase name.
            string b = string.IsNullOrEmpty(biome) ? "temperate" : biome.Trim().ToLowerInvariant();
            // Passing true also reaches inactive children, so hidden parts are recoloured too.
            foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
            {
                // Only the first material slot of each renderer is examined and replaced.
                Material m = r.sharedMaterial;
                // A renderer with no material gets the plain biome material, but only when one is
                // assigned.
                if (m == null) { Material want = GetBiomeMaterial(b); if (want != null) r.sharedMaterial = want; continue; }
                string n = m.name;
                if (IsPackAtlas(n, MilitaryAtlasPrefix))
                {
                    Material pick = PickMilitary(b);
                    if (pick != null) r.sharedMaterial = pick;
                }
                else if (IsPackAtlas(n, WarAtlasPrefix))
                {
                    Material pick = PickWar(b);
                    if (pick != null) r.sharedMaterial = pick;
                }
            }
        }

        /// <summary>
        /// Case-sensitive prefix test followed by a two-digit atlas number, e.g. the military
        /// prefix followed by "02_A" matches, while the same prefix followed by "05" does not.
        /// </summary>
        static bool IsPackAtlas(string matName, string prefix)
        {
            if (!matName.StartsWith(prefix, StringComparison.Ordinal)) return false;
            string rest = matName.Substring(prefix.Length);
            return rest.StartsWith("01", StringComparison.Ordinal) || rest.StartsWith("02", StringComparison.Ordinal) ||
                   rest.StartsWith("03", StringComparison.Ordinal) || rest.StartsWith("04", StringComparison.Ordinal);
        }

        /// <summary>
        /// Expects an already normalized name; any other name returns null so the caller keeps the
        /// original material.
        /// </summary>
        Material PickMilitary(string b)
        {
            switch (b)
            {
                case "desert": return desertMaterial;
                case "arctic": return arcticMaterial;
                case "wasteland": return wastelandMaterial;
                case "river": return riverMaterial != null ? riverMaterial : temperateMaterial;
                case "temperate": return temperateMaterial;
                default: return null;
            }
        }
        /// <summary>
        /// River and temperate share one war material, and unlike GetBiomeMaterial there is no
        /// fallback when a slot is null.
        /// </summary>
        Material PickWar(string b)
        {
            switch (b)
            {
                case "desert": return warDesertMaterial;
                case "arctic": return warArcticMaterial;
                case "wasteland": return warWastelandMaterial;
                case "river":
                case "temperate": return warTemperateMaterial;
                default: return null;
            }
        }

        /// <summary>
        /// The first palette to wake becomes Instance, and later ones never replace it; OnDestroy
        /// clears it only if the destroyed palette is the registered one.
        /// </summary>
        void Awake() { if (Instance == null) Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
