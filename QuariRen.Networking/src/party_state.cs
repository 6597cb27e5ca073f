/*
 * Immutable records describe a party room, its players, the roster and settings of a match it
 * starts, and an HTTP reply, while PartyMatchTicket adds a one-use secret guarded by a lock.
 * Collections are exposed as read-only wrappers over lists handed in by internal constructors.
 * TryTake consults the injected clock and session check before releasing the secret.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using QuariRen.Core;
namespace QuariRen.Networking {
/// <summary>
/// Run in the profile coordinator applies a response only when Failure is None and StatusCode is
/// 200; a 401 becomes SignInRequired and any other failure becomes Unavailable.
/// </summary>
public sealed class MatchHttpResponse{public int StatusCode{get;}public string Json{get;}public MatchHttpFailure Failure{get;}public MatchHttpResponse(int statusCode,string json,MatchHttpFailure failure){StatusCode=statusCode;Json=json;Failure=failure;}}
public sealed class PartyPlayer{public long Owner{get;}public string Name{get;}public bool Ready{get;}public Faction Faction{get;}internal PartyPlayer(long owner,string name,bool ready,Faction faction=default){Owner=owner;Name=name;Ready=ready;Faction=faction;}}
public sealed class PartyRosterSlot{public long Owner{get;}public int Team{get;}public string Role{get;}public string Name{get;}public Faction Faction{get;}internal PartyRosterSlot(long owner,int team,string role,string name,Faction faction=default){Owner=owner;Team=team;Role=role;Name=name;Faction=faction;}}
public sealed class PartyMatchDescriptor {
 public string ProcessId{get;} public MatchStamp Stamp{get;} public string Mode{get;} public string Biome{get;} public string ContentIdentity{get;} public string RulesVersion{get;} public string BlueprintHash{get;}
 /// <summary>
 /// The three protocol and framing numbers are fixed at 1 for every descriptor instead of coming
 /// from the constructor.
 /// </summary>
 public int ApplicationProtocol=>1;public int CommandFramingVersion=>1;public int SnapshotFramingVersion=>1;public double DeadlineSeconds{get;} public ReadOnlyCollection<PartyRosterSlot> Roster{get;}
 /// <summary>
 /// AsReadOnly wraps the given list without copying it, so the caller must not change that list
 /// afterwards or the roster changes with it.
 /// </summary>
 internal PartyMatchDescriptor(string process,MatchStamp stamp,string mode,string biome,string content,string rules,string hash,double deadline,List<PartyRosterSlot> roster){ProcessId=process;Stamp=stamp;Mode=mode;Biome=biome;ContentIdentity=content;RulesVersion=rules;BlueprintHash=hash;DeadlineSeconds=deadline;Roster=roster.AsReadOnly();}
 /// <summary>
 /// Returns 0 when the owner holds no human slot, including when only non-human roles match.
 /// </summary>
 public int TeamFor(long ownOwner){foreach(PartyRosterSlot slot in Roster)if(slot.Owner==ownOwner&&slot.Role=="human")return slot.Team;return 0;}
}
public sealed class PartyRoom { public string RoomId{get;} public string Mode{get;} public long HostOwner{get;} public string Phase{get;} public ReadOnlyCollection<PartyPlayer> Players{get;} public PartyMatchDescriptor Descriptor{get;} public bool FactionsSupported{get;}
 /// <summary>
 /// Players wraps its list the same way, and FactionsSupported stays false unless the caller passes
 /// true.
 /// </summary>
 internal PartyRoom(string id,string mode,long host,string phase,List<PartyPlayer> players,PartyMatchDescriptor descriptor,bool factionsSupported=false){RoomId=id;Mode=mode;HostOwner=host;Phase=phase;Players=players.AsReadOnly();Descriptor=descriptor;FactionsSupported=factionsSupported;}
 /// <summary>
 /// A room with fewer than two players is never considered ready, even if everyone in it is.
 /// </summary>
 public bool AllReady { get { if(Players.Count<2)return false;foreach(PartyPlayer player in Players)if(!player.Ready)return false;return true; } }
}
/// <summary>
/// The now delegate supplies the clock checked against ExpiresAt, and current must return true for
/// the secret to be released.
/// </summary>
public sealed class PartyMatchTicket : IDisposable { private string secret; private readonly Func<DateTimeOffset> now; private readonly Func<bool> current; private readonly object gate=new();
 public PartyMatchDescriptor Descriptor{get;} public DateTimeOffset ExpiresAt{get;}
 internal PartyMatchTicket(string secret,PartyMatchDescriptor descriptor,DateTimeOffset expires,Func<DateTimeOffset> now,Func<bool> current){this.secret=secret;Descriptor=descriptor;ExpiresAt=expires;this.now=now;this.current=current;}
 /// <summary>
 /// Expiry or a lost session disposes the ticket; otherwise the secret is handed out once and
 /// cleared under the lock, so a second call gets false.
 /// </summary>
 public bool TryTake(out string oneUseTicket){oneUseTicket=null;if(!current()||now()>=ExpiresAt){Dispose();return false;}lock(gate){if(secret==null)return false;oneUseTicket=secret;secret=null;return true;}}
 /// <summary>
 /// Dispose only clears the secret, so repeated calls are harmless and TryTake returns false from
 /// then on.
 /// </summary>
 public void Dispose(){lock(gate)secret=null;}
}}
