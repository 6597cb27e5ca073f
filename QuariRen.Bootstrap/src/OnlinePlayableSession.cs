/*
 * Runs one online match on top of a party coordinator and a snapshot channel. JoinAsync requests a
 * ticket, builds the channel and game state, and connects. Tick, called each frame with monotonic
 * time, applies the latest snapshot, hands finished command receipts to Receipt, retries failed
 * connects with growing delays, and keeps at most one command send and one possession send in
 * flight. Commands get sequence numbers in Enqueue and stay in pending until a final receipt
 * arrives. A generation counter leases each connect attempt so superseded attempts drop out, and
 * an identity change or CloseAsync shuts everything down.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuariRen.Core;
using QuariRen.Input;
using QuariRen.Networking;
using UnityEngine;

namespace QuariRen.Bootstrap
{
 public sealed class OnlinePlayableSession:IAsyncDisposable
 {
 /// <summary>
 /// Once queued reaches 32 or pending reaches 64, InputReady turns false. Reconnects stop after
 /// three retries.
 /// </summary>
 public const int MaxQueuedCommands=32, MaxPendingCommands=64, MaxReconnectAttempts=3;
 readonly Uri origin; readonly bool development; readonly PartyCoordinator party; readonly Func<bool>authenticated;
 readonly Func<long>identityGeneration; readonly long initialIdentity; readonly Queue<CommandRequest>queued=new Queue<CommandRequest>();
 readonly Dictionary<long,CommandRequest>pending=new Dictionary<long,CommandRequest>(); readonly Queue<byte[]>possessionControl=new Queue<byte[]>();
 SnapshotChannel channel; OnlineGameState state; CancellationTokenSource cancellation=new CancellationTokenSource();
 /// <summary>
 /// generation is the lease compared by Valid. sequence is the last command sequence handed out.
 /// </summary>
 Task<bool>connection,sending,possessionSending; Task closing; long generation,sequence; int reconnectAttempts;
 double now,nextReconnect,nextPossessionInputAt; bool closed,reconnectRequired; long possessionSeq;
 bool hasRawInput,rawFire,rawSemi,fireLatched; float rawMx,rawMz,rawYaw,rawPitch; string lastDiag;
 // Possession client→server: ~20 Hz stick sampling and latched fire,
 // sharing one in-flight possession send with the bounded control queue.
 public const double PossessionInputInterval=0.05;
 /// <summary>
 /// Repeats of the same message are suppressed, so a failure reported every tick logs once.
 /// </summary>
 void Diag(string message){ if(message==lastDiag)return; lastDiag=message; Debug.LogWarning("[CC Online] "+message+" attempts="+reconnectAttempts); }
 /// <summary>
 /// sequence restarts at 0, so the first command on a new channel gets 1. In-flight send tasks are
 /// dropped without being awaited.
 /// </summary>
 void ClearCommands() { queued.Clear(); pending.Clear(); sequence =0; sending=null; possessionControl.Clear(); hasRawInput=false; fireLatched=false; possessionSending=null; }
 /// <summary>
 /// Waits out any connect attempt and ignores its failure before disposing the channel. The room is
 /// left only when asked and the identity is unchanged, and every exception is swallowed.
 /// </summary>
 async Task CloseCore(bool leaveRoom){ try{ party.Cancel(false); if(connection!=null){ try{await connection;}catch(Exception){} } var c=channel; channel=null; if(c!=null)await c.DisposeAsync(); if(leaveRoom&&authenticated()&&identityGeneration()==initialIdentity)await party.LeaveAsync(default(CancellationToken)); }catch(Exception){} finally { Receipt=null; cancellation.Dispose(); } }

 public OnlinePlayStatus Status{get;private set;}
 public SnapshotChannelReadout Readout{get;private set;}
 public PartyMatchDescriptor Descriptor{get;private set;}
 public OnlineGameSnapshot Current=>state?.Current;
 public MapBlueprint Blueprint=>state?.Blueprint;
 public long OwnOwner{get;private set;}
 /// <summary>
 /// All of these must hold before a command or possession message is accepted, including room left
 /// in both command queues.
 /// </summary>
 public bool InputReady=>!closed&&Status==OnlinePlayStatus.Playing&&(state?.InputReady??false)&&authenticated()&&identityGeneration()==initialIdentity&&queued.Count<MaxQueuedCommands&&pending.Count<MaxPendingCommands;
 public IInputCommandSink InputSink{get;}
 public Action<SnapshotCommandReceipt,CommandRequest>Receipt{get;set;}
 public int QueuedCount=>queued.Count; public int PendingCount=>pending.Count; public long Generation=>generation;
 public bool PresentationChanged{get;private set;}

 public OnlinePlayableSession(Uri origin,PartyCoordinator party,Func<bool>authenticated,Func<long>identityGeneration,bool allowDevelopmentLoopback=false)
 {
  SnapshotChannel.CreateEndpoint(origin,allowDevelopmentLoopback);
  // Accepts only HTTPS on port 443 to the one service host, or plain HTTP to a loopback host when
  // development loopback is allowed.
  if((origin.Scheme!="https"||origin.Host!="api.service.example"||origin.Port!=443)&&(!allowDevelopmentLoopback||origin.Scheme!="http"||!origin.IsLoopback))throw new ArgumentException("Unsupported online service origin.",nameof(origin));
  this.origin=origin;this.party=party??throw new ArgumentNullException(nameof(party));this.authenticated=authenticated??throw new ArgumentNullException(nameof(authenticated));
  // The identity generation is captured once here. Any later mismatch makes Valid and InputReady
  // false and makes Tick close the session.
  this.identityGeneration=identityGeneration??throw new ArgumentNullException(nameof(identityGeneration));development=allowDevelopmentLoopback;initialIdentity=identityGeneration();
  InputSink=new CallbackInputCommandSink(()=>InputReady,Enqueue);
 }

 /// <summary>
 /// Repeated calls while a connect is running return that same task rather than starting another.
 /// </summary>
 public Task<bool>JoinAsync(){if(closed||!authenticated()||identityGeneration()!=initialIdentity)return Task.FromResult(false);if(connection!=null)return connection;connection=ConnectCore();return connection;}

 async Task<bool>ConnectCore()
 {
  // Taking a new lease makes any older ConnectCore fail its Valid checks after each await.
  var lease=++generation;reconnectRequired=false;Status=OnlinePlayStatus.Connecting;ClearCommands();state?.Reset();Readout=null;
  var previous=channel;channel=null;if(previous!=null)await previous.DisposeAsync();
  try{
  if(await party.RequestTicketAsync(cancellation.Token)&&Valid(lease)){
   using(var ticket=party.TakeTicket()){ string id=null; if(ticket!=null&&ticket.TryTake(out id)&&Valid(lease)){
    // A team of 0 means the descriptor assigns no team to this owner. The attempt fails, and the
    // finally block marks it Failed.
    Descriptor=ticket.Descriptor; OwnOwner=party.OwnOwner; int team=Descriptor.TeamFor(OwnOwner); if(team==0)return false;
    var replacement=new SnapshotChannel(origin,Descriptor.Stamp,Descriptor.ProcessId,Descriptor.BlueprintHash,Descriptor.ContentIdentity,Descriptor.RulesVersion,team,OwnOwner,development);
    channel=replacement; state=new OnlineGameState(OwnOwner,Descriptor.Stamp,Descriptor.BlueprintHash,Descriptor.ProcessId);
    await replacement.ConnectAsync(id,cancellation.Token); id=null;
    // Stays Recovering until Tick applies the first snapshot and moves to Playing.
    if(!Valid(lease))return false; Status=OnlinePlayStatus.Recovering; return true; }
   }
  }
  return false;
  }catch(Exception){return false;}finally{ if(!closed&&lease==generation&&Status==OnlinePlayStatus.Connecting) Status=OnlinePlayStatus.Failed; }
 }

 bool Valid(long lease)=>!closed&&lease==generation&&!cancellation.IsCancellationRequested&&authenticated()&&identityGeneration()==initialIdentity;
 /// <summary>
 /// With no descriptor, QueuePossession receives null and returns false.
 /// </summary>
 public bool RequestPossession(long unitId)=>QueuePossession(Descriptor==null?null:PossessionMessage.Enter(Descriptor.Stamp.MatchUid,Descriptor.Stamp.Epoch,unitId),true);
 /// <summary>
 /// Clears any unsent stick sample and fire latch so no input is sent after the exit message.
 /// </summary>
 public bool ReleasePossession(){ hasRawInput=false; fireLatched=false; return QueuePossession(Descriptor==null?null:PossessionMessage.Exit(Descriptor.Stamp.MatchUid,Descriptor.Stamp.Epoch),true);}
 public bool SubmitPossessionInput(float moveX,float moveZ,float yaw,float pitch,bool fire,bool semiAuto){
  if(!InputReady||Descriptor==null)return false;
  rawMx=moveX;rawMz=moveZ;rawYaw=yaw;rawPitch=pitch;rawFire=fire;rawSemi=semiAuto;hasRawInput=true;
  // Latch every frame, NOT gated on a successful send in Tick: PumpPossession exits early whenever
  // possessionSending is in flight OR the lane is not Playing, so a release during a slow send or a
  // brief drop would otherwise lose the shot edge. PumpPossession clears it on a real send.
  if(fire)fireLatched=true; return true;
 }
 bool QueuePossession(PossessionMessage message,bool control)
 {
  if(message==null||!InputReady||!PossessionIngress.TryEncode(message,out byte[]bytes))return false;
  // At most four control messages wait at once. Further requests are refused, not dropped from the
  // front.
  if(possessionControl.Count>=4)return false;possessionControl.Enqueue(bytes);return true;
 }
 void PumpPossession()
 {
  // A finished send is cleared whatever its outcome, because its result is not checked here.
  if(possessionSending!=null){if(!possessionSending.IsCompleted)return;possessionSending=null;}
  if(channel==null||!InputReady)return;
  // Control messages take priority, and their sending uses up this pump, so input waits at least
  // one more tick.
  if(possessionControl.Count>0){possessionSending=channel.SendPossessionAsync(possessionControl.Dequeue(),cancellation.Token);return;}
  if(!hasRawInput||now<nextPossessionInputAt||Descriptor==null)return;
  bool fire=rawFire||fireLatched;
  if(!PossessionIngress.TryEncode(PossessionMessage.Input(Descriptor.Stamp.MatchUid,Descriptor.Stamp.Epoch,possessionSeq+1,rawMx,rawMz,rawYaw,rawPitch,fire,rawSemi),out byte[]b)){hasRawInput=false;return;}
  // The sequence only advances after a successful encode. Example: input sent at now=10.00 cannot
  // be followed by another before 10.05.
  possessionSeq++;hasRawInput=false;fireLatched=false;nextPossessionInputAt=now+PossessionInputInterval;
  possessionSending=channel.SendPossessionAsync(b,cancellation.Token);
 }
 public bool Submit(CommandKind kind,CommandPayload payload)
 {
  if(Descriptor==null||payload==null)return false;
  // The sequence 1 here is replaced in Enqueue.
  return Enqueue(new CommandRequest(Descriptor.Stamp.MatchUid,Descriptor.Stamp.Epoch,1,kind,payload,1));
 }
 bool Enqueue(CommandRequest request){
  // Requests for another match or epoch are rejected, as is any request once sequence reaches the
  // upper bound.
  if(!InputReady||request==null||Descriptor==null||request.MatchUid!=Descriptor.Stamp.MatchUid||request.Epoch!=Descriptor.Stamp.Epoch||sequence>=9007199254740991L)return false;
  // sequence is incremented before encoding, so a rejected encode still consumes a number.
  var assigned=new CommandRequest(request.MatchUid,request.Epoch,++sequence,request.Kind,request.Payload,request.ProtocolVersion);
  // Canonical production admission, not a sender-side object copy.
  if(!CommandIngress.TryEncode(assigned,out byte[]binary)||!CommandIngress.TryDecode(binary,out assigned))return false;queued.Enqueue(assigned);pending.Add(assigned.Sequence,assigned);return true;
 }

 public void Tick(double monotonicNow)
 {
  SnapshotCommandReceipt r=default;
  PresentationChanged=false;
  if(closed||Status==OnlinePlayStatus.Ended)return;
  // Non-finite or backward time is ignored, so now only moves forward.
  if(!CoreLimits.Finite(monotonicNow)||monotonicNow<now)return;now=monotonicNow;
  if(!authenticated()||identityGeneration()!=initialIdentity){_=CloseAsync(false);return;}
  // Backoff from a failed connect is 2^attempts seconds: 1 second after the first failure, then 2,
  // then 4.
  if(connection!=null&&connection.IsCompleted){bool handshake=connection.Status==TaskStatus.RanToCompletion&&connection.Result;string diagStatus=connection.Status.ToString();connection=null;if(!handshake){Status=OnlinePlayStatus.Failed;nextReconnect=now+Math.Pow(2,reconnectAttempts);Diag("connect failed: task="+diagStatus+" readout="+(Readout?.Status.ToString()??"none")+"/"+(Readout?.Error.ToString()??"none")+" party="+party.IsBusy);}}
  if(channel!=null)
  {
   Readout=channel.ReadLatest();
   // When the channel has ended or been disposed with nothing new since the last applied revision,
   // the status follows the last snapshot's phase instead of reporting failure.
   var priorSnapshot=state.Current;if(priorSnapshot!=null&&Readout.View!=null&&Readout.Binding!=null&&priorSnapshot.Revision==Readout.View.Revision&&priorSnapshot.Binding.Equals(Readout.Binding)&&Readout.View.Readouts.Count==0&&Readout.View.AbilityReadouts.Count==0&&state.InputReady==Readout.InputReady&&(Readout.Status==SnapshotChannelStatus.Disposed||Readout.Status==SnapshotChannelStatus.Ended))
   {Status=priorSnapshot.Phase==MatchPhase.Ended?OnlinePlayStatus.Ended:OnlinePlayStatus.Playing;}
   else if(state.TryApply(Readout)){PresentationChanged=true;Status=state.Current.Phase==MatchPhase.Ended?OnlinePlayStatus.Ended:OnlinePlayStatus.Playing;}
   else if(state.Error==OnlineGameStateError.InvalidState||Readout.Status==SnapshotChannelStatus.Failed||Readout.Status==SnapshotChannelStatus.Disconnected||Readout.Status==SnapshotChannelStatus.Unsupported){Status=OnlinePlayStatus.Failed;Diag("readout failed: channel="+Readout.Status+"/"+Readout.Error+" state="+state.Error+" view="+(Readout.View!=null)+" private="+(Readout.MatchedPrivateJson!=null));}
   else if(Status!=OnlinePlayStatus.Connecting)Status=OnlinePlayStatus.Recovering;
   // Takes at most 1024 receipts per tick. A receipt with status "queued" leaves its command
   // pending, and unknown sequences are ignored.
   for(int i=0;i<1024&&channel.TryTakeReceipt(out r);i++)
   { if(pending.TryGetValue(r.Sequence,out var original)&&r.Status!="queued"){pending.Remove(r.Sequence);Receipt?.Invoke(r,original);} }
  }
  // A send that faulted, was cancelled or returned false forces the session into Failed on the
  // next line.
  if(sending!=null&&sending.IsCompleted){if(sending.Status!=TaskStatus.RanToCompletion||!sending.Result)reconnectRequired=true;sending=null;}
  if(reconnectRequired){if(Status!=OnlinePlayStatus.Failed)Diag("send failed: reconnect required");Status=OnlinePlayStatus.Failed;}
  // A retry waits until the backoff time has passed, no connect is running, the party is idle, and
  // fewer than three retries have been used. Returning skips sending on this tick.
  if(Status==OnlinePlayStatus.Failed&&connection==null&&now>=nextReconnect&&reconnectAttempts<MaxReconnectAttempts&&!party.IsBusy)
  {reconnectAttempts++;nextReconnect=now+Math.Pow(2,reconnectAttempts);connection=ConnectCore();return;}
  // Only one command is in flight at a time, and the next one is dequeued only after the previous
  // task completes.
  if(InputReady&&sending==null&&queued.Count>0)sending=channel.SubmitAsync(queued.Dequeue(),cancellation.Token);
  PumpPossession();
 }

 public Task CloseAsync(bool leaveRoom)
 {
  // The first call sets every synchronous state at once and later calls get the same task. Bumping
  // generation invalidates any running ConnectCore.
  if(closing!=null)return closing;closed=true;Status=OnlinePlayStatus.Closed;generation++;cancellation.Cancel();ClearCommands();state?.Reset();Readout=null;
  closing=CloseCore(leaveRoom);return closing;
 }
 /// <summary>
 /// Disposing never leaves the room.
 /// </summary>
 public ValueTask DisposeAsync()=>new ValueTask(CloseAsync(false));
}}
