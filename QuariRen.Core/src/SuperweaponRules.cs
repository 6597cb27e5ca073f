/*
 * Runs the ion and nuke superweapons as one command kind. Tick gives each participating owner a
 * cooldown per weapon, starts it once the owner has the matching building, and counts it down only
 * while that building stands and power is full. Validate checks clock, deadline, building, power,
 * charge and target bounds in that order. Commit repeats the check, resets the charge and
 * schedules work that calls DeliverStrike after the weapon's delay to apply damage through the
 * host effects. Launch and impact events go into a bounded queue that DrainReadouts empties, and
 * Invalidate, hooked to the authority's identity event, shuts the instance down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core;

public interface IAbilityHostEffects
{
    bool TryApplyAreaDamage(MatchStamp expected, long owner, WorldPosition center, double radius, double rawDamage, string weapon);
    bool TrySpawnUnit(MatchStamp expected, long owner, string definitionId, WorldPosition position, out EntityKey key);
    /// <summary>
    /// The default body refuses, so hosts without toxic zones need not implement it.
    /// </summary>
    bool TryAddToxicZone(MatchStamp expected, long owner, WorldPosition center, double radius) => false;
}

public sealed class AbilitySnapshot
{
    public MatchStamp Stamp { get; }
    public long Owner { get; }
    public CommandKind Kind { get; }
    public string Ability { get; }
    public double ReadyAt { get; }
    public bool Available { get; }
    public SafeRefusal Reason { get; }
    public bool Initialized { get; }
    public bool Unlocked { get; }
    public AbilitySnapshot(MatchStamp stamp, long owner, CommandKind kind, string ability, double readyAt, bool available, SafeRefusal reason, bool initialized=false,bool unlocked=false)
    { Stamp=stamp; Owner=owner; Kind=kind; Ability=ability; ReadyAt=readyAt; Available=available; Reason=reason; Initialized=initialized; Unlocked=unlocked; }
}

public sealed class AbilityReadout
{
    public MatchStamp Stamp { get; }
    public CommandKind Kind { get; }
    public long Owner { get; }
    public WorldPosition Position { get; }
    public double StartedAt { get; }
    public double ImpactAt { get; }
    public string CueId { get; }
    public WorldPosition? LaunchOrigin { get; }
    public AbilityReadout(MatchStamp stamp, CommandKind kind, long owner, WorldPosition position, double startedAt, double impactAt, string cueId, WorldPosition? launchOrigin=null)
    { Stamp=stamp; Kind=kind; Owner=owner; Position=position; StartedAt=startedAt; ImpactAt=impactAt; CueId=cueId; LaunchOrigin=launchOrigin; }
}

public sealed class SuperweaponRules : ICommandHandler
{
    /// <summary>
    /// Per-weapon numbers copied from the default game definition; LaunchCue names the launch
    /// readout, and ImpactWeapon names both the damage source and the impact readout.
    /// </summary>
    private sealed class WeaponSpec { public readonly string Key; public readonly double Cooldown; public readonly double Damage; public readonly double Radius; public readonly double Delay; public readonly string LaunchCue; public readonly string ImpactWeapon; public WeaponSpec(string key,double cooldown,double damage,double radius,double delay,string launchCue,string impactWeapon){Key=key;Cooldown=cooldown;Damage=damage;Radius=radius;Delay=delay;LaunchCue=launchCue;ImpactWeapon=impactWeapon;} }
    /// <summary>
    /// Remaining is seconds left to charge, ResetAt is the clock time of the last launch and caps
    /// the time Tick may credit, and Initialized stays false until the owner first has the weapon's
    /// source building.
    /// </summary>
    private sealed class WeaponCooldown { public double Remaining; public double ResetAt; public bool Initialized; }
    private sealed class OwnerSuperweaponState { public readonly Dictionary<string, WeaponCooldown> Cooldowns = new Dictionary<string, WeaponCooldown>(StringComparer.Ordinal); }
    private readonly MatchAuthority authority;
    private readonly BuildingRules buildings;
    private readonly EconomyRules economy;
    private readonly TeamVisibility visibility;
    private readonly IAbilityHostEffects effects;
    private readonly MatchStamp stamp;
    private readonly Dictionary<string, WeaponSpec> specs = new Dictionary<string, WeaponSpec>(StringComparer.Ordinal);
    private readonly Dictionary<long, OwnerSuperweaponState> ownerStates = new Dictionary<long, OwnerSuperweaponState>();
    /// <summary>
    /// Holds at most 256 readouts; Emit drops the oldest when full.
    /// </summary>
    private readonly Queue<AbilityReadout> readouts = new Queue<AbilityReadout>();
    /// <summary>
    /// -1 means no clock reading yet, so the first Tick takes dt as the elapsed time.
    /// </summary>
    private double lastTickNow = -1.0;
    private bool isValid = true;
    /// <summary>
    /// Only "ion" and "nuke" are registered, so any other ability name is refused. The subscription
    /// to IdentityInvalidated ends this instance when the authority's identity changes.
    /// </summary>
    public SuperweaponRules(MatchAuthority authority, BuildingRules buildings, EconomyRules economy, TeamVisibility visibility, IAbilityHostEffects effects)
    { this.authority=authority ?? throw new ArgumentNullException(nameof(authority)); this.buildings=buildings ?? throw new ArgumentNullException(nameof(buildings)); this.economy=economy ?? throw new ArgumentNullException(nameof(economy)); this.visibility=visibility; this.effects=effects ?? throw new ArgumentNullException(nameof(effects)); stamp=authority.State.Stamp; GameDefinition def=GameDefinition.Default; specs["ion"]=new WeaponSpec("ion", def.IonCooldown, def.IonDamage, def.IonRadius, def.IonDelay, "IonBeacon", "IonStrike"); specs["nuke"]=new WeaponSpec("nuke", def.NukeCooldown, def.NukeDamage, def.NukeRadius, def.NukeDelay, "NukeLaunch", "Nuke"); if(authority.TryNow(out double wall))lastTickNow=wall; authority.IdentityInvalidated+=Invalidate; }
    /// <summary>
    /// Every public path gates on this: the instance must not be invalidated, and the building and
    /// economy rules must be valid, share this authority and carry the stamp captured at
    /// construction.
    /// </summary>
    private bool IsActive()=>isValid && authority.IsCurrent(stamp) && buildings.IsValid && economy.IsValid && ReferenceEquals(buildings.Authority,authority) && ReferenceEquals(economy.Authority,authority) && buildings.Stamp.Equals(stamp) && economy.Stamp.Equals(stamp);
    /// <summary>
    /// The nuke needs a built NuclearSilo and any other ability a built CommunicationsCenter whose
    /// entity still exists with positive hit points; the first match's position becomes the launch
    /// point.
    /// </summary>
    private bool TryGetSource(long owner,string kind,out WorldPosition position)
    { position=default; string requiredBuilding = kind=="nuke"?"NuclearSilo":"CommunicationsCenter"; foreach(var building in buildings.SnapshotBuildings()) if(building.Owner==owner && building.DefinitionId==requiredBuilding && building.IsBuilt && authority.State.TryGetEntity(building.Key, out EntityState state) && state.HitPoints>0) { position=state.Position; return true;} return false; }
    /// <summary>
    /// Power counts as full only at an energy multiplier of 1.0 or more; any shortfall pauses
    /// charging and blocks launch.
    /// </summary>
    private bool HasPower(long owner)=>economy.GetEnergyMultiplier(owner)>=1.0;
    /// <summary>
    /// An empty ability name falls back to ion, and an unknown one refuses with
    /// MissingPrerequisites.
    /// </summary>
    private WeaponSpec? ResolveSpec(CommandExecution execution,out SafeRefusal refusal)
    { refusal=SafeRefusal.None; string ability=execution.Request.Payload.Ability; if(string.IsNullOrEmpty(ability))ability="ion"; if(!specs.TryGetValue(ability,out WeaponSpec? spec)){refusal=SafeRefusal.MissingPrerequisites;return null;} return spec; }
    public SafeRefusal Validate(CommandExecution execution)
    {
        if (execution==null) throw new ArgumentNullException(nameof(execution)); if(!ReferenceEquals(execution.State,authority.State)||!authority.Admitted(execution.Actor)||!authority.TryNow(out double now)||authority.State.Deadline.HasValue&&now>=authority.State.Deadline.Value) return SafeRefusal.MissingPrerequisites;
        if(!IsActive()) return SafeRefusal.MissingPrerequisites;
        if (execution.Request.Kind!=CommandKind.IonStrike) return SafeRefusal.MissingPrerequisites;
        WeaponSpec? spec=ResolveSpec(execution,out SafeRefusal specFailure); if(specFailure!=SafeRefusal.None||spec==null)return specFailure; long owner=execution.Actor.Owner;
        if(!TryGetSource(owner,spec.Key,out _)) return SafeRefusal.MissingPrerequisites;
        if(!HasPower(owner)) return SafeRefusal.LowPower;
        // Cooldowns exist only after Tick has seen this owner participating, so an owner never
        // ticked reads as charging. The 1e-8 margin absorbs rounding left by the subtraction in
        // Tick.
        if(!ownerStates.TryGetValue(owner,out OwnerSuperweaponState? ownerState)||!ownerState.Cooldowns[spec.Key].Initialized||ownerState.Cooldowns[spec.Key].Remaining>1e-8) return SafeRefusal.AbilityCharging;
        // Bounds are inclusive, so a target exactly on the map edge is accepted.
        var pos=execution.Request.Payload.Position; if(!pos.IsFinite||pos.X<0||pos.Z<0||pos.X>authority.State.MapWidth||pos.Z>authority.State.MapHeight)return SafeRefusal.InvalidPlacement;
        return SafeRefusal.None;
    }
    public void Commit(CommandExecution execution)
    {
        // Validation runs again here, so Commit alone never launches a command that Validate would
        // refuse.
        if(Validate(execution)!=SafeRefusal.None)return;
        if(!authority.TryNow(out double lockedNow))return;
        if(!authority.CheckDeadline(lockedNow))return;
        // The charge is reset before scheduling, and ResetAt is set to the launch time so the next
        // Tick cannot credit time from before the launch. The old values are kept for rollback.
        WeaponSpec spec=ResolveSpec(execution,out _)!; long owner=execution.Actor.Owner; if(!ownerStates.TryGetValue(owner,out OwnerSuperweaponState? ownerState)||!TryGetSource(owner,spec.Key,out WorldPosition launch))return; var cooldown=ownerState.Cooldowns[spec.Key]; double originalRemaining=cooldown.Remaining; double originalResetAt=cooldown.ResetAt; cooldown.Remaining=spec.Cooldown; cooldown.ResetAt=lockedNow;
        var position=execution.Request.Payload.Position;
        var work=new ScheduledStrikeWork(this,stamp,owner,spec,position);
        // If scheduling fails the saved cooldown is restored, so a strike that never happens costs
        // no charge.
        if(!authority.TrySchedule(lockedNow+spec.Delay,work,out _)) {cooldown.Remaining=originalRemaining;cooldown.ResetAt=originalResetAt;return;}
        // Only the nuke readout carries the source building's position as launch origin; ImpactAt
        // is the time the strike was scheduled for.
        Emit(new AbilityReadout(stamp,CommandKind.IonStrike,owner,position,lockedNow,lockedNow+spec.Delay,spec.LaunchCue,spec.Key=="nuke"?launch:null));
    }
    private sealed class ScheduledStrikeWork:IMatchScheduledWork
    { private readonly SuperweaponRules rules; private readonly MatchStamp stamp; private readonly long owner; private readonly WeaponSpec spec; private readonly WorldPosition position; public ScheduledStrikeWork(SuperweaponRules rules,MatchStamp stamp,long owner,WeaponSpec spec,WorldPosition position){this.rules=rules;this.stamp=stamp;this.owner=owner;this.spec=spec;this.position=position;} public void Execute(MatchAuthority authority){rules.DeliverStrike(stamp,owner,spec,position);} }
    /// <summary>
    /// Match, clock and owner are checked again at impact because they may have changed during the
    /// delay. A Syndicate owner's nuke deals 60 percent of its damage, so 1000 becomes 600, and
    /// also leaves a toxic zone of the same radius.
    /// </summary>
    private void DeliverStrike(MatchStamp expected,long owner,WeaponSpec spec,WorldPosition position)
    { if(!isValid || !authority.IsCurrent(expected) || !expected.Equals(stamp)) return; if(!authority.TryNow(out double now) || !authority.CheckDeadline(now)) return; if(!authority.State.TryGetPlayer(owner,out RosterEntry entry) || !entry.Participating) return; bool nukeLeech = spec.Key=="nuke" && entry.Faction==Faction.Syndicate; double damage = nukeLeech ? spec.Damage*0.6 : spec.Damage; effects.TryApplyAreaDamage(stamp,owner,position,spec.Radius,damage,spec.ImpactWeapon); if(nukeLeech)effects.TryAddToxicZone(stamp,owner,position,spec.Radius); Emit(new AbilityReadout(stamp,CommandKind.IonStrike,owner,position,now,now,spec.ImpactWeapon)); }
    public void Tick(double dt,double now)
    {
        // now must match the authority clock within 0.0001 and rise strictly across calls, so
        // replayed or out-of-order ticks do nothing. Credited time is the smaller of dt and the
        // real gap since the last tick: dt 0.5 after a 0.3-second gap credits 0.3.
        if(!Core.CoreLimits.Finite(dt)||!Core.CoreLimits.Finite(now)||dt<0||now<0)return; if(!IsActive())return; if(!authority.TryNow(out double real) || Math.Abs(real-now)>0.0001 || (lastTickNow>=0.0 && now<=lastTickNow))return; double elapsed=lastTickNow<0.0?dt:now-lastTickNow;lastTickNow=now; if(!authority.CheckDeadline(now))return; double useful=Math.Min(dt,elapsed);
        var roster=authority.State.SnapshotRoster();
        for(int i=0;i<roster.Count;i++)
        {
            // A participating owner seen for the first time gets both cooldowns uninitialized.
            var entry=roster[i]; if(!entry.Participating)continue; long owner=entry.Owner; if(!ownerStates.TryGetValue(owner,out OwnerSuperweaponState? ownerState)) {ownerState=new OwnerSuperweaponState();ownerState.Cooldowns["ion"]=new WeaponCooldown();ownerState.Cooldowns["nuke"]=new WeaponCooldown();ownerStates[owner]=ownerState;} bool powered=HasPower(owner);
            foreach(var pair in specs)
            {
                // First sight of the source building starts the cooldown at full length, so a new
                // building never fires at once. Each step subtracts the credited time but no more
                // than has passed since ResetAt: a launch at 100 and a Tick at 100.2 crediting 0.5
                // removes only 0.2. The result never drops below zero.
                bool source=TryGetSource(owner,pair.Key,out _); var cooldown=ownerState.Cooldowns[pair.Key]; if(!cooldown.Initialized&&source){cooldown.Initialized=true;cooldown.Remaining=pair.Value.Cooldown;} if(cooldown.Initialized&&source&&powered)cooldown.Remaining=Math.Max(0.0,cooldown.Remaining-Math.Min(useful,Math.Max(0.0,now-cooldown.ResetAt)));
            }
        }
    }
    /// <summary>
    /// Returns at once if already invalidated; otherwise it drops all charge state and queued
    /// readouts and unsubscribes, after which IsActive stays false.
    /// </summary>
    public void Invalidate(){ if(!isValid)return; isValid=false; ownerStates.Clear(); readouts.Clear(); authority.IdentityInvalidated-=Invalidate; }
    public ReadOnlyCollection<AbilitySnapshot> SnapshotAbilities()
    {
        var result=new List<AbilitySnapshot>(); if(!IsActive())return result.AsReadOnly(); if(!authority.TryNow(out double now) || authority.State.Deadline.HasValue&&now>=authority.State.Deadline.Value)return result.AsReadOnly(); var roster=authority.State.SnapshotRoster();
        for(int i=0;i<roster.Count;i++)
        {
            var entry=roster[i]; if(!entry.Participating)continue; long owner=entry.Owner; bool power=HasPower(owner); bool found=ownerStates.TryGetValue(owner,out OwnerSuperweaponState? ownerState);
            foreach(var pair in specs)
            {
                // Refusal follows the same precedence as Validate: missing building, then low
                // power, then charging. An uninitialized cooldown reports the full cooldown as
                // remaining.
                string ability=pair.Key; WeaponSpec spec=pair.Value; bool source=TryGetSource(owner,ability,out _); bool initialized=found&&ownerState!.Cooldowns[ability].Initialized; double remaining=initialized?ownerState!.Cooldowns[ability].Remaining:spec.Cooldown; var refusal=SafeRefusal.None; if(!source)refusal=SafeRefusal.MissingPrerequisites; else if(!power)refusal=SafeRefusal.LowPower; else if(!initialized||remaining>1e-8)refusal=SafeRefusal.AbilityCharging; bool available=source&&power&&initialized&&remaining<=1e-8;
                // ReadyAt is now plus remaining; clamping now first keeps the sum from
                // overflowing. With now 100 and 30 seconds left it is 130.
                result.Add(new AbilitySnapshot(stamp,owner,CommandKind.IonStrike,ability,Math.Min(double.MaxValue-remaining,now)+remaining,available,refusal,initialized,source));
            }
        }
        return result.AsReadOnly();
    }
    private void Emit(AbilityReadout readout){ if(readouts.Count>=256)readouts.Dequeue(); readouts.Enqueue(readout); }
    /// <summary>
    /// Takes up to budget readouts, oldest first, and leaves the rest queued for the next call.
    /// </summary>
    public IReadOnlyList<AbilityReadout> DrainReadouts(int budget=64){ if(budget<1||budget>256)throw new ArgumentOutOfRangeException(nameof(budget)); var result=new List<AbilityReadout>(); while(readouts.Count>0&&result.Count<budget)result.Add(readouts.Dequeue()); return result.AsReadOnly(); }
}
