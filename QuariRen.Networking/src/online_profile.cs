/*
 * Fetches the signed-in commander's profile and the two leaderboard pages through
 * IMatchHttpClient, checks the returned JSON strictly, and caches the results for the game to
 * poll. Every public member first calls SynchronizeIdentity, which compares the client's
 * generation, owner and sign-in flag with the cached copy. On any change it bumps the operation
 * counter, cancels the in-flight request and clears the cached data. Run allows one request at a
 * time and keeps its result only if the counter and identity still match after the await, so
 * superseded or canceled responses are dropped. All mutable fields are guarded by gate.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Globalization; using System.Threading; using System.Threading.Tasks; using QuariRen.Core;
namespace QuariRen.Networking {
public sealed class OnlineMatchAward { public MatchStamp Stamp{get;} public string Status{get;} public long Xp{get;} public long Revision{get;} internal OnlineMatchAward(MatchStamp stamp,string status,long xp,long revision){Stamp=stamp;Status=status;Xp=xp;Revision=revision;}}
public sealed class OnlineCommanderProfile { public string Status=>"saved"; public long Revision{get;} public long TotalXp{get;} public int Level{get;} public IReadOnlyDictionary<string,OnlineCommanderStats> ModeStats{get;} public OnlineMatchAward LatestAward{get;} internal OnlineCommanderProfile(long revision,long xp,int level,Dictionary<string,OnlineCommanderStats> stats,OnlineMatchAward award){Revision=revision;TotalXp=xp;Level=level;ModeStats=new ReadOnlyDictionary<string,OnlineCommanderStats>(stats);LatestAward=award;}}
public sealed class OnlineLeaderboardEntry { public int Rank{get;} public string Username{get;} public long TotalXp{get;} public int Level{get;} internal OnlineLeaderboardEntry(int rank,string username,long xp,int level){Rank=rank;Username=username;TotalXp=xp;Level=level;}}
public sealed class OnlineLeaderboardPage { public string Status=>"confirmed-projection"; public int Page{get;} public int LoadedCount{get;} public ReadOnlyCollection<OnlineLeaderboardEntry> Rows{get;} internal OnlineLeaderboardPage(int page,int count,List<OnlineLeaderboardEntry> rows){Page=page;LoadedCount=count;Rows=rows.AsReadOnly();}}
/// <summary>
/// Xp and Revision stay zero for every status except Saved, which is the only case GetMatchFeedback
/// fills them.
/// </summary>
public readonly struct OnlineMatchProgress { public OnlineMatchProgressStatus Status{get;} public long Xp{get;} public long Revision{get;} internal OnlineMatchProgress(OnlineMatchProgressStatus status,long xp=0,long revision=0){Status=status;Xp=xp;Revision=revision;}}
public sealed class OnlineProfileCoordinator:IDisposable {
 public const int MaxResponseBytes=32768;
 /// <summary>
 /// operation is incremented by each request start, Cancel, Dispose and identity change; Run
 /// compares it with its own snapshot to tell whether its response is still wanted. owner is zero
 /// whenever the client is not signed in.
 /// </summary>
 private readonly IMatchHttpClient http; private CancellationTokenSource active; private long identityGeneration; private long owner; private long operation; private bool authenticated,disposed;
 private OnlineCommanderProfile profile; private OnlineLeaderboardPage leaderboard; private OnlineProfileState state; private OnlineProfileError error=OnlineProfileError.None; private readonly object gate=new();
 public OnlineProfileCoordinator(IMatchHttpClient http){this.http=http??throw new ArgumentNullException(nameof(http));SynchronizeIdentity();}
 public OnlineCommanderProfile Profile{get{SynchronizeIdentity();lock(gate)return profile;}}
 public OnlineLeaderboardPage Leaderboard{get{SynchronizeIdentity();lock(gate)return leaderboard;}}
 public OnlineProfileState State{get{SynchronizeIdentity();lock(gate)return disposed?OnlineProfileState.Disposed:state;}}
 public OnlineProfileError Error{get{SynchronizeIdentity();lock(gate)return error;}}
 public bool IsBusy{get{SynchronizeIdentity();lock(gate)return active!=null;}}
 public long OwnOwner{get{SynchronizeIdentity();lock(gate)return owner;}}
 public Task<bool> RefreshProfileAsync(CancellationToken cancellation=default)=>Run(page:0,cancellation);
 public Task<bool> RefreshLeaderboardAsync(int page,CancellationToken cancellation=default){
  // Only pages 1 and 2 exist, since loadedCount is capped at 50 with 25 rows per page. Any other
  // page records InvalidPage without starting a request or clearing cached data.
  if(page!=1&&page!=2){SynchronizeIdentity();lock(gate)if(!disposed)error=OnlineProfileError.InvalidPage;return Task.FromResult(false);}
  return Run(page,cancellation);
 }
 public OnlineMatchProgress GetMatchFeedback(MatchStamp? endedMatch){
  SynchronizeIdentity();lock(gate){
   if(endedMatch==null)return new OnlineMatchProgress(OnlineMatchProgressStatus.None);
   // These errors and a signed-out or disposed coordinator report Unavailable, while Canceled or
   // Busy errors fall through so the caller keeps waiting.
   if(disposed||!authenticated||error==OnlineProfileError.Unavailable||error==OnlineProfileError.ProtocolRejected||error==OnlineProfileError.SignInRequired)
    return new OnlineMatchProgress(OnlineMatchProgressStatus.Unavailable);
   // With a request in flight or no profile loaded, the award cannot be judged yet.
   if(active!=null||profile==null)return new OnlineMatchProgress(OnlineMatchProgressStatus.Waiting);
   OnlineMatchAward award=profile.LatestAward;
   if(award==null||!award.Stamp.Equals(endedMatch.Value))return new OnlineMatchProgress(OnlineMatchProgressStatus.Waiting);
   // Saved requires the award's revision to be covered by the loaded profile; for example award
   // revision 7 with profile revision 7 is Saved, while a pending award gives Waiting.
   if((award.Status=="saved"||award.Status=="duplicate")&&award.Xp>0&&award.Revision>0&&award.Revision<=profile.Revision)
    return new OnlineMatchProgress(OnlineMatchProgressStatus.Saved,award.Xp,award.Revision);
   return new OnlineMatchProgress(award.Status=="ineligible"?OnlineMatchProgressStatus.Ineligible:award.Status=="unavailable"?OnlineMatchProgressStatus.Unavailable:OnlineMatchProgressStatus.Waiting);
  }
 }
 /// <summary>
 /// Bumping operation makes any in-flight Run discard its response; the token is signalled outside
 /// the lock so cancellation callbacks never run while gate is held.
 /// </summary>
 public void Cancel(){CancellationTokenSource old;lock(gate){if(disposed)return;operation++;old=active;profile=null;leaderboard=null;error=OnlineProfileError.Canceled;state=OnlineProfileState.Canceled;}Signal(old);} 
 public void Dispose(){CancellationTokenSource old;lock(gate){if(disposed)return;disposed=true;operation++;old=active;profile=null;leaderboard=null;owner=0;authenticated=false;}Signal(old);}
 /// <summary>
 /// The client is read outside gate, then the snapshot is compared under it; owner counts only if
 /// CoreLimits.PositiveId accepts it. A changed identity resets state to Idle or SignedOut and
 /// drops both caches.
 /// </summary>
 private void SynchronizeIdentity(){lock(gate)if(disposed)return;long generation=http.Generation;long own=http.OwnOwner;bool signed=http.IsAuthenticated&&CoreLimits.PositiveId(own);CancellationTokenSource old=null;lock(gate){if(disposed)return;if(generation!=identityGeneration||own!=owner||signed!=authenticated){identityGeneration=generation;owner=signed?own:0;authenticated=signed;operation++;old=active;profile=null;leaderboard=null;error=signed?OnlineProfileError.None:OnlineProfileError.SignInRequired;state=signed?OnlineProfileState.Idle:OnlineProfileState.SignedOut;}}Signal(old);}
 /// <summary>
 /// Run's finally may dispose the source between capture and Cancel, so the resulting
 /// ObjectDisposedException is ignored.
 /// </summary>
 private static void Signal(CancellationTokenSource value){if(value==null)return;try{value.Cancel();}catch(ObjectDisposedException){}}
 private async Task<bool> Run(int page,CancellationToken cancellation){
SynchronizeIdentity();CancellationTokenSource linked;long started,identity,own;
// The caller's token is linked with a ten-second timeout, and only the cache being refreshed is
// cleared, so a leaderboard load keeps the profile and vice versa.
lock(gate){if(disposed)return false;if(!authenticated){error=OnlineProfileError.SignInRequired;state=OnlineProfileState.SignedOut;return false;}if(active!=null){error=OnlineProfileError.Busy;return false;}started=++operation;identity=identityGeneration;own=owner;linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation);linked.CancelAfter(TimeSpan.FromSeconds(10));active=linked;if(page==0)profile=null;else leaderboard=null;error=OnlineProfileError.None;state=OnlineProfileState.Loading;}
try{
MatchHttpResponse response=await http.SendAsync(page==0?"/v1/profile":"/v1/leaderboard?page="+page,"GET",null,linked.Token);
// After the await, a dispose, newer operation or identity change drops the response silently; a
// 401 maps to SignInRequired and any other failure or non-200 status to Unavailable.
SynchronizeIdentity();lock(gate){if(disposed||started!=operation||identity!=identityGeneration||own!=owner||!authenticated)return false;if(linked.IsCancellationRequested||response?.Failure==MatchHttpFailure.Canceled)return Fail(OnlineProfileError.Canceled);if(response==null||response.Failure!=MatchHttpFailure.None||response.StatusCode!=200)return Fail(response?.StatusCode==401?OnlineProfileError.SignInRequired:OnlineProfileError.Unavailable);
 BoundedJson.Value root=Parse(response.Json);if(page==0)profile=ReadProfile(root);else leaderboard=ReadLeaderboard(root,page);error=OnlineProfileError.None;state=OnlineProfileState.Ready;return true;}
}catch(OperationCanceledException){lock(gate)return!disposed&&started==operation&&Fail(OnlineProfileError.Canceled);}catch(Exception error) when(error is FormatException||error is ArgumentException||error is OverflowException){lock(gate)return!disposed&&started==operation&&Fail(OnlineProfileError.ProtocolRejected);}catch(Exception){lock(gate)return!disposed&&started==operation&&Fail(OnlineProfileError.Unavailable);}finally{lock(gate)if(ReferenceEquals(active,linked))active=null;linked.Dispose();}}
 /// <summary>
 /// Called under gate; any failure clears both caches, not just the one being loaded.
 /// </summary>
 private bool Fail(OnlineProfileError reason){profile=null;leaderboard=null;error=reason;state=reason==OnlineProfileError.Canceled?OnlineProfileState.Canceled:OnlineProfileState.Failed;return false;}
 /// <summary>
 /// The character count is checked before encoding, and the same limit is passed to
 /// BoundedJson.Parse.
 /// </summary>
 private static BoundedJson.Value Parse(string json){if(json==null||json.Length>MaxResponseBytes)throw new FormatException();return BoundedJson.Parse(BoundedJson.Utf8.GetBytes(json),MaxResponseBytes);}
 private static long Count(BoundedJson.Value value)=>value.Integer(0,9007199254740991L);
 private static OnlineCommanderProfile ReadProfile(BoundedJson.Value root){
  // The reported level must agree with OnlineRewardRules.LevelForXp for the reported total XP, or
  // the whole profile is rejected.
  root.Closed("status","revision","totalXp","level","modeStats","latestAward");root.At("status").Is("saved");long revision=Count(root.At("revision"));long xp=Count(root.At("totalXp"));int level=(int)root.At("level").Integer(1,100);
  if(level!=OnlineRewardRules.LevelForXp(xp))throw new FormatException();
  // Each bound depends on the previous value: with 10 matches and 6 wins, losses must lie in 0 to
  // 4.
  BoundedJson.Value stats=root.At("modeStats");stats.Closed("pvp","coop");var modes=new Dictionary<string,OnlineCommanderStats>(StringComparer.Ordinal);long total=0;foreach(string mode in new[]{"pvp","coop"}){BoundedJson.Value value=stats.At(mode);value.Closed("matches","wins","losses");long m=Count(value.At("matches"));long w=value.At("wins").Integer(0,m);long l=value.At("losses").Integer(0,m-w);total+=m;modes.Add(mode,new OnlineCommanderStats(m,w,l));}
  // Revision must equal the summed match count, so 4 pvp plus 3 coop matches require revision 7.
  if(total!=revision)throw new FormatException();
  // A saved or duplicate award needs positive XP no larger than total XP and a revision from 1 up
  // to the profile revision; pending, ineligible and unavailable awards must carry zero XP and
  // zero revision, and any other status is rejected.
  OnlineMatchAward award=null;BoundedJson.Value row=root.At("latestAward");if(!row.IsNull){row.Closed("matchUid","epoch","generation","status","xp","revision");if(!MatchStamp.TryCreate(row.At("matchUid").Text(32),row.At("epoch").Integer(1,9007199254740991L),row.At("generation").Integer(1,9007199254740991L),out var stamp))throw new FormatException();string status=row.At("status").Text(16);long awarded=Count(row.At("xp"));long value=Count(row.At("revision"));if(status=="saved"||status=="duplicate"){if(awarded<=0||value<=0||value>revision||awarded>xp)throw new FormatException();}else if((status!="pending"&&status!="ineligible"&&status!="unavailable")||awarded!=0||value!=0)throw new FormatException();award=new OnlineMatchAward(stamp,status,awarded,value);}
  return new OnlineCommanderProfile(revision,xp,level,modes,award);
 }
 private static OnlineLeaderboardPage ReadLeaderboard(BoundedJson.Value root,int expectedPage){
  // The row count must match the slice of loadedCount that falls on this page: with 30 loaded,
  // page 1 holds 25 rows and page 2 holds 5; with 10 loaded, page 2 must be empty.
  root.Closed("status","page","loadedCount","rows");root.At("status").Is("confirmed-projection");root.At("page").Integer(expectedPage,expectedPage);int count=(int)root.At("loadedCount").Integer(0,50);var rows=root.At("rows").Array(25);int first=(expectedPage-1)*25;if(rows.Count!=Math.Min(25,Math.Max(0,count-first)))throw new FormatException();
  var entries=new List<OnlineLeaderboardEntry>();var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long previous=9007199254740991L;
  // Ranks must run consecutively from the page's first rank, names must be 3 to 24 letters, digits
  // or underscores and unique ignoring case, and XP must not rise from one row to the next.
  foreach(BoundedJson.Value row in rows){row.Closed("rank","username","totalXp","level");int rank=(int)row.At("rank").Integer(first+entries.Count+1,first+entries.Count+1);string name=row.At("username").Text(24);if(name.Length<3||!names.Add(name))throw new FormatException();foreach(char value in name)if(!(value>='a'&&value<='z'||value>='A'&&value<='Z'||value>='0'&&value<='9'||value=='_'))throw new FormatException();long xp=Count(row.At("totalXp"));int level=(int)row.At("level").Integer(1,100);if(xp>previous||level!=OnlineRewardRules.LevelForXp(xp))throw new FormatException();previous=xp;entries.Add(new OnlineLeaderboardEntry(rank,name,xp,level));}
  return new OnlineLeaderboardPage(expectedPage,count,entries);
 }
}
}
