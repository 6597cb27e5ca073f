/*
 * Handles the Airdrop command for a player who owns a completed Airfield. Commit starts a
 * per-owner cooldown and schedules delayed work on the authority. When that work runs,
 * DeliverAirdrop spawns a ring of units around the target through the host effects. Both steps
 * push readouts into a bounded queue that callers empty with DrainReadouts. Tick clears expired
 * cooldowns, and SnapshotAbilities reports each participating player's readiness.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using QuariRen.Definitions;
namespace QuariRen.Core {
public sealed class AirdropRules:ICommandHandler{
 /// <summary>
 /// The work carries the stamp from scheduling time, so DeliverAirdrop does nothing if the
 /// authority identity has changed since.
 /// </summary>
 sealed class ScheduledAirdropWork:IMatchScheduledWork{AirdropRules rules;MatchStamp stamp;long owner;WorldPosition position;public ScheduledAirdropWork(AirdropRules rules,MatchStamp stamp,long owner,WorldPosition position){this.rules=rules;this.stamp=stamp;this.owner=owner;this.position=position;}public void Execute(MatchAuthority authority){rules.DeliverAirdrop(stamp,owner,position);}}
 /// <summary>
 /// Owner to the time at which that owner may airdrop again.
 /// </summary>
 readonly Dictionary<long,double> cooldowns=new Dictionary<long,double>();
 readonly MatchAuthority authority;readonly BuildingRules buildings;readonly EconomyRules economy;readonly TeamVisibility visibility;readonly IAbilityHostEffects effects;readonly MatchStamp stamp;
 readonly Queue<AbilityReadout> readouts=new Queue<AbilityReadout>();
 double lastTickNow=-1;bool isValid=true;
 public AirdropRules(MatchAuthority authority,BuildingRules buildings,EconomyRules economy,TeamVisibility visibility,IAbilityHostEffects effects){
  this.authority=authority??throw new ArgumentNullException("authority");this.buildings=buildings??throw new ArgumentNullException("buildings");
  this.economy=economy??throw new ArgumentNullException("economy");this.visibility=visibility;this.effects=effects??throw new ArgumentNullException("effects");
  stamp=authority.State.Stamp;
  // Seeding lastTickNow with the current time makes the first Tick measure elapsed time from
  // construction.
  double n;if(authority.TryNow(out n))lastTickNow=n;authority.IdentityInvalidated+=Invalidate;
 }
 bool IsActive(){return isValid&&authority.IsCurrent(stamp)&&buildings.IsValid&&economy.IsValid&&ReferenceEquals(buildings.Authority,authority)&&ReferenceEquals(economy.Authority,authority)&&buildings.Stamp.Equals(stamp)&&economy.Stamp.Equals(stamp);}
 bool HasAirfield(long owner){
  ReadOnlyCollection<BuildingSnapshot> list=buildings.SnapshotBuildings();
  // The Airfield must be owned by this player and fully built; the whole building snapshot is
  // scanned on every call.
  for(int i=0;i<list.Count;i++){BuildingSnapshot b=list[i];if(b.Owner==owner&&b.DefinitionId=="Airfield"&&b.IsBuilt)return true;}
  return false;
 }
 public SafeRefusal Validate(CommandExecution execution){
  if(execution==null)throw new ArgumentNullException("execution");
  double now;if(!ReferenceEquals(execution.State,authority.State)||!authority.Admitted(execution.Actor)||!authority.TryNow(out now)||(authority.State.Deadline!=null&&now>=authority.State.Deadline.Value))return SafeRefusal.MissingPrerequisites;
  if(!IsActive())return SafeRefusal.MissingPrerequisites;
  if(execution.Request.Kind!=CommandKind.Airdrop)return SafeRefusal.MissingPrerequisites;
  long owner=execution.Actor.Owner;
  if(!HasAirfield(owner))return SafeRefusal.MissingPrerequisites;
  double ready;if(cooldowns.TryGetValue(owner,out ready)&&now<ready)return SafeRefusal.AbilityCharging;
  WorldPosition p=execution.Request.Payload.Position;
  // The target must be finite and inside the map, edges included.
  if(!p.IsFinite||p.X<0||p.Z<0||p.X>authority.State.MapWidth||p.Z>authority.State.MapHeight)return SafeRefusal.InvalidPlacement;
  return SafeRefusal.None;
 }
 public void Commit(CommandExecution execution){
  if(Validate(execution)!=SafeRefusal.None)return;
  double now;if(!authority.TryNow(out now))return;
  if(!authority.CheckDeadline(now))return;
  long owner=execution.Actor.Owner;
  double cd=GameDefinition.Default.AirdropCooldown;
  // The previous cooldown is kept so a failed schedule can be undone.
  bool hadPrev;double prev;hadPrev=cooldowns.TryGetValue(owner,out prev);
  double next=now+cd;if(!CoreLimits.Finite(next))return;
  cooldowns[owner]=next;
  WorldPosition target=execution.Request.Payload.Position;
  double delay=GameDefinition.Default.AirdropDelay;
  ScheduledAirdropWork work=new ScheduledAirdropWork(this,stamp,owner,target);
  ScheduledEvent scheduled;
  // If scheduling fails, the cooldown goes back to its previous value or is removed, so a failed
  // drop costs nothing.
  if(!authority.TrySchedule(now+delay,work,out scheduled)){if(hadPrev)cooldowns[owner]=prev;else cooldowns.Remove(owner);return;}
  Emit(new AbilityReadout(stamp,CommandKind.Airdrop,owner,target,now,now+delay,"AirdropDrop"));
 }
 void DeliverAirdrop(MatchStamp expected,long owner,WorldPosition position){
  if(!isValid||!authority.IsCurrent(expected)||!expected.Equals(stamp))return;
  double now;if(!authority.TryNow(out now)||!authority.CheckDeadline(now))return;
  // The owner must still be participating when the drop lands, not only when it was ordered.
  RosterEntry entry;if(!authority.State.TryGetPlayer(owner,out entry)||!entry.Participating)return;
  int count=GameDefinition.Default.AirdropCount;string unitId=GameDefinition.Default.AirdropUnit;
  double mw=authority.State.MapWidth,mh=authority.State.MapHeight;
  for(int i=1;i<=count;i++){
   // i runs from 1 to count, so the last angle is a full turn and lands where angle 0 would.
   // Example: count 4 gives offsets (0,10), (-10,0), (0,-10) and (10,0).
   double angle=(double)i/count*Math.PI*2;
   double sx=Math.Max(0,Math.Min(mw,position.X+Math.Cos(angle)*10));
   double sz=Math.Max(0,Math.Min(mh,position.Z+Math.Sin(angle)*10));
   WorldPosition spawn=new WorldPosition(sx,0,sz);
   // The spawn result is not checked; a failed spawn just yields one unit fewer.
   EntityKey key;effects.TrySpawnUnit(stamp,owner,unitId,spawn,out key);
  }
  Emit(new AbilityReadout(stamp,CommandKind.Airdrop,owner,position,now,now,"AirdropLanded"));
 }
 public void Tick(double dt,double now){
  if(!CoreLimits.Finite(dt)||!CoreLimits.Finite(now)||dt<0||now<0)return;
  if(!IsActive())return;
  double w;if(!authority.TryNow(out w)||Math.Abs(w-now)>0.0001)return;
  if(lastTickNow>=0&&now<=lastTickNow)return;
  // Elapsed time is measured from the previous tick, or taken as dt on the first tick when no
  // earlier time is known.
  double actual=lastTickNow<0?dt:now-lastTickNow;
  lastTickNow=now;
  if(!authority.CheckDeadline(now))return;
  if(Math.Min(dt,actual)<=0)return;
  List<long> remove=new List<long>(cooldowns.Keys);
  // Keys are copied first so entries can be removed while looping.
  for(int i=0;i<remove.Count;i++){long owner=remove[i];if(now>=cooldowns[owner])cooldowns.Remove(owner);}
 }
 public void Invalidate(){
  if(!isValid)return;
  isValid=false;
  cooldowns.Clear();readouts.Clear();
  authority.IdentityInvalidated-=Invalidate;
 }
 public ReadOnlyCollection<AbilitySnapshot> SnapshotAbilities(){
  List<AbilitySnapshot> list=new List<AbilitySnapshot>();
  if(!IsActive())return list.AsReadOnly();
  double now;if(!authority.TryNow(out now)||(authority.State.Deadline!=null&&now>=authority.State.Deadline.Value))return list.AsReadOnly();
  ReadOnlyCollection<RosterEntry> roster=authority.State.SnapshotRoster();
  for(int i=0;i<roster.Count;i++){RosterEntry r=roster[i];if(!r.Participating)continue;long owner=r.Owner;
   bool hasAf=HasAirfield(owner);
   // When no cooldown exists, ready stays 0 and wait becomes 0.
   double ready;bool charging=cooldowns.TryGetValue(owner,out ready);
   double wait=Math.Max(0,ready-now);
   SafeRefusal refusal=SafeRefusal.None;if(!hasAf)refusal=SafeRefusal.MissingPrerequisites;else if(wait>1e-08)refusal=SafeRefusal.AbilityCharging;
   bool ready2=hasAf&&wait<=1e-08;
   // Equals now plus wait without overflow; example: now 10 and ready 25 give wait 15 and a result
   // of 25.
   double immediateSafe=Math.Min(Double.MaxValue-wait,now)+wait;
   list.Add(new AbilitySnapshot(stamp,owner,CommandKind.Airdrop,"airdrop",immediateSafe,ready2,refusal,hasAf||charging,hasAf));
  }
  return list.AsReadOnly();
 }
 void Emit(AbilityReadout readout){
  // When 256 readouts are queued, the oldest is dropped.
  if(readouts.Count>=256)readouts.Dequeue();
  readouts.Enqueue(readout);
 }
 public IReadOnlyList<AbilityReadout> DrainReadouts(int budget=64){
  // budget must be from 1 to 256.
  if(budget<1||budget>256)throw new ArgumentOutOfRangeException("budget");
  List<AbilityReadout> drained=new List<AbilityReadout>();
  while(readouts.Count>0&&drained.Count<budget)drained.Add(readouts.Dequeue());
  return drained.AsReadOnly();
 }
}
}
