/*
 * Fits a model instance into a target box in world space and removes its physics so it only serves
 * as scenery. FitToAABB checks every input and transform up front. It then measures the combined
 * renderer bounds, scales the root, measures again and moves the root so the model sits centered
 * in x and z on the box's floor. The result is checked against the box before StripColliders runs.
 * Any failure in that step puts the scale and position back before the exception is rethrown.
 * GetCombinedRendererBounds supplies every measurement.
 */
using System;
using UnityEngine;

namespace QuariRen.Presentation
{
    public static class RockBounds
    {
        private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>Disable rigidbodies and destroy all colliders. Safe in edit and play mode.</summary>
        public static void StripColliders(GameObject root)
        {
            if (root == null) return;

            // Disable rigidbodies first
            foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true))
            {
                // Rigidbodies are kept, but made kinematic with collision detection off, so they
                // no longer simulate or collide.
                rb.isKinematic = true;
                rb.detectCollisions = false;
            }

            foreach (var col in root.GetComponentsInChildren<Collider>(true))
            {
                // Each collider is disabled at once because Destroy in play mode only takes effect
                // at the end of the frame. Edit mode uses DestroyImmediate because Destroy is not
                // allowed there.
                col.enabled = false;
                if (Application.isPlaying) UnityEngine.Object.Destroy(col);
                else UnityEngine.Object.DestroyImmediate(col);
            }
        }

        private static bool FiniteVector(Vector3 v) => IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
        private static bool FinitePositive(Vector3 v) => FiniteVector(v)
            && v.x > 0f && v.y > 0f && v.z > 0f;

        /// <summary>
        /// With requireVolume, every side must exceed 1e-6. Without it, flat or zero-size bounds
        /// pass as long as all values are finite and the sizes are non-negative.
        /// </summary>
        private static bool ValidBounds(Bounds bounds, bool requireVolume)
        {
            Vector3 size = bounds.size;
            if (!FiniteVector(bounds.center)
                || !FiniteVector(bounds.extents)
                || !FiniteVector(bounds.min)
                || !FiniteVector(bounds.max)
                || !FiniteVector(size)) return false;
            return requireVolume
                ? size.x > 1e-6f
                  && size.y > 1e-6f
                  && size.z > 1e-6f
                : size.x >= 0f && size.y >= 0f && size.z >= 0f;
        }

        /// <summary>World AABB of all renderers under root. Returns Bounds.zero if none.</summary>
        public static Bounds GetCombinedRendererBounds(GameObject root)
        {
            // A null root gives zero bounds at the origin. A root without renderers gives
            // zero-size bounds at its position, which ValidBounds rejects when requireVolume is
            // set.
            if (root == null) return new Bounds(Vector3.zero, Vector3.zero);
            var rends = root.GetComponentsInChildren<Renderer>(true);
            if (rends.Length == 0) return new Bounds(root.transform.position, Vector3.zero);

            // Starting from the first renderer instead of an empty Bounds keeps the world origin
            // out of the union. Renderers on inactive children are included.
            var b = rends[0].bounds;
            for (int i = 1; i < rends.Length; i++)
                b.Encapsulate(rends[i].bounds);
            return b;
        }

        /// <summary>
        /// Scale and position a model instance so its renderer bounds fit inside
        /// [centerX ± sizeX/2] × [rootWorldOrigin.y, rootWorldOrigin.y + height] × [centerZ ± sizeZ/2],
        /// resting on rootWorldOrigin.y, then strip its colliders.
        /// </summary>
        public static Bounds FitToAABB(
            GameObject modelInstance,
            Vector3 rootWorldOrigin,
            double centerX, double centerZ,
            double sizeX, double sizeZ,
            double height,
            bool uniformScale = true)
        {
            if (modelInstance == null) throw new ArgumentNullException(nameof(modelInstance));
            // Every origin coordinate and center must be finite and at most 1e6 in magnitude. The
            // sizes and the height must also be finite, strictly positive and at most 1e6.
            if (!IsFinite(rootWorldOrigin.x) || !IsFinite(rootWorldOrigin.y) || !IsFinite(rootWorldOrigin.z)
                || Math.Abs(rootWorldOrigin.x) > 1e6
                || Math.Abs(rootWorldOrigin.y) > 1e6
                || Math.Abs(rootWorldOrigin.z) > 1e6)
                throw new ArgumentOutOfRangeException(nameof(rootWorldOrigin),
                    "Root world origin must be finite and within MaxWorldDimension.");
            if (!IsFinite(centerX) || Math.Abs(centerX) > 1e6)
                throw new ArgumentOutOfRangeException(nameof(centerX),
                    "CenterX must be finite and within MaxWorldDimension.");
            if (!IsFinite(centerZ) || Math.Abs(centerZ) > 1e6)
                throw new ArgumentOutOfRangeException(nameof(centerZ),
                    "CenterZ must be finite and within MaxWorldDimension.");
            if (!IsFinite(sizeX) || sizeX <= 0.0 || sizeX > 1e6)
                throw new ArgumentOutOfRangeException(nameof(sizeX),
                    "SizeX must be finite, strictly positive, and within MaxWorldDimension.");
            if (!IsFinite(sizeZ) || sizeZ <= 0.0 || sizeZ > 1e6)
                throw new ArgumentOutOfRangeException(nameof(sizeZ),
                    "SizeZ must be finite, strictly positive, and within MaxWorldDimension.");
            if (!IsFinite(height) || height <= 0.0 || height > 1e6)
                throw new ArgumentOutOfRangeException(nameof(height),
                    "Height must be finite, strictly positive, and within MaxWorldDimension.");

            // Every transform in the hierarchy, including the root, must have a finite position,
            // rotation and scale, with every scale component above 1e-6. This also rules out
            // mirrored children.
            foreach (Transform current in modelInstance.GetComponentsInChildren<Transform>(true))
            {
                Vector3 p = current.localPosition;
                Vector3 s = current.localScale;
                Quaternion r = current.localRotation;
                if (!IsFinite(p.x) || !IsFinite(p.y) || !IsFinite(p.z)
                    || !IsFinite(s.x) || !IsFinite(s.y) || !IsFinite(s.z)
                    || !IsFinite(r.x) || !IsFinite(r.y) || !IsFinite(r.z) || !IsFinite(r.w)
                    || s.x <= 1e-6f
                    || s.y <= 1e-6f
                    || s.z <= 1e-6f)
                    throw new ArgumentException(
                        "Model instance contains degenerate, negative, or non-finite transform.");
            }

            // Each renderer is checked on its own first. The union must then have real volume on
            // all three axes, so the scale ratios below never divide by zero.
            var renderers = modelInstance.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) throw new ArgumentException(
                "Model instance contains no renderers.");
            foreach (Renderer renderer in renderers)
            {
                if (!ValidBounds(renderer.bounds, false))
                    throw new ArgumentException(
                        "Model renderer bounds are non-finite or invalid.");
            }

            Bounds original = GetCombinedRendererBounds(modelInstance);
            if (!ValidBounds(original, true))
                throw new ArgumentException(
                    "Model instance renderers have non-finite or degenerate bounds.");

            // Per-axis fitting multiplies local scale axes by world-axis ratios. That is only
            // right if the root and all its ancestors are unrotated and positively scaled, so each
            // rotation must be within 1e-6 of identity or its negation.
            if (!uniformScale)
            {
                // Conservative axis-specific scales are only exact without non-uniform parent
                // shears/rotations, which multiplying each local axis would otherwise alter.
                for (Transform parent = modelInstance.transform; parent != null;
                     parent = parent.parent)
                {
                    Quaternion r = parent.localRotation;
                    Vector3 s = parent.localScale;
                    if (!IsFinite(r.x) || !IsFinite(r.y) || !IsFinite(r.z) || !IsFinite(r.w)
                        || Mathf.Abs(r.x) > 1e-6f
                        || Mathf.Abs(r.y) > 1e-6f
                        || Mathf.Abs(r.z) > 1e-6f
                        || Mathf.Abs(Mathf.Abs(r.w) - 1f) > 1e-6f
                        || !FinitePositive(s))
                        throw new ArgumentException(
                            "Nonuniform fitting requires an axis-aligned positive parent frame.");
                }
            }
            // Both values are captured before any change so that the catch block can restore them.
            Vector3 currentScale = modelInstance.transform.localScale;
            Vector3 originalPosition = modelInstance.transform.position;

            float scaleX = (float)sizeX / original.size.x;
            float scaleY = (float)height / original.size.y;
            float scaleZ = (float)sizeZ / original.size.z;
            // Example: bounds of size (2, 4, 1) fitted into a 6 × 6 box of height 2 give ratios of
            // 3, 0.5 and 6. Uniform fitting uses 0.5 on all axes, which leaves bounds of (1, 2,
            // 0.5).
            float uniform = (float)Math.Min(scaleX, Math.Min(scaleY, scaleZ));

            // The ratios multiply the current local scale because the measured bounds already
            // include it.
            Vector3 targetScale = uniformScale
                ? currentScale * uniform
                : new Vector3(currentScale.x * scaleX, currentScale.y * scaleY, currentScale.z * scaleZ);
            if (!FinitePositive(targetScale) || !FiniteVector(originalPosition))
                throw new ArgumentException(
                    "Fitting cannot represent a finite positive transform.");

            double targetX = rootWorldOrigin.x + centerX;
            double targetZ = rootWorldOrigin.z + centerZ;
            double targetBaseY = rootWorldOrigin.y;

            try {
                modelInstance.transform.localScale = targetScale;
                // Bounds are measured again after scaling. Renderer bounds are in world space, and
                // scaling about the pivot moves the center as well as changing the size.
                Bounds scaled = GetCombinedRendererBounds(modelInstance);
                if (!ValidBounds(scaled, true)) throw new InvalidOperationException(
                    "Scaled bounds are invalid.");
                // Moves the bounds center onto the target x and z, and the bounds bottom onto the
                // base height. The delta is applied to the root position, which shifts all
                // renderers equally.
                Vector3 delta = new Vector3((float)targetX - scaled.center.x,
                    (float)targetBaseY - scaled.min.y, (float)targetZ - scaled.center.z);
                Vector3 target = modelInstance.transform.position + delta;
                if (!FiniteVector(delta) || !FiniteVector(target))
                    throw new InvalidOperationException(
                        "Fitted position is invalid.");
                modelInstance.transform.position = target;
                Bounds b = GetCombinedRendererBounds(modelInstance);
                // Allows 0.05 units of float error on every face. The floor must match the base
                // height within this tolerance, not merely stay inside the box.
                const double TOL = 0.05;
                if (!ValidBounds(b, true)
                    || b.min.x < targetX - sizeX * 0.5 - TOL
                    || b.max.x > targetX + sizeX * 0.5 + TOL
                    || b.min.z < targetZ - sizeZ * 0.5 - TOL
                    || b.max.z > targetZ + sizeZ * 0.5 + TOL
                    || Math.Abs(b.min.y - targetBaseY) > TOL
                    || b.max.y > targetBaseY + height + TOL)
                    throw new InvalidOperationException(
                        "Fitted bounds exceed target unpadded AABB.");
                // Colliders are removed only after the fit passes, so a fit that fails earlier
                // leaves the physics components as they were.
                StripColliders(modelInstance);
                return b;
            } catch {
                // Restores the scale and position from before the call and then rethrows, so a
                // failed fit leaves the transform as it was.
                modelInstance.transform.localScale = currentScale;
                modelInstance.transform.position = originalPosition;
                throw;
            }
        }
    }
}
