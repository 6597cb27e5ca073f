using System;

namespace QuariRen.Core.AI;

/// <summary>
/// The stock AI player: on every AI step it refreshes its blackboard and runs the behavior-tree
/// nodes, which act on the match only through commands submitted at the ingress.
/// </summary>
public sealed class BasicCommander
{
    private readonly ICommandIngress commands;
    private readonly IAiWorldView world;
    private readonly AiBlackboard blackboard;
    private readonly TickScheduler steps;
    private long sequence;

    public ActorContext Actor { get; }

    /// <summary>
    /// The tick rate is the period between AI steps in seconds, as GameDefinition's tick rates
    /// are.
    /// </summary>
    public BasicCommander(ActorContext actor, ICommandIngress commands, IAiWorldView world, string difficulty, double tickRate, AiPersonality personality)
    {
        Actor = actor ?? throw new ArgumentNullException(nameof(actor));
        this.commands = commands ?? throw new ArgumentNullException(nameof(commands));
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        steps = new TickScheduler(tickRate);
        blackboard = new AiBlackboard(this, world, difficulty, personality);
    }

    /// <summary>
    /// Army size that launches an attack wave: a rusher goes early, a turtle waits for more.
    /// </summary>
    private static int WaveSize(AiPersonality personality) =>
        personality == AiPersonality.Rush ? 4 : personality == AiPersonality.Turtle ? 10 : 6;

    /// <summary>
    /// The buildings ProduceNode trains from or reads, in the order of its checks; each comes after
    /// its prerequisite.
    /// </summary>
    private static readonly string[] ArmyBuildings = { "Barracks", "WarFactory", "CommunicationsCenter", "ServiceDepot", "Airfield" };

    /// <summary>
    /// Once EconomyNode's order is met (plant, refinery, harvesters, power), places the first
    /// missing army building, one a step; a turtle raises its two guard towers after the barracks.
    /// </summary>
    private static void PlaceArmyBuilding(AiBlackboard bb)
    {
        if (bb.IsUnderAttack || bb.EnergyDeficit || !bb.HasBuildingType("PowerPlant") || !bb.HasBuildingType("Refinery")
            || bb.OwnedHarvesterCount < Math.Max(bb.Personality == AiPersonality.Economy ? 3 : 2, bb.RefineryCount * 2)) return;
        foreach (string type in ArmyBuildings)
        {
            if (!bb.HasBuildingType(type)) { bb.TryBuild(type); return; }
            if (type == "Barracks" && bb.Personality == AiPersonality.Turtle && bb.GuardTowerCount < 2) { bb.TryBuild("GuardTower"); return; }
        }
    }

    /// <summary>
    /// Runs at most one AI step per call, once a full period has built up; time that cannot
    /// advance the step clock is ignored.
    /// </summary>
    public void Tick(double dt, double now)
    {
        if (!steps.CanAdvance(dt) || steps.Advance(dt).Count == 0) return;
        if (world.Phase != MatchPhase.Running || !CoreLimits.Finite(now)) return;
        AiBlackboard bb = blackboard;
        bb.Refresh(now);
        if (bb.AttackCooldown > 0) bb.AttackCooldown--;
        if (bb.DefendCooldown > 0) bb.DefendCooldown--;

        // Defense comes first; no wave leaves while the base is under attack.
        bool attackWave = false;
        if (bb.IsUnderAttack) DefendNode.Tick(bb);
        if (EconomyNode.Tick(bb) != BTStatus.Success) PlaceArmyBuilding(bb);
        ProduceNode.Tick(bb);
        CaptureNode.Tick(bb, now);
        McvNode.Tick(bb, now);
        if (!bb.IsUnderAttack && bb.ArmySize >= WaveSize(bb.Personality))
            attackWave = AttackNode.Attack(bb) == BTStatus.Success;
        SupplyNode.Tick(bb, now, attackWave);
    }

    /// <summary>
    /// Submits one command under this commander's own increasing sequence; true when the ingress
    /// accepted or queued it.
    /// </summary>
    public bool SubmitCommand(CommandKind kind, CommandPayload payload)
    {
        if (sequence < CoreLimits.MaxExactInteger) sequence++;
        CommandResult result = commands.Submit(Actor, new CommandRequest(world.MatchUid, world.Epoch, sequence, kind, payload));
        return result.Status == CommandStatus.Accepted || result.Status == CommandStatus.Queued;
    }
}
