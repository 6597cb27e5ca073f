using System;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>One optional FX prefab entry with its lifetime, offset and scale.</summary>
    [Serializable]
    public sealed class EffectCatalogEntry
    {
        /// <summary>
        /// Key used to look up this entry.
        /// </summary>
        public string Id;
        public GameObject? Prefab;
        public float Lifetime;
        public Vector3 LocalOffset;
        /// <summary>
        /// Uniform multiplier; 1 leaves the prefab at its authored size.
        /// </summary>
        public float Scale = 1f;
    }
}
