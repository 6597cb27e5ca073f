/*
 * Moves one tank toward a chosen map point at a fixed speed, in fixed ticks whose length is the
 * definitions' MovementTickRate. Advance turns elapsed time into whole ticks through a carried
 * accumulator, runs at most two of them and counts the rest as dropped. Each tick it runs calls
 * ExecuteStep, which sweeps that tick's leg against one inflated rectangular obstacle and stops
 * the tank just short of it. SetMoveTarget and Reset check positions against the map bounds and
 * the same obstacle before they write any state.
 */
using System;
using QuariRen.Definitions;

namespace QuariRen.Core;

/// <summary>
/// Deterministic tank-pilot simulation with fixed ticks and bounded catch-up.
/// </summary>
public sealed class PilotSimulation
{
    private readonly GameDefinition _definitions;
    private readonly double _speed;
    /// <summary>
    /// Caps one Advance call at a day of elapsed time; a larger delta is refused without touching
    /// any state.
    /// </summary>
    private const double MaxAdvanceSeconds = 86400.0;
    /// <summary>
    /// Upper bounds on total accepted seconds and on executed plus dropped steps; Advance refuses
    /// any call that would cross them, so the counters cannot grow without limit.
    /// </summary>
    private const double MaxClockSeconds = 315_360_000.0;
    private const long MaxCountedSteps = 315_360_000_000L;

    public PilotSimulation(GameDefinition? definitions = null)
    {
        _definitions = definitions ?? GameDefinition.Default;
        // Distance moved per second of simulated time; each tick moves the tank at most 16 times
        // the tick length.
        _speed = 16.0;
    }

    public double StartingCredits => _definitions.StartingCredits;

    private double _tankX = 180.0;
    private double _tankZ = 180.0;
    private double _targetX = 180.0;
    private double _targetZ = 180.0;
    private double _headingRadians;
    private bool _isMoving;
    
    /// <summary>
    /// Leftover seconds smaller than one tick, carried into the next Advance call.
    /// </summary>
    private double _acc;
    private double _droppedTime;
    private long _executedSteps;
    private long _totalDroppedSteps;
    /// <summary>
    /// Sum of every accepted dt since the last Reset, checked against MaxClockSeconds.
    /// </summary>
    private double _acceptedSeconds;

    public double DroppedTime => _droppedTime;
    public long ExecutedSteps => _executedSteps;
    public long TotalDroppedSteps => _totalDroppedSteps;

    public double Accumulator => _acc;

    public PilotTankSnapshot GetTankSnapshot()
        => new(_tankX, _tankZ, _headingRadians, _isMoving);

    /// <summary>
    /// Obstacle model: one barracks footprint, inflated by the tank clearance radius.
    /// </summary>
    public const double BarracksMinX = 199.33333333333334, BarracksMaxX = 220.66666666666666;
    public const double BarracksMinZ = 183.0, BarracksMaxZ = 207.0;
    public const double TankClearanceRadius = 6.0;
    /// <summary>
    /// With these values the blocked box spans X from about 193.33 to 226.67 and Z from 177 to 213,
    /// so the default start at (180, 180) lies outside it.
    /// </summary>
    public const double ObstacleMinX = BarracksMinX - TankClearanceRadius, ObstacleMaxX = BarracksMaxX + TankClearanceRadius;
    public const double ObstacleMinZ = BarracksMinZ - TankClearanceRadius, ObstacleMaxZ = BarracksMaxZ + TankClearanceRadius;
    /// <summary>
    /// Gap left between a stopped tank and the obstacle edge, so the stop point does not land on
    /// the inclusive boundary that IsPointBlocked treats as blocked.
    /// </summary>
    private const double StopClearanceEpsilon = 1e-4;

    public static bool IsPointBlocked(double x, double z)
    {
        // Non-finite coordinates count as blocked, and the bounds are inclusive, so a point
        // exactly on an edge is blocked.
        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(z) || double.IsInfinity(z))
            return true;
        return x >= ObstacleMinX && x <= ObstacleMaxX
           && z >= ObstacleMinZ && z <= ObstacleMaxZ;
    }

    public double TargetX => _targetX;
    public double TargetZ => _targetZ;

    public bool SetMoveTarget(double targetX, double targetZ)
    {
        // Each rejection returns false before any field is written, so the previous target and
        // movement state stay intact.
        if (double.IsNaN(targetX) || double.IsInfinity(targetX) || double.IsNaN(targetZ) || double.IsInfinity(targetZ))
            return false;
        // Only the target point is checked; the straight path to it may still cross the obstacle,
        // and ExecuteStep handles that by stopping short.
        if (targetX < 0 || targetX > _definitions.MapWidth || targetZ < 0 || targetZ > _definitions.MapHeight)
            return false;
        if (IsPointBlocked(targetX, targetZ))
            return false;

        _targetX = targetX;
        _targetZ = targetZ;
        var dx = _targetX - _tankX;
        var dz = _targetZ - _tankZ;
        // A squared distance above 1e-6 means a gap of more than 0.001 units; a closer target is
        // stored but leaves the tank idle.
        _isMoving = (dx * dx + dz * dz) > 1e-6;
        return true;
    }

    /// <summary>
    /// Advance the simulation by dt seconds.
    /// Computes sub-steps, caps catch-up time to 2 ticks, and drops the rest.
    /// </summary>
    /// <param name="dt">Delta time in seconds.</param>
    /// <returns>Number of sub-steps executed this cycle (capped at 2).</returns>
    public int Advance(double dt)
    {
        // Invalid or out-of-range calls return 0 before any state is written, so they change
        // neither the accumulator nor the clock.
        if (double.IsNaN(dt) || double.IsInfinity(dt) || dt < 0)
            return 0;
        var stepDt = _definitions.MovementTickRate;
        if (dt > MaxAdvanceSeconds || _acceptedSeconds > MaxClockSeconds - dt
            || double.IsNaN(stepDt) || double.IsInfinity(stepDt) || stepDt <= 0)
            return 0;
        var units = _acc + dt;
        // The 1e-9 nudge absorbs rounding: with a 0.1 s tick, 0.3 / 0.1 evaluates to
        // 2.9999999999999996 and would floor to 2 instead of 3.
        var count = Math.Floor((units + 1e-9) / stepDt);
        // The bounds are checked on the double before the cast to long, which keeps executed plus
        // dropped steps within MaxCountedSteps.
        if (count > 315_360_000_000.0 || count > MaxCountedSteps - _executedSteps - _totalDroppedSteps)
            return 0;
        var steps = (long)count;
        _acceptedSeconds += dt;
        // Clamped at zero because the nudge above can count a step whose time slightly exceeds
        // units, which would leave a tiny negative remainder.
        _acc = Math.Max(0.0, units - steps * stepDt);

        if (steps < 1)
            return 0;

        // Example with a 0.1 s tick and an empty accumulator: Advance(0.55) counts 5 steps and
        // keeps 0.05 s. Two steps run, three are dropped, and 0.3 s is added to DroppedTime;
        // dropped steps never move the tank.
        var maxSteps = Math.Min(steps, 2L);
        var dropped = steps - maxSteps;
        _totalDroppedSteps += dropped;
        _droppedTime += dropped * stepDt;

        for (var i = 0; i < (int)maxSteps; i++)
        {
            ExecuteStep(stepDt);
            _executedSteps++;
        }

        return (int)maxSteps;
    }

    /// <summary>
    /// Slab sweep against the Barracks AABB inflated by TankClearanceRadius.
    /// </summary>
    private static bool SweepSegment(double startX, double startZ, double endX, double endZ, out double hitT)
    {
        // The parameter t runs from 0 at the segment start to 1 at its end; hitT stays 1 when the
        // segment misses.
        hitT = 1.0;
        var dx = endX - startX;
        var dz = endZ - startZ;
        var tEnter = 0.0;
        var tExit = 1.0;

        // A leg with no X movement can only hit if it already lies inside the box's X slab, since
        // no value of t can bring it in.
        if (Math.Abs(dx) < 1e-12)
        {
            if (startX < ObstacleMinX || startX > ObstacleMaxX) return false;
        }
        else
        {
            var inv = 1.0 / dx;
            var t1 = (ObstacleMinX - startX) * inv;
            var t2 = (ObstacleMaxX - startX) * inv;
            var lo = Math.Min(t1, t2);
            var hi = Math.Max(t1, t2);
            // Each axis narrows the interval [tEnter, tExit]; if that interval becomes empty, the
            // leg never overlaps both slabs at once.
            tEnter = Math.Max(tEnter, lo);
            tExit = Math.Min(tExit, hi);
            if (tEnter > tExit) return false;
        }

        if (Math.Abs(dz) < 1e-12)
        {
            if (startZ < ObstacleMinZ || startZ > ObstacleMaxZ) return false;
        }
        else
        {
            var inv = 1.0 / dz;
            var t1 = (ObstacleMinZ - startZ) * inv;
            var t2 = (ObstacleMaxZ - startZ) * inv;
            var lo = Math.Min(t1, t2);
            var hi = Math.Max(t1, t2);
            tEnter = Math.Max(tEnter, lo);
            tExit = Math.Min(tExit, hi);
            if (tEnter > tExit) return false;
        }

        hitT = tEnter;
        return true;
    }

    private void ExecuteStep(double stepDt)
    {
        if (!_isMoving) return;

        var dx = _targetX - _tankX;
        var dz = _targetZ - _tankZ;
        var distance = Math.Sqrt(dx * dx + dz * dz);

        if (distance < 1e-9)
        {
            _tankX = _targetX;
            _tankZ = _targetZ;
            _isMoving = false;
            return;
        }

        // Heading is measured from +Z toward +X, so a target straight along +X gives π/2. It is
        // updated even when this tick ends blocked.
        _headingRadians = Math.Atan2(dx, dz);

        var travel = _speed * stepDt;
        // When the remaining distance fits within this tick's travel, the leg ends exactly on the
        // target instead of overshooting it.
        var arrivesThisStep = distance <= travel;
        var endX = arrivesThisStep ? _targetX : _tankX + (dx / distance) * travel;
        var endZ = arrivesThisStep ? _targetZ : _tankZ + (dz / distance) * travel;

        if (SweepSegment(_tankX, _tankZ, endX, endZ, out var hitT))
        {
            var legLength = Math.Sqrt((endX - _tankX) * (endX - _tankX) + (endZ - _tankZ) * (endZ - _tankZ));
            var stopDistance = hitT * legLength;
            // Example: a 1.6-unit leg hit at t 0.5 stops 0.8 − 0.0001 = 0.7999 units along it. A
            // hit within the epsilon, such as a leg that starts inside the box, leaves the tank in
            // place.
            var allowed = Math.Max(0.0, stopDistance - StopClearanceEpsilon);
            if (legLength > 1e-9 && allowed > 0)
            {
                var frac = allowed / legLength;
                _tankX += (endX - _tankX) * frac;
                _tankZ += (endZ - _tankZ) * frac;
            }
            // Any hit ends movement while the target stays as it was, so the tank only moves again
            // after a new SetMoveTarget.
            _isMoving = false;
            return;
        }

        if (arrivesThisStep)
        {
            _tankX = _targetX;
            _tankZ = _targetZ;
            _isMoving = false;
            return;
        }

        _tankX = endX;
        _tankZ = endZ;
    }

    /// <summary>
    /// Reset to a neutral state with a fresh deterministic pilot start.
    /// </summary>
    public void Reset(
        double initialX = 180.0,
        double initialZ = 180.0)
    {
        // All checks run before any field is written, so a call that throws leaves the previous
        // state intact.
        if (double.IsNaN(initialX) || double.IsInfinity(initialX)
            || double.IsNaN(initialZ) || double.IsInfinity(initialZ)
            || initialX < 0 || initialX > _definitions.MapWidth
            || initialZ < 0 || initialZ > _definitions.MapHeight)
            throw new ArgumentOutOfRangeException(nameof(initialX), "Reset must be finite and inside the map.");
        if (IsPointBlocked(initialX, initialZ))
            throw new ArgumentOutOfRangeException(nameof(initialX), "Reset position cannot be inside an obstructed area.");
        _acceptedSeconds = 0.0;
        _tankX = initialX;
        _tankZ = initialZ;
        _targetX = initialX;
        _targetZ = initialZ;
        _headingRadians = 0;
        _isMoving = false;
        _acc = 0;
        _droppedTime = 0;
        _executedSteps = 0;
        _totalDroppedSteps = 0;
    }

    /// <summary>
    /// Run a synchronous diagnostic probe verifying pacing logic.
    /// </summary>
    public static void RunDiagnosticProbe(Action<string> log)
    {
        var sim = new PilotSimulation();
        int pulled = sim.Advance(0.55);
        // The expected figures are fixed text in the message; nothing compares them with the
        // measured values. A null log is ignored.
        log?.Invoke($"[PilotSimulation Probe] Advance(0.55) -> executed {pulled} steps (expected 2), dropped {sim.DroppedTime:F3}s (expected 0.300s)");
    }
}
