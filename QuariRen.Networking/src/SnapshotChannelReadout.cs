/*
 * Checks one bootstrap message and then pairs committed recipient snapshots with private JSON
 * messages that carry the same wire revision. AcceptBootstrap must succeed first: it creates the
 * TransportReceiver, and every later call returns false, null or a rejection until it exists.
 * Validated private messages wait in a staging table. ReceiveSnapshot prepares a projection only
 * once the receiver reports a commit for a staged revision, and ConfirmAcknowledgement then
 * publishes it together with its receipts and events. ReadLatest passes the queued combat and
 * ability events to exactly one caller. Clear resets everything except the expected match
 * metadata, so a new bootstrap can be accepted.
 */
using System;
using System.Collections.Generic;
using Crystal = QuariRen.Core;
using System.Text;

namespace QuariRen.Networking
{
    /// <summary>
    /// An immutable copy of one channel state, built by RecoveryChannel.ReadLatest. Callers read it
    /// without touching the channel's mutable queues.
    /// </summary>
    public sealed class SnapshotChannelReadout
    {
        public SnapshotChannelStatus Status { get; }
        public SnapshotChannelError Error { get; }
        public RecipientBinding Binding { get; }
        public Crystal.ViewProjection View { get; }
        public string BootstrapJson { get; }
        public string MatchedPrivateJson { get; }
        public bool InputReady { get; }
        public long DeliveryId { get; }
        public bool PrivateEventsFresh { get; }
        /// <summary>
        /// Hard-wired to false here. No constructor argument can change it.
        /// </summary>
        public bool PrivateEventsDurable => false;
        public bool MapReconstructed => false;
        /// <summary>
        /// The deliveryId and privateEventsFresh parameters default to 0 and false, so a caller
        /// that omits them gets a readout with no delivery.
        /// </summary>
        internal SnapshotChannelReadout(SnapshotChannelStatus status, SnapshotChannelError error, RecipientBinding binding,
            Crystal.ViewProjection view, string bootstrap, string own, bool ready, long deliveryId = 0, bool privateEventsFresh = false)
        { Status = status; Error = error; Binding = binding; View = view; BootstrapJson = bootstrap; MatchedPrivateJson = own; InputReady = ready; DeliveryId = deliveryId; PrivateEventsFresh = privateEventsFresh; }
    }

    public sealed partial class RecoveryChannel
    {
        /// <summary>
        /// Upper bound in bytes passed to BoundedJson.Parse for both bootstrap and private text
        /// messages.
        /// </summary>
        public const int MaxTextBytes = 1048576;
        /// <summary>
        /// Serves as the cap on each receipt array in a private message. It is also the exact
        /// length the blueprint hash must have and the maximum text length for definition ids.
        /// </summary>
        public const int MaxReceipts = 64;
        /// <summary>
        /// Expected match identity fixed at construction. Every stamp, binding, owner and team read
        /// from the wire must equal these values.
        /// </summary>
        private readonly Crystal.MatchStamp expectedStamp; private readonly string process, hash, content, rules; private readonly int team; private readonly long owner;
        /// <summary>
        /// Command receipts waiting for TryTakeReceipt, capped at 1024 by Enqueue and by the
        /// overflow checks.
        /// </summary>
        private readonly Queue<SnapshotCommandReceipt> receipts = new Queue<SnapshotCommandReceipt>();
        /// <summary>
        /// Combat and ability events from published commits, held until the next ReadLatest hands
        /// them out and clears them.
        /// </summary>
        private readonly List<Crystal.ProjectedReadoutDto> pendingCombat = new List<Crystal.ProjectedReadoutDto>();
        private readonly List<Crystal.ProjectedAbilityReadoutDto> pendingAbilities = new List<Crystal.ProjectedAbilityReadoutDto>();
        /// <summary>
        /// Private messages keyed by wireRevision, waiting for the matching snapshot commit. At
        /// most two entries are held at a time.
        /// </summary>
        private readonly Dictionary<long, StagedPrivate> staged = new Dictionary<long, StagedPrivate>();
        private TransportReceiver receiver; private string bootstrap, matchedPrivate;
        private Crystal.ViewProjection published;
        private long acknowledged, deliveryId;
        private bool privateEventsFresh;
        /// <summary>
        /// Start at -1 so any finite non-negative time passes the first Time check.
        /// initialWaitStart is then set by the first Poll.
        /// </summary>
        private double lastNow = -1, initialWaitStart = -1;
        /// <summary>
        /// Once set, this stays true until Clear. It makes ReadLatest report Failed and keeps
        /// InputReady false.
        /// </summary>
        public bool DeliveryOverflow { get; private set; }
        public RecipientBinding Binding => receiver?.Binding;
        private bool running, ended;
        /// <summary>
        /// True only after the latest committed snapshot has been acknowledged with its private
        /// message, no full resync is pending, and the phase of that message was "running".
        /// </summary>
        public bool InputReady => !DeliveryOverflow && receiver != null && !receiver.NeedsFull && published != null && matchedPrivate != null && acknowledged == receiver.CommittedRevision && running;
        public RecoveryChannel(Crystal.MatchStamp expectedStamp, string expectedProcessId, string expectedBlueprintHash, string contentIdentity, string rulesVersion, int viewerTeam, long ownOwner)
        {
            // The incoming stamp is rebuilt through TryCreate so an invalid one is rejected. The
            // blueprint hash must be exactly 64 lowercase hex characters.
            if (!Crystal.MatchStamp.TryCreate(expectedStamp.MatchUid, expectedStamp.Epoch, expectedStamp.Generation, out var stamp)
                || !Crystal.CoreLimits.MatchUid(expectedProcessId) || !Hex(expectedBlueprintHash, MaxReceipts) || !Crystal.CoreLimits.PositiveId(ownOwner))
                throw new ArgumentException("Invalid expected recipient metadata.");
            // The binding built here is discarded. Its only effect is that any exception its
            // constructor throws for these content, rules and team values escapes from this
            // constructor.
            new RecipientBinding(stamp, contentIdentity, rulesVersion, viewerTeam, "validation", 1);
            this.expectedStamp = stamp; process = expectedProcessId; hash = expectedBlueprintHash; content = contentIdentity; rules = rulesVersion; team = viewerTeam; owner = ownOwner;
        }
        public bool AcceptBootstrap(byte[] json)
        {
            // A bootstrap is taken at most once per Clear. A failed attempt leaves the receiver
            // null, so a later bootstrap can still be tried.
            if (receiver != null) return false;
            try
            {
                var root = BoundedJson.Parse(json, MaxTextBytes);
                // Closed lists the keys allowed at this level. The channel list must be exactly
                // the snapshot channel followed by the private channel.
                root.Closed("type","protocolVersion","matchReady","channels","limitations","privateApplyPolicy","inputPolicy","payload");
                root.At("type").Is("bootstrap"); root.At("protocolVersion").Integer(1,1); root.At("matchReady").Boolean();
                root.At("privateApplyPolicy").Is("stage-until-matching-snapshot-commit"); root.At("inputPolicy").Is("frozen-until-authoritative-snapshot-ack");
                var channels = root.At("channels").Array(2); if (channels.Count != 2 || channels[0].Text(128) != "recipient-snapshot" || channels[1].Text(128) != "recipient-private") throw new FormatException();
                foreach (var limitation in root.At("limitations").Array(16)) limitation.Text(128);
                var payload = root.At("payload"); payload.Closed("descriptor","binding","ownOwner","blueprint");
                // Integer(owner, owner) uses a one-value range, so the field must equal the owner
                // given to the constructor.
                payload.At("ownOwner").Integer(owner,owner);
                var descriptor=payload.At("descriptor"); descriptor.Closed("processId","stamp","mode","biome","contentIdentity","rulesVersion","blueprintHash","applicationProtocol","commandFramingVersion","snapshotFramingVersion","deadlineSeconds","roster");
                descriptor.At("processId").Is(process); Stamp(descriptor.At("stamp")); descriptor.At("contentIdentity").Is(content); descriptor.At("rulesVersion").Is(rules); descriptor.At("blueprintHash").Is(hash);
                descriptor.At("applicationProtocol").Integer(1,1); descriptor.At("commandFramingVersion").Integer(1,1); descriptor.At("snapshotFramingVersion").Integer(1,1);
                var mode=descriptor.At("mode").Text(128); if(mode!="pvp"&&mode!="coop") throw new FormatException(); var biome=descriptor.At("biome").Text(128); descriptor.At("deadlineSeconds").Number(1,86400);
                // h counts human roster entries and me counts entries for this client's owner.
                var roster=descriptor.At("roster").Array(8); int h=0,me=0;
                var owners=new HashSet<long>();var ownerTeams=new HashSet<long>();
                foreach(var r in roster){
                    r.ClosedOptional(OptionalFaction,"owner","team","role","name");if(r.Has("faction")&&!Crystal.FactionIds.TryParse(r.At("faction").Text(16),out _))throw new FormatException();
                    var u=r.At("owner").Integer(-9007199254740991,9007199254740991);var t=r.At("team").Integer(1,64);var kind=r.At("role").Text(16);r.At("name").Text(128);
                    // Owner ids must be nonzero and unique. Positive ids must have role "human"
                    // and negative ids role "ai". Example: own owner 5 on team 1, with roster
                    // 5/team 1, -1/team 2 and 7/team 2, gives h=2, me=1 and two teams, so it
                    // passes.
                    if(u==0||!owners.Add(u)||kind!=(u>0?"human":"ai"))throw new FormatException();if(u>0)h++;ownerTeams.Add(t);if(u==owner){if(t!=team)throw new FormatException();me++;}}
                // Requires 2 to 4 humans, exactly one own entry, and at least two distinct teams.
                if(h<2||h>4||me!=1||ownerTeams.Count<2)throw new FormatException();
                var binding=ReadBinding(payload.At("binding"));
                // The blueprint must repeat the descriptor's hash, content, rules and biome, so a
                // blueprint from another map or revision is refused.
                var b=payload.At("blueprint");b.Closed("mapName","biome","contentRevision","rulesRevision","blueprintHash","provenance","mapWidth","mapHeight","gridSize","gridWidth","gridHeight","airCruiseHeight","baseSites","obstacles","resourceFields");b.At("blueprintHash").Is(hash);b.At("contentRevision").Is(content);b.At("rulesRevision").Is(rules);b.At("biome").Is(biome);b.At("mapName").Text(128);b.At("mapWidth").Number(1,1000000);b.At("mapHeight").Number(1,1000000);b.At("gridSize").Number(1,1000000);b.At("gridWidth").Integer(1,4096);b.At("gridHeight").Integer(1,4096);b.At("airCruiseHeight").Number(0,1000000);
                var p=b.At("provenance");p.Closed("algorithm","revision","tapeId","seedOrCursor","isInitialized");p.At("algorithm").Text(128);p.At("revision").Text(128);p.At("tapeId").Text(128);p.At("seedOrCursor").Integer(0,9007199254740991);p.At("isInitialized").Is(true);
                foreach(var x in b.At("baseSites").Array(16)){x.Closed("teamId","position","apronSize","isInitialized");x.At("teamId").Integer(1,64);Position(x.At("position"));x.At("apronSize").Number(0,1000000);x.At("isInitialized").Is(true);}
                foreach(var x in b.At("obstacles").Array(2048)){x.Closed("kind","name","centerX","centerZ","sizeX","sizeZ","height","clearancePadding","blocksNavigation","isInitialized");x.At("kind").Integer(1,4);x.At("name").Text(128);x.At("centerX").Number(-1000000,1000000);x.At("centerZ").Number(-1000000,1000000);x.At("sizeX").Number(double.Epsilon,1000000);x.At("sizeZ").Number(double.Epsilon,1000000);x.At("height").Number(0,1000000);x.At("clearancePadding").Number(0,1000000);x.At("blocksNavigation").Boolean();x.At("isInitialized").Is(true);}
                foreach(var x in b.At("resourceFields").Array(8192)){x.Closed("cellX","cellZ","amount","maxAmount","isInitialized");Resource(x);x.At("isInitialized").Is(true);}
                // The receiver is assigned only after every check has passed, so a bootstrap that
                // throws part-way leaves no state behind.
                receiver=new TransportReceiver(binding); bootstrap=BoundedJson.Utf8.GetString(json);
                return true;
            } catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) { return false; }
        }
        public bool ReceiveText(byte[] json)
        {
            if (receiver==null) return false;
            try {
                var root=BoundedJson.Parse(json,MaxTextBytes); string type=root.At("type").Text(16);
                // Command receipts skip staging and are queued at once. If the queue is full,
                // Enqueue sets DeliveryOverflow and this call returns false.
                if(type=="command") {root.Closed("type","receipt");Enqueue(ReadReceipt(root.At("receipt"),false));return true;}
                if(type!="private")return false;
                root.ClosedOptional(new[]{"possession"},"type","wireRevision","binding","economy","buildings","queues","harvesters","resources","resourcePolicy","results","accepted","winnerTeam","resultReason","phase","matchReady","gameplay","deliveryId");
                if(root.Has("possession"))OnlinePossessionState.Read(root.At("possession"));
                // A binding for another session id or generation is ignored with false rather than
                // treated as malformed.
                if(!ReadBinding(root.At("binding")).Equals(receiver.Binding))return false;
                long rev=root.At("wireRevision").Integer(1,9007199254740991),newDelivery=root.At("deliveryId").Integer(1,9007199254740991);
                // Delivery ids may repeat but never go backwards. An equal id means the private
                // events were already delivered.
                if(newDelivery<deliveryId)throw new FormatException();
                root.At("resourcePolicy").Is("visible-only-absence-is-unknown");root.At("matchReady").Boolean();root.At("winnerTeam").Integer(0,64);root.At("resultReason").NullableText(128);
                string phase=root.At("phase").Text(16);if(phase!="running"&&phase!="ended"&&phase!="lobby")return false;
                var e=root.At("economy");e.Closed("owner","team","credits","maxStorage","energyProduced","energyConsumed","stamp");e.At("owner").Integer(owner,owner);e.At("team").Integer(team,team);Stamp(e.At("stamp"));e.At("credits").Number(0,double.MaxValue);e.At("maxStorage").Number(0,double.MaxValue);e.At("energyProduced").Number(0,double.MaxValue);e.At("energyConsumed").Number(0,double.MaxValue);
                foreach(var q in root.At("buildings").Array(4096)){q.Closed("key","definitionId","owner","team","gridX","gridZ","footprintX","footprintZ","isBuilt","buildProgress","stamp");q.At("owner").Integer(owner,owner);q.At("team").Integer(team,team);Stamp(q.At("stamp"));Key(q.At("key"));if(!Crystal.CoreLimits.DefinitionId(q.At("definitionId").Text(MaxReceipts)))throw new FormatException();q.At("gridX").Integer(0,2048);q.At("gridZ").Integer(0,2048);q.At("footprintX").Integer(1,2048);q.At("footprintZ").Integer(1,2048);q.At("isBuilt").Boolean();q.At("buildProgress").Number(0,1);}
                foreach(var q in root.At("queues").Array(4096)){q.Closed("buildingKey","items","rallyPoint","stamp");Key(q.At("buildingKey"));Stamp(q.At("stamp"));if(!q.At("rallyPoint").IsNull)Position(q.At("rallyPoint"));
                    foreach(var item in q.At("items").Array(256)){item.Closed("unitType","timeRemaining","totalTime","progressFraction","blockedByCapacity");if(!Crystal.CoreLimits.DefinitionId(item.At("unitType").Text(MaxReceipts)))throw new FormatException();item.At("timeRemaining").Number(0,double.MaxValue);item.At("totalTime").Number(0,double.MaxValue);item.At("progressFraction").Number(0,1);item.At("blockedByCapacity").Boolean();}}
                foreach(var q in root.At("harvesters").Array(4096)){q.Closed("key","owner","state","cargo","capacity","targetCell","refineryKey","isHarvesting","targetCellX","targetCellZ");q.At("owner").Integer(owner,owner);Key(q.At("key"));if(!q.At("refineryKey").IsNull)Key(q.At("refineryKey"));q.At("state").Integer(0,6);q.At("cargo").Number(0,double.MaxValue);q.At("capacity").Number(0,double.MaxValue);q.At("isHarvesting").Boolean();
                    // targetCellX and targetCellZ must mirror targetCell exactly, or both must be
                    // null when targetCell is null.
                    if(!q.At("targetCell").IsNull){var c=q.At("targetCell");c.Closed("x","z");long x=c.At("x").Integer(0,2048),z=c.At("z").Integer(0,2048);q.At("targetCellX").Integer(x,x);q.At("targetCellZ").Integer(z,z);}else if(!q.At("targetCellX").IsNull||!q.At("targetCellZ").IsNull)throw new FormatException();}
                foreach(var q in root.At("resources").Array(8192)){q.Closed("cellX","cellZ","amount","maxAmount");Resource(q);}
                // Entries from "results" may carry a reason. Entries from "accepted" must have
                // status "accepted" and no reason key.
                var decisions=new List<SnapshotCommandReceipt>();foreach(var d in root.At("results").Array(MaxReceipts))decisions.Add(ReadReceipt(d,false));foreach(var d in root.At("accepted").Array(MaxReceipts))decisions.Add(ReadReceipt(d,true));
                // A revision at or below the acknowledged one counts as handled and returns true
                // without being staged. A duplicate revision, or a third staged entry, is refused.
                if(rev<=acknowledged)return true;if(staged.ContainsKey(rev))return false;if(staged.Count>=2)return false;
                // The gameplay subtree is kept unapplied. It can only be applied against the
                // snapshot projection of the same revision in ReceiveSnapshot.
                staged.Add(rev,new StagedPrivate{Json=BoundedJson.Utf8.GetString(json),Running=phase=="running",Ended=phase=="ended",Receipts=decisions,DeliveryId=newDelivery,Gameplay=root.At("gameplay")});
                return true;
            } catch(Exception ex)when(ex is FormatException||ex is ArgumentException||ex is OverflowException){return false;}
        }
        public TransportFrameResult ReceiveSnapshot(byte[] frame, double now)
        {
            // Time rejects a now value that is non-finite, negative, or earlier than the previous
            // one. This check also records now as the latest time.
            if (receiver==null||!Time(now)) return TransportFrameResult.Rejected(null);
            var result=receiver.ReceiveFrame(frame, now);
            // Frames that do not commit a snapshot are passed through unchanged. Only a commit
            // needs a matching private message.
            if(result.Status != TransportFrameResult.ResultStatus.SnapshotCommitted) return result;
            try
            {
                // A commit with no staged private message for its revision is treated as invalid,
                // which resets the receiver below.
                if(!staged.TryGetValue(result.Revision,out var next))throw new FormatException();
                // The last argument tells Apply whether this private message advances the delivery
                // id, meaning its events have not been published yet.
                next.Prepared=GameplayFeedCodec.Apply(result.CommittedProjection,next.Gameplay,owner, next.DeliveryId>deliveryId);
                // Limits receipts to 1024 and pending plus new events to 512. Receipts count only
                // when the delivery is new, matching what ConfirmAcknowledgement will enqueue.
                if(receipts.Count + (next.DeliveryId>deliveryId ? next.Receipts.Count : 0) > 1024 || pendingCombat.Count + pendingAbilities.Count + next.Prepared.Readouts.Count + next.Prepared.AbilityReadouts.Count > 512) { DeliveryOverflow=true; throw new FormatException(); }
                return result;
            }
            catch(Exception ex)when(ex is FormatException||ex is ArgumentException||ex is OverflowException)
            {
                RecipientBinding fresh=receiver.Binding;
                // Any failure replaces the receiver with a fresh one on the same binding and drops
                // staged messages. This forces recovery. acknowledged, published and deliveryId
                // are kept.
                receiver=new TransportReceiver(fresh);staged.Clear();matchedPrivate=null;running=false;ended=false;
                return TransportFrameResult.Rejected("Private gameplay validation failed.");
            }
        }
        public bool ConfirmAcknowledgement(long revision)
        {
            // Accepts only the receiver's current commit, above the last acknowledged revision,
            // with no full resync pending and a projection already prepared by ReceiveSnapshot.
            if(receiver==null||revision!=receiver.CommittedRevision||revision<=acknowledged||receiver.NeedsFull||!staged.TryGetValue(revision,out var next)||next.Prepared==null)return false;
            if(next.DeliveryId>deliveryId&&receipts.Count+next.Receipts.Count>1024){DeliveryOverflow=true;return false;}
            // privateEventsFresh is true only when the delivery id advances. Example: stored id 3
            // with staged id 4 queues its receipts and events, but a later revision still carrying
            // id 4 queues nothing.
            acknowledged=revision;published=next.Prepared;matchedPrivate=next.Json;running=next.Running;ended=next.Ended;privateEventsFresh=next.DeliveryId>deliveryId;
            if(privateEventsFresh){
                foreach(var item in next.Receipts) Enqueue(item);
                pendingCombat.AddRange(next.Prepared.Readouts); pendingAbilities.AddRange(next.Prepared.AbilityReadouts);
            }
            // Event lists belong only to the exact commit that carried them; clear the aggregate staged projection too.
            published=WithEvents(published,new List<Crystal.ProjectedReadoutDto>(),new List<Crystal.ProjectedAbilityReadoutDto>());
            // Drops the acknowledged entry and any older staged revisions. Those can no longer be
            // committed after this one.
            deliveryId=next.DeliveryId;var remove=new List<long>();foreach(var item in staged)if(item.Key<=revision)remove.Add(item.Key);foreach(var item in remove)staged.Remove(item);
            return true;
        }
        public byte[] Poll(double now)
        {
            if(receiver==null||!Time(now))return null;
            receiver.Poll(now);
            // The first successful Poll starts the initial wait.
            if(initialWaitStart<0)initialWaitStart=now;
            // Until any snapshot has committed, recovery requests are held back for 10 units of
            // now after that first Poll.
            if(receiver.CommittedRevision==0&&now-initialWaitStart<10)return null;
            // A pending full resync invalidates the matched private state. InputReady turns false
            // and ReadLatest stops reporting Ended.
            if(receiver.NeedsFull){matchedPrivate=null;running=false;ended=false;}
            return receiver.TryCreateRecoveryRequest(now, out var frame)?frame:null;
        }
        public bool TryTakeReceipt(out SnapshotCommandReceipt receipt){receipt=receipts.Count==0?null:receipts.Dequeue();return receipt!=null;}
        /// <summary>
        /// Status order is Ended, Ready, Connecting, AwaitingSnapshot, then Recovering, and
        /// DeliveryOverflow overrides it with Failed. The pending events are copied into the
        /// returned view and then cleared, so each event reaches exactly one readout.
        /// </summary>
        public SnapshotChannelReadout ReadLatest(){var status=ended&&matchedPrivate!=null?SnapshotChannelStatus.Ended:InputReady?SnapshotChannelStatus.Ready:receiver==null?SnapshotChannelStatus.Connecting:published==null?SnapshotChannelStatus.AwaitingSnapshot:SnapshotChannelStatus.Recovering;var ret=published==null?null:WithEvents(published,pendingCombat,pendingAbilities);pendingCombat.Clear();pendingAbilities.Clear();return new SnapshotChannelReadout(DeliveryOverflow?SnapshotChannelStatus.Failed:status,DeliveryOverflow?SnapshotChannelError.DeliveryOverflow:SnapshotChannelError.None,Binding,ret,bootstrap,matchedPrivate,InputReady,deliveryId,privateEventsFresh);}
        /// <summary>
        /// Resets all session state, including the overflow latch and the time checks, but keeps
        /// the expected identity fields from the constructor.
        /// </summary>
        public void Clear(){receiver=null;bootstrap=null;published=null;matchedPrivate=null;staged.Clear();receipts.Clear();pendingCombat.Clear();pendingAbilities.Clear();DeliveryOverflow=false;running=false;ended=false;acknowledged=0;deliveryId=0;privateEventsFresh=false;lastNow=-1;initialWaitStart=-1;}
        /// <summary>
        /// Rebuilds the projection with new copies of the given event lists, so later changes to
        /// those lists do not reach the returned view. The last three constructor arguments are
        /// null.
        /// </summary>
        private static Crystal.ViewProjection WithEvents(Crystal.ViewProjection view,IList<Crystal.ProjectedReadoutDto> combat,IList<Crystal.ProjectedAbilityReadoutDto> abilities)=>new Crystal.ViewProjection(view.ContentIdentity,view.RulesVersion,view.Revision,view.ServerTime,view.ViewerTeam,view.Stamp,view.Entities,new List<Crystal.ProjectedReadoutDto>(combat),view.Fog,new List<Crystal.ProjectedAbilityReadoutDto>(abilities),view.Crates,view.OwnSupport,view.OwnCaptures,view.OwnTransports,view.OwnUnitAbilities,view.OwnAbilities,null,null,null);
        /// <summary>
        /// The clock is shared by ReceiveSnapshot and Poll. An equal time passes; a decrease fails
        /// without updating lastNow.
        /// </summary>
        private bool Time(double now){if(!Crystal.CoreLimits.Finite(now)||now<0||now<lastNow)return false;lastNow=now;return true;}
        /// <summary>
        /// Enqueue throws rather than dropping a receipt, so callers inside a try block turn the
        /// overflow into a rejection while the latch stays set.
        /// </summary>
        private void Enqueue(SnapshotCommandReceipt receipt){if(receipts.Count>=1024){DeliveryOverflow=true;throw new FormatException("Receipt queue limit.");}receipts.Enqueue(receipt);}
        /// <summary>
        /// Epoch and generation are limited to 1..2^53-1, the largest range of integers JSON
        /// numbers hold exactly. The rebuilt stamp must equal the expected one.
        /// </summary>
        private void Stamp(BoundedJson.Value value){value.Closed("matchUid","epoch","generation");if(!Crystal.MatchStamp.TryCreate(value.At("matchUid").Text(32),value.At("epoch").Integer(1,9007199254740991),value.At("generation").Integer(1,9007199254740991),out var stamp)||!stamp.Equals(expectedStamp))throw new FormatException();}
        /// <summary>
        /// Only the session id and generation come from the wire. The stamp, content, rules and
        /// team in the result are the expected values.
        /// </summary>
        private RecipientBinding ReadBinding(BoundedJson.Value value){value.Closed("stamp","contentIdentity","rulesVersion","viewerTeam","sessionId","sessionGeneration");Stamp(value.At("stamp"));value.At("contentIdentity").Is(content);value.At("rulesVersion").Is(rules);value.At("viewerTeam").Integer(team,team);return new RecipientBinding(expectedStamp,content,rules,team,value.At("sessionId").Text(128),value.At("sessionGeneration").Integer(1,9007199254740991));}
        private static void Position(BoundedJson.Value value){value.Closed("x","y","z","isFinite");value.At("isFinite").Is(true);value.At("x").Number(-1000000,1000000);value.At("y").Number(-1000000,1000000);value.At("z").Number(-1000000,1000000);}
        /// <summary>
        /// Does not close the object itself, so each caller first lists the allowed keys. amount is
        /// bounded by the maxAmount just read; for example, maxAmount 500 with amount 600 fails.
        /// </summary>
        private static void Resource(BoundedJson.Value value){value.At("cellX").Integer(0,2047);value.At("cellZ").Integer(0,2047);double max=value.At("maxAmount").Number(0,9007199254740991);value.At("amount").Number(0,max);}
        /// <summary>
        /// A reason is allowed only with status "refused" and must round-trip exactly to a defined
        /// SafeRefusal name other than None. A numeric string such as "3" parses but fails the
        /// ToString comparison. A refused receipt may have a null reason.
        /// </summary>
        private static SnapshotCommandReceipt ReadReceipt(BoundedJson.Value value,bool accepted){if(accepted)value.Closed("sequence","status");else value.Closed("sequence","status","reason");long sequence=value.At("sequence").Integer(1,9007199254740991);string status=value.At("status").Text(16);if((status!="queued"&&status!="accepted"&&status!="noop"&&status!="refused"&&status!="rejected")||(accepted&&status!="accepted"))throw new FormatException();string reason=accepted?null:value.At("reason").NullableText(128);if(reason!=null){if(status!="refused"||!Enum.TryParse(reason,out Crystal.SafeRefusal parsedReason)||parsedReason==Crystal.SafeRefusal.None||!Enum.IsDefined(typeof(Crystal.SafeRefusal),parsedReason)||parsedReason.ToString()!=reason)throw new FormatException();}return new SnapshotCommandReceipt(sequence,status,reason);}
        /// <summary>
        /// Accepts only the digits 0-9 and lowercase a-f, at exactly the given length.
        /// </summary>
        private static bool Hex(string value,int length){if(value==null||value.Length!=length)return false;foreach(char ch in value)if(!((ch>='0'&&ch<='9')||(ch>='a'&&ch<='f')))return false;return true;}
        /// <summary>
        /// The one optional key allowed in roster entries, passed to ClosedOptional.
        /// </summary>
        private static readonly string[] OptionalFaction=new[]{"faction"};
        /// <summary>
        /// Holds a validated private message until its snapshot commits. Prepared stays null until
        /// ReceiveSnapshot applies the stored gameplay value.
        /// </summary>
        private sealed class StagedPrivate{internal string Json;internal long DeliveryId;internal BoundedJson.Value Gameplay;internal Crystal.ViewProjection Prepared;internal bool Running;internal bool Ended;internal List<SnapshotCommandReceipt> Receipts;}
    }
}
