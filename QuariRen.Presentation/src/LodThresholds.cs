/*
 * Holds screen-height and distance constants for level-of-detail setup, plus a test that hides
 * small decoration far from the camera. CullScreenHeight maps a category to its cull height.
 * IsSmallDecorCulled combines a size check with a squared-distance check.
 */
using System;
using UnityEngine;

namespace QuariRen.Presentation
{
    public static class LodThresholds
    {
        /// <summary>
        /// A cull height of 0 keeps units, vehicles and buildings visible at any screen size; only
        /// small props drop out, below 2.5% of screen height.
        /// </summary>
        public const float UnitVehicleCullScreenHeight = 0f;
        public const float SmallPropCullScreenHeight = 0.025f;
        public const float BuildingCullScreenHeight = 0f;

        public const float Lod1TransitionScreenHeight = 0.25f;
        public const float Lod2TransitionScreenHeight = 0.08f;

        public static float CullScreenHeight(LodCategory category)
        {
            switch (category)
            {
            case LodCategory.UnitOrVehicle:
                return UnitVehicleCullScreenHeight;
            case LodCategory.SmallProp:
                return SmallPropCullScreenHeight;
            case LodCategory.Building:
                return BuildingCullScreenHeight;
            default:
                // Any category value not listed above throws instead of returning a default.
                throw new ArgumentOutOfRangeException(nameof(category), category, "Unknown LOD category.");
            }
        }

        // Distance culling for small decoration: anything whose scaled bounds stay within
        // SmallDecorMaxExtent is hidden beyond SmallDecorCullDistance from the camera.
        public const float SmallDecorCullDistance = 260f;
        public const float SmallDecorCullDistanceSq = SmallDecorCullDistance * SmallDecorCullDistance;
        public const float SmallDecorMaxExtent = 4f;

        public static bool IsSmallDecor(Vector3 localBoundsSize, float instanceScale)
        {
            // A negative scale is clamped to 0, which makes the object count as small. Example:
            // bounds (2, 3, 1) at scale 1.2 give 3.6, within the 4-unit limit.
            float scale = Mathf.Max(0f, instanceScale);
            return Mathf.Max(localBoundsSize.x, Mathf.Max(localBoundsSize.y, localBoundsSize.z)) * scale <= SmallDecorMaxExtent;
        }

        public static bool IsSmallDecorCulled(Vector3 cameraPosition, Vector3 instancePosition, Vector3 localBoundsSize, float instanceScale)
        {
            if (!IsSmallDecor(localBoundsSize, instanceScale))
            {
                return false;
            }

            // The squared distance is compared with 67600 to avoid a square root; an object
            // exactly 260 units away is still shown.
            return (instancePosition - cameraPosition).sqrMagnitude > SmallDecorCullDistanceSq;
        }
    }
}
