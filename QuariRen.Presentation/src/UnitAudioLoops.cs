/*
 * Plays looping motor sounds, plus a drill loop for harvesting Harvesters, for at most twelve live
 * vehicle units nearest the listener. Each Present filters the view's units by match, vehicle
 * type, cue and range, and keeps them sorted by distance. It then releases slots whose unit left
 * that list, binds a slot to each remaining unit, and updates that slot's source positions and
 * volumes. Sources are child objects of one root, made on demand and reused across units. A
 * changed match stamp resets everything and older revisions are skipped; Dispose resets and
 * destroys the root.
 */
using System;
using QuariRen.Core;
using QuariRen.Definitions;
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed class UnitAudioLoops : IDisposable
    {
        public const int MaxAudibleUnits = 12;
        readonly AudioManager audio;
        readonly GameObject root;
        /// <summary>
        /// Slots own their AudioSources and keep them after release for reuse. The nearest and
        /// distances arrays form one list sorted by squared distance, rebuilt on each Present.
        /// </summary>
        readonly Slot[] slots = new Slot[MaxAudibleUnits];
        readonly ViewEntityDto[] nearest = new ViewEntityDto[MaxAudibleUnits];
        readonly float[] distances = new float[MaxAudibleUnits];
        MatchStamp stamp; long lastRevision; bool bound, disposed;
        public int AssignedUnitCount { get; private set; }
        public long SourcePlayStarts { get; private set; }
        public UnitAudioLoops(AudioManager audio, Transform parent)
        {
            if (audio == null) throw new ArgumentNullException("audio");
            this.audio = audio;
            if (parent == null) throw new ArgumentNullException("parent");
            root = new GameObject("VisibleUnitAudioLoops");
            root.transform.SetParent(parent, false);
            for (int i = 0; i < slots.Length; i++) slots[i] = new Slot();
        }
        public void Present(ViewProjection view, Func<EntityKey, bool> isHarvesting)
        {
            if (disposed) return;
            if (view == null || audio == null || audio.IsDisposed || root == null || string.IsNullOrEmpty(view.Stamp.MatchUid)) { Reset(); return; }
            // A new match stamp releases all slots and clears the revision before binding, so the
            // old match's loops stop.
            if (!bound || !stamp.Equals(view.Stamp)) { Reset(); stamp = view.Stamp; bound = true; }
            if (!MapView.IsFinite(view.ServerTime)) { Reset(); return; }
            // Older revisions are ignored and the current sounds keep playing; an equal revision
            // is processed again.
            if (view.Revision < lastRevision) return;
            lastRevision = view.Revision;
            int count = 0; Vector3 listener = audio.ListenerPosition;
            for (int i = 0; i < view.Entities.Count; i++)
            {
                ViewEntityDto e = view.Entities[i];
                if (e == null || !e.IsAlive || e.Kind != EntityKind.Unit) continue;
                string cue; AudioCueDefinition c; float d; int j; bool air;
                if (!string.Equals(e.Key.MatchUid, stamp.MatchUid, StringComparison.Ordinal) || !TryMotor(e.DefinitionId, out cue, out air) || !AudioCatalog.TryGet(cue, out c)) continue;
                Vector3 p = ToVector(e.Position); d = (p - listener).sqrMagnitude;
                // Squared distance is compared with squared range: a unit 30 away gives 900, which
                // is inside the 1600 allowed by range 40.
                if (!Finite(p) || !MapView.IsFinite(d) || d > c.Range * c.Range) continue;
                // This is an insertion sort step: j walks down to the first position whose
                // neighbour is not farther, so ties stay behind earlier entries.
                for (j = count; j > 0 && d < distances[j - 1]; j--) { }
                if (j >= MaxAudibleUnits) continue;
                // When the list is full, the last entry is overwritten: with count 12 and j 3,
                // entries 3 to 10 move to 4 to 11 and the old entry at 11 is dropped.
                for (int k = Math.Min(count, MaxAudibleUnits - 1); k > j; k--) { nearest[k] = nearest[k - 1]; distances[k] = distances[k - 1]; }
                nearest[j] = e; distances[j] = d; count = Math.Min(count + 1, MaxAudibleUnits);
            }
            // Stale slots are freed before any assignment so that newcomers can take them.
            for (int i = 0; i < slots.Length; i++)
            {
                Slot s = slots[i]; if (!s.Assigned) continue; bool keep = false;
                for (int j = 0; j < count; j++) if (s.Key.Equals(nearest[j].Key)) { keep = true; break; }
                if (!keep) Release(s);
            }
            AssignedUnitCount = count;
            for (int n = 0; n < count; n++)
            {
                ViewEntityDto e = nearest[n]; Slot s = FindSlot(e.Key); bool existing = s != null;
                if (s == null) for (int i = 0; i < slots.Length; i++) if (!slots[i].Assigned) { s = slots[i]; break; }
                if (s == null) continue;
                string cue; bool air; TryMotor(e.DefinitionId, out cue, out air); Vector3 p = ToVector(e.Position);
                // A new slot starts idle: 0.23 for ground vehicles and silent for air units.
                if (!existing) { s.Assigned = true; s.Key = e.Key; s.Activity = air ? 0f : 0.23f; }
                else if (view.ServerTime > s.Time + 1e-5) { double effectiveSpeed = (p - s.Position).sqrMagnitude / ((view.ServerTime - s.Time) * (view.ServerTime - s.Time)); s.Activity = effectiveSpeed > 0.0625 ? 1f : air ? 0f : 0.23f; }
                s.Position = p; s.Time = view.ServerTime;
                // A changed cue stops the old loop and marks it unstarted so that UpdateLoop
                // configures the new one.
                if (!string.Equals(s.MotorCue, cue, StringComparison.Ordinal)) { Stop(s.Motor); s.MotorStarted = false; s.MotorCue = cue; }
                EnsureSource(ref s.Motor, "Motor"); UpdateLoop(s.Motor, cue, p, s.Activity, ref s.MotorStarted);
                // A null callback means no drill sound is played.
                bool harvesting = string.Equals(e.DefinitionId, "Harvester", StringComparison.Ordinal) && isHarvesting != null && isHarvesting(e.Key);
                AudioCueDefinition drill;
                if (harvesting && AudioCatalog.TryGet("HarvesterDrill", out drill) && distances[n] <= drill.Range * drill.Range)
                {
                    EnsureSource(ref s.Drill, "Drill"); UpdateLoop(s.Drill, "HarvesterDrill", p, 1f, ref s.DrillStarted);
                }
                else { Stop(s.Drill); s.DrillStarted = false; }
            }
            Array.Clear(nearest, 0, nearest.Length);
        }
        void EnsureSource(ref AudioSource source, string name) { if (source != null) return; GameObject go = new GameObject(name); go.transform.SetParent(root.transform, false); source = go.AddComponent<AudioSource>(); source.playOnAwake = false; }
        /// <summary>
        /// Configuration happens only on the first call. If AudioManager refuses or leaves no clip,
        /// started stays false and the next Present retries. Later calls only move the source and
        /// set its volume.
        /// </summary>
        void UpdateLoop(AudioSource source, string cue, Vector3 position, float activity, ref bool started)
        {
            source.transform.position = position;
            if (!started)
            {
                if (!audio.ConfigureLoopSource(source, cue) || source.clip == null) { Stop(source); return; }
                audio.SetLoopVolume(source, cue, activity); source.Play(); started = true; SourcePlayStarts++;
            }
            else audio.SetLoopVolume(source, cue, activity);
        }
        Slot FindSlot(EntityKey key) { for (int i = 0; i < slots.Length; i++) if (slots[i].Assigned && slots[i].Key.Equals(key)) return slots[i]; return null; }
        static bool TryMotor(string id, out string cue, out bool air)
        {
            cue = null; air = false; UnitDefinition d;
            if (id == null || !UnitDefinitions.TryGet(id, out d) || d.Category != UnitCategory.Vehicle) return false;
            // Air units map to Helicopter for the Gunship and Helicopter ids and to Jet otherwise;
            // every other vehicle uses Tank.
            air = d.IsAir == true; cue = air ? ((id == "Gunship" || id == "Helicopter") ? "Helicopter" : "Jet") : "Tank"; return true;
        }
        static Vector3 ToVector(WorldPosition p) { return new Vector3((float)p.X, (float)p.Y, (float)p.Z); }
        static bool Finite(Vector3 p) { return MapView.IsFinite(p.x) && MapView.IsFinite(p.y) && MapView.IsFinite(p.z); }
        /// <summary>
        /// Clearing the clip means a restarted loop must go through ConfigureLoopSource again.
        /// </summary>
        static void Stop(AudioSource s) { if (s == null) return; s.Stop(); s.clip = null; s.volume = 0f; }
        static void Release(Slot s) { Stop(s.Motor); Stop(s.Drill); s.Assigned = false; s.Key = new EntityKey(); s.MotorCue = null; s.MotorStarted = s.DrillStarted = false; s.Position = new Vector3(); s.Time = 0; s.Activity = 0f; }
        public void Reset() { for (int i = 0; i < slots.Length; i++) Release(slots[i]); Array.Clear(nearest, 0, nearest.Length); AssignedUnitCount = 0; bound = false; stamp = new MatchStamp(); lastRevision = 0; }
        public void Dispose()
        {
            if (disposed) return; Reset(); disposed = true;
            // Deactivating first silences the sources at once. Destroy is used in play mode and
            // DestroyImmediate in edit mode, where Destroy is not allowed.
            if (root != null) { root.SetActive(false); if (Application.isPlaying) UnityEngine.Object.Destroy(root); else UnityEngine.Object.DestroyImmediate(root); }
        }
        sealed class Slot { public bool Assigned; public EntityKey Key; public AudioSource Motor, Drill; public string MotorCue; public bool MotorStarted, DrillStarted; public Vector3 Position; public double Time; public float Activity; }
    }
}
