/*
 * Checks four pieces of the core. The first is how a finished local match becomes XP and a new
 * progress record. The others are how the record parser refuses altered or oversized input, when
 * scheduled impacts land against the match clock and stamp, and how destroying and repairing
 * bridges changes the walkable cells across a river. Each test builds its own record or
 * MatchAuthority on a hand-set Clock, so every outcome follows from the times the test assigns.
 */
using System.Linq;
using System.Text;
using QuariRen.Core;
using Xunit;

namespace QuariRen.Tests
{
    public class LocalProgressTests
    {
        /// <summary>
        /// The other constructor arguments stay fixed ("hard", the flag true, 20000L), so each test
        /// varies only the key, kind, outcome, duration or ended flag.
        /// </summary>
        static LocalMatchResult Result(MatchKind kind, LocalAwardOutcome outcome, string key = "local:m1", double seconds = 90.0, bool ended = true) =>
            new LocalMatchResult(key, kind, "hard", outcome, ended, true, seconds, 20000L);

        [Fact]
        public void MatchResultGivesTheXpItsRulesState()
        {
            LocalProgressRecord record = LocalProgress.NewRecord();
            // A normal win yields three times WinXp here. The returned record holds 120 total XP
            // at level 2, and later calls start again from the same record, not from won.
            Assert.Equal(LocalAwardStatus.Awarded, LocalProgress.TryApplyMatchResult(record, Result(MatchKind.Normal, LocalAwardOutcome.Win), out var won, out long xp));
            Assert.Equal(LocalProgress.WinXp * 3, xp);
            Assert.Equal(120L, won.TotalXp);
            Assert.Equal(2, won.Level);
            Assert.Equal(1L, won.Ai.Wins);
            // One award moves the revision up by exactly one.
            Assert.Equal(record.Revision + 1, won.Revision);

            // Handing the same match key to the record that already counts it gives Duplicate, so
            // a result seen twice is paid once.
            Assert.Equal(LocalAwardStatus.Duplicate, LocalProgress.TryApplyMatchResult(won, Result(MatchKind.Normal, LocalAwardOutcome.Win), out _, out _));
            // Training pays nothing even for a win.
            Assert.Equal(LocalAwardStatus.Ineligible, LocalProgress.TryApplyMatchResult(record, Result(MatchKind.Training, LocalAwardOutcome.Win), out _, out _));
            // A 30-second Blitz win is Ineligible too, so the length of the match is part of
            // eligibility and not only its kind.
            Assert.Equal(LocalAwardStatus.Ineligible, LocalProgress.TryApplyMatchResult(record, Result(MatchKind.Blitz, LocalAwardOutcome.Win, seconds: 30.0), out _, out _));
            // A loss in a match that did not end is Unfinished, a separate status from Ineligible.
            Assert.Equal(LocalAwardStatus.Unfinished, LocalProgress.TryApplyMatchResult(record, Result(MatchKind.Blitz, LocalAwardOutcome.Loss, ended: false), out _, out _));
            // A forfeit pays although the match did not end, here after 130 seconds. It is paid at
            // three times ForfeitXp and counted as an AI loss.
            Assert.Equal(LocalAwardStatus.Awarded, LocalProgress.TryApplyMatchResult(record, Result(MatchKind.Blitz, LocalAwardOutcome.Forfeit, seconds: 130.0, ended: false), out var forfeited, out long forfeitXp));
            Assert.Equal(LocalProgress.ForfeitXp * 3, forfeitXp);
            Assert.Equal(1L, forfeited.Ai.Losses);
        }

        [Fact]
        public void DamagedOrOversizedFileIsRefused()
        {
            // A cut file and another schema version: LocalStoreTests, through the store's load.
            byte[] good = LocalProgress.Serialize(LocalProgress.NewRecord());
            // The JSON stays well formed and only the trust value changes, yet it loads as
            // Corrupt, so the parser checks that value and not just the syntax.
            string text = Encoding.UTF8.GetString(good).Replace("\"trust\":\"local-untrusted\"", "\"trust\":\"server\"");
            Assert.Equal(LocalLoadStatus.Corrupt, LocalProgress.Parse(Encoding.UTF8.GetBytes(text)).Status);

            // Size alone decides this case: a buffer one byte over MaxBytes reports Incompatible
            // rather than Corrupt.
            byte[] huge = new byte[LocalProgress.MaxBytes + 1];
            Assert.Equal(LocalLoadStatus.Incompatible, LocalProgress.Parse(huge).Status);
        }
    }

    public class ImpactClockTests
    {
        [Fact]
        public void ImpactLandsAtItsDeadlineNotBefore()
        {
            var clock = new Clock { NowSeconds = 1.0 };
            var authority = new MatchAuthority(clock, new[] { new RosterEntry(1, 1, ActorNamespace.Human) }, MatchKind.Normal, "3", "1.1.0");
            Assert.True(authority.Start());
            var impacts = new ImpactClock(authority);
            int landed = 0;

            // Deadlines are absolute clock times. Asking for 2.5 while the clock reads 1.0 gives a
            // ticket whose Deadline is 2.5.
            Assert.True(impacts.TrySchedule(authority.State.Stamp, 2.5, () => landed++, out ImpactTicket ticket));
            Assert.Equal(2.5, ticket.Deadline);
            // A deadline of 0.5 is already past at clock 1.0 and is refused.
            Assert.False(impacts.TrySchedule(authority.State.Stamp, 0.5, () => landed++, out _));

            // Nothing lands at 2.4 but it does at exactly 2.5, so the deadline is inclusive. Drain
            // returns how many impacts left the queue, up to the given limit of 64.
            clock.NowSeconds = 2.4;
            Assert.Equal(0, impacts.Drain(64));
            Assert.Equal(0, landed);
            clock.NowSeconds = 2.5;
            Assert.Equal(1, impacts.Drain(64));
            Assert.Equal(1, landed);
            Assert.Equal(0, impacts.Pending);
        }

        [Fact]
        public void ImpactOfAnEndedOrRestartedMatchNeverLands()
        {
            var clock = new Clock { NowSeconds = 1.0 };
            var authority = new MatchAuthority(clock, new[] { new RosterEntry(1, 1, ActorNamespace.Human) }, MatchKind.Normal, "3", "1.1.0");
            authority.Start();
            var impacts = new ImpactClock(authority);
            int landed = 0;
            Assert.True(impacts.TrySchedule(authority.State.Stamp, 2.0, () => landed++, out _));
            // ResetViewEpoch changes the stamp, so the impact scheduled under the old stamp is
            // still drained (counted as 1) but its action never runs.
            authority.ResetViewEpoch();
            clock.NowSeconds = 3.0;
            Assert.Equal(1, impacts.Drain(64));
            Assert.Equal(0, landed);

            // Once the match has ended, scheduling under its stamp is refused.
            authority.End();
            Assert.False(impacts.TrySchedule(authority.State.Stamp, 4.0, () => landed++, out _));
        }
    }
    public class BridgeTests
    {
        [Fact]
        public void CutBridgeLeavesNoWalkableCellAcrossTheRiverUntilAnEngineerRepairsIt()
        {
            MapBlueprint map = MapGenerator.Generate("river", 7u);
            // The authority takes the map's width, height and grid size, so its cells line up with
            // those of the OccupancyGrid built from the same blueprint.
            var authority = new MatchAuthority(new Clock { NowSeconds = 1.0 }, new[] { new RosterEntry(1, 1, ActorNamespace.Human) }, MatchKind.Normal,
                map.ContentRevision, map.RulesRevision, map.MapWidth, map.MapHeight, map.GridSize);
            Assert.True(authority.Start());
            var grid = new OccupancyGrid(authority.State.Stamp, map);
            var bridges = new BridgeRules(authority, map, grid);
            // Every path across the river passes through the row along its centre line.
            int row = (int)(map.Obstacles.First(o => o.Kind == ObstacleKind.River).CenterZ / map.GridSize);
            bool Crossable() => Enumerable.Range(0, map.GridWidth).Any(x => grid.IsWalkable(x, row));
            Assert.True(Crossable());

            // A hit of 1e6 is enough to destroy every bridge. Crossable is checked only after
            // Tick, which carries the destroyed bridges into the grid.
            foreach (BridgeSnapshot b in bridges.Snapshot()) bridges.ApplyHit(b.Index, 1e6);
            bridges.Tick();
            Assert.False(Crossable());

            BridgeSnapshot first = bridges.Snapshot()[0];
            // An Engineer 8 units beyond an anchor, away from the deck, is out of the 5-unit reach.
            WorldPosition anchor = first.Anchors[0];
            // (ax, az) is the anchor's offset from the bridge centre and along is its length.
            // Dividing by along gives a unit vector, and scaling it by 8 places the far Engineer 8
            // units past the anchor.
            double ax = anchor.X - first.Center.X, az = anchor.Z - first.Center.Z, along = System.Math.Sqrt(ax * ax + az * az);
            Assert.True(authority.TryAddEntity(EntityKind.Unit, "Engineer", 1, new WorldPosition(anchor.X + ax / along * 8, 0, anchor.Z + az / along * 8), 25, 25, 0, out EntityKey far));
            Assert.Equal(BridgeResult.OutOfReach, bridges.TryRepair(far, first.Index));
            // An Engineer standing on the anchor is within reach. Repaired makes the row walkable
            // again at once, with no Tick in between.
            Assert.True(authority.TryAddEntity(EntityKind.Unit, "Engineer", 1, anchor, 25, 25, 0, out EntityKey engineer));
            Assert.Equal(BridgeResult.Repaired, bridges.TryRepair(engineer, first.Index));
            Assert.True(Crossable());
        }
    }
}
