/*
 * Checks and rebuilds the private gameplay part of a player's view, and builds the outgoing feed
 * for that view. Capture enforces the count limits on the sending side. TryApply and Apply parse
 * the received JSON into typed records and return a new ViewProjection that keeps the base view's
 * identity, entities and fog. Every key that is parsed is pinned to the base view's match, and
 * "own" records must name units that the given owner holds in that view. Any check that fails
 * throws, and TryApply turns the expected failure types into false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Networking {
public static class GameplayFeedCodec {
 /// <summary>
 /// MaxEvents caps readouts plus ability readouts together. MaxStateItems caps each state list on
 /// its own.
 /// </summary>
 public const int MaxEvents=512,MaxStateItems=4096;
 /// <summary>
 /// When readouts or abilities is null, the view's own lists are used instead. The same limits are
 /// enforced here and in Apply, so a feed that Capture builds can also be parsed by Apply.
 /// </summary>
 public static GameplayFeed Capture(ViewProjection view, IList<QuariRen.Core.ProjectedReadoutDto> readouts=null,IList<QuariRen.Core.ProjectedAbilityReadoutDto> abilities=null) {
  if(view==null)throw new ArgumentNullException("view");
  var rs=readouts??view.Readouts;var ab=abilities??view.AbilityReadouts;
  // The own-ability list has its own cap of 16, which matches the array bound Apply uses for
  // ownAbilities.
  if(rs.Count+ab.Count>MaxEvents||view.Crates.Count>MaxStateItems||view.OwnSupport.Count>MaxStateItems||view.OwnCaptures.Count>MaxStateItems||view.OwnTransports.Count>MaxStateItems||view.OwnUnitAbilities.Count>MaxStateItems||view.OwnAbilities.Count>16)throw new ArgumentException("Gameplay feed limit.");
  return new GameplayFeed(view,rs,ab);
 }
 /// <summary>
 /// On failure, enriched stays null and the method returns false. Exceptions other than these three
 /// types still propagate.
 /// </summary>
 public static bool TryApply(ViewProjection view,string privateJson,long owner,out ViewProjection enriched){
  enriched=null;
  // The events argument is true here, so the parsed readouts are kept in the result.
  try{enriched=Apply(view,BoundedJson.Parse(BoundedJson.Utf8.GetBytes(privateJson),1048576).At("gameplay"),owner,true);return true;}
  catch(Exception ex) when(ex is System.FormatException||ex is ArgumentException||ex is System.OverflowException){return false;}
 }
 /// <summary>
 /// The events argument chooses between the parsed readout lists and empty lists. Either way, both
 /// kinds of readout are still fully parsed and checked.
 /// </summary>
 internal static ViewProjection Apply(ViewProjection view,BoundedJson.Value value,long owner,bool events){
  if(view==null||!QuariRen.Core.CoreLimits.PositiveId(owner))throw new System.FormatException();
  value.Closed("readouts","abilityReadouts","crates","ownSupport","ownCaptures","ownTransports","ownUnitAbilities","ownAbilities");
  // Holds the keys of entities in the base view whose Owner equals owner. Owned checks every own*
  // record against this set.
  var ownUnits=new HashSet<QuariRen.Core.EntityKey>();foreach(var entity in view.Entities)if(entity.Owner==owner)ownUnits.Add(entity.Key);
  var readouts=new List<QuariRen.Core.ProjectedReadoutDto>();var abilityReadouts=new List<QuariRen.Core.ProjectedAbilityReadoutDto>();
  foreach(var readout in value.At("readouts").Array(MaxEvents)){
   readout.Closed("kind","attacker","target","origin","position","weapon","damage","impactAt","hasAttacker","hasTarget","hasOrigin","hasPosition");
   var attacker=OptionalKey(readout.At("attacker"),view);var target=OptionalKey(readout.At("target"),view);var origin=OptionalPosition(readout.At("origin"));var position=OptionalPosition(readout.At("position"));
   // Each hasX field is passed to Is with whether the matching value was non-null. This ties each
   // flag to the value it describes.
   readout.At("hasAttacker").Is(attacker.HasValue);readout.At("hasTarget").Is(target.HasValue);readout.At("hasOrigin").Is(origin.HasValue);readout.At("hasPosition").Is(position.HasValue);
   readouts.Add(new QuariRen.Core.ProjectedReadoutDto(EnumValue<QuariRen.Core.CombatReadoutKind>(readout.At("kind")),attacker,target,origin,position,readout.At("weapon").NullableText(128),readout.At("damage").Number(0,double.MaxValue),OptionalTime(readout.At("impactAt"))));
  }
  foreach(var readout in value.At("abilityReadouts").Array(MaxEvents)){
   readout.Closed("kind","cueId","isOwn","position","launchOrigin","startedAt","impactAt","hasLaunchOrigin");
   var launch=OptionalPosition(readout.At("launchOrigin"));readout.At("hasLaunchOrigin").Is(launch.HasValue);
   abilityReadouts.Add(new QuariRen.Core.ProjectedAbilityReadoutDto(AbilityKind(readout.At("kind")),readout.At("cueId").Text(128),readout.At("isOwn").Boolean(),Position(readout.At("position")),launch,Time(readout.At("startedAt")),Time(readout.At("impactAt"))));
  }
  // Each array is bounded on its own, so this checks the combined total. For example, 300 readouts
  // plus 300 ability readouts gives 600, which is over 512 and is rejected.
  if(readouts.Count+abilityReadouts.Count>MaxEvents)throw new System.FormatException();
  var crates=new List<QuariRen.Core.ViewCrateDto>();var ids=new HashSet<long>();
  // Crate ids must be unique within one feed. A repeated id throws instead of overwriting the
  // earlier crate.
  foreach(var crate in value.At("crates").Array(MaxStateItems)){crate.Closed("id","kind","position");var id=crate.At("id").Integer(1,9007199254740991L);if(!ids.Add(id))throw new System.FormatException();crates.Add(new QuariRen.Core.ViewCrateDto(id,EnumValue<QuariRen.Core.CrateKind>(crate.At("kind")),Position(crate.At("position"))));}
  var support=new List<QuariRen.Core.ViewSupportDto>();var supportIds=new HashSet<QuariRen.Core.EntityKey>();
  // Each recipient may appear only once. The provider may be null or any key in this match, not
  // only an owned unit.
  foreach(var item in value.At("ownSupport").Array(MaxStateItems)){item.Closed("recipient","provider","isRepairing","isHealing","remainingSeconds");var recipient=Owned(item.At("recipient"),view,ownUnits);if(!supportIds.Add(recipient))throw new System.FormatException();support.Add(new QuariRen.Core.ViewSupportDto(recipient,OptionalKey(item.At("provider"),view),item.At("isRepairing").Boolean(),item.At("isHealing").Boolean(),Time(item.At("remainingSeconds"))));}
  var captures=new List<QuariRen.Core.ViewCaptureDto>();var captureIds=new HashSet<QuariRen.Core.EntityKey>();
  // Progress is read in the range 0 to 1. The target can be any key in this match.
  foreach(var item in value.At("ownCaptures").Array(MaxStateItems)){item.Closed("engineer","target","progress");var engineer=Owned(item.At("engineer"),view,ownUnits);if(!captureIds.Add(engineer))throw new System.FormatException();captures.Add(new QuariRen.Core.ViewCaptureDto(engineer,Key(item.At("target"),view),item.At("progress").Number(0,1)));}
  var transports=new List<QuariRen.Core.ViewTransportDto>();var transportIds=new HashSet<QuariRen.Core.EntityKey>();
  foreach(var item in value.At("ownTransports").Array(MaxStateItems)){item.Closed("transport","capacity","passengers");var key=Owned(item.At("transport"),view,ownUnits);if(!transportIds.Add(key))throw new System.FormatException();
   // Capacity, from 1 to 256, is also the upper bound on the length of the passengers array.
   int capacity=(int)item.At("capacity").Integer(1,256);var passengers=new List<QuariRen.Core.PassengerSnapshot>();
   // maxHitPoints is at least double.Epsilon, so it is never zero. hitPoints is then bounded by
   // that maximum; for example, 250 against a max of 200 is out of range.
   foreach(var p in item.At("passengers").Array(capacity)){p.Closed("definitionId","hitPoints","maxHitPoints");var definition=p.At("definitionId").Text(64);if(!QuariRen.Core.CoreLimits.DefinitionId(definition))throw new System.FormatException();double max=p.At("maxHitPoints").Number(double.Epsilon,double.MaxValue);passengers.Add(new QuariRen.Core.PassengerSnapshot(definition,p.At("hitPoints").Number(0,max),max));}
   transports.Add(new QuariRen.Core.ViewTransportDto(key,capacity,passengers));}
  var unitAbilities=new List<QuariRen.Core.ViewUnitAbilityDto>();var unitAbilityIds=new HashSet<QuariRen.Core.EntityKey>();
  // isActive must agree with speed > 1. A multiplier of exactly 1 requires isActive to be false,
  // and 1.5 requires it to be true.
  foreach(var item in value.At("ownUnitAbilities").Array(MaxStateItems)){item.Closed("unit","kind","activeUntil","readyAt","speedMultiplier","isActive");var unit=Owned(item.At("unit"),view,ownUnits);if(!unitAbilityIds.Add(unit))throw new System.FormatException();double speed=item.At("speedMultiplier").Number(1,100);item.At("isActive").Is(speed>1);unitAbilities.Add(new QuariRen.Core.ViewUnitAbilityDto(unit,EnumValue<UnitAbilityKind>(item.At("kind")),Time(item.At("activeUntil")),Time(item.At("readyAt")),speed));}
  var statuses=new List<QuariRen.Core.ViewAbilityStatusDto>();var statusIds=new HashSet<string>(StringComparer.Ordinal);
  // Duplicates are detected by kind and ability together. For example, IonStrike:x and Airdrop:x
  // can both appear, but IonStrike:x cannot appear twice.
  foreach(var item in value.At("ownAbilities").Array(16)){item.Closed("kind","ability","readyAt","available","reason","initialized","unlocked");var kind=AbilityKind(item.At("kind"));var ability=item.At("ability").Text(64);if(!QuariRen.Core.CoreLimits.DefinitionId(ability)||!statusIds.Add(kind+":"+ability))throw new System.FormatException();statuses.Add(new QuariRen.Core.ViewAbilityStatusDto(kind,ability,Time(item.At("readyAt")),item.At("available").Boolean(),EnumValue<QuariRen.Core.SafeRefusal>(item.At("reason")),item.At("initialized").Boolean(),item.At("unlocked").Boolean()));}
  // Everything other than the gameplay lists is copied from the base view. The last three
  // arguments are passed as null.
  return new ViewProjection(view.ContentIdentity,view.RulesVersion,view.Revision,view.ServerTime,view.ViewerTeam,view.Stamp,view.Entities,events?readouts:new List<QuariRen.Core.ProjectedReadoutDto>(),view.Fog,events?abilityReadouts:new List<QuariRen.Core.ProjectedAbilityReadoutDto>(),crates,support,captures,transports,unitAbilities,statuses,null,null,null);
 }
 /// <summary>
 /// The raw integer must lie in 0–255 and be a defined member of T. A value that is in range but
 /// not declared, such as an unused slot, throws FormatException.
 /// </summary>
 static T EnumValue<T>(BoundedJson.Value value)where T:struct{int raw=(int)value.Integer(0,255);if(!Enum.IsDefined(typeof(T),raw))throw new System.FormatException();return (T)Enum.ToObject(typeof(T),raw);}
 /// <summary>
 /// Only the IonStrike and Airdrop command kinds are accepted as ability kinds.
 /// </summary>
 static QuariRen.Core.CommandKind AbilityKind(BoundedJson.Value value){var kind=EnumValue<QuariRen.Core.CommandKind>(value);if(kind!=QuariRen.Core.CommandKind.IonStrike&&kind!=QuariRen.Core.CommandKind.Airdrop)throw new System.FormatException();return kind;}
 static QuariRen.Core.EntityKey Owned(BoundedJson.Value value,ViewProjection view,HashSet<QuariRen.Core.EntityKey> owned){var key=Key(value,view);if(!owned.Contains(key))throw new System.FormatException();return key;}
 /// <summary>
 /// The key must carry isValid true and the base view's match uid. The kind is limited to 1–3, and
 /// the id runs from 1 to 2^53−1, the largest integer a double holds exactly.
 /// </summary>
 static QuariRen.Core.EntityKey Key(BoundedJson.Value value,ViewProjection view){value.Closed("matchUid","kind","id","isValid");value.At("isValid").Is(true);value.At("matchUid").Is(view.Stamp.MatchUid);return new QuariRen.Core.EntityKey(view.Stamp.MatchUid,(QuariRen.Core.EntityKind)(int)value.At("kind").Integer(1,3),value.At("id").Integer(1,9007199254740991L));}
 static QuariRen.Core.EntityKey? OptionalKey(BoundedJson.Value value,ViewProjection view){return value.IsNull?(QuariRen.Core.EntityKey?)null:Key(value,view);}
 static double Time(BoundedJson.Value value){return value.Number(0,double.MaxValue);}
 static double? OptionalTime(BoundedJson.Value value){return value.IsNull?(double?)null:Time(value);}
 static QuariRen.Core.WorldPosition? OptionalPosition(BoundedJson.Value value){return value.IsNull?(QuariRen.Core.WorldPosition?)null:Position(value);}
 /// <summary>
 /// isFinite must be true, and each axis is bounded to ±1,000,000.
 /// </summary>
 static QuariRen.Core.WorldPosition Position(BoundedJson.Value value){value.Closed("x","y","z","isFinite");value.At("isFinite").Is(true);return new QuariRen.Core.WorldPosition(value.At("x").Number(-1000000,1000000),value.At("y").Number(-1000000,1000000),value.At("z").Number(-1000000,1000000));}
}
/// <summary>
/// Holds one player's state from one online delivery. Setters are internal, so only this assembly
/// fills it in.
/// </summary>
public sealed class OnlineGameSnapshot {
 public RecipientBinding Binding{get;internal set;}
 public QuariRen.Core.ViewProjection View{get;internal set;}
 /// <summary>
 /// Revision reads from View, so reading it before View is set throws NullReferenceException.
 /// </summary>
 public long Revision{get{return View.Revision;}}
 public long DeliveryId{get;internal set;}
 public QuariRen.Core.PlayerEconomySnapshot Economy{get;internal set;}
 public System.Collections.ObjectModel.ReadOnlyCollection<QuariRen.Core.BuildingSnapshot> Buildings{get;internal set;}
 public System.Collections.ObjectModel.ReadOnlyCollection<QuariRen.Core.ProductionQueueSnapshot> Queues{get;internal set;}
 public System.Collections.ObjectModel.ReadOnlyCollection<QuariRen.Core.HarvesterSnapshot> Harvesters{get;internal set;}
 public System.Collections.ObjectModel.ReadOnlyCollection<QuariRen.Core.ResourceCellSnapshot> VisibleResources{get;internal set;}
 public System.Collections.ObjectModel.ReadOnlyCollection<QuariRen.Core.ResourceCellSnapshot> Resources{get;internal set;}
 public System.Collections.ObjectModel.ReadOnlyCollection<SnapshotCommandReceipt> Results{get;internal set;}
 public System.Collections.ObjectModel.ReadOnlyCollection<SnapshotCommandReceipt> Accepted{get;internal set;}
 /// <summary>
 /// Starts as the shared None instance, so Possession is not null until it is assigned.
 /// </summary>
 public OnlinePossessionState Possession{get;internal set;}=OnlinePossessionState.None;
 public QuariRen.Core.MatchPhase Phase{get;internal set;}
 public int WinnerTeam{get;internal set;}
 public string ResultReason{get;internal set;}
}
public sealed class OnlinePossessionState {
 /// <summary>
 /// Uses unit 0, no turret, zero angles, no refusal and serial 0. Read produces the same unit
 /// value, 0, when the unit field is null.
 /// </summary>
 public static readonly OnlinePossessionState None=new OnlinePossessionState(0,false,0,0,null,0);
 public long UnitId{get;}
 public bool HasTurret{get;}
 public double TurretYaw{get;}
 public double TurretPitch{get;}
 public string Refusal{get;}
 public long RefusalSerial{get;}
 public OnlinePossessionState(long unitId,bool hasTurret,double turretYaw,double turretPitch,string refusal,long refusalSerial){UnitId=unitId;HasTurret=hasTurret;TurretYaw=turretYaw;TurretPitch=turretPitch;Refusal=refusal;RefusalSerial=refusalSerial;}
 internal static OnlinePossessionState Read(BoundedJson.Value p){p.Closed("unit","hasTurret","turretYaw","turretPitch","refusal","refusalSerial");
  long unit=p.At("unit").IsNull?0:p.At("unit").Integer(1,9007199254740991L);
  // A refusal has to parse to a PossessionRefusal other than None and must round-trip to exactly
  // the same text. For example, "3" can parse as a number, but its ToString is a member name (or a
  // different string), so it is rejected.
  bool turret=p.At("hasTurret").Boolean();double yaw=p.At("turretYaw").Number(-10,10),pitch=p.At("turretPitch").Number(-10,10);string refusal=p.At("refusal").NullableText(32);QuariRen.Core.PossessionRefusal c;if(refusal!=null&&(!Enum.TryParse(refusal,out c)||c==QuariRen.Core.PossessionRefusal.None||c.ToString()!=refusal))throw new System.FormatException();
  // The serial may be 0, unlike unit ids, which start at 1.
  long serial=p.At("refusalSerial").Integer(0,9007199254740991L);
  return new OnlinePossessionState(unit,turret,yaw,pitch,refusal,serial);}
}
}
