/*
 * Plays whole local matches through LocalMatchHost. Commands go in through its ingress, time
 * advances in 0.1-second steps, and the assertions read the host's own read-outs. The nested Match
 * adds helpers that build on one another: Place finds a legal cell and submits, Build waits for
 * completion, and Produce queues units and returns the new ids. Most tests chain these helpers, so
 * a failure in placing or producing also shows up in the tests that move, attack or win.
 */
using System;
using System.Linq;
using QuariRen.Core;
using QuariRen.Hosting;
using Xunit;

namespace QuariRen.Tests
{
    /// <summary>
    /// A local match through LocalMatchHost as the Bootstrap's MatchFactory joins it: a generated
    /// blueprint, the human 1001 (team 1) against the AI 2001 (team 2), Hosting's stock commander
    /// as the AI factory, advanced frame by frame.
    /// </summary>
    public class LocalMatchTests
    {
        /// <summary>
        /// The owner ids the Bootstrap roster gives the two sides.
        /// </summary>
        const long Human = 1001, Ai = 2001;

        sealed class Match
        {
            public readonly LocalMatchHost Host;

            public Match(MatchKind kind = MatchKind.Normal)
            {
                var roster = QuariRen.Bootstrap.MatchFactory.Roster();
                // Training runs on "easy" and every other kind on "normal", with seed 1234 and the
                // Bootstrap's basic commander as the AI.
                var options = new LocalMatchOptions(0.2, 8192, null, kind == MatchKind.Training ? "easy" : "normal", 1234, null, QuariRen.Bootstrap.BasicCommanderDriver.Create, true, true, null);
                Host = LocalMatchHost.Create(MapGenerator.Generate("temperate", 1234u), roster, kind, options);
                Assert.True(Host.Start());
            }

            /// <summary>
            /// Run(0.1) advances exactly one step, which is what Place uses to let a queued command
            /// take effect.
            /// </summary>
            public void Run(double seconds) { for (double t = 0; t < seconds; t += 0.1) Host.Advance(0.1); }

            public bool RunUntil(Func<bool> done, double seconds)
            {
                // done is checked before each step and once more after the last, so a condition
                // met on the final step still counts. seconds caps the wait.
                for (double t = 0; t < seconds && !done(); t += 0.1) Host.Advance(0.1);
                return done();
            }

            /// <summary>
            /// Submit only asserts Queued. The command is validated and applied during a later
            /// Advance, so a refusal surfaces through TryPollRefusal and not here.
            /// </summary>
            public void Submit(CommandKind kind, CommandPayload payload) => Assert.Equal(CommandStatus.Queued, Host.Ingress.Submit(kind, payload).Status);

            /// <summary>
            /// Null once the entity is gone, which is how destruction is detected.
            /// </summary>
            public EntityState Entity(EntityKey key) => Host.TryGetEntityState(key, out var state) ? state : null;
            public EntityState[] Units(long owner, string type) =>
                Host.GetEntitiesForDiagnostics().Where(e => e.Owner == owner && e.Key.Kind == EntityKind.Unit && e.DefinitionId == type).ToArray();
            public BuildingSnapshot Own(string type) => Host.GetOwnBuildings().FirstOrDefault(b => b.DefinitionId == type);

            /// <summary>Places the building on the first legal cell around the own yard.</summary>
            public void Place(string type)
            {
                var yard = Own("ConstructionYard");
                // Searches square rings of radius 1 to 19 around the yard's cell and places on the
                // first legal cell found. Inner cells are rechecked on each ring, but only the
                // first success matters.
                for (int r = 1; r < 20; r++)
                    for (int dx = -r; dx <= r; dx++)
                        for (int dz = -r; dz <= r; dz++)
                            if (Host.CanPlaceBuilding(type, yard.GridX + dx, yard.GridZ + dz, out _))
                            {
                                Submit(CommandKind.PlaceBuilding, CommandPayload.Placement(type, yard.GridX + dx, yard.GridZ + dz));
                                Run(0.1);
                                return;
                            }
                // Thrown when no legal cell exists within radius 19.
                throw new InvalidOperationException("no cell for " + type);
            }

            public BuildingSnapshot Build(string type)
            {
                Place(type);
                // Waits up to 60 seconds for construction.
                Assert.True(RunUntil(() => Own(type).IsBuilt, 60));
                return Own(type);
            }

            /// <summary>Queues the units at the producer and returns their ids once all came out.</summary>
            public long[] Produce(BuildingSnapshot producer, string type, int count)
            {
                // Ids taken beforehand let Except pick out exactly the new units.
                var before = Units(Human, type).Select(u => u.Key.Id).ToArray();
                for (int i = 0; i < count; i++) Submit(CommandKind.ProduceUnit, CommandPayload.Production(producer.Key, type));
                // Allows 30 seconds per unit.
                Assert.True(RunUntil(() => Units(Human, type).Length == before.Length + count, 30 * count));
                return Units(Human, type).Select(u => u.Key.Id).Except(before).ToArray();
            }
        }

        [Fact]
        public void PlacedBuildingIsBuiltOverTime()
        {
            var match = new Match();
            double credits = match.Host.GetEconomy().Credits;
            match.Place("Barracks");
            Assert.False(match.Own("Barracks").IsBuilt);
            // The cost is taken when the building is placed, before construction finishes.
            Assert.True(match.Host.GetEconomy().Credits < credits);
            Assert.True(match.RunUntil(() => match.Own("Barracks").IsBuilt, 60));
        }

        [Fact]
        public void QueuedUnitComesOutOfItsProducer()
        {
            var match = new Match();
            var barracks = match.Build("Barracks");
            var unit = match.Entity(new EntityKey(match.Host.Stamp.MatchUid, EntityKind.Unit, match.Produce(barracks, "Minigunner", 1)[0]));
            // The new unit appears within 40 units of the barracks.
            Assert.True(HarvesterRules.FlatDistance(unit.Position, match.Entity(barracks.Key).Position) < 40);
        }

        [Fact]
        public void MovedUnitsArrive()
        {
            var match = new Match();
            long[] squad = match.Produce(match.Build("Barracks"), "Minigunner", 2);
            var yard = match.Own("ConstructionYard");
            // Yard cell times 8 gives world units, and the goal lies 60 units off on each axis.
            var goal = new WorldPosition(yard.GridX * 8 - 60, 0, yard.GridZ * 8 - 60);
            match.Submit(CommandKind.Move, CommandPayload.UnitsAt(squad, goal));
            // Every minigunner must end within 8 units of the goal within 30 seconds.
            Assert.True(match.RunUntil(() => match.Units(Human, "Minigunner").All(u => HarvesterRules.FlatDistance(u.Position, goal) < 8), 30));
        }

        [Fact]
        public void AttackedTargetLosesHealthAndDies()
        {
            // Training seeds a squad beside the yard and a passive enemy target in sight.
            var match = new Match(MatchKind.Training);
            var target = match.Host.Training.Snapshot().Target;
            double hp = match.Entity(target).HitPoints;
            match.Submit(CommandKind.AttackTarget, CommandPayload.UnitsTarget(match.Units(Human, "Minigunner").Select(u => u.Key.Id).ToArray(), target));
            // First the target loses health, then it is removed, each within 20 seconds.
            Assert.True(match.RunUntil(() => match.Entity(target)?.HitPoints < hp, 20));
            Assert.True(match.RunUntil(() => match.Entity(target) == null, 20));
        }

        [Fact]
        public void HarvesterRaisesTheCredits()
        {
            var match = new Match();
            var harvester = match.Units(Human, "Harvester")[0].Key;
            double credits = match.Host.GetEconomy().Credits;
            // The harvesting rules adopt the starting harvester on their first tick.
            HarvesterSnapshot snapshot = null;
            // RunUntil assigns snapshot through the out argument once the host returns the
            // harvester, at most one second in.
            Assert.True(match.RunUntil(() => match.Host.TryGetOwnHarvester(harvester, out snapshot), 1));
            // Credits must rise by at least one full load, the harvester's Capacity, within 60
            // seconds.
            Assert.True(match.RunUntil(() => match.Host.GetEconomy().Credits >= credits + snapshot.Capacity, 60));
        }

        [Fact]
        public void AiActsOnItsOwn()
        {
            var match = new Match();
            int owned = match.Host.GetEntitiesForDiagnostics().Count(e => e.Owner == Ai);
            match.Run(60);
            // Within 60 seconds the AI must have ticked and own more entities than at the start.
            Assert.True(match.Host.GetDiagnostics().AiTicks > 0);
            Assert.True(match.Host.GetEntitiesForDiagnostics().Count(e => e.Owner == Ai) > owned);
        }

        [Fact]
        public void DestroyingTheEnemyBaseWinsTheMatchAndItsAward()
        {
            var match = new Match();
            long[] tanks = match.Produce(match.Build("WarFactory"), "MediumTank", 3);
            var yard = match.Host.GetEntitiesForDiagnostics().First(e => e.Owner == Ai && e.DefinitionId == "ConstructionYard");
            match.Submit(CommandKind.AttackMove, CommandPayload.UnitsAt(tanks, yard.Position));
            // The match may take up to 400 seconds to end on the bases rule with team 1 winning.
            Assert.True(match.RunUntil(() => match.Host.Phase == MatchPhase.Ended, 400));
            Assert.Null(match.Entity(yard.Key));
            Assert.Equal(1, match.Host.WinnerTeam);
            Assert.Equal("bases", match.Host.ResultReason);
            Assert.Equal(LocalMatchOutcome.Victory, match.Host.Outcome);

            // The award as the Bootstrap grants it when the match ends: through its flow into the local store.
            var store = new QuariRen.Platform.LocalStore(new QuariRen.Platform.FileSystemLocalStorage(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quariren-award-" + System.Guid.NewGuid().ToString("N"))), null);
            store.Load();
            var award = QuariRen.Bootstrap.AwardFlow.Apply(match.Host, store, 20000L, canReplay: true);
            Assert.Equal(LocalAwardStatus.Awarded, award.AwardStatus);
            // This normal match pays twice WinXp, against three times for the "hard" result in
            // LocalProgressTests. Since the store was empty, total XP equals the award.
            Assert.Equal(LocalProgress.WinXp * 2, award.XpGained);
            Assert.Equal(LocalProgress.WinXp * 2, store.Record.TotalXp);
        }

        [Fact]
        public void RefusedOrderReportsItsReason()
        {
            var match = new Match();
            var yard = match.Own("ConstructionYard");
            // The yard's own cell is not a legal spot. The submit still returns Queued, and the
            // refusal arrives after the next step as reason and kind, with no accepted command.
            match.Submit(CommandKind.PlaceBuilding, CommandPayload.Placement("Barracks", yard.GridX, yard.GridZ));
            match.Run(0.1);
            Assert.True(match.Host.TryPollRefusal(out var reason, out var kind));
            Assert.Equal((SafeRefusal.InvalidPlacement, CommandKind.PlaceBuilding), (reason, kind));
            Assert.False(match.Host.TryPollAcceptedCommand(out _));
        }

        [Fact]
        public void KindWithNoHandlerIsRefusedNotLost()
        {
            var match = new Match();
            // A kind with no registered handler is refused at submission as Unregistered instead
            // of being queued.
            Assert.Equal(CommandStatus.Unregistered, match.Host.Ingress.Submit(CommandKind.RequestFullSnapshot, CommandPayload.Snapshot()).Status);
        }
    }
}
