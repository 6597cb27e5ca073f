using System;
using QuariRen.Core;
using QuariRen.Hosting;
using QuariRen.Platform;
using QuariRen.UI;

namespace QuariRen.Bootstrap
{
    // Translates a finished host into local profile policy and the public lobby result.
    public static class AwardFlow
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long UtcDay(DateTime utcNow)
        {
            if (utcNow.Kind != DateTimeKind.Utc)
            {
                // A Local or Unspecified time is converted first, so the day count is always
                // measured against the UTC epoch.
                utcNow = utcNow.ToUniversalTime();
            }
            double days = Math.Floor((utcNow - UnixEpoch).TotalDays);
            // Times before the epoch clamp to day 0. For example, 1970-01-02T12:00Z gives
            // Floor(1.5) = day 1.
            if (double.IsNaN(days) || days < 0)
            {
                return 0;
            }
            return (long)days;
        }

        public static MatchOutcome ToOutcome(LocalMatchOutcome outcome)
        {
            switch (outcome)
            {
                case LocalMatchOutcome.Victory: return MatchOutcome.Victory;
                case LocalMatchOutcome.Defeat: return MatchOutcome.Defeat;
                case LocalMatchOutcome.Draw: return MatchOutcome.Draw;
                default: return MatchOutcome.None;
            }
        }

        // Exact neutral result copy or the empty context when unresolved.
        public static string ReasonKey(LocalMatchHost host)
        {
            if (host == null)
            {
                return string.Empty;
            }
            string reason = host.ResultReason;
            if (string.Equals(reason, "timeout", StringComparison.Ordinal))
            {
                return "blitz_reason_timeout";
            }
            // "bases" has a reason text only when the first side won. Any other combination shows
            // an empty reason.
            if (string.Equals(reason, "bases", StringComparison.Ordinal) && host.Outcome == LocalMatchOutcome.Victory)
            {
                return "blitz_reason_bases";
            }
            return string.Empty;
        }

        // Single exit for post-match + award. Live flow passes the current UTC day and
        // the terminal's own store. A terminal record without host-issued award
        // coordinates is not postable: visible level stays exactly as supplied.
        public static HudLobbyResult Apply(
            LocalMatchHost host,
            LocalStore store,
            long utcDay,
            bool canReplay)
        {
            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            MatchKind kind = host.Kind;
            string key = host.MatchKey;
            MatchOutcome outcome = ToOutcome(host.Outcome);

            // Training and sandbox never post local profile progression.
            if (kind == MatchKind.Training || kind == MatchKind.Sandbox)
            {
                // Level before and after are both reported as 0 here, because these modes never
                // post progression.
                return new HudLobbyResult(
                    key,
                    kind,
                    outcome,
                    string.Empty,
                    LocalAwardStatus.TrainingCompleted,
                    0L,
                    0,
                    0,
                    canReplay,
                    false);
            }

            // With no store or no record, the level before falls back to 1.
            int before = store != null && store.Record != null ? store.Record.Level : 1;
            LocalAwardStatus status;
            long crystals = 0L;

            if (store == null)
            {
                status = LocalAwardStatus.Unavailable;
            }
            else
            {
                LocalMatchResult terminal;
                // If the host issues no award coordinates, nothing is posted and the status is
                // Ineligible. The store is left untouched.
                if (host.TryCreateAwardResult(utcDay, out terminal))
                {
                    status = store.TryApplyMatchResult(terminal, ref crystals);
                    // Only an Awarded result is flushed, so a rejected or duplicate result never
                    // writes to disk.
                    if (status == LocalAwardStatus.Awarded)
                    {
                        // A valid award changed profile state: persist it.
                        store.Flush();
                    }
                }
                else
                {
                    status = LocalAwardStatus.Ineligible;
                }
            }

            // A forfeited match is shown as the second side's result.
            if (host.Forfeited)
            {
                outcome = MatchOutcome.Defeat;
            }

            // With no store, after equals before, so the screen shows no level change.
            int after = store != null && store.Record != null ? store.Record.Level : before;
            return new HudLobbyResult(
                key,
                kind,
                outcome,
                ReasonKey(host),
                status,
                crystals,
                before,
                after,
                canReplay,
                false);
        }

        // Assisted Start: mark progression only, then an honest no-award screen.
        public static HudLobbyResult TrainingCompleted(
            LocalMatchHost host,
            LocalStore store,
            bool markedNow)
        {
            // The flush runs only when this call actually marked training complete, so repeated
            // calls never rewrite the profile.
            if (store != null && markedNow && store.TryMarkTrainingCompleted())
            {
                store.Flush();
            }
            return new HudLobbyResult(
                host != null ? host.MatchKey : string.Empty,
                MatchKind.Training,
                MatchOutcome.Victory,
                string.Empty,
                LocalAwardStatus.TrainingCompleted,
                0L,
                0,
                0,
                true,
                false);
        }
    }
}
