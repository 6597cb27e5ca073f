/*
 * Hosts one networked match for two to four human players over a single MatchSession, validating
 * the admitted roster up front and then routing per-player calls through MultiplayerRecipient
 * handles. Current checks each handle against the session stamp, the forfeit set and the instance
 * registered for its owner, so reconnecting or disconnecting makes older handles inert. Submitted
 * commands are remembered by receive ordinal until the session's CommandDrained callback reports
 * them, and their results are then copied into the recipient's bounded queues for polling. Advance
 * steps the session and sets a reentrancy flag that also blocks readiness, start, forfeit and
 * possession calls made during a step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Hosting
{
    public sealed class MultiplayerMatchHost
    {
        /// <summary>
        /// MaxRefusalsPerRecipient caps each recipient's refusal queue; when it is full the oldest
        /// refusal is dropped to make room.
        /// </summary>
        public const int MinHumans = 2; public const int MaxHumans = 4; public const int MaxRefusalsPerRecipient = 32;
        private readonly MatchSession session; private readonly LocalMatchOptions options;
        private readonly ReadOnlyCollection<RosterEntry> roster;
        /// <summary>
        /// Holds only human roster entries, keyed by owner; connection, forfeit and outcome lookups
        /// accept only these owners.
        /// </summary>
        private readonly Dictionary<long, RosterEntry> humans = new Dictionary<long,RosterEntry>();
        private readonly Dictionary<long, MultiplayerRecipient> recipients = new Dictionary<long,MultiplayerRecipient>();
        /// <summary>
        /// Per-owner connection counter starting at 0; each successful ConnectHuman increments it,
        /// so the first handle carries generation 1.
        /// </summary>
        private readonly Dictionary<long, long> generations = new Dictionary<long,long>();
        /// <summary>
        /// Forfeit is permanent: owners in this set can neither reconnect nor pass Current.
        /// </summary>
        private readonly HashSet<long> forfeited = new HashSet<long>();
        /// <summary>
        /// Maps a router receive ordinal to the handle and request that produced it; at most 256
        /// are tracked, and untracked commands never reach a recipient's queues.
        /// </summary>
        private readonly Dictionary<long, PendingHumanCommand> pending = new Dictionary<long,PendingHumanCommand>();
        /// <summary>
        /// Server time of the last begun possession or accepted possession input per owner, used to
        /// find stale input during Advance.
        /// </summary>
        private readonly Dictionary<long, double> lastPossessionInput = new Dictionary<long, double>();
        private readonly Dictionary<long, PossessionRefusal> lastPossessionRefusal = new Dictionary<long, PossessionRefusal>();
        /// <summary>
        /// Counts refusals per owner so a client can tell a new refusal from the same one read
        /// again.
        /// </summary>
        private readonly Dictionary<long, long> possessionRefusalSerial = new Dictionary<long, long>();
        public const double PossessionInputStaleSeconds = 0.50;
        private bool advancing;
        private MultiplayerMatchHost(MapBlueprint blueprint, RosterEntry[] entries, LocalMatchOptions options)
        { Blueprint = blueprint; this.options = options; roster = Array.AsReadOnly(entries); long first = 0;
          // Human owners are positive after Create's checks, so first left at 0 means no human has
          // been seen yet; the session receives the first human in roster order.
          foreach (RosterEntry entry in entries) if (entry.Namespace == ActorNamespace.Human) { humans.Add(entry.Owner, entry); generations.Add(entry.Owner, 0); if (first == 0) first = entry.Owner; }
          // The session reports each drained command through this callback, which fills the
          // recipient queues.
          session = new MatchSession(blueprint, entries, MatchKind.Normal, options, first); session.CommandDrained = ObserveDrained; }
        public static MultiplayerMatchHost Create(MapBlueprint blueprint, IEnumerable<RosterEntry> admittedRoster, LocalMatchOptions options = null)
        { if (blueprint == null || admittedRoster == null) throw new ArgumentNullException();
          // Width times height is computed as long so large dimensions cannot wrap before being
          // compared against the 262144-cell limit.
          options = options ?? LocalMatchOptions.Default; if (blueprint.GridSize != GameDefinition.Default.GridSize || blueprint.RulesRevision != "1.1.0" || blueprint.RulesRevision != "1.1.0" || (long)blueprint.GridWidth * blueprint.GridHeight > 262144L) throw new ArgumentException("Incompatible blueprint.");
          List<RosterEntry> entries = new List<RosterEntry>(); HashSet<long> owners=new HashSet<long>(); HashSet<int> teams=new HashSet<int>(); int count=0;
          // Each entry must be non-null, participating, on a positive team that owns a base site,
          // and have a unique owner that is positive for humans and negative otherwise; a 65th
          // entry is rejected.
          foreach (RosterEntry raw in admittedRoster) { if (raw == null || entries.Count>=64 || !raw.Participating || raw.Team<=0 || !owners.Add(raw.Owner) || (raw.Namespace==ActorNamespace.Human? raw.Owner<=0 : raw.Owner>=0)) throw new ArgumentException("Invalid admitted roster."); bool baseSite=false; foreach (BaseSite b in blueprint.BaseSites) if (b.TeamId==raw.Team) baseSite=true; if(!baseSite) throw new ArgumentException("Team has no base site."); if(raw.Namespace==ActorNamespace.Human) count++; teams.Add(raw.Team); entries.Add(raw); }
          // Team count comes from distinct team ids across all entries, so AI entries count toward
          // the two opposing teams.
          if (count < MinHumans || count > MaxHumans || teams.Count < 2) throw new ArgumentException("Two to four humans and at least two opposing teams required.");
          return new MultiplayerMatchHost(blueprint,entries.ToArray(),options); }
        public MapBlueprint Blueprint { get; }
        public ReadOnlyCollection<RosterEntry> Roster { get { return roster; } }
        public MatchStamp Stamp { get { return session.Authority.State.Stamp; } }
        public MatchPhase Phase { get { return session.Authority.State.Phase; } }
        public double ServerTime { get { return session.Clock.NowSeconds; } }
        public bool Retired { get { return session.Retired; } }
        public int WinnerTeam { get { return session.WinnerTeam; } }
        public string ResultReason { get { return session.ResultReason; } }
        public long HostFaults { get { return session.HostFaults; } }
        public long FailedJobs { get { return session.FailedJobs; } }
        public int PendingCommands { get { return session.Router.PendingCount; } }
        /// <summary>
        /// Returns null for a retired or ended match, an owner not in the human roster, a forfeited
        /// owner, or an exhausted generation counter.
        /// </summary>
        public MultiplayerRecipient ConnectHuman(long authenticatedOwner)
        { if(Retired || Phase==MatchPhase.Ended || !humans.ContainsKey(authenticatedOwner) || forfeited.Contains(authenticatedOwner)) return null;
          long generation=generations[authenticatedOwner]; if(generation>=9007199254740991L) return null;
          // Reconnecting first disconnects the owner's previous handle, revoking its actor and
          // dropping its pending commands.
          MultiplayerRecipient old; if(recipients.TryGetValue(authenticatedOwner,out old)) Disconnect(old);
          // The new handle is registered before possession capture is bound, so Current accepts it
          // from here on.
          ActorContext actor=session.Authority.IssueActor(authenticatedOwner,ActorNamespace.Human); MultiplayerRecipient recipient=new MultiplayerRecipient(actor,Stamp,generation+1); generations[authenticatedOwner]=generation+1; recipients[authenticatedOwner]=recipient; session.BindPossessionCapture(authenticatedOwner,actor); return recipient; }
        /// <summary>
        /// Reference equality against the registered handle means any earlier handle for the same
        /// owner fails after a reconnect, even though its stamp and owner still match.
        /// </summary>
        private bool Current(MultiplayerRecipient recipient)
        { MultiplayerRecipient current; return recipient!=null && !Retired && recipient.Stamp.Equals(Stamp) && !forfeited.Contains(recipient.Owner) && recipients.TryGetValue(recipient.Owner,out current) && ReferenceEquals(current,recipient); }
        public bool SetReady(MultiplayerRecipient recipient,bool ready)
        { if(!Current(recipient) || Phase!=MatchPhase.Lobby || advancing) return false; recipient.Ready=ready; return true; }
        /// <summary>
        /// Starts only when every human owner has a current handle marked ready; a single missing
        /// or unready player returns false without touching the session.
        /// </summary>
        public bool Start()
        { if(Retired || advancing || Phase!=MatchPhase.Lobby) return false; foreach(long owner in humans.Keys){ MultiplayerRecipient recipient; if(!recipients.TryGetValue(owner,out recipient) || !Current(recipient) || !recipient.Ready) return false; } return session.Start(); }
        /// <summary>
        /// A stale handle is still passed to the router with a null actor, so the caller gets the
        /// router's own result rather than one made up here.
        /// </summary>
        public CommandResult Submit(MultiplayerRecipient recipient,CommandRequest request)
        { if(!Current(recipient)) return session.Router.Submit(null,request); CommandResult result=session.Router.Submit(recipient.Actor,request); if(result.Status==CommandStatus.Queued && result.ReceiveOrdinal!=0 && !pending.ContainsKey(result.ReceiveOrdinal) && pending.Count<256) pending.Add(result.ReceiveOrdinal,new PendingHumanCommand{Recipient=recipient,Request=request}); return result; }
        /// <summary>
        /// Results of untracked ordinals are ignored; for a tracked one the entry is removed first,
        /// then the result is queued only if the handle is still current, dropping the oldest when
        /// 64 are held.
        /// </summary>
        private void ObserveDrained(CommandResult result)
        { PendingHumanCommand pendingCommand; if(result.ReceiveOrdinal==0 || !pending.TryGetValue(result.ReceiveOrdinal,out pendingCommand)) return; pending.Remove(result.ReceiveOrdinal); MultiplayerRecipient recipient=pendingCommand.Recipient; if(!Current(recipient)) return; if(recipient.Results.Count>=64) recipient.Results.Dequeue(); recipient.Results.Enqueue(result); if(result.Status==CommandStatus.Accepted){ if(recipient.Accepted.Count>=64) recipient.Accepted.Dequeue(); recipient.Accepted.Enqueue(new HostAcceptedCommand(Stamp,pendingCommand.Request,result.ReceiveOrdinal)); } else if(result.Status==CommandStatus.Refused && result.Reason!=SafeRefusal.None){ if(recipient.Refusals.Count>=MaxRefusalsPerRecipient) recipient.Refusals.Dequeue(); recipient.Refusals.Enqueue(new HostRefusal(result.Reason,pendingCommand.Request.Kind)); } }
        public bool TryPollCommandResult(MultiplayerRecipient recipient,out CommandResult result)
        { result=new CommandResult(); if(!Current(recipient) || recipient.Results.Count==0) return false; result=recipient.Results.Dequeue(); return true; }
        public bool TryPollAcceptedCommand(MultiplayerRecipient recipient,out HostAcceptedCommand command)
        { command=new HostAcceptedCommand(); if(!Current(recipient) || recipient.Accepted.Count==0) return false; command=recipient.Accepted.Dequeue(); return true; }
        public bool TryPollRefusal(MultiplayerRecipient recipient,out SafeRefusal refusal,out CommandKind kind)
        { refusal=SafeRefusal.None; kind=CommandKind.Move; if(!Current(recipient) || recipient.Refusals.Count==0) return false; HostRefusal value=recipient.Refusals.Dequeue(); refusal=value.Reason; kind=value.Kind; return true; }
        /// <summary>
        /// Exceptions from ending possession are swallowed so the owner's handle, input tracking
        /// and pending commands are still cleared.
        /// </summary>
        public bool Disconnect(MultiplayerRecipient recipient)
        { if(!Current(recipient)) return false; session.Authority.RevokeActor(recipient.Actor); recipients.Remove(recipient.Owner); recipient.Clear(); try{ EntityKey ignored; session.EndPossession(recipient.Owner,out ignored); }catch{} lastPossessionInput.Remove(recipient.Owner); List<long> remove=new List<long>(); foreach(KeyValuePair<long,PendingHumanCommand> item in pending) if(ReferenceEquals(item.Value.Recipient,recipient)) remove.Add(item.Key); foreach(long id in remove) pending.Remove(id); return true; }
        public bool Forfeit(MultiplayerRecipient recipient) { return Current(recipient) && ForfeitOwner(recipient.Owner); }
        /// <summary>
        /// Allowed only while the match is running and not mid-Advance; a connected forfeiting
        /// owner is disconnected before being marked and eliminated.
        /// </summary>
        public bool ForfeitOwner(long admittedOwner)
        { if(Retired || advancing || Phase!=MatchPhase.Running || !humans.ContainsKey(admittedOwner) || forfeited.Contains(admittedOwner)) return false; MultiplayerRecipient recipient; if(recipients.TryGetValue(admittedOwner,out recipient)) Disconnect(recipient); forfeited.Add(admittedOwner); session.EliminateOwner(admittedOwner); return true; }
        /// <summary>
        /// A nested call returns Reentrant and a negative or non-finite elapsed returns
        /// InvalidElapsedTime, both without stepping; the flag is cleared in finally even if the
        /// session throws.
        /// </summary>
        public AdvanceReport Advance(double elapsed)
        { if(advancing) return new AdvanceReport(FrameStatus.Reentrant,elapsed,0,0,0); if(!CoreLimits.Finite(elapsed) || elapsed<0) return new AdvanceReport(FrameStatus.InvalidElapsedTime,elapsed,0,0,0); advancing=true; ReleaseStalePossessionInput(); try{ return session.Advance(elapsed,Math.Min(elapsed,options.MaxFrameSeconds),true); }finally{ advancing=false; } }
        public bool HasTransientReadouts { get { return session.HasTransientReadouts; } }
        /// <summary>
        /// The refusal starts as InactiveMatch so every precondition failure reports that; the unit
        /// id is turned into a key under the current match uid, and the session overwrites the
        /// refusal when it rejects.
        /// </summary>
        public bool TryBeginPossession(MultiplayerRecipient recipient, long unitId, out PossessionRefusal refusal)
        { refusal=PossessionRefusal.InactiveMatch; if(!Current(recipient) || advancing || Phase!=MatchPhase.Running || !CoreLimits.PositiveId(unitId)) { NoteRefusal(recipient,refusal); return false; } EntityKey key=new EntityKey(Stamp.MatchUid,EntityKind.Unit,unitId); bool began=session.BeginPossession(recipient.Owner,key,out refusal); if(began) lastPossessionInput[recipient.Owner]=ServerTime; else NoteRefusal(recipient,refusal); return began; }
        /// <summary>
        /// Input tracking is dropped before ending, so the stale-input check stops releasing intent
        /// for this owner.
        /// </summary>
        public bool TryEndPossession(MultiplayerRecipient recipient)
        { if(!Current(recipient) || advancing) return false; lastPossessionInput.Remove(recipient.Owner); EntityKey key; return session.EndPossession(recipient.Owner,out key); }
        /// <summary>
        /// Input is bound to whatever unit the owner possesses now; with no possession it is
        /// rejected without reaching a driver.
        /// </summary>
        public bool SubmitPossessionInput(MultiplayerRecipient recipient,long seq,double moveX,double moveZ,double yawRadians,double pitchRadians,bool fire,bool semiAuto)
        { if(!Current(recipient) || advancing || Phase!=MatchPhase.Running) return false; EntityKey possessed; if(!session.Possession.TryGetPossessed(recipient.Owner,out possessed)) return false; bool accepted=session.PossessionDriverFor(recipient.Owner).Submit(new PossessionInput(possessed,seq,moveX,moveZ,yawRadians,pitchRadians,fire,semiAuto)); if(accepted) lastPossessionInput[recipient.Owner]=ServerTime; return accepted; }
        /// <summary>
        /// Without a possessed unit the readout has unit id 0 but still carries the last refusal
        /// and its serial; yaw and pitch are reported as 0 when the unit has no turret.
        /// </summary>
        public PossessionReadout GetPossession(MultiplayerRecipient recipient)
        { if(!Current(recipient)) return PossessionReadout.None; long serial; if(!possessionRefusalSerial.TryGetValue(recipient.Owner, out serial)) serial=0; PossessionRefusal refusal; if(!lastPossessionRefusal.TryGetValue(recipient.Owner,out refusal)) refusal=PossessionRefusal.None; EntityKey possessed; if(!session.Possession.TryGetPossessed(recipient.Owner,out possessed)) return new PossessionReadout(0,false,0,0,refusal,serial); bool hasTurret; double yaw,pitch; EntityKey turret; hasTurret=session.PossessionDriverFor(recipient.Owner).TryGetTurret(out turret,out yaw,out pitch); return new PossessionReadout(possessed.Id,hasTurret,hasTurret?yaw:0,hasTurret?pitch:0,refusal,serial); }
        /// <summary>
        /// A null handle records nothing; otherwise the serial grows by one each time, for example
        /// from 3 to 4, even for a repeated refusal.
        /// </summary>
        private void NoteRefusal(MultiplayerRecipient recipient,PossessionRefusal refusal) { if(recipient==null)return; lastPossessionRefusal[recipient.Owner]=refusal; long old; possessionRefusalSerial[recipient.Owner]=(possessionRefusalSerial.TryGetValue(recipient.Owner,out old)?old:0)+1; }
        /// <summary>
        /// An owner counts as stale when more than 0.50 s has passed, e.g. last input at 10.0 and
        /// now 10.6 gives 0.6; entries are kept, so intent is released again on every Advance until
        /// new input arrives or the entry is removed.
        /// </summary>
        private void ReleaseStalePossessionInput() { double now=ServerTime; foreach(KeyValuePair<long,double> item in lastPossessionInput) if(!(now-item.Value<=PossessionInputStaleSeconds)) { try{session.PossessionDriverFor(item.Key).ReleaseIntent();}catch{} } }
        /// <summary>
        /// The previous view is handed to the session and replaced only by a non-null result, so a
        /// failed projection keeps the older baseline.
        /// </summary>
        public ViewProjection CreateView(MultiplayerRecipient recipient,bool includeReadouts=true)
        { if(!Current(recipient)) return null; ViewProjection view=session.CreateViewFor(recipient.Owner,recipient.Team,includeReadouts,recipient.PreviousView); if(view!=null) recipient.PreviousView=view; return view; }
        public PlayerEconomySnapshot GetEconomy(MultiplayerRecipient recipient)
        { return Current(recipient)? session.Economy.GetSnapshot(recipient.Owner) : null; }
        /// <summary>
        /// A stale handle receives an empty list rather than null.
        /// </summary>
        public ReadOnlyCollection<BuildingSnapshot> GetOwnBuildings(MultiplayerRecipient recipient)
        { List<BuildingSnapshot> buildings=new List<BuildingSnapshot>(); if(Current(recipient)){ foreach(BuildingSnapshot b in session.Buildings.SnapshotBuildings()) if(b.Owner==recipient.Owner) buildings.Add(b); } return buildings.AsReadOnly(); }
        /// <summary>
        /// Queues are kept only when their building can still be looked up and belongs to this
        /// owner, so queues on unknown buildings are left out.
        /// </summary>
        public ReadOnlyCollection<ProductionQueueSnapshot> GetProductionQueues(MultiplayerRecipient recipient)
        { List<ProductionQueueSnapshot> queues=new List<ProductionQueueSnapshot>(); if(Current(recipient)){ foreach(ProductionQueueSnapshot q in session.Production.SnapshotAll()){ BuildingSnapshot b; if(session.Buildings.TryGetBuildingSnapshot(q.BuildingKey,out b) && b.Owner==recipient.Owner) queues.Add(q); } } return queues.AsReadOnly(); }
        /// <summary>
        /// A harvester owned by someone else is reported exactly like a missing one.
        /// </summary>
        public bool TryGetOwnHarvester(MultiplayerRecipient recipient,EntityKey key,out HarvesterSnapshot snapshot)
        { snapshot=null; HarvesterSnapshot h; if(!Current(recipient) || !session.Harvesters.TryGetSnapshot(key,out h) || h.Owner!=recipient.Owner) return false; snapshot=h; return true; }
        /// <summary>
        /// The refusal starts as InvalidPlacement so a stale recipient, wrong phase or unknown
        /// name all report that; only the placement check overwrites it.
        /// </summary>
        public bool CanPlaceBuilding(MultiplayerRecipient recipient,string definition,int x,int z,out SafeRefusal refusal)
        { refusal=SafeRefusal.InvalidPlacement; BuildingDefinition d; return Current(recipient) && Phase==MatchPhase.Running && definition!=null && BuildingDefinitions.TryGet(definition,out d) && session.Buildings.CanPlaceAt(recipient.Owner,definition,x,z,out refusal); }
        public ReadOnlyCollection<ResourceCellSnapshot> GetResourceCells(MultiplayerRecipient recipient)
        { return Current(recipient)? session.Economy.SnapshotResources() : new List<ResourceCellSnapshot>().AsReadOnly(); }
        /// <summary>
        /// Outcome is resolved by the owner's team, so teammates share it; owners not in the human
        /// roster get None.
        /// </summary>
        public LocalMatchOutcome OutcomeFor(long admittedOwner) { RosterEntry entry; return humans.TryGetValue(admittedOwner,out entry)? session.OutcomeFor(entry.Team) : LocalMatchOutcome.None; }
        public bool HasForfeited(long admittedOwner) { return forfeited.Contains(admittedOwner); }
        /// <summary>
        /// Repeated calls do nothing; forfeits and generation counters stay as they were, since
        /// only handles, pending commands and the session are cleared.
        /// </summary>
        public void Retire()
        { if(Retired) return; foreach(MultiplayerRecipient recipient in recipients.Values){ session.Authority.RevokeActor(recipient.Actor); recipient.Clear(); } recipients.Clear(); pending.Clear(); session.Retire(); }
        /// <summary>
        /// Keeps the exact handle and request so a drained result is delivered only to the handle
        /// that submitted it.
        /// </summary>
        private sealed class PendingHumanCommand { public MultiplayerRecipient Recipient; public CommandRequest Request; }
    }
}
