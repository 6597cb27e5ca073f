// Part of the online service stand-in (stubs/OnlineService; the game's online service is not in the
// repository), written from the client's calls (Networking's OnlineProfileCoordinator): each player's online
// progress, settled from the authoritative match when it ends with Core's OnlineRewardRules (its own
// defaults), the profile and the leaderboard. Every call runs under the service's one lock.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using QuariRen.Core;
using QuariRen.Hosting;

namespace QuariRen.OnlineService
{
    public sealed class Progress
    {
        const int PageRows = 25, MaxLoaded = 50;

        sealed class Stats { public long Matches, Wins, Losses; }

        sealed class Record
        {
            public string Name;
            public long TotalXp, AiDay, AiCount;
            public readonly Stats Pvp = new Stats(), Coop = new Stats();
            public object LatestAward;
        }

        readonly Dictionary<long, Record> records = new Dictionary<long, Record>();

        /// <summary>
        /// Once, when the match has ended: each human's award from the host's outcome, the match time
        /// (for a player who forfeited, the time that player left) and accepted actions.
        /// </summary>
        public void Settle(Room room)
        {
            MultiplayerMatchHost match = room.Match;
            if (room.Settled || match.Phase != MatchPhase.Ended) return;
            room.Settled = true;
            bool coop = room.Mode == "coop";
            long day = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 86400;
            foreach (RoomPlayer player in room.Players)
            {
                Record record = For(player.Owner, player.Name);
                LocalMatchOutcome outcome = match.OutcomeFor(player.Owner);
                OnlineRewardOutcome reward = match.HasForfeited(player.Owner) ? OnlineRewardOutcome.Forfeit
                    : outcome == LocalMatchOutcome.Victory ? OnlineRewardOutcome.Win : outcome == LocalMatchOutcome.Defeat ? OnlineRewardOutcome.Loss : OnlineRewardOutcome.Draw;
                OnlineRewardDecision decision = OnlineRewardRules.Evaluate(true, MatchKind.Normal, coop ? OnlineRewardMode.CoopAi : OnlineRewardMode.Pvp, reward,
                    match.HasForfeited(player.Owner) ? player.LeftAt : match.ServerTime, room.Actions.GetValueOrDefault(player.Owner), day, record.AiDay, (int)Math.Min(record.AiCount, OnlineRewardRules.AiDailyLimit));
                Stats stats = coop ? record.Coop : record.Pvp;
                stats.Matches++;
                stats.Wins += decision.Wins;
                stats.Losses += decision.Losses;
                record.TotalXp += decision.Xp;
                if (coop && decision.Eligible) { record.AiCount = record.AiDay == day ? record.AiCount + 1 : 1; record.AiDay = day; }
                MatchStamp stamp = match.Stamp;
                record.LatestAward = new
                {
                    matchUid = stamp.MatchUid, epoch = stamp.Epoch, generation = stamp.Generation,
                    status = decision.Eligible ? "saved" : "ineligible", xp = decision.Xp, revision = decision.Eligible ? Revision(record) : 0
                };
            }
        }

        public void Forget(long owner) { records.Remove(owner); }

        public IResult Profile(Account account)
        {
            Record record = For(account.Owner, account.Name);
            return Results.Json(new
            {
                status = "saved", revision = Revision(record), totalXp = record.TotalXp, level = OnlineRewardRules.LevelForXp(record.TotalXp),
                modeStats = new { pvp = Json(record.Pvp), coop = Json(record.Coop) }, latestAward = record.LatestAward
            });
        }

        /// <summary>The players with a record, most XP first, 25 a page over the first 50.</summary>
        public IResult Leaderboard(HttpRequest request)
        {
            if (request.Query["page"] != "1" && request.Query["page"] != "2") return Results.StatusCode(400);
            int page = request.Query["page"] == "1" ? 1 : 2;
            List<Record> ranked = records.Values.OrderByDescending(r => r.TotalXp).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).Take(MaxLoaded).ToList();
            int first = (page - 1) * PageRows;
            return Results.Json(new
            {
                status = "confirmed-projection", page, loadedCount = ranked.Count,
                rows = ranked.Skip(first).Take(PageRows).Select((r, i) => new { rank = first + i + 1, username = r.Name, totalXp = r.TotalXp, level = OnlineRewardRules.LevelForXp(r.TotalXp) })
            });
        }

        Record For(long owner, string name)
        {
            if (!records.TryGetValue(owner, out Record record)) records.Add(owner, record = new Record { Name = name });
            return record;
        }

        static long Revision(Record record) { return record.Pvp.Matches + record.Coop.Matches; }

        static object Json(Stats stats) { return new { matches = stats.Matches, wins = stats.Wins, losses = stats.Losses }; }
    }
}
