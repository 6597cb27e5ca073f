using System;
using UnityEngine;

namespace QuariRen.Presentation
{
    // Reusable bridge visual. The deck runs the long way through the bridge
    // footprint:
    //   - MIDDLES tile the full footprint length non-uniformly;
    //   - RAMPS centred on each end of the deck step down onto the ground;
    //   - a broken bridge uses shorter damaged stubs.
    public sealed class BridgeVisualAnchor : MonoBehaviour
    {
        // The footprint this bridge spans (X = width, Z = depth).
        public Rect Footprint;

        public BridgeVisualLayout Layout
        {
            get { return BridgeVisualLayout.FromFootprint(Footprint); }
        }
    }

    // The single source of truth for bridge geometry: from a footprint
    // it derives the whole bridge.
    public readonly struct BridgeVisualLayout
    {
        // Authored asset extents, in prefab-local space.
        public const float MiddleLength = 6.35f;
        /// <summary>
        /// Ramp scale along the axis is the fixed RampLengthScale, so ramps keep their authored
        /// length times 1.2 whatever the span.
        /// </summary>
        public const float RampLength = 12.71f;
        // The pre-damaged variant used for a broken bridge.
        public const float DamagedMiddleLength = 5.58f;
        public const float PieceWidth = 6.86f;
        public readonly Vector3 Center;
        public readonly Vector3 Axis;
        public readonly Vector3 Lateral;
        public readonly float Length;
        public readonly float Width;
        public readonly float Yaw;
        // The deck is drawn slightly wider than the footprint so it meets
        // the shores either way.
        public const float WidthOverscan = 1.05f;
        // 1 keeps the authored profile.
        public const float HeightScale = 0.9f;
        // Share of the length each broken stub covers.
        public const float BrokenStubShare = 0.3f;
        /// <summary>
        /// Ramps are stretched this much along the axis and never tiled.
        /// </summary>
        public const float RampLengthScale = 1.2f;
        public readonly int Segments;
        public readonly Vector3 MiddleScale;
        public readonly Vector3 RampScale;
        public readonly Vector3 BrokenScale;
        public const float DeckY = 0.08f;

        /// <summary>
        /// A square footprint counts as running along Z.
        /// </summary>
        public BridgeVisualLayout(float centerX, float centerZ, float sizeX, float sizeZ)
        {
            // Take the orientation from the footprint (long along it).
            bool alongZ = sizeZ >= sizeX;
            Length = alongZ ? sizeZ : sizeX;
            Width = alongZ ? sizeX : sizeZ;
            Axis = alongZ ? Vector3.forward : Vector3.right;
            Lateral = alongZ ? Vector3.right : Vector3.forward;
            // Pieces are authored with their length on local X, so a Z-running bridge is turned
            // -90 degrees.
            Yaw = alongZ ? -90f : 0f;
            Center = new Vector3(centerX, DeckY, centerZ);
            // Width scale is floored at 0.01 so a zero-width footprint cannot collapse pieces or
            // divide to infinity later.
            float scaleW = Mathf.Max(0.01f, Width * WidthOverscan / PieceWidth);
            // Segment count picks whole middles of roughly their width-scaled length. Example:
            // width 6.86 gives scaleW 1.05; length 20 gives 20 / 6.6675 = 3.0, so 3 segments.
            Segments = Mathf.Max(1, Mathf.RoundToInt(Length / (MiddleLength * scaleW)));
            // Middles are then stretched so exactly Segments of them fill the length: 20 / (3 *
            // 6.35) = 1.05.
            float scaleL = Length / (Segments * MiddleLength);
            MiddleScale = new Vector3(scaleL, HeightScale, scaleW);
            RampScale = new Vector3(RampLengthScale, HeightScale, scaleW);
            // Each stub covers 30% of the length, e.g. 20 * 0.3 / 5.58 = 1.075.
            BrokenScale = new Vector3(Length * BrokenStubShare / DamagedMiddleLength, HeightScale, scaleW);
        }

        // Grid-aligned rect enclosing a footprint centred at (centerX, centerZ);
        // without a grid the footprint is returned as is.
        public static Rect SnappedFootprint(double centerX, double centerZ, double sizeX, double sizeZ,
                                            double gridSize)
        {
            // A zero or negative grid size means no snapping.
            if (gridSize <= 0)
            {
                return new Rect((float)(centerX - sizeX * 0.5), (float)(centerZ - sizeZ * 0.5),
                                (float)sizeX, (float)sizeZ);
            }
            // Edges are widened outward to grid lines. Example: centre 5, size 3, grid 2 gives x
            // from 2 to 8, width 6.
            double x1 = Math.Floor((centerX - sizeX * 0.5) / gridSize) * gridSize;
            double x2 = Math.Ceiling((centerX + sizeX * 0.5) / gridSize) * gridSize;
            double z1 = Math.Floor((centerZ - sizeZ * 0.5) / gridSize) * gridSize;
            double z2 = Math.Ceiling((centerZ + sizeZ * 0.5) / gridSize) * gridSize;
            return new Rect((float)x1, (float)z1, (float)(x2 - x1), (float)(z2 - z1));
        }

        public static BridgeVisualLayout FromFootprint(Rect r)
        {
            // Rect.y is used as the world Z coordinate.
            return new BridgeVisualLayout(r.center.x, r.center.y, r.width, r.height);
        }

        // Offset of middle i along the axis.
        public Vector3 MiddleOffset(int i)
        {
            // Middle 0 starts at the deck's negative end; each middle is one stretched length
            // further along.
            return Axis * (-Length * 0.5f + (i * MiddleLength * MiddleScale.x));
        }

        // A ramp centred on the deck end.
        public Vector3 EndOffset(int sign)
        {
            return Axis * (sign * Length * 0.5f);
        }

        // Yaw that points a ramp outboard or inboard for the given end.
        public float OutwardYaw(int sign) { return (sign <= 0) ? (Yaw + 180f) : Yaw; }
        /// <summary>
        /// A sign of zero is treated as the negative end.
        /// </summary>
        public float InwardYaw(int sign) { return (sign <= 0) ? Yaw : (Yaw + 180f); }

        public static GameObject Place(GameObject prefab, Transform parent, string name,
                                       Vector3 localPos, float yaw, Vector3 scale)
        {
            if (prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = name;
            // Bridge pieces are visual only; colliders are removed before placement.
            RockBounds.StripColliders(go);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = scale;
            return go;
        }
    }
}
