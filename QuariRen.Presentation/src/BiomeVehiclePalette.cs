/*
 * Recolours vehicle camo by swapping renderer materials that belong to land, helicopter and air
 * atlases for a biome's material. The component stores an active biome used whenever a caller
 * passes none, and each getter falls back to the woodland material when a biome slot is empty.
 * ApplyBiomeCamo resolves the three materials once, lets the shared unit effects catalog override
 * them for hostile units, then walks every renderer and replaces matching material slots by name.
 * Instance follows the first-awake rule, and OnDestroy clears it only for the registered
 * component.
 */
using System;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Maps vehicle atlas materials to the active world biome; we rewrite their shared
    /// materials so camo matches the biome.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BiomeVehiclePalette : MonoBehaviour
    {
        public static BiomeVehiclePalette Instance { get; private set; }

        /// <summary>
        /// Used by every getter and by ApplyBiomeCamo when their biome argument is null.
        /// </summary>
        [SerializeField] private string activeBiome = "temperate";

        [Header("Land Vehicles")]
        [SerializeField] private Material landWoodland;
        [SerializeField] private Material landArctic;
        [SerializeField] private Material landDesert;
        [SerializeField] private Material landWasteland;

        [Header("Air Vehicles")]
        [SerializeField] private Material airWoodland;
        [SerializeField] private Material airArctic;
        [SerializeField] private Material airDesert;

        [Header("Helicopters")]
        [SerializeField] private Material heliWoodland;
        [SerializeField] private Material heliArctic;
        [SerializeField] private Material heliDesert;

        public string ActiveBiome => activeBiome;

        void Awake()
        {
            if (Instance == null) Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void SetBiome(string biome)
        {
            if (string.IsNullOrEmpty(biome)) biome = "temperate";
            // Lowercased but not trimmed, so " desert" would not match the desert cases.
            activeBiome = biome.ToLowerInvariant();
        }

        public Material GetLandVehicleMaterial(string biome = null)
        {
            // An explicit biome overrides the active one; an empty string reaches the default and
            // gives woodland.
            string b = (biome ?? activeBiome).ToLowerInvariant();
            switch (b)
            {
                case "arctic": return landArctic != null ? landArctic : landWoodland;
                case "desert": return landDesert != null ? landDesert : landWoodland;
                case "wasteland": return landWasteland != null ? landWasteland : landWoodland;
                default: return landWoodland;
            }
        }

        public Material GetHelicopterMaterial(string biome = null)
        {
            string b = (biome ?? activeBiome).ToLowerInvariant();
            switch (b)
            {
                case "arctic": return heliArctic != null ? heliArctic : heliWoodland;
                case "desert": return heliDesert != null ? heliDesert : heliWoodland;
                // Wasteland reuses the arctic helicopter material, falling back to woodland; the
                // air getter follows the same pattern.
                case "wasteland": return heliArctic != null ? heliArctic : heliWoodland;
                default: return heliWoodland;
            }
        }

        public Material GetAirVehicleMaterial(string biome = null)
        {
            string b = (biome ?? activeBiome).ToLowerInvariant();
            switch (b)
            {
                case "arctic": return airArctic != null ? airArctic : airWoodland;
                case "desert": return airDesert != null ? airDesert : airWoodland;
                case "wasteland": return airArctic != null ? airArctic : airWoodland;
                default: return airWoodland;
            }
        }

        /// <summary>Rewrite vehicle camo on an instantiated vehicle hierarchy.</summary>
        public void ApplyBiomeCamo(GameObject root, string biome = null, bool hostile = false)
        {
            if (root == null) return;
            string b = (biome ?? activeBiome).ToLowerInvariant();
            Material land = GetLandVehicleMaterial(b);
            Material heli = GetHelicopterMaterial(b);
            Material air = GetAirVehicleMaterial(b);
            // Hostile units take catalog camo per slot, and only the non-null slots override the
            // biome materials.
            if (hostile)
            {
                UnitFxCatalog cat = UnitFxCatalog.Shared;
                CamoCatalogEntry camo;
                if (cat != null && cat.TryGetHostileCamo(b, out camo))
                {
                    if (camo.Land != null) land = camo.Land;
                    if (camo.Heli != null) heli = camo.Heli;
                    if (camo.Air != null) air = camo.Air;
                }
            }
            var rends = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                Renderer r = rends[i];
                // sharedMaterials hands back an array that is changed locally and written back
                // only when a slot changed, avoiding needless renderer writes.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    if (mat == null) continue;
                    string n = mat.name;
                    // Checks run in order, so a name containing both "Land_Vehicles" and
                    // "Helicopters" is treated as land; names matching none are left alone.
                    if (n.IndexOf("Land_Vehicles", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (land != null && mats[m] != land) { mats[m] = land; changed = true; }
                    }
                    else if (n.IndexOf("Helicopters", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (heli != null && mats[m] != heli) { mats[m] = heli; changed = true; }
                    }
                    else if (n.IndexOf("Air_Vehicles", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             n.IndexOf("Air_Large", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             n.IndexOf("Veh_Jet", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (air != null && mats[m] != air) { mats[m] = air; changed = true; }
                    }
                }
                if (changed) r.sharedMaterials = mats;
            }
        }
    }
}
