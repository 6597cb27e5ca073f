using System.Collections.Generic;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>A small cool fill light for your OWN night-lit towers and vehicles.
    /// At most one per tower or vehicle, chosen by closeness to where the camera looks.
    ///
    /// How it behaves:
    ///   * renderMode ForcePixel, no shadows.
    ///   * a plain Light component: no collider, no mesh, no material.
    ///   * a FIXED pool of lights that are created once and afterwards only MOVE and are
    ///     enabled or disabled; nothing is added or destroyed while play is running.
    ///   * no lights at all when the night fade is off, and none on tiers without a budget.</summary>
    public static class FriendlyNightFill
    {
        /// <summary>Instantiated pool entries — one per light that may ever be needed.</summary>
        private sealed class Slot
        {
            public Light light;
            /// <summary>
            /// int.MinValue marks a free slot, so no real tower or vehicle may use int.MinValue as
            /// its id.
            /// </summary>
            public int ownerId = int.MinValue;   // which tower this light serves this frame
            /// <summary>
            /// The weight runs 0 to 1. It is eased toward 1 while owned and toward 0 once released,
            /// and the light stays enabled until it drops to 0.01 or below.
            /// </summary>
            public float weight;                 // smoothed presence, drives intensity AND on/off
            /// <summary>
            /// This is the target position and range cached from the pick. They are pushed to the
            /// Light only while it is live, so a fading light keeps its last spot.
            /// </summary>
            public Vector3 pos;
            public float range;
        }
        private struct Candidate
        {
            public int id;
            public Vector3 pos;
            public float height;
            public bool vehicle;
            public float score;   // proximity score, lower is better
        }

        /// <summary>
        /// Candidates are collected through Submit and emptied every EndFrame, so anything not
        /// resubmitted next frame loses its light.
        /// </summary>
        private static readonly List<Candidate> candidates = new List<Candidate>(128);
        private static readonly List<Slot> slots = new List<Slot>();
        private static readonly HashSet<int> chosen = new HashSet<int>();
        private static readonly List<Candidate> picks = new List<Candidate>(16);
        private static GameObject rootGo;
        private static int lastEndFrame = -1;

        /// <summary>How many fill lights this tier is allowed.</summary>
        public static int BudgetFor(GraphicsQuality tier)
        {
            // Low and any other tier get zero lights. EnsureSlots never shrinks the pool, so
            // dropping a tier leaves the extra lights unowned and fading out.
            switch (tier)
            {
                case GraphicsQuality.Medium: return 6;
                case GraphicsQuality.High:   return 10;   // full budget
                default:                     return 0;
            }
        }

        /// <summary>Offer one of your own towers or vehicles to the fill pool for this frame.</summary>
        public static void Submit(int id, Vector3 worldPos, float height, bool vehicle)
        {
            candidates.Add(new Candidate { id = id, pos = worldPos, height = height, vehicle = vehicle });
        }

        /// <summary>Runs once per frame: ranks the submitted candidates, assigns pool lights to
        /// the nearest ones and fades the lights in or out. A second call in the same frame
        /// only discards the candidates.</summary>
        public static void EndFrame(float dt)
        {
            // A repeat call in the same frame still clears the candidates, so submissions made
            // after the first EndFrame are dropped rather than carried into the next frame.
            if (Time.frameCount == lastEndFrame) { candidates.Clear(); return; }
            lastEndFrame = Time.frameCount;

            float occlusion = NightLightKit.Fade;   // the same ramp the project lights use
            // With the night fade effectively off the budget is zero, so nothing is picked and
            // every owned slot is released below.
            int budget = occlusion > 0.001f ? BudgetFor(RenderQualityController.CurrentTier) : 0;
            Camera cam = NightLightKit.Cam;

            // ----- 1. rank candidates by proximity to the camera focus point -------
            chosen.Clear();
            picks.Clear();
            if (budget > 0 && candidates.Count > 0 && cam != null)
            {
                Vector3 focus = FocusPoint(cam);
                for (int i = 0; i < candidates.Count; i++)
                {
                    Candidate c = candidates[i];
                    float dx = c.pos.x - focus.x, dz = c.pos.z - focus.z;
                    // This is squared ground distance, with height ignored. Example: dx 3 and dz 4
                    // give a score of 25.
                    float score = dx * dx + dz * dz;
                    // Candidates that already hold a light are favoured so ownership
                    // does not flip back and forth between neighbours.
                    if (IsHolder(c.id)) score *= 0.49f;   // ~0.7x of the distance, without sqrt
                    c.score = score;
                    candidates[i] = c;
                }
                // List.Sort is not stable, so candidates with equal scores may come out in either
                // order.
                candidates.Sort((a, b) => a.score.CompareTo(b.score));
                int take = Mathf.Min(budget, candidates.Count);
                // Duplicate ids submitted in one frame can each take a pick but share one slot,
                // which leaves part of the budget unused.
                for (int i = 0; i < take; i++) { picks.Add(candidates[i]); chosen.Add(candidates[i].id); }
            }
            candidates.Clear();

            // ----- 2. make sure the pool is big enough (grows once, then reused) ---
            EnsureSlots(budget);

            // ----- 3. carry ownership forward; release towers no longer needed -----
            // Owners that are still wanted keep their light — no reassignment, no flash.
            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                // Releasing only drops ownership. The weight is left alone, so the light fades out
                // in step 4 instead of cutting off.
                if (s.ownerId != int.MinValue && !chosen.Contains(s.ownerId))
                    s.ownerId = int.MinValue;
            }
            for (int i = 0; i < picks.Count; i++)
            {
                Candidate c = picks[i];
                Slot s = FindSlot(c.id);
                if (s == null)
                {
                    s = FreeSlot();
                    // This happens only when slots lost their lights or the pool is smaller than
                    // the picks. The pick then goes unlit this frame.
                    if (s == null) continue;          // pool capped
                    s.ownerId = c.id;
                    // A reused slot may still be fading out for another owner. Resetting the
                    // weight to zero makes the new owner start dark, so it does not appear at the
                    // old brightness.
                    s.weight = 0f;                    // fade IN from nothing — never pop
                }
                // The light sits above the object's top, 3.2 units up for vehicles and 2.6 for
                // towers.
                s.pos = c.pos + new Vector3(0f, c.height + (c.vehicle ? 3.2f : 2.6f), 0f);
                // Vehicle range grows with height and is clamped to 9–15. Example: height 2 gives
                // 2 × 3.2 + 6 = 12.4. Towers use a fixed 7.5.
                s.range = c.vehicle ? Mathf.Clamp(c.height * 3.2f + 6f, 9f, 15f) : 7.5f;
            }

            // ----- 4. ease weights toward their target and push them to the lights -
            // Lights are only enabled or disabled, never added or removed; intensity
            // follows the eased weight so a light fades rather than pops.
            float step = Mathf.Clamp01(dt * 4f);   // ~0.25 s to settle — reads as lighting, not a strobe
            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                if (s.light == null) continue;
                float target = s.ownerId != int.MinValue ? 1f : 0f;
                // dt × 4 per frame covers the full 0–1 swing in about 0.25 s, and the clamp caps a
                // long frame at one full step.
                s.weight = Mathf.MoveTowards(s.weight, target, step);

                // Never call SetActive here — lights only move, they do not come and go.
                bool live = s.weight > 0.01f && occlusion > 0.001f;
                // The check avoids writing enabled when nothing changed.
                if (s.light.enabled != live) s.light.enabled = live;
                if (live)
                {
                    s.light.transform.position = s.pos;
                    s.light.range = s.range;
                    s.light.intensity = 2.4f * occlusion * s.weight;
                }
            }
        }

        private static bool IsHolder(int id)
        {
            for (int i = 0; i < slots.Count; i++) if (slots[i].ownerId == id) return true;
            return false;
        }

        private static Slot FindSlot(int id)
        {
            for (int i = 0; i < slots.Count; i++) if (slots[i].ownerId == id) return slots[i];
            return null;
        }

        /// <summary>A pool entry with no owner — fading out, or never used. Prefers the one
        /// closest to fully off.</summary>
        private static Slot FreeSlot()
        {
            Slot best = null;
            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                if (s.ownerId != int.MinValue) continue;
                // The free slot with the lowest weight is taken, which is the one most nearly
                // dark.
                if (best == null || s.weight < best.weight) best = s;
            }
            return best;
        }

        /// <summary>Grow the pool up to the tier budget. Lights are created once and only ever
        /// MOVED afterward — nothing is added or destroyed while play is running.</summary>
        private static void EnsureSlots(int budget)
        {
            // Shed any entries whose light was destroyed.
            slots.RemoveAll(s => s.light == null);
            // The pool only grows. A lower budget never trims it.
            if (slots.Count >= budget) return;

            if (rootGo == null)
            {
                rootGo = new GameObject("CC_FriendlyNightFill");
                rootGo.hideFlags = HideFlags.DontSave;   // not a scene object
                // DontDestroyOnLoad keeps the pool alive across scene loads, so the lights
                // persist. Clear must then be called between matches.
                Object.DontDestroyOnLoad(rootGo);
            }
            while (slots.Count < budget)
            {
                GameObject go = new GameObject("FriendlyFill_" + slots.Count);
                go.transform.SetParent(rootGo.transform, false);
                Light l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(0.8f, 0.87f, 1f);
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel;
                // Lights start disabled and stay dark until step 4 sets them live.
                l.enabled = false;
                slots.Add(new Slot { light = l });
            }
        }

        /// <summary>Where the camera's forward ray meets the ground plane at height zero.
        /// Falls back to the camera's own position if the ray does not point far enough down.</summary>
        private static Vector3 FocusPoint(Camera cam)
        {
            Transform t = cam.transform;
            Vector3 fwd = t.forward;
            // This guards against a level or upward camera, where the division would blow up or
            // hit the ground behind the camera.
            if (fwd.y < -0.05f)
            {
                // The ray is solved for y = 0. Example: a camera at y 20 with forward y −0.5
                // reaches the ground after 40 units.
                float dist = -t.position.y / fwd.y;
                return t.position + fwd * dist;
            }
            return t.position;
        }

        /// <summary>Between matches: every slot goes back to unowned and dark, so the next
        /// match cannot inherit a lit light from the last one.</summary>
        public static void Clear()
        {
            candidates.Clear();
            for (int i = 0; i < slots.Count; i++)
            {
                slots[i].ownerId = int.MinValue;
                // The weight is reset as well as the owner, so no light fades out into the next
                // match.
                slots[i].weight = 0f;
                if (slots[i].light != null) slots[i].light.enabled = false;
            }
        }
    }
}
