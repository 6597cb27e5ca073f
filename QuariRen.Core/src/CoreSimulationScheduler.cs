using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core
{
    /// <summary>Result of one step: the jobs that failed and the number of attempted callbacks.</summary>
    public sealed class FrameResult
    {
        public FrameStatus Status { get; }
        /// <summary>Jobs that threw an exception; the scheduler continues.</summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<SimulationJob> FailedJobs { get; }
        /// <summary>Callbacks invoked, including failures; reentrant and rejected frames count zero.</summary>
        public int AttemptedCallbacks { get; }
        internal FrameResult(FrameStatus status, List<SimulationJob> failed, int callbacks)
        { Status = status; FailedJobs = failed.AsReadOnly(); AttemptedCallbacks = callbacks; }
    }

    /// <summary>
    /// Core-owned scheduler speaking only with ISimulationJobs. Orders command drain, cadences
    /// (movement 10Hz, combat 2Hz, economy 1Hz, AI 1Hz, replication 10Hz), pauses gameplay,
    /// rejects invalid elapsed time, isolates job failures and protects against reentry. Never sleeps.
    /// </summary>
    public sealed class CoreSimulationScheduler
    {
        private readonly MatchAuthority authority;
        private readonly CommandRouter commands;
        private readonly ISimulationJobs jobs;
        private readonly TickScheduler movement, combat, harvester, support, crates, economy, ai;
        private readonly TickScheduler flow, charge, replication;
        private readonly TickScheduler[] all;
        private readonly TickScheduler[] gameplay;
        private MatchStamp lastStamp;
        private bool stepping, frameClockFailure;
        public CoreSimulationScheduler(MatchAuthority authority, CommandRouter commands, ISimulationJobs jobs,
            double movementPeriod = 0.1, double combatPeriod = 0.5, double harvesterPeriod = 0.5,
            double economyPeriod = 1, double aiPeriod = 1, double replicationPeriod = 0.1)
        {
            this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
            this.commands = commands ?? throw new ArgumentNullException(nameof(commands));
            if (!commands.BelongsTo(authority)) throw new ArgumentException("Router must belong to this match.");
            this.jobs = jobs ?? throw new ArgumentNullException(nameof(jobs));
            movement = new TickScheduler(movementPeriod, 0, 2); combat = new TickScheduler(combatPeriod, 0.025, 2);
            harvester = new TickScheduler(harvesterPeriod, 0.15); support = new TickScheduler(0.5, 0.25);
            crates = new TickScheduler(movementPeriod, 0.05);
            economy = new TickScheduler(economyPeriod, 0.3); ai = new TickScheduler(aiPeriod, 0.65);
            flow = new TickScheduler(economyPeriod, 0.3); charge = new TickScheduler(0.5, 0.35);
            replication = new TickScheduler(replicationPeriod);
            gameplay = new[] { movement, combat, harvester, support, crates, economy, ai };
            all = new[] { movement, combat, harvester, support, crates, economy, ai, flow, charge, replication };
        }

        /// <summary>Checks the deadline and whether the frame is still current; flags a clock failure.</summary>
        private bool Current(MatchStamp frame)
        {
            if (!authority.TryNow(out var frameNow)) { frameClockFailure = true; return false; }
            authority.CheckDeadline(frameNow);
            return authority.IsCurrent(frame);
        }

        /// <summary>Runs one deterministic step with a finite nonnegative elapsed time, without sleeping, with isolated jobs.</summary>
        public FrameResult Step(double dt)
        {
            var failed = new List<SimulationJob>();
            // Reentrance returns before reading cadence state or the clock.
            if (stepping) return new FrameResult(FrameStatus.Reentrant, failed, 0);
            // Every clock must accept dt before any advances, so a rejected frame leaves all
            // cadences untouched.
            foreach (var c in all) if (!c.CanAdvance(dt)) return new FrameResult(FrameStatus.InvalidElapsedTime, failed, 0);
            if (!authority.TryNow(out var frameTime)) return new FrameResult(FrameStatus.ClockFailure, failed, 0);
            authority.CheckDeadline(frameTime);
            stepping = true; frameClockFailure = false;
            int callbacks = 0;
            try
            {
                // Commands are drained before the stamp and phase are read, so a command can start
                // or change a match for this frame.
                commands.Drain(64);
                MatchStamp frame = authority.State.Stamp;
                var running = authority.State.Phase == MatchPhase.Running;
                // A new running match restarts gameplay phases so cadences are aligned from its
                // first frame.
                if (running && !lastStamp.Equals(frame))
                {
                    foreach (var c in gameplay) c.Reset();
                    charge.ClearElapsed();
                    lastStamp = frame;
                }
                if (running)
                {
                    // Navigation runs before movement; SpatialSync follows movement and construction.
                    Run(SimulationJob.Navigation, dt, true);
                    Cadence(movement, [SimulationJob.Movement, SimulationJob.Construction]);
                    Run(SimulationJob.SpatialSync, dt, true);
                    // Scheduled work is only drained while the frame is still current and the
                    // clock is readable.
                    if (Current(frame)) authority.DrainScheduled(64);
                    Cadence(combat, [SimulationJob.Combat, SimulationJob.Fog]);
                    Cadence(harvester, [SimulationJob.Harvester]);
                    Cadence(support, [SimulationJob.Support, SimulationJob.Training, SimulationJob.Sandbox]);
                    var cr = crates.Advance(dt);
                    // Crate clock advances every running frame, but crates only run outside
                    // training and sandbox matches.
                    if (authority.State.Kind != MatchKind.Training && authority.State.Kind != MatchKind.Sandbox && cr.Count > 0)
                        Run(SimulationJob.Crates, cr.StepSeconds, true);
                    // Production runs within the economy cadence (phase 0.3), before AI.
                    Cadence(economy, [SimulationJob.EconomyIncludingProduction]);
                    Cadence(ai, [SimulationJob.Ai]);
                }
                else
                {
                    // Not running (waiting, countdown, ended or paused): gameplay clocks do not accumulate.
                    foreach (var c in gameplay) c.Reset(); charge.ClearElapsed();
                }
                // Game flow, superweapon charge and replication keep running outside the running phase.
                var f = flow.Advance(dt);
                if (f.Count > 0) Run(SimulationJob.GameFlow, f.StepSeconds);
                var ch = charge.Advance(dt);
                if (ch.Count > 0) Run(SimulationJob.SuperweaponStatus, ch.StepSeconds);
                var r = replication.Advance(dt);
                if (r.Count > 0) Run(SimulationJob.Replication, r.StepSeconds);
                return new FrameResult(frameClockFailure ? FrameStatus.ClockFailure : FrameStatus.Advanced, failed, callbacks);

                void Run(SimulationJob job, double step, bool requireRunning = false)
                {
                    // After one clock failure no further job runs this frame; gameplay jobs also
                    // stop once the frame is no longer current.
                    if (frameClockFailure || requireRunning && !Current(frame)) return; callbacks++;
                    // A throwing job is recorded and the remaining jobs still run.
                    try { jobs.Run(job, step); } catch { failed.Add(job); }
                }
                void Cadence(TickScheduler clock, SimulationJob[] jobGroup)
                {
                    // Each tick runs the whole group in order before the next tick, e.g. Movement,
                    // Construction, Movement, Construction.
                    var a = clock.Advance(dt); for (int i = 0; i < a.Count; i++) foreach (var job in jobGroup) Run(job, a.StepSeconds, true);
                }
            }
            finally { stepping = false; }
        }

        /// <summary>Movement seconds dropped by catch-up saturation.</summary>
        public double MovementDroppedSeconds => movement.DroppedSeconds;

        /// <summary>Remainder of the movement accumulator; sub-tick fractions are preserved.</summary>
        public double MovementRemainder => movement.Remainder;
    }
}
