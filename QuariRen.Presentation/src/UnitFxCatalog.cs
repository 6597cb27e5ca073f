using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Authored FX catalog covering the kit the spawn/weapon layers must dress: variant wreck
    /// props per unit definition, candidate rubble props, hostile camo variants per biome, and
    /// the shared fire/smoke/explosion/tracer prefabs. It is loaded once through a stable
    /// Resources path (CCUnitFxCatalog); its prefabs are serialized references, never literal paths.
    /// </summary>
    [CreateAssetMenu(menuName = "QuariRen/Unit FX Catalog", fileName = "CCUnitFxCatalog")]
    public sealed class UnitFxCatalog : ScriptableObject
    {
        /// <summary>Stable Resources path. Never hard-code the Render asset path directly elsewhere.</summary>
        public const string ResourcePath = "CCUnitFxCatalog";
        /// <summary>
        /// Editor-side location of the same asset; it must sit under a Resources folder for
        /// ResourcePath to find it at runtime.
        /// </summary>
        public const string AssetPath = "Assets/CC/Resources/CCUnitFxCatalog.asset";

        /// <summary>
        /// Arrays default to empty so an unconfigured asset reads as "no content" rather than null,
        /// though serialization or SetContent can still leave them null-checked below.
        /// </summary>
        [SerializeField] private WreckCatalogEntry[] wrecks = Array.Empty<WreckCatalogEntry>();
        [SerializeField] private GameObject[] rubble = Array.Empty<GameObject>();
        [SerializeField] private CamoCatalogEntry[] hostileCamo = Array.Empty<CamoCatalogEntry>();
        [SerializeField] private GameObject wreckFire;
        [SerializeField] private GameObject wreckSmoke;
        [SerializeField] private GameObject bomb;
        [SerializeField] private GameObject tracer;

        /// <summary>
        /// Built lazily from wrecks on first lookup and cleared whenever content changes or the
        /// asset is enabled.
        /// </summary>
        private Dictionary<string, GameObject> wreckIndex;
        private static UnitFxCatalog cached;
        /// <summary>
        /// Separates "never tried" from "tried and found nothing", so a missing asset is not
        /// re-requested from Resources on every access.
        /// </summary>
        private static bool loadAttempted;

        public GameObject WreckFire => wreckFire;
        public GameObject WreckSmoke => wreckSmoke;
        public GameObject Bomb => bomb;
        public GameObject Tracer => tracer;
        public int WreckCount => wrecks == null ? 0 : wrecks.Length;
        public int RubbleCount => rubble == null ? 0 : rubble.Length;

        /// <summary>
        /// Resources-backed shared catalog, loaded once. Null when the stable asset is absent
        /// (every consumer then keeps its procedural/debug fallback). Use ResetShared() in tests
        /// to make sure the next access actually re-reads Resources.
        /// </summary>
        public static UnitFxCatalog Shared
        {
            get
            {
                // Only the first access while nothing is cached hits Resources; a failed load
                // stays null until ResetShared.
                if (cached == null && !loadAttempted)
                {
                    loadAttempted = true;
                    cached = Resources.Load<UnitFxCatalog>(ResourcePath);
                }
                return cached;
            }
        }

        public static void ResetShared()
        {
            cached = null;
            loadAttempted = false;
        }

        /// <summary>
        /// Looks up the wreck prefab for an exact DefinitionId. False when the catalog carries no
        /// wreck for that id; callers then keep their own _Render load or debug fallback.
        /// </summary>
        public bool TryGetWreck(string definitionId, out GameObject prefab)
        {
            prefab = null;
            if (string.IsNullOrEmpty(definitionId))
            {
                return false;
            }

            if (wreckIndex == null)
            {
                // Ordinal comparison makes DefinitionId matching exact and case-sensitive.
                wreckIndex = new Dictionary<string, GameObject>(StringComparer.Ordinal);
                if (wrecks != null)
                {
                    for (int i = 0; i < wrecks.Length; i++)
                    {
                        WreckCatalogEntry e = wrecks[i];
                        // Entries with a null element, empty id or missing prefab are skipped; on
                        // duplicate ids the later entry wins.
                        if (e != null && !string.IsNullOrEmpty(e.DefinitionId) && e.Prefab != null)
                        {
                            wreckIndex[e.DefinitionId] = e.Prefab;
                        }
                    }
                }
            }

            // The null check also covers a prefab destroyed after indexing, since Unity's null
            // test reports destroyed objects as null.
            return wreckIndex.TryGetValue(definitionId, out prefab) && prefab != null;
        }

        /// <summary>Deterministic rubble pick (callers pass a stable seed, e.g. the entity id).</summary>
        public GameObject RubbleFor(int seed)
        {
            if (rubble == null || rubble.Length == 0)
            {
                return null;
            }

            int count = rubble.Length;
            // Casting to uint keeps negative seeds in range: seed -1 becomes 4294967295, and with
            // 3 props that picks index 0.
            int index = (int)((uint)seed % (uint)count);
            return rubble[index];
        }

        /// <summary>
        /// Hostile camo variant for a biome, case-insensitive; an empty biome and "river" fall back
        /// to the temperate variant.
        /// </summary>
        public bool TryGetHostileCamo(string biome, out CamoCatalogEntry entry)
        {
            entry = null;
            if (hostileCamo == null)
            {
                return false;
            }

            // Lower-casing only normalises the "river" check; the match below is case-insensitive
            // anyway.
            string key = string.IsNullOrEmpty(biome) ? "temperate" : biome.ToLowerInvariant();
            if (key == "river")
            {
                key = "temperate";
            }

            // First matching entry wins; later entries for the same biome are ignored.
            for (int i = 0; i < hostileCamo.Length; i++)
            {
                CamoCatalogEntry e = hostileCamo[i];
                if (e != null && string.Equals(e.Biome, key, StringComparison.OrdinalIgnoreCase))
                {
                    entry = e;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Editor/test assembly: replaces all authored content and drops the prefab index so the
        /// next TryGetWreck rebuilds it.
        /// </summary>
        public void SetContent(
            WreckCatalogEntry[] nextWrecks,
            GameObject[] nextRubble,
            CamoCatalogEntry[] nextCamo,
            GameObject fire,
            GameObject smoke,
            GameObject bombPrefab,
            GameObject tracerPrefab)
        {
            wrecks = nextWrecks ?? Array.Empty<WreckCatalogEntry>();
            rubble = nextRubble ?? Array.Empty<GameObject>();
            hostileCamo = nextCamo ?? Array.Empty<CamoCatalogEntry>();
            wreckFire = fire;
            wreckSmoke = smoke;
            bomb = bombPrefab;
            tracer = tracerPrefab;
            // Dropping the index forces TryGetWreck to rebuild from the new wrecks array.
            wreckIndex = null;
        }

        private void OnEnable()
        {
            // Clears any index left from an earlier enable so lookups rebuild from the current
            // serialized data.
            wreckIndex = null;
        }
    }
}
