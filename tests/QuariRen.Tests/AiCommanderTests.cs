/*
 * Each test builds its own match from a fixed map seed with one human and one AI owner, wires the
 * rules objects to one another, and gives both sides a construction yard, power plant, refinery
 * and barracks near their base sites. Step ticks the commander once, advances the clock a second
 * and drains the router, then returns only that step's requests, so tests check both what was sent
 * and the rule state afterwards. Step itself does not call Visibility.Update, so tests that need
 * an enemy seen call it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuariRen.Core;
using QuariRen.Core.AI;
using QuariRen.Definitions;
using Xunit;

namespace QuariRen.Tests
{
    /// <summary>
    /// A commander over the AI world view of a real match (Core's rules objects, joined as the
    /// match session joins them); its commands go through Core's command router.
    /// </summary>
    public class AiCommanderTests
    {
        /// <summary>
        /// These are owner ids. The roster puts Human on team 1 and Ai on team 2, and those team
        /// numbers are what Site takes.
        /// </summary>
        const long Human = 1001, Ai = 2001;

        // The session's own glue and policy, as MatchSession builds them (Hosting).
        sealed class Budget : IBuildingBudget
        {
            /// <summary>
            /// Target is set only after EconomyRules exists, because BuildingRules needs a budget
            /// when it is built and EconomyRules needs the BuildingRules. A budget call before that
            /// would hit a null Target.
            /// </summary>
            public IBuildingBudget Target;
            public bool HasCredits(long owner, double amount) => Target.HasCredits(owner, amount);
            public bool TryReserve(MatchStamp stamp, long owner, double amount, out IBuildingReservation reservation) => Target.TryReserve(stamp, owner, amount, out reservation);
        }
        sealed class Policy : ICommandPolicy
        {
            public TeamVisibility Visibility;
            /// <summary>
            /// Units and buildings are each checked against their own definition table; any other
            /// kind counts as having no definition.
            /// </summary>
            public bool HasDefinition(EntityKind kind, string id) =>
                kind == EntityKind.Unit ? UnitDefinitions.TryGet(id, out _) : kind == EntityKind.Building && BuildingDefinitions.TryGet(id, out _);
            /// <summary>
            /// This goes by TeamVisibility, which these tests refresh only through explicit Update
            /// calls.
            /// </summary>
            public bool IsTargetVisible(ActorContext actor, EntityState target) => Visibility.IsVisible(actor.Team, target);
        }
        // Keeps what the commander submits on its way to the router.
        sealed class Recorder : ICommandIngress
        {
            public CommandRouter Router; public readonly List<CommandRequest> Sent = new();
            /// <summary>
            /// Each request is recorded before it is routed, so a request the router rejects still
            /// shows up in Sent.
            /// </summary>
            public CommandResult Submit(ActorContext actor, CommandRequest request) { Sent.Add(request); return Router.Submit(actor, request); }
        }

        // Harvesters that stay where they stand.
        sealed class Parked : IHarvesterMotion
        {
            /// <summary>
            /// No harvester ever gets a move target or gets stuck, and every destination counts as
            /// reachable.
            /// </summary>
            public bool HasMoveTarget(EntityKey unit) => false;
            public void RequestMove(EntityKey unit, WorldPosition target) { }
            public void Stop(EntityKey unit) { }
            public double StuckSeconds(EntityKey unit) => 0;
            public bool? IsReachable(WorldPosition from, WorldPosition to) => true;
        }

        sealed class Match
        {
            public readonly Clock Clock = new() { NowSeconds = 1 };
            public MapBlueprint Blueprint; public MatchAuthority Authority; public BuildingRules Buildings; public EconomyRules Economy;
            public ProductionRules Production; public HarvesterRules Harvesters; public TeamVisibility Visibility; public CommandRouter Router; public Recorder Ingress;
            public BasicCommander Commander; public EntityKey Barracks;

            public Match(AiPersonality personality = AiPersonality.Balanced)
            {
                Blueprint = MapGenerator.Generate("temperate", 7u);
                var roster = new[] { new RosterEntry(Human, 1, ActorNamespace.Human), new RosterEntry(Ai, 2, ActorNamespace.Ai) };
                Authority = new MatchAuthority(Clock, roster, MatchKind.Normal, Blueprint.ContentRevision, Blueprint.RulesRevision, Blueprint.MapWidth, Blueprint.MapHeight, Blueprint.GridSize);
                Assert.True(Authority.Start());
                var grid = new OccupancyGrid(Authority.State.Stamp, Blueprint);
                var budget = new Budget();
                Buildings = new BuildingRules(Authority, grid, budget, BuildingRulesOptions.FromMode(MatchKind.Normal, null));
                Economy = new EconomyRules(Authority, grid, Buildings, EconomyRulesOptions.FromMode(MatchKind.Normal));
                budget.Target = Economy;
                Production = new ProductionRules(Authority, grid, Buildings, Economy);
                Harvesters = new HarvesterRules(Authority, grid, Buildings, Economy, new Parked());
                Visibility = new TeamVisibility(Blueprint.MapWidth, Blueprint.MapHeight, Blueprint.GridSize);
                Router = new CommandRouter(Authority, new Policy { Visibility = Visibility });
                Router.RegisterHandler(CommandKind.PlaceBuilding, Buildings);
                Router.RegisterHandler(CommandKind.ProduceUnit, Production);
                // Unit orders belong to Hosting's order system; here they are only accepted.
                Router.RegisterHandler(CommandKind.AttackMove, new Accepting());
                // The human's building is placed at site 1 and then the AI's at site 2, for each
                // of the four types in this order; only the AI's barracks key is kept.
                foreach (string type in new[] { "ConstructionYard", "PowerPlant", "Refinery", "Barracks" })
                {
                    Build(Human, type, Site(1));
                    EntityKey key = Build(Ai, type, Site(2));
                    if (type == "Barracks") Barracks = key;
                }
                // This is created after the starting buildings, which go straight through
                // BuildingRules, so Sent only ever holds what the commander submits.
                Ingress = new Recorder { Router = Router };
                var view = new AiWorldView(Authority.State, new RulesAiReader(Buildings, Economy, Production, Harvesters, Visibility), Blueprint);
                // The commander acts as the AI actor the authority issues for owner Ai, at normal
                // difficulty and the game's default AI tick rate.
                Commander = new BasicCommander(Authority.IssueActor(Ai, ActorNamespace.Ai), Ingress, view, "normal", GameDefinition.Default.AITickRate, personality);
            }

            /// <summary>
            /// This gives the first base site of that team; LINQ's First throws if the map has
            /// none.
            /// </summary>
            public WorldPosition Site(int team) => Blueprint.BaseSites.First(s => s.TeamId == team).Position;

            public EntityKey Build(long owner, string type, WorldPosition near)
            {
                // The world position becomes a grid cell by truncating division: with GridSize 10,
                // an X of 105 gives cell 10. Ring r tries every cell of the (2r+1)-wide square
                // around that cell, inner cells included again, z rows before x. The first cell
                // that both the check and the creation accept wins, and the method throws after r
                // reaches 39.
                int cx = (int)(near.X / Blueprint.GridSize), cz = (int)(near.Z / Blueprint.GridSize);
                for (int r = 0; r < 40; r++)
                    for (int z = cz - r; z <= cz + r; z++)
                        for (int x = cx - r; x <= cx + r; x++)
                            if (Buildings.CanPlaceStartingAt(owner, type, x, z) && Buildings.TryCreateStartingBuilding(owner, type, x, z, out EntityKey key))
                                return key;
                throw new InvalidOperationException("no room for " + type);
            }

            public List<long> Army(int count, WorldPosition at)
            {
                var ids = new List<long>();
                for (int i = 0; i < count; i++)
                {
                    // Units stand one world unit apart along X at the given Z. The returned ids
                    // keep creation order, which tests compare the wave selection against.
                    Assert.True(Authority.TryAddEntity(EntityKind.Unit, "Minigunner", Ai, new WorldPosition(at.X + i, 0, at.Z), 50, 50, 0, out EntityKey key));
                    ids.Add(key.Id);
                }
                return ids;
            }

            // One AI step a second, as the scheduler's AI cadence runs it.
            public List<CommandRequest> Step()
            {
                // Sent is cleared first so the result holds only this step's requests.
                Ingress.Sent.Clear();
                Commander.Tick(1.0, Clock.NowSeconds);
                Clock.NowSeconds += 1.0;
                // The router is drained after the tick so this step's requests are handled before
                // the test reads the rules.
                Router.Drain();
                // This is a copy, so the next Step's Clear leaves the returned list intact.
                return Ingress.Sent.ToList();
            }
        }

        [Fact]
        public void CommanderWithCreditsAndBarracksQueuesInfantryThere()
        {
            var match = new Match();

            List<CommandRequest> sent = match.Step();

            CommandRequest order = Assert.Single(sent, r => r.Kind == CommandKind.ProduceUnit && r.Payload.Target.Equals(match.Barracks));
            Assert.Equal("Minigunner", order.Payload.Definition);
            Assert.True(match.Production.TryGetSnapshot(match.Barracks, out var queue));
            Assert.Equal("Minigunner", Assert.Single(queue.Items).UnitType);
            // This holds only if sequence numbers rise strictly: sorted and deduplicated, the list
            // equals the sent order only then. For example, 3, 4, 4 would lose one 4 and fail.
            Assert.True(sent.Select(r => r.Sequence).SequenceEqual(sent.Select(r => r.Sequence).OrderBy(s => s).Distinct()));
        }

        [Fact]
        public void CommanderWithItsEconomyInPlacePlacesBarracksThenTrainsThere()
        {
            var match = new Match();
            // Without a barracks, the commander has to place one before it can train.
            Assert.True(match.Buildings.DestroyBuilding(match.Barracks));
            for (int i = 0; i < 2; i++)
            {
                Assert.True(match.Authority.TryAddEntity(EntityKind.Unit, "Harvester", Ai, match.Site(2), 600, 600, 0, out EntityKey harvester));
                Assert.True(match.Harvesters.TryRegisterHarvester(harvester));
            }
            // Short of the second refinery's 2500 credits, so the economy asks for nothing more.
            Assert.True(match.Economy.RemoveCredits(Ai, match.Economy.GetCredits(Ai) - 1000));

            Assert.Single(match.Step(), r => r.Kind == CommandKind.PlaceBuilding && r.Payload.Definition == "Barracks");
            // The snapshot's key stays the barracks' key through construction, so the later order
            // can be matched to it.
            BuildingSnapshot barracks = match.Buildings.SnapshotBuildings().Single(b => b.Owner == Ai && b.DefinitionId == "Barracks");
            // Twenty one-second construction ticks are expected to finish the barracks before the
            // next step trains there.
            for (int i = 0; i < 20; i++) match.Buildings.ConstructionTick(1.0);

            Assert.Single(match.Step(), r => r.Kind == CommandKind.ProduceUnit && r.Payload.Target.Equals(barracks.Key));
        }

        [Fact]
        public void LostPowerPlantIsPlacedAgainBesideTheBase()
        {
            var match = new Match();
            BuildingSnapshot lost = match.Buildings.SnapshotBuildings().Single(b => b.Owner == Ai && b.DefinitionId == "PowerPlant");
            Assert.True(match.Buildings.DestroyBuilding(lost.Key));

            Assert.Single(match.Step(), r => r.Kind == CommandKind.PlaceBuilding && r.Payload.Definition == "PowerPlant");
            BuildingSnapshot placed = match.Buildings.SnapshotBuildings().Single(b => b.Owner == Ai && b.DefinitionId == "PowerPlant");
            Assert.False(placed.IsBuilt);
            // While that plant is still unbuilt, the next step places no second one.
            Assert.DoesNotContain(match.Step(), r => r.Kind == CommandKind.PlaceBuilding);
        }

        [Fact]
        public void CommanderWithoutCreditsSubmitsNothing()
        {
            var match = new Match();
            Assert.True(match.Economy.RemoveCredits(Ai, match.Economy.GetCredits(Ai)));

            // With no credits and no army, the step sends no request of any kind.
            Assert.Empty(match.Step());
        }

        [Fact]
        public void ArmyGoesAtTheEnemyItSeesThenWaitsOutItsCooldown()
        {
            var match = new Match();
            // The rally point lies midway between the two base sites; the AI army and a human
            // power plant are both put there.
            var rally = new WorldPosition((match.Site(1).X + match.Site(2).X) / 2, 0, (match.Site(1).Z + match.Site(2).Z) / 2);
            List<long> army = match.Army(6, rally);
            EntityKey outpost = match.Build(Human, "PowerPlant", rally);
            match.Visibility.Update(match.Authority.State);
            // The outpost's own position is read back, since Build may have placed it in a cell
            // away from the rally point.
            Assert.True(match.Authority.State.TryGetEntity(outpost, out EntityState seen));

            CommandRequest wave = Assert.Single(match.Step(), r => r.Kind == CommandKind.AttackMove);
            // The wave takes all six units, in the order Army created them.
            Assert.Equal(army, wave.Payload.Selection);
            Assert.Equal(seen.Position, wave.Payload.Position);

            // Normal difficulty: 25 steps of cooldown before the next wave.
            for (int i = 0; i < 24; i++) Assert.DoesNotContain(match.Step(), r => r.Kind == CommandKind.AttackMove);
            // With the first wave on step one, steps two to 25 send none, and step 26 sends the
            // next wave.
            Assert.Single(match.Step(), r => r.Kind == CommandKind.AttackMove);
        }

        [Fact]
        public void WavesWaitForSizeAndSightAndYieldToDefence()
        {
            // Nothing seen: the wave heads for the enemy team's base site.
            var blind = new Match();
            // The army stands at the AI's own site and visibility is never refreshed, so the
            // commander sees no enemy.
            blind.Army(6, blind.Site(2));
            CommandRequest wave = Assert.Single(blind.Step(), r => r.Kind == CommandKind.AttackMove);
            Assert.Equal(blind.Site(1), wave.Payload.Position);

            // Five units are short of a balanced wave; a rusher goes with four.
            var small = new Match();
            small.Army(5, small.Site(2));
            Assert.DoesNotContain(small.Step(), r => r.Kind == CommandKind.AttackMove);
            var rush = new Match(AiPersonality.Rush);
            rush.Army(4, rush.Site(2));
            Assert.Single(rush.Step(), r => r.Kind == CommandKind.AttackMove);

            // An armed enemy beside the base: the army is called home and no wave leaves.
            var raided = new Match();
            raided.Army(6, raided.Site(2));
            Assert.True(raided.Authority.State.TryGetEntity(raided.Barracks, out EntityState barracks));
            // A human minigunner is placed ten units along X from the AI barracks and then made
            // visible.
            Assert.True(raided.Authority.TryAddEntity(EntityKind.Unit, "Minigunner", Human, new WorldPosition(barracks.Position.X + 10, 0, barracks.Position.Z), 50, 50, 0, out _));
            raided.Visibility.Update(raided.Authority.State);
            List<CommandRequest> sent = raided.Step();
            CommandRequest home = Assert.Single(sent, r => r.Kind == CommandKind.AttackMove);
            // The attack move points at the AI construction yard's position, calling the army
            // home.
            Assert.Contains(raided.Authority.State.SnapshotEntities(), e => e.Owner == Ai && e.DefinitionId == "ConstructionYard" && e.Position.Equals(home.Payload.Position));
            // That step also neither places a building nor trains a harvester.
            Assert.DoesNotContain(sent, r => r.Kind == CommandKind.PlaceBuilding || (r.Kind == CommandKind.ProduceUnit && r.Payload.Definition == "Harvester"));
        }
    }
}
