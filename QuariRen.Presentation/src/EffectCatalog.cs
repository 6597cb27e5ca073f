/*
 * Holds a serialized list of effect entries as a Unity asset and looks them up by Id. Load pulls
 * the asset from a Resources folder, and TryGet builds an ordinal-string dictionary on first use.
 * SetEntries and OnEnable drop that cache so the next lookup rebuilds it from the current array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.Presentation
{
    [CreateAssetMenu(menuName = "QuariRen/Effect Catalog", fileName = "CCEffectCatalog")]
    public sealed class EffectCatalog : ScriptableObject
    {
        public const string ResourcePath = "CCEffectCatalog";

        /// <summary>
        /// Resources.Load takes a path relative to a Resources folder without the extension, so
        /// ResourcePath is this asset's file name.
        /// </summary>
        public const string AssetPath = "Assets/CC/Resources/CCEffectCatalog.asset";

        [SerializeField] private EffectCatalogEntry[] entries = Array.Empty<EffectCatalogEntry>();
        private Dictionary<string, EffectCatalogEntry> index;

        /// <summary>
        /// Counts every array element, including null or incomplete ones that the index skips.
        /// </summary>
        public int Count => entries == null ? 0 : entries.Length;

        public static EffectCatalog Load()
        {
            return Resources.Load<EffectCatalog>(ResourcePath);
        }

        public bool TryGet(string id, out EffectCatalogEntry entry)
        {
            entry = null;
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            EnsureIndex();
            if (!index.TryGetValue(id, out entry))
            {
                return false;
            }

            // An entry counts as found only while its prefab is non-null at lookup time.
            return entry != null && entry.Prefab != null;
        }

        public EffectCatalogEntry[] Snapshot()
        {
            if (entries == null)
            {
                return Array.Empty<EffectCatalogEntry>();
            }

            // Shallow copy: the array is new but the entry objects are shared with the catalog.
            return (EffectCatalogEntry[])entries.Clone();
        }

        public void SetEntries(EffectCatalogEntry[] next)
        {
            entries = next ?? Array.Empty<EffectCatalogEntry>();
            index = null;
        }

        private void EnsureIndex()
        {
            if (index != null)
            {
                return;
            }

            index = new Dictionary<string, EffectCatalogEntry>(StringComparer.Ordinal);
            if (entries == null)
            {
                return;
            }

            for (int i = 0; i < entries.Length; i++)
            {
                EffectCatalogEntry e = entries[i];
                // Entries with no Id or no prefab are skipped; on a duplicate Id the later entry
                // overwrites the earlier one.
                if (e == null || string.IsNullOrEmpty(e.Id) || e.Prefab == null)
                {
                    continue;
                }

                index[e.Id] = e;
            }
        }

        private void OnEnable()
        {
            index = null;
        }
    }
}
