/*
 * Keeps each player's credits, storage and energy, plus the map's resource cells, for one match.
 * It is bound to a MatchAuthority, an OccupancyGrid and BuildingRules that must share one stamp.
 * Construction seeds players from the roster and resource cells from the blueprint. Building
 * purchases hold credits through reservation tokens that are later committed, cancelled or rolled
 * back. EconomyTick recomputes energy and storage from built buildings, grows and spreads resource
 * cells with a seeded generator, and pays AI and building income. One owner can be put on free
 * credits, which pins their balance to storage, and an identity change on the authority wipes all
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    public sealed class EconomyRules : IBuildingBudget
    {
        /// <summary>
        /// Per-player mutable state. ReservedCredits is the sum of open reservations; HasCredits
        /// and TryReserve hold it back, but it only comes out of Credits on commit.
        /// </summary>
        private sealed class TrackedPlayerEconomy
        {
            public long Owner { get; }
            public int Team { get; }
            public bool IsAi { get; }
            public bool Participating { get; }
            public double Credits { get; set; }
            public double MaxStorage { get; set; }
            public double EnergyProduced { get; set; }
            public double EnergyConsumed { get; set; }
            public double ReservedCredits { get; set; }

            public TrackedPlayerEconomy(long owner, int team, bool isAi, bool participating, double credits, double maxStorage)
            {
                Owner = owner; Team = team; IsAi = isAi; Participating = participating;
                Credits = credits; MaxStorage = maxStorage;
                EnergyProduced = 0.0; EnergyConsumed = 0.0; ReservedCredits = 0.0;
            }
        }

        /// <summary>
        /// A resource cell's remaining and maximum amount, stored under its cell key.
        /// </summary>
        private sealed class TrackedResourceCell
        {
            public int CellX { get; }
            public int CellZ { get; }
            public double Amount { get; set; }
            public double MaxAmount { get; }

            public TrackedResourceCell(int cellX, int cellZ, double amount, double maxAmount)
            {
                CellX = cellX; CellZ = cellZ; Amount = amount; MaxAmount = maxAmount;
            }
        }

        /// <summary>
        /// A handle for one reservation. It stays active until committed or cancelled, and a
        /// committed token can be rolled back once to refund its amount. Dispose cancels only a
        /// still-open token, so a using block releases an uncommitted reservation.
        /// </summary>
        private sealed class BuildingReservationToken : IBuildingReservation, IDisposable
        {
            private readonly EconomyRules _economy;
            
            public MatchStamp Stamp { get; }
            public long Owner { get; }
            public double Amount { get; }
            public bool IsActive { get; private set; }
            public bool IsCommitted { get; private set; }

            public BuildingReservationToken(EconomyRules economy, MatchStamp stamp, long owner, double amount)
            {
                _economy = economy;
                Stamp = stamp;
                Owner = owner;
                Amount = amount;
                IsActive = true;
                IsCommitted = false;
            }

            /// <summary>
            /// If the economy refuses because it is invalid or the token is no longer registered,
            /// the token stays active, and a later Cancel or Dispose finds nothing to release.
            /// </summary>
            public bool TryCommit()
            {
                if (!IsActive || IsCommitted)
                    return false;
                if (!_economy.InternalCommit(this))
                    return false;
                IsCommitted = true;
                IsActive = false;
                return true;
            }

            public void Cancel()
            {
                if (!IsActive)
                    return;
                IsActive = false;
                _economy.InternalCancel(this);
            }

            /// <summary>
            /// The refund leaves IsActive false, so a rolled-back token cannot be committed again.
            /// </summary>
            public void Rollback()
            {
                if (!IsCommitted)
                    return;
                IsCommitted = false;
                _economy.InternalRollback(this);
            }

            public void Dispose()
            {
                if (IsActive && !IsCommitted)
                    Cancel();
            }
        }

        /// <summary>
        /// A 32-bit xorshift generator with shifts 13, 17 and 5; the same seed always gives the
        /// same sequence.
        /// </summary>
        private sealed class DeterministicPrng
        {
            private uint _state;

            public DeterministicPrng(int seed)
            {
                // Zero is replaced because a xorshift state of zero never changes.
                _state = (uint)(seed == 0 ? 1831565813 : seed);
            }

            public double NextDouble()
            {
                _state ^= _state << 13;
                _state ^= _state >> 17;
                _state ^= _state << 5;
                // Keeps the low 31 bits and divides by 2^31, giving a value in [0, 1).
                return (_state & 0x7FFFFFFFu) / 2147483648.0;
            }

            /// <summary>
            /// Scales a sample into [minInclusive, maxExclusive), so Next(1, 5) yields 1 to 4. An
            /// empty or reversed range returns minInclusive without drawing.
            /// </summary>
            public int Next(int minInclusive, int maxExclusive)
            {
                if (minInclusive >= maxExclusive)
                    return minInclusive;
                double sample = NextDouble();
                return minInclusive + (int)(sample * (maxExclusive - minInclusive));
            }
        }

        private readonly Dictionary<long, TrackedPlayerEconomy> _players = new Dictionary<long, TrackedPlayerEconomy>();
        /// <summary>
        /// Keyed by GetCellKey, so each cell holds at most one entry.
        /// </summary>
        private readonly Dictionary<int, TrackedResourceCell> _resourceCells = new Dictionary<int, TrackedResourceCell>();
        /// <summary>
        /// Open reservations. Invalidate clears this set, which makes later commits fail and
        /// cancels do nothing.
        /// </summary>
        private readonly HashSet<BuildingReservationToken> _activeReservations = new HashSet<BuildingReservationToken>();
        private readonly MatchStamp _initialStamp;
        private readonly MatchAuthority _authority;
        private readonly OccupancyGrid _occupancy;
        private readonly BuildingRules _buildingRules;
        private readonly EconomyRulesOptions _options;
        private readonly DeterministicPrng _prng;
        private bool _isValid = true;
        /// <summary>
        /// Set for the duration of EconomyTick; while it is set, reservations, sandbox changes and
        /// nested ticks are refused and invalidation is ignored.
        /// </summary>
        private bool _isExecutingMutation;

        /// <summary>
        /// Once the sandbox policy has been set, these two replace the FreeCredits option in
        /// IsFree.
        /// </summary>
        private bool _freeCreditsOverridden = false;
        private bool _freeCreditsEnabled = false;

        public MatchStamp Stamp => _initialStamp;
        public MatchAuthority Authority => _authority;
        public OccupancyGrid Occupancy => _occupancy;
        public BuildingRules Buildings => _buildingRules;
        public EconomyRulesOptions Options => _options;
        public int ResourceCellCount => _resourceCells.Count;
        public int ActiveReservationCount => _activeReservations.Count;

        public bool HasFreeCredits(long owner) => IsValid && IsFree(owner);

        /// <summary>
        /// Turns false once any linked component is invalid, any stamp differs from the
        /// construction stamp, or the match ends.
        /// </summary>
        public bool IsValid => _isValid && _occupancy.IsValid && _buildingRules.IsValid &&
                               _authority.State.Stamp.Equals(_initialStamp) && _occupancy.Stamp.Equals(_initialStamp) &&
                               _buildingRules.Stamp.Equals(_initialStamp) && _authority.State.Phase != MatchPhase.Ended;

        /// <summary>
        /// Throws unless the grid and building rules carry the authority's current stamp. When no
        /// seed is given, the generator is seeded by hashing the stamp.
        /// </summary>
        public EconomyRules(MatchAuthority authority, OccupancyGrid occupancy, BuildingRules buildingRules, EconomyRulesOptions options = null)
        {
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));
            _occupancy = occupancy ?? throw new ArgumentNullException(nameof(occupancy));
            _buildingRules = buildingRules ?? throw new ArgumentNullException(nameof(buildingRules));
            _options = options ?? EconomyRulesOptions.Default;

            if (!authority.State.Stamp.Equals(_occupancy.Stamp))
                throw new ArgumentException("OccupancyGrid stamp must match MatchAuthority stamp.", nameof(occupancy));
            if (!authority.State.Stamp.Equals(_buildingRules.Stamp))
                throw new ArgumentException("BuildingRules stamp must match MatchAuthority stamp.", nameof(buildingRules));

            _initialStamp = authority.State.Stamp;

            int activeSeed = _options.Seed ?? StableSeed(_initialStamp);
            _prng = new DeterministicPrng(activeSeed);

            var roster = authority.State.SnapshotRoster();
            for (int i = 0; i < roster.Count; i++)
            {
                var entry = roster[i];
                double initialCredits = _options.StartingCredits;
                double initialMaxStorage = _options.StartingMaxStorage;
                
                // The free-credits owner starts at full storage instead of the starting credits.
                if (_options.FreeCredits && _options.FreeCreditsOwner == entry.Owner)
                {
                    initialCredits = initialMaxStorage;
                }
                
                var trackedEconomy = new TrackedPlayerEconomy(
                    entry.Owner, entry.Team, entry.Namespace == ActorNamespace.Ai,
                    entry.Participating, initialCredits, initialMaxStorage);
                
                _players.Add(entry.Owner, trackedEconomy);
            }

            var fields = occupancy.Blueprint.ResourceFields;
            for (int i = 0; i < fields.Count; i++)
            {
                var f = fields[i];
                int key = GetCellKey(f.CellX, f.CellZ);
                // When several fields share a cell, the first one is kept, and at most 8192 cells
                // are tracked.
                if (!_resourceCells.ContainsKey(key) && _resourceCells.Count < 8192)
                {
                    _resourceCells.Add(key, new TrackedResourceCell(f.CellX, f.CellZ, f.Amount, f.MaxAmount));
                }
            }

            authority.IdentityInvalidated += OnIdentityInvalidated;
        }

        private void OnIdentityInvalidated() => Invalidate();

        /// <summary>
        /// Ignored while EconomyTick is running, so an identity change raised during a tick leaves
        /// the tables in place.
        /// </summary>
        public void Invalidate()
        {
            if (_isExecutingMutation)
                return;
            _isValid = false;
            _freeCreditsOverridden = false;
            _freeCreditsEnabled = false;
            _players.Clear();
            _resourceCells.Clear();
            _activeReservations.Clear();
        }

        /// <summary>
        /// Only the configured free-credits owner, if tracked, human and participating, may change
        /// the policy, and only in a sandbox match with the current stamp.
        /// </summary>
        public bool CanSetSandboxPolicy(MatchStamp expected, long owner)
        {
            if (_isExecutingMutation || !IsValid || !expected.Equals(_initialStamp) || !_authority.IsCurrent(expected) ||
                _authority.State.Kind != MatchKind.Sandbox)
                return false;
            
            if (_options.FreeCreditsOwner == null || _options.FreeCreditsOwner.Value != owner)
                return false;

            if (!_players.ContainsKey(owner))
                return false;

            if (!_authority.State.TryGetPlayer(owner, out RosterEntry entry) ||
                entry.Namespace != ActorNamespace.Human)
                return false;

            return entry.Participating;
        }

        public bool TrySetSandboxPolicy(MatchStamp expected, long owner, bool freeCredits)
        {
            if (!CanSetSandboxPolicy(expected, owner))
                return false;

            // IsFree still reflects the old policy at this point. Turning free credits off keeps
            // the full balance the player was shown, and turning them on fills it to storage.
            if (_players.TryGetValue(owner, out var tracked))
            {
                if (freeCredits)
                    tracked.Credits = tracked.MaxStorage;
                else
                {
                    double currentCredits = IsFree(owner) ? tracked.MaxStorage : tracked.Credits;
                    tracked.Credits = Math.Min(tracked.MaxStorage, currentCredits);
                }
            }

            _freeCreditsOverridden = true;
            _freeCreditsEnabled = freeCredits;
            return true;
        }

        /// <summary>
        /// A row-major cell index: with GridWidth 128, cell (5, 3) becomes 3 × 128 + 5 = 389.
        /// </summary>
        private int GetCellKey(int cellX, int cellZ) => (cellZ * _occupancy.GridWidth) + cellX;

        /// <summary>
        /// Because the comparison is with the nullable FreeCreditsOwner, no owner is free when that
        /// option is unset.
        /// </summary>
        private bool IsFree(long owner)
        {
            if (_freeCreditsOverridden)
                return _freeCreditsEnabled && _options.FreeCreditsOwner == owner;
            return _options.FreeCredits && _options.FreeCreditsOwner == owner;
        }

        /// <summary>
        /// FNV-1a over the match uid's UTF-16 characters, followed by the epoch and the generation,
        /// so the same stamp always yields the same seed. A null uid hashes as empty.
        /// </summary>
        private static int StableSeed(MatchStamp stamp)
        {
            unchecked
            {
                uint hash = 2166136261u;
                string uid = stamp.MatchUid ?? string.Empty;
                for (int i = 0; i < uid.Length; i++)
                {
                    char c = uid[i];
                    hash = hash ^ c;
                    hash = hash * 16777619u;
                }
                hash = hash ^ (uint)stamp.Epoch;
                hash = hash * 16777619u;
                hash = hash ^ (uint)stamp.Generation;
                hash = hash * 16777619u;
                return (int)hash;
            }
        }

        /// <summary>
        /// Available credits are the balance, or full storage for a free owner, minus reservations,
        /// with a 1e-9 tolerance: 500 credits with 300 reserved covers exactly 200.
        /// </summary>
        public bool HasCredits(long owner, double amount)
        {
            if (!IsValid || !CoreLimits.Finite(amount) || amount < 0.0)
                return false;
            if (!_players.TryGetValue(owner, out var p))
                return false;
            double currentCredits = IsFree(owner) ? p.MaxStorage : p.Credits;
            return currentCredits - p.ReservedCredits >= amount - 1e-9;
        }

        /// <summary>
        /// Holds the amount against the owner without lowering Credits. It requires a running
        /// match, the construction stamp and fewer than 256 open reservations.
        /// </summary>
        public bool TryReserve(MatchStamp stamp, long owner, double amount, out IBuildingReservation reservation)
        {
            reservation = null;
            if (_isExecutingMutation || !IsValid || _authority.State.Phase != MatchPhase.Running)
                return false;

            if (!stamp.Equals(_initialStamp) || !CoreLimits.Finite(amount) || amount < 0.0)
                return false;

            if (_activeReservations.Count >= 256)
                return false;

            if (!_players.TryGetValue(owner, out var p))
                return false;

            double currentCredits = IsFree(owner) ? p.MaxStorage : p.Credits;
            if (currentCredits - p.ReservedCredits < amount - 1e-9)
                return false;

            p.ReservedCredits += amount;
            var token = new BuildingReservationToken(this, stamp, owner, amount);
            _activeReservations.Add(token);
            reservation = token;
            return true;
        }

        /// <summary>
        /// Removing the token first makes a second commit fail. The hold is released and the amount
        /// deducted, floored at zero, while a free owner is reset to full storage.
        /// </summary>
        private bool InternalCommit(BuildingReservationToken token)
        {
            if (!IsValid || !_activeReservations.Remove(token))
                return false;

            if (!_players.TryGetValue(token.Owner, out var p))
                return false;

            p.ReservedCredits = Math.Max(0.0, p.ReservedCredits - token.Amount);
            p.Credits = IsFree(token.Owner) ? p.MaxStorage : Math.Max(0.0, p.Credits - token.Amount);
            return true;
        }

        /// <summary>
        /// Releases only the held amount, since TryReserve never lowered Credits.
        /// </summary>
        private void InternalCancel(BuildingReservationToken token)
        {
            if (_activeReservations.Remove(token) && _players.TryGetValue(token.Owner, out var p))
            {
                p.ReservedCredits = Math.Max(0.0, p.ReservedCredits - token.Amount);
            }
        }

        /// <summary>
        /// Refunds the committed amount, capped at current storage; a free owner is reset to full.
        /// </summary>
        private void InternalRollback(BuildingReservationToken token)
        {
            if (_players.TryGetValue(token.Owner, out var p))
            {
                p.Credits = IsFree(token.Owner) ? p.MaxStorage : Math.Min(p.MaxStorage, p.Credits + token.Amount);
            }
        }

        /// <summary>
        /// These getters do not check IsValid. After Invalidate the player table is empty, so they
        /// return their fallbacks.
        /// </summary>
        public double GetCredits(long owner)
        {
            if (!_players.TryGetValue(owner, out var p))
                return 0.0;
            if (IsFree(owner))
                return p.MaxStorage;
            return p.Credits;
        }

        public double GetMaxStorage(long owner)
        {
            if (!_players.TryGetValue(owner, out var p))
                return 0.0;
            return p.MaxStorage;
        }

        public double GetEnergyProduced(long owner)
        {
            if (!_players.TryGetValue(owner, out var p))
                return 0.0;
            return p.EnergyProduced;
        }

        public double GetEnergyConsumed(long owner)
        {
            if (!_players.TryGetValue(owner, out var p))
                return 0.0;
            return p.EnergyConsumed;
        }

        /// <summary>
        /// When under-powered, the ratio is returned: 60 produced for 100 consumed gives 0.6. With
        /// no consumption the multiplier is 1.
        /// </summary>
        public double GetEnergyMultiplier(long owner)
        {
            if (!_players.TryGetValue(owner, out var p))
                return 1.0;
            if (p.EnergyConsumed <= 0.0)
                return 1.0;
            if (p.EnergyProduced >= p.EnergyConsumed)
                return 1.0;
            return p.EnergyProduced / p.EnergyConsumed;
        }

        /// <summary>
        /// Only positive finite amounts are added, capped at storage; a free owner is simply kept
        /// full.
        /// </summary>
        public void AddCredits(long owner, double amount)
        {
            if (!IsValid || !CoreLimits.Finite(amount) || amount <= 0.0)
                return;
            if (!_players.TryGetValue(owner, out var p))
                return;
            p.Credits = IsFree(owner) ? p.MaxStorage : Math.Min(p.MaxStorage, p.Credits + amount);
        }

        /// <summary>
        /// A free owner succeeds whenever the amount fits within storage, and stays full. Others
        /// need the balance, within 1e-9, and never go below zero.
        /// </summary>
        public bool RemoveCredits(long owner, double amount)
        {
            if (!IsValid || !CoreLimits.Finite(amount) || amount < 0.0)
                return false;
            if (!_players.TryGetValue(owner, out var p))
                return false;
            if (IsFree(owner))
            {
                if (p.MaxStorage < amount - 1e-9)
                    return false;
                p.Credits = p.MaxStorage;
                return true;
            }
            else
            {
                if (p.Credits < amount - 1e-9)
                    return false;
                p.Credits = Math.Max(0.0, p.Credits - amount);
                return true;
            }
        }

        public PlayerEconomySnapshot GetSnapshot(long owner)
        {
            if (!_players.TryGetValue(owner, out var p))
                return null;
            return new PlayerEconomySnapshot(p.Owner, p.Team, IsFree(owner) ? p.MaxStorage : p.Credits,
                p.MaxStorage, p.EnergyProduced, p.EnergyConsumed, _initialStamp);
        }

        /// <summary>
        /// Sorted by owner so the order does not depend on dictionary enumeration.
        /// </summary>
        public ReadOnlyCollection<PlayerEconomySnapshot> SnapshotAll()
        {
            var list = new List<PlayerEconomySnapshot>(_players.Count);
            foreach (var kvp in _players)
            {
                var p = kvp.Value;
                list.Add(new PlayerEconomySnapshot(p.Owner, p.Team, IsFree(p.Owner) ? p.MaxStorage : p.Credits,
                    p.MaxStorage, p.EnergyProduced, p.EnergyConsumed, _initialStamp));
            }
            list.Sort((a, b) => a.Owner.CompareTo(b.Owner));
            return list.AsReadOnly();
        }

        public bool TryGetResource(int cellX, int cellZ, out ResourceCellSnapshot cell)
        {
            cell = default;
            if (!IsValid)
                return false;
            if (_resourceCells.TryGetValue(GetCellKey(cellX, cellZ), out var rc))
            {
                cell = new ResourceCellSnapshot(rc.CellX, rc.CellZ, rc.Amount, rc.MaxAmount);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sorted by row, then by column.
        /// </summary>
        public ReadOnlyCollection<ResourceCellSnapshot> SnapshotResources()
        {
            var list = new List<ResourceCellSnapshot>(_resourceCells.Count);
            foreach (var kvp in _resourceCells)
            {
                var rc = kvp.Value;
                list.Add(new ResourceCellSnapshot(rc.CellX, rc.CellZ, rc.Amount, rc.MaxAmount));
            }
            list.Sort((a, b) => {
                if (a.CellZ == b.CellZ)
                    return a.CellX.CompareTo(b.CellX);
                return a.CellZ.CompareTo(b.CellZ);
            });
            return list.AsReadOnly();
        }

        /// <summary>
        /// Takes at most what remains: with 30 left and 50 requested, it yields 30 and removes the
        /// cell, which spreading may later recreate.
        /// </summary>
        public bool TryHarvest(int cellX, int cellZ, double requested, out double taken)
        {
            taken = 0.0;
            if (!IsValid || !CoreLimits.Finite(requested) || requested <= 0.0)
                return false;
            int key = GetCellKey(cellX, cellZ);
            if (!_resourceCells.TryGetValue(key, out var rc) || rc.Amount <= 0.0)
                return false;
            taken = Math.Min(requested, rc.Amount);
            rc.Amount -= taken;
            if (rc.Amount <= 1e-9)
            {
                _resourceCells.Remove(key);
            }
            return true;
        }

        public bool TryRemoveResourceCell(int cellX, int cellZ)
        {
            if (!IsValid)
                return false;
            return _resourceCells.Remove(GetCellKey(cellX, cellZ));
        }

        /// <summary>
        /// Clears the fx by fz rectangle whose corner is (gridX, gridZ); cells without a resource
        /// are ignored.
        /// </summary>
        public void RemoveResourcesInFootprint(int gridX, int gridZ, int fx, int fz)
        {
            if (!IsValid)
                return;
            for (int z = gridZ; z < gridZ + fz; z++)
            {
                for (int x = gridX; x < gridX + fx; x++)
                {
                    _resourceCells.Remove(GetCellKey(x, z));
                }
            }
        }

        /// <summary>
        /// Returns false without changes unless the match is running and dt is finite and
        /// non-negative; a dt of zero still recomputes energy and storage. Storage is recomputed
        /// before any income, so this tick's credits are capped by current buildings. The finally
        /// block clears the guard even if a step throws.
        /// </summary>
        public bool EconomyTick(double dt)
        {
            if (_isExecutingMutation || !IsValid || _authority.State.Phase != MatchPhase.Running)
                return false;
            
            if (!CoreLimits.Finite(dt) || dt < 0.0)
                return false;

            _isExecutingMutation = true;
            try
            {
                var buildings = _buildingRules.SnapshotBuildings();

                // 1. Calculate per-owner current energy production and consumption
                RecalcEnergy(buildings);

                // 2. Accumulate owner max storage limits
                RecalcStorage(buildings);

                // 3. Regenerate and spread resource field cells
                TiberiumTick(dt);

                // 4. AI economy bonus
                AiBonusTick(dt);

                // 5. Passive income from buildings
                DerrickTick(dt, buildings);
                return true;
            }
            finally
            {
                _isExecutingMutation = false;
            }
        }

        /// <summary>
        /// Only built buildings whose definition resolves for the owner's faction count. Tracked
        /// players without any get zero, and totals for owners not in the table are dropped.
        /// </summary>
        private void RecalcEnergy(ReadOnlyCollection<BuildingSnapshot> buildings)
        {
            var producedMap = new Dictionary<long, double>();
            var consumedMap = new Dictionary<long, double>();

            for (int i = 0; i < buildings.Count; i++)
            {
                var b = buildings[i];
                if (!b.IsBuilt)
                    continue;

                // Use the faction-bound lookup for the owner's buildings
                if (FactionCatalog.TryBuildingFor(_authority.State, b.Owner, b.DefinitionId, out var def))
                {
                    if (!producedMap.ContainsKey(b.Owner))
                        producedMap[b.Owner] = 0.0;
                    if (!consumedMap.ContainsKey(b.Owner))
                        consumedMap[b.Owner] = 0.0;

                    producedMap[b.Owner] += def.EnergyProduction;
                    consumedMap[b.Owner] += def.EnergyConsumption;
                }
            }

            foreach (var kvp in _players)
            {
                var p = kvp.Value;
                producedMap.TryGetValue(p.Owner, out double produced);
                consumedMap.TryGetValue(p.Owner, out double consumed);
                p.EnergyProduced = produced;
                p.EnergyConsumed = consumed;
            }
        }

        /// <summary>
        /// Storage is the starting value plus each built building's contribution. When storage
        /// shrinks, balances above it are cut down, and a free owner is refilled.
        /// </summary>
        private void RecalcStorage(ReadOnlyCollection<BuildingSnapshot> buildings)
        {
            var storageMap = new Dictionary<long, double>();

            for (int i = 0; i < buildings.Count; i++)
            {
                var b = buildings[i];
                if (!b.IsBuilt)
                    continue;

                // Use the faction-bound lookup for the owner's storage
                if (FactionCatalog.TryBuildingFor(_authority.State, b.Owner, b.DefinitionId, out var def))
                {
                    if (!storageMap.ContainsKey(b.Owner))
                        storageMap[b.Owner] = 0.0;

                    storageMap[b.Owner] += def.ProvidesStorage;
                }
            }

            foreach (var kvp in _players)
            {
                var p = kvp.Value;
                storageMap.TryGetValue(p.Owner, out double extraStorage);
                p.MaxStorage = _options.StartingMaxStorage + extraStorage;

                if (IsFree(p.Owner))
                {
                    p.Credits = p.MaxStorage;
                }
                else
                {
                    if (p.Credits > p.MaxStorage)
                    {
                        p.Credits = p.MaxStorage;
                    }
                }
            }
        }

        /// <summary>
        /// Regrows each cell by rate × dt up to its maximum. Each cell at or above the spread
        /// threshold then draws once for the chance, and once more for a direction if it passes.
        /// New cells are collected first because the dictionary cannot change while it is
        /// enumerated.
        /// </summary>
        private void TiberiumTick(double dt)
        {
            ResourceDefinition cfg = _options.ResourceConfig;
            var newlySpread = new List<ResourceCellSnapshot>();

            foreach (var kvp in _resourceCells)
            {
                var rc = kvp.Value;

                // Regen amount per frame
                if (rc.Amount < rc.MaxAmount)
                {
                    rc.Amount = Math.Min(rc.MaxAmount, rc.Amount + cfg.TiberiumRegenRate * dt);
                }

                // Spread logic: mature cells (>= spreadMinAmount) have a chance to spread to a 4-connected free neighbor
                if (rc.Amount >= cfg.TiberiumSpreadMinAmount && _prng.NextDouble() < cfg.TiberiumSpreadChance)
                {
                    int dir = _prng.Next(1, 5); // 1: Right, 2: Left, 3: Down, 4: Up

                    int nextX = rc.CellX;
                    int nextZ = rc.CellZ;

                    if (dir == 1) nextX++;
                    else if (dir == 2) nextX--;
                    else if (dir == 3) nextZ++;
                    else nextZ--;

                    // The target must be in bounds, statically walkable, unoccupied and not
                    // already a resource cell.
                    if (_occupancy.IsInBounds(nextX, nextZ) &&
                        _occupancy.IsStaticWalkable(nextX, nextZ) &&
                        !_occupancy.TryGetOccupant(nextX, nextZ, out _) &&
                        !_resourceCells.ContainsKey(GetCellKey(nextX, nextZ)))
                    {
                        // Spread a new cell with half of the per-cell amount
                        newlySpread.Add(new ResourceCellSnapshot(nextX, nextZ, cfg.TiberiumPerCell * 0.5, cfg.TiberiumPerCell));
                    }
                }
            }

            // Batch add newly spread cells
            for (int i = 0; i < newlySpread.Count && i < 64; i++)
            {
                // At most 64 new cells are added per tick, and the 8192 cap still applies; two
                // sources picking the same target produce one cell.
                var spread = newlySpread[i];
                int key = GetCellKey(spread.CellX, spread.CellZ);
                if (!_resourceCells.ContainsKey(key) && _resourceCells.Count < 8192)
                {
                    _resourceCells.Add(key, new TrackedResourceCell(spread.CellX, spread.CellZ, spread.Amount, spread.MaxAmount));
                }
            }
        }

        /// <summary>
        /// Each participating AI player gets the same amount, taken from the difficulty table when
        /// it has an entry. For example, 10 per second with dt 0.5 and multiplier 1 gives 5
        /// credits, capped at storage.
        /// </summary>
        private void AiBonusTick(double dt)
        {
            double amount = _options.DefaultAiBonusIncome;
            if (GameDefinition.Default.AIBonusIncome != null &&
                GameDefinition.Default.AIBonusIncome.TryGetValue(_options.AiDifficulty, out double found))
            {
                amount = found;
            }

            double finalAmount = amount * dt * _options.IncomeMultiplier;
            if (finalAmount <= 0.0)
                return;

            foreach (var kvp in _players)
            {
                var p = kvp.Value;
                if (p.IsAi && p.Participating)
                {
                    p.Credits = IsFree(p.Owner) ? p.MaxStorage : Math.Min(p.MaxStorage, p.Credits + finalAmount);
                }
            }
        }

        /// <summary>
        /// Pays each owned, built building's NeutralIncome × dt × multiplier through AddCredits: 4
        /// per second over 0.25 seconds adds 1 credit.
        /// </summary>
        private void DerrickTick(double dt, ReadOnlyCollection<BuildingSnapshot> buildings)
        {
            for (int i = 0; i < buildings.Count; i++)
            {
                var b = buildings[i];
                if (b.Owner == 0)
                    continue;
                if (!b.IsBuilt)
                    continue;

                // Unlike the energy and storage lookups, this ignores faction.
                if (!BuildingDefinitions.TryGet(b.DefinitionId, out var def))
                    continue;

                if (def.NeutralIncome.HasValue && def.NeutralIncome.Value > 0)
                {
                    double incomePerTick = def.NeutralIncome.Value * dt * _options.IncomeMultiplier;
                    AddCredits(b.Owner, incomePerTick);
                }
            }
        }
    }
}
