/*
 * Exercises the hazard rules: ion storms, both through a full local host and directly, tanks
 * crushing infantry, chained blue crystal blasts, and blue crystal toxicity and harvest value.
 * Most tests use the nested Match. It wires HazardRules to a running MatchAuthority and
 * CombatRules, backs the ore callbacks with a set of cell indices, and records move requests
 * instead of carrying them out. A test therefore applies those moves itself with MoveTo before the
 * next tick. Every tick method is called with times the test chooses, not a real clock.
 */
using System.Collections.Generic;
using System.Linq;
using QuariRen.Core;
using QuariRen.Hosting;
using Xunit;

namespace QuariRen.Tests
{
    public class HazardTests
    {
        /// <summary>
        /// Every target is visible and no attacker is given an operation, so in these tests damage
        /// comes from the hazard rules and not from ordinary attacks.
        /// </summary>
        sealed class Policy : ICombatPolicy
        {
            public bool IsVisible(int team, EntityState target) => true;
            public bool TryGetOperation(EntityState attacker, out CombatOperation operation) { operation = default; return false; }
            public void OnDestroyed(EntityState destroyed, EntityKey attacker) { }
        }

        // One running match with a human (team 1) and an AI (team 2), its combat rules and hazard
        // rules over the given blue crystal cells, each holding ore until a blast removes it.
        sealed class Match
        {
            public readonly Clock Clock = new Clock();
            public readonly MatchAuthority Authority;
            public readonly CombatRules Combat;
            public readonly HazardRules Hazards;
            /// <summary>
            /// Cells still holding ore, as z * width + x indices. The remove callback deletes from
            /// this set, which the blast test reads back.
            /// </summary>
            public readonly HashSet<int> Ore = new HashSet<int>();
            /// <summary>
            /// Each RequestMove in call order; nothing moves until a test applies it with MoveTo.
            /// </summary>
            public readonly List<(EntityKey Key, WorldPosition To)> Moves = new List<(EntityKey, WorldPosition)>();

            public Match(bool storms, params int[] blueCells)
            {
                Authority = new MatchAuthority(Clock, new[] { new RosterEntry(1, 1, ActorNamespace.Human), new RosterEntry(2, 2, ActorNamespace.Ai) },
                    MatchKind.Normal, "3", "1.1.0");
                Assert.True(Authority.Start());
                Combat = new CombatRules(Authority, new Policy());
                Ore.UnionWith(blueCells);
                int width = Authority.State.GridWidth;
                // The width is read once from the authority's grid, so the indices the callbacks
                // build match the blueCells the caller computed.
                Hazards = new HazardRules(Authority, Combat, (x, z) => Ore.Contains(z * width + x), (x, z) => Ore.Remove(z * width + x),
                    blueCells, new HazardRulesOptions(storms, false, 12345));
                // Owner 2 counts as AI, and every unit counts as idle, so any AI unit under a
                // storm may be sent away.
                Hazards.IsAiOwner = owner => owner == 2;
                Hazards.IsIdle = key => true;
                Hazards.RequestMove = (key, to) => Moves.Add((key, to));
                Hazards.Start(0);
            }

            public EntityKey Add(string unit, long owner, double x, double z)
            {
                QuariRen.Definitions.UnitDefinitions.TryGet(unit, out var def);
                // Units start at their definition's full hit points. The tests rely on the values
                // this yields: 450 for MediumTank, 50 for Minigunner and 160 for Humvee.
                Assert.True(Authority.TryAddEntity(EntityKind.Unit, unit, owner, new WorldPosition(x, 0, z), def.Hp, def.Hp, 0, out EntityKey key));
                return key;
            }

            public void MoveTo(EntityKey key, double x, double z)
            {
                Authority.State.TryGetEntity(key, out var e);
                // Teleports the unit and keeps its owner and hit points. This is how a requested
                // move or a tank's drive is simulated.
                Assert.True(Authority.TryUpdateEntity(key, e.Owner, new WorldPosition(x, 0, z), 0, e.HitPoints, 0));
            }

            /// <summary>
            /// A removed entity reads as 0, the same as one at zero health.
            /// </summary>
            public double Hp(EntityKey key) => Authority.State.TryGetEntity(key, out var e) ? e.HitPoints : 0;
        }

        [Fact]
        public void IonStormSwitchedOnInTheLobbyComesAndGoesInThePlayersView()
        {
            // Runs a fresh host in 0.2-second steps until a view shows an active storm. It returns
            // that server time, or -1 if none appears before until.
            double StormStart(bool? ionStorms, double until, out LocalMatchHost host)
            {
                // Both runs use the same map and seed 7, so the lobby switch is the only
                // difference between them.
                host = LocalMatchHost.Create(MapGenerator.Generate("temperate", 7u), QuariRen.Bootstrap.MatchFactory.Roster(), MatchKind.Normal, new LocalMatchOptions(seed: 7, ionStorms: ionStorms));
                Assert.True(host.Start());
                while (host.ServerTime < until)
                {
                    host.Advance(0.2);
                    if (host.CreateView()?.Storm?.Active == true) return host.ServerTime;
                }
                return -1;
            }

            double startedAt = StormStart(true, 600, out var stormy);
            // A storm never starts in the first 180 seconds of the match.
            Assert.True(startedAt >= 180);
            // With storms off, the same seeded match shows none up to a second past the moment the
            // stormy one started.
            Assert.Equal(-1, StormStart(false, startedAt + 1, out _));
            var storm = stormy.CreateView().Storm;
            // A storm lasts 60 seconds, compared to six decimal places.
            Assert.Equal(storm.StartedAt + 60, storm.EndsAt, 6);
            while (stormy.ServerTime < storm.EndsAt + 1) stormy.Advance(0.2);
            Assert.False(stormy.CreateView().Storm.Active);
            Assert.Equal(0, stormy.GetDiagnostics().HostFaults);
        }

        [Fact]
        public void StormStrikesWhatStandsUnderItSendsIdleAiUnitsOutDriftsAndEnds()
        {
            var match = new Match(true);
            // An AI tank with a human one beside it at the middle of every 128-unit square of the
            // map: no point is more than 91 from a pair, so wherever the storm starts some stand under it.
            var pairs = new List<(EntityKey Ai, EntityKey Human)>();
            // 6 × 6 = 36 pairs at x and z = 64, 192, …, 704, each human tank one unit to the side
            // of its AI partner.
            for (int x = 64; x < 768; x += 128)
                for (int z = 64; z < 768; z += 128)
                    pairs.Add((match.Add("MediumTank", 2, x, z), match.Add("MediumTank", 1, x + 1, z)));
            double now = 0;
            bool edge = false;
            while (!edge && now < 3600) edge = match.Hazards.StormTick(now += 1);
            Assert.True(match.Hazards.StormActive);

            // One tank under the storm is struck; the AI tanks under it are sent out, no human one.
            var struck = pairs.Where(p => match.Hp(p.Ai) < 450 || match.Hp(p.Human) < 450).ToList();
            var sent = new HashSet<EntityKey>(match.Moves.Select(m => m.Key));
            Assert.Single(struck);
            Assert.Contains(struck[0].Ai, sent);
            // Every unit sent away is an AI tank; human tanks under the storm are never moved.
            Assert.All(sent, key => Assert.Contains(pairs, p => p.Ai.Equals(key)));

            // Where they are sent lies past the storm's edge: the next tick sends none of them again.
            var drifted = new HashSet<EntityKey>();
            // The first tick after the start, when the moves just applied must already have
            // cleared the first group.
            double next = now + 1;
            var snapshot = match.Hazards.SnapshotStorm();
            Assert.True(snapshot.Active);
            // Each pass applies the pending moves, clears them, then ticks. The loop ends on the
            // next edge, the storm's end, which must come before EndsAt.
            do
            {
                Assert.True(now < snapshot.EndsAt);
                foreach (var move in match.Moves) match.MoveTo(move.Key, move.To.X, move.To.Z);
                match.Moves.Clear();
                edge = match.Hazards.StormTick(now += 1);
                // Only that first tick is checked for re-sending; later ticks may send the same
                // units again as the storm drifts.
                if (now == next) Assert.DoesNotContain(match.Moves, m => sent.Contains(m.Key));
                drifted.UnionWith(match.Moves.Select(m => m.Key));
            } while (!edge);
            // The storm drifts onto tanks it first missed, then ends.
            Assert.Contains(drifted, key => !sent.Contains(key));
            Assert.False(match.Hazards.StormActive);
            Assert.False(match.Hazards.SnapshotStorm().Active);
        }

        [Fact]
        public void CrusherKillsCrushableEnemiesItDrivesOverButNotTanksFriendsOrWhileStill()
        {
            // The tank starts at (100, 100) with the enemy soldier 10 units ahead. A friendly
            // soldier and an enemy tank lie further along, and a waiting enemy soldier is about
            // 1.4 units from the start.
            var match = new Match(false);
            var tank = match.Add("HeavyTank", 1, 100, 100);
            var soldier = match.Add("Minigunner", 2, 110, 100);
            var friend = match.Add("Minigunner", 1, 111, 101);
            var enemyTank = match.Add("MediumTank", 2, 121, 100);
            var waiting = match.Add("Minigunner", 2, 101, 101);

            // A tick with the tank standing still crushes no one, not even the soldier right
            // beside it.
            match.Hazards.CrushTick();
            Assert.True(match.Hp(waiting) > 0);
            match.MoveTo(tank, 110, 100);
            // Driving onto the soldier's spot crushes exactly one unit.
            Assert.Equal(1, match.Hazards.CrushTick());
            match.MoveTo(tank, 120, 100);
            // Driving on to (120, 100) passes the friendly soldier and reaches the enemy tank, and
            // neither is harmed.
            match.Hazards.CrushTick();

            Assert.Equal(0, match.Hp(soldier));
            Assert.True(match.Hp(friend) > 0);
            Assert.Equal(450, match.Hp(enemyTank));
            Assert.True(match.Hp(waiting) > 0);
        }

        [Fact]
        public void BlueCrystalBlastHarmsItsRadiusRemovesTheCrystalAndChains()
        {
            // With the grid 96 cells wide, these are cells (20, 20) and (21, 20), side by side,
            // and (164, 164) is the impact point the test places in the first of them.
            int width = 96;
            int first = 20 * width + 20, second = 20 * width + 21;
            var match = new Match(false, first, second);
            var near = match.Add("Minigunner", 1, 166, 164);
            var far = match.Add("Minigunner", 1, 300, 300);

            // Bullets set off nothing. A Cannon impact at the same spot triggers one crystal cell.
            Assert.Equal(0, match.Hazards.OnExplosiveImpact(new WorldPosition(164, 0, 164), "Bullets", 0, 1));
            Assert.Equal(1, match.Hazards.OnExplosiveImpact(new WorldPosition(164, 0, 164), "Cannon", 0, 1));
            // The blast is applied on BlastTick, not at impact. It removes the first cell's ore
            // and hurts the soldier 2 units away but not the one at (300, 300).
            Assert.Equal(1, match.Hazards.BlastTick(1));

            Assert.DoesNotContain(first, match.Ore);
            Assert.True(match.Hp(near) < 50);
            Assert.Equal(50, match.Hp(far));
            // The neighbouring cell has not gone off at 1.1 but does at 1.25, so the chain waits
            // more than 0.1 and at most 0.25 seconds.
            Assert.Equal(0, match.Hazards.BlastTick(1.1));
            Assert.Contains(second, match.Ore);
            Assert.Equal(1, match.Hazards.BlastTick(1.25));
            Assert.Empty(match.Ore);
        }

        [Fact]
        public void BlueCrystalPoisonsInfantryOnItAndPaysMoreToHarvest()
        {
            int cell = 20 * 96 + 20;
            var match = new Match(false, cell);
            var soldier = match.Add("Minigunner", 1, 164, 164);
            var buggy = match.Add("Humvee", 1, 165, 165);
            var beside = match.Add("Minigunner", 1, 180, 164);

            // Given 0.5 seconds, the soldier on the crystal loses ToxinPerSecond × 0.5. The count
            // of 1 shows that the Humvee on the same cell and the soldier 16 units away are left
            // at full health.
            Assert.Equal(1, match.Hazards.ToxicityTick(0.5, 1));
            Assert.Equal(50 - HazardConfig.ToxinPerSecond * 0.5, match.Hp(soldier), 6);
            Assert.Equal(160, match.Hp(buggy));
            Assert.Equal(50, match.Hp(beside));
            // Harvesting the blue cell pays BlueValueMultiplier; a cell two to the side pays 1.0.
            Assert.Equal(HazardConfig.BlueValueMultiplier, match.Hazards.CellValueMultiplier(20, 20));
            Assert.Equal(1.0, match.Hazards.CellValueMultiplier(22, 20));

            // Once the ore callback reports the cell empty it stops poisoning, so toxicity follows
            // the callback rather than the cell list given at construction.
            match.Ore.Clear();
            Assert.Equal(0, match.Hazards.ToxicityTick(0.5, 2));
        }
    }
}
