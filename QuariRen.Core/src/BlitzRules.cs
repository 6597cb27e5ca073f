/*
 * Applies the rules of a timed Blitz match with one human owner against AI participants, reading
 * and ending the match through a MatchAuthority. The constructor checks the roster, then records
 * the human's team, the match stamp and the teams present at the start. It also subscribes to
 * IdentityInvalidated so that a later identity change turns the rules off. Tick ends a running
 * match once the deadline passes, and TryEvaluate, called with non-decreasing times, records one
 * result at or after the deadline. Most queries return neutral values once IsValid is false, which
 * happens when the rules are invalidated, the stamp changes or the kind stops being Blitz.
 */
using System;
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    public sealed class BlitzRules
    {
        public static BlitzDefinition Definition { get { return ModeDefinitions.Blitz; } }

        readonly MatchAuthority authority;
        readonly long humanOwner;
        readonly int humanTeam;
        readonly MatchStamp initialStamp;
        readonly int[] startedTeams;
        bool invalidated;

        public BlitzRules(MatchAuthority authority, long humanOwner)
            {
                // Checked before anything reads authority.State.
                if (authority == null) throw new ArgumentNullException("authority");
                this.authority = authority;
                if (authority.State.Kind != MatchKind.Blitz) throw new ArgumentException("BlitzRules requires a Blitz match kind.", "authority");
                if (authority.State.Phase == MatchPhase.Ended) throw new ArgumentException("Match is already ended.", "authority");

                // One pass over the participating entries finds the human's own Human entry,
                // counts any other Human entries and all Ai entries, and collects the distinct
                // positive team numbers in the order they are first seen.
                var roster = authority.State.SnapshotRoster();
                RosterEntry hu = null;
                int humanCount = 0, aiCount = 0;
                var tl = new List<int>();
                for (int i = 0; i < roster.Count; i++)
                {
                    var p = roster[i];
                    if (p == null || !p.Participating) continue;
                    if (p.Owner == humanOwner)
                    {
                        // An entry owned by humanOwner is taken as the human only when its
                        // namespace is Human; an Ai entry with that owner is still counted as Ai
                        // below.
                        if (p.Namespace == ActorNamespace.Human) hu = p;
                    }
                    else if (p.Namespace == ActorNamespace.Human) humanCount++;
                    if (p.Namespace == ActorNamespace.Ai) aiCount++;
                    // Team 0 and negative teams are left out of the started teams, so they can
                    // never take part in a timed win.
                    if (p.Team > 0)
                    {
                        bool seen = false;
                        for (int j = 0; j < tl.Count; j++) if (tl[j] == p.Team) { seen = true; break; }
                        if (!seen) tl.Add(p.Team);
                    }
                }
                // The checks run in this order, so a missing human entry is reported before an
                // extra human or a missing AI.
                if (hu == null) throw new ArgumentException("humanOwner must be an admitted participating Human roster member.", "humanOwner");
                if (humanCount > 0) throw new ArgumentException("Blitz requires exactly one participating Human roster member.", "authority");
                if (aiCount < 1) throw new ArgumentException("Blitz requires at least one participating Ai roster member.", "authority");

                this.humanOwner = humanOwner;
                humanTeam = hu.Team;
                // IsValid compares the live stamp against this captured one.
                initialStamp = authority.State.Stamp;
                // Fixed at construction, so TryEvaluate only considers teams that were present
                // when the rules were created.
                startedTeams = tl.ToArray();
                // Removed again in Invalidate.
                authority.IdentityInvalidated += OnIdentityInvalidated;
            }

        public MatchStamp Stamp { get { return initialStamp; } }
        public long HumanOwner { get { return humanOwner; } }
        public int HumanTeam { get { return humanTeam; } }
        public bool HasDeadline { get { return true; } }
        public bool AllowsCrates { get { return true; } }
        public bool AllowsVictory { get { return true; } }

        void OnIdentityInvalidated() { Invalidate(); }

        /// <summary>
        /// For example, a startTime of 10 with a Duration of 300 gives a deadline of 310.
        /// </summary>
        public static double DeadlineFor(double startNow)
        {
            if (!CoreLimits.Finite(startNow) || startNow < 0.0)
                throw new ArgumentOutOfRangeException("startNow", "Start time must be finite and non-negative.");
            return startNow + Definition.Duration;
        }

        /// <summary>
        /// Returns true only when every rate equals the Blitz definition exactly, every cheat and
        /// sandbox switch is off, and no unit or building limit is set; any null options object
        /// gives false.
        /// </summary>
        public static bool OptionsMatchDefinition(EconomyRulesOptions economy, ProductionRulesOptions production,
                                                  BuildingRulesOptions buildings)
        {
            if (economy == null || production == null || buildings == null) return false;
            var d = Definition;
            return economy.StartingCredits == d.StartingCredits &&
                   economy.StartingMaxStorage == d.StartingMaxStorage &&
                   economy.IncomeMultiplier == d.IncomeMultiplier &&
                   !economy.FreeCredits && !economy.FreeCreditsOwner.HasValue &&
                   production.ProductionSpeedMultiplier == d.ProductionSpeed &&
                   !production.InstantBuild && !production.UnlockAllTech &&
                   !production.IsSandbox && !production.SandboxOwner.HasValue &&
                   !production.UnitLimit.HasValue &&
                   buildings.ConstructionSpeedMultiplier == d.ConstructionSpeed &&
                   !buildings.InstantBuild && !buildings.UnlockAllTech &&
                   !buildings.BuildingLimit.HasValue && !buildings.SandboxOwner.HasValue;
        }

        /// <summary>
        /// The result is clamped to the range 0 to Duration; for example, a deadline of 100, a now
        /// of 40 and a Duration of 300 give 60. When no deadline is set yet, the full Duration is
        /// returned.
        /// </summary>
        public double RemainingSeconds(double now)
        {
            if (!IsValid || !CoreLimits.Finite(now)) return 0.0;
            if (!authority.State.Deadline.HasValue) return Definition.Duration;
            double deadline = authority.State.Deadline.Value;
            bool ended = authority.State.Phase == MatchPhase.Ended;
            // A match that ended early still reports the time left before its deadline; only the
            // ended-and-past case is forced to zero here.
            if (ended && now >= deadline) return 0.0;
            double remaining = deadline - now;
            if (remaining < 0.0) return 0.0;
            if (remaining > Definition.Duration) return Definition.Duration;
            return remaining;
        }

        public bool IsValid
        {
            get
            {
                if (invalidated) return false;
                if (!authority.State.Stamp.Equals(initialStamp)) return false;
                return authority.State.Kind == MatchKind.Blitz;
            }
        }
        /// <summary>
        /// Reads as positive infinity until a deadline is set, so comparisons against it never pass
        /// before then.
        /// </summary>
        public double Deadline { get { return authority.State.Deadline.HasValue ? authority.State.Deadline.Value : double.PositiveInfinity; } }
        public bool HasResult { get { return hasResult; } }
        public int WinnerTeam { get { return winnerTeamResult; } }
        public bool IsDraw { get { return isDrawResult; } }
        public string ResultReason { get { return resultReason ?? string.Empty; } }

        bool hasResult;
        bool isDrawResult;
        int winnerTeamResult;
        string resultReason = string.Empty;
        /// <summary>
        /// Starts below zero so that the first non-negative time is accepted by TryEvaluate.
        /// </summary>
        double lastNow = -1.0;
        /// <summary>
        /// Set when the match ends before its deadline or the host decides it; after that,
        /// TryEvaluate never records a timed result.
        /// </summary>
        bool endedEarly;

        /// <summary>
        /// The human owner is accepted by identity alone, while other owners must be participating
        /// Ai roster entries.
        /// </summary>
        public bool IsParticipant(long owner)
        {
            if (!IsValid) return false;
            if (owner == humanOwner) return true;
            RosterEntry p;
            return authority.State.TryGetPlayer(owner, out p) && p.Participating && p.Namespace == ActorNamespace.Ai;
        }

        public bool TryEvaluate(double now, out int winnerTeam, out bool draw)
        {
            winnerTeam = 0;
            draw = false;

            if (!IsValid) return false;
            if (!CoreLimits.Finite(now) || now < 0.0) return false;
            // A time earlier than the last one is rejected without changing lastNow; an equal time
            // is accepted.
            if (now < lastNow) return false;
            // Updated before the result checks, so calls that return false still move the clock
            // forward.
            lastNow = now;

            if (hasResult || endedEarly) return false;

            var deadline = authority.State.Deadline;
            if (!deadline.HasValue) return false;
            if (authority.State.Phase == MatchPhase.Lobby) return false;

            bool phaseEnded = authority.State.Phase == MatchPhase.Ended;
            double deadlineValue = deadline.Value;

            // A match that is already ended before its deadline is marked as ended early for good
            // and gets no timed result.
            if (phaseEnded && now < deadlineValue)
            {
                this.endedEarly = true;
                return false;
            }

            if (now < deadlineValue) return false;

            // Only a Running match is ended here, which covers the case where TryEvaluate sees the
            // deadline before Tick does.
            if (authority.State.Phase == MatchPhase.Running)
                authority.End();

            try
            {
                // A team counts as holding a base once any participating member of a started team
                // owns a Building with DefinitionId "ConstructionYard" and positive hit points.
                var teamsWithCY = new List<int>();
                var roster = authority.State.SnapshotRoster();
                var entities = authority.State.SnapshotEntities();

                for (int i = 0; i < roster.Count; i++)
                {
                    var r = roster[i];
                    if (r == null || !r.Participating) continue;
                    bool started = false;
                    for (int s = 0; s < startedTeams.Length; s++)
                        if (startedTeams[s] == r.Team) { started = true; break; }
                    if (!started) continue;

                    bool alreadyAdded = false;
                    // Each team is added once, even if several members own yards.
                    for (int a = 0; a < teamsWithCY.Count; a++)
                        if (teamsWithCY[a] == r.Team) { alreadyAdded = true; break; }
                    if (alreadyAdded) continue;

                    bool cyAlive = false;
                    for (int e = 0; e < entities.Count; e++)
                    {
                        var ent = entities[e];
                        if (ent.Key.Kind != EntityKind.Building) continue;
                        if (ent.Owner != r.Owner) continue;
                        if (ent.HitPoints <= 0.0) continue;
                        if (!string.Equals(ent.DefinitionId, "ConstructionYard", StringComparison.Ordinal)) continue;
                        cyAlive = true;
                        break;
                    }
                    if (cyAlive) teamsWithCY.Add(r.Team);
                }

                // For example, with started teams 1 and 2, if only team 2 keeps a yard, team 2
                // wins with reason "bases"; if both or neither keep one, the result is a draw with
                // reason "timeout".
                hasResult = true;
                if (teamsWithCY.Count == 1)
                {
                    winnerTeamResult = teamsWithCY[0];
                    isDrawResult = false;
                    resultReason = "bases";
                }
                else
                {
                    winnerTeamResult = 0;
                    isDrawResult = true;
                    resultReason = "timeout";
                }
                winnerTeam = winnerTeamResult;
                draw = isDrawResult;
                return true;
            }
            catch
            {
                hasResult = true;
                winnerTeamResult = 0;
                isDrawResult = true;
                resultReason = "timeout";
                winnerTeam = 0;
                draw = true;
                return true;
            }
        }

        /// <summary>
        /// Stops TryEvaluate from recording its own result after the host has decided the match.
        /// </summary>
        public void MarkDecidedByHost()
        {
            endedEarly = true;
        }

        /// <summary>
        /// Team 0 always reads as a draw, whatever the viewer's team. Reasons other than the three
        /// known ones are reported as "bases"; for example, (2, 1, "abandon") gives
        /// "defeat:abandon" and (1, 1, null) gives "victory:bases".
        /// </summary>
        public static string ResultCode(int winnerTeam, int viewerTeam, string reason)
        {
            string w = winnerTeam == 0 ? "draw" : (winnerTeam == viewerTeam ? "victory" : "defeat");
            string r = string.Equals(reason, "bases", StringComparison.Ordinal) ||
                       string.Equals(reason, "timeout", StringComparison.Ordinal) ||
                       string.Equals(reason, "abandon", StringComparison.Ordinal)
                       ? reason : "bases";
            return w + ":" + r;
        }

        /// <summary>
        /// Returns null unless the rules are valid, the match has ended, the biome is a known
        /// definition and the difficulty is one of the three listed names.
        /// </summary>
        public BlitzReplayMetadata CaptureReplay(string biome, int? seed, string difficulty)
        {
            if (!IsValid) return null;
            if (authority.State.Phase != MatchPhase.Ended) return null;
            BiomeDefinition bd;
            if (string.IsNullOrEmpty(biome) || !BiomeDefinitions.TryGet(biome, out bd)) return null;
            if (difficulty != "easy" && difficulty != "normal" && difficulty != "hard") return null;
            return new BlitzReplayMetadata(
                biome, seed, difficulty,
                MatchKind.Blitz, humanOwner,
                authority.State.ContentRevision, authority.State.RulesRevision,
                "1.1.0", 3L, initialStamp);
        }

        /// <summary>
        /// Non-finite or negative times are ignored.
        /// </summary>
        public void Tick(double dt, double now)
        {
            if (!CoreLimits.Finite(dt) || dt < 0.0 || !CoreLimits.Finite(now) || now < 0.0) return;
            if (!IsValid) return;

            if (authority.State.Phase == MatchPhase.Running && authority.State.Deadline.HasValue)
            {
                // Ends the match once the deadline is reached; the result itself is left for
                // TryEvaluate, which still accepts a time at or after the deadline.
                if (now >= authority.State.Deadline.Value)
                {
                    authority.End();
                    return;
                }
            }

            // A match seen as ended before its deadline, with no result recorded, is marked as
            // ended early.
            if (authority.State.Phase == MatchPhase.Ended && authority.State.Deadline.HasValue)
            {
                if (now < authority.State.Deadline.Value && !hasResult)
                    endedEarly = true;
            }
        }

        /// <summary>
        /// Invalidate can be called more than once, and any exception from unsubscribing is ignored
        /// so that the flag stays set.
        /// </summary>
        public void Invalidate()
        {
            if (invalidated) return;
            invalidated = true;
            try { authority.IdentityInvalidated -= OnIdentityInvalidated; } catch { }
        }
    }
}
