/*
 * Pools and animates short-lived combat visuals for projectiles and impacts. Each public request
 * checks its inputs, takes a Mover from a capped list through Acquire, and stamps its endpoints
 * and time window. Acquire reuses an idle mover, creates a new one, or steals the one that ends
 * soonest. Tick stores the server time, lets Advance show, move and expire every mover, and fires
 * queued shakes that have come due. Positions come only from now, Start and End, so ticking an
 * earlier time just repositions everything. Clear hides all without destroying, and Dispose
 * destroys the objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Pooled, bounded visuals for long shots and heavy hits: a glow tracer from a shooter to its
    /// target, a falling bomb, a High-quality muzzle/impact light, and scheduled camera-shake
    /// impulses. Presentation only: callers supply (from, to, startAt, impactAt, amount) and every
    /// flight is a pure function of the ticked time. Tracers and bombs are built from the catalog's
    /// Tracer/Bomb prefabs; pools never grow past their caps.
    /// </summary>
    public sealed class CombatProjectileVisuals : IDisposable
    {
        /// <summary>Concurrency cap for in-flight tracers.</summary>
        public const int MaxTracers = 48;

        /// <summary>Concurrency cap for in-flight bombs.</summary>
        public const int MaxBombs = 12;

        /// <summary>Concurrency cap for omni muzzle/impact lights.</summary>
        public const int MaxLights = 6;

        /// <summary>Concurrency cap for scheduled shake impulses.</summary>
        public const int MaxShakes = 16;

        /// <summary>Glow-tracer speed in world units per second.</summary>
        public const float TracerSpeed = 320f;

        /// <summary>Streak length the prefab visuals are normalized to.</summary>
        public const float TracerLength = 3f;

        /// <summary>Muzzle/impact light flash life in seconds.</summary>
        public const float LightLife = 0.06f;

        private readonly Transform parent;
        private readonly UnitFxCatalog catalog;
        /// <summary>
        /// Last server time passed to Tick; MuzzleLight and ScheduleShake measure against it, and
        /// Clear sets it back to zero.
        /// </summary>
        private double now;
        /// <summary>
        /// Set once by Dispose; every public entry point that checks it then returns without doing
        /// any work.
        /// </summary>
        private bool disposed;

        private readonly List<Mover> tracers = new List<Mover>();
        private readonly List<Mover> bombs = new List<Mover>();
        private readonly List<Mover> lights = new List<Mover>();
        private readonly List<PendingShake> shakes = new List<PendingShake>();

        /// <summary>
        /// Factories run only when a pool grows, so prefab instances are created lazily up to each
        /// cap.
        /// </summary>
        private readonly Func<GameObject?> tracerFactory;
        private readonly Func<GameObject?> bombFactory;
        private readonly Func<GameObject?> lightFactory;

        /// <summary>World-space (position, amount) impulse sink. Null no-ops.</summary>
        public Action<Vector3, float>? ShakeSink { get; set; }

        /// <summary>Quality tier override; left null, RenderQualityController.CurrentTier is used.</summary>
        public GraphicsQuality? TierOverride { get; set; }

        public int ActiveTracers { get; private set; }
        public int ActiveBombs { get; private set; }
        public int PendingShakes => shakes.Count;

        /// <param name="parent">Holder the pooled objects are parented under.</param>
        /// <param name="catalog">Tracer/Bomb prefab source; null disables tracers and bombs.</param>
        public CombatProjectileVisuals(Transform? parent, UnitFxCatalog? catalog)
        {
            // Null-forgiving stores: a null catalog makes Tracer and Bomb return false before any
            // factory runs, and a null parent leaves the pooled objects at the scene root.
            this.parent = parent!;
            this.catalog = catalog!;
            // Tracers get a tinted FX material and are normalized to TracerLength; bombs keep
            // their own materials and use a 2.6 unit length.
            tracerFactory = () => CreateElongated(this.catalog != null ? this.catalog.Tracer : null, "Tracer", TracerLength, new Color(1f, 0.85f, 0.4f, 1f), true);
            bombFactory = () => CreateElongated(this.catalog != null ? this.catalog.Bomb : null, "Bomb", 2.6f, Color.white, false);
            lightFactory = CreateLight;
        }

        private GraphicsQuality Tier => TierOverride ?? RenderQualityController.CurrentTier;

        /// <summary>Seconds a glow tracer is in flight, a pure function of distance.</summary>
        public static float TracerFlightSeconds(float distance)
        {
            // Flight time is distance over TracerSpeed, clamped to 0.03–0.25 s. 64 units gives 0.2
            // s, 5 units gives 0.03 s and 160 units gives 0.25 s. Bad or non-positive distances
            // also give 0.03 s.
            if (!float.IsFinite(distance) || distance <= 0f) return 0.03f;
            return Mathf.Clamp(distance / TracerSpeed, 0.03f, 0.25f);
        }

        /// <summary>Queue a glow tracer from one point to another; false without a model.</summary>
        public bool Tracer(Vector3 from, Vector3 to, double startAt)
        {
            if (disposed || catalog == null || catalog.Tracer == null || !Finite(from) || !Finite(to) || !double.IsFinite(startAt)) return false;
            var distance = Vector3.Distance(from, to);
            // Shots under half a unit are dropped.
            if (distance < 0.5f) return false;
            var mover = Acquire(tracers, MaxTracers, tracerFactory);
            if (mover == null) return false;
            Begin(mover, from, to, startAt, startAt + TracerFlightSeconds(distance));
            // The count is taken from the pool rather than incremented, because Acquire may have
            // reused a mover that was already active.
            ActiveTracers = CountActive(tracers);
            return true;
        }

        /// <summary>Queue a falling bomb from the plane to its landing point, landing at impactAt.</summary>
        public bool Bomb(Vector3 from, Vector3 to, double startAt, double impactAt)
        {
            if (disposed || catalog == null || catalog.Bomb == null || !Finite(from) || !Finite(to)) return false;
            // A bomb needs a positive fall time; equal or reversed times are rejected.
            if (!double.IsFinite(startAt) || !double.IsFinite(impactAt) || impactAt <= startAt) return false;
            var mover = Acquire(bombs, MaxBombs, bombFactory);
            if (mover == null) return false;
            Begin(mover, from, to, startAt, impactAt);
            ActiveBombs = CountActive(bombs);
            return true;
        }

        /// <summary>High-quality omni muzzle/impact flash; false below High.</summary>
        public bool MuzzleLight(Vector3 position, Color color)
        {
            if (disposed || Tier != GraphicsQuality.High || !Finite(position)) return false;
            var mover = Acquire(lights, MaxLights, lightFactory);
            if (mover == null) return false;
            var light = mover.Go!.GetComponent<Light>();
            if (light != null) light.color = color;
            // Lights start at the current time and are never moved; Advance only shows and expires
            // them.
            Begin(mover, position, position, now, now + LightLife);
            return true;
        }

        /// <summary>Schedules a world-positioned shake impulse; the oldest is dropped beyond MaxShakes.</summary>
        public void ScheduleShake(Vector3 position, float amount, double at)
        {
            if (disposed || ShakeSink == null || !Finite(position) || !float.IsFinite(amount) || !double.IsFinite(at)) return;
            // Impulses that are already due fire at once instead of waiting for the next Tick.
            if (at <= now)
            {
                Emit(position, amount);
                return;
            }
            // At the cap the earliest queued entry is dropped, whatever its due time.
            if (shakes.Count >= MaxShakes) shakes.RemoveAt(0);
            shakes.Add(new PendingShake { Position = position, Amount = amount, At = at });
        }

        public void Tick(double serverNow)
        {
            if (disposed) return;
            now = serverNow;
            Advance(tracers, true);
            Advance(bombs, true);
            Advance(lights, false);
            ActiveTracers = CountActive(tracers);
            ActiveBombs = CountActive(bombs);
            // Walks backwards so RemoveAt does not skip entries; as a result, due shakes fire with
            // the most recently queued first.
            for (var i = shakes.Count - 1; i >= 0; i--)
            {
                if (shakes[i].At > now) continue;
                var pending = shakes[i];
                shakes.RemoveAt(i);
                Emit(pending.Position, pending.Amount);
            }
        }

        /// <summary>Deactivate everything (a no-op when already clear).</summary>
        public void Clear()
        {
            ReleaseAll(tracers);
            ReleaseAll(bombs);
            ReleaseAll(lights);
            shakes.Clear();
            ActiveTracers = 0;
            ActiveBombs = 0;
            now = 0;
        }

        public void Dispose()
        {
            if (disposed) return;
            // Clear does not check the flag, so it runs first; the pooled objects are then
            // destroyed rather than left in the scene.
            Clear();
            disposed = true;
            DestroyAll(tracers);
            DestroyAll(bombs);
            DestroyAll(lights);
        }

        private void Emit(Vector3 position, float amount)
        {
            // Exceptions from the sink are swallowed so one failing handler cannot stop Tick from
            // draining the queue.
            try { ShakeSink?.Invoke(position, amount); } catch { }
        }

        private void Begin(Mover mover, Vector3 from, Vector3 to, double start, double end)
        {
            mover.From = from;
            mover.To = to;
            mover.Start = start;
            mover.End = end;
            mover.Active = true;
            var direction = to - from;
            // LookRotation is used only for a non-zero direction; a zero-length path, such as a
            // light's, keeps identity rotation.
            mover.Go!.transform.SetPositionAndRotation(from, direction.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(direction) : Quaternion.identity);
            // A mover scheduled for later stays hidden until Advance reaches its Start.
            mover.Go.SetActive(start <= now);
        }

        private void Advance(List<Mover> list, bool move)
        {
            for (var i = 0; i < list.Count; i++)
            {
                var mover = list[i];
                if (!mover.Active) continue;
                // Expiry is checked before Start, so a window that is already past is hidden even
                // if it never showed.
                if (now >= mover.End)
                {
                    mover.Active = false;
                    if (mover.Go != null) mover.Go.SetActive(false);
                    continue;
                }
                if (now < mover.Start) continue;
                if (mover.Go != null && !mover.Go.activeSelf) mover.Go.SetActive(true);
                // The second test uses Unity's object truthiness, which skips a GameObject
                // destroyed elsewhere.
                if (move && mover.Go != null && mover.Go)
                {
                    // Progress is elapsed time over duration, guarded against a zero-length
                    // window. Start 1.0, End 1.2 and now 1.1 give 0.5, which is the midpoint.
                    var progress = (float)((now - mover.Start) / Math.Max(0.0001, mover.End - mover.Start));
                    mover.Go.transform.position = Vector3.LerpUnclamped(mover.From, mover.To, Mathf.Clamp01(progress));
                }
            }
        }

        private Mover? Acquire(List<Mover> list, int max, Func<GameObject?> factory)
        {
            for (var i = list.Count - 1; i >= 0; i--)
            {
                // Unity's null check also matches destroyed objects, so movers whose GameObject
                // was destroyed are pruned first.
                if (list[i].Go == null) list.RemoveAt(i);
            }
            for (var i = 0; i < list.Count; i++)
            {
                if (!list[i].Active) return list[i];
            }
            if (list.Count < max)
            {
                var go = factory();
                // A missing prefab yields no object and no pool entry, so the request fails.
                if (go == null) return null;
                var fresh = new Mover { Go = go };
                list.Add(fresh);
                return fresh;
            }
            Mover? oldest = null;
            for (var i = 0; i < list.Count; i++)
            {
                // At the cap, the mover with the earliest End is stolen and restarted, so the
                // newest request always shows.
                if (oldest == null || list[i].End < oldest.End) oldest = list[i];
            }
            return oldest;
        }

        private GameObject? CreateElongated(GameObject? prefab, string name, float length, Color fxColor, bool fx)
        {
            if (prefab == null) return null;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var model = UnityEngine.Object.Instantiate(prefab, go.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            foreach (var collider in model.GetComponentsInChildren<Collider>(true))
            {
                // Colliders are stripped so the visuals take no part in physics.
                DestroyObject(collider);
            }
            if (fx) UrpFxMaterialLibrary.Apply(model, fxColor, true);

            var renderers = model.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            if (renderers.Length > 0)
            {
                // The holder is placed at the world origin with identity rotation, so the renderer
                // bounds measured next are relative to the pivot.
                go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                var bounds = renderers[0].bounds;
                for (var i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
                // The longest bounds axis is the model's length. Rotate that axis onto the shot
                // direction, scale it to the requested streak length, and recenter the model on
                // this mover's pivot, which flies along the path.
                var size = bounds.size;
                var align = Quaternion.identity;
                var longest = size.z;
                // A model 0.2 by 0.2 by 6 keeps identity and a tracer scales it by 3/6 = 0.5. A
                // model 6 long on x is turned 90 degrees about y, so x lies along the flight
                // direction.
                if (size.x >= size.y && size.x > size.z) { align = Quaternion.Euler(0f, 90f, 0f); longest = size.x; }
                else if (size.y > size.x && size.y > size.z) { align = Quaternion.Euler(90f, 0f, 0f); longest = size.y; }
                model.transform.localRotation = align;
                var factor = length > 0f && longest > 0.001f ? length / longest : 1f;
                model.transform.localScale *= factor;
                model.transform.localPosition = -(align * (bounds.center * factor));
            }
            // Created hidden; Begin and Advance decide when it appears.
            go.SetActive(false);
            return go;
        }

        private GameObject CreateLight()
        {
            var go = new GameObject("MuzzleLight");
            go.transform.SetParent(parent, false);
            var light = go.AddComponent<Light>();
            // A point light with no shadows and forced per-pixel rendering, created hidden and
            // recolored for each flash.
            light.type = LightType.Point;
            light.range = 7f;
            light.intensity = 3f;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            go.SetActive(false);
            return go;
        }

        private static int CountActive(List<Mover> list)
        {
            var count = 0;
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i].Active) count++;
            }
            return count;
        }

        /// <summary>
        /// Hides and frees every mover but keeps the objects for reuse.
        /// </summary>
        private static void ReleaseAll(List<Mover> list)
        {
            for (var i = 0; i < list.Count; i++)
            {
                list[i].Active = false;
                if (list[i].Go != null) list[i].Go!.SetActive(false);
            }
        }

        private static void DestroyAll(List<Mover> list)
        {
            for (var i = 0; i < list.Count; i++)
            {
                DestroyObject(list[i].Go);
            }
            list.Clear();
        }

        private static bool Finite(Vector3 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
        }

        private static void DestroyObject(UnityEngine.Object? obj)
        {
            if (obj == null) return;
            // Destroy is deferred and meant for play mode, so outside play mode DestroyImmediate
            // is used.
            if (Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }

        /// <summary>
        /// One pooled object with its current flight window and endpoints; Active marks it as in
        /// use for Acquire and Advance.
        /// </summary>
        private sealed class Mover
        {
            public GameObject? Go;
            public bool Active;
            public double Start;
            public double End;
            public Vector3 From;
            public Vector3 To;
        }

        /// <summary>
        /// A queued shake impulse waiting for its due time, At.
        /// </summary>
        private struct PendingShake
        {
            public Vector3 Position;
            public float Amount;
            public double At;
        }
    }
}
