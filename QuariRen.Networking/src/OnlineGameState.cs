/*
 * Checks one player's server readout against fixed expectations and turns it into an
 * OnlineGameSnapshot, carrying some state from one call to the next. The constructor fixes the
 * expected owner, stamp, blueprint hash and process id. TryApply checks the readout's binding and
 * view, reads the map from the bootstrap JSON only while Blueprint is null, then parses the
 * private JSON into economy, buildings, queues, harvesters, resources and receipts. Resource
 * knowledge builds up across calls: cells in view are replaced by what the readout lists, and
 * cells out of view keep their last committed value. Blueprint, binding, known, revision, delivery
 * and Current are assigned together only after every check passes.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;

namespace QuariRen.Networking {
    public sealed partial class OnlineGameState {
        /// <summary>
        /// The viewer's own owner id. Economy, buildings, harvesters and the bootstrap's ownOwner
        /// must each equal it exactly.
        /// </summary>
        private readonly long owner;
        private readonly MatchStamp stamp;
        private readonly string hash;
        private readonly string process;
        /// <summary>
        /// The binding of the last committed snapshot. A readout carrying a different binding makes
        /// TryApply call Reset, so nothing built under the old binding is reused.
        /// </summary>
        private RecipientBinding binding;
        /// <summary>
        /// The last committed wireRevision. A later readout may repeat it but may not go below it.
        /// </summary>
        private long revision;
        /// <summary>
        /// The last committed deliveryId. An equal id on a later readout counts as a repeat
        /// delivery, and that snapshot's receipts are emptied.
        /// </summary>
        private long delivery;
        /// <summary>
        /// Resource knowledge keyed by the cell id z * GridWidth + x. It is null until the first
        /// successful apply, which seeds it from the blueprint's resource fields.
        /// </summary>
        private Dictionary<int, ResourceCellSnapshot> known;

        public MapBlueprint Blueprint { get; private set; }
        public OnlineGameSnapshot Current { get; private set; }
        public OnlineGameStateError Error { get; private set; }
        public bool InputReady { get; private set; }

        /// <summary>
        /// Throws ArgumentException for a non-positive owner, epoch or generation, an invalid match
        /// uid or process id, or a hash that is not exactly 64 characters. It does not set Error.
        /// </summary>
        public OnlineGameState(long ownOwner, MatchStamp expectedStamp, string expectedBlueprintHash, string expectedProcessId) {
            if (!CoreLimits.PositiveId(ownOwner) || !CoreLimits.MatchUid(expectedStamp.MatchUid) || !CoreLimits.PositiveId(expectedStamp.Epoch)
                || !CoreLimits.PositiveId(expectedStamp.Generation) || expectedBlueprintHash == null || expectedBlueprintHash.Length != 64
                || !CoreLimits.MatchUid(expectedProcessId)) {
                throw new ArgumentException();
            }
            // Only lowercase hex passes. 'A' is outside both ranges, so an uppercase hash is
            // rejected.
            foreach (char c in expectedBlueprintHash) {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')){ throw new ArgumentException(); }
            }
            owner = ownOwner;
            stamp = expectedStamp;
            hash = expectedBlueprintHash;
            process = expectedProcessId;
        }

        /// <summary>
        /// Returns to the just-constructed condition while keeping the constructor's expectations.
        /// The next successful TryApply therefore re-reads the blueprint from the bootstrap and
        /// reseeds known.
        /// </summary>
        public void Reset() {
            Blueprint = null;
            Current = null;
            binding = null;
            known = null;
            revision = delivery = 0;
            InputReady = false;
            Error = OnlineGameStateError.None;
        }

        /// <summary>
        /// Returns true after committing a new snapshot. It returns false with Error set to
        /// Uncommitted when the readout is incomplete or its status is not Ready or Ended. It
        /// returns false with InvalidState when a content check throws. On failure the committed
        /// fields stay as they were, except for Reset on a binding change and the clearing of
        /// Current on InvalidState.
        /// </summary>
        public bool TryApply(SnapshotChannelReadout readout) {
            // Cleared first so that every failing return leaves input blocked.
            InputReady = false;
            if (readout == null || readout.View == null || readout.Binding == null || readout.MatchedPrivateJson == null
                || (readout.Status != SnapshotChannelStatus.Ready && readout.Status != SnapshotChannelStatus.Ended)) {
                // An incomplete readout discards state only when it is missing, has no binding, or
                // has a binding that differs from the committed one. Otherwise the previous
                // Current stays and only Error changes.
                if (readout == null || readout.Binding == null || (binding != null && !binding.Equals(readout.Binding))) Reset();
                Error = OnlineGameStateError.Uncommitted;
                return false;
            }
            // The reset happens before validation, so a readout under a new binding never reuses
            // the old Blueprint or known cells, even if it later fails.
            if (binding != null && !binding.Equals(readout.Binding)) Reset();
            try {
                var b = readout.Binding;
                // Both the binding and the view must carry the stamp given to the constructor, and
                // the view's team, content identity and rules version must match the binding.
                if (!b.Stamp.Equals(stamp) || !readout.View.Stamp.Equals(stamp) || readout.View.ViewerTeam != b.ViewerTeam
                    || !CoreLimits.Finite(readout.View.ServerTime) || readout.View.ServerTime < 0
                    || readout.View.ContentIdentity != b.ContentIdentity || readout.View.RulesVersion != b.RulesVersion) throw new FormatException();
                // Once a blueprint is set it is reused. The bootstrap JSON is parsed only on the
                // first apply after construction or Reset.
                var map = Blueprint ?? ReadMap(Parse(readout.BootstrapJson), b);
                var root = Parse(readout.MatchedPrivateJson);
                // "possession" is the one key passed as optional, which is why it is read only
                // after a Has check.
                root.ClosedOptional(new[] { "possession" }, "type", "wireRevision", "binding", "economy", "buildings", "queues", "harvesters", "resources", "resourcePolicy", "results", "accepted",
                    "winnerTeam", "resultReason", "phase", "matchReady", "gameplay", "deliveryId");
                var possession = root.Has("possession") ? OnlinePossessionState.Read(root.At("possession")) : OnlinePossessionState.None;
                // These calls only validate. matchReady must be a boolean, but its value is not
                // kept.
                root.At("type").Is("private"); root.At("matchReady").Boolean(); root.At("resourcePolicy").Is("visible-only-absence-is-unknown");
                Binding(root.At("binding"), b);
                long wire = root.At("wireRevision").Integer(1, 9007199254740991L);
                long did = root.At("deliveryId").Integer(1, 9007199254740991L);
                // The wire revision must equal the view's revision exactly. It may repeat the
                // committed revision but not fall below it, and the same holds for the delivery
                // id.
                if (wire != readout.View.Revision || wire < revision || did < delivery) throw new FormatException();
                var fog = readout.View.Fog;
                if (fog == null || fog.GridWidth != map.GridWidth || fog.GridHeight != map.GridHeight || fog.ViewerTeam != b.ViewerTeam) throw new FormatException();
                var visible = new HashSet<int>();
                foreach (var i in fog.VisibleCells) {
                    // Visible entries are flattened cell ids in the range 0 to width*height-1. On
                    // a 64x64 grid that is 0 to 4095, and duplicates collapse in the set.
                    if (i < 0 || i >= map.GridWidth * map.GridHeight){ throw new FormatException(); }
                    visible.Add(i);
                }

                var ev = root.At("economy");
                ev.Closed("owner", "team", "credits", "maxStorage", "energyProduced", "energyConsumed", "stamp");
                Own(ev, b); Stamp(ev.At("stamp"));
                // Owner and stamp come from the fields rather than the JSON, because Own and Stamp
                // have just proved the JSON values equal them.
                var economy = new PlayerEconomySnapshot(owner, b.ViewerTeam, Num(ev, "credits"), Num(ev, "maxStorage"), Num(ev, "energyProduced"), Num(ev, "energyConsumed"), stamp);

                var buildings = new List<BuildingSnapshot>();
                var buildKeys = new HashSet<EntityKey>();
                foreach (var v in root.At("buildings").Array(4096)) {
                    v.Closed("key", "definitionId", "owner", "team", "gridX", "gridZ", "footprintX", "footprintZ", "isBuilt", "buildProgress", "stamp");
                    Own(v, b); Stamp(v.At("stamp"));
                    var key = Key(v.At("key"), EntityKind.Building);
                    // A duplicate building key fails the whole apply.
                    if (!buildKeys.Add(key)){ throw new FormatException(); }
                    // The footprint limit depends on the origin so the building stays inside the
                    // grid. On a width of 64 with gridX 60, footprintX may be 1 to 4.
                    int gx = Int(v, "gridX", 0, map.GridWidth - 1), gz = Int(v, "gridZ", 0, map.GridHeight - 1),
                        fx = Int(v, "footprintX", 1, map.GridWidth - gx), fz = Int(v, "footprintZ", 1, map.GridHeight - gz);
                    buildings.Add(new BuildingSnapshot(key, Definition(v.At("definitionId")), owner, b.ViewerTeam, gx, gz, fx, fz,
                        v.At("isBuilt").Boolean(), v.At("buildProgress").Number(0, 1), stamp));
                }

                var queues = new List<ProductionQueueSnapshot>();
                var queueKeys = new HashSet<EntityKey>();
                foreach (var q in root.At("queues").Array(4096)) {
                    q.Closed("buildingKey", "items", "rallyPoint", "stamp");
                    Stamp(q.At("stamp"));
                    var bk = Key(q.At("buildingKey"), EntityKind.Building);
                    // Each queue must belong to a building listed in this same readout, and each
                    // building may have at most one queue.
                    if (!buildKeys.Contains(bk) || !queueKeys.Add(bk)){ throw new FormatException(); }
                    var items = new List<ProductionItemSnapshot>();
                    foreach (var it in q.At("items").Array(256)) {
                        it.Closed("unitType", "timeRemaining", "totalTime", "progressFraction", "blockedByCapacity");
                        items.Add(new ProductionItemSnapshot(Definition(it.At("unitType")), Num(it, "timeRemaining"), Num(it, "totalTime"),
                            it.At("progressFraction").Number(0, 1), it.At("blockedByCapacity").Boolean()));
                    }
                    // A JSON null rallyPoint becomes a null WorldPosition.
                    queues.Add(new ProductionQueueSnapshot(bk, items, q.At("rallyPoint").IsNull ? (WorldPosition?)null : Position(q.At("rallyPoint")), stamp));
                }

                var harvesters = new List<HarvesterSnapshot>();
                var harvesterKeys = new HashSet<EntityKey>();
                foreach (var v in root.At("harvesters").Array(4096)) {
                    v.Closed("key", "owner", "state", "cargo", "capacity", "targetCell", "refineryKey", "isHarvesting", "targetCellX", "targetCellZ");
                    // Harvesters carry no team field, so only the owner is checked.
                    v.At("owner").Integer(owner, owner);
                    var key = Key(v.At("key"), EntityKind.Unit);
                    if (!harvesterKeys.Add(key)){ throw new FormatException(); }
                    CellCoordinate? cell = null;
                    if (!v.At("targetCell").IsNull) {
                        var c = v.At("targetCell"); c.Closed("x", "z");
                        int x = Int(c, "x", 0, map.GridWidth - 1), z = Int(c, "z", 0, map.GridHeight - 1);
                        // targetCellX and targetCellZ repeat the coordinates and must equal them.
                        // When targetCell is null, both must be null as well.
                        v.At("targetCellX").Integer(x, x); v.At("targetCellZ").Integer(z, z);
                        cell = new CellCoordinate(x, z);
                    }
                    else if (!v.At("targetCellX").IsNull || !v.At("targetCellZ").IsNull){ throw new FormatException(); }
                    EntityKey? refiner = null;
                    // The refinery key must be of the building kind, but it is not required to
                    // appear in the buildings list.
                    if (!v.At("refineryKey").IsNull){ refiner = Key(v.At("refineryKey"), EntityKind.Building); }
                    double capacity = Num(v, "capacity");
                    // The state must lie in 0 to 6. Cargo is bounded by the capacity read just
                    // above, so a capacity of 10 allows cargo from 0 to 10.
                    harvesters.Add(new HarvesterSnapshot(key, owner, (HarvesterState)Int(v, "state", 0, 6), v.At("cargo").Number(0, capacity),
                        capacity, cell, refiner, v.At("isHarvesting").Boolean()));
                }

                var resources = new List<ResourceCellSnapshot>();
                var changedIds = new HashSet<int>();
                foreach (var v in root.At("resources").Array(8192)) {
                    v.Closed("cellX", "cellZ", "amount", "maxAmount");
                    // A cell at x 3, z 2 on a grid 64 wide gets id 2*64+3 = 131.
                    int x = Int(v, "cellX", 0, map.GridWidth - 1), z = Int(v, "cellZ", 0, map.GridHeight - 1), id = z * map.GridWidth + x;
                    // Each listed cell must be unique, and unless the fog reveals everything it
                    // must be in the visible set.
                    if (!changedIds.Add(id) || (!fog.RevealAll && !visible.Contains(id))){ throw new FormatException(); }
                    double maxAmount = v.At("maxAmount").Number(0, 9007199254740991d);
                    resources.Add(new ResourceCellSnapshot(x, z, v.At("amount").Number(0, maxAmount), maxAmount));
                }
                // known is copied rather than edited in place, so a later failure in this apply
                // leaves it unchanged.
                var nextKnown = known == null ? InitialResources(map) : new Dictionary<int, ResourceCellSnapshot>(known);
                var remove = new List<int>();
                // Every cell in view is removed first, and then only the cells listed in resources
                // are put back. A visible cell the readout does not list is therefore dropped from
                // known, while cells out of view keep their previous values.
                foreach (var e in nextKnown) if (fog.RevealAll || visible.Contains(e.Key)){ remove.Add(e.Key); }
                foreach (var id in remove){ nextKnown.Remove(id); }
                foreach (var c in resources){ nextKnown[c.CellZ * map.GridWidth + c.CellX] = c; }
                // More than 8192 known cells fails the apply.
                if (nextKnown.Count > 8192) throw new FormatException();

                var results = Receipts(root.At("results"), false);
                var accepted = Receipts(root.At("accepted"), true);
                var phaseText = root.At("phase").Text(16);
                // Any phase text other than running, ended or lobby throws.
                var phase = phaseText == "running" ? MatchPhase.Running : phaseText == "ended" ? MatchPhase.Ended
                    : phaseText == "lobby" ? MatchPhase.Lobby : throw new FormatException();
                // Status Ended and phase ended must agree both ways: neither may appear without
                // the other.
                if ((readout.Status == SnapshotChannelStatus.Ended) != (phase == MatchPhase.Ended)) throw new FormatException();
                // A repeated delivery id carries receipts that were already committed with that
                // delivery, so they are emptied and a reader of Current does not see them twice.
                if (did == delivery) { results.Clear(); accepted.Clear(); }
                var snapshot = new OnlineGameSnapshot {
                    Binding = b, View = CopyView(readout.View), DeliveryId = did, Economy = economy, Buildings = buildings.AsReadOnly(),
                    Queues = queues.AsReadOnly(), Harvesters = harvesters.AsReadOnly(), VisibleResources = resources.AsReadOnly(),
                    Resources = new List<ResourceCellSnapshot>(nextKnown.Values).AsReadOnly(), Results = results.AsReadOnly(),
                    Accepted = accepted.AsReadOnly(), Phase = phase, Possession = possession,
                    WinnerTeam = Int(root, "winnerTeam", 0, 64), ResultReason = root.At("resultReason").NullableText(128)
                };
                // Everything is committed in one place, only after every check has passed.
                Blueprint = map; binding = b; known = nextKnown; revision = wire; delivery = did; Current = snapshot;
                InputReady = readout.InputReady && phase == MatchPhase.Running;
                Error = OnlineGameStateError.None;
                return true;
            } catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidOperationException || ex is OverflowException) {
                // Current is cleared, but Blueprint, binding, known, revision and delivery keep
                // their last committed values.
                Current = null;
                Error = OnlineGameStateError.InvalidState;
                return false;
            }
        }

        /// <summary>
        /// Builds new fog and new lists from the readout's, so later changes to those list
        /// containers do not reach the committed snapshot. The list elements themselves are shared,
        /// not duplicated.
        /// </summary>
        private static ViewProjection CopyView(ViewProjection v) {
            var f = v.Fog;
            var fog = new ViewFogDto(f.Revision, f.ViewerTeam, f.GridWidth, f.GridHeight, new List<int>(f.VisibleCells), new List<int>(f.ExploredCells), f.RevealAll);
            return new ViewProjection(v.ContentIdentity, v.RulesVersion, v.Revision, v.ServerTime, v.ViewerTeam, v.Stamp, new List<ViewEntityDto>(v.Entities), new List<ProjectedReadoutDto>(v.Readouts), fog,
                new List<ProjectedAbilityReadoutDto>(v.AbilityReadouts), new List<ViewCrateDto>(v.Crates), new List<ViewSupportDto>(v.OwnSupport), new List<ViewCaptureDto>(v.OwnCaptures), new List<ViewTransportDto>(v.OwnTransports),
                new List<ViewUnitAbilityDto>(v.OwnUnitAbilities), new List<ViewAbilityStatusDto>(v.OwnAbilities));
        }
        /// <summary>
        /// Checks the bootstrap header, binding, descriptor and roster against the constructor's
        /// expectations, then builds the MapBlueprint. It returns only if the viewer's owner
        /// appears in the roster with the binding's team.
        /// </summary>
        private MapBlueprint ReadMap(BoundedJson.Value root, RecipientBinding expected) {
            root.Closed("type", "protocolVersion", "matchReady", "channels", "limitations", "privateApplyPolicy", "inputPolicy", "payload");
            root.At("type").Is("bootstrap"); root.At("protocolVersion").Integer(1, 1);
            root.At("matchReady").Boolean(); root.At("privateApplyPolicy").Is("stage-until-matching-snapshot-commit");
            root.At("inputPolicy").Is("frozen-until-authoritative-snapshot-ack");
            // Exactly two channels are required, in this order.
            var channels = root.At("channels").Array(2); if (channels.Count != 2) throw new FormatException(); channels[0].Is("recipient-snapshot"); channels[1].Is("recipient-private");
            // Limitations are only checked for type and length; their text is not kept.
            foreach (var l in root.At("limitations").Array(16)){ l.Text(128); }
            var payload = root.At("payload"); payload.Closed("descriptor", "binding", "ownOwner", "blueprint");
            Binding(payload.At("binding"), expected); payload.At("ownOwner").Integer(owner, owner);
            var d = payload.At("descriptor"); d.Closed("processId", "stamp", "mode", "biome", "contentIdentity", "rulesVersion", "blueprintHash", "applicationProtocol", "commandFramingVersion", "snapshotFramingVersion", "deadlineSeconds", "roster");
            d.At("processId").Is(process); Stamp(d.At("stamp")); d.At("contentIdentity").Is(expected.ContentIdentity); d.At("rulesVersion").Is(expected.RulesVersion);
            d.At("blueprintHash").Is(hash); d.At("applicationProtocol").Integer(1,1); d.At("commandFramingVersion").Integer(1,1); d.At("snapshotFramingVersion").Integer(1,1);
            d.At("deadlineSeconds").Number(0, 86400);
            string mode = d.At("mode").Text(16); if (mode != "pvp" && mode != "coop") throw new FormatException();
            bool found = false; var owners = new HashSet<long>();
            Faction faction = default;
            foreach (var s in d.At("roster").Array(64)) {
                // Faction is optional in each roster entry. When present, it must parse as a known
                // faction id.
                s.ClosedOptional(OptionalFaction, "owner", "team", "role", "name");
                if (s.Has("faction") && !FactionIds.TryParse(s.At("faction").Text(16), out faction)){ throw new FormatException(); }
                // Owner ids may be negative but not zero, and each must be unique within the
                // roster.
                long o = s.At("owner").Integer(-9007199254740991L, 9007199254740991L);
                if (o == 0 || !owners.Add(o)){ throw new FormatException(); }
                int team = Int(s, "team", 1, 64); s.At("role").Text(16); s.At("name").Text(128);
                if (o == owner) { if (team != expected.ViewerTeam) throw new FormatException(); found = true; }
            }
            if (!found) throw new FormatException();
            var m = payload.At("blueprint");
            m.Closed("mapName", "biome", "contentRevision", "rulesRevision", "blueprintHash", "provenance", "mapWidth", "mapHeight", "gridSize", "gridWidth", "gridHeight", "airCruiseHeight", "baseSites", "obstacles", "resourceFields");
            m.At("blueprintHash").Is(hash); m.At("contentRevision").Is(expected.ContentIdentity); m.At("rulesRevision").Is(expected.RulesVersion);
            // The blueprint's biome and the descriptor's biome must be the same text.
            string biome = m.At("biome").Text(128); d.At("biome").Is(biome);
            var prov = m.At("provenance"); prov.Closed("algorithm", "revision", "tapeId", "seedOrCursor", "isInitialized"); prov.At("isInitialized").Is(true);
            var provenance = new BlueprintProvenance(prov.At("algorithm").Text(128), prov.At("revision").Text(128), prov.At("tapeId").Text(128), prov.At("seedOrCursor").Integer(0, 9007199254740991L));
            var sites = new List<BaseSite>();
            foreach (var v in m.At("baseSites").Array(16)) { v.Closed("teamId", "position", "apronSize", "isInitialized"); v.At("isInitialized").Is(true); sites.Add(new BaseSite(Int(v,"teamId",1,64), Position(v.At("position")), Num(v,"apronSize"))); }
            var obstacles = new List<ObstacleGeometry>();
            foreach (var v in m.At("obstacles").Array(2048)) { v.Closed("kind", "name", "centerX", "centerZ", "sizeX", "sizeZ", "height", "clearancePadding", "blocksNavigation", "isInitialized"); v.At("isInitialized").Is(true);
                obstacles.Add(new ObstacleGeometry((ObstacleKind)Int(v,"kind",1,4), v.At("name").Text(128), v.At("centerX").Number(-1e6, 1e6), v.At("centerZ").Number(-1e6, 1e6), Num(v,"sizeX"), Num(v,"sizeZ"), Num(v,"height"), Num(v,"clearancePadding"), v.At("blocksNavigation").Boolean())); }
            var fields = new List<ResourceFieldCell>();
            foreach (var v in m.At("resourceFields").Array(8192)) { v.Closed("cellX", "cellZ", "amount", "maxAmount", "isInitialized"); v.At("isInitialized").Is(true);
                // Cell coordinates here are bounded by a fixed 0 to 2047 rather than by the grid,
                // because the grid size is known only once MapBlueprint is constructed below.
                double maximum = v.At("maxAmount").Number(0, 9007199254740991d); fields.Add(new ResourceFieldCell(Int(v,"cellX",0,2047),Int(v,"cellZ",0,2047),v.At("amount").Number(0,maximum),maximum)); }
            var map = new MapBlueprint(m.At("mapName").Text(128), biome, m.At("contentRevision").Text(128), m.At("rulesRevision").Text(128), Num(m,"mapWidth"), Num(m,"mapHeight"), Num(m,"gridSize"), Num(m,"airCruiseHeight"), sites, obstacles, fields, provenance, hash);
            // The JSON's gridWidth and gridHeight must equal the values MapBlueprint computes.
            m.At("gridWidth").Integer(map.GridWidth, map.GridWidth); m.At("gridHeight").Integer(map.GridHeight, map.GridHeight); return map;
        }
        /// <summary>
        /// A blueprint listing the same cell twice makes Dictionary.Add throw ArgumentException,
        /// which TryApply turns into InvalidState.
        /// </summary>
        private static Dictionary<int, ResourceCellSnapshot> InitialResources(MapBlueprint map) {
            var result = new Dictionary<int, ResourceCellSnapshot>();
            foreach (var c in map.ResourceFields) result.Add(c.CellZ * map.GridWidth + c.CellX, new ResourceCellSnapshot(c.CellX, c.CellZ, c.Amount, c.MaxAmount));
            return result;
        }
        /// <summary>
        /// Passing the same value as both minimum and maximum turns Integer into an exact-equality
        /// check.
        /// </summary>
        private void Own(BoundedJson.Value v, RecipientBinding b){
            v.At("owner").Integer(owner,owner); v.At("team").Integer(b.ViewerTeam,b.ViewerTeam);
        }
        /// <summary>
        /// Every field of the JSON binding must equal the expected binding exactly, including
        /// session id and session generation.
        /// </summary>
        private void Binding(BoundedJson.Value v, RecipientBinding b){ v.Closed("stamp","contentIdentity","rulesVersion","viewerTeam","sessionId","sessionGeneration"); Stamp(v.At("stamp")); v.At("contentIdentity").Is(b.ContentIdentity); v.At("rulesVersion").Is(b.RulesVersion); v.At("viewerTeam").Integer(b.ViewerTeam,b.ViewerTeam); v.At("sessionId").Is(b.SessionId); v.At("sessionGeneration").Integer(b.SessionGeneration,b.SessionGeneration);}
        /// <summary>
        /// isFinite must be true, and each axis must lie within -1e6 to 1e6.
        /// </summary>
        private static WorldPosition Position(BoundedJson.Value v) { v.Closed("x","y","z","isFinite"); v.At("isFinite").Is(true); return new WorldPosition(v.At("x").Number(-1e6,1e6), v.At("y").Number(-1e6,1e6), v.At("z").Number(-1e6,1e6)); }
        private static string Definition(BoundedJson.Value v){ string id=v.Text(64); if(!CoreLimits.DefinitionId(id))throw new FormatException(); return id; }
        /// <summary>
        /// The cast cannot overflow because the bounds passed in are themselves ints.
        /// </summary>
        private static int Int(BoundedJson.Value v,string key,int min,int max){ return (int)v.At(key).Integer(min,max); }
        /// <summary>
        /// Accepts non-negative numbers up to the same upper bound used for revisions and ids.
        /// </summary>
        private static double Num(BoundedJson.Value v,string key){ return v.At(key).Number(0,9007199254740991d); }
        /// <summary>
        /// The 1048576 limit is checked on characters before encoding and passed again as a byte
        /// limit, because the UTF-8 form can be longer than the character count.
        /// </summary>
        private static BoundedJson.Value Parse(string json){ if(json==null||json.Length>1048576)throw new FormatException(); return BoundedJson.Parse(BoundedJson.Utf8.GetBytes(json), 1048576); }
        /// <summary>
        /// Reads up to 64 receipts with unique positive sequences. An accepted list allows only
        /// status accepted and no reason key. A results list allows five statuses, and its reason
        /// may be null; a non-null reason is allowed only with refused and must name a defined
        /// SafeRefusal other than None, spelled exactly as ToString gives it, so a numeric string
        /// such as "2" is rejected.
        /// </summary>
        private static List<SnapshotCommandReceipt> Receipts(BoundedJson.Value v,bool accepted){ var e=new List<SnapshotCommandReceipt>(); var s=new HashSet<long>(); foreach(var i in v.Array(64)){ if(accepted)i.Closed("sequence","status"); else i.Closed("sequence","status","reason"); long n=i.At("sequence").Integer(1,9007199254740991L); if(!s.Add(n))throw new FormatException(); string status=i.At("status").Text(16); if(status!="queued"&&status!="accepted"&&status!="noop"&&status!="refused"&&status!="rejected"||(accepted&&status!="accepted"))throw new FormatException(); string reason=accepted?null:i.At("reason").NullableText(128); if(reason!=null){SafeRefusal refusal;if(status!="refused"||!Enum.TryParse<SafeRefusal>(reason,out refusal)||refusal==SafeRefusal.None||!Enum.IsDefined(typeof(SafeRefusal),refusal)||refusal.ToString()!=reason)throw new FormatException();} e.Add(new SnapshotCommandReceipt(n,status,reason)); } return e; }
        /// <summary>
        /// Roster keys that an entry may omit.
        /// </summary>
        private static readonly string[] OptionalFaction = { "faction" };
    }
}
