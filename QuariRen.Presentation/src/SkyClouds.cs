/*
 * Creates and animates a ring of decorative cloud objects that circle outside the map rectangle,
 * and only while the effective graphics tier is High. Configure must run before the first
 * High-tier frame, because creation reads the prefabs, map size and seed only once. Each frame
 * Update resolves the tier, shows or hides the cloud group, and advances every cloud's progress
 * around a rectangle pushed out by that cloud's distance d. RectPoint turns progress into a ground
 * position.
 */
using System.Collections.Generic;
using UnityEngine;
using QuariRen.Presentation.Assets;

namespace QuariRen.Presentation
{
    /// <summary>Outdoor sky cloud field. Look-only; shown only in High graphics quality.
    /// Clouds drift along a rectangle outside the map footprint.</summary>
    public sealed class SkyClouds : MonoBehaviour
    {
        /// <summary>
        /// Number of clouds attempted; prefabs are reused cyclically when there are fewer of them.
        /// </summary>
        public const int Count = 22;
        /// <summary>
        /// Range for each cloud's outward distance from the map edge.
        /// </summary>
        public const float MinOutside = 60f, MaxOutside = 180f;
        public const float MinHeight = 45f, MaxHeight = 90f;
        public const float LinearSpeed = 3f;
        private GameObject[] _prefabs;
        private float _mapW, _mapH;
        private int _seed;
        private GameObject _group;
        /// <summary>
        /// Per cloud: the transform, progress along its path, outward distance, height and fixed
        /// yaw in degrees. Entries are value tuples, so any change must be written back into the
        /// list.
        /// </summary>
        private readonly List<(Transform t, float u, float d, float y, float yaw)> _clouds = new List<(Transform t, float u, float d, float y, float yaw)>();

        /// <summary>Clouds exist ONLY in High quality.</summary>
        public static bool EnabledFor(GraphicsQuality tier) => tier == GraphicsQuality.High;
        /// <summary>
        /// True once the group exists, even when creation found no prefabs and made no clouds.
        /// </summary>
        public bool Created => _group != null;
        public bool Shown => _group != null && _group.activeSelf;
        /// <summary>Live cloud transforms.</summary>
        public IEnumerable<Transform> Instances { get { foreach (var c in _clouds) yield return c.t; } }

        /// <summary>Sets the cloud prefabs, map size and random seed.</summary>
        public void Configure(GameObject[] prefabs, float mapWidth, float mapHeight, int seed)
        { _prefabs = prefabs; _mapW = mapWidth; _mapH = mapHeight; _seed = seed; }

        private void Update()
        {
            // An override tier, when set, takes precedence over the current render tier.
            GraphicsQuality tier = (MapDecorRenderer.TierOverride ?? RenderQualityController.CurrentTier);
            // An unresolved tier (Auto) is treated as Medium, so clouds stay hidden.
            if (tier == GraphicsQuality.Auto) tier = GraphicsQuality.Medium;
            EnsureFor(tier);
            if (!Shown) return;
            float dt = Time.deltaTime;
            for (int i = 0; i < _clouds.Count; i++)
            {
                var c = _clouds[i]; if (c.t == null) continue;
                // Progress advances by LinearSpeed units per second and wraps at this cloud's own
                // perimeter, so each cloud loops forever.
                c.u = Mathf.Repeat(c.u + LinearSpeed * dt, Perimeter(_mapW, _mapH, c.d));
                // Writes the modified tuple copy back; without this the progress would reset every
                // frame.
                _clouds[i] = c; Place(c);
            }
        }

        /// <summary>
        /// Builds the group lazily on the first High tier, then only toggles it. Lower tiers hide
        /// the clouds without destroying them, and hidden clouds do not advance.
        /// </summary>
        public void EnsureFor(GraphicsQuality tier)
        {
            bool want = EnabledFor(tier);
            if (want && _group == null) Create();
            if (_group != null && _group.activeSelf != want) _group.SetActive(want);
        }

        private void Create()
        {
            _group = new GameObject("[SkyCloudInstances]"); _group.transform.SetParent(transform, false);
            // With no prefabs the empty group is kept, so Create is not retried.
            if (_prefabs == null || _prefabs.Length == 0) return;
            // Seeded generator, so the same seed and prefabs reproduce the same layout.
            var rng = new System.Random(_seed);
            for (int i = 0; i < Count; i++)
            {
                // A null prefab slot skips that cloud without drawing random numbers for it.
                GameObject proto = _prefabs[i % _prefabs.Length];
                if (proto == null) continue;
                var o = Object.Instantiate(proto, _group.transform); o.name = "SkyCloud_" + i;
                foreach (var c in o.GetComponentsInChildren<Collider>(true))
                    { if (Application.isPlaying) Destroy(c); else DestroyImmediate(c); }
                foreach (var r in o.GetComponentsInChildren<Renderer>(true)) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
                // Base size is 7 to 12, and prefabs whose name contains "Generic" are enlarged 1.9
                // times; the height is scaled 0.8 to 1.1 times the base size.
                float s = Mathf.Lerp(7f, 12f, (float)rng.NextDouble()) * (proto.name.Contains("Generic") ? 1.9f : 1f);
                o.transform.localScale = new Vector3(s, s * Mathf.Lerp(0.8f, 1.1f, (float)rng.NextDouble()), s);
                float d = Mathf.Lerp(MinOutside, MaxOutside, (float)rng.NextDouble());
                // Cloud i starts in its own 1/Count slice of the perimeter, shifted by up to 0.6
                // of a slice, which spreads the clouds evenly with some jitter.
                var cl = (o.transform, ((float)((i + rng.NextDouble() * 0.6) / Count)) * Perimeter(_mapW, _mapH, d), d,
                          Mathf.Lerp(MinHeight, MaxHeight, (float)rng.NextDouble()), (float)(rng.NextDouble() * 360.0));
                _clouds.Add(cl); Place(cl);
            }
        }

        /// <summary>
        /// Equals the length of RectPoint's rectangle. With w = h = 768 and d = 60 it gives 2 ×
        /// (888 + 888) = 3552.
        /// </summary>
        public static float Perimeter(float w, float h, float d) => 2f * (w + h + 4f * d);
        /// <summary>Progress u -> point on the rectangle outside the map footprint.</summary>
        public static Vector2 RectPoint(float u, float w, float h, float d)
        {
            // The rectangle runs from (-d, -d) to (w + d, h + d). It is traced counter-clockwise
            // in XZ: bottom edge, then right, top and left.
            float sx = w + 2f * d, sy = h + 2f * d;
            // Trace with w = h = 768, d = 60 and u = 900: 900 is at least sx = 888, so u becomes
            // 12, which is under sy. The result is (828, -48).
            u = Mathf.Repeat(u, 2f * (sx + sy));
            if (u < sx) return new Vector2(-d + u, -d);
            u -= sx; if (u < sy) return new Vector2(w + d, -d + u);
            u -= sy; if (u < sx) return new Vector2(w + d - u, h + d);
            u -= sx; return new Vector2(-d, h + d - u);
        }
        /// <summary>
        /// The rectangle's second coordinate becomes local Z; height and yaw come from the tuple.
        /// </summary>
        private void Place((Transform t, float u, float d, float y, float yaw) c)
        {
            var p = RectPoint(c.u, _mapW, _mapH, c.d);
            c.t.localPosition = new Vector3(p.x, c.y, p.y);
            c.t.localRotation = Quaternion.Euler(0f, c.yaw, 0f);
        }
    }
}
