using System;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Presentation;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Definition id → wreck model prefab.
    /// </summary>
    [Serializable]
    public sealed class WreckCatalogEntry
    {
        /// <summary>
        /// Definition id this wreck prefab stands for.
        /// </summary>
        public string DefinitionId;
        public GameObject Prefab;
    }

    /// <summary>
    /// Per-biome camouflage materials for land, helicopter and air units.
    /// </summary>
    [Serializable]
    public sealed class CamoCatalogEntry
    {
        /// <summary>
        /// Biome this set of camouflage materials belongs to.
        /// </summary>
        public string Biome;
        public Material Land;
        public Material Heli;
        public Material Air;
    }
}
