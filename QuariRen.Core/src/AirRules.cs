/*
 * Keeps flight state for air units. It fixes a single cruise height at construction, above the
 * tallest map obstacle plus clearance, and keeps a deadline per unit. While a bound possession
 * predicate marks a unit as suspended, each Tick pushes that unit's deadline later by dt.
 * RenderHeight reports the cruise height only for live air units under the current authority
 * identity.
 */
using System; using System.Collections.Generic; using QuariRen.Definitions;
namespace QuariRen.Core {
public sealed class AirRules {
 /// <summary>
 /// isPossessed stays null until BindPossession is called, and while it is null no unit is
 /// suspended.
 /// </summary>
 readonly MatchAuthority authority;readonly CombatRules combat;readonly MapBlueprint blueprint;readonly MatchStamp stamp;readonly double cruiseHeight;Func<EntityKey,bool> isPossessed;
 readonly Dictionary<EntityKey,double> flightDeadlines=new Dictionary<EntityKey,double>();
 double lastTickNow=-1;bool isValid=true;
 public AirRules(MatchAuthority authority,CombatRules combat,MapBlueprint blueprint){
  this.authority=authority??throw new ArgumentNullException("authority");this.combat=combat??throw new ArgumentNullException("combat");this.blueprint=blueprint;stamp=authority.State.Stamp;
  double maxObs=0;
  if(blueprint!=null&&blueprint.Obstacles!=null){for(int i=0;i<blueprint.Obstacles.Count;i++){double h=blueprint.Obstacles[i].Height;if(h>maxObs)maxObs=h;}}
  double floor=maxObs+GameDefinition.Default.AirRockClearance;
  double nominal=blueprint!=null&&blueprint.AirCruiseHeight>0?blueprint.AirCruiseHeight:GameDefinition.Default.AirCruiseHeight;
  // Example: tallest obstacle 12 with clearance 3 and nominal height 10 gives a cruise height of
  // 15.
  cruiseHeight=Math.Max(floor,nominal);
  authority.IdentityInvalidated+=Invalidate;
 }
 public void BindPossession(Func<EntityKey,bool> predicate){isPossessed=predicate;}
 public bool IsSuspended(EntityKey key){return isPossessed!=null&&isPossessed(key);}
 public bool IsFlightSuspended(EntityKey key){return IsSuspended(key);}
 /// <summary>
 /// Overwrites any earlier deadline for the key.
 /// </summary>
 public void SetFlightDeadline(EntityKey key,double deadline){flightDeadlines[key]=deadline;}
 public bool TryGetFlightDeadline(EntityKey key,out double deadline){return flightDeadlines.TryGetValue(key,out deadline);}
 public void Tick(double dt,double now){
  if(!CoreLimits.Finite(dt)||!CoreLimits.Finite(now)||dt<0||now<0)return;
  if(!isValid||authority.State.Phase!=MatchPhase.Running)return;
  double w;if(!authority.TryNow(out w)||Math.Abs(w-now)>0.0001)return;
  if(lastTickNow>=0&&now<=lastTickNow)return;lastTickNow=now;
  authority.CheckDeadline(now);
  if(flightDeadlines.Count>0){
   List<EntityKey> keys=new List<EntityKey>(flightDeadlines.Keys);
   for(int i=0;i<keys.Count;i++){
    EntityKey key=keys[i];
    // Suspended time does not count against the deadline: a deadline of 50 with dt 0.5 becomes
    // 50.5.
    if(IsSuspended(key)){flightDeadlines[key]=flightDeadlines[key]+dt;}
   }
  }
 }
 public void Invalidate(){
  if(!isValid)return;
  isValid=false;
  flightDeadlines.Clear();
  authority.IdentityInvalidated-=Invalidate;
 }
 public double RenderHeight(EntityKey key){
  // 0 means no air height, whether the identity is stale, the clock is unavailable or the deadline
  // has passed.
  double w;if(!isValid||!authority.IsCurrent(stamp)||!authority.TryNow(out w)||(authority.State.Deadline!=null&&w>=authority.State.Deadline.Value))return 0;
  EntityState state;if(!key.IsValid||!authority.State.TryGetEntity(key,out state)||state.HitPoints<=0)return 0;if(state.Key.Kind!=EntityKind.Unit)return 0;
  UnitDefinition def;if(!UnitDefinitions.TryGet(state.DefinitionId,out def)||def.IsAir!=true)return 0;
  // Every live air unit gets the same height, whatever its position.
  return cruiseHeight;
 }
}
}
