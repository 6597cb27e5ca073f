/*
 * Enforces sandbox-match policy for a single human owner. At construction it checks that the
 * building, production, economy and transport subsystems share one MatchAuthority instance and
 * stamp, and that the human is already named as their sandbox owner. It then exposes unit and
 * building caps, a passive-unit set, and a switch that pushes free credits, tech unlock, instant
 * build and fog reveal into those subsystems. TrySetOptions writes the subsystems in a fixed order
 * and, if any step is refused or throws, restores the earlier values in reverse order. Tick
 * recomputes fog reveal from the stored options and the solo-presence check on each call, and
 * drops passive keys whose entities are gone. The authority's IdentityInvalidated event calls
 * Invalidate, which clears the passive flags and the reveal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    // =============================================================================
    //  SandboxRules
    // -----------------------------------------------------------------------------
    //  Policy writes are transactional: BuildingRules/ProductionRules setters can
    //  throw, so Sandbox rolls every subsystem back to the pre-call snapshot and
    //  never partially updates options/revision or fog reveal.
    // =============================================================================

    public sealed class SandboxRules
    {
        private readonly MatchAuthority authority;
        private readonly long humanOwner;
        private readonly int humanTeam; // 1-based, roster.Team
        /// <summary>
        /// Stamp captured at construction; IsValid and every mutating call compare against it, so
        /// the object goes inert once the authority moves to another stamp.
        /// </summary>
        private readonly MatchStamp initialStamp;

        private readonly BuildingRules buildings;
        private readonly ProductionRules production;
        private readonly EconomyRules economy;
        private readonly TeamVisibility visibility;
        private readonly TransportRules transport;

        // Passive purge bookkeeping.
        private readonly HashSet<EntityKey> passiveUnits = new HashSet<EntityKey>();
        /// <summary>
        /// Scratch list owned by Tick, cleared before and after each use so it never carries keys
        /// from one tick to the next.
        /// </summary>
        private readonly List<EntityKey> pruneBuffer = new List<EntityKey>(32);

        /// <summary>
        /// Cleared only by Invalidate; once false, IsValid stays false for the life of the object.
        /// </summary>
        private bool valid = true;
        /// <summary>
        /// True only while TrySetOptions is running; during that time a nested TrySetOptions
        /// returns false and Invalidate does nothing, so a subsystem call made mid-update cannot
        /// re-enter or tear down this object halfway.
        /// </summary>
        private bool isSettingOptions;
        /// <summary>
        /// Last applied options, read by GetOptions and Tick; replaced only after every subsystem
        /// write has succeeded.
        /// </summary>
        private SandboxOptionsDefinition currentOptions;

        /// <summary>
        /// Rejects any dependency that is null, bound to a different MatchAuthority instance or
        /// carrying a different stamp. It also requires humanOwner to be a participating Human
        /// whose id already appears as SandboxOwner or FreeCreditsOwner in the subsystem options.
        /// Any failure throws before the event subscription, so a rejected instance is never
        /// attached to the authority.
        /// </summary>
        public SandboxRules(MatchAuthority authority,
                            long humanOwner,
                            BuildingRules buildings,
                            ProductionRules production,
                            EconomyRules economy,
                            TeamVisibility visibility,
                            TransportRules transport)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.buildings = buildings ?? throw new ArgumentNullException("buildings");
            this.production = production ?? throw new ArgumentNullException("production");
            this.economy = economy ?? throw new ArgumentNullException("economy");
            this.visibility = visibility ?? throw new ArgumentNullException("visibility");
            this.transport = transport ?? throw new ArgumentNullException("transport");

            if (authority.State.Kind != MatchKind.Sandbox)
            {
                throw new ArgumentException("SandboxRules requires a Sandbox match kind.", "authority");
            }

            MatchStamp stamp = authority.State.Stamp;

            if (!buildings.Stamp.Equals(stamp))
            {
                throw new ArgumentException("BuildingRules stamp must match MatchAuthority stamp.", "buildings");
            }
            if (!production.Stamp.Equals(stamp))
            {
                throw new ArgumentException("ProductionRules stamp must match MatchAuthority stamp.", "production");
            }
            if (!economy.Stamp.Equals(stamp))
            {
                throw new ArgumentException("EconomyRules stamp must match MatchAuthority stamp.", "economy");
            }
            if (!transport.Stamp.Equals(stamp))
            {
                throw new ArgumentException("TransportRules stamp must match MatchAuthority stamp.", "transport");
            }
            if (!object.ReferenceEquals(buildings.Authority, authority))
            {
                throw new ArgumentException("BuildingRules must bind to the same MatchAuthority instance.", "buildings");
            }
            if (!object.ReferenceEquals(production.Authority, authority))
            {
                throw new ArgumentException("ProductionRules must bind to the same MatchAuthority instance.", "production");
            }
            if (!object.ReferenceEquals(economy.Authority, authority))
            {
                throw new ArgumentException("EconomyRules must bind to the same MatchAuthority instance.", "economy");
            }
            if (!object.ReferenceEquals(transport.Authority, authority))
            {
                throw new ArgumentException("TransportRules must bind to the same MatchAuthority instance.", "transport");
            }

            RosterEntry roster;
            if (!authority.State.TryGetPlayer(humanOwner, out roster)
                || roster.Namespace != ActorNamespace.Human
                || !roster.Participating)
            {
                throw new ArgumentException("humanOwner must be an admitted participating Human roster member.", "humanOwner");
            }
            if (!buildings.Options.SandboxOwner.HasValue || buildings.Options.SandboxOwner.Value != humanOwner)
            {
                throw new ArgumentException("BuildingRules SandboxOwner must match humanOwner.", "buildings");
            }
            if (!production.Options.SandboxOwner.HasValue || production.Options.SandboxOwner.Value != humanOwner)
            {
                throw new ArgumentException("ProductionRules SandboxOwner must match humanOwner.", "production");
            }
            if (!economy.Options.FreeCreditsOwner.HasValue || economy.Options.FreeCreditsOwner.Value != humanOwner)
            {
                throw new ArgumentException("EconomyRules FreeCreditsOwner must match humanOwner.", "economy");
            }

            this.humanOwner = humanOwner;
            // roster is the entry fetched by the TryGetPlayer check above, so humanTeam is the
            // team the human held at construction and is not refreshed later.
            humanTeam = roster.Team;
            initialStamp = stamp;

            // Seeded from live subsystem state rather than from the options objects, so GetOptions
            // starts out matching what is in force; unlock and instant are read from buildings
            // only.
            currentOptions = new SandboxOptionsDefinition(
                freeCredits: economy.HasFreeCredits(humanOwner),
                unlockTech: buildings.HasTechUnlockFor(humanOwner),
                revealFog: visibility.IsRevealed(humanTeam),
                instant: buildings.IsInstantFor(humanOwner));

            // Subscribed last so that only fully validated instances react to identity changes;
            // Invalidate removes this handler.
            authority.IdentityInvalidated += OnIdentityInvalidated;
        }

        private void OnIdentityInvalidated()
        {
            Invalidate();
        }

        public MatchStamp Stamp { get { return initialStamp; } }
        public long Revision { get; private set; }
        /// <summary>
        /// Three conditions: not explicitly invalidated, the authority still on the construction
        /// stamp, and the match not Ended; most public members check this first.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return valid
                    && authority.State.Stamp.Equals(initialStamp)
                    && authority.State.Phase != MatchPhase.Ended;
            }
        }

        public int UnitLimit { get { return ModeDefinitions.Sandbox.UnitLimit; } }
        public int BuildingLimit { get { return ModeDefinitions.Sandbox.BuildingLimit; } }
        /// <summary>
        /// Fixed mode constants: the sandbox has no crates, deadline, victory or rewards, whatever
        /// the options say.
        /// </summary>
        public bool AllowsCrates { get { return false; } }

        public bool HasDeadline { get { return false; } }
        public bool AllowsVictory { get { return false; } }
        public bool GrantsRewards { get { return false; } }

        /// <summary>
        /// Counts live units of every owner plus the transported passengers that TransportRules
        /// reports for each participating roster member. Example: 10 live units and passengers of 3
        /// and 0 give 13. Returns 0 when invalid, but returns UnitLimit whenever the count cannot
        /// be trusted (an exception while reading state, a passenger count below 0 or above 16384,
        /// or an overflow), so CanCreateUnit then refuses.
        /// </summary>
        public int UnitCount
        {
            get
            {
                if (!IsValid)
                {
                    return 0;
                }
                try
                {
                    int count = 0;
                    ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
                    for (int i = 0; i < entities.Count; i++)
                    {
                        EntityState entity = entities[i];
                        // Only Unit entities with positive hit points count; dead entities still
                        // present in the snapshot are skipped.
                        if (entity.Key.Kind == EntityKind.Unit && entity.HitPoints > 0)
                        {
                            count++;
                        }
                    }

                    ReadOnlyCollection<RosterEntry> roster = authority.State.SnapshotRoster();
                    for (int r = 0; r < roster.Count; r++)
                    {
                        RosterEntry member = roster[r];
                        if (member == null || !member.Participating)
                        {
                            continue;
                        }

                        int passengerCount = transport.PassengerCount(member.Owner);
                        if (passengerCount < 0 || passengerCount > 16384)
                        {
                            return ModeDefinitions.Sandbox.UnitLimit;
                        }
                        // checked turns an int overflow into an exception, which the catch below
                        // maps to UnitLimit.
                        checked
                        {
                            count += passengerCount;
                        }
                    }
                    return count;
                }
                catch
                {
                    // Fail closed on corrupt live state (vanished unit, etc.).
                    return ModeDefinitions.Sandbox.UnitLimit;
                }
            }
        }

        /// <summary>
        /// Counts live Building entities across all owners, with no passenger term. Returns 0 when
        /// invalid and BuildingLimit on any exception, so CanCreateBuilding refuses.
        /// </summary>
        public int BuildingCount
        {
            get
            {
                if (!IsValid)
                {
                    return 0;
                }
                try
                {
                    int count = 0;
                    ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
                    for (int i = 0; i < entities.Count; i++)
                    {
                        EntityState entity = entities[i];
                        if (entity.Key.Kind == EntityKind.Building && entity.HitPoints > 0)
                        {
                            count++;
                        }
                    }
                    return count;
                }
                catch
                {
                    return ModeDefinitions.Sandbox.BuildingLimit;
                }
            }
        }

        // ---- policy switches -------------------------------------------------------

        public bool TrySetOptions(ActorContext actor, MatchStamp expected, SandboxOptionsDefinition options)
        {
            // Checked first so a call made from inside a subsystem during an update is refused
            // without touching any state.
            if (isSettingOptions)
            {
                return false;
            }

            // Later checks require the caller to be the admitted human owner and the stamp to be
            // both the construction stamp and current. Exactly one participating Human must be
            // present, humanTeam must lie in 1..64, and all three subsystems must report
            // CanSetSandboxPolicy; any failure returns false with nothing written.
            if (!IsValid || options == null || actor == null)
            {
                return false;
            }
            if (!authority.Admitted(actor))
            {
                return false;
            }
            if (actor.Owner != humanOwner || actor.Namespace != ActorNamespace.Human)
            {
                return false;
            }
            if (!expected.Equals(initialStamp) || !authority.IsCurrent(expected))
            {
                return false;
            }
            if (!IsSoloPresenceValid())
            {
                return false;
            }
            if (humanTeam < 1 || humanTeam > 64)
            {
                return false;
            }
            if (!buildings.CanSetSandboxPolicy(expected, humanOwner)
                || !production.CanSetSandboxPolicy(expected, humanOwner)
                || !economy.CanSetSandboxPolicy(expected, humanOwner))
            {
                return false;
            }

            // Values are captured before writing, and buildings and production are captured
            // separately because each keeps its own unlock and instant flags.
            isSettingOptions = true;
            bool previousBuildingUnlock = buildings.HasTechUnlockFor(humanOwner);
            bool previousBuildingInstant = buildings.IsInstantFor(humanOwner);
            bool previousProductionUnlock = production.HasTechUnlockFor(humanOwner);
            bool previousProductionInstant = production.IsInstantFor(humanOwner);
            bool previousCredits = economy.HasFreeCredits(humanOwner);
            // Each flag records that one write succeeded, so the catch restores only the
            // subsystems that were actually changed.
            bool buildingChanged = false;
            bool productionChanged = false;
            bool economyChanged = false;
            try
            {
                if (!buildings.TrySetSandboxPolicy(expected, humanOwner, options.UnlockTech, options.Instant))
                {
                    // A refusal is turned into an exception so refusals and throws share the
                    // single restore path below.
                    throw new InvalidOperationException("BuildingRules rejected sandbox policy.");
                }
                buildingChanged = true;
                if (!production.TrySetSandboxPolicy(expected, humanOwner, options.UnlockTech, options.Instant))
                {
                    throw new InvalidOperationException("ProductionRules rejected sandbox policy.");
                }
                productionChanged = true;
                if (!economy.TrySetSandboxPolicy(expected, humanOwner, options.FreeCredits))
                {
                    throw new InvalidOperationException("EconomyRules rejected sandbox policy.");
                }
                economyChanged = true;
                // Fog reveal is written last; if it throws, all three earlier writes are restored,
                // and Revision and currentOptions stay unchanged.
                visibility.SetSandboxReveal(humanTeam, options.RevealFog);

                // Built from the fields so currentOptions does not hold the caller's reference.
                currentOptions = new SandboxOptionsDefinition(
                    options.FreeCredits,
                    options.UnlockTech,
                    options.RevealFog,
                    options.Instant);
                // Increments only on a fully successful apply, so a caller can compare Revision
                // values to detect an options change.
                Revision++;
                return true;
            }
            catch
            {
                // Restores run in reverse order of the writes, and each one swallows its own
                // failure so the remaining subsystems are still restored.
                if (economyChanged)
                {
                    try { economy.TrySetSandboxPolicy(expected, humanOwner, previousCredits); } catch { }
                }
                if (productionChanged)
                {
                    try { production.TrySetSandboxPolicy(expected, humanOwner, previousProductionUnlock, previousProductionInstant); } catch { }
                }
                if (buildingChanged)
                {
                    try { buildings.TrySetSandboxPolicy(expected, humanOwner, previousBuildingUnlock, previousBuildingInstant); } catch { }
                }
                return false;
            }
            finally
            {
                // Reset in finally so later calls and Invalidate work again after both success and
                // failure.
                isSettingOptions = false;
            }
        }

        public SandboxOptionsDefinition GetOptions()
        {
            // Returns the stored options without re-reading the subsystems; after Invalidate it
            // still returns the last applied values.
            return currentOptions;
        }

        // ---- unit / building limits ------------------------------------------------

        public bool CanCreateUnit(long owner)
        {
            if (!IsValid || !authority.IsCurrent(initialStamp))
            {
                return false;
            }
            // Only participating roster members may own new units.
            RosterEntry roster;
            if (!authority.State.TryGetPlayer(owner, out roster) || !roster.Participating)
            {
                return false;
            }
            // The cap is inclusive: with UnitCount one below the limit, one more unit is allowed.
            // When UnitCount returns the limit because a read failed, the limit + 1 exceeds it and
            // creation is refused.
            return UnitCount + 1 <= ModeDefinitions.Sandbox.UnitLimit;
        }

        public bool CanCreateBuilding(long owner)
        {
            if (!IsValid || !authority.IsCurrent(initialStamp))
            {
                return false;
            }
            // Owner 0 skips the roster lookup; any other owner must be a participating roster
            // member.
            if (owner != 0L)
            {
                RosterEntry roster;
                if (!authority.State.TryGetPlayer(owner, out roster) || !roster.Participating)
                {
                    return false;
                }
            }
            // Strict less-than gives the same inclusive cap as CanCreateUnit: a count of
            // BuildingLimit - 1 still allows one more building.
            return BuildingCount < ModeDefinitions.Sandbox.BuildingLimit;
        }

        // ---- passive mode ----------------------------------------------------------

        /// Marks a live unit as passive. Idempotent. Fails for stale handles,
        /// dead/non-unit entities, or when the passive set is full and does not
        /// contain the key.
        public bool TryMarkPassive(MatchStamp expected, EntityKey unit)
        {
            // As in TrySetOptions, the stamp must be both the construction stamp and the
            // authority's current one.
            if (!IsValid || !authority.IsCurrent(expected) || !expected.Equals(initialStamp))
            {
                return false;
            }
            if (!unit.IsValid || unit.Kind != EntityKind.Unit)
            {
                return false;
            }

            EntityState state;
            if (!authority.State.TryGetEntity(unit, out state) || state.HitPoints <= 0)
            {
                return false;
            }

            // An idempotent repeat is fine; growing beyond the cap is not.
            if (passiveUnits.Count >= 16384 && !passiveUnits.Contains(unit))
            {
                return false;
            }

            passiveUnits.Add(unit);
            // Visibility is told on every successful call, including repeats for a key already in
            // the set.
            visibility.SetUnitPassive(unit, true);
            return true;
        }

        public bool IsPassive(EntityKey unit)
        {
            EntityState state;
            // Set membership is not enough: the entity must still exist with positive hit points,
            // so a dead unit reads as not passive even before Tick prunes it.
            return IsValid
                && unit.IsValid
                && passiveUnits.Contains(unit)
                && authority.State.TryGetEntity(unit, out state)
                && state.HitPoints > 0;
        }

        /// A passive unit may never provide support.
        public bool CanProvideSupport(EntityKey unit)
        {
            // Because IsPassive is false when invalid, every unit can provide support after
            // Invalidate.
            return !IsPassive(unit);
        }

        // ---- solo invariants, tick, invalidate ---------------------------------------

        /// True while authority/roster/team state is still healthy for the solo
        /// human policy:
        ///   - MatchAuthority stamp unchanged since construction,
        ///   - human still a participating Human roster member,
        ///   - exactly one participating Human roster member (no human collision).
        public bool IsSoloPresenceValid()
        {
            if (!IsValid)
            {
                return false;
            }

            ReadOnlyCollection<RosterEntry> roster = authority.State.SnapshotRoster();
            bool humanFound = false;
            for (int i = 0; i < roster.Count; i++)
            {
                RosterEntry member = roster[i];
                if (member == null || !member.Participating || member.Namespace != ActorNamespace.Human)
                {
                    continue;
                }

                if (member.Owner != humanOwner)
                {
                    // A second human seat reintroduces a human collision; Sandbox
                    // must not unlock free creds/reveal for it.
                    return false;
                }

                humanFound = true;
            }

            // False when no participating Human was seen at all, so the human leaving also fails
            // the check; null entries and non-participants are ignored.
            return humanFound;
        }

        public void Tick(double dt, double now)
        {
            // Zero dt is accepted; only non-finite or negative values skip the tick.
            if (!CoreLimits.Finite(dt) || dt < 0)
            {
                return;
            }

            if (!IsValid || !authority.IsCurrent(initialStamp))
            {
                return;
            }

            // End the fog reveal when solo presence is no longer valid
            // (human leave/replacement/Human collision). No-op after
            // Invalidate/stale stamp.
            visibility.SetSandboxReveal(humanTeam, currentOptions.RevealFog && IsSoloPresenceValid());

            // Drop passive flags from dead/vanished entities.
            if (passiveUnits.Count > 0)
            {
                // Dead keys are gathered first and removed afterwards because a HashSet cannot be
                // modified while foreach is enumerating it.
                pruneBuffer.Clear();
                foreach (EntityKey key in passiveUnits)
                {
                    EntityState state;
                    if (!authority.State.TryGetEntity(key, out state) || state.HitPoints <= 0)
                    {
                        pruneBuffer.Add(key);
                    }
                }

                for (int i = 0; i < pruneBuffer.Count; i++)
                {
                    EntityKey key = pruneBuffer[i];
                    passiveUnits.Remove(key);
                    // The visibility flag is cleared together with the set removal so the two stay
                    // in step.
                    visibility.SetUnitPassive(key, false);
                }

                pruneBuffer.Clear();
            }
        }

        public void Invalidate()
        {
            // Does nothing while TrySetOptions is running. Otherwise it marks the object invalid,
            // unhooks it from the authority event, clears every passive flag in visibility,
            // empties both collections and switches off fog reveal for humanTeam.
            if (isSettingOptions)
            {
                return;
            }

            valid = false;
            authority.IdentityInvalidated -= OnIdentityInvalidated;

            foreach (EntityKey key in passiveUnits)
            {
                // Each visibility call swallows its exception so one failure does not stop the
                // rest of the cleanup.
                try
                {
                    visibility.SetUnitPassive(key, false);
                }
                catch
                {
                }
            }
            passiveUnits.Clear();
            pruneBuffer.Clear();

            try
            {
                visibility.SetSandboxReveal(humanTeam, false);
            }
            catch
            {
            }
        }
    }
}
