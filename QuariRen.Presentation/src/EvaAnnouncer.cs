/*
 * Turns successive snapshots of the match view into spoken announcer cues played through an
 * AudioManager. Present is meant to be called every frame: it clears all remembered state when the
 * match stamp changes, counts cooldowns down, then compares the current entities with the health,
 * owner, built state and transport passenger counts kept from the previous call. From those
 * differences it detects damage, captures, finished construction, new units and lost units.
 * Per-cue cooldowns in seconds throttle repeats, and edge flags limit the low power and
 * superweapon cues to transitions. The Notify methods let outside callers play event cues
 * directly.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed class EvaAnnouncer
    {
        /// <summary>
        /// Seconds each cue's cooldown is set to right after that cue plays.
        /// </summary>
        public const float BaseAttackCooldownSeconds  = 12.0f;
        public const float AllyAttackCooldownSeconds  = 12.0f;
        public const float HarvesterAttackCooldownSeconds = 12.0f;
        public const float UnitLostCooldownSeconds    = 2.5f;
        public const float UnitReadyCooldownSeconds   = 1.5f;
        public const float LowPowerCooldownSeconds    = 20.0f;
        public const float LowFundsCooldownSeconds    = 3.0f;

        private readonly AudioManager _audio;

        /// <summary>
        /// Count of own-unit disappearances to be treated as boarding a transport rather than
        /// death. It grows by the number of passengers added and is cleared once server time passes
        /// the expiry, which is 1.2 s after the last increase.
        /// </summary>
        private int   _boardedAllowance;
        private float _boardedAllowanceExpiry;

        /// <summary>
        /// Seconds left before the matching cue may play again. Zero means ready, and TickCooldowns
        /// lowers these values without letting them go below zero.
        /// </summary>
        private float _baseAttackCooldown;
        private float _allyAttackCooldown;
        private float _harvesterAttackCooldown;
        private float _unitLostCooldown;
        private float _unitReadyCooldown;
        private float _lowPowerCooldown;
        private float _lowFundsCooldown;

        /// <summary>
        /// Values from the previous Present, so the low power and superweapon cues fire only when
        /// the condition turns from false to true.
        /// </summary>
        private bool _wasLowPower;
        private bool _superweaponWasReady;

        /// <summary>
        /// Last health fraction of each own living unit. A key still here that is missing from
        /// _currentAliveUnits on the next call counts as a lost unit.
        /// </summary>
        private readonly Dictionary<EntityKey, double> _ownUnitHealth = new Dictionary<EntityKey, double>();
        private readonly Dictionary<EntityKey, double> _ownBuildingHealth = new Dictionary<EntityKey, double>();
        /// <summary>
        /// Every own unit key seen this match. Keys are never removed, so a unit that reappears is
        /// not announced as ready a second time.
        /// </summary>
        private readonly HashSet<EntityKey> _seenUnits = new HashSet<EntityKey>();
        private readonly Dictionary<EntityKey, bool> _buildingBuiltState = new Dictionary<EntityKey, bool>();
        /// <summary>
        /// Last owner of every building of any side, used to notice a building switching to the
        /// human owner.
        /// </summary>
        private readonly Dictionary<EntityKey, long> _buildingOwners = new Dictionary<EntityKey, long>();
        /// <summary>
        /// Passenger count per own transport as of the previous call.
        /// </summary>
        private readonly Dictionary<EntityKey, int> _transports = new Dictionary<EntityKey, int>();
        private readonly HashSet<EntityKey> _currentAliveUnits = new HashSet<EntityKey>();

        /// <summary>
        /// Identifies the match the cached state belongs to. While _bound is false, no match has
        /// been seen yet.
        /// </summary>
        private MatchStamp _stamp;
        private bool _bound;

        public EvaAnnouncer(AudioManager audio)
        {
            _audio = audio ?? throw new ArgumentNullException("audio");
        }

        public float UnitLostCooldown    { get { return _unitLostCooldown; } }
        public float BaseAttackCooldown  { get { return _baseAttackCooldown; } }
        public float LowPowerCooldown    { get { return _lowPowerCooldown; } }

        /// <summary>
        /// Reused list of lost keys, needed because _ownUnitHealth cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private readonly List<EntityKey> _lostUnitsScratch = new List<EntityKey>();

        /// <summary>
        /// Returns to the unbound state with empty tracking and every cooldown ready. After this,
        /// the next Present treats every entity as newly seen.
        /// </summary>
        public void Reset()
        {
            _ownUnitHealth.Clear();
            _ownBuildingHealth.Clear();
            _seenUnits.Clear();
            _buildingBuiltState.Clear();
            _buildingOwners.Clear();
            _transports.Clear();
            _currentAliveUnits.Clear();
            _lostUnitsScratch.Clear();

            _boardedAllowance = 0;
            _boardedAllowanceExpiry = 0.0f;

            _baseAttackCooldown = 0.0f;
            _allyAttackCooldown = 0.0f;
            _harvesterAttackCooldown = 0.0f;
            _unitLostCooldown = 0.0f;
            _unitReadyCooldown = 0.0f;
            _lowPowerCooldown = 0.0f;
            _lowFundsCooldown = 0.0f;

            _wasLowPower = false;
            _superweaponWasReady = false;
            _stamp = default(MatchStamp);
            _bound = false;
        }

        /// <summary>
        /// Lowers each active cooldown by dt and clamps it at zero, so a non-positive dt changes
        /// nothing. Example: a unit-lost cooldown of 2.5 with dt 1.0 goes to 1.5, then 0.5, then 0.
        /// </summary>
        public void TickCooldowns(float dt)
        {
            if (dt <= 0.0f) return;

            if (_baseAttackCooldown > 0.0f)
                _baseAttackCooldown = Mathf.Max(0.0f, _baseAttackCooldown - dt);
            if (_allyAttackCooldown > 0.0f)
                _allyAttackCooldown = Mathf.Max(0.0f, _allyAttackCooldown - dt);
            if (_harvesterAttackCooldown > 0.0f)
                _harvesterAttackCooldown = Mathf.Max(0.0f, _harvesterAttackCooldown - dt);
            if (_unitLostCooldown > 0.0f)
                _unitLostCooldown = Mathf.Max(0.0f, _unitLostCooldown - dt);
            if (_unitReadyCooldown > 0.0f)
                _unitReadyCooldown = Mathf.Max(0.0f, _unitReadyCooldown - dt);
            if (_lowPowerCooldown > 0.0f)
                _lowPowerCooldown = Mathf.Max(0.0f, _lowPowerCooldown - dt);
            if (_lowFundsCooldown > 0.0f)
                _lowFundsCooldown = Mathf.Max(0.0f, _lowFundsCooldown - dt);
        }

        /// <summary>
        /// Needs a non-null view and a nonzero human owner. dt drives the cooldowns, while the
        /// boarding expiry is measured against view.ServerTime.
        /// </summary>
        public void Present(ViewProjection view, long humanOwner, IEvaStateProvider stateProvider, float dt)
        {
            if (view == null || humanOwner == (long)0) return;

            // A new match stamp discards everything remembered, so units from the previous match
            // do not trigger loss or damage cues.
            if (!_bound || !_stamp.Equals(view.Stamp))
            {
                Reset();
                _stamp = view.Stamp;
                _bound = true;
            }

            // Cooldowns tick before any check, so a cue whose cooldown reaches zero in this call
            // can play in the same call.
            TickCooldowns(dt);

            float now = (float)view.ServerTime;

            if (now > _boardedAllowanceExpiry)
            {
                _boardedAllowance = 0;
            }

            // Boarding is credited before the entity scan so that units vanishing into a transport
            // in this same call are absorbed. Example: passengers going from 2 to 5 add 3 to the
            // allowance with expiry at now+1.2. A transport seen for the first time only records
            // its count.
            if (view.OwnTransports != null)
            {
                for (int i = 0; i < view.OwnTransports.Count; i++)
                {
                    var t = view.OwnTransports[i];
                    if (t == null) continue;
                    int passengerCount = t.Passengers != null ? t.Passengers.Count : 0;
                    int prev;
                    if (_transports.TryGetValue(t.Transport, out prev))
                    {
                        if (passengerCount > prev)
                        {
                            _boardedAllowance += (passengerCount - prev);
                            _boardedAllowanceExpiry = now + 1.2f;
                        }
                    }
                    _transports[t.Transport] = passengerCount;
                }
            }

            _currentAliveUnits.Clear();
            for (int i = 0; i < view.Entities.Count; i++)
            {
                var e = view.Entities[i];
                if (e == null || !e.IsAlive) continue;
                if (!e.Key.IsValid) continue;
                bool isOwn = e.Owner == humanOwner;
                if (isOwn)
                {
                    // This is called for every own entity on every call, so the audio side is told
                    // the faction repeatedly.
                    _audio.SetInferredOwnFaction(e.Faction);
                }

                if (e.Kind == EntityKind.Unit && isOwn)
                {
                    _currentAliveUnits.Add(e.Key);

                    // On first sighting, the very first own unit of the match stays silent because
                    // the count is then 1. Later new units play UnitReady at most once per 1.5 s.
                    if (!_seenUnits.Contains(e.Key))
                    {
                        _seenUnits.Add(e.Key);
                        if (_seenUnits.Count > 1 && _unitReadyCooldown <= 0.0f)
                        {
                            _audio.PlayCue("UnitReady");
                            _unitReadyCooldown = UnitReadyCooldownSeconds;
                        }
                    }
                    else
                    {
                        // A unit counts as damaged when its health fraction drops below the stored
                        // value. Only units whose DefinitionId equals "Harvester" (ignoring case)
                        // produce a cue here.
                        double prevHp;
                        if (_ownUnitHealth.TryGetValue(e.Key, out prevHp)
                            && e.HealthFraction < prevHp)
                        {
                            if (string.Equals(e.DefinitionId, "Harvester", StringComparison.OrdinalIgnoreCase)
                                && _harvesterAttackCooldown <= 0.0f)
                            {
                                _audio.PlayCue("HarvesterAttacked");
                                _harvesterAttackCooldown = HarvesterAttackCooldownSeconds;
                            }
                        }
                    }
                    // Health is stored for every own unit, new ones included. This gives the next
                    // call a baseline and puts the unit under loss detection.
                    _ownUnitHealth[e.Key] = e.HealthFraction;
                }
                else if (e.Kind == EntityKind.Building)
                {
                    // The capture cue needs an earlier owner record, so a building first seen as
                    // already owned plays nothing. The capture cue has no cooldown.
                    long prevOwner;
                    if (_buildingOwners.TryGetValue(e.Key, out prevOwner))
                    {
                        if (prevOwner != humanOwner && isOwn)
                        {
                            _audio.PlayCue("BuildingCaptured");
                        }
                    }
                    _buildingOwners[e.Key] = e.Owner;

                    if (isOwn)
                    {
                        // A drop in health on any own building plays BaseAttacked, at most once
                        // every 12 s across all buildings.
                        double prevHp;
                        if (_ownBuildingHealth.TryGetValue(e.Key, out prevHp)
                            && e.HealthFraction < prevHp)
                        {
                            if (_baseAttackCooldown <= 0.0f)
                            {
                                _audio.PlayCue("BaseAttacked");
                                _baseAttackCooldown = BaseAttackCooldownSeconds;
                            }
                        }
                        _ownBuildingHealth[e.Key] = e.HealthFraction;

                        // BuildDone needs a stored "not built" value first, so a building first
                        // seen as already built stays silent.
                        bool prevBuilt;
                        if (_buildingBuiltState.TryGetValue(e.Key, out prevBuilt))
                        {
                            if (!prevBuilt && e.IsBuilt)
                            {
                                _audio.PlayCue("BuildDone");
                            }
                        }
                        _buildingBuiltState[e.Key] = e.IsBuilt;
                    }
                }
            }

            // Units in _ownUnitHealth that are not alive and own in this call are dropped. Each
            // one either uses up one unit of boarding allowance or plays UnitLost, at most once
            // per 2.5 s. Example: 4 units gone with an allowance of 1 gives one absorbed and one
            // cue, while the other two are muted by the cooldown.
            _lostUnitsScratch.Clear();
            foreach (var kv in _ownUnitHealth)
            {
                if (!_currentAliveUnits.Contains(kv.Key))
                {
                    _lostUnitsScratch.Add(kv.Key);
                }
            }
            for (int i = 0; i < _lostUnitsScratch.Count; i++)
            {
                var key = _lostUnitsScratch[i];
                _ownUnitHealth.Remove(key);

                if (_boardedAllowance > 0)
                {
                    _boardedAllowance--;
                }
                else if (_unitLostCooldown <= 0.0f)
                {
                    _audio.PlayCue("UnitLost");
                    _unitLostCooldown = UnitLostCooldownSeconds;
                }
            }

            // Without a provider, the energy and superweapon checks are skipped and their flags
            // keep their old values.
            if (stateProvider != null)
            {
                double produced = stateProvider.EnergyProduced;
                double consumed = stateProvider.EnergyConsumed;
                // Low power needs consumption above zero and production below it. Produced 80 with
                // consumed 100 counts as low; 0 and 0 does not.
                bool isLow = consumed > 0.0 && produced < consumed;
                // If the 20 s cooldown blocks the cue, _wasLowPower still becomes true, so that
                // whole low-power episode stays silent.
                if (isLow && !_wasLowPower && _lowPowerCooldown <= 0.0f)
                {
                    _audio.PlayCue("LowPower");
                    _lowPowerCooldown = LowPowerCooldownSeconds;
                }
                _wasLowPower = isLow;

                string fastest;
                // Plays once per change from not ready to ready. The name "nuke" (any case)
                // selects NuclearWarning; any other name, null included, selects OrbitalReady.
                if (stateProvider.TryGetSuperweaponReady(out fastest))
                {
                    if (!_superweaponWasReady)
                    {
                        string cueId;
                        if (string.Equals(fastest, "nuke", StringComparison.OrdinalIgnoreCase))
                        {
                            cueId = "NuclearWarning";
                        }
                        else
                        {
                            cueId = "OrbitalReady";
                        }
                        _audio.PlayCue(cueId);
                        _superweaponWasReady = true;
                    }
                }
                else
                {
                    _superweaponWasReady = false;
                }
            }
        }

        /// <summary>
        /// Throttled to one cue per 3 s. The cooldown only counts down through TickCooldowns, which
        /// Present calls.
        /// </summary>
        public void NotifyLowFundsRefusal()
        {
            if (_lowFundsCooldown <= 0.0f)
            {
                _audio.PlayCue("LowFunds");
                _lowFundsCooldown = LowFundsCooldownSeconds;
            }
        }

        /// <summary>
        /// The airdrop and match-outcome cues have no cooldown, so every call plays one.
        /// </summary>
        public void NotifyAirdropInbound()
        {
            _audio.PlayCue("AirdropInbound");
        }

        public void NotifyMatchOutcome(bool won)
        {
            if (won)
            {
                _audio.PlayCue("YouWin");
            }
            else
            {
                _audio.PlayCue("GameOver");
            }
        }
    }
}
