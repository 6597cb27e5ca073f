/*
 * Turns combat readouts from each new view projection into pooled scorch and crater marks, and
 * places tread marks on request, all as children of the parent transform in its local space.
 * Present indexes entities, picks a kind and radius for each readout and hands off to Spawn. Spawn
 * fills a pool up to the tier cap and then recycles slots round-robin through _next; SpawnTrack
 * does the same with _trackNext. Tick must get the same clock values passed at spawn time, because
 * it ages each active slot from Born, fades its alpha and hides it when it expires. Nothing
 * appears until SetTier has run, since both caps start at zero; textures, materials and meshes are
 * built once in the constructor and released only by Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using QuariRen.Core;

namespace QuariRen.Presentation
{
    /// <summary>Ring-pooled ground marks presented once per new accepted projection, with no per-frame allocation. Scorch/crater and tread pools are capped by quality tier (Low disables both). Water impacts are ignored, pool order follows spawn order, and marks live 60 seconds ending in a 10-second fade on deterministic owned procedural art.</summary>
    public sealed class GroundDecals : IDisposable
    {
        /// <summary>
        /// Scorch and crater pool sizes per tier. A cap of zero makes Spawn and Present return at
        /// once.
        /// </summary>
        public const int HighCapacity = 64;
        public const int MediumCapacity = 24;
        public const int LowCapacity = 0;
        /// <summary>
        /// The fade window is the last FadeSeconds of the lifetime, so with 60 and 10 a mark starts
        /// fading at age 50.
        /// </summary>
        public const float LifetimeSeconds = 60f;
        public const float FadeSeconds = 10f;
        /// <summary>
        /// Both caps are set only by SetTier and stay zero until its first call.
        /// </summary>
        public int Capacity { get; private set; }
        public int TrackCapacity { get; private set; }

        /// <summary>
        /// Only High and Low are mapped explicitly. Medium and any other value, including the
        /// out-of-range sentinel the constructor stores in Tier, fall through to MediumCapacity
        /// (24).
        /// </summary>
        public static int CapacityFor(GraphicsQuality tier)
        {
            switch (tier)
            {
                case GraphicsQuality.High: return HighCapacity;
                case GraphicsQuality.Low: return LowCapacity;
                default: return MediumCapacity;
            }
        }

        /// <summary>Tread-mark capacity by quality tier; WebGL caps it at the Medium value.</summary>
        public static int TrackCapacityFor(GraphicsQuality tier, bool webGl)
        {
            int cap;
            switch (tier)
            {
                case GraphicsQuality.High: cap = HighTrackCapacity; break;
                case GraphicsQuality.Low: cap = LowTrackCapacity; break;
                default: cap = MediumTrackCapacity; break;
            }
            // This check can only lower the cap. High on WebGL gives 160, which is cut to 60;
            // Medium stays 60 and Low stays 0.
            if (webGl && cap > MediumTrackCapacity) cap = MediumTrackCapacity;
            return cap;
        }

        public static int TrackCapacityFor(GraphicsQuality tier)
        {
            // Reads the running player platform, so in the editor this takes the non-WebGL path.
            return TrackCapacityFor(tier, Application.platform == RuntimePlatform.WebGLPlayer);
        }

        public int ActiveCount
        {
            // Counts by scanning the whole pool on each read. Pooled slots that have expired or
            // were reset are not counted.
            get { int n = 0; for (int i = 0; i < _slots.Count; i++) if (_slots[i].Active) n++; return n; }
        }

        public int ActiveTrackCount
        {
            get { int n = 0; for (int i = 0; i < _trackSlots.Count; i++) if (_trackSlots[i].Active) n++; return n; }
        }

        /// <summary>
        /// Present reads at most this many readouts per view. Times 64, it also bounds the entity
        /// index at 4096 entries.
        /// </summary>
        public const int MaxReadoutsPerPresent = 64;
        private const int TextureSize = 128;
        private const float TrackAlpha = 0.45f;

        private const int HighTrackCapacity = 160;
        private const int MediumTrackCapacity = 60;
        private const int LowTrackCapacity = 0;

        /// <summary>
        /// Marks sit slightly above the sampled terrain. Each slot index adds a step that cycles
        /// every 16 slots, so overlapping marks lie at distinct heights; slot 18 gets 0.04 + 0.002
        /// * 2 = 0.044.
        /// </summary>
        private const float cDecalHeightOffset = 0.04f;
        private const float cDecalLayerStep = 0.002f;
        private const int cDecalLayerPeriod = 16;
        /// <summary>
        /// Tread marks use a fixed lift with no layer step. They live 12 seconds and fade over the
        /// last 4, so fading starts at age 8.
        /// </summary>
        private const float cTrackHeightOffset = 0.03f;
        private const float cTrackLifetimeSeconds = 12f;
        private const float cTrackFadeSeconds = 4f;

        /// <summary>
        /// Structure scorch radius is the selection radius times 1.1, clamped to 5..12. A radius of
        /// 8 gives 8.8, and a radius of 3 gives 3.3, which is raised to 5.
        /// </summary>
        private const float cStructureScorchScale = 1.1f;
        private const float cStructureScorchMin = 5f;
        private const float cStructureScorchMax = 12f;
        private const float cWreckScorchRadius = 4.5f;
        private const float cBluePopScorchRadius = 7f;
        /// <summary>
        /// Crater radius is 2.2 + damage * 0.015, clamped to 2.2..4. Damage 60 gives 3.1, damage
        /// 200 gives 5.2 clamped to 4, and zero or negative damage stays at 2.2.
        /// </summary>
        private const float cCraterMaxVerticalOffset = 3f;
        private const float cCraterBaseRadius = 2.2f;
        private const float cCraterPerDamage = 0.015f;
        private const float cCraterMinRadius = 2.2f;
        private const float cCraterMaxRadius = 4f;

        /// <summary>
        /// Decoy-pop and blue-blast names are matched case-sensitively; the crater weapon names are
        /// matched ignoring case.
        /// </summary>
        private const string cWeaponDecoyPop = "DecoyPop";
        private const string cWeaponBlueBlast = "BlueBlast";
        private const string cWeaponCannon = "Cannon";
        private const string cWeaponRockets = "Rockets";
        private const string cWeaponGrenade = "Grenade";
        private const string cWeaponBomb = "Bomb";
        private const string cWeaponNuke = "Nuke";

        private readonly Transform _parent;
        /// <summary>
        /// Both samplers are called with the same x,z that Spawn receives. A null height sampler
        /// means height 0, and a null water test means nothing counts as water.
        /// </summary>
        private readonly Func<float, float, float> _heightAt;
        private readonly Func<float, float, bool> _isWater;
        private readonly List<Slot> _slots = new List<Slot>();
        private readonly List<TrackSlot> _trackSlots = new List<TrackSlot>();
        /// <summary>
        /// Entity snapshots persist across views by key, so a Destroyed readout can find an entity
        /// last listed in an earlier view. An entry is removed once its destroy is handled.
        /// </summary>
        private readonly Dictionary<EntityKey, ViewEntityDto> _entities = new Dictionary<EntityKey, ViewEntityDto>();
        /// <summary>
        /// Reused property blocks carry per-renderer alpha, so all slots of one kind can share a
        /// single material.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock _trackBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Indexed by (int)GroundDecalKind. Spawn rejects any kind at or above this length.
        /// </summary>
        private readonly Material[] _materials = new Material[2];
        private readonly Texture2D[] _textures = new Texture2D[2];

        private Material _trackMaterial;
        private Mesh _mesh;
        private Mesh _trackMesh;
        /// <summary>
        /// The last consumed projection, compared by reference. ResetMatchLifecycle clears it so
        /// the next match starts fresh.
        /// </summary>
        private object _lastView;
        /// <summary>
        /// Ring cursors: the index overwritten next once a pool is full. They advance only during
        /// recycling, not while the pool is still growing.
        /// </summary>
        private int _next;
        private int _trackNext;
        private bool _disposed;

        public GraphicsQuality Tier { get; private set; }

        public GroundDecals(
            Transform parent,
            Material template,
            Func<float, float, float> heightAt,
            Func<float, float, bool> isWater)
        {
            // An out-of-range sentinel, so the first SetTier call never hits the equality early
            // return.
            Tier = (GraphicsQuality)(-1);
            _parent = parent;
            _heightAt = heightAt;
            _isWater = isWater;
            _mesh = BuildQuad();
            for (int k = 0; k < 2; k++)
            {
                _textures[k] = BuildTexture((GroundDecalKind)k);
                _materials[k] = CreateMaterial(template, (GroundDecalKind)k, _textures[k]);
            }
            _trackMesh = BuildTrackMesh();
            _trackMaterial = CreateTrackMaterial(template);
        }

        /// <summary>Applies a changed quality tier: scorch and tread capacities are recomputed and surplus pooled marks are destroyed on downgrade.</summary>
        public void SetTier(GraphicsQuality tier)
        {
            if (_disposed || tier == Tier) return;
            Tier = tier;
            Capacity = CapacityFor(tier);
            // Each pass removes the slot at the cursor and wraps the cursor to the new count.
            // Going from Medium to Low shrinks 24 slots to 0, removing one slot per pass until the
            // list empties and _next resets to 0.
            while (_slots.Count > Capacity)
            {
                int i = _slots.Count > 0 ? _next % _slots.Count : 0;
                DestroyObject(_slots[i].Go);
                _slots.RemoveAt(i);
                if (_slots.Count > 0) _next %= _slots.Count;
                else _next = 0;
            }
            bool webGl = Application.platform == RuntimePlatform.WebGLPlayer;
            TrackCapacity = TrackCapacityFor(tier, webGl);
            // Tread slots are trimmed the same way against their own cap and cursor.
            while (_trackSlots.Count > TrackCapacity)
            {
                int i = _trackSlots.Count > 0 ? _trackNext % _trackSlots.Count : 0;
                DestroyObject(_trackSlots[i].Go);
                _trackSlots.RemoveAt(i);
                if (_trackSlots.Count > 0) _trackNext %= _trackSlots.Count;
                else _trackNext = 0;
            }
        }

        /// <summary>Place one local-space mark at the pool tail, overwriting the oldest slot once the tier cap is full. Water and non-finite or non-positive geometry are ignored.</summary>
        public void Spawn(GroundDecalKind kind, Vector3 pos, float radius, float now)
        {
            // A zero cap drops the mark; this happens on Low tier or before SetTier has run.
            if (_disposed || Capacity <= 0 || (int)kind >= _materials.Length) return;
            // pos.y is not checked because the height is resampled below.
            if (!F(pos.x) || !F(pos.z) || !F(radius) || radius <= 0f || !F(now)) return;
            if (_isWater != null && _isWater(pos.x, pos.z)) return;

            Slot slot;
            int index;
            // While under the cap, the pool grows by one new slot. Once full, it overwrites the
            // slot at _next: with a cap of 3, marks fill slots 0, 1 and 2, then overwrite 0, 1, 2
            // again in turn.
            if (_slots.Count < Capacity)
            {
                slot = CreateSlot();
                _slots.Add(slot);
                index = _slots.Count - 1;
            }
            else
            {
                index = _next % _slots.Count;
                slot = _slots[index];
                _next = (index + 1) % _slots.Count;
            }

            float y = (_heightAt != null ? _heightAt(pos.x, pos.z) : 0f) + cDecalHeightOffset + cDecalLayerStep * (index % cDecalLayerPeriod);
            slot.Kind = kind;
            slot.Born = now;
            slot.Active = true;
            slot.Renderer.sharedMaterial = _materials[(int)kind];
            Transform t = slot.Go.transform;
            t.localPosition = new Vector3(pos.x, y, pos.z);
            // The yaw comes from the position's bits, so a mark at a given spot always gets the
            // same rotation without using a random source.
            t.localRotation = Quaternion.Euler(0f, YawFor(pos.x, pos.z), 0f);
            // The quad is one unit wide, so scaling by twice the radius makes its diameter match
            // the radius.
            t.localScale = new Vector3(radius * 2f, 1f, radius * 2f);
            // Alpha is reset because a recycled slot may have been mid-fade.
            SetAlpha(slot, 1f);
            slot.Go.SetActive(true);
        }

        /// <summary>Place one tread mark at the given heading; skipped while capacity is zero or on water, and non-finite values are ignored.</summary>
        public void SpawnTrack(Vector3 pos, float yawDegrees, float width, float now)
        {
            if (_disposed || TrackCapacity <= 0) return;
            if (!F(pos.x) || !F(pos.z) || !F(yawDegrees) || !F(width) || width <= 0f || !F(now)) return;
            if (_isWater != null && _isWater(pos.x, pos.z)) return;

            TrackSlot slot;
            int index;
            if (_trackSlots.Count < TrackCapacity)
            {
                slot = CreateTrackSlot();
                _trackSlots.Add(slot);
                index = _trackSlots.Count - 1;
            }
            else
            {
                index = _trackNext % _trackSlots.Count;
                slot = _trackSlots[index];
                _trackNext = (index + 1) % _trackSlots.Count;
            }

            float y = (_heightAt != null ? _heightAt(pos.x, pos.z) : 0f) + cTrackHeightOffset;
            slot.Born = now;
            slot.Active = true;
            Transform t = slot.Go.transform;
            t.localPosition = new Vector3(pos.x, y, pos.z);
            t.localRotation = Quaternion.Euler(0f, yawDegrees, 0f);
            // Only x is scaled to the track width; the strips keep their 1.6 length along local z.
            t.localScale = new Vector3(width, 1f, 1f);
            // Tread marks start partly transparent (0.45) rather than at full alpha.
            SetTrackAlpha(slot, TrackAlpha);
            slot.Go.SetActive(true);
        }

        /// <summary>Consume each new projection once, reading at most 64 readouts. Explosions of known structures or wreck-leaving units leave a scorch (decoy pops excepted), harmless blue blasts leave a scorch, and low impacts of heavy weapons leave a crater.</summary>
        public void Present(ViewProjection view, Vector3 rootPosition, float now)
        {
            if (_disposed || view == null || Capacity <= 0) return;
            if (object.ReferenceEquals(view, _lastView)) return;  // repolls re-enter; consume each view exactly once
            _lastView = view;
            // _lastView is recorded before this check, so a view with no readouts still counts as
            // consumed.
            if (view.Readouts == null || view.Readouts.Count == 0) return;

            // Past 4096 entries the whole index is cleared. Entities from this view are re-added
            // just below, but targets seen only in earlier views are lost.
            if (_entities.Count > MaxReadoutsPerPresent * 64) _entities.Clear();  // bound the entity index
            if (view.Entities != null)
            {
                for (int i = 0; i < view.Entities.Count; i++)
                {
                    if (view.Entities[i] == null) continue;
                    // Entities are indexed before the readouts are read, so a target listed in
                    // this same view resolves. A later duplicate key overwrites an earlier one.
                    _entities[view.Entities[i].Key] = view.Entities[i];
                }
            }

            // Readouts past 64 are dropped, not deferred, because this view will not be presented
            // again.
            int count = Math.Min(view.Readouts.Count, MaxReadoutsPerPresent);
            for (int i = 0; i < count; i++)
            {
                ProjectedReadoutDto r = view.Readouts[i];
                if (r == null) continue;

                // Destroyed readouts never reach the hit branches. A target missing from the index
                // leaves no mark.
                if (r.Kind == CombatReadoutKind.Destroyed)
                {
                    if (r.HasTarget && _entities.TryGetValue(r.Target.Value, out ViewEntityDto entity) && entity != null)
                    {
                        // The entry is removed before the decoy check, so a decoy-popped entity
                        // also leaves the index.
                        _entities.Remove(r.Target.Value);  // destroyed in this view
                        if (string.Equals(r.Weapon, cWeaponDecoyPop, StringComparison.Ordinal)) continue;

                        float radius;
                        // Only buildings, and units with a catalogued wreck, leave a scorch. Every
                        // other destroyed entity is skipped.
                        if (entity.Kind == EntityKind.Building)
                        {
                            radius = Mathf.Clamp((float)entity.SelectionRadius * cStructureScorchScale, cStructureScorchMin, cStructureScorchMax);
                        }
                        else if (entity.Kind == EntityKind.Unit && UnitFxCatalog.Shared != null &&
                            UnitFxCatalog.Shared.TryGetWreck(entity.DefinitionId, out GameObject _))
                        {
                            radius = cWreckScorchRadius;
                        }
                        else
                        {
                            continue;
                        }
                        // Uses the readout position when present and finite, otherwise the
                        // entity's stored position. x and z are made relative to rootPosition, and
                        // y is zeroed because Spawn resamples the height.
                        WorldPosition p = r.HasPosition && r.Position.Value.IsFinite ? r.Position.Value : entity.Position;
                        Spawn(GroundDecalKind.Scorch, new Vector3((float)p.X - rootPosition.x, 0f, (float)p.Z - rootPosition.z), radius, now);
                    }
                    continue;
                }

                // The blue-blast check must run before the crater branch, because both match
                // Hit with a position.
                if (r.Kind == CombatReadoutKind.Hit && r.Damage <= 0.0 && r.HasPosition &&
                    r.Position.Value.IsFinite && string.Equals(r.Weapon, cWeaponBlueBlast, StringComparison.Ordinal))
                {
                    WorldPosition p = r.Position.Value;
                    Spawn(GroundDecalKind.Scorch, new Vector3((float)p.X - rootPosition.x, 0f, (float)p.Z - rootPosition.z), cBluePopScorchRadius, now);
                    continue;
                }

                if (r.Kind == CombatReadoutKind.Hit && r.HasPosition)
                {
                    if (!r.Position.Value.IsFinite) continue;
                    if (!IsCraterWeapon(r.Weapon)) continue;
                    WorldPosition p = r.Position.Value;
                    // Only the height above the root is limited, so hits more than 3 units up
                    // leave no crater. Hits below the root have no lower bound.
                    if ((p.Y - rootPosition.y) > cCraterMaxVerticalOffset) continue;
                    float radius = Mathf.Clamp(cCraterBaseRadius + (float)r.Damage * cCraterPerDamage, cCraterMinRadius, cCraterMaxRadius);
                    Spawn(GroundDecalKind.Crater, new Vector3((float)p.X - rootPosition.x, 0f, (float)p.Z - rootPosition.z), radius, now);
                }
            }
        }

        /// <summary>Marks fade over their last 10 seconds and deactivate after 60 seconds or when time runs backwards; tread marks live 12 seconds and fade over their last 4.</summary>
        public void Tick(float now)
        {
            if (_disposed) return;
            for (int i = 0; i < _slots.Count; i++)
            {
                Slot slot = _slots[i];
                if (!slot.Active) continue;
                float age = now - slot.Born;
                // A negative age occurs when Tick gets a clock earlier than the one used at spawn.
                // Such marks are hidden rather than left on screen.
                if (age >= LifetimeSeconds || age < 0f)
                {
                    slot.Active = false;
                    slot.Go.SetActive(false);
                    continue;
                }
                float fadeStart = LifetimeSeconds - FadeSeconds;
                // At age 55, alpha is 1 - (55 - 50) / 10 = 0.5. Before age 50 alpha is not
                // touched, because it was set to 1 at spawn.
                if (age > fadeStart)
                {
                    SetAlpha(slot, 1f - (age - fadeStart) / FadeSeconds);
                }
            }

            float trackFadeStart = cTrackLifetimeSeconds - cTrackFadeSeconds;
            for (int i = 0; i < _trackSlots.Count; i++)
            {
                TrackSlot slot = _trackSlots[i];
                if (!slot.Active) continue;
                float age = now - slot.Born;
                if (age >= cTrackLifetimeSeconds || age < 0f)
                {
                    slot.Active = false;
                    slot.Go.SetActive(false);
                    continue;
                }
                if (age > trackFadeStart)
                {
                    float fade = (age - trackFadeStart) / cTrackFadeSeconds;
                    // At age 10, fade is (10 - 8) / 4 = 0.5, giving alpha 0.45 * 0.5 = 0.225.
                    SetTrackAlpha(slot, TrackAlpha * (1f - Mathf.Clamp01(fade)));
                }
            }
        }

        /// <summary>
        /// Hides every mark and forgets the last view, the entity index and both cursors. It keeps
        /// the pooled objects, tier and caps, so the next match reuses them without allocating.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                _slots[i].Active = false;
                if (_slots[i].Go != null) _slots[i].Go.SetActive(false);
            }

            _lastView = null;
            _next = 0;
            _entities.Clear();

            for (int i = 0; i < _trackSlots.Count; i++)
            {
                _trackSlots[i].Active = false;
                if (_trackSlots[i].Go != null) _trackSlots[i].Go.SetActive(false);
            }
            _trackNext = 0;
        }

        /// <summary>
        /// Repeat calls return at once. After disposal the lists are empty, and the other public
        /// methods either check _disposed or have nothing to loop over.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            for (int i = 0; i < _slots.Count; i++) DestroyObject(_slots[i].Go);
            _slots.Clear();
            for (int k = 0; k < 2; k++)
            {
                DestroyObject(_materials[k]);
                DestroyObject(_textures[k]);
                _materials[k] = null;
                _textures[k] = null;
            }
            DestroyObject(_mesh);
            _mesh = null;

            for (int i = 0; i < _trackSlots.Count; i++) DestroyObject(_trackSlots[i].Go);
            _trackSlots.Clear();
            DestroyObject(_trackMaterial);
            _trackMaterial = null;
            DestroyObject(_trackMesh);
            _trackMesh = null;
        }

        /// <summary>
        /// All decal slots share the one quad mesh. Their material is assigned in Spawn because the
        /// kind varies, unlike track slots, which get the track material once here.
        /// </summary>
        private Slot CreateSlot()
        {
            GameObject go = new GameObject("GroundDecal");
            go.transform.SetParent(_parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Slots are created inactive; Spawn activates them after placing them.
            go.SetActive(false);
            return new Slot { Go = go, Renderer = renderer };
        }

        private TrackSlot CreateTrackSlot()
        {
            GameObject go = new GameObject("GroundDecal_Track");
            go.transform.SetParent(_parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _trackMesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _trackMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            go.SetActive(false);
            return new TrackSlot { Go = go, Renderer = renderer };
        }
        /// <summary>
        /// Hits from these weapons, matched ignoring case, are the only ones that can leave a
        /// crater.
        /// </summary>
        private static readonly string[] CraterWeapons = new string[]
        {
            cWeaponCannon,
            cWeaponRockets,
            cWeaponGrenade,
            cWeaponBomb,
            cWeaponNuke,
        };

        /// <summary>
        /// _BaseColor carries the alpha for decal slots. Track slots also set _Color, for shaders
        /// that only read that property.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private void SetAlpha(Slot s, float a)
        {
            // The renderer's existing block is read first, so other per-renderer values survive. A
            // white tint leaves the texture colours unchanged and only scales alpha.
            s.Renderer.GetPropertyBlock(_block);
            _block.SetColor(BaseColorId, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
            s.Renderer.SetPropertyBlock(_block);
        }

        private static readonly Color TrackColor = new Color(0.12f, 0.1f, 0.08f, 1f);

        private void SetTrackAlpha(TrackSlot s, float a)
        {
            s.Renderer.GetPropertyBlock(_trackBlock);
            Color c = new Color(TrackColor.r, TrackColor.g, TrackColor.b, Mathf.Clamp01(a));
            _trackBlock.SetColor(BaseColorId, c);
            _trackBlock.SetColor(ColorId, c);
            s.Renderer.SetPropertyBlock(_trackBlock);
        }

        /// <summary>
        /// A null or empty weapon name never leaves a crater.
        /// </summary>
        private static bool IsCraterWeapon(string weapon)
        {
            if (string.IsNullOrEmpty(weapon)) return false;
            for (int i = 0; i < CraterWeapons.Length; i++)
                if (string.Equals(weapon, CraterWeapons[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static Mesh BuildQuad()
        {
            // HideAndDontSave keeps this mesh out of saved scenes and automatic unloading, so
            // Dispose has to destroy it.
            Mesh mesh = new Mesh { name = "GroundDecalQuad (owned)", hideFlags = HideFlags.HideAndDontSave };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f),
                new Vector3(0.5f, 0f, -0.5f),
                new Vector3(-0.5f, 0f, 0.5f),
                new Vector3(0.5f, 0f, 0.5f),
            };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // From above, 0 to 2 to 1 runs clockwise, which Unity treats as the front face, so the
            // quad faces up.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh BuildTrackMesh()
        {
            Mesh mesh = new Mesh { name = "GroundDecalTrack (owned)", hideFlags = HideFlags.HideAndDontSave };
            // Two strips, each 0.35 wide, at x -0.5..-0.15 and 0.15..0.5 with a gap between them,
            // and 1.6 long in z. Each strip has full 0..1 UVs and the same winding as the quad.
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.8f),
                new Vector3(-0.15f, 0f, -0.8f),
                new Vector3(-0.5f, 0f, 0.8f),
                new Vector3(-0.15f, 0f, 0.8f),
                new Vector3(0.15f, 0f, -0.8f),
                new Vector3(0.5f, 0f, -0.8f),
                new Vector3(0.15f, 0f, 0.8f),
                new Vector3(0.5f, 0f, 0.8f),
            };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up, Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f),
            };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1, 4, 6, 5, 6, 7, 5 };
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material CreateMaterial(Material template, GroundDecalKind kind, Texture2D texture)
        {
            Material m;
            // A template is copied when given. Otherwise an unlit shader is used, and whichever
            // transparent-blend properties it exposes are set.
            if (template != null)
            {
                m = new Material(template);
            }
            else
            {
                m = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default"));
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.SetOverrideTag("RenderType", "Transparent");
            }

            m.name = "GroundDecal_" + kind + " (owned)";
            m.hideFlags = HideFlags.HideAndDontSave;
            // Queue 2990 draws just before Unity's transparent queue (3000) and after the tread
            // marks at 2989, so scorches and craters cover tracks.
            m.renderQueue = 2990;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", texture);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);
            return m;
        }

        private static Material CreateTrackMaterial(Material template)
        {
            Material m;
            if (template != null)
            {
                m = new Material(template);
            }
            else
            {
                m = new Material(Shader.Find("Universal Render Pipeline/Unlit")
                    ?? Shader.Find("Sprites/Default")
                    ?? Shader.Find("Unlit/Transparent")
                    ?? Shader.Find("Unlit/Color"));
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
                if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.SetOverrideTag("RenderType", "Transparent");
            }

            // A white texture lets TrackColor alone set the tint.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            m.name = "GroundDecal_Track (owned)";
            m.hideFlags = HideFlags.HideAndDontSave;
            m.renderQueue = 2989;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", TrackColor);
            if (m.HasProperty("_Color")) m.SetColor("_Color", TrackColor);
            return m;
        }

        /// <summary>Deterministic RGBA32 pixel synthesis: identical inputs always produce identical pixels.</summary>
        internal static Color32[] GeneratePixels(GroundDecalKind kind)
        {
            var p = new Color32[TextureSize * TextureSize];
            float step = 2f / TextureSize;
            for (int row = 0; row < TextureSize; row++)
            {
                for (int col = 0; col < TextureSize; col++)
                {
                    // Each pixel centre maps into -1..1; with 128 pixels the first column sits at
                    // -1 + 1/128. The radius is the distance from the texture centre and reaches
                    // about 1.41 in the corners.
                    float u = (col + 0.5f) * step - 1f;
                    float v = (row + 0.5f) * step - 1f;
                    float radius = Mathf.Sqrt(u * u + v * v);
                    p[row * TextureSize + col] = Sample(kind, u, v, radius);
                }
            }
            return p;
        }

        private static Texture2D BuildTexture(GroundDecalKind kind)
        {
            var tex = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, true, false);
            tex.name = "GroundDecal_" + kind + " (owned)";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(GeneratePixels(kind));
            // Mipmaps are rebuilt and the CPU copy is released, so pixels cannot be read back
            // afterwards; tests use GeneratePixels instead.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }

        private static Color32 Sample(GroundDecalKind kind, float u, float v, float radius)
        {
            if (kind == GroundDecalKind.Scorch)
            {
                // Irregular dark ring around a charred middle with soft falloff beyond as well.
                float n = Fbm(u * 3.4f + 11.3f, v * 3.4f + 5.7f);
                // Noise in 0..1 divides the radius by 0.9..1.0, which wobbles the edge. Alpha
                // falls to 0 between edge radius 0.92 and 1, so the corners stay transparent; at
                // the centre, ring is 0, alpha is 0.85 and the colour is near-black.
                float edgeRadius = radius / (0.9f + 0.1f * n);
                float ring = S(0.64f, 0.76f, edgeRadius) * (1f - S(0.86f, 0.96f, edgeRadius));
                float alpha = Mathf.Lerp(0.85f, 0.6f, ring)
                    * Mathf.Lerp(1f, 0.72f + 0.28f * n, S(0.55f, 0.92f, edgeRadius))
                    * (1f - S(0.92f, 1f, edgeRadius));
                float mid = Mathf.Lerp(0.07f, 0.31f, ring);
                return C32(mid, Mathf.Lerp(0.055f, 0.24f, ring), Mathf.Lerp(0.04f, 0.19f, ring), alpha);
            }
            else
            {
                // Pitted, uneven crater: varied alpha, radius wobble and a dark grit.
                float n = Fbm(u * 4.1f + 3.7f, v * 4.1f + 27.9f);
                float grit = Fbm(u * 9.3f + 1.1f, v * 9.3f + 8.3f);
                // The wider divisor (0.6..1.0) gives a more uneven rim. At the centre alpha is
                // 0.75, and it reaches 0 at edge radius 1; grit darkens the alpha more toward the
                // edge.
                float edgeRadius = radius / (0.6f + 0.4f * n);
                float alpha = 0.75f * (1f - S(0.25f, 1f, edgeRadius)) * (1f - 0.35f * grit * edgeRadius);
                float grey = 0.02f + 0.03f * grit;
                return C32(grey, grey, 0.022f + 0.032f * grit, alpha);
            }
        }

        private static float Fbm(float x, float y)
        {
            // Two octaves weighted 0.65 and 0.35; the second uses a scaled and offset coordinate.
            // The result is clamped to 0..1.
            return Mathf.Clamp01(Noise(x, y) * 0.65f + Noise(x * 2.13f + 17.1f, y * 2.13f + 9.4f) * 0.35f);
        }

        private static float Noise(float x, float y)
        {
            // Value noise: hashes the four lattice corners around (x, y) and blends them with
            // smoothstep weights, so the result stays between the corner values.
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float fx = x - xi, fy = y - yi;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(
                Mathf.Lerp(Hash01(xi, yi), Hash01(xi + 1, yi), fx),
                Mathf.Lerp(Hash01(xi, yi + 1), Hash01(xi + 1, yi + 1), fx), fy);
        }

        private static float Hash01(int x, int y)
        {
            // unchecked lets the multiplications wrap. The result keeps the low 24 bits and
            // divides by their maximum, giving 0..1 inclusive.
            unchecked
            {
                int h = x * -1918454973 ^ y * -669632447;
                h = (int)(((uint)h >> 15 ^ (uint)h) * 739982445);
                h = (int)(((uint)h >> 12 ^ (uint)h) * 695872825);
                uint bits = (uint)(((uint)h >> 15 ^ (uint)h) & 0xffffff);
                return (float)bits / 16777215f;
            }
        }

        private static float S(float a, float b, float x)
        {
            // Smoothstep from a to b. Every caller passes a < b, so the divisor is positive.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        private static Color32 C32(float r, float g, float b, float a)
        {
            // Each channel is rounded to a byte and clamped, so values outside 0..1 saturate
            // instead of wrapping.
            return new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(b * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(a * 255f), 0, 255));
        }

        private static float YawFor(float x, float z)
        {
            unchecked
            {
                // Hashes the raw bit patterns of x and z. The result modulo 3600 gives tenths of a
                // degree: a hash of 3601 yields 1, which is 0.1 degrees, and the range is 0 to
                // 359.9.
                int h = BitConverter.SingleToInt32Bits(x) * -1640531535 ^ BitConverter.SingleToInt32Bits(z) * -2048144777;
                h = (int)(((uint)h >> 13 ^ (uint)h) * -1028477379);
                h = (int)((uint)h >> 16 ^ (uint)h);
                return (float)((uint)h % 3600u) * 0.1f;
            }
        }

        /// <summary>
        /// False for NaN and both infinities.
        /// </summary>
        private static bool F(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        private static void DestroyObject(UnityEngine.Object o)
        {
            if (o == null) return;
            // During play, Destroy is deferred to the end of the frame; edit mode requires
            // DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>
        /// A reference type, so changes made through a list element persist in the pool.
        /// </summary>
        private sealed class Slot
        {
            public GameObject Go;
            public MeshRenderer Renderer;
            public GroundDecalKind Kind;
            public float Born;
            public bool Active;
        }

        private sealed class TrackSlot
        {
            public GameObject Go;
            public MeshRenderer Renderer;
            public float Born;
            public bool Active;
        }
    }
}
