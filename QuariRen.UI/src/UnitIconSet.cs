/*
 * A ScriptableObject holding a serialized list of id and sprite pairs, loaded at run time from
 * Resources by a fixed path. It offers no lookup, only the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.UI
{
    /// <summary>The unit portrait catalog asset (Resources/UnitIconSet): id → sprite.</summary>
    [CreateAssetMenu(fileName = "UnitIconSet", menuName = "QuariRen/Unit Icon Set")]
    public sealed class UnitIconSet : ScriptableObject
    {
        public const string ResourcePath = "UnitIconSet";

        [Serializable]
        public sealed class Entry
        {
            [SerializeField] private string id;
            [SerializeField] private Sprite sprite;

            public string Id { get { return id; } }
            public Sprite Sprite { get { return sprite; } }
        }

        [SerializeField] private List<Entry> entries = new List<Entry>();

        /// <summary>
        /// The same list, typed as read-only, with entries in their serialized order.
        /// </summary>
        public IReadOnlyList<Entry> Entries { get { return entries; } }

        /// <summary>Null when the asset is absent from the build.</summary>
        public static UnitIconSet Load()
        {
            // Finds the asset only under the name in ResourcePath inside a Resources folder.
            return Resources.Load<UnitIconSet>(ResourcePath);
        }
    }
}
