/*
 * Keeps reusable instances of catalog effect prefabs and plays them at requested poses, either at
 * once through Spawn or after a delay through Schedule and Tick. An effect id is resolved once
 * into a cached bucket holding the prefab, scale, offset and lifetime. Each bucket owns its
 * instances, which are also tracked in one global list for the caps and for disposal. Acquire
 * prefers an idle instance, then creates one while both caps allow, and otherwise recycles the
 * busy instance due to finish soonest. Tick advances the pool's own clock, which drives both
 * delayed spawns and the release of instances whose lifetime has run out, so it must be called
 * every frame.
 */
using UnityEngine;

namespace QuariRen.Presentation {
    /// <summary>
    /// Small instance pool for prefab weapon effects. Instances are created on demand up to a
    /// per-effect and global limit, then reactivated instead of being instantiated/destroyed per shot.
    /// </summary>
    public sealed class PrefabFxPool : System.IDisposable {
        public const int DefaultInstancesPerEffect = 4;
        public const int DefaultMaxInstances = 96;
        /// <summary>
        /// Used when a prefab has no particle systems, or when none of them yields a positive span.
        /// </summary>
        private const float FallbackLifetime = 2f;
        /// <summary>
        /// One pooled GameObject. Busy means it is playing and counted in ActiveCount, and FreeAt
        /// is the pool-clock time at which Tick releases it.
        /// </summary>
        private sealed class Instance {
            public GameObject Go;
            public ParticleSystem[] Systems;
            public double FreeAt;
            public bool Busy;
        }
        /// <summary>
        /// Per-effect cache built from a catalog entry on first use. Scale is already forced
        /// positive, while a Lifetime of zero or less means the lifetime is derived from the
        /// prefab's particle systems.
        /// </summary>
        private sealed class Bucket {
            public string Id;
            public GameObject Prefab;
            public float Lifetime;
            public Vector3 LocalOffset;
            public float Scale = 1f;
            public readonly System.Collections.Generic.List<Instance> Instances =
                new System.Collections.Generic.List<Instance>();
        }
        /// <summary>
        /// A delayed request that holds the bucket resolved at scheduling time, so Tick needs no
        /// second catalog lookup.
        /// </summary>
        private struct PendingSpawn {
            public Bucket Bucket;
            public Vector3 Position;
            public Quaternion Rotation;
            public float ScaleMultiplier;
            public double DueAt;
        }
        private readonly Transform parent;
        private readonly EffectCatalog catalog;
        private readonly int instancesPerEffect;
        private readonly int maxInstances;
        /// <summary>
        /// Maps an id to its bucket, or to null when the catalog lacked it, so an unknown id is
        /// looked up only once. Ordinal comparison makes ids case-sensitive.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Bucket> buckets =
            new System.Collections.Generic.Dictionary<string, Bucket>(System.StringComparer.Ordinal);
        /// <summary>
        /// Holds the same non-null buckets in creation order, so Tick and Clear can walk them by
        /// index.
        /// </summary>
        private readonly System.Collections.Generic.List<Bucket> bucketList =
            new System.Collections.Generic.List<Bucket>();
        /// <summary>
        /// Every instance from every bucket, used for the global cap in Acquire and for destruction
        /// in Dispose.
        /// </summary>
        private readonly System.Collections.Generic.List<Instance> allInstances =
            new System.Collections.Generic.List<Instance>();
        private readonly System.Collections.Generic.List<PendingSpawn> pending =
            new System.Collections.Generic.List<PendingSpawn>();
        /// <summary>
        /// Seconds accumulated from Tick. All DueAt and FreeAt values are measured on this clock,
        /// not on Unity's time.
        /// </summary>
        private double now;
        private bool disposed;

        public int EffectCount { get { return bucketList.Count; } }
        public int InstanceCount { get { return allInstances.Count; } }
        public int ActiveCount { get; private set; }
        public int PendingCount { get { return pending.Count; } }
        public long SpawnedCount { get; private set; }
        /// <summary>
        /// Counts spawn requests that found no instance to use. Recycling a busy instance is not
        /// counted here.
        /// </summary>
        public long DroppedCount { get; private set; }

        public PrefabFxPool(Transform parent, EffectCatalog catalog,
                            int instancesPerEffect = DefaultInstancesPerEffect,
                            int maxInstances = DefaultMaxInstances) {
            this.parent = parent;
            this.catalog = catalog;
            // Both caps are raised to at least one, so zero or negative arguments still allow one
            // instance.
            this.instancesPerEffect = Mathf.Max(1, instancesPerEffect);
            this.maxInstances = Mathf.Max(1, maxInstances);
        }

        public bool Has(string id) {
            EffectCatalogEntry entry;
            return catalog != null && catalog.TryGet(id, out entry);
        }

        public bool Spawn(string id, Vector3 position, Quaternion rotation,
                          float scaleMultiplier = 1f) {
            Bucket b;
            // Returns false with no side effects after disposal, for a null or empty id, or for an
            // id the catalog does not know.
            if (disposed || !TryGetBucket(id, out b)) return false;
            return SpawnInstance(b, position, rotation, scaleMultiplier);
        }

        public bool Schedule(string id, Vector3 position, Quaternion rotation,
                             float delaySeconds, float scaleMultiplier = 1f) {
            Bucket b;
            if (disposed || !TryGetBucket(id, out b)) return false;
            // A delay of zero or less spawns at once, so the return value reflects the actual
            // spawn. A positive delay returns true even if the later spawn gets dropped.
            if (delaySeconds <= 0f) return SpawnInstance(b, position, rotation, scaleMultiplier);
            pending.Add(new PendingSpawn {
                Bucket = b,
                Position = position,
                Rotation = rotation,
                ScaleMultiplier = scaleMultiplier,
                DueAt = now + delaySeconds
            });
            return true;
        }

        public void Tick(float deltaTime) {
            if (disposed) return;
            // Negative deltas are ignored, so the clock never runs backwards.
            if (deltaTime > 0f) now += deltaTime;
            // Walking backwards lets RemoveAt drop an entry without skipping the next one, so due
            // entries spawn in reverse order of scheduling. Example: a 0.5 s delay scheduled at
            // now 1.0 gives DueAt 1.5 and spawns on the first Tick that brings now to 1.5 or more.
            for (int i = pending.Count - 1; i >= 0; i--) {
                if (now < pending[i].DueAt) continue;
                PendingSpawn ps = pending[i];
                pending.RemoveAt(i);
                if (ps.Bucket != null) SpawnInstance(ps.Bucket, ps.Position, ps.Rotation, ps.ScaleMultiplier);
            }
            // Runs after the pending spawns. Every resolved lifetime is positive, so an instance
            // spawned in this same call is never released by it.
            for (int b = 0; b < bucketList.Count; b++) {
                var instances = bucketList[b].Instances;
                for (int i = 0; i < instances.Count; i++) {
                    Instance instance = instances[i];
                    if (instance.Busy && now >= instance.FreeAt) Release(instance);
                }
            }
        }

        public void Clear() {
            pending.Clear();
            for (int b = 0; b < bucketList.Count; b++) {
                var instances = bucketList[b].Instances;
                for (int i = 0; i < instances.Count; i++) Release(instances[i]);
            }
            // Resetting the clock does no harm to instances, because all of them were just
            // released. Pending was emptied first, so no old DueAt is compared against the new
            // clock.
            now = 0d;
        }

        public void Dispose() {
            if (disposed) return;
            // Set before Clear so that any later Spawn, Schedule or Tick returns at once.
            disposed = true;
            Clear();
            for (int i = 0; i < allInstances.Count; i++) {
                GameObject go = allInstances[i].Go;
                if (go == null) continue;
                if (Application.isPlaying) Object.Destroy(go);
                else Object.DestroyImmediate(go);
            }
            allInstances.Clear();
            bucketList.Clear();
            buckets.Clear();
            // Also clears UrpFxMaterialLibrary, which CreateInstance used to set up instance
            // materials.
            UrpFxMaterialLibrary.Clear();
        }

        private bool SpawnInstance(Bucket bucket, Vector3 position, Quaternion rotation, float scaleMultiplier) {
            Instance instance = Acquire(bucket);
            if (instance == null) {
                DroppedCount++;
                return false;
            }

            // The multiplier is floored at 0.01, so a zero or negative value cannot collapse or
            // mirror the effect. Example: a bucket Scale of 2 and a multiplier of 0 give 2 × 0.01
            // = 0.02.
            float appliedScale = bucket.Scale * Mathf.Max(0.01f, scaleMultiplier);
            Transform t = instance.Go.transform;
            // The local offset is scaled with the effect and then rotated into the spawn
            // orientation, so it stays in the same place relative to the effect at any size.
            t.SetPositionAndRotation(position + rotation * (bucket.LocalOffset * appliedScale), rotation);
            t.localScale = Vector3.one * appliedScale;
            instance.Go.SetActive(true);
            for (int i = 0; i < instance.Systems.Length; i++) {
                ParticleSystem ps = instance.Systems[i];
                if (ps == null) continue;
                // Clearing before Play restarts a reused instance from empty instead of continuing
                // its old particles.
                ps.Clear(true);
                ps.Play(true);
            }
            instance.Busy = true;
            // Example: now 10.0 and a lifetime of 2.3 s mark the instance free at 12.3.
            instance.FreeAt = now + ResolveLifetime(bucket);
            ActiveCount++;
            SpawnedCount++;
            return true;
        }

        private Instance Acquire(Bucket bucket) {
            var instances = bucket.Instances;
            // Idle instances of this effect are reused first. Instances of other effects are never
            // borrowed.
            for (int i = 0; i < instances.Count; i++) if (!instances[i].Busy) return instances[i];
            // A new instance is created only while both the per-effect cap and the global cap have
            // room.
            if (instances.Count < instancesPerEffect && allInstances.Count < maxInstances)
                return CreateInstance(bucket);

            // Takes the busy instance with the earliest FreeAt; Release stops and hides it, and
            // the caller restarts it. The result is null only when this bucket has no instances at
            // all, which happens when the global cap filled up before this effect created any.
            Instance soonest = null;
            double best = double.MaxValue;
            for (int i = 0; i < instances.Count; i++) {
                if (instances[i].FreeAt >= best) continue;
                best = instances[i].FreeAt;
                soonest = instances[i];
            }
            if (soonest == null) return null;
            Release(soonest);
            return soonest;
        }

        private Instance CreateInstance(Bucket bucket) {
            // Instantiated under the pool's parent with worldPositionStays false. SpawnInstance
            // sets the world pose later.
            GameObject go = Object.Instantiate(bucket.Prefab, parent, false);
            go.name = bucket.Prefab.name + " [Fx]";
            // Materials are adjusted once per instance at creation, not on each spawn. The
            // fallback color and blend choice are derived from the effect id.
            UrpFxMaterialLibrary.Apply(
                go,
                WeaponFxMap.FallbackColor(bucket.Id),
                WeaponFxMap.IsAdditive(bucket.Id));
            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++) {
                var main = systems[i].main;
                // playOnAwake is turned off so that activating the object does not start the
                // systems before SpawnInstance clears and plays them itself.
                main.playOnAwake = false;
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            go.SetActive(false);
            var instance = new Instance { Go = go, Systems = systems, FreeAt = 0d, Busy = false };
            bucket.Instances.Add(instance);
            allInstances.Add(instance);
            return instance;
        }

        private void Release(Instance instance) {
            // Ignoring idle instances keeps ActiveCount from being decremented twice, for example
            // when Clear releases everything.
            if (instance == null || !instance.Busy) return;
            instance.Busy = false;
            if (ActiveCount > 0) ActiveCount--;
            if (instance.Systems != null) {
                for (int i = 0; i < instance.Systems.Length; i++) {
                    ParticleSystem ps = instance.Systems[i];
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            if (instance.Go != null) instance.Go.SetActive(false);
        }

        private bool TryGetBucket(string id, out Bucket bucket) {
            bucket = null;
            if (catalog == null || string.IsNullOrEmpty(id)) return false;
            Bucket cached;
            if (buckets.TryGetValue(id, out cached)) {
                bucket = cached;
                // A cached null means the catalog lacked this id earlier, so the lookup fails
                // without asking the catalog again.
                return bucket != null;
            }
            EffectCatalogEntry entry;
            if (!catalog.TryGet(id, out entry)) {
                // The negative result is cached. A catalog entry added later for this id will not
                // be picked up by this pool.
                buckets[id] = null;
                return false;
            }
            bucket = new Bucket {
                Id = id,
                Prefab = entry.Prefab,
                Scale = entry.Scale > 0f ? entry.Scale : 1f,
                Lifetime = entry.Lifetime,
                LocalOffset = entry.LocalOffset
            };
            buckets[id] = bucket;
            bucketList.Add(bucket);
            return true;
        }

        private static float ResolveLifetime(Bucket bucket) {
            // A positive catalog lifetime is used as given. Otherwise the derived value is kept
            // between 0.1 and 30 seconds.
            if (bucket.Lifetime > 0f) return bucket.Lifetime;
            return Mathf.Clamp(ComputeAutoLifetime(bucket.Prefab), 0.1f, 30f);
        }

        private static float ComputeAutoLifetime(GameObject prefab) {
            if (prefab == null) return FallbackLifetime;
            ParticleSystem[] systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            if (systems == null || systems.Length == 0) return FallbackLifetime;
            float worst = 0f;
            for (int i = 0; i < systems.Length; i++) {
                ParticleSystem ps = systems[i];
                if (ps == null) continue;
                var main = ps.main;
                // The longest system decides. A looping system counts its duration, but at least
                // one second. A one-shot system counts its duration plus its longest start
                // lifetime. Example: a duration of 1.5 and a start lifetime max of 0.8 give 2.3
                // seconds.
                float span = main.loop
                    ? Mathf.Max(main.duration, 1f)
                    : main.duration + main.startLifetime.constantMax;
                if (span > worst) worst = span;
            }
            return worst > 0f ? worst : FallbackLifetime;
        }
    }
}
