/*
 * Defines the look of the 3D map layer and the surface values for materials. MapViewStyle is a
 * mutable set of colours, material templates, prefabs and numbers, each with a default.
 * MaterialProfiles maps each material role to a fixed metallic/smoothness pair. It sorts material
 * names into roles by case-insensitive substring tests in priority order, and matches map-style
 * role words exactly. Apply then writes a role's pair onto any material whose shader exposes the
 * matching properties.
 */
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>Visual template data for the 3D map layer.</summary>
    public sealed class MapViewStyle
    {
        /// <summary>
        /// Colours are RGBA in the 0–1 range. Water, at 0.85 alpha, is the only default below full
        /// opacity.
        /// </summary>
        public Color GroundColor { get; set; } =
            new Color(0.32f, 0.42f, 0.22f, 1.0f);
        public Color WaterColor { get; set; } =
            new Color(0.18f, 0.38f, 0.68f, 0.85f);
        public Color BridgeColor { get; set; } =
            new Color(0.48f, 0.38f, 0.28f, 1.0f);
        public Color ApronColor { get; set; } =
            new Color(0.35f, 0.35f, 0.38f, 1.0f);
        public Color RockColor { get; set; } =
            new Color(0.42f, 0.42f, 0.42f, 1.0f);
        public Color ResourceColor { get; set; } =
            new Color(0.2f, 0.85f, 0.35f, 1.0f);
        /// <summary>
        /// The material templates and prefabs below default to null.
        /// </summary>
        public Material GroundMaterialTemplate { get; set; }
        public Material WaterMaterialTemplate { get; set; }
        public Material BridgeMaterialTemplate { get; set; }
        public Material ApronMaterialTemplate { get; set; }
        public Material RockMaterialTemplate { get; set; }
        public Material ResourceMaterialTemplate { get; set; }
        public GameObject RockPrefab { get; set; }
        public GameObject CrystalPrefab { get; set; }
        /// <summary>
        /// Defaults to 12.0 world units.
        /// </summary>
        public double AirRockClearance { get; set; } = 12.0;
        public BiomeEnvironmentPalette EnvironmentPalette { get; set; }
        public Material DecalMaterialTemplate { get; set; }
        /// <summary>
        /// Defaults to 1024.
        /// </summary>
        public int GroundTextureResolution { get; set; } = 1024;
    }

    /// <summary>Immutable metallic/smoothness values for a material.</summary>
    public readonly struct MaterialProfile
    {
        public readonly float Metallic;
        public readonly float Smoothness;

        public MaterialProfile(float metallic, float smoothness)
        {
            Metallic = metallic;
            Smoothness = smoothness;
        }
    }

    /// <summary>Deterministic metallic/smoothness table per material role,
    /// plus name-based role classification.</summary>
    public static class MaterialProfiles
    {
        /// <summary>
        /// The shader property IDs are resolved once, when the class initialises.
        /// </summary>
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");

        // Smoothness uses the [0,1] range.
        private static readonly MaterialProfile VehicleHullProfile =
            new MaterialProfile(0.45f, 0.45f);
        private static readonly MaterialProfile WeaponBarrelProfile =
            new MaterialProfile(0.6f, 0.5f);
        private static readonly MaterialProfile GlassProfile =
            new MaterialProfile(0f, 0.85f);
        private static readonly MaterialProfile BuildingConcreteProfile =
            new MaterialProfile(0f, 0.25f);
        private static readonly MaterialProfile MetalRoofProfile =
            new MaterialProfile(0.4f, 0.35f);
        private static readonly MaterialProfile ClothInfantryProfile =
            new MaterialProfile(0f, 0.15f);

        /// <summary>
        /// These constants repeat the numbers in the profile fields above; editing one set does not
        /// change the other.
        /// </summary>
        public const float VehicleHullMetallic = 0.45f;
        public const float VehicleHullSmoothness = 0.45f;
        public const float WeaponBarrelMetallic = 0.6f;
        public const float WeaponBarrelSmoothness = 0.5f;
        public const float GlassMetallic = 0f;
        public const float GlassSmoothness = 0.85f;
        public const float BuildingConcreteMetallic = 0f;
        public const float BuildingConcreteSmoothness = 0.25f;
        public const float MetalRoofMetallic = 0.4f;
        public const float MetalRoofSmoothness = 0.35f;
        public const float ClothInfantryMetallic = 0f;
        public const float ClothInfantrySmoothness = 0.15f;

        /// <summary>
        /// Any value outside the six handled roles, such as an out-of-range cast integer, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static MaterialProfile Get(MaterialRole role)
        {
            switch (role)
            {
                case MaterialRole.VehicleHull:     return VehicleHullProfile;
                case MaterialRole.WeaponBarrel:    return WeaponBarrelProfile;
                case MaterialRole.Glass:           return GlassProfile;
                case MaterialRole.BuildingConcrete: return BuildingConcreteProfile;
                case MaterialRole.MetalRoof:       return MetalRoofProfile;
                case MaterialRole.ClothInfantry:   return ClothInfantryProfile;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(role), role, "Unknown material role.");
            }
        }

        /// <summary>
        /// A null material returns before Get runs, so even an unknown role does not throw in that
        /// case. Each value is written only if the shader has that property, so a shader with only
        /// _Metallic gets metallic alone.
        /// </summary>
        public static void Apply(Material material, MaterialRole role)
        {
            if (material == null)
                return;
            var profile = Get(role);
            if (material.HasProperty(MetallicId))
                material.SetFloat(MetallicId, profile.Metallic);
            if (material.HasProperty(SmoothnessId))
                material.SetFloat(SmoothnessId, profile.Smoothness);
        }

        /// <summary>
        /// Glass is tested before weapons, so a name containing both "gun" and "glass" is classed
        /// as Glass. Everything else falls back to VehicleHull.
        /// </summary>
        public static MaterialRole ClassifyVehicleMaterial(string name)
        {
            if (ContainsAny(name, "glass", "window", "windshield", "canopy",
                "cockpit", "visor", "lens", "optics"))
                return MaterialRole.Glass;
            if (ContainsAny(name, "barrel", "weapon", "gun", "cannon", "muzzle",
                "launcher", "missile", "rocket", "turret_gun"))
                return MaterialRole.WeaponBarrel;
            return MaterialRole.VehicleHull;
        }

        /// <summary>
        /// Priority is glass, then weapon, then metal terms, then concrete. For example,
        /// "metal_window" is classed as Glass and "steel_beam" as MetalRoof.
        /// </summary>
        public static MaterialRole ClassifyBuildingMaterial(string name)
        {
            if (ContainsAny(name, "glass", "window", "lens", "optics"))
                return MaterialRole.Glass;
            if (ContainsAny(name, "barrel", "weapon", "gun", "cannon", "muzzle",
                "launcher", "missile", "rocket"))
                return MaterialRole.WeaponBarrel;
            if (ContainsAny(name, "roof", "metal", "steel", "iron", "corrugated",
                "sheet", "antenna", "dish", "radar", "pipe", "crane", "silo", "vent"))
                return MaterialRole.MetalRoof;
            return MaterialRole.BuildingConcrete;
        }

        /// <summary>
        /// Here "metal" means WeaponBarrel, not MetalRoof as in buildings, so "metal_helmet" is
        /// classed as WeaponBarrel.
        /// </summary>
        public static MaterialRole ClassifyInfantryMaterial(string name)
        {
            if (ContainsAny(name, "glass", "visor", "goggle", "lens", "optics"))
                return MaterialRole.Glass;
            if (ContainsAny(name, "weapon", "gun", "rifle", "sniper", "launcher",
                "barrel", "rocket", "missile", "blade", "metal"))
                return MaterialRole.WeaponBarrel;
            return MaterialRole.ClothInfantry;
        }

        /// <summary>
        /// Whole-word, case-insensitive match. For null or unrecognised words it returns false with
        /// VehicleHull in the out value.
        /// </summary>
        public static bool TryRoleForMapStyle(string role, out MaterialRole materialRole)
        {
            if (string.Equals(role, "Bridge",  System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Apron",   System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Concrete", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Building", System.StringComparison.OrdinalIgnoreCase))
            {
                materialRole = MaterialRole.BuildingConcrete;
                return true;
            }
            if (string.Equals(role, "MetalRoof", System.StringComparison.OrdinalIgnoreCase))
            {
                materialRole = MaterialRole.MetalRoof;
                return true;
            }
            if (string.Equals(role, "Vehicle", System.StringComparison.OrdinalIgnoreCase))
            {
                materialRole = MaterialRole.VehicleHull;
                return true;
            }
            if (string.Equals(role, "Weapon", System.StringComparison.OrdinalIgnoreCase))
            {
                materialRole = MaterialRole.WeaponBarrel;
                return true;
            }
            if (string.Equals(role, "Glass", System.StringComparison.OrdinalIgnoreCase))
            {
                materialRole = MaterialRole.Glass;
                return true;
            }
            if (string.Equals(role, "Cloth", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "Infantry", System.StringComparison.OrdinalIgnoreCase))
            {
                materialRole = MaterialRole.ClothInfantry;
                return true;
            }
            materialRole = MaterialRole.VehicleHull;
            return false;
        }

        /// <summary>
        /// Case-insensitive ordinal substring test; null or empty input returns false.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            for (int i = 0; i < needles.Length; i++)
            {
                if (value.IndexOf(needles[i], System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }
}
