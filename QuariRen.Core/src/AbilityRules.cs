/*
 * Tracks timed speed abilities for units, such as sprint and turbo escape, as a per-unit record of
 * when the boost ends and when the unit may use its ability again. Validate judges a
 * UseUnitAbility command against the whole owned selection, and Commit re-runs it before writing
 * records for each unit that is ready. GetSpeedMultiplier and SnapshotAbilities read those
 * records. Tick drops records once their cooldown has passed or the unit is gone. Invalidate
 * clears everything when the authority's identity changes.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using QuariRen.Definitions;
namespace QuariRen.Core {
/// <summary>
/// Immutable view of one tracked unit; SpeedMultiplier here is already 1 once the active window has
/// passed.
/// </summary>
public sealed class UnitAbilitySnapshot{public MatchStamp Stamp{get;}public EntityKey Unit{get;}public UnitAbilityKind Kind{get;}public double ActiveUntil{get;}public double ReadyAt{get;}public double SpeedMultiplier{get;}
 public UnitAbilitySnapshot(MatchStamp stamp,EntityKey unit,UnitAbilityKind kind,double activeUntil,double readyAt,double speedMultiplier){Stamp=stamp;Unit=unit;Kind=kind;ActiveUntil=activeUntil;ReadyAt=readyAt;SpeedMultiplier=speedMultiplier;}
}
public sealed class UnitAbilityRules : ICommandHandler {
 /// <summary>
 /// ActiveUntil ends the speed boost and ReadyAt ends the cooldown; a record stays in the
 /// dictionary until ReadyAt, not just until ActiveUntil.
 /// </summary>
 sealed class ActiveTrack{public UnitAbilityKind Kind;public double ActiveUntil,ReadyAt,Multiplier;}
 readonly Dictionary<EntityKey,ActiveTrack> tracks=new Dictionary<EntityKey,ActiveTrack>();
 /// <summary>
 /// lastTickNow of -1 means no tick has run yet; stamp is the authority identity captured at
 /// construction.
 /// </summary>
 readonly MatchAuthority authority; readonly HarvesterRules harvesters; readonly MatchStamp stamp; double lastTickNow=-1;bool isValid=true;
 public UnitAbilityRules(MatchAuthority authority,HarvesterRules harvesters){ if(authority==null)throw new ArgumentNullException("authority");if(harvesters==null)throw new ArgumentNullException("harvesters");this.authority=authority;this.harvesters=harvesters;stamp=authority.State.Stamp;authority.IdentityInvalidated+=Invalidate; }
 /// <summary>
 /// The harvester rules must share this authority and stamp, because Commit hands TurboEscape
 /// requests to them.
 /// </summary>
 bool IsActive(){return isValid&&authority.IsCurrent(stamp)&&harvesters.IsValid&&ReferenceEquals(harvesters.Authority,authority)&&harvesters.Stamp.Equals(stamp);}
 public SafeRefusal Validate(CommandExecution execution){
  // An empty ability name matches any unit ability; otherwise only the exact names Sprint or
  // TurboEscape pass.
  if(execution==null)throw new ArgumentNullException("execution");if(!IsActive())return SafeRefusal.MissingPrerequisites;if(execution.Request.Kind!=CommandKind.UseUnitAbility)return SafeRefusal.MissingPrerequisites;double now;if(!authority.TryNow(out now)||!ReferenceEquals(execution.State,authority.State)||!authority.Admitted(execution.Actor)||(authority.State.Deadline!=null&&now>=authority.State.Deadline.Value))return SafeRefusal.MissingPrerequisites;string ability=execution.Request.Payload.Ability;if(!string.IsNullOrEmpty(ability)&&ability!="Sprint"&&ability!="TurboEscape")return SafeRefusal.MissingPrerequisites;
  int eligible=0;int charging=0;
  foreach(EntityKey key in execution.OwnedSelection){
   EntityState state;if(!authority.State.TryGetEntity(key,out state)||state.HitPoints<=0)continue;UnitDefinition def;if(!UnitDefinitions.TryGet(state.DefinitionId,out def)||def.Ability==null)continue;UnitAbilityDefinition abilityDef=def.Ability;
   if(!string.IsNullOrEmpty(ability)&&!string.Equals(abilityDef.Name.ToString(),ability,StringComparison.Ordinal))continue;
   // A definition counts only with finite values, a positive duration, a cooldown no shorter than
   // the duration, a multiplier of at least 1, and finite end times.
   ActiveTrack tr;if(!CoreLimits.Finite(abilityDef.Duration)||!CoreLimits.Finite(abilityDef.Cooldown)||!CoreLimits.Finite(abilityDef.SpeedMultiplier)||abilityDef.Duration<=0||abilityDef.Cooldown<abilityDef.Duration||abilityDef.SpeedMultiplier<1||!CoreLimits.Finite(now+abilityDef.Duration)||!CoreLimits.Finite(now+abilityDef.Cooldown))continue;
   // The 1e-08 slack means a unit whose ReadyAt is within 1e-08 of now already counts as ready.
   eligible++;if(tracks.TryGetValue(key,out tr)&&now<tr.ReadyAt-1e-08)charging++;
  }
  // A single ready unit is enough: with 3 eligible units and 2 charging, the result is None; only
  // when all eligible units are charging is AbilityCharging returned.
  if(eligible==0)return SafeRefusal.MissingPrerequisites;if(charging==eligible)return SafeRefusal.AbilityCharging;return SafeRefusal.None;
 }
 public void Commit(CommandExecution execution){
  // Commit repeats Validate, so a refused command changes no state.
  if(Validate(execution)!=SafeRefusal.None)return;
  double now;if(!authority.TryNow(out now))return;if(!authority.CheckDeadline(now))return;
  string ability=execution.Request.Payload.Ability;
  foreach(EntityKey key in execution.OwnedSelection){
   EntityState state;if(!authority.State.TryGetEntity(key,out state)||state.HitPoints<=0)continue;UnitDefinition def;if(!UnitDefinitions.TryGet(state.DefinitionId,out def)||def.Ability==null)continue;UnitAbilityDefinition abilityDef=def.Ability;
   if(!string.IsNullOrEmpty(ability)&&!string.Equals(abilityDef.Name.ToString(),ability,StringComparison.Ordinal))continue;
   // Charging units are skipped one by one and keep their existing cooldown.
   ActiveTrack prev;if(tracks.TryGetValue(key,out prev)&&now<prev.ReadyAt-1e-08)continue;
   if(!CoreLimits.Finite(abilityDef.Duration)||!CoreLimits.Finite(abilityDef.Cooldown)||!CoreLimits.Finite(abilityDef.SpeedMultiplier)||abilityDef.Duration<0||abilityDef.Cooldown<0||abilityDef.SpeedMultiplier<=0)continue;
   double until=now+abilityDef.Duration,ready=now+abilityDef.Cooldown;if(!CoreLimits.Finite(until)||!CoreLimits.Finite(ready))continue;
   // New units are refused once 16384 are tracked, but an already tracked unit may still be
   // renewed.
   if(!tracks.ContainsKey(key)&&tracks.Count>=16384)continue;
   // A harvester's TurboEscape is recorded only if the harvester rules accept it; otherwise no
   // cooldown starts.
   if(abilityDef.Name==UnitAbilityKind.TurboEscape&&def.IsHarvester&&!harvesters.TryTurboEscape(stamp,key))continue;
   // Example: at now=100 with Duration 3 and Cooldown 10, the boost lasts until 103 and the unit
   // is ready again at 110.
   tracks[key]=new ActiveTrack{Kind=abilityDef.Name,ActiveUntil=until,ReadyAt=ready,Multiplier=abilityDef.SpeedMultiplier};
  }
 }
 public double GetSpeedMultiplier(MatchStamp expected,EntityKey unit,double now){
  // Any stale stamp, non-running phase, past deadline, or a now more than 0.0001 from the
  // authority clock yields the neutral multiplier 1.
  if(!IsActive()||!authority.IsCurrent(expected)||!expected.Equals(stamp))return 1;if(authority.State.Phase!=MatchPhase.Running)return 1;if(!CoreLimits.Finite(now)||now<0)return 1;double w;if(!authority.TryNow(out w)||Math.Abs(w-now)>0.0001)return 1;if(authority.State.Deadline!=null&&now>=authority.State.Deadline.Value)return 1;
  EntityState state;if(!unit.IsValid||!authority.State.TryGetEntity(unit,out state)||state.HitPoints<=0)return 1;
  ActiveTrack tr;if(tracks.TryGetValue(unit,out tr)&&now<tr.ActiveUntil)return tr.Multiplier;return 1;
 }
 public ReadOnlyCollection<UnitAbilitySnapshot> SnapshotAbilities(){
  List<UnitAbilitySnapshot> list=new List<UnitAbilitySnapshot>();if(!IsActive())return list.AsReadOnly();double now;if(!authority.TryNow(out now)||(authority.State.Deadline!=null&&now>=authority.State.Deadline.Value))return list.AsReadOnly();
  // Lists only units still cooling down; after ActiveUntil the reported multiplier drops to 1.
  foreach(KeyValuePair<EntityKey,ActiveTrack> kv in tracks){EntityState state;if(!authority.State.TryGetEntity(kv.Key,out state)||state.HitPoints<=0||now>=kv.Value.ReadyAt)continue;list.Add(new UnitAbilitySnapshot(stamp,kv.Key,kv.Value.Kind,kv.Value.ActiveUntil,kv.Value.ReadyAt,now<kv.Value.ActiveUntil?kv.Value.Multiplier:1));}
  return list.AsReadOnly();
 }
 /// <summary>
 /// A now that does not advance past the previous tick is ignored, so repeated calls at one time do
 /// nothing.
 /// </summary>
 public void Tick(double dt,double now){if(!CoreLimits.Finite(dt)||!CoreLimits.Finite(now)||dt<0||now<0)return;if(!IsActive())return;double w;if(!authority.TryNow(out w)||Math.Abs(w-now)>0.0001)return;if(lastTickNow>=0&&now<=lastTickNow)return;lastTickNow=now;if(!authority.CheckDeadline(now))return;
  // Keys are collected first because removing from a dictionary while enumerating it throws.
  List<EntityKey> remove=new List<EntityKey>();
  foreach(KeyValuePair<EntityKey,ActiveTrack> kv in tracks){EntityKey key=kv.Key;ActiveTrack tr=kv.Value;EntityState state;if(now>=tr.ReadyAt||!authority.State.TryGetEntity(key,out state)||state.HitPoints<=0){remove.Add(key);}}
  for(int i=0;i<remove.Count;i++){tracks.Remove(remove[i]);}
 }
 /// <summary>
 /// Runs once: later calls return at once, and it unsubscribes itself from the authority.
 /// </summary>
 public void Invalidate(){if(!isValid)return;isValid=false;tracks.Clear();authority.IdentityInvalidated-=Invalidate;}
}
}
