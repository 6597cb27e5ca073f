/*
 * Builds the map colour and material style for a named biome. It looks up the biome's definition,
 * turns its 0-255 ground, cliff and optional water colours into Unity colours, and adds fixed
 * bridge, apron and resource colours plus the game's air rock clearance. When a template material
 * is given, every material slot of the style points at that one material.
 */
using System;
using QuariRen.Definitions;
using UnityEngine;

namespace QuariRen.Presentation
{
    public static class BiomeView
    {
        /// <summary>
        /// Passes a null template, so this overload sets no material templates on the style.
        /// </summary>
        public static MapViewStyle CreateStyle(string biome)
        {
            return CreateStyle(biome, null);
        }

        public static MapViewStyle CreateStyle(string biome, Material templateMaterial)
        {
            // Null, empty and whitespace-only names are rejected before any definition lookup.
            if (string.IsNullOrWhiteSpace(biome))
            {
                throw new ArgumentException("Biome name cannot be null or empty.", nameof(biome));
            }

            BiomeDefinition def = BiomeDefinitions.Get(biome);
            GameDefinition game = GameDefinition.Default;

            Color ground = ToUnityColor(def.GroundColor);
            Color cliff = ToUnityColor(def.CliffColor);
            // A biome with no water colour falls back to a fixed blue with alpha 0.85, so the
            // water stays slightly see-through.
            Color water = def.WaterColor.HasValue
                ? ToUnityColor(def.WaterColor.Value)
                : new Color(0.12f, 0.35f, 0.65f, 0.85f);

            MapViewStyle style = new MapViewStyle
            {
                GroundColor = ground,
                WaterColor = water,
                RockColor = cliff,
                // Concrete deck: a dark engineered slab reads unmistakably
                // as man-made against any biome ground.
                BridgeColor = ConcreteBridgeColor,
                // Build pads are pale pavement so each open placement slot is
                // obvious at a glance.
                ApronColor = ApronColor,
                ResourceColor = DefaultResourceColor,
                AirRockClearance = game.AirRockClearance,
            };

            // All six templates get the same material reference, so the ground, water, bridge,
            // apron, rock and resource meshes start from one shared material.
            if (templateMaterial != null)
            {
                style.GroundMaterialTemplate = templateMaterial;
                style.WaterMaterialTemplate = templateMaterial;
                style.BridgeMaterialTemplate = templateMaterial;
                style.ApronMaterialTemplate = templateMaterial;
                style.RockMaterialTemplate = templateMaterial;
                style.ResourceMaterialTemplate = templateMaterial;
            }

            return style;
        }

        /// <summary>
        /// Each channel is divided by 255 into Unity's 0-1 range, and alpha is always opaque. For
        /// example, R=128 gives about 0.502.
        /// </summary>
        private static Color ToUnityColor(Rgb24 c)
        {
            return new Color(
                c.R / 255f,
                c.G / 255f,
                c.B / 255f,
                1f);
        }

        private static readonly Color ConcreteBridgeColor = new Color(0.3137255f, 0.33333334f, 0.3529412f, 1f);
        private static readonly Color ApronColor = new Color(0.49019608f, 0.50980395f, 0.5176471f, 1f);
        private static readonly Color DefaultResourceColor = new Color(0.1f, 0.85f, 0.2f, 1f);
    }
}
