using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Bootstrap
{
    /// <summary>One alert worth raising this frame: a cue id plus an optional spot
    /// to flash.</summary>
    public readonly struct Alert
    {
        public string CueId { get; }
        public WorldPosition? Position { get; }

        public Alert(string cueId, WorldPosition? position)
        {
            CueId = cueId;
            Position = position;
        }
    }

    /// <summary>Turns each delivered projection into at most one bounded batch of feedback
    /// cues. It owns no game state and reads only the projection the viewer already sees:
    /// it compares the current owned set with the previous one.
    ///
    /// The first projection of a match is recorded silently, so the units and buildings
    /// standing at the start do not all announce themselves at once.</summary>
    public sealed class AlertMonitor
    {
        /// <summary>
        /// Distinct cues per frame are capped at 8. Repeats of a cue within one frame are dropped
        /// by Add.
        /// </summary>
        public const int MaxAlertsPerFrame = 8;
        public const double TextCooldownSeconds = 6.0;

        private readonly long owner;
        private MatchStamp stamp;
        private bool primed;
        private ViewProjection last;
        private readonly Dictionary<EntityKey, ViewEntityDto> previousOwn = new Dictionary<EntityKey, ViewEntityDto>();
        private readonly Dictionary<EntityKey, ViewEntityDto> currentOwn = new Dictionary<EntityKey, ViewEntityDto>();
        private readonly Dictionary<string, bool> abilityAvailable = new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> lastText = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly List<Alert> output = new List<Alert>();
        private bool lowPower;

        public AlertMonitor(long owner)
        {
            this.owner = owner;
        }

        // The base cues.
        public static bool IsBaseAlert(string cueId)
        {
            return cueId == "BaseAttacked" || cueId == "HarvesterAttacked";
        }

        public WorldPosition? LastAlertPosition { get; private set; }
        public WorldPosition? LastBaseAlertPosition { get; private set; }
        public long Raised { get; private set; }

        public void Reset()
        {
            previousOwn.Clear();
            currentOwn.Clear();
            abilityAvailable.Clear();
            lastText.Clear();
            output.Clear();
            primed = false;
            lowPower = false;
            last = null;
            stamp = default(MatchStamp);
            LastAlertPosition = null;
            LastBaseAlertPosition = null;
        }

        // False while the same cue spoke recently, so a flapping edge cannot repeat a line.
        public bool TryTakeText(string cueId, double now)
        {
            if (string.IsNullOrEmpty(cueId))
            {
                return false;
            }
            double previous;
            // The cooldown is per cue. A cue at 10.0 s is refused until 16.0 s, and a refused call
            // does not restart the window.
            if (lastText.TryGetValue(cueId, out previous) && now - previous < TextCooldownSeconds)
            {
                return false;
            }
            lastText[cueId] = now;
            return true;
        }

        public IReadOnlyList<Alert> Process(ViewProjection view, bool isLowPower)
        {
            output.Clear();
            // The same instance is evaluated only once. Process returns an empty list for a repeat
            // or null view without changing state.
            if (view == null || ReferenceEquals(view, last))
            {
                // The same projection is evaluated only once.
                return output;
            }
            last = view;

            if (primed && !view.Stamp.Equals(stamp))
            {
                // A new match or seat: start over.
                Reset();
                // Reset clears last, so it is restored here. Otherwise the same view could be
                // processed again.
                last = view;
            }
            stamp = view.Stamp;

            currentOwn.Clear();
            foreach (ViewEntityDto entity in view.Entities)
            {
                if (entity == null || entity.Owner != owner)
                {
                    continue;
                }
                EntityKey key = entity.Key;
                if (!key.IsValid)
                {
                    continue;
                }
                if (entity.Kind == EntityKind.Unit || entity.Kind == EntityKind.Building)
                {
                    currentOwn[entity.Key] = entity;
                }
            }

            if (primed)
            {
                // Combat first: it names what was actually struck.
                if (view.Readouts != null)
                {
                    foreach (ProjectedReadoutDto readout in view.Readouts)
                    {
                        if (readout == null || !readout.HasTarget)
                        {
                            continue;
                        }
                        EntityKey target;
                        if (!readout.Target.HasValue)
                        {
                            continue;
                        }
                        target = readout.Target.Value;
                        // The target may have died this tick (a kill readout); look in both
                        // generations before calling it unknown.
                        ViewEntityDto victim;
                        // On a miss, TryGetValue sets victim to null. The second lookup is tried
                        // only when the first misses.
                        if (!previousOwn.TryGetValue(target, out victim) && !currentOwn.TryGetValue(target, out victim))
                        {
                            continue;
                        }
                        if (victim == null)
                        {
                            continue;
                        }
                        // The readout's own position wins. The victim's position is used only when
                        // the readout carries none.
                        WorldPosition? where = readout.HasPosition ? readout.Position : victim.Position;
                        if (readout.Kind == CombatReadoutKind.Hit)
                        {
                            // Buildings are checked first, so a damaged building always raises
                            // BaseAttacked, never a unit cue.
                            if (victim.Kind == EntityKind.Building)
                            {
                                Add("BaseAttacked", where);
                            }
                            else if (IsHarvester(victim.DefinitionId))
                            {
                                Add("HarvesterAttacked", where);
                            }
                            else if (victim.Kind == EntityKind.Unit)
                            {
                                Add("UnitAttacked", where);
                            }
                        }
                        else if (readout.Kind == CombatReadoutKind.Destroyed && victim.Kind == EntityKind.Unit)
                        {
                            Add("UnitLost", where);
                        }
                    }
                }

                // Edges: an owned key that did not stand last tick began this tick, and a
                // building that stood there unbuilt and is built now is done.
                foreach (KeyValuePair<EntityKey, ViewEntityDto> pair in currentOwn)
                {
                    ViewEntityDto now = pair.Value;
                    ViewEntityDto before;
                    if (!previousOwn.TryGetValue(pair.Key, out before))
                    {
                        if (now.Kind == EntityKind.Unit)
                        {
                            Add("UnitReady", now.Position);
                        }
                        else if (!now.IsBuilt)
                        {
                            Add("BuildStart", now.Position);
                        }
                    }
                    else if (now.Kind == EntityKind.Building && now.IsBuilt && !before.IsBuilt)
                    {
                        Add("BuildDone", now.Position);
                    }
                }

                // LowPower fires only on the edge from false to true, not on every low-power
                // frame.
                if (isLowPower && !lowPower)
                {
                    Add("LowPower", null);
                }
            }

            // lowPower and ability state are updated even on the silent first frame, so power or
            // abilities already present at start never announce.
            lowPower = isLowPower;
            if (view.OwnAbilities != null)
            {
                foreach (ViewAbilityStatusDto ability in view.OwnAbilities)
                {
                    if (ability == null || string.IsNullOrEmpty(ability.Ability))
                    {
                        continue;
                    }
                    bool previous;
                    abilityAvailable.TryGetValue(ability.Ability, out previous);
                    // A missing ability reads as previously unavailable. The prime check stops the
                    // first frame from announcing abilities that start available.
                    if (primed && ability.Available && !previous
                        && ability.Kind == CommandKind.IonStrike)
                    {
                        Add("OrbitalReady", null);
                    }
                    abilityAvailable[ability.Ability] = ability.Available;
                }
            }

            // Keep exactly one previous generation.
            previousOwn.Clear();
            // The entries of currentOwn are copied instead of swapping the dictionaries, because
            // currentOwn is cleared at the start of the next call.
            foreach (KeyValuePair<EntityKey, ViewEntityDto> pair in currentOwn)
            {
                previousOwn[pair.Key] = pair.Value;
            }

            primed = true;
            return output;
        }

        private void Add(string cue, WorldPosition? position)
        {
            // Record the attack/loss position before the per-frame cap, so it is kept
            // even when the cue itself is dropped.
            if (position.HasValue
                && (cue == "BaseAttacked" || cue == "HarvesterAttacked"
                    || cue == "UnitLost" || cue == "UnitAttacked"))
            {
                LastAlertPosition = position;
            }
            if (position.HasValue && IsBaseAlert(cue))
            {
                LastBaseAlertPosition = position;
            }
            // The cap and the de-duplication apply only to the returned list. Positions above are
            // recorded anyway.
            if (output.Count >= MaxAlertsPerFrame)
            {
                return;
            }
            for (int i = 0; i < output.Count; i++)
            {
                if (string.Equals(output[i].CueId, cue, StringComparison.Ordinal))
                {
                    return;
                }
            }
            output.Add(new Alert(cue, position));
            Raised++;
        }

        private static bool IsHarvester(string definitionId)
        {
            UnitDefinition definition;
            return definitionId != null && UnitDefinitions.TryGet(definitionId, out definition)
                && definition != null && definition.IsHarvester;
        }
    }
}
