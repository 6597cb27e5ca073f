/*
 * Turns ViewProjection snapshots for one recipient into checksummed binary chunk frames, and
 * tracks acknowledgement so later snapshots can be sent as deltas. TrySend validates a projection
 * and diffs it against the last acknowledged entity set, or sends everything when there is none.
 * It then serializes a logical snapshot, hashes it with SHA-256 and cuts it into frames that never
 * split an entity record. Only one snapshot is in flight at a time: ReceiveAck promotes the
 * pending set to the baseline when revision and digest match, while an ack timeout in Poll or an
 * accepted recovery request drops back to full snapshots. Every public call takes a time value and
 * ignores times earlier than the last one seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QuariRen.Core;

namespace QuariRen.Networking
{
    public sealed class TransportSender
    {
        public RecipientBinding Binding { get; }

        /// <summary>
        /// BaselineRevision is the last acknowledged wire revision, where 0 means there is no
        /// baseline and snapshots are sent in full. NextWireRevision starts at 1 and only advances
        /// after a successful TrySend.
        /// </summary>
        public long BaselineRevision { get; private set; } = 0;
        public long NextWireRevision { get; private set; } = 1;
        public bool AwaitingAck { get; private set; } = false;
        public long PendingRevision { get; private set; } = 0;
        /// <summary>
        /// Returns a copy, so callers cannot alter the digest that ReceiveAck compares against.
        /// </summary>
        public byte[] PendingDigest
        {
            get { return pendingDigest != null ? (byte[])pendingDigest.Clone() : null; }
        }
        public double PendingTime { get; private set; } = 0.0;

        private byte[] pendingDigest = null;
        /// <summary>
        /// Latest accepted time. The value -1 marks that no time has been seen yet, which lets the
        /// monotonic checks accept any first value.
        /// </summary>
        private double lastNow = -1.0;

        /// <summary>
        /// baselineEntities is the acknowledged set that deltas are diffed against. pendingEntities
        /// is the set just sent, and it becomes the baseline only on a matching ack.
        /// </summary>
        private Dictionary<EntityKey, ViewEntityDto> baselineEntities = null;
        private Dictionary<EntityKey, ViewEntityDto> pendingEntities = null;

        /// <summary>
        /// Token bucket that limits accepted recovery requests. It starts full at
        /// RecoveryTokenBurst (2) and refills at 0.2 per second, so after a burst is spent one
        /// token returns every 5 seconds.
        /// </summary>
        private double senderRecoveryTokens = TransportProbe.RecoveryTokenBurst;
        private double lastSenderRecoveryRefillTime = -1.0;

        public TransportSender(RecipientBinding binding)
        {
            Binding = binding ?? throw new ArgumentNullException(nameof(binding));
        }

        public void Poll(double now)
        {
            // Rejects NaN, infinity, negative time and time going backwards. A time equal to the
            // last one is allowed.
            if (!CoreLimits.Finite(now) || now < 0.0 || (lastNow >= 0.0 && now < lastNow))
                return;

            lastNow = now;

            // The first valid poll only records the refill clock, so no tokens accrue for time
            // before the sender was first called.
            if (lastSenderRecoveryRefillTime < 0.0)
            {
                lastSenderRecoveryRefillTime = now;
            }
            else
            {
                double elapsed = now - lastSenderRecoveryRefillTime;
                if (elapsed > 0.0)
                {
                    // Example: with 0.3 tokens and 4 seconds elapsed, the new count is min(2, 0.3
                    // + 0.8) = 1.1.
                    senderRecoveryTokens = System.Math.Min(TransportProbe.RecoveryTokenBurst, senderRecoveryTokens + elapsed * TransportProbe.RecoveryTokenRefillPerSecond);
                    lastSenderRecoveryRefillTime = now;
                }
            }

            // After 10 seconds without a matching ack, the in-flight snapshot is abandoned and the
            // baseline is dropped as well. The next TrySend then produces a full snapshot rather
            // than a delta against state the receiver may not hold.
            if (AwaitingAck && (now - PendingTime >= TransportProbe.AckTimeoutSeconds))
            {
                AwaitingAck = false;
                BaselineRevision = 0;
                baselineEntities = null;
                pendingEntities = null;
                pendingDigest = null;
                PendingRevision = 0;
            }
        }

        /// <summary>
        /// Returns false with frames null when the time is invalid, a snapshot awaits ack, or the
        /// projection fails validation. It also does so when the revision is past 2^53-1, fog
        /// packing fails, or the encoded snapshot or its frames exceed limits. None of these
        /// failures records a pending snapshot or advances the revision.
        /// </summary>
        public bool TrySend(ViewProjection projection, double now, out List<byte[]> frames)
        {
            frames = null;
            if (!CoreLimits.Finite(now) || now < 0.0 || (lastNow >= 0.0 && now < lastNow))
                return false;
            // Polling first applies any ack timeout, which can clear AwaitingAck and so allow this
            // send.
            Poll(now);

            if (AwaitingAck)
                return false;

            if (projection == null)
                return false;

            if (!ValidateProjection(projection, Binding))
                return false;

            if (NextWireRevision <= 0 || NextWireRevision > 9007199254740991L)
                return false;

            // A delta needs an acknowledged baseline; without one every entity is sent and base
            // revision 0 is written.
            bool isDelta = (baselineEntities != null && BaselineRevision > 0);
            long currentBaseRevision = isDelta ? BaselineRevision : 0;
            long wireRevision = NextWireRevision;

            // ValidateProjection has already rejected duplicate keys, so no entry here is
            // overwritten.
            var currentEntities = new Dictionary<EntityKey, ViewEntityDto>();
            for (int i = 0; i < projection.Entities.Count; i++)
            {
                var e = projection.Entities[i];
                currentEntities[e.Key] = e;
            }

            var upserts = new List<ViewEntityDto>();
            var removals = new List<EntityKey>();

            if (!isDelta)
            {
                upserts.AddRange(currentEntities.Values);
                // Order: Kind numeric, Id ascending
                upserts.Sort((a, b) => CompareKey(a.Key, b.Key));
            }
            else
            {
                // Removals
                foreach (var kvp in baselineEntities)
                {
                    if (!currentEntities.ContainsKey(kvp.Key))
                        removals.Add(kvp.Key);
                }
                // Sorting by kind and then id fixes the record order, and so the snapshot bytes
                // and digest, whatever order the dictionary enumerates in.
                removals.Sort(CompareKey);

                // Delta example: baseline {A, B} and current {B', C}, where B' is a changed B,
                // give removals [A] and upserts [B', C]. An unchanged B would be left out
                // entirely.
                foreach (var kvp in currentEntities)
                {
                    if (!baselineEntities.TryGetValue(kvp.Key, out ViewEntityDto oldE) || !EntityRecordsEqual(oldE, kvp.Value))
                    {
                        upserts.Add(kvp.Value);
                    }
                }
                upserts.Sort((a, b) => CompareKey(a.Key, b.Key));
            }

            // A null result means a fog cell index was out of range.
            byte[] packedFog = PackFog(projection.Fog);
            if (packedFog == null)
                return false;

            // recordRanges gives the byte span of each removal and upsert inside logicalSnapshot;
            // chunking uses these spans to keep records whole.
            byte[] logicalSnapshot = SerializeLogicalSnapshot(isDelta, wireRevision, currentBaseRevision, projection.ServerTime, removals, upserts, projection.Fog, packedFog, out List<RecordRange> recordRanges);
            if (logicalSnapshot == null || logicalSnapshot.Length > TransportProbe.MaxSnapshotEncodedBytes)
                return false;

            // The digest covers the whole logical snapshot. It is written into every frame and
            // must be echoed back in the ack.
            byte[] sha256 = TransportProbe.ComputeSha256(logicalSnapshot);

            frames = CreateChunkFrames(Binding, wireRevision, currentBaseRevision, logicalSnapshot, sha256, recordRanges);
            if (frames == null || frames.Count == 0 || frames.Count > TransportProbe.MaxChunksPerSnapshot)
            {
                frames = null;
                return false;
            }

            // State is committed only after the frames exist, so a failed send leaves the current
            // revision free to be used by the next attempt.
            PendingRevision = wireRevision;
            pendingDigest = (byte[])sha256.Clone();
            PendingTime = now;
            // This set is held aside rather than made the baseline, because it is promoted only
            // when a matching ack arrives.
            pendingEntities = currentEntities;
            AwaitingAck = true;
            NextWireRevision++;

            return true;
        }

        /// <summary>
        /// Returns true with accepted set only for a well-formed ack frame (kind 2) bound to this
        /// recipient whose revision and SHA-256 digest match the pending snapshot. Any other frame
        /// returns false and leaves the snapshot pending until a matching ack or the timeout.
        /// </summary>
        public bool ReceiveAck(byte[] ackFrame, double now, out bool accepted)
        {
            accepted = false;
            if (!CoreLimits.Finite(now) || now < 0.0 || (lastNow >= 0.0 && now < lastNow))
                return false;
            Poll(now);

            if (!AwaitingAck || ackFrame == null || ackFrame.Length > TransportProbe.MaxFrameBytes)
                return false;

            // Any read past the end, or an encoded string longer than its cap, throws; the catch
            // turns that into a false return.
            try
            {
                using (var ms = new MemoryStream(ackFrame, false))
                using (var reader = new BinaryReader(ms, Encoding.UTF8))
                {
                    uint magic = reader.ReadUInt32();
                    if (magic != TransportProbe.FrameMagic) return false;
                    byte version = reader.ReadByte();
                    if (version != TransportProbe.ProtocolVersion) return false;
                    byte kind = reader.ReadByte();
                    if (kind != 0x02) return false; // Ack frame

                    // Binding fields are read in the same order and with the same byte caps that
                    // CreateChunkFrames uses to write them.
                    string matchUid = TransportProbe.ReadCappedUtf8(reader, 32);
                    long epoch = reader.ReadInt64();
                    long generation = reader.ReadInt64();
                    int viewerTeam = reader.ReadInt32();
                    string sessionId = TransportProbe.ReadCappedUtf8(reader, 128);
                    long sessionGen = reader.ReadInt64();
                    string contentId = TransportProbe.ReadCappedUtf8(reader, 128);
                    string rulesVer = TransportProbe.ReadCappedUtf8(reader, 128);

                    if (!Binding.MatchesFrameBinding(matchUid, epoch, generation, contentId, rulesVer, viewerTeam, sessionId, sessionGen))
                        return false;

                    long ackedRevision = reader.ReadInt64();
                    // 32 bytes is the SHA-256 length, so a shorter read means the frame was
                    // truncated.
                    byte[] ackedDigest = reader.ReadBytes(32);
                    if (ackedDigest.Length != 32) return false;
                    // A frame with bytes after the digest is rejected, so only an ack of exact
                    // length is accepted.
                    if (ms.Position != ms.Length) return false; // Trailing data check

                    if (ackedRevision == PendingRevision && TransportProbe.ByteArraysEqual(ackedDigest, pendingDigest))
                    {
                        // Accepted
                        BaselineRevision = PendingRevision;
                        // The set sent with this revision becomes the baseline, so the next
                        // TrySend is a delta whose base revision equals the acked revision.
                        baselineEntities = pendingEntities;
                        pendingEntities = null;
                        pendingDigest = null;
                        PendingRevision = 0;
                        AwaitingAck = false;
                        accepted = true;
                        return true;
                    }
                    else
                    {
                        // Wrong revision or digest
                        return false;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts a recovery request (kind 3, reason 1) bound to this recipient and resets the
        /// sender to full-snapshot mode. Unlike ReceiveAck, it does not require a snapshot to be
        /// awaiting ack.
        /// </summary>
        public bool ReceiveRecoveryRequest(byte[] recoveryFrame, double now, out bool accepted)
        {
            accepted = false;
            if (!CoreLimits.Finite(now) || now < 0.0 || (lastNow >= 0.0 && now < lastNow))
                return false;
            Poll(now);

            if (recoveryFrame == null || recoveryFrame.Length > TransportProbe.MaxFrameBytes)
                return false;

            try
            {
                using (var ms = new MemoryStream(recoveryFrame, false))
                using (var reader = new BinaryReader(ms, Encoding.UTF8))
                {
                    uint magic = reader.ReadUInt32();
                    if (magic != TransportProbe.FrameMagic) return false;
                    byte version = reader.ReadByte();
                    if (version != TransportProbe.ProtocolVersion) return false;
                    byte kind = reader.ReadByte();
                    if (kind != 0x03) return false; // Recovery request frame

                    string matchUid = TransportProbe.ReadCappedUtf8(reader, 32);
                    long epoch = reader.ReadInt64();
                    long generation = reader.ReadInt64();
                    int viewerTeam = reader.ReadInt32();
                    string sessionId = TransportProbe.ReadCappedUtf8(reader, 128);
                    long sessionGen = reader.ReadInt64();
                    string contentId = TransportProbe.ReadCappedUtf8(reader, 128);
                    string rulesVer = TransportProbe.ReadCappedUtf8(reader, 128);

                    if (!Binding.MatchesFrameBinding(matchUid, epoch, generation, contentId, rulesVer, viewerTeam, sessionId, sessionGen))
                        return false;

                    long lastCommittedRevision = reader.ReadInt64();
                    int reason = reader.ReadInt32();
                    if (ms.Position != ms.Length) return false; // Trailing data check

                    if (reason != 1) return false;

                    // The committed revision cannot name a revision never sent: with
                    // NextWireRevision at 5, only values 0 to 4 pass.
                    long maxPossibleCommitted = NextWireRevision - 1;
                    if (lastCommittedRevision < 0 || lastCommittedRevision > 9007199254740991L || lastCommittedRevision > maxPossibleCommitted)
                        return false;

                    // Each accepted request costs one token. With fewer than one token the request
                    // is refused and nothing changes, which limits resets to a burst of two and
                    // then one per 5 seconds.
                    if (senderRecoveryTokens < 1.0)
                        return false;

                    senderRecoveryTokens -= 1.0;

                    // Accepted
                    BaselineRevision = 0;
                    // Dropping both the baseline and any pending snapshot makes the next TrySend
                    // send every entity against base revision 0.
                    baselineEntities = null;
                    pendingEntities = null;
                    pendingDigest = null;
                    PendingRevision = 0;
                    AwaitingAck = false;
                    accepted = true;
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks that the projection belongs to this binding and that every field fits the wire
        /// format, before any bytes are written.
        /// </summary>
        private static bool ValidateProjection(ViewProjection proj, RecipientBinding binding)
        {
            if (proj == null || binding == null) return false;
            if (!proj.Stamp.Equals(binding.Stamp)) return false;
            if (proj.ContentIdentity != binding.ContentIdentity) return false;
            if (proj.RulesVersion != binding.RulesVersion) return false;
            if (proj.ViewerTeam != binding.ViewerTeam) return false;
            if (!CoreLimits.Finite(proj.ServerTime) || proj.ServerTime < 0.0) return false;

            if (proj.Entities == null || proj.Entities.Count > TransportProbe.MaxEntitiesPerSnapshot)
                return false;

            // A duplicate key fails the Add and rejects the whole projection.
            HashSet<EntityKey> seenKeys = new HashSet<EntityKey>();
            foreach (var e in proj.Entities)
            {
                if (e == null) return false;
                if (!e.Key.IsValid) return false;
                if (e.Key.MatchUid != binding.Stamp.MatchUid) return false;
                if (e.Kind != e.Key.Kind) return false;
                if (!CoreLimits.PositiveId(e.Key.Id)) return false;
                // This relies on Unit and Resource being the lowest and highest entity kinds.
                if (e.Kind < EntityKind.Unit || e.Kind > EntityKind.Resource || e.Kind != e.Key.Kind) return false;
                // Owner must lie within ±(2^53-1). Team 0 is allowed here, unlike the binding's
                // viewer team.
                if (e.Owner < -9007199254740991L || e.Owner > 9007199254740991L) return false;
                if (e.Team < 0 || e.Team > 64) return false;
                if (!CoreLimits.DefinitionId(e.DefinitionId)) return false;
                if (!e.Position.IsFinite) return false;
                if (!CoreLimits.Finite(e.SelectionRadius) || e.SelectionRadius < 0.0) return false;
                if (!CoreLimits.Finite(e.HealthFraction) || e.HealthFraction < 0.0 || e.HealthFraction > 1.0) return false;
                if (!CoreLimits.Finite(e.BuildProgress) || e.BuildProgress < 0.0 || e.BuildProgress > 1.0) return false;

                if (!seenKeys.Add(e.Key)) return false;
            }

            // Targets are checked in a second pass because a target may appear later in the list
            // than the entity aiming at it. Each target must be an entity in this same projection.
            foreach (var e in proj.Entities)
            {
                if (e.TargetKey.HasValue)
                {
                    if (!seenKeys.Contains(e.TargetKey.Value)) return false;
                    if (e.AimPosition.HasValue && !e.AimPosition.Value.IsFinite) return false;
                    if (e.AimYaw.HasValue && !CoreLimits.Finite(e.AimYaw.Value)) return false;
                }
                else
                {
                    // Aim data is only allowed together with a target.
                    if (e.AimPosition.HasValue || e.AimYaw.HasValue) return false;
                }
            }

            if (proj.Fog == null) return false;
            if (proj.Fog.ViewerTeam != binding.ViewerTeam) return false;
            if (proj.Fog.GridWidth <= 0 || proj.Fog.GridHeight <= 0) return false;
            // The product is computed as a long, so a large width times height cannot overflow
            // before the MaxFogCells check. Passing that check keeps the int product in PackFog in
            // range.
            long totalFogCells = (long)proj.Fog.GridWidth * proj.Fog.GridHeight;
            if (totalFogCells <= 0 || totalFogCells > TransportProbe.MaxFogCells) return false;
            if (proj.Fog.Revision < 0 || proj.Fog.Revision > 9007199254740991L) return false;
            return true;
        }

        /// <summary>
        /// Packs each fog cell into 2 bits, four cells per byte, low bits first: 0 for cells in
        /// neither list, 1 for explored and 2 for visible. Visible cells are applied after explored
        /// ones, so a cell in both lists ends as 2.
        /// </summary>
        private static byte[] PackFog(ViewFogDto fog)
        {
            int totalCells = fog.GridWidth * fog.GridHeight;
            byte[] states = new byte[totalCells];

            if (fog.RevealAll)
            {
                for (int i = 0; i < totalCells; i++) states[i] = 2;
            }
            else
            {
                var explored = fog.ExploredCells;
                if (explored != null)
                {
                    for (int i = 0; i < explored.Count; i++)
                    {
                        int idx = explored[i];
                        if (idx < 0 || idx >= totalCells) return null;
                        states[idx] = 1;
                    }
                }

                var visible = fog.VisibleCells;
                if (visible != null)
                {
                    for (int i = 0; i < visible.Count; i++)
                    {
                        int idx = visible[i];
                        if (idx < 0 || idx >= totalCells) return null;
                        states[idx] = 2;
                    }
                }
            }

            // Example: 10 cells need (10 + 3) / 4 = 3 bytes. Cell 5 goes to byte 1 at shift 2, and
            // the top 4 bits of the last byte stay zero.
            int packedBytesCount = (totalCells + 3) / 4;
            byte[] packed = new byte[packedBytesCount];
            for (int i = 0; i < totalCells; i++)
            {
                byte state = states[i];
                int byteIdx = i / 4;
                int shift = (i % 4) * 2;
                packed[byteIdx] |= (byte)((state & 0x03) << shift);
            }

            return packed;
        }

        /// <summary>
        /// Start offset and length of one serialized record within the logical snapshot buffer.
        /// </summary>
        private readonly struct RecordRange
        {
            public readonly int Start;
            public readonly int Length;

            public RecordRange(int start, int length)
            {
                Start = start;
                Length = length;
            }
        }

        /// <summary>
        /// Layout: magic, protocol and schema versions, delta flag, wire revision, base revision
        /// and server time. Then the removal count and removal records (kind and id), the upsert
        /// count and entity records, and finally fog revision, width, height, reveal flag, packed
        /// length and packed bytes. The header and count fields lie outside every record range.
        /// </summary>
        private static byte[] SerializeLogicalSnapshot(bool isDelta, long wireRevision, long baseRevision, double serverTime, List<EntityKey> removals, List<ViewEntityDto> upserts, ViewFogDto fog, byte[] packedFog, out List<RecordRange> recordRanges)
        {
            recordRanges = new List<RecordRange>(removals.Count + upserts.Count);

            using (var ms = new MemoryStream(16384))
            using (var writer = new BinaryWriter(ms, Encoding.UTF8))
            {
                writer.Write(TransportProbe.SnapshotMagic);
                writer.Write((byte)TransportProbe.ProtocolVersion);
                writer.Write((byte)TransportProbe.SchemaVersion);
                writer.Write(isDelta ? (byte)1 : (byte)0);
                writer.Write(wireRevision);
                writer.Write(baseRevision);
                writer.Write(serverTime);

                writer.Write(removals.Count);
                for (int i = 0; i < removals.Count; i++)
                {
                    // The header takes 31 bytes and the removal count 4 more, so the first removal
                    // record starts at offset 35.
                    int start = (int)ms.Position;
                    var key = removals[i];
                    writer.Write((byte)key.Kind);
                    writer.Write(key.Id);
                    int len = (int)ms.Position - start;
                    recordRanges.Add(new RecordRange(start, len));
                }

                writer.Write(upserts.Count);
                for (int i = 0; i < upserts.Count; i++)
                {
                    int start = (int)ms.Position;
                    WriteEntityRecord(writer, upserts[i]);
                    int len = (int)ms.Position - start;
                    recordRanges.Add(new RecordRange(start, len));
                }

                writer.Write(fog.Revision);
                writer.Write(fog.GridWidth);
                writer.Write(fog.GridHeight);
                writer.Write(fog.RevealAll ? (byte)1 : (byte)0);
                writer.Write(packedFog.Length);
                writer.Write(packedFog);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// The fixed fields are followed by a flags byte (1 target, 2 aim position, 4 aim yaw) and
        /// then only the optional values whose flag is set, so record length varies per entity.
        /// WriteCappedUtf8 throws if the definition id exceeds 64 UTF-8 bytes.
        /// </summary>
        private static void WriteEntityRecord(BinaryWriter writer, ViewEntityDto e)
        {
            writer.Write((byte)e.Kind);
            writer.Write(e.Key.Id);
            writer.Write(e.Owner);
            writer.Write(e.Team);
            TransportProbe.WriteCappedUtf8(writer, e.DefinitionId, 64);
            writer.Write(e.Position.X);
            writer.Write(e.Position.Y);
            writer.Write(e.Position.Z);
            writer.Write(e.SelectionRadius);
            writer.Write(e.IsAlive ? (byte)1 : (byte)0);
            writer.Write(e.HealthFraction);
            writer.Write(e.IsBuilt ? (byte)1 : (byte)0);
            writer.Write(e.BuildProgress);

            byte flags = 0;
            if (e.TargetKey.HasValue) flags |= 0x01;
            if (e.AimPosition.HasValue) flags |= 0x02;
            if (e.AimYaw.HasValue) flags |= 0x04;
            writer.Write(flags);

            if (e.TargetKey.HasValue)
            {
                writer.Write((byte)e.TargetKey.Value.Kind);
                writer.Write(e.TargetKey.Value.Id);
            }
            if (e.AimPosition.HasValue)
            {
                writer.Write(e.AimPosition.Value.X);
                writer.Write(e.AimPosition.Value.Y);
                writer.Write(e.AimPosition.Value.Z);
            }
            if (e.AimYaw.HasValue)
            {
                writer.Write(e.AimYaw.Value);
            }
        }

        /// <summary>
        /// Greedily packs the snapshot into slices of at most MaxChunkPayloadBytes (60000) and
        /// MaxEntityRecordsPerChunk (256) records, never splitting a record. Bytes between records,
        /// such as the header and count fields, join the chunk that holds the next record, and the
        /// trailing fog section is cut at the size cap. Returns null if a record cannot fit in an
        /// empty chunk, if records are left unplaced, or if the chunk count or a frame size exceeds
        /// its limit.
        /// </summary>
        private static List<byte[]> CreateChunkFrames(RecipientBinding binding, long wireRevision, long baseRevision, byte[] logicalBytes, byte[] sha256, List<RecordRange> recordRanges)
        {
            int totalBytes = logicalBytes.Length;
            if (totalBytes > TransportProbe.MaxSnapshotEncodedBytes)
                return null;

            var chunksToSend = new List<(int Offset, int Length, int Count)>();

            int offset = 0;
            int currentRecordIndex = 0;

            while (offset < totalBytes)
            {
                int chunkStart = offset;
                int recordCount = 0;

                while (offset < totalBytes)
                {
                    if (currentRecordIndex < recordRanges.Count)
                    {
                        var nextRange = recordRanges[currentRecordIndex];

                        // If offset is before nextRange, advance it to nextRange.Start
                        if (offset < nextRange.Start)
                        {
                            // Only when the gap alone overflows the chunk is it cut without regard
                            // to records; the loop then starts a new chunk inside the gap.
                            if (nextRange.Start - chunkStart > TransportProbe.MaxChunkPayloadBytes)
                            {
                                // Gap before the next record exceeds max chunk payload size: split it arbitrarily
                                int chunkLen = System.Math.Min(totalBytes - offset, TransportProbe.MaxChunkPayloadBytes);
                                offset += chunkLen;
                                break;
                            }
                            else
                            {
                                offset = nextRange.Start;
                            }
                        }

                        // Now check if nextRange fits inside current chunk
                        if (recordCount < TransportProbe.MaxEntityRecordsPerChunk && (nextRange.Start + nextRange.Length - chunkStart <= TransportProbe.MaxChunkPayloadBytes))
                        {
                            offset = nextRange.Start + nextRange.Length;
                            recordCount++;
                            currentRecordIndex++;
                        }
                        else
                        {
                            // If even an empty chunk cannot take the record, the record alone
                            // exceeds the payload cap and the snapshot cannot be chunked.
                            if (offset == chunkStart)
                                return null; // Record larger than MaxChunkPayloadBytes!

                            break; // Chunk is full
                        }
                    }
                    else
                    {
                        // Inside fog payload: consume up to MaxChunkPayloadBytes
                        int remainingCapacity = TransportProbe.MaxChunkPayloadBytes - (offset - chunkStart);
                        if (remainingCapacity <= 0)
                            break; // Chunk is full!

                        // After the last record, the remaining bytes, mostly fog bits, are sliced
                        // at the remaining capacity. A 150000-byte tail starting a fresh chunk
                        // becomes slices of 60000, 60000 and 30000.
                        int chunkLen = System.Math.Min(totalBytes - offset, remainingCapacity);
                        offset += chunkLen;

                        if (offset < totalBytes)
                            break; // Hit remainingCapacity before exhausting fog section!
                    }
                }

                int length = offset - chunkStart;
                if (length <= 0 || length > TransportProbe.MaxChunkPayloadBytes)
                    return null;

                chunksToSend.Add((chunkStart, length, recordCount));
            }

            // Every record range must have been placed in some chunk.
            if (currentRecordIndex != recordRanges.Count)
                return null;

            int chunkCount = chunksToSend.Count;
            if (chunkCount <= 0 || chunkCount > TransportProbe.MaxChunksPerSnapshot)
                return null;

            var frames = new List<byte[]>(chunkCount);
            for (int i = 0; i < chunkCount; i++)
            {
                var c = chunksToSend[i];
                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // Each frame carries the binding, both revisions, the chunk index and count,
                    // the chunk's record count, the total snapshot size, the slice offset and
                    // length and the full digest, followed by the slice itself.
                    writer.Write(TransportProbe.FrameMagic);
                    writer.Write((byte)TransportProbe.ProtocolVersion);
                    writer.Write((byte)0x01); // Snapshot chunk frame

                    TransportProbe.WriteCappedUtf8(writer, binding.Stamp.MatchUid, 32);
                    writer.Write(binding.Stamp.Epoch);
                    writer.Write(binding.Stamp.Generation);
                    writer.Write(binding.ViewerTeam);
                    TransportProbe.WriteCappedUtf8(writer, binding.SessionId, 128);
                    writer.Write(binding.SessionGeneration);
                    TransportProbe.WriteCappedUtf8(writer, binding.ContentIdentity, 128);
                    TransportProbe.WriteCappedUtf8(writer, binding.RulesVersion, 128);

                    writer.Write(wireRevision);
                    writer.Write(baseRevision);
                    writer.Write(i);
                    writer.Write(chunkCount);
                    writer.Write(c.Count);
                    writer.Write(totalBytes);
                    writer.Write(c.Offset);
                    writer.Write(c.Length);
                    writer.Write(sha256);

                    writer.Write(logicalBytes, c.Offset, c.Length);

                    byte[] frame = ms.ToArray();
                    // Frames are capped at 65536 bytes, which leaves room for the header on top of
                    // a 60000-byte slice.
                    if (frame.Length > TransportProbe.MaxFrameBytes)
                        return null;

                    frames.Add(frame);
                }
            }

            return frames;
        }

        /// <summary>
        /// Compares every field that WriteEntityRecord serializes, so an entity is resent in a
        /// delta whenever any of them changes.
        /// </summary>
        private static bool EntityRecordsEqual(ViewEntityDto a, ViewEntityDto b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (!a.Key.Equals(b.Key)) return false;
            if (a.Owner != b.Owner || a.Team != b.Team || a.Kind != b.Kind) return false;
            if (a.DefinitionId != b.DefinitionId) return false;
            if (!a.Position.Equals(b.Position)) return false;
            if (!a.SelectionRadius.Equals(b.SelectionRadius)) return false;
            if (a.IsAlive != b.IsAlive || !a.HealthFraction.Equals(b.HealthFraction)) return false;
            if (a.IsBuilt != b.IsBuilt || !a.BuildProgress.Equals(b.BuildProgress)) return false;

            if (!NullableEquals(a.TargetKey, b.TargetKey)) return false;
            if (!NullableEquals(a.AimPosition, b.AimPosition)) return false;
            if (!NullableEquals(a.AimYaw, b.AimYaw)) return false;

            return true;
        }

        /// <summary>
        /// A present and an absent value differ, and two absent values are equal; otherwise the
        /// values' own Equals decides.
        /// </summary>
        private static bool NullableEquals<T>(T? a, T? b) where T : struct, IEquatable<T>
        {
            if (a.HasValue != b.HasValue) return false;
            if (!a.HasValue) return true;
            return a.Value.Equals(b.Value);
        }

        private static bool NullableEquals(double? a, double? b)
        {
            if (a.HasValue != b.HasValue) return false;
            if (!a.HasValue) return true;
            return a.Value.Equals(b.Value);
        }

        /// <summary>
        /// Orders by kind and then by id; the same order is used for both removals and upserts.
        /// </summary>
        private static int CompareKey(EntityKey a, EntityKey b)
        {
            if (a.Kind != b.Kind)
                return a.Kind.CompareTo(b.Kind); // Numeric ordering 1, 2, 3
            return a.Id.CompareTo(b.Id);
        }
    }
}
