/*
 * Pools wreck and rubble models. Each spawn gets a prefab from the catalog, then reuses an idle
 * instance built from that same prefab or builds a new one with its physics stripped and fire and
 * smoke particle children added. The instance is placed and given a lifetime set by the graphics
 * tier. Tick advances the pool's own clock, lowers each instance into the ground over its last
 * SinkSeconds, and deactivates it at expiry; SyncToSim can move a vehicle wreck's expiry to match
 * simulation data. Active instances are capped per tier by recycling the oldest one, and the total
 * number of built objects is capped at MaxInstances by destroying an idle one.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed class WreckPool : IDisposable
    {
        /// <summary>
        /// Length of the final sink phase: Tick starts lowering the model this many seconds before
        /// ExpireAt, and SyncToSim uses the same value as the delay before an early release.
        /// </summary>
        public const float SinkSeconds = 3f;
        /// <summary>
        /// How far the model drops in local units by the time it expires; it is also the upper
        /// clamp for the rubble effect scale.
        /// </summary>
        public const float SinkDepth = 2.5f;
        /// <summary>
        /// Hard limit on built objects, active or idle. AcquireIdle destroys an idle object to stay
        /// under it, and returns null when none is idle.
        /// </summary>
        public const int MaxInstances = 32;
        /// <summary>
        /// Distance on the horizontal XZ plane within which a sim position counts as matching a
        /// pooled wreck; Y is ignored.
        /// </summary>
        public const float SimMatchRadius = 3f;
        // 최근 Spawn한 인스턴스 — SpawnWreck가 차량 잔해 플래그를 걸 때 쓴다.
        private Instance lastSpawned;

        /// <summary>
        /// Every built object, active or idle, in creation order. Entries are removed only by
        /// AcquireIdle eviction or by Dispose.
        /// </summary>
        private readonly List<Instance> instances = new List<Instance>();
        private readonly Transform parent;
        /// <summary>
        /// May be null; every spawn path checks it and returns false, and Create then builds no
        /// effects.
        /// </summary>
        private readonly UnitFxCatalog catalog;
        /// <summary>
        /// Pool-local clock in seconds, advanced only by Tick. SpawnedAt, ExpireAt and the sim sync
        /// arithmetic all use this clock, not Unity's Time.
        /// </summary>
        private double now;
        private bool disposed;

        /// <summary>
        /// Counts expiry corrections made by SyncToSim.
        /// </summary>
        public long SimSyncedCount { get; private set; }
        /// <summary>
        /// Counts wrecks whose sim match disappeared and that were scheduled to sink early.
        /// </summary>
        public long SimEarlySinkCount { get; private set; }

        /// <summary>시뮬 남은 수명과 차량 잔해 인스턴스의 만료 시각이 0.25초 넘게 어긋나면 시뮬 쪽으로 맞춘다.</summary>
        public void SyncToSim(IReadOnlyList<Vector3> simPositions, IReadOnlyList<double> simRemainingSeconds)
        {
            // Only active vehicle wrecks with a live root are checked. The two lists are read in
            // parallel up to the shorter length, and the first sim entry within range wins, not
            // the nearest one.
            if (disposed || simPositions == null || simRemainingSeconds == null)
            {
                return;
            }
            // The comparison uses squared distance to avoid a square root. Since 3 × 3 = 9, a
            // wreck at (10,0,10) matches a sim entry at (12,5,12), because 2² + 2² = 8 ≤ 9.
            const float matchRadiusSq = SimMatchRadius * SimMatchRadius;
            for (int i = 0; i < instances.Count; i++)
            {
                Instance inst = instances[i];
                if (!inst.Active || !inst.IsVehicleWreck || inst.Root == null)
                {
                    continue;
                }
                Vector3 pos = inst.Root.transform.position;
                int match = -1;
                for (int k = 0; k < simPositions.Count && k < simRemainingSeconds.Count; k++)
                {
                    float dx = simPositions[k].x - pos.x;
                    float dz = simPositions[k].z - pos.z;
                    if (dx * dx + dz * dz <= matchRadiusSq)
                    {
                        match = k;
                        break;
                    }
                }
                if (match >= 0)
                {
                    // Remaining time becomes an absolute time on the pool clock. For example, now
                    // = 40 and r = 12 give 52; an ExpireAt of 50 differs by 2, which is more than
                    // 0.25, so it is replaced. NaN, infinite or non-positive values leave expiry
                    // unchanged but still mark the wreck as matched.
                    double r = simRemainingSeconds[match];
                    if (!double.IsNaN(r) && !double.IsInfinity(r) && r > 0)
                    {
                        double simExpireAt = now + r;
                        // A sinking wreck is left alone, so its sink start time, ExpireAt −
                        // SinkSeconds, does not shift and the model does not jump.
                        if (!inst.Sinking && Math.Abs(simExpireAt - inst.ExpireAt) > 0.25)
                        {
                            inst.ExpireAt = simExpireAt;
                            SimSyncedCount++;
                        }
                    }
                    // Records that this wreck has been matched since it was spawned or last
                    // scheduled to sink early; a later miss triggers early sinking only when this
                    // is set.
                    inst.HadSim = true;
                }
                else if (inst.HadSim && !inst.Sinking)
                {
                    // The sim entry has disappeared after being seen, so expiry is pulled in to at
                    // most SinkSeconds away. With now = 40 and ExpireAt = 55, ExpireAt becomes 43,
                    // the next Tick starts sinking, and the wreck is released at 43. An earlier
                    // expiry is kept, and clearing HadSim makes this happen only once.
                    inst.ExpireAt = Math.Min(inst.ExpireAt, now + SinkSeconds);
                    inst.HadSim = false;
                    SimEarlySinkCount++;
                }
            }
        }

        /// <summary>
        /// Kept in step by Spawn and Release; Release never lets it go below zero, and Dispose sets
        /// it to zero.
        /// </summary>
        public int ActiveCount { get; private set; }
        public int InstanceCount => instances.Count;
        public long SpawnedCount { get; private set; }
        /// <summary>
        /// Counts only active instances released early to make room under the tier cap; normal
        /// expiries are not counted.
        /// </summary>
        public long RecycledCount { get; private set; }
        // 설정되면 Tier getter가 RenderQualityController.CurrentTier 대신 이 값을 쓴다.
        public GraphicsQuality? TierOverride { get; set; }

        /// <summary>
        /// Seconds a wreck lives, including its sink phase: 10 for Low, 30 for High, and 20 for
        /// Medium, Auto or any other value.
        /// </summary>
        public static float LifetimeFor(GraphicsQuality tier)
        {
            switch (tier)
            {
                case GraphicsQuality.Low: return 10f;
                case GraphicsQuality.High: return 30f;
                default: return 20f;
            }
        }

        /// <summary>
        /// Maximum number of active wrecks per tier: 8 for Low, 24 for High, otherwise 16. Every
        /// returned value is below MaxInstances.
        /// </summary>
        public static int CapFor(GraphicsQuality tier)
        {
            switch (tier)
            {
                case GraphicsQuality.Low: return 8;
                case GraphicsQuality.High: return 24;
                default: return 16;
            }
        }

        /// <summary>
        /// Read once per Spawn, so a tier change affects only the lifetime, cap and fire of later
        /// spawns. A lower cap makes the next spawn release several of the oldest wrecks.
        /// </summary>
        private GraphicsQuality Tier => TierOverride ?? RenderQualityController.CurrentTier;

        /// <summary>
        /// Nothing is built here; instances are created lazily by AcquireIdle.
        /// </summary>
        public WreckPool(Transform parent, UnitFxCatalog catalog)
        {
            this.parent = parent;
            this.catalog = catalog;
        }

        /// <summary>
        /// Checks only the catalog, so it can still return true after Dispose, when SpawnWreck
        /// returns false.
        /// </summary>
        public bool HasWreck(string definitionId)
        {
            return catalog != null && catalog.TryGetWreck(definitionId, out _);
        }

        /// <summary>definitionId별 완파 잔해를 카탈로그에서 풀링해 출현시킨다.</summary>
        public bool SpawnWreck(string definitionId, Vector3 groundPosition, float yawDegrees, float uniformScale)
        {
            // Rejects a non-finite position or yaw; the definition id is passed to the catalog as
            // it is.
            if (disposed || catalog == null || !Finite(groundPosition) || !float.IsFinite(yawDegrees))
            {
                return false;
            }
            GameObject prefab;
            if (!catalog.TryGetWreck(definitionId, out prefab))
            {
                return false;
            }
            // Scale falls back to 1 when it is non-finite or at most 0.01, and is capped at 8: 0
            // gives 1, 3 gives 3, and 12 gives 8. fitDiameter is 0 here, so Spawn uses this
            // uniform scale instead of width fitting.
            float scale = float.IsFinite(uniformScale) && uniformScale > 0.01f ? Mathf.Min(uniformScale, 8f) : 1f;
            if (!Spawn(prefab, groundPosition, Quaternion.Euler(0f, yawDegrees, 0f), scale, 0f, 1f))
            {
                return false;
            }
            // 시뮬 정합 플래그는 차량 잔해에만 건다 — Spawn은 이 플래그를 초기화한다.
            if (lastSpawned != null)
            {
                // Only wrecks spawned here get this flag; rubble never does, so SyncToSim skips
                // rubble.
                lastSpawned.IsVehicleWreck = true;
            }
            return true;
        }

        /// <summary>
        /// The seed chooses the prefab through the catalog and also sets the yaw, so the same seed
        /// gives the same prefab and rotation.
        /// </summary>
        public bool SpawnRubble(int seed, Vector3 groundPosition, float diameter)
        {
            if (disposed || catalog == null || !Finite(groundPosition))
            {
                return false;
            }
            GameObject prefab = catalog.RubbleFor(seed);
            if (prefab == null)
            {
                return false;
            }
            // Width is clamped to 2–64 and defaults to 8 when non-finite. A diameter of 20 gives a
            // fit width of 16 and an effect scale of 2.5; a diameter of 4 gives 3.2 and 0.6,
            // because the raw 0.5 is clamped up.
            float width = float.IsFinite(diameter) ? Mathf.Clamp(diameter, 2f, 64f) : 8f;
            // Casting to uint first keeps negative seeds in 0–359; for example, −1 becomes
            // 4294967295, and 4294967295 % 360 = 255.
            float yaw = (uint)seed % 360u;
            // 잔해 폭은 footprint의 0.8배에 맞추고, 연출 스케일은 0.6~2.5로 제한한다.
            return Spawn(prefab, groundPosition, Quaternion.Euler(0f, yaw, 0f), 1f, width * 0.8f, Mathf.Clamp(width / 8f, 0.6f, SinkDepth));
        }

        /// <summary>
        /// Moves each active instance through three phases: idle until ExpireAt − SinkSeconds,
        /// sinking until ExpireAt, then released.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (disposed)
            {
                return;
            }
            // A zero, negative or non-finite delta leaves the clock unchanged, but instances are
            // still checked against it.
            if (deltaTime > 0f && float.IsFinite(deltaTime))
            {
                now += deltaTime;
            }
            for (int i = 0; i < instances.Count; i++)
            {
                Instance inst = instances[i];
                if (!inst.Active)
                {
                    continue;
                }
                // The expiry check comes first, so an instance is released even if its sink phase
                // never started.
                if (now >= inst.ExpireAt)
                {
                    Release(inst);
                    continue;
                }
                // Example with ExpireAt = 20: nothing happens until now = 17, then the model
                // descends linearly, is 1.25 below at 18.5, and is released at 20.
                double sinkAt = inst.ExpireAt - SinkSeconds;
                if (now < sinkAt)
                {
                    continue;
                }
                // Particles stop only once, when the sink phase begins; Release and Spawn clear
                // Sinking again.
                if (!inst.Sinking)
                {
                    inst.Sinking = true;
                    // 가라앉을 때는 새 입자를 멈추되, 이미 나온 연기는 기존 수명대로 두고 올라가게 한다.
                    StopEmitting(inst.Fire);
                    StopEmitting(inst.Smoke);
                }
                float sink = Mathf.Clamp01((float)((now - sinkAt) / SinkSeconds));
                if (inst.Model != null)
                {
                    // Only the child model moves; Root stays in place, so the fire and smoke
                    // objects under Root do not sink.
                    inst.Model.localPosition = new Vector3(0f, -SinkDepth * sink, 0f);
                }
            }
        }

        /// <summary>
        /// Deactivates every active instance but keeps them pooled for reuse. Unlike Dispose, it
        /// destroys nothing and leaves the pool usable. Counters other than ActiveCount are
        /// unchanged.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < instances.Count; i++)
            {
                Release(instances[i]);
            }
        }

        /// <summary>
        /// Destroying each root also removes the model and effects under it; ActiveCount is zeroed
        /// directly because Release is not called.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            for (int i = 0; i < instances.Count; i++)
            {
                DestroyObject(instances[i].Root);
            }
            instances.Clear();
            ActiveCount = 0;
        }

        /// <summary>
        /// Shared placement step for both public spawn methods. It first makes room under the tier
        /// cap and then acquires an instance, so the oldest wreck just released can itself be
        /// reused if it has the same prefab.
        /// </summary>
        private bool Spawn(GameObject prefab, Vector3 position, Quaternion rotation, float scale, float fitDiameter, float fxScale)
        {
            GraphicsQuality tier = Tier;
            float lifetime = LifetimeFor(tier);
            int cap = CapFor(tier);
            // This is a loop, not a single check, so a lowered cap is fully enforced. For example,
            // with 20 active and the cap dropping to Low's 8, it releases 13 instances, leaving 7
            // and room for one more.
            while (ActiveCount >= cap)
            {
                Instance oldest = OldestActive();
                if (oldest == null)
                {
                    break;
                }
                Release(oldest);
                RecycledCount++;
            }
            // If acquisition still fails, the wrecks released above stay released and the method
            // returns false.
            Instance inst = AcquireIdle(prefab);
            if (inst == null)
            {
                return false;
            }
            inst.Root.transform.SetPositionAndRotation(position, rotation);
            if (inst.Model != null)
            {
                // Resets any sink offset left from the instance's previous use.
                inst.Model.localPosition = Vector3.zero;
                // 가로 폭이 fitDiameter가 되도록 원래 스케일에 배율을 곱한다.
                if (fitDiameter > 0f && inst.ModelExtent > 0.01f)
                {
                    // The extent was measured at the original scale, so the factor multiplies that
                    // scale. For example, an extent of 10 and a fitDiameter of 16 give a factor of
                    // 1.6.
                    float factor = fitDiameter / inst.ModelExtent;
                    inst.Model.localScale = inst.OriginalScale * factor;
                }
                else
                {
                    // Without fitting, the scale replaces the prefab's own local scale instead of
                    // multiplying it.
                    inst.Model.localScale = Vector3.one * scale;
                }
            }
            if (inst.FireRoot != null)
            {
                // Particle sizes follow this scale because CreateFx set their scaling mode to
                // Hierarchy.
                inst.FireRoot.localScale = Vector3.one * fxScale;
            }
            if (inst.SmokeRoot != null)
            {
                inst.SmokeRoot.localScale = Vector3.one * fxScale;
            }
            // The root is activated before Play so the particle systems start on an active object.
            inst.Root.SetActive(true);
            // Low는 불 입자 0(연기만).
            if (tier != GraphicsQuality.Low)
            {
                Play(inst.Fire);
            }
            Play(inst.Smoke);
            // State is reset after the visual setup. IsVehicleWreck and HadSim start false, and
            // lifetime counts from the current pool clock.
            inst.Active = true;
            inst.Sinking = false;
            inst.IsVehicleWreck = false;
            inst.HadSim = false;
            lastSpawned = inst;
            inst.SpawnedAt = now;
            inst.ExpireAt = now + lifetime;
            ActiveCount++;
            SpawnedCount++;
            return true;
        }

        /// <summary>
        /// Scans the list for the active instance with the smallest SpawnedAt. On a tie the earlier
        /// entry wins; if nothing is active it returns null.
        /// </summary>
        private Instance OldestActive()
        {
            Instance oldest = null;
            for (int i = 0; i < instances.Count; i++)
            {
                Instance inst = instances[i];
                if (inst.Active && (oldest == null || inst.SpawnedAt < oldest.SpawnedAt))
                {
                    oldest = inst;
                }
            }
            return oldest;
        }

        /// <summary>
        /// An idle instance is reused only for the same prefab object, so its model and extent
        /// match. When the list is full, the first idle instance of any prefab is destroyed to make
        /// room.
        /// </summary>
        private Instance AcquireIdle(GameObject prefab)
        {
            for (int i = 0; i < instances.Count; i++)
            {
                if (!instances[i].Active && instances[i].Prefab == prefab && instances[i].Root != null)
                {
                    return instances[i];
                }
            }
            if (instances.Count >= MaxInstances)
            {
                int idle = -1;
                for (int i = 0; i < instances.Count; i++)
                {
                    if (!instances[i].Active)
                    {
                        idle = i;
                        break;
                    }
                }
                if (idle < 0)
                {
                    return null;
                }
                // Destroying the root also removes its model and effects, and removing the entry
                // keeps the list within MaxInstances.
                DestroyObject(instances[idle].Root);
                instances.RemoveAt(idle);
            }
            Instance created = Create(prefab);
            if (created != null)
            {
                instances.Add(created);
            }
            return created;
        }

        private Instance Create(GameObject prefab)
        {
            // Builds a root named after the prefab, with the model and the two effects as its
            // children. The root starts inactive, so nothing is visible until Spawn places it.
            GameObject root = new GameObject("Wreck [" + prefab.name + "]");
            root.transform.SetParent(parent, false);
            GameObject model = UnityEngine.Object.Instantiate(prefab, root.transform, false);
            model.name = prefab.name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // The scale is captured before any pool scaling, so width fitting always starts from
            // the prefab's own scale.
            Vector3 originalScale = model.transform.localScale;
            StripPhysics(model);
            float extent = 0f;
            // Renderers are gathered including inactive ones. The extent is the larger of the
            // combined world bounds' X and Z sizes; for example, bounds of 4 by 6 give 6. With no
            // renderers it stays 0, and Spawn falls back to uniform scale.
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
                extent = Mathf.Max(bounds.size.x, bounds.size.z);
            }
            Instance inst = new Instance
            {
                Prefab = prefab,
                Root = root,
                Model = model.transform,
                ModelExtent = extent,
                OriginalScale = originalScale,
            };
            // Fire uses additive blending and smoke does not. Without a catalog effect prefab, the
            // array is empty and the root transform is null, and Spawn and the particle helpers
            // check for both.
            inst.Fire = CreateFx(catalog != null ? catalog.WreckFire : null, root.transform, "Fire", new Vector3(0f, 0.6f, 0f), FireColor, true, out inst.FireRoot);
            inst.Smoke = CreateFx(catalog != null ? catalog.WreckSmoke : null, root.transform, "Smoke", new Vector3(0f, 1.2f, 0f), SmokeColor, false, out inst.SmokeRoot);
            root.SetActive(false);
            return inst;
        }

        private static readonly Color FireColor = new Color(1f, 0.55f, 0.15f, 1f);
        private static readonly Color SmokeColor = new Color(0.22f, 0.21f, 0.2f, 1f);

        /// <summary>
        /// Instantiates the effect at the given local offset and recolours it through
        /// UrpFxMaterialLibrary.Apply. It returns every particle system, stopped and cleared with
        /// playOnAwake off, so they run only when Spawn calls Play.
        /// </summary>
        private static ParticleSystem[] CreateFx(GameObject prefab, Transform parent, string name, Vector3 localPos, Color color, bool additive, out Transform fxRoot)
        {
            fxRoot = null;
            if (prefab == null)
            {
                return Array.Empty<ParticleSystem>();
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent, false);
            fxRoot = go.transform;
            go.name = name;
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            UrpFxMaterialLibrary.Apply(go, color, additive);
            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                var main = systems[i].main;
                main.playOnAwake = false;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            return systems;
        }

        /// <summary>
        /// Colliders are disabled at once because Destroy in play mode takes effect only at the end
        /// of the frame; then they are removed along with rigidbodies, leaving a purely visual
        /// model.
        /// </summary>
        private static void StripPhysics(GameObject go)
        {
            Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                colliders[i].enabled = false;
                DestroyObject(colliders[i]);
            }
            Rigidbody[] bodies = go.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                DestroyObject(bodies[i]);
            }
        }

        /// <summary>
        /// Null or inactive instances are skipped, so repeated calls from Clear, Tick and Spawn do
        /// nothing extra. Particles are stopped and cleared so a reused instance starts without
        /// leftover smoke.
        /// </summary>
        private void Release(Instance inst)
        {
            if (inst == null || !inst.Active)
            {
                return;
            }
            inst.Active = false;
            inst.Sinking = false;
            if (ActiveCount > 0)
            {
                ActiveCount--;
            }
            StopAndClear(inst.Fire);
            StopAndClear(inst.Smoke);
            if (inst.Root != null)
            {
                inst.Root.SetActive(false);
            }
        }

        private static void Play(ParticleSystem[] systems)
        {
            if (systems == null)
            {
                return;
            }
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] == null)
                {
                    continue;
                }
                // Clearing before playing removes particles left from the instance's previous use.
                systems[i].Clear(true);
                systems[i].Play(true);
            }
        }

        private static void StopEmitting(ParticleSystem[] systems)
        {
            if (systems == null)
            {
                return;
            }
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] != null)
                {
                    // Live particles finish their normal lifetime; only new emission stops.
                    systems[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        private static void StopAndClear(ParticleSystem[] systems)
        {
            if (systems == null)
            {
                return;
            }
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] != null)
                {
                    systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        private static bool Finite(Vector3 v)
        {
            return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        }

        private static void DestroyObject(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }
            // Destroy is deferred and works only in play mode; outside play mode, DestroyImmediate
            // is used.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(obj);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
        }

        /// <summary>
        /// Mutable per-slot state read and written by Spawn, Tick, Release and SyncToSim.
        /// </summary>
        private sealed class Instance
        {
            /// <summary>
            /// Identity key that AcquireIdle matches for reuse.
            /// </summary>
            public GameObject Prefab;
            public GameObject Root;
            /// <summary>
            /// Child that is scaled and sunk; Root itself only receives position, rotation and
            /// active state.
            /// </summary>
            public Transform Model;
            public ParticleSystem[] Fire;
            public ParticleSystem[] Smoke;
            public Transform FireRoot;
            public Transform SmokeRoot;
            /// <summary>
            /// Larger of the X and Z world bounds sizes at creation; a value of 0.01 or less turns
            /// off width fitting.
            /// </summary>
            public float ModelExtent;
            public bool Active;
            public bool Sinking;
            /// <summary>
            /// Both times use the pool's own clock.
            /// </summary>
            public double SpawnedAt;
            public double ExpireAt;
            public bool IsVehicleWreck;
            /// <summary>
            /// Set once a sim match is seen; SyncToSim clears it when the match disappears, and
            /// Spawn resets it.
            /// </summary>
            public bool HadSim;
            public Vector3 OriginalScale = Vector3.one;
        }
    }
}
